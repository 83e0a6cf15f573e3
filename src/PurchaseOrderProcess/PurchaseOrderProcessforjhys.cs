/*
 * Customizes the purchase-order flow for a variant whose order number comes from a configured
 * query and whose sales table and columns have Chinese names. BeforeOrdTmp fills the
 * SqlStrForUpdatePchShtOtherItem template through JsonProcess.replaceStr with jOrder, runs it and
 * stores a non-empty result under jOrder's jOrder key.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Data;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforjhys : PurchaseOrderProcessBase
    {
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                var sqlStr = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem, jOrder, null, "获取采购计划NO");
                var jOrderId = GetResultStrinFormSQL(sqlStr, sqlCmd);
                if (!string.IsNullOrEmpty(jOrderId))
                {
                    debugLog.displayLog("取到采购订单No为:" + jOrderId, "");
                    jOrder["jOrder"] = jOrderId;
                }
                else
                {
                    // This throw lands in the catch below, so the caller sees it wrapped in the
                    // outer message.
                    throw new Exception("取到采购订单No为空");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("取采购订单No出错,错误为: " + ex.Message.ToString());
            }
        }

        protected override JObject getUsingTable()
        {
            return new JObject { { "UsingTableName", "零售单主" }, { "TimeColumnName", "日期" } };
        }

        protected override string GetSqlforNewDrugCode()
        {
            // A null or empty setting falls back to the next code after the largest 商品编码 in 商品目录.
            if (string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForNewDrugCode))
            {
                return "select max(商品编码)+1 from 商品目录";
            }
            return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }
    }
}
