/*
 * Before the temporary purchase order is written, runs configured SQL to get an order number and
 * stores it, with a new GUID, in the order JSON. It also returns the table and time column used by
 * getUsingTable, and the SQL used to generate new drug codes.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Linq;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforhhb : PurchaseOrderProcessBase
    {
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // Placeholders in the configured SQL are filled from jOrder. An empty result is
                // thrown here and then rewrapped by the catch below, so the final message contains
                // both texts.
                string strZejkSql = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem, jOrder, null, "获取采购计划NO");
                string OrderNo = base.GetResultStrinFormSQL(strZejkSql, sqlCmd);
                
                if (!string.IsNullOrEmpty(OrderNo))
                {
                    debugLog.displayLog("取到采购订单No为:" + OrderNo, "");
                    jOrder["jOrder"] = OrderNo;
                }
                else
                {
                    throw new Exception("取到采购订单No为空");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("取采购订单No出错,错误为: " + ex.Message.ToString());
            }
            try
            {
                // Format "B" puts braces around the hyphenated GUID, which is then uppercased.
                string jeOrder = Guid.NewGuid().ToString("B").ToUpper();
                jOrder["jeOrder"] = jeOrder;
            }
            catch (Exception ex)
            {
                throw new Exception("guid生成错误,错误为: " + ex.Message.ToString());
            }
        }

        protected override JObject getUsingTable()
        {
            return new JObject { { "UsingTableName", "good_stockoutls" }, { "TimeColumnName", "sj" } };
        }

        protected override string GetSqlforNewDrugCode()
        {

            string strSql = SysConfigRequest.Instance.SqlStrForNewDrugCode;
            if (string.IsNullOrWhiteSpace(strSql))
            {
                // Fallback when no SQL is configured: the highest numeric goodno plus one, so a
                // largest goodno of 1005 yields "1006".
                strSql = "select  cast(max(cast(goodno as numeric))+1 as varchar) from good_goodses  where ISNUMERIC (goodno)=1";

            }
            return strSql;


        }
    }
}
