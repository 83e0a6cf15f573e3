/*
 * Supplies this variant's fixed settings: default connection parameters for a local server on port
 * 1521, and GRS_SA_DOC with USEDAY as the table and time column returned by getUsingTable. New
 * drug codes come from the PUB_GOODS_SEQ sequence unless configuration provides other SQL.
 */
using Newtonsoft.Json.Linq;
using System.Windows.Forms;

namespace StoreManager.PurchaseOrderProcess
{
    /// <summary>
    /// 采购处理
    /// </summary>
    internal class PurchaseOrderProcessforyklz : PurchaseOrderProcessBase
    {
        public override JObject getDefaultDBParam()
        {
            JObject returnDBparam = new JObject
            {
                ["host"] = "127.0.0.1,1521",
                ["user"] = "sa",
                ["pw"] = "YOUR_DB_PASSWORD"
            };
            return returnDBparam;
        }

        
        protected override JObject getUsingTable()
        {
            //返回表名和时间字段
            return new JObject
            {
                ["UsingTableName"] = "GRS_SA_DOC",
                ["TimeColumnName"] = "USEDAY"
            };
        }
        protected override string GetSqlforNewDrugCode()
        {

            string sql = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
            if (string.IsNullOrWhiteSpace(sql))
            {
                // NEXTVAL from dual advances the sequence on every run, so each call yields a new
                // value.
                sql = "select PUB_GOODS_SEQ.NEXTVAL from dual";
            }
            return sql;
        }
    }
}
