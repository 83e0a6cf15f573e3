/*
 * Fetches two different new numbers through configured queries, at two separate stages.
 * BeforePchPlan stores the result of the SqlStrForUpdatePchShtDetail query as "jOrder".
 * BeforeOrdTmp stores the result of the SqlStrForUpdatePchShtOtherItem query as "jrOrder". Both
 * write onto the ref order and throw when the query returns nothing. The class also names the
 * lingshoud sales table with its xiaoshousj time column, and falls back to max(id)+1 on shangpin
 * for new product codes.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Data;

namespace StoreManager
{
    namespace PurchaseOrderProcess
    {
        class PurchaseOrderProcessforws : PurchaseOrderProcessBase
        {
            public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
            {
                // An empty result throws inside this try. The catch then rewraps it, so the caller
                // sees both message prefixes.
                try
                {
                    string strCommand = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail, jOrder, null, "获取采购计划NO");
                    string res = GetResultStrinFormSQL(strCommand, sqlCmd);
                    if (false == string.IsNullOrEmpty(res))
                    {
                        debugLog.displayLog("取到的采购计划新单号:" + res, "");
                        jOrder["jOrder"] = res;
                    }
                    else
                    {
                        throw new Exception("取到采购订单No为空");
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("取采购计划新单号出现异常,错误为: " + ex.Message.ToString());
                }
            }
            public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
            {
                try
                {
                    // The query for this stage comes from a different setting than the one in
                    // BeforePchPlan, and its result is stored under a separate key.
                    string strCommand = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem, jOrder, null, "获取采购计划NO");
                    string res = GetResultStrinFormSQL(strCommand, sqlCmd);
                    if (false == string.IsNullOrEmpty(res))
                    {
                        debugLog.displayLog("取到的采购记录新单号:" + res, "");
                        jOrder["jrOrder"] = res;
                    }
                    else
                    {
                        throw new Exception("取到的采购记录新单号");
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("取到的采购记录新单号,错误为: " + ex.Message.ToString());
                }
            }
            protected override JObject getUsingTable()
            {
                return new JObject
                {
                    ["UsingTableName"] = "lingshoud",
                    ["TimeColumnName"] = "xiaoshousj"
                };
            }
            protected override string GetSqlforNewDrugCode()
            {
                // Only an empty or null setting triggers the fallback; for example, a top id of
                // 500 yields 501.
                if (string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForNewDrugCode))
                {
                    return "select max(id)+1 from shangpin" ;
                }

                return SysConfigRequest.Instance.SqlStrForNewDrugCode;
            }
        }
    }
}
