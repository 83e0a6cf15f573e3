/*
 * Customer-specific hooks for three purchase flows: receiving, purchase plans and purchase
 * records. Each flow runs in two stages. A Before* hook fetches an order code through GetOrderCode
 * and stores it in the order JSON under its own key. The matching proOrderInsertFor* method then
 * fills configured SQL templates from the order and each detail and runs them on the caller's
 * command. All SQL text comes from SysConfigRequest.Instance, and an empty template skips its
 * step. A failing statement is logged and rethrown with its SQL attached, so the statements after
 * it do not run.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Data;

namespace StoreManager.PurchaseOrderProcess
{
    /// <summary>
    /// 客户专用方法片段
    /// 进货  采购计划  采购记录
    /// </summary>
    class PurchaseOrderProcessforqjf : PurchaseOrderProcessBase
    {


        /// <summary>
        /// Passes the configured new-drug-code SQL back as is; there is no fallback, so an empty
        /// configuration value is returned empty.
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }
        /// <summary>
        /// Shared by all three Before hooks in this class, so one configured query supplies the
        /// receiving, plan and record codes; the result of GetResultStrinFormSQL is logged and
        /// returned unchanged.
        /// </summary>
        public string GetOrderCode(IDbCommand dbc, Log debuglog)
        {
            // The same configuration value is also the header update template in
            // proOrderInsertForPchOrdTmp below, so changing it changes both the code lookup and
            // that update.
            string sqlstrgetcode = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpOrder;
            // The text is run without JsonProcess.replaceStr, so no value from the order is filled
            // into this query.
            string orderCode = GetResultStrinFormSQL(sqlstrgetcode, dbc);
            debuglog.displayLog(orderCode, "");
            return orderCode;
        }
        #region 进货记录文件生成
        /// <summary>
        /// 获取进货单号 执行进货插入之前
        /// </summary>
        /// <param name="sqlConn"></param>
        /// <param name="sqlCmd"></param>
        /// <param name="jOrder"></param>
        /// <param name="debugLog"></param>
        public override void BeforePchSht(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            // Stored under orderCode_1 because jOrder is the object later handed to replaceStr for
            // every receiving template.
            jOrder["orderCode_1"] = GetOrderCode(sqlCmd, debugLog);
        }
        /// <summary>
        /// 进货记录插入
        /// </summary>
        /// <param name="sqlConn"></param>
        /// <param name="sqlCmd"></param>
        /// <param name="jOrder"></param>
        /// <param name="debugLog"></param>
        /// <returns></returns>
        public override int proOrderInsertForPchSht(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            // Six templates are read once per call; any left empty disables only its own step.
            string strForInsertPchShtOrder = SysConfigRequest.Instance.SqlStrForInsertPchShtOrder;
            string strForInsertPchShtDetail = SysConfigRequest.Instance.SqlStrForInsertPchShtDetail;
            string strForInsertPchShtOtherItem = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
            string strForUpdatePchShtOrder = SysConfigRequest.Instance.SqlStrForUpdatePchShtOrder;
            string strForUpdatePchShtDetail = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
            string strForUpdatePchShtOtherItem = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;

            // The tmp copies hold the filled text, and each is reset to its raw template after it
            // runs, so the next detail item is filled from the original placeholders rather than
            // from the previous item's already filled SQL.
            string tmppchorderinsertsql = strForInsertPchShtOrder;
            string tmppchdetailinsertsql = strForInsertPchShtDetail;
            string tmppchothersyinitemsql = strForInsertPchShtOtherItem;
            string tmppchorderupdatesql = strForUpdatePchShtOrder;
            string tmppchdetailsupdatesql = strForUpdatePchShtDetail;
            string tmpchothersyiupdatetsql = strForUpdatePchShtOtherItem;

            // Only the header insert and the detail insert assign this. Example: header insert
            // affects 1 row, then three details each insert 1 row, so 1 is returned from the last
            // detail insert. With no detail insert template it holds the header result, and with
            // neither it stays 0.
            int intReturn = 0;//一条一条地执行
            // Read before any SQL runs and used only in log lines and exception messages.
            int intOrderId = (int)jOrder["orderId"];
            if (!string.IsNullOrEmpty(strForInsertPchShtOrder))//写了进货  采购订单  汇总表的 插入语句
            {
                // Header statements are filled with a null item, so only order-level values are
                // available to them.
                tmppchorderinsertsql = JsonProcess.replaceStr(tmppchorderinsertsql, jOrder, null, "进货管理 汇总插入");
                try
                {
                    intReturn = SqlProcessor.ExecuteCommd(tmppchorderinsertsql, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入进货汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + intOrderId.ToString(), "[异常]");
                    // The new exception carries the original error only as message text, followed
                    // by the filled SQL.
                    throw new Exception("插入进货汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + tmppchorderinsertsql);
                }
                tmppchorderinsertsql = strForInsertPchShtOrder;

            }
            //明细插入
            foreach (JObject item in (JArray)jOrder["details"])
            {
                // Each detail needs a drugCode entry: indexing a missing key gives null, and
                // ToString on it fails before any statement for that item runs.
                string tmpdrugcode = item["drugCode"].ToString();
                // For each item the order is fixed: detail insert, other-item insert, detail
                // update, other-item update, all on the same command.
                if (!string.IsNullOrEmpty(strForInsertPchShtDetail))
                {
                    // Detail templates get both the order and the current item, so they can use
                    // values from either.
                    tmppchdetailinsertsql = JsonProcess.replaceStr(tmppchdetailinsertsql, jOrder, item, "进货管理 明细插入");
                    try
                    {
                        intReturn = SqlProcessor.ExecuteCommd(tmppchdetailinsertsql, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入进货明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + intOrderId.ToString() + "及药品编码=" + tmpdrugcode + "处", "[异常]");
                        throw new Exception("插入进货明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + tmppchdetailinsertsql);
                    }
                    tmppchdetailinsertsql = strForInsertPchShtDetail;

                }

                if (!string.IsNullOrEmpty(strForInsertPchShtOtherItem))
                {
                    tmppchothersyinitemsql = JsonProcess.replaceStr(tmppchothersyinitemsql, jOrder, item, "进货管理 其它明细插入");
                    try
                    {
                        // The affected-row count is discarded here and does not reach the return
                        // value.
                        SqlProcessor.ExecuteCommd(tmppchothersyinitemsql, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入进货其它明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + intOrderId.ToString() + "及药品编码=" + tmpdrugcode + "处", "[异常]");
                        throw new Exception("插入进货其它明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + tmppchothersyinitemsql);
                    }
                    tmppchothersyinitemsql = strForInsertPchShtOtherItem;
                }
                // The update runs after both inserts for the same item, so it can act on rows
                // those inserts wrote.
                if (!string.IsNullOrEmpty(strForUpdatePchShtDetail))
                {
                    tmppchdetailsupdatesql = JsonProcess.replaceStr(tmppchdetailsupdatesql, jOrder, item, "进货管理 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(tmppchdetailsupdatesql, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新进货明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + intOrderId.ToString() + "及药品编码=" + tmpdrugcode + "处", "[异常]");

                        throw new Exception("更新进货明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + tmppchdetailsupdatesql);
                    }
                    tmppchdetailsupdatesql = strForUpdatePchShtDetail;

                }
                if (!string.IsNullOrEmpty(strForUpdatePchShtOtherItem))
                {
                    tmpchothersyiupdatetsql = JsonProcess.replaceStr(tmpchothersyiupdatetsql, jOrder, item, "进货管理 其它明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(tmpchothersyiupdatetsql, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新进货其它明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + intOrderId.ToString() + "及药品编码=" + tmpdrugcode + "处", "[异常]");
                        throw new Exception("更新进货其它明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + tmpchothersyiupdatetsql);
                    }
                    tmpchothersyiupdatetsql = strForUpdatePchShtOtherItem;
                }

            }//明细插入结束
            // The header update runs once, after every detail item has been processed.
            if (!string.IsNullOrEmpty(strForUpdatePchShtOrder))//更新 进货  采购订单  汇总表的 更新语句
            {
                tmppchorderupdatesql = JsonProcess.replaceStr(tmppchorderupdatesql, jOrder, null, "进货管理 汇总更新");
                // The command text is set here as well as being passed to ExecuteCommd.
                sqlCmd.CommandText = tmppchorderupdatesql;
                try {
                    SqlProcessor.ExecuteCommd(tmppchorderupdatesql, sqlCmd);
                }catch(Exception ex){
                
                    debugLog.displayLog("更新进货汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + intOrderId.ToString(), "[异常]");
                    throw new Exception("更新进货汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + tmppchorderupdatesql);
                
                }
                tmppchorderupdatesql = strForUpdatePchShtOrder;

            }
            // A row count, not a success flag: a call where every template is empty returns 0
            // without error.
            return intReturn;
        }
        #endregion

        #region 采购计划文件生成
        /// <summary>
        /// 获取采购计划订单号 执行采购计划插入之前
        /// </summary>
        /// <param name="sqlConn"></param>
        /// <param name="sqlCmd"></param>
        /// <param name="jOrder"></param>
        /// <param name="debugLog"></param>
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            // Same query as the receiving hook, stored under orderCode_2 for the plan templates.
            jOrder["orderCode_2"] = GetOrderCode(sqlCmd, debugLog);
        }


        /// <summary>
        /// 采购计划订单插入
        /// </summary>
        /// <param name="sqlConn"></param>
        /// <param name="sqlCmd"></param>
        /// <param name="jOrder"></param>
        /// <param name="debugLog"></param>
        /// <returns></returns>
        public override int proOrderInsertForPchPlan(IDbConnection sqlConn, IDbCommand sqlCmd,JObject jOrder, Log debugLog)
        {
            // Same order as the receiving flow. The extra per-detail step here uses the TotalItem
            // templates, and every failure also writes the filled SQL to the debug log.
            string strForInsertPchPlanOrder = SysConfigRequest.Instance.SqlStrForInsertPchPlanOrder;
            string strForInsertPchPlanDetail = SysConfigRequest.Instance.SqlStrForInsertPchPlanDetail;
            string strForInsertPchPlanTotalItem = SysConfigRequest.Instance.SqlStrForInsertPchPlanTotalItem;
            string strForUpdatePchPlanOrder = SysConfigRequest.Instance.SqlStrForUpdatePchPlanOrder;
            string strForUpdatePchPlanDetail = SysConfigRequest.Instance.SqlStrForUpdatePchPlanDetail;
            string strForUpdatePchPlanTotalItem = SysConfigRequest.Instance.SqlStrForUpdatePchPlanTotalItem;

            string tmpPchPlanOrderinsertsql = strForInsertPchPlanOrder;
            string tmpPchPlanDetailinsertsql = strForInsertPchPlanDetail;
            string tmpPchPlanOtherItemsql = strForInsertPchPlanTotalItem;
            string tmpPchPlanOrderupdatesql = strForUpdatePchPlanOrder;
            string tmpPchPlanDetailsupdatesql = strForUpdatePchPlanDetail;
            string tmpPchPlanTotalItemupdatetsql = strForUpdatePchPlanTotalItem;

            int intOrderId = (int)jOrder["orderId"];          
        

            // Set by the header insert and then by each detail insert. Example: header 1 row,
            // details 2 rows and 1 row gives 1, the count of the final detail insert.
            int intReturncount = 0;//插入后返回的影响行数
                 
            if (!string.IsNullOrEmpty(strForInsertPchPlanOrder))//写了采购计划汇总表的 插入语句
            {

                tmpPchPlanOrderinsertsql = JsonProcess.replaceStr(tmpPchPlanOrderinsertsql, jOrder, null, "采购计划 汇总插入");
                try
                {
                    intReturncount = SqlProcessor.ExecuteCommd(tmpPchPlanOrderinsertsql, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入采购计划汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + intOrderId.ToString(), "[异常]");
                    // The SQL goes to the debug log as well as into the thrown message, so it is
                    // recorded even if the caller drops the exception text.
                    debugLog.displayLog("异常语句为：" + tmpPchPlanOrderinsertsql, "[异常]");
                    throw new Exception("插入采购计划汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + tmpPchPlanOrderinsertsql);
                }
                tmpPchPlanOrderinsertsql = strForInsertPchPlanOrder;

            }
            //明细插入
            foreach (JObject item in (JArray)jOrder["details"])
            {
                string tmpdrugcode = item["drugCode"].ToString();
                if (!string.IsNullOrEmpty(strForInsertPchPlanDetail))
                {
                    tmpPchPlanDetailinsertsql = JsonProcess.replaceStr(tmpPchPlanDetailinsertsql, jOrder, item, "采购计划 明细插入");

                    try
                    {
                        intReturncount = SqlProcessor.ExecuteCommd(tmpPchPlanDetailinsertsql, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入采购计划明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + intOrderId.ToString() + "及药品编码=" + tmpdrugcode + "处", "[异常]");
                        debugLog.displayLog("异常语句为：" + tmpPchPlanDetailinsertsql, "[异常]");
                        throw new Exception("插入采购计划明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + tmpPchPlanDetailinsertsql);
                    }
                    tmpPchPlanDetailinsertsql = strForInsertPchPlanDetail;
                }

                // Runs for every item after the detail insert, receiving the same order and item
                // values.
                if (!string.IsNullOrEmpty(strForInsertPchPlanTotalItem))
                {
                    tmpPchPlanOtherItemsql = JsonProcess.replaceStr(tmpPchPlanOtherItemsql, jOrder, item, "采购计划 明细汇总插入");
                    try
                    {
                        // Its count is discarded; only the header and detail inserts affect the
                        // result.
                        SqlProcessor.ExecuteCommd(tmpPchPlanOtherItemsql, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入采购计划明细汇总表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + intOrderId.ToString() + "及药品编码=" + tmpdrugcode + "处", "[异常]");
                        debugLog.displayLog("异常语句为：" + tmpPchPlanOtherItemsql, "[异常]");
                        throw new Exception("插入采购计划明细汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + tmpPchPlanOtherItemsql);
                    }
                    tmpPchPlanOtherItemsql = strForInsertPchPlanTotalItem;
                }
                if (!string.IsNullOrEmpty(strForUpdatePchPlanDetail))
                {
                    tmpPchPlanDetailsupdatesql = JsonProcess.replaceStr(tmpPchPlanDetailsupdatesql, jOrder, item, "采购计划 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(tmpPchPlanDetailsupdatesql, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新采购计划明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + intOrderId.ToString() + "及药品编码=" + tmpdrugcode + "处", "[异常]");

                        debugLog.displayLog("异常语句为：" + tmpPchPlanDetailsupdatesql, "[异常]");
                        throw new Exception("更新采购计划明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + tmpPchPlanDetailsupdatesql);
                    }
                    tmpPchPlanDetailsupdatesql = strForUpdatePchPlanDetail;

                }
                if (!string.IsNullOrEmpty(strForUpdatePchPlanTotalItem))
                {
                    tmpPchPlanTotalItemupdatetsql = JsonProcess.replaceStr(tmpPchPlanTotalItemupdatetsql, jOrder, item, "采购计划 明细汇总更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(tmpPchPlanTotalItemupdatetsql, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新采购计划明细汇总表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + intOrderId.ToString() + "及药品编码=" + tmpdrugcode + "处", "[异常]");
                        debugLog.displayLog("异常语句为：" + tmpPchPlanTotalItemupdatetsql, "[异常]");
                        throw new Exception("更新采购计划明细汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + tmpPchPlanTotalItemupdatetsql);
                    }
                    tmpPchPlanTotalItemupdatetsql = strForUpdatePchPlanTotalItem;
                }

            }//明细插入结束
            // Runs once after the loop with a null item.
            if (!string.IsNullOrEmpty(strForUpdatePchPlanOrder))//更新 采购计划  汇总表的 更新语句
            {
                tmpPchPlanOrderupdatesql = JsonProcess.replaceStr(tmpPchPlanOrderupdatesql, jOrder, null, "采购计划 汇总更新");
                try
                {
                    SqlProcessor.ExecuteCommd(tmpPchPlanOrderupdatesql, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新采购计划汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + intOrderId.ToString(), "[异常]");
                    debugLog.displayLog("异常语句为：" + tmpPchPlanOrderupdatesql, "[异常]");
                    throw new Exception("更新采购计划汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + tmpPchPlanOrderupdatesql);
                }
                tmpPchPlanOrderupdatesql = strForUpdatePchPlanOrder;

            }

            return intReturncount;
        }
        #endregion

        #region 采购记录文件生成
        /// <summary>
        /// 采购记录处理的第一步操作：获取采购记录订单号
        /// </summary>
        /// <param name="sqlConn">数据库链接</param>
        /// <param name="sqlCmd">数据库命令</param>
        /// <param name="jOrder">订单</param>
        /// <param name="debugLog">日志</param>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            // Stored under orderCode_3. The code comes from SqlStrForUpdatePchOrdTmpOrder, the
            // same text used as the header update template in the method below.
            jOrder["orderCode_3"] = GetOrderCode(sqlCmd, debugLog);
        }

        /// <summary>
        /// 采购记录单据插入
        /// </summary>
        /// <param name="sqlConn">数据库链接</param>
        /// <param name="sqlCmd">数据库命令</param>
        /// <param name="jOrder">订单</param>
        /// <param name="debugLog">日志</param>
        /// <returns></returns>
        public override int proOrderInsertForPchOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {

            // Four templates only: this flow has no other-item or total-item step.
            string strForInsertPchOrdTmpOrder = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpOrder;
            string strForInsertPchOrdTmpDetail = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpDetail;
            // This value is also the query GetOrderCode runs unfilled, while here it is filled
            // from the order before running.
            string strForUpdatePchOrdTmpOrder = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpOrder;
            string strForUpdatePchOrdTmpDetail = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpDetail;

            string tmpPchOrdTmpOrderinsertsql = strForInsertPchOrdTmpOrder;
            string tmpPchOrdTmpDetailinsertsql = strForInsertPchOrdTmpDetail;
            string tmpPchOrdTmpOrderupdatesql = strForUpdatePchOrdTmpOrder;
            string tmpPchOrdTmpDetailsupdatesql = strForUpdatePchOrdTmpDetail;
          
            int intOrderId = (int)jOrder["orderId"];
            // Updated only by the header insert and each detail insert, as in the receiving flow.
            int intReturn = 0;//插入后返回的影响行数

            if (!string.IsNullOrEmpty(strForInsertPchOrdTmpOrder))//写了采购记录 采购记录订单  汇总表的 插入语句
            {
                tmpPchOrdTmpOrderinsertsql = JsonProcess.replaceStr(tmpPchOrdTmpOrderinsertsql, jOrder, null, "采购记录 汇总插入");

                try
                {
                    intReturn = SqlProcessor.ExecuteCommd(tmpPchOrdTmpOrderinsertsql, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + intOrderId.ToString(), "[异常]");
                    throw new Exception("插入采购记录汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + tmpPchOrdTmpOrderinsertsql);
                }
                tmpPchOrdTmpOrderinsertsql = strForInsertPchOrdTmpOrder;

            }
            //明细插入
            foreach (JObject item in (JArray)jOrder["details"])
            {
                string tmpdrugcode = item["drugCode"].ToString();
                // For each item the detail insert runs first, then the detail update.
                if (!string.IsNullOrEmpty(strForInsertPchOrdTmpDetail))
                {
                    tmpPchOrdTmpDetailinsertsql = JsonProcess.replaceStr(tmpPchOrdTmpDetailinsertsql, jOrder, item, "采购记录 明细插入");
                    try
                    {
                        intReturn = SqlProcessor.ExecuteCommd(tmpPchOrdTmpDetailinsertsql, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + intOrderId.ToString() + "及药品编码=" + tmpdrugcode + "处", "[异常]");
                        throw new Exception("插入采购记录明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + tmpPchOrdTmpDetailinsertsql);
                    }

                    tmpPchOrdTmpDetailinsertsql = strForInsertPchOrdTmpDetail;
                }
                // The update's row count is not kept.
                if (!string.IsNullOrEmpty(strForUpdatePchOrdTmpDetail))
                {
                    tmpPchOrdTmpDetailsupdatesql = JsonProcess.replaceStr(tmpPchOrdTmpDetailsupdatesql, jOrder, item, "采购记录 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(tmpPchOrdTmpDetailsupdatesql, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + intOrderId.ToString() + "及药品编码=" + tmpdrugcode + "处", "[异常]");
                        throw new Exception("更新采购记录明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + tmpPchOrdTmpDetailsupdatesql);
                    }
                    tmpPchOrdTmpDetailsupdatesql = strForUpdatePchOrdTmpDetail;
                }
            }//明细插入结束
            // Runs once after all details, filled with a null item.
            if (!string.IsNullOrEmpty(strForUpdatePchOrdTmpOrder))//更新 采购记录  采购记录订单  汇总表的 更新语句
            {
                tmpPchOrdTmpOrderupdatesql = JsonProcess.replaceStr(tmpPchOrdTmpOrderupdatesql, jOrder, null, "采购记录 汇总更新");
                try
                {
                    SqlProcessor.ExecuteCommd(tmpPchOrdTmpOrderupdatesql, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + intOrderId.ToString(), "[异常]");
                    throw new Exception("更新采购记录汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + tmpPchOrdTmpOrderupdatesql);
                }
                tmpPchOrdTmpOrderupdatesql = strForUpdatePchOrdTmpOrder;

            }

            return intReturn;
        }
        #endregion 采购记录文件生成
    }
}
