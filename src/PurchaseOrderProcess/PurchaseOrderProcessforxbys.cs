/*
 * Supplies only this schema's table name, AAAAABG, and time column, datetimes; every other
 * purchase order step comes from PurchaseOrderProcessBase.
 */
using System.Windows.Forms;
using System.Data.SqlClient;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforxbys : PurchaseOrderProcessBase
    {
        protected override JObject getUsingTable()
        {
            return new JObject()
                {
                    {"UsingTableName","AAAAABG" },
                    {"TimeColumnName","datetimes" }
                };
        }
    }
}
