/*
 * Overrides for another schema. The record step runs a configured query and stores the purchase
 * order number in jOrder["jOrder"]. The other members supply a numeric new-code query, the table
 * and time column, and default database connection parameters.
 */
using System;
using System.Linq;
using System.Data;

using System.Windows.Forms;
using System.Data.SqlClient;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforjdxt : PurchaseOrderProcessBase
    {
        /// <summary>
        /// The configured SqlStrForUpdatePchShtOtherItem is filled from jOrder before it runs. An
        /// empty result throws, and the catch below rethrows that exception with a second prefix.
        /// </summary>
        public override void BeforeOrdTmp(System.Data.IDbConnection sqlConn, System.Data.IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                String sqlstr = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem, jOrder, null, "获取采购计划NO");
                String jOrder_No = GetResultStrinFormSQL(sqlstr, sqlCmd);
                if (!string.IsNullOrEmpty(jOrder_No))
                {
                    debugLog.displayLog("取到采购订单No为:" + jOrder_No,"");
                    jOrder["jOrder"] = jOrder_No;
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
        /// <summary>
        /// The default considers only numeric med_no values and returns their maximum plus one as
        /// text; for example, 1041 gives '1042'.
        /// </summary>
        protected override String GetSqlforNewDrugCode()
        {
            
            String sqlstr = SysConfigRequest.Instance.SqlStrForNewDrugCode;
            
            if (string.IsNullOrWhiteSpace(sqlstr))
            {
                sqlstr = "select cast(max(cast(med_no as numeric))+1 as varchar) from Mat_med where ISNUMERIC(med_no)=1 ";
            }
            
            return sqlstr;
            
        }
        /// <summary>
        /// The time column name is given already wrapped in square brackets.
        /// </summary>
        protected override JObject getUsingTable()
        {
            return new JObject()
                {
                    {"UsingTableName","mat_retail" },
                    {"TimeColumnName","[retail_billdate]" }
                };

        }
        //用于修改访问数据库体系的用户参数
        public override JObject getDefaultDBParam()
        {
            return new JObject()
                {
                    {"host","." },
                    {"user","sa" },
                    {"pw","" }
                };
        }
    }
}
