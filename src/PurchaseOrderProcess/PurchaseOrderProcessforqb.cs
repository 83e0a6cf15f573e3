/*
 * Variant that fetches a new purchase plan number before the plan step, names its sales flow table
 * and time column, and supplies a next-item-number query with a built-in fallback.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Linq;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforqb : PurchaseOrderProcessBase
    {

        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // The plan number query is read from SqlStrForUpdatePchShtDetail, and its result
                // is stored under the order key jOrder.
                string sqlResult = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail, jOrder, null, "获取采购计划NO");
                string tempResult = GetResultStrinFormSQL(sqlResult, sqlCmd);
                if (!String.IsNullOrEmpty(tempResult))
                {
                    debugLog.displayLog("取到的采购计划新单号:" + tempResult, "");
                    jOrder["jOrder"] = tempResult;
                }
                else
                {
                    // Caught by the catch below and rewrapped with the outer prefix.
                    throw new Exception("取到采购订单No为空");
                }
            }
            catch (Exception e)
            {
                throw new Exception("取采购计划新单号出现异常,错误为: " + e.Message.ToString());
            }
        }

        protected override JObject getUsingTable()//格式：{"UsingTableName":"zdmx","TimeColumnName":"xsrq"},忽略大小写
        {
            return new JObject() { { "UsingTableName", "t_rm_saleflow" }, { "TimeColumnName", "oper_date" } };
        }
        protected override string GetSqlforNewDrugCode()
        {
            if (string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForNewDrugCode))
            {
                // Fallback: the highest item_no plus one, left-padded with zeros to seven
                // characters. For example, 123 gives 0000124.
                return @"select right('0000000'+ cast(max(item_no)+1 as  varchar),7)  from t_bd_item_info";
            }
            return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }
        
    }
}
