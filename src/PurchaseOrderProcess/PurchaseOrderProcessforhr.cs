/*
 * Supplies the hr-specific parts of the purchase-order flow. It returns the SQL text for new drug
 * codes, fetching it from system config while that text is still empty. It also returns the table
 * name and time column used by the base process.
 */
using Newtonsoft.Json.Linq;
using System;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforhr : PurchaseOrderProcessBase
    {

        protected override String GetSqlforNewDrugCode()
        {
            if (SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail.Equals(""))
            {
                SysConfigRequest.Instance.RequestSysConfig(null, null);
            }
            return SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;

        }

        protected override JObject getUsingTable()
        {
            JObject jObject = new JObject();
            jObject["UsingTableName"] = "IDXRetail";
            jObject["TimeColumnName"] = "rqi";
            return jObject;
        }
    }
}
