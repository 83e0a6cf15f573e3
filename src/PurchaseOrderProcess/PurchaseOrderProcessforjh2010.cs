/*
 * Variant that fetches a purchase order number in the BeforeOrdTmp step, names its sales table and
 * time column, gives default connection settings, and supplies a query for the next product code.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Linq;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforjh2010: PurchaseOrderProcessBase
    {

        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // There is no fallback here: the template comes straight from
                // SqlStrForUpdatePchShtOtherItem, and its result is stored in the order JSON under
                // the key jOrder.
                string sqlResult = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem, jOrder, null, "获取采购计划NO");
                string tempResult = GetResultStrinFormSQL(sqlResult, sqlCmd);
                if (!String.IsNullOrEmpty(tempResult))
                {
                    debugLog.displayLog("取到采购订单No为:" + tempResult, "");
                    jOrder["jOrder"] = tempResult;
                }
                else
                {
                    // Caught by the catch below, so the caller sees this message after the outer
                    // prefix.
                    throw new Exception("取到采购订单No为空");
                }
            }
            catch (Exception e)
            {
                throw new Exception("取采购订单No出错,错误为: " + e.Message.ToString());
            }
        }
        protected override JObject getUsingTable()//格式：{"UsingTableName":"zdmx","TimeColumnName":"xsrq"},忽略大小写
        {
            return new JObject(){{"UsingTableName","零售单主"},{"TimeColumnName","[日期]"}};
        }
        public override JObject getDefaultDBParam()
        {
            return new JObject() { { "host", "." }, { "user", "sa" }, { "pw", "" } };
        }



        protected override string GetSqlforNewDrugCode()
        {
            string sqlForUpdatePchPlanOtherItem = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
            if (string.IsNullOrWhiteSpace(sqlForUpdatePchPlanOtherItem))
            {
                // Fallback: one above the highest existing product code, with no zero padding. For
                // example, 1050 becomes 1051.
                sqlForUpdatePchPlanOtherItem = @"select max(商品编码)+1 from 商品目录";
            }
            return sqlForUpdatePchPlanOtherItem;
        }
    }
}
