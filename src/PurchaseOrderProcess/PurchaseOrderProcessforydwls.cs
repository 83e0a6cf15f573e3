/*
 * Retail variant. Before purchase-plan registration and before the OrdTmp step, it builds a query
 * by substituting order fields into a configured SQL template, runs it, and stores the returned
 * sheet number in the order: under jOrder for the plan and under jrOrder for the OrdTmp step. An
 * empty result or a failing query throws. It also names the SalShtChk table with its SDate column
 * and gives a max+1 fallback for new drug codes.
 */
using System;
using System.Linq;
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
    // 零售专用 
    class PurchaseOrderProcessforydwls : PurchaseOrderProcessBase
    {
        /// <summary>
        /// 采购计划登记前动作
        /// </summary>
        /// <param name="sqlConn">数据库连接</param>
        /// <param name="sqlCmd">数据库操作指令</param>
        /// <param name="jOrder">采购订单数据</param>
        /// <param name="debugLog">日志文件</param>
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // The SqlStrForUpdatePchShtDetail setting serves here as the number query. No
                // detail line is passed because the number belongs to the whole order.
                string tempOrderIdsql = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail, jOrder, null, "获取采购计划NO");
                string tempOrderId = GetResultStrinFormSQL(tempOrderIdsql, sqlCmd);
                if (!string.IsNullOrEmpty(tempOrderId))
                {
                    debugLog.displayLog("取到的采购计划新单号:" + tempOrderId, "");
                    jOrder["jOrder"] = tempOrderId;
                }
                else
                {
                    // This is thrown inside the try, so it is rewrapped below; the caller sees
                    // "取采购计划新单号出现异常,错误为: 取到采购订单No为空".
                    throw new Exception("取到采购订单No为空");
                }

            }
            catch (Exception exep)
            {
                throw new Exception("取采购计划新单号出现异常,错误为: " + exep.Message.ToString());
            }
        }

        /// <summary>
        /// 课配送登记前动作
        /// </summary>
        /// <param name="sqlConn">数据库连接</param>
        /// <param name="sqlCmd">数据库操作指令</param>
        /// <param name="jOrder">采购订单数据</param>
        /// <param name="debugLog">日志文件</param>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // Uses the SqlStrForUpdatePchShtOtherItem setting as the number query, a different
                // template from the one used by the plan step.
                string tempOrderIdsql = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem, jOrder, null, "获取采购计划NO");
                string tempOrderId = GetResultStrinFormSQL(tempOrderIdsql, sqlCmd);
                if (!string.IsNullOrEmpty(tempOrderId))
                {
                    debugLog.displayLog("取到的采购记录新单号:" + tempOrderId, "");
                    jOrder["jrOrder"] = tempOrderId;
                }
                else
                {
                    throw new Exception("取到的采购记录新单号");
                }

            }
            catch (Exception exep)
            {
                throw new Exception("取到的采购记录新单号,错误为: " + exep.Message.ToString());
            }
        }
        protected override JObject getUsingTable()
        {
            return new JObject { { "UsingTableName", "SalShtChk" }, { "TimeColumnName", "SDate" } };
        }

        protected override string GetSqlforNewDrugCode()
        {
            if (string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForNewDrugCode))
            {
                // The next code is the highest GoodsItemID plus one, so 1205 becomes 1206. On an
                // empty bsgoods table, max returns NULL, so the result is NULL.
                return "select max(GoodsItemID)+1 from bsgoods";
            }
            return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }
    }
}
