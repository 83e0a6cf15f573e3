/*
 * Before the receiving records are written, runs the configured SQL that yields a new receiving
 * order number and stores it in the order under SHOrderId. The new-drug-code lookup returns the
 * configured SQL unchanged.
 */
using System.Data;
using Newtonsoft.Json.Linq;
using System;

namespace StoreManager.PurchaseOrderProcess
{
    /// <summary>
    /// 定制化操作类
    /// </summary>
    class PurchaseOrderProcessforas : PurchaseOrderProcessBase
    {


        /// <summary>
        /// 获取新药品编码的SQL语句（需要各门店配置相应属性）
        /// </summary>
        /// <returns></returns>
        protected override string GetSqlforNewDrugCode()
        {
            return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }

    
        /// <summary>
        /// 收货处理
        /// </summary>
        /// <param name="sqlConn"></param>
        /// <param name="sqlCmd"></param>
        /// <param name="jOrder"></param>
        /// <param name="debugLog"></param>
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
              //从配置表内执行一段sql,从执行结果集内取单号
            try
            {
                // The number is kept in the inherited jrOrderId field, and the last line of this
                // method also copies it into the order.
                jrOrderId = GetResultStrinFormSQL(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem, sqlCmd);
                debugLog.displayLog("取到的收货管理新单号：" + jrOrderId, "");
                au += "  取到的收货管理新单号：" + jrOrderId;

            }
            catch (Exception e)
            {
                debugLog.displayLog("取收货管理新单号出现异常：" + e.Message, "");
                throw new Exception("取收货管理新单号出现异常:" + e.Message);
            }

            // A failed query has already thrown above. An empty result also stops the step, so the
            // caller never gets an order without an SHOrderId.
            if (jrOrderId.Equals(""))
            {
                debugLog.displayLog("收货管理生成的新单号为空。。。", "");
                throw new Exception("采购管理生成的新单号为空。。。");
            }

            jOrder["SHOrderId"] = jrOrderId;
        }
    }
}
