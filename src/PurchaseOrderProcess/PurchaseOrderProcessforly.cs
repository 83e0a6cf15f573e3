/*
 * Takes a new order number from a configured query before the purchase record step and stores it
 * in jOrder["invid"]. It names jxc_jhd with its [j_jhrq] column as the table in use and supplies
 * default parameters for a local server login.
 */
using Newtonsoft.Json.Linq;
using System;


namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforly : PurchaseOrderProcessBase
    {

        /// <summary>
        /// The template comes from SqlStrForUpdatePchShtOtherItem and is filled from jOrder only,
        /// with no detail line. An empty result raises an error that the catch below wraps again,
        /// so the final message carries both prefixes.
        /// </summary>
        public override void BeforeOrdTmp(System.Data.IDbConnection sqlConn, System.Data.IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                //获取采购单新单号
                string sqlStrForGetNewNo = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;
                sqlStrForGetNewNo = JsonProcess.replaceStr(sqlStrForGetNewNo, jOrder, null, "获取采购订单NO");
                string valueresult = GetResultStrinFormSQL(sqlStrForGetNewNo, sqlCmd);
                if (!string.IsNullOrEmpty(valueresult))
                {
                    debugLog.displayLog("取到采购订单No为:" + valueresult, "");
                    jOrder["invid"] = valueresult;
                }
                else { throw new Exception("取到采购订单No为空"); };
            }
            catch (Exception ex)
            {
                throw new Exception("取采购订单No出错,错误为: " + ex.Message.ToString());
            }


        }

        /// <summary>
        /// Null or whitespace-only settings become an empty string, so this never returns null.
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            string sqlStrForGetNewDrugCode = SysConfigRequest.Instance.SqlStrForNewDrugCode;
            if (string.IsNullOrWhiteSpace(sqlStrForGetNewDrugCode))
            {
                sqlStrForGetNewDrugCode = "";
            }
            return sqlStrForGetNewDrugCode;
        }

        protected override JObject getUsingTable()
        {
            return new JObject
            {
                {"UsingTableName","jxc_jhd" },
                {"TimeColumnName", "[j_jhrq]"}
            };
        }


        /// <summary>
        /// Host "." is the local machine, with the sa user.
        /// </summary>
        public override JObject getDefaultDBParam()
        {
            return new JObject() { { "host", "." }, { "user", "sa" }, { "pw", "" } };
        }

    }
}
