/*
 * Sets up the variant that fetches a new purchase-record number before the record stage, names
 * Sheet_零售收款台 with its _date column as its table, and falls back to Info_药品 for new drug codes.
 * The stage insert methods are not overridden here, so they come from PurchaseOrderProcessBase.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Linq;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforjke : PurchaseOrderProcessBase
    {
        /// <summary>
        /// Unlike the other variants, this fills the SqlStrForUpdatePchShtOtherItem template and
        /// stores the result under the key "jrOrder". An empty result is still thrown and wrapped
        /// into one exception.
        /// </summary>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                string sqlStr = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem, jOrder, null, "获取采购计划NO");

                string tmpStr = GetResultStrinFormSQL(sqlStr, sqlCmd);
                if (!string.IsNullOrEmpty(tmpStr))
                {
                    debugLog.displayLog("取到的采购记录新单号:" + tmpStr, "");
                    jOrder["jrOrder"] = tmpStr;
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

        protected override JObject getUsingTable()
        {
            return new JObject() { 
                    { "UsingTableName", "Sheet_零售收款台" }, {"TimeColumnName","_date"} 
                };
        }

        protected override string GetSqlforNewDrugCode()
        {
            if (string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForNewDrugCode))
            {
                // Fallback: the highest _id in Info_药品 plus one, used only when the setting is
                // null or empty.
                return "select max(_id)+1 from Info_药品 ";
            }
            else
            {
                return SysConfigRequest.Instance.SqlStrForNewDrugCode;
            }
        }
    }
}
