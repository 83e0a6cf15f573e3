/*
 * Gives one store schema its own settings. BeforeOrdTmp runs the configured
 * SqlStrForUpdatePchShtOtherItem query and puts the resulting order number on the ref order under
 * "jOrder"; it throws a wrapped exception when the result is empty. The class also supplies an
 * 11-digit product-code fallback query, the in_bill table with its bracketed [Add_Date] time
 * column, and default database parameters.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Data;

namespace StoreManager
{
    namespace PurchaseOrderProcess
    {
        class PurchaseOrderProcessforxsw : PurchaseOrderProcessBase
        {
            public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
            {
                try
                {
                    // The query is filled from the order's values before it runs.
                    string strCommand = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem, jOrder, null, "获取采购计划NO");
                    string res = GetResultStrinFormSQL(strCommand, sqlCmd);
                    if (false == string.IsNullOrEmpty(res))
                    {
                        debugLog.displayLog("取到采购订单No为:" + res, "");
                        jOrder["jOrder"] = res;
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

            protected override string GetSqlforNewDrugCode()
            {
                string strCommand = SysConfigRequest.Instance.SqlStrForNewDrugCode;
                // A blank or whitespace-only setting means the built-in query is used.
                if (string.IsNullOrWhiteSpace(strCommand))
                {
                    // Takes the first numeric p_id in descending order, adds one, and left-pads
                    // the result with zeros to 11 characters. For example, 00000000123 gives
                    // 00000000124.
                    strCommand = "select right ('00000000000'+cast(cast((select top 1 p_id from goods  where isnumeric(p_id)=1   order by p_id desc)as numeric)+1 as varchar),11) ";
                }
                return strCommand;
            }
            protected override JObject getUsingTable()
            {
                return new JObject
                {
                    ["UsingTableName"] = "in_bill",
                    ["TimeColumnName"] = "[Add_Date]"
                };
            }


            public override JObject getDefaultDBParam()
            {
                return new JObject
                {
                    ["host"] = ".",
                    ["user"] = "sa",
                    ["pw"] = ""
                };
            }
        }
    }
}
