/*
 * Takes the purchase plan number from a configured query, names xyck with its 出库时间 column as the
 * table in use, and falls back to a built-in query for new drug codes.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;


namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforlx : PurchaseOrderProcessBase
    {

        /// <summary>
        /// Fills the SqlStrForUpdatePchShtDetail template from jOrder and passes it with the
        /// caller's sqlCmd to GetResultStrinFormSQL. A non-empty result is stored under the key
        /// "jOrder". An empty result is thrown inside the try, so the catch rethrows it with its
        /// own prefix added.
        /// </summary>
        public override void BeforePchPlan(System.Data.IDbConnection sqlConn, System.Data.IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                string sqlStrForGetNewNo = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
                sqlStrForGetNewNo = JsonProcess.replaceStr(sqlStrForGetNewNo, jOrder, null, "获取采购计划NO");
                string valueresult = GetResultStrinFormSQL(sqlStrForGetNewNo, sqlCmd);
                if (!string.IsNullOrEmpty(valueresult))
                {
                    debugLog.displayLog("取到的采购计划新单号:" + valueresult, "");
                    jOrder["jOrder"] = valueresult;
                }
                else { throw new Exception("取到采购订单No为空"); };

            }
            catch (Exception ex)
            {
                throw new Exception("取采购计划新单号出现异常,错误为: " + ex.Message.ToString());
            }

        }
        protected override JObject getUsingTable()
        {
            return new JObject
            {
                {"UsingTableName","xyck" },
                {"TimeColumnName", "出库时间"}
            };
        }

        /// <summary>
        /// Uses the configured SQL unless it is null or empty; a whitespace-only setting is
        /// returned as is.
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            if (string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForNewDrugCode))
            {
                return "select max(id)+1 from jbyp";
            }
            return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }
    }
}
