/*
 * Customer-specific variant that drives the OrdTmp and receiving (PchTrans) steps entirely from
 * configured SQL templates. Each step is entered only when its check flag is set and at least one
 * of its four templates is non-empty. The before-hooks are left empty, so no sheet number is
 * fetched first. Both process methods run on the caller's command in a fixed order: the summary
 * insert once, then each detail line's insert and update, then the summary update once, skipping
 * any empty template. Any failure is logged with the order id (plus the drug code for detail
 * lines) and rethrown with the executed SQL.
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
    //客户定制
    class PurchaseOrderProcessforyh : PurchaseOrderProcessBase
    {
        public override bool IsEnterOrdTmp(JObject jOrder, bool isOrdTmpCheck, Log debugLog)
        {
            // && short-circuits, so with the flag false the result is false and no setting is
            // read. With the flag true and only the detail update configured, the step is entered.
            return isOrdTmpCheck && (!SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpOrder.Equals("") || !SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpDetail.Equals("")
                  || !SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpOrder.Equals("") || !SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpDetail.Equals(""));
        }

        /// <summary>
        /// Left empty, so the OrdTmp step starts without fetching or adding any sheet number to the
        /// order.
        /// </summary>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
        }

        /// <summary>
        /// 课配送处理
        /// </summary>
        /// <param name="sqlConn">数据库连接</param>
        /// <param name="sqlCmd">数据库操作指令</param>
        /// <param name="jOrder">采购订单数据</param>
        /// <param name="debugLog">日志文件</param>
        public override int proOrderInsertForPchOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            // Templates are read once per call, so every detail line uses the same settings.
            string insertTranSummaryCommand = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpOrder;
            string insertTranDetailCommand = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpDetail;
            string updateTranSummaryCommand = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpOrder;
            string updateTranDetailCommand = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpDetail;

            // The _replaced copies hold the substituted text. Each is reset to its raw template
            // after use, so the next detail line is substituted from the placeholders rather than
            // from text already filled with the previous line's values.
            string insertTranSummaryCommand_replaced = insertTranSummaryCommand;
            string insertTranDetailCommand_replaced = insertTranDetailCommand;
            string updateTranSummaryCommand_replaced = updateTranSummaryCommand;
            string updateTranDetailCommand_replaced = updateTranDetailCommand;

            // orderId must be present and convertible to int, otherwise the cast throws before any
            // SQL runs. The value is used only in log and error messages.
            int orderId = (int)jOrder["orderId"];
            // Only inserts assign rows, so the result is the count from the last insert that ran.
            // For example, a summary insert of 1 row followed by three detail inserts of 2, 1 and
            // 1 rows returns 1. With no insert templates configured, it returns 0.
            int rows = 0;
            if (!string.IsNullOrEmpty(insertTranSummaryCommand))
            {

                insertTranSummaryCommand_replaced = JsonProcess.replaceStr(insertTranSummaryCommand_replaced, jOrder, null, "采购记录 汇总插入");
                try
                {
                    rows = SqlProcessor.ExecuteCommd(insertTranSummaryCommand_replaced, sqlCmd);
                }
                catch (Exception ee)
                {
                    debugLog.displayLog("插入采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "[异常]");
                    throw new Exception("插入采购记录汇总表时出现异常 具体是：" + ee.Message + "当前执行的sql是：" + insertTranSummaryCommand_replaced);
                }
                insertTranSummaryCommand_replaced = insertTranSummaryCommand;
            }

            //将结果直接插入到采购流转表中
            foreach (JObject jOrderDetail in jOrder["details"])
            {
                // Read before any SQL runs, so a failing line can be named in the log.
                string drugCode = jOrderDetail["drugCode"].ToString();
                if (!string.IsNullOrEmpty(insertTranDetailCommand))
                {
                    // Both the order and the current detail are passed, so templates can use
                    // order-level and line-level fields.
                    insertTranDetailCommand_replaced = JsonProcess.replaceStr(insertTranDetailCommand_replaced, jOrder, jOrderDetail, "采购记录 明细插入");
                    try
                    {
                        rows = SqlProcessor.ExecuteCommd(insertTranDetailCommand_replaced, sqlCmd);
                    }
                    catch (Exception ee)
                    {
                        debugLog.displayLog("插入采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("插入采购记录明细表时出现异常 具体是：" + ee.Message + "当前执行的sql是：" + insertTranDetailCommand_replaced);
                    }
                    insertTranDetailCommand_replaced = insertTranDetailCommand;
                }
                if (!string.IsNullOrEmpty(updateTranDetailCommand))
                {
                    updateTranDetailCommand_replaced = JsonProcess.replaceStr(updateTranDetailCommand_replaced, jOrder, jOrderDetail, "采购记录 明细更新");
                    try
                    {
                        // The update's row count is discarded and does not affect the return
                        // value.
                        SqlProcessor.ExecuteCommd(updateTranDetailCommand_replaced, sqlCmd);
                    }
                    catch (Exception ee)
                    {
                        debugLog.displayLog("更新采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("更新采购记录明细表时出现异常 具体是：" + ee.Message + "当前执行的sql是：" + updateTranDetailCommand_replaced);
                    }
                    updateTranDetailCommand_replaced = updateTranDetailCommand;
                }
            }
            // Runs once after the loop, so it follows every detail insert and update of this
            // order.
            if (!string.IsNullOrEmpty(updateTranSummaryCommand))
            {

                updateTranSummaryCommand_replaced = JsonProcess.replaceStr(updateTranSummaryCommand_replaced, jOrder, null, "采购记录 汇总更新");
                try
                {
                    SqlProcessor.ExecuteCommd(updateTranSummaryCommand_replaced, sqlCmd);
                }
                catch (Exception ee)
                {
                    debugLog.displayLog("更新采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "[异常]");
                    throw new Exception("更新采购记录汇总表时出现异常 具体是：" + ee.Message + "当前执行的sql是：" + updateTranSummaryCommand_replaced);
                }
                updateTranSummaryCommand_replaced = updateTranSummaryCommand;
            }
            return rows;
        }

        /// <summary>
        /// Applies the same rule as the OrdTmp check to the four receiving templates.
        /// </summary>
        public override bool IsEnterPchTrans(JObject jOrder, bool isTransCheck, Log debugLog)
        {
            return isTransCheck && (!SysConfigRequest.Instance.SqlStrForInsertPchTransOrder.Equals("") || !SysConfigRequest.Instance.SqlStrForInsertPchTransDetail.Equals("")
                || !SysConfigRequest.Instance.SqlStrForUpdatePchTransOrder.Equals("") || !SysConfigRequest.Instance.SqlStrForUpdatePchTransDetail.Equals(""));
        }
        /// <summary>
        /// Left empty, so the receiving step runs without a preceding number lookup.
        /// </summary>
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
        }

        /// <summary>
        /// 流转处理
        /// </summary>
        /// <param name="sqlConn">数据库连接</param>
        /// <param name="sqlCmd">数据库操作指令</param>
        /// <param name="jOrder">采购订单数据</param>
        /// <param name="debugLog">日志文件</param>
        /// <param name="isRejectedCheck">是否已经验收单据</param>
        public override int proOrderInsertForPchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder,bool isRejectedCheck, Log debugLog)
        {
            // Follows the same order and reset scheme as proOrderInsertForPchOrdTmp, using the
            // four receiving templates and receiving labels in logs and errors.
            string insertTranSummaryCommand = SysConfigRequest.Instance.SqlStrForInsertPchTransOrder;
            string insertTranDetailCommand = SysConfigRequest.Instance.SqlStrForInsertPchTransDetail;
            string updateTranSummaryCommand = SysConfigRequest.Instance.SqlStrForUpdatePchTransOrder;
            string updateTranDetailCommand = SysConfigRequest.Instance.SqlStrForUpdatePchTransDetail;

            string insertTranSummaryCommand_replaced = insertTranSummaryCommand;
            string insertTranDetailCommand_replaced = insertTranDetailCommand;
            string updateTranSummaryCommand_replaced = updateTranSummaryCommand;
            string updateTranDetailCommand_replaced = updateTranDetailCommand;

            // As above, orderId must convert to int for the log messages; if it is missing, the
            // cast throws first.
            int orderId = (int)jOrder["orderId"];
            // rows ends as the count from the last receiving insert that ran, or 0 if none did.
            int rows = 0;
            if (!string.IsNullOrEmpty(insertTranSummaryCommand))
            {
                insertTranSummaryCommand_replaced = JsonProcess.replaceStr(insertTranSummaryCommand_replaced, jOrder, null, "收货管理 汇总插入");

                try
                {
                    rows = SqlProcessor.ExecuteCommd(insertTranSummaryCommand_replaced, sqlCmd);
                }
                catch (Exception ee)
                {
                    debugLog.displayLog("插入收货汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "[异常]");
                    throw new Exception("插入收货汇总表时出现异常 具体是：" + ee.Message + "当前执行的sql是：" + insertTranSummaryCommand_replaced);
                }
                // Restored so later substitutions start from the raw template.
                insertTranSummaryCommand_replaced = insertTranSummaryCommand;
            }

            //将结果直接插入到采购流转表中
            foreach (JObject jOrderDetail in jOrder["details"])
            {
                string drugCode = jOrderDetail["drugCode"].ToString();
                if (!string.IsNullOrEmpty(insertTranDetailCommand))
                {
                    insertTranDetailCommand_replaced = JsonProcess.replaceStr(insertTranDetailCommand_replaced, jOrder, jOrderDetail, "收货管理 明细插入");
                    try
                    {
                        rows = SqlProcessor.ExecuteCommd(insertTranDetailCommand_replaced, sqlCmd);
                    }
                    catch (Exception ee)
                    {
                        debugLog.displayLog("插入收货明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("插入收货明细表时出现异常 具体是：" + ee.Message + "当前执行的sql是：" + insertTranDetailCommand_replaced);
                    }
                    // Restored for the next detail line; without this, the next replaceStr would
                    // work on the previous line's filled-in SQL.
                    insertTranDetailCommand_replaced = insertTranDetailCommand;
                }
                if (!string.IsNullOrEmpty(updateTranDetailCommand))
                {
                    updateTranDetailCommand_replaced = JsonProcess.replaceStr(updateTranDetailCommand_replaced, jOrder, jOrderDetail, "收货管理 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(updateTranDetailCommand_replaced, sqlCmd);
                    }
                    catch (Exception ee)
                    {
                        debugLog.displayLog("更新收货明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("更新收货明细表时出现异常 具体是：" + ee.Message + "当前执行的sql是：" + updateTranDetailCommand_replaced);
                    }
                    updateTranDetailCommand_replaced = updateTranDetailCommand;
                }
            }
            // The summary update runs once per order, after all lines.
            if (!string.IsNullOrEmpty(updateTranSummaryCommand))
            {
                updateTranSummaryCommand_replaced = JsonProcess.replaceStr(updateTranSummaryCommand_replaced, jOrder, null, "收货管理 汇总更新");
                try
                {
                    SqlProcessor.ExecuteCommd(updateTranSummaryCommand_replaced, sqlCmd);
                }
                catch (Exception ee)
                {
                    debugLog.displayLog("更新收货汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "[异常]");
                    throw new Exception("更新收货汇总表时出现异常 具体是：" + ee.Message + "当前执行的sql是：" + updateTranSummaryCommand_replaced);
                }
                updateTranSummaryCommand_replaced = updateTranSummaryCommand;
            }
            return rows;
        }
        protected override JObject getUsingTable()
        {
            // Names the ackb table and its 日期 time column for this variant.
            return new JObject { {  "UsingTableName", "ackb" }, { "TimeColumnName", "日期" } };
        }

        protected override string GetSqlforNewDrugCode()
        {
            string drugcodesql = SysConfigRequest.Instance.SqlStrForNewDrugCode;
            if (string.IsNullOrWhiteSpace(drugcodesql))
            {
                // Fallback when the setting is blank or whitespace: the largest 产品序号 in adacp plus
                // one, so 88 gives 89.
                drugcodesql = @"select max(产品序号)+1 from adacp";
            }
            return drugcodesql;
        }
    }
}
