/*
 * For one backend, BeforeOrdTmp fetches a purchase-order number before the order is staged. It
 * runs the configured SqlStrForUpdatePchShtOtherItem query (or 'select NewID()' when blank),
 * filled from jOrder, and stores a non-empty result in jOrder['cgOrderId']. An empty result or any
 * error becomes one wrapped exception. The other overrides name the sales table and build
 * five-digit product codes from stock rows.
 */
using System;
using System.Data;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace StoreManager.PurchaseOrderProcess
{
    /// <summary>
    /// 易然医保宫3定制方式，流程见说明文档
    /// </summary>
    class PurchaseOrderProcessforyrybg3 : PurchaseOrderProcessBase 
    {
  
        
        /// <summary>
        /// 自定义的采购回调之前处理入口, 
        /// </summary>
        /// <param name="sqlConn"></param>
        /// <param name="sqlCmd"></param>
        /// <param name="jOrder"></param>
        /// <param name="debugLog"></param>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            //获取到商品编号后进入,BeforeOrdTmp自定义执行入口。。。

            //生成采购订单
            try
            {

                string paraSql = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;
                if (string.IsNullOrWhiteSpace(paraSql))
                {
                    // With no configured query, the order number becomes a freshly generated GUID
                    // string.
                    paraSql = "select NewID()";
                }
                string sqlStr = JsonProcess.replaceStr(paraSql, jOrder, null, "获取采购计划NO");

                // The query runs through the supplied sqlCmd; sqlConn is not used here.
                string cgOrderId = GetResultStrinFormSQL(sqlStr, sqlCmd);
                if (!string.IsNullOrEmpty(cgOrderId))
                {
                    debugLog.displayLog("取到采购订单No为:" + cgOrderId, "");
                    jOrder["cgOrderId"] = cgOrderId;
                }
                else
                {
                    // The catch below re-wraps this message with the purchase-order error prefix.
                    throw new Exception("取到采购订单No为空");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("取采购订单No出错,错误为: " + ex.Message.ToString());
            }
        }
        /// <summary>
        /// 获取终端库表信息sales,retPurchasedIdsql
        /// </summary>
        /// <returns></returns>
        protected override JObject getUsingTable()
        {
            // Names the sales table and its time column.
            return new JObject() {
                { "UsingTableName", "POSSellOut" },
                { "TimeColumnName", "CHALKDATE" }
            };
        }
        /// <summary>
        /// 自定义sql的配置方法
        /// </summary>
        /// <returns></returns>
        protected override string GetSqlforNewDrugCode()
        {
            string sqlStr = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
            if(string.IsNullOrWhiteSpace(sqlStr))
            {
                // Yields the prefix plus a five-digit counter, e.g. a highest HH tail of '00099'
                // gives prefix+'00100', and no rows for the prefix gives prefix+'00001'.
                sqlStr = "select 'VAL_sortId_1'+ case when not EXISTS(select HH from YW_KCK where LB='VAL_sortId_1') then '00001' else right('00000'+cast(max(RIGHT(HH, 5))+1 as VARCHAR),5) end from YW_KCK where LB='VAL_sortId_1'";
            }
            return sqlStr;
        }


    }
}
