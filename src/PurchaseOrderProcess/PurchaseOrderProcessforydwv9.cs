/*
 * Settings for another store layout: SalShtChk as the usage table with Sdate+sTime as its time, a
 * default connection to the local server as sa, and the SQL that produces a new drug code.
 */
using Newtonsoft.Json.Linq;
using System.Data.SqlClient;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforydwv9 : PurchaseOrderProcessBase
    {
        protected override JObject getUsingTable()
        {
            JObject jObj = new JObject();
            jObj["UsingTableName"] = "SalShtChk";
            jObj["TimeColumnName"] = "Sdate+sTime";
            return jObj;
        }
        /// <summary>
        /// 获取默认数据库连接
        /// </summary>
        public override JObject getDefaultDBParam()
        {
            return new JObject
                {
                    { "host", "." },
                    { "user", "sa" },
                    { "pw", "" }
                };
        }
        protected override string GetSqlforNewDrugCode()
        {
            string sqlStr = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
            if (string.IsNullOrWhiteSpace(sqlStr))
            {              
                // Used only when SqlStrForInsertPchShtOtherItem is blank: takes the top goodsid in
                // descending order among those not starting with 9, plus one.
                sqlStr = "SELECT TOP 1 goodsid+1 from bsgoods where goodsid not LIKE '9%'  ORDER BY goodsid DESC";//获取最大的商品ID
            }
            return sqlStr;
        }       

    }
}
