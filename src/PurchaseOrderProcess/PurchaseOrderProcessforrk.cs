/*
 * Configures the rk variant. It fetches the purchase order number before the order step and
 * supplies a new product-number query. It also names bill_main with its [bill_date] column and
 * gives the local server's default login.
 */
using System;
using System.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforrk : PurchaseOrderProcessBase
    {

        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // Unlike the bs variant, the number from SqlStrForUpdatePchShtOtherItem goes under
                // "jOrder" here. An empty result is thrown and then rewrapped by the catch.
                string sqlStrForGetBillNo = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem, jOrder, null, "获取采购计划NO");
                string NewBillNo = GetResultStrinFormSQL(sqlStrForGetBillNo, sqlCmd);

                if (!string.IsNullOrEmpty(NewBillNo))
                {
                    debugLog.displayLog("取到采购订单No为:" + NewBillNo, "");
                    jOrder["jOrder"] = NewBillNo;
                }
                else
                    throw new Exception("取到采购订单No为空");
            }
            catch (Exception ex)
            {
                throw new Exception("取采购订单No出错,错误为: " + ex.Message.ToString());
            }
        }

      

        protected override string GetSqlforNewDrugCode()
        {
            string sql = SysConfigRequest.Instance.SqlStrForNewDrugCode;
            if (string.IsNullOrWhiteSpace(sql))
            {
                // The fallback builds VAL_sortId_1 followed by one more than the highest last six
                // characters of matching prod_no, left-padded to six digits: for example, 41 gives
                // 000042.
                sql = "select 'VAL_sortId_1'+RIGHT(REPLICATE('0',6)+CAST((select max(right(prod_no,6))+1 from product where prod_no like 'VAL_sortId_1'+'%' )  as varchar(50)),6) ";
            }
            return sql;
        }

        protected override Newtonsoft.Json.Linq.JObject getUsingTable()
        {
            return new JObject { { "UsingTableName", "bill_main" }, { "TimeColumnName", "[bill_date]" } };
        }

        public override Newtonsoft.Json.Linq.JObject getDefaultDBParam()
        {
            return new JObject { { "host", "." }, { "user", "sa" }, { "pw", "" } };
        }
    }
}
