/*
 * Customizes the purchase-order flow so that the plan, record and receiving hooks each take a new
 * sheet number from a different configured query. Each hook fills its template through
 * JsonProcess.replaceStr with jOrder and runs it with GetResultStrinFormSQL. A non-empty result
 * goes into jOrder as planSheetId, ordTmpSheetId or transSheetId. An empty result throws inside
 * the try and reaches the caller wrapped by the catch.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Data;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforybs : PurchaseOrderProcessBase
    {
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                //set the new planShid
                var sqlStr = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail, jOrder, null, "获取采购计划NO");
                var planShid = GetResultStrinFormSQL(sqlStr, sqlCmd);
                if (!string.IsNullOrEmpty(planShid))
                {
                    debugLog.displayLog("取到的采购计划新单号:" + planShid, "");
                    jOrder["planSheetId"] = planShid;
                }
                else
                {
                    throw new Exception("取到采购订单No为空");
                }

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
                //set the new ordTmpSheetId
                var sqlStr = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem, jOrder, null, "获取采购计划NO");
                var ordTmpSheetId = GetResultStrinFormSQL(sqlStr, sqlCmd);
                if (!string.IsNullOrEmpty(ordTmpSheetId))
                {
                    debugLog.displayLog("取到的采购记录新单号:" + ordTmpSheetId, "");
                    jOrder["ordTmpSheetId"] = ordTmpSheetId;
                }
                else
                {
                    throw new Exception("取到的采购记录新单号");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("取到的采购记录新单号,错误为: " + ex.Message.ToString());
            }

        }

        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                //set the new transSheetId
                var sqlStr = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem, jOrder, null, "获取采购计划NO");
                var transSheetId = GetResultStrinFormSQL(sqlStr, sqlCmd);
                if (!string.IsNullOrEmpty(transSheetId))
                {
                    debugLog.displayLog("取到的收货管理新单号:" + transSheetId, "");
                    jOrder["transSheetId"] = transSheetId;
                }
                else
                {
                    throw new Exception("取到的收货管理新单号");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("取到的收货管理新单号,错误为: " + ex.Message.ToString());
            }

        }

        protected override JObject getUsingTable()
        {
            return new JObject { { "UsingTableName", "Retail" }, { "TimeColumnName", "FDate" } };
        }

        protected override string GetSqlforNewDrugCode()
        {
            // A null, empty or whitespace-only setting falls back to the built-in query below.
            var sqlstr = SysConfigRequest.Instance.SqlStrForInsertPchShtOrder;
            if (string.IsNullOrWhiteSpace(sqlstr))
            {
                // Strips the three-letter ysb prefix, takes the largest numeric remainder and adds
                // one, without zero padding. After ysb0041 the next code is ysb42. With no ysb
                // codes, isnull gives 0, so the result is ysb1.
                sqlstr = @"select 'ysb'+cast((isnull(max(cast(substring(goodsid,4,20) as numeric)),0)+1) as varchar) from Goodses where GoodsID LIKE 'ysb%'";
            }
            return sqlstr;
        }
    }
}
