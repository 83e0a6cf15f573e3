/*
 * Configures the sgfb variant. BeforePchPlan and BeforeOrdTmp fetch new document numbers through
 * configured SQL and store them in jOrder under "jOrder" and "jrOrder". The ls table with its rq
 * column is named as the table in use.
 */
using System;
using System.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforsgfb : PurchaseOrderProcessBase
    {

        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // The SQL comes from SqlStrForUpdatePchShtDetail, filled from jOrder. An empty
                // result throws inside the try and reaches the caller wrapped by the catch.
                string sqlStrForGetBillNo = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail, jOrder, null, "获取采购计划NO");
                string NewBillNo = GetResultStrinFormSQL(sqlStrForGetBillNo, sqlCmd);

                if (!string.IsNullOrEmpty(NewBillNo))
                {
                    debugLog.displayLog("取到的采购计划新单号:" + NewBillNo, "");
                    jOrder["jOrder"] = NewBillNo;
                }
                else
                    throw new Exception("取到采购订单No为空");
            }
            catch (Exception ex)
            {
                throw new Exception("取采购计划新单号出现异常,错误为: " + ex.Message.ToString());
            }
        }




        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // This follows the same pattern with SqlStrForUpdatePchShtOtherItem and stores the
                // number under "jrOrder".
                string sqlStrForGetBillNo = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem, jOrder, null, "获取采购计划NO");
                string NewBillNo = GetResultStrinFormSQL(sqlStrForGetBillNo, sqlCmd);

                if (!string.IsNullOrEmpty(NewBillNo))
                {
                    debugLog.displayLog("取到的采购记录新单号:" + NewBillNo, "");
                    jOrder["jrOrder"] = NewBillNo;
                }
                else
                    throw new Exception("取到的采购记录新单号");
            }
            catch (Exception ex)
            {
                throw new Exception("取到的采购记录新单号,错误为: " + ex.Message.ToString());
            }
        }

        protected override Newtonsoft.Json.Linq.JObject getUsingTable()
        {
            return new JObject { { "UsingTableName", "ls" }, { "TimeColumnName", "rq" } };
        }

        protected override string GetSqlforNewDrugCode()
        {
            // SqlStrForInsertPchShtOtherItem overrides the query when it has any non-space text.
            // Otherwise, the next code is one more than the largest SPID in SP.
            string sql = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
            if (string.IsNullOrWhiteSpace(sql))
            {
                sql = "select max(SPID)+1 from SP";
            }
            return sql;
        }
    }
}
