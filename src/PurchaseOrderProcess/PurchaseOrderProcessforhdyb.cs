/*
 * Before an order is inserted, runs one configured query to find the length of the trailing
 * incrementing part of bill numbers, and stores that length in the order JSON as billLen.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Linq;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforhdyb: PurchaseOrderProcessBase
    {
        public override void proOrderBeforeInsert(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, ref JToken tempData, Log debugLog)
        {
            try
            {
                string sqlStr = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;
                if (string.IsNullOrWhiteSpace(sqlStr))   //处理订单后面递增字符位数
                {
                    // Fallback query: the length of one acceptno from position 10 onward (6 + 3 +
                    // 1). For example, a 13-character acceptno gives 4.
                    sqlStr = @"select len(substring((select top 1 acceptno from u_long_accept_m),6+len('001')+1,100))";
                }
                string sqlResult = JsonProcess.replaceStr(sqlStr, jOrder, null, "获取订单后面递增字符长度");
                string tempResult = GetResultStrinFormSQL(sqlResult, sqlCmd);
                if (!String.IsNullOrEmpty(tempResult))
                {
                    debugLog.displayLog("订单后面递增字符长度为:" + tempResult, "");
                    jOrder["billLen"] = tempResult;
                }
                else
                {
                    // This throw is caught by the catch below and rewrapped, so an empty result
                    // reaches the caller with both messages joined.
                    throw new Exception("订单后面递增字符长度为空");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("订单后面递增字符长度出错,错误为: " + ex.Message.ToString());
            }
        }
    }
}
