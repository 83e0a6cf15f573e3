/*
 * Sets up the variant that fetches a purchase-plan number before the plan stage, names SalShtChk
 * with its SDate column as its table, and falls back to tb_MedDictionary for new drug codes. The
 * stage insert methods are not overridden here, so they come from PurchaseOrderProcessBase.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Linq;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforhj : PurchaseOrderProcessBase
    {
        /// <summary>
        /// Same lookup as PurchaseOrderProcessforhbtls.BeforePchPlan. It fills the
        /// SqlStrForUpdatePchShtDetail template from jOrder and stores the non-empty result under
        /// "jOrder". Any failure, including an empty result, is wrapped in one exception.
        /// </summary>
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                string sqlStr = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail, jOrder, null, "获取采购计划NO");
                string tmpStr = GetResultStrinFormSQL(sqlStr, sqlCmd);
                if (!string.IsNullOrEmpty(tmpStr))
                {
                    debugLog.displayLog("取到的采购计划新单号:" + tmpStr, "");
                    jOrder["jOrder"] = tmpStr;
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

        protected override JObject getUsingTable()
        {
            return new JObject() { 
                    { "UsingTableName", "SalShtChk" }, {"TimeColumnName","SDate"} 
                };
        }

        /// <summary>
        /// Uses the configured query unless it is null or empty; a whitespace-only setting is
        /// returned unchanged. The fallback returns the highest id in tb_MedDictionary plus one.
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            if (string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForNewDrugCode))
            {
                return "select max(id)+1 from tb_MedDictionary ";
            }
            else
            {
                return SysConfigRequest.Instance.SqlStrForNewDrugCode;
            }
        }
    }
}
