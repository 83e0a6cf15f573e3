/*
 * Sets up the variant that fetches a purchase-order number before the record stage, pads new drug
 * codes to seven digits, and supplies local SQL Server defaults for the connection. The stage
 * insert methods are not overridden here, so they come from PurchaseOrderProcessBase.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforhk : PurchaseOrderProcessBase
    {
        #region 工作方法


        /// <summary>
        /// Fills SqlStrForUpdatePchShtDetail from jOrder and stores the non-empty result under
        /// "jOrder". Here this happens before the record stage, not before the plan stage. An empty
        /// result and any error surface as one wrapped exception.
        /// </summary>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                string sqlStr = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail, jOrder, null, "获取采购订单NO");

                string tmpStr = GetResultStrinFormSQL(sqlStr, sqlCmd);
                if (!string.IsNullOrEmpty(tmpStr))
                {
                    debugLog.displayLog("取到采购订单No为:" + tmpStr, "");
                    jOrder["jOrder"] = tmpStr;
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
        }

        #endregion

        protected override string GetSqlforNewDrugCode()
        {
            string tmpStr = SysConfigRequest.Instance.SqlStrForNewDrugCode;
            if (string.IsNullOrWhiteSpace(tmpStr))
            {
                // Fallback: take the highest seven-character pro_id plus one, left-pad it with
                // zeros and keep the last seven characters, so a highest pro_id of 0000123 gives
                // 0000124. With no seven-character ids the value is NULL, and isnull returns
                // 0000001.
                tmpStr = "select isnull(RIGHT(REPLICATE('0',7)+CAST((select max(pro_id)+1 from product where len(pro_id)=7)  as varchar(50)),7),'0000001')";

            }
            return tmpStr;
        }

        protected override JObject getUsingTable()
        {
            // Unlike the other variants, the time column name is given with SQL Server brackets.
            return new JObject() { 
                    { "UsingTableName", "p_sale" }, {"TimeColumnName","[psl_date]"} 
                };
        }

        /// <summary>
        /// Default connection settings: host "." is the local default SQL Server instance, with the
        /// sa login.
        /// </summary>
        public override JObject getDefaultDBParam()
        {
            return new JObject()
            {
                {"host","."},
                {"user","sa"},
                {"pw",""}
            };
        }
    }
}
