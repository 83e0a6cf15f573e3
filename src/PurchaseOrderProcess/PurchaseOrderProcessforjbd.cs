/*
 * Supplies one customer's hooks for purchase-order processing. The new-drug-code query is taken
 * from configuration as is. Before the receiving step, a new receiving sheet number is read by
 * running a configured query, logged, appended to the au trace and stored in the order as
 * jhOrderId. A failing query or an empty result stops the step with an exception.
 */
using System;
using System.Windows.Forms;
using System.Management;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using MySql.Data.MySqlClient;

namespace StoreManager.PurchaseOrderProcess
{
    /*
     * 老客户
     */
    class PurchaseOrderProcessforjbd : PurchaseOrderProcessBase
    {
       
        /// <summary>
        /// There is no fallback here, so an empty configured query is returned unchanged.
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }

        /// <summary>
        /// 入库前动作
        /// </summary>
        /// <param name="sqlConn">数据库连接</param>
        /// <param name="sqlCmd">数据库操作指令</param>
        /// <param name="jOrder">采购订单数据</param>
        /// <param name="debugLog">日志文件</param>
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            // 收货管理 新单号
            try
            {
                // The configured query runs as written, with no order fields substituted into it.
                jrOrderId = GetResultStrinFormSQL(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem, sqlCmd);
                debugLog.displayLog("取到的收货管理新单号：" + jrOrderId, "");
                au = au + "  取到的收货管理新单号：" + jrOrderId;
            }
            catch (Exception exep)
            {
                debugLog.displayLog("取收货管理新单号出现异常：" + exep.Message, "");
                throw new Exception("取收货管理新单号出现异常:" + exep.Message);
            }
            if (jrOrderId.Equals(""))
            {
                debugLog.displayLog("收货管理生成的新单号为空。。。", "");
                throw new Exception("采购管理生成的新单号为空。。。");
            }
            // Later steps read the number from the order under the key jhOrderId.
            jOrder["jhOrderId"] = jrOrderId;
        }
    }
}
