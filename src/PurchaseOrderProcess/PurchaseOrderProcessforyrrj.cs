/*
 * For one backend, BeforePchPlan runs the configured SqlStrForUpdatePchShtDetail query, filled
 * from jOrder, and stores a non-empty result as the new plan number in jOrder['jOrder']. An empty
 * result or any error surfaces as one wrapped exception. The product-code query defaults to
 * max(proid)+1, and getUsingTable returns empty table and column names.
 */
using System;
using System.CodeDom.Compiler;
using System.Data;
using Newtonsoft.Json.Linq;

namespace StoreManager.PurchaseOrderProcess
{
    /// <summary>
    /// 易然软件访问接口公共方法类
    /// </summary>
    class PurchaseOrderProcessforyrrj: PurchaseOrderProcessBase 
    {
        /// <summary>
        /// 自定义处理药品计划
        /// </summary>
        /// <param name="sqlConn"></param>
        /// <param name="sqlCmd"></param>
        /// <param name="jOrder"></param>
        /// <param name="debugLog"></param>
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            //生成采购订单
            try
            {
                // There is no fallback query here, so a blank setting is passed on to replaceStr
                // as it is.
                string paraSql = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
                string sqlStr = JsonProcess.replaceStr(paraSql, jOrder, null, "获取采购计划NO");

                // Despite its name, ProductId holds the new plan number returned by the query.
                string ProductId = GetResultStrinFormSQL(sqlStr, sqlCmd);
                if (!string.IsNullOrEmpty(ProductId))
                {
                    debugLog.displayLog("取到的采购计划新单号:" + ProductId, "");
                    jOrder["jOrder"] = ProductId;
                }
                else
                {
                    throw new Exception("取到采购订单No为空");
                }
               
            }catch(Exception ex)
            {
                // Both the empty-result exception and any query error end up with this prefix.
                throw new Exception("取采购计划新单号出现异常,错误为: " + ex.Message.ToString());
            }
        }
        protected override JObject getUsingTable()
        {
            // Returns empty strings for both the table name and the time column.
            return new JObject() {
                { "UsingTableName", "" },
                { "TimeColumnName", "" }
            };
        }
        /// <summary>
        /// 取药品新ID，药品段需要自定义sql
        /// </summary>
        /// <returns></returns>
        protected override string GetSqlforNewDrugCode()
        {
            if (string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForNewDrugCode))
            {
                // The default next product id is the current maximum plus one, e.g. 105 gives 106;
                // on an empty product table, max is NULL and so is the result.
                return "select max(proid)+1 from product";
            }
            else
            {
                return SysConfigRequest.Instance.SqlStrForNewDrugCode;
            } 
        }
    }
}
