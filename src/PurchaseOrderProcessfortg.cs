/*
 * Overrides only two settings and takes all other behavior from PurchaseOrderProcessBase. It
 * returns default database parameters under the host, user and pw keys, and the sales table
 * pos_daysum with its oper_date time column.
 */
using Newtonsoft.Json.Linq;

namespace StoreManager
{
    namespace PurchaseOrderProcess
    {
        class PurchaseOrderProcessfortg : PurchaseOrderProcessBase
        {
            public override JObject getDefaultDBParam()
            {
                return new JObject
                {
                    ["host"] = ".",
                    ["user"] = "sa",
                    ["pw"] = ""
                };
            }

            protected override JObject getUsingTable()
            {
                return new JObject
                {
                    ["UsingTableName"] = "pos_daysum",
                    ["TimeColumnName"] = "oper_date"
                };
            }
        }
    }
}
