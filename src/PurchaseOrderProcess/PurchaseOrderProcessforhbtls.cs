/*
 * Writes one purchase order, held as a JObject with order-level fields and a "details" array, into
 * the store database using SQL templates read from SysConfigRequest. There is one set of templates
 * for each stage: plan, record, receiving and acceptance. Each stage method runs the header
 * insert, then the insert and update statements for each detail, then the header update, all on
 * the caller's sqlCmd. BeforePchPlan fetches a number from the database and stores it in jOrder,
 * which every later stage method passes to its templates. A blank template skips its statement. A
 * failing statement is logged and stops the stage with an exception that carries the filled SQL
 * text.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;


namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforhbtls : PurchaseOrderProcessBase
    {
        /// <summary>
        /// Builds a query from the SqlStrForUpdatePchShtDetail template and jOrder, runs it with
        /// GetResultStrinFormSQL, and stores the non-empty text it returns under the key "jOrder"
        /// of the order object. jOrder is passed by ref but is only changed in place, so the
        /// caller's object gets the new key. Every failure, including an empty result, reaches the
        /// caller as one Exception: the outer prefix followed by the inner message.
        /// </summary>
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                string sqlStr = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail, jOrder, null, "获取采购计划NO");
                // The template is filled with the order only (null detail), so it can draw only on
                // order-level fields.
                string tmpStr = GetResultStrinFormSQL(sqlStr, sqlCmd);
                if (!string.IsNullOrEmpty(tmpStr))
                {
                    debugLog.displayLog("取到的采购计划新单号:" + tmpStr, "");
                    // Overwrites any earlier value under "jOrder", so calling this twice keeps
                    // only the latest number.
                    jOrder["jOrder"] = tmpStr;
                }
                else
                {
                    // A null or empty result counts as failure. The catch below also catches this
                    // throw and wraps it, so the caller sees both messages joined.
                    throw new Exception("取到采购订单No为空");
                }
            }
            catch (Exception ex)
            {
                // Only the Message of the caught exception is carried over. Its type and stack
                // trace are not kept, because the new Exception is built from a string alone.
                throw new Exception("取采购计划新单号出现异常,错误为: " + ex.Message.ToString());
            }
        }

        /// <summary>
        /// Runs the plan-stage statements for one order in a fixed sequence: header insert; then,
        /// for each entry of jOrder["details"], detail insert, total-item insert, detail update and
        /// total-item update; then header update. Each of the six templates is optional, and an
        /// empty or null one is skipped for every order. Returns the value from the last header or
        /// detail insert that ran, or 0 if none ran. Results of the other four statements are
        /// discarded.
        /// </summary>
        public override int proOrderInsertForPchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            // All six templates are read from the shared SysConfigRequest instance at the start of
            // the call, so a later change to the configuration does not affect a call already in
            // progress.
            string sqlPlanTmpOrder = SysConfigRequest.Instance.SqlStrForInsertPchPlanOrder;
            string sqlPlanTmpDetail = SysConfigRequest.Instance.SqlStrForInsertPchPlanDetail;
            string sqlPlanTmpTotalItem = SysConfigRequest.Instance.SqlStrForInsertPchPlanTotalItem;
            string sqlPlanAppOrder = SysConfigRequest.Instance.SqlStrForUpdatePchPlanOrder;
            string sqlPlanAppDetail = SysConfigRequest.Instance.SqlStrForUpdatePchPlanDetail;
            string sqlPlanAppTotalItem = SysConfigRequest.Instance.SqlStrForUpdatePchPlanTotalItem;
            // Working copies. Each one is replaced by the filled statement just before it runs and
            // is reset to the raw template afterwards. replaceStr is always given the working
            // copy, so the reset makes the next detail start from the unfilled template rather
            // than from the previous detail's finished SQL.
            string tmpSqlPlanTmpOrder = sqlPlanTmpOrder;
            string tmpSqlPlanTmpDetail = sqlPlanTmpDetail;
            string tmpSqlPlanTmpTotalItem = sqlPlanTmpTotalItem;
            string tmpSqlPlanAppOrder = sqlPlanAppOrder;
            string tmpSqlPlanAppDetail = sqlPlanAppDetail;
            string tmpSqlPlanAppTotalItem = sqlPlanAppTotalItem;
            // Read once, up front, only for log lines. A missing orderId, or one that cannot
            // convert to int, makes this cast throw before any SQL runs.
            int orderId = (int)jOrder["orderId"];
            // Stays 0 when neither the header insert nor the detail insert template is configured,
            // or when there are no details and no header insert.
            int dealResult = 0;
            if (!string.IsNullOrEmpty(sqlPlanTmpOrder))
            {
                // Header templates get null for the detail, so only order-level fields are
                // available to them.
                tmpSqlPlanTmpOrder = JsonProcess.replaceStr(tmpSqlPlanTmpOrder, jOrder, null, "采购计划 汇总插入");
                try
                {
                    // The header insert's result becomes the return value unless a detail insert
                    // runs later and replaces it.
                    dealResult = SqlProcessor.ExecuteCommd(tmpSqlPlanTmpOrder, sqlCmd);
                }
                catch (Exception ex)
                {
                    // Logs three lines tagged "[异常]" (what failed, the order id and the filled
                    // SQL), then throws. The same SQL text is also appended to the exception
                    // message.
                    debugLog.displayLog("插入采购计划汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "[异常]");
                    debugLog.displayLog("异常语句为：" + tmpSqlPlanTmpOrder, "[异常]");
                    throw new Exception(
                        "插入采购计划汇总表时出现异常 具体是：" + ex.Message +
                        "当前执行的sql是：" + tmpSqlPlanTmpOrder
                        );
                }
                // Restores the raw template, in the same way as the per-detail steps. Nothing
                // later in this call reads it.
                tmpSqlPlanTmpOrder = sqlPlanTmpOrder;
            }

            // Each element is cast to JObject, and an element that is not an object makes the cast
            // throw. With an empty details array, only the two header statements run.
            foreach (JObject detail in jOrder["details"])
            {
                // Used only in log lines, to name the failing detail. A detail without drugCode
                // throws a NullReferenceException here, even when no detail template is
                // configured.
                string drugCode = detail["drugCode"].ToString();
                if (!string.IsNullOrEmpty(sqlPlanTmpDetail))
                {
                    // Fills the detail template from both the order and the current detail, unlike
                    // the header templates, which pass null for the detail.
                    tmpSqlPlanTmpDetail = JsonProcess.replaceStr(tmpSqlPlanTmpDetail, jOrder, detail, "采购计划 明细插入");
                    try
                    {
                        // Overwrites dealResult on each detail. With three details, the method
                        // returns the result of the third detail insert.
                        dealResult = SqlProcessor.ExecuteCommd(tmpSqlPlanTmpDetail, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入采购计划明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                        debugLog.displayLog("异常语句为：" + tmpSqlPlanTmpDetail, "[异常]");
                        throw new Exception(
                            "插入采购计划明细表时出现异常 具体是：" + ex.Message +
                            "当前执行的sql是：" + tmpSqlPlanTmpDetail
                            );
                    }
                    tmpSqlPlanTmpDetail = sqlPlanTmpDetail;
                }
                if (!string.IsNullOrEmpty(sqlPlanTmpTotalItem))
                {
                    // The total-item insert also gets the current detail, so it runs once per
                    // detail, not once per order.
                    tmpSqlPlanTmpTotalItem = JsonProcess.replaceStr(tmpSqlPlanTmpTotalItem, jOrder, detail, "采购计划 明细汇总插入");
                    try
                    {
                        // The return value is not kept, so this statement never affects the
                        // method's result.
                        SqlProcessor.ExecuteCommd(tmpSqlPlanTmpTotalItem, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入采购计划明细汇总表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                        debugLog.displayLog("异常语句为：" + tmpSqlPlanTmpTotalItem, "[异常]");
                        throw new Exception(
                            "插入采购计划明细汇总表时出现异常 具体是：" + ex.Message +
                            "当前执行的sql是：" + tmpSqlPlanTmpTotalItem
                            );
                    }
                    tmpSqlPlanTmpTotalItem = sqlPlanTmpTotalItem;
                }

                if (!string.IsNullOrEmpty(sqlPlanAppDetail))
                {
                    // The detail update runs after both inserts for this detail and before the
                    // next detail is touched. Its result is discarded.
                    tmpSqlPlanAppDetail = JsonProcess.replaceStr(tmpSqlPlanAppDetail, jOrder, detail, "采购计划 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(tmpSqlPlanAppDetail, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新采购计划明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                        debugLog.displayLog("异常语句为：" + tmpSqlPlanAppDetail, "[异常]");
                        throw new Exception(
                            "更新采购计划明细表时出现异常 具体是：" + ex.Message +
                            "当前执行的sql是：" + tmpSqlPlanAppDetail
                            );
                    }
                    tmpSqlPlanAppDetail = sqlPlanAppDetail;
                }
                // Last per-detail step. If it throws, the statements already run for this and
                // earlier details are not undone by this method.
                if (!string.IsNullOrEmpty(sqlPlanAppTotalItem))
                {
                    tmpSqlPlanAppTotalItem = JsonProcess.replaceStr(tmpSqlPlanAppTotalItem, jOrder, detail, "采购计划 明细汇总更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(tmpSqlPlanAppTotalItem, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新采购计划明细汇总表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                        debugLog.displayLog("异常语句为：" + tmpSqlPlanAppTotalItem, "[异常]");
                        throw new Exception(
                            "更新采购计划明细汇总表时出现异常 具体是：" + ex.Message +
                            "当前执行的sql是：" + tmpSqlPlanAppTotalItem
                            );
                    }
                    tmpSqlPlanAppTotalItem = sqlPlanAppTotalItem;
                }
            }
            // The header update runs once, after every detail, so it is reached only when all
            // detail statements succeeded.
            if (!string.IsNullOrEmpty(sqlPlanAppOrder))
            {
                tmpSqlPlanAppOrder = JsonProcess.replaceStr(tmpSqlPlanAppOrder, jOrder, null, "采购计划 汇总更新");
                try
                {
                    SqlProcessor.ExecuteCommd(tmpSqlPlanAppOrder, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新采购计划汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "[异常]");
                    debugLog.displayLog("异常语句为：" + tmpSqlPlanAppOrder, "[异常]");
                    throw new Exception(
                        "更新采购计划汇总表时出现异常 具体是：" + ex.Message +
                        "当前执行的sql是：" + tmpSqlPlanAppOrder
                        );
                }
                tmpSqlPlanAppOrder = sqlPlanAppOrder;
            }

            // Example: the header insert returns 1, and two details each return 1 from the detail
            // insert. dealResult ends as 1, the second detail's value. With no insert templates
            // configured, it is 0.
            return dealResult;
        }



        /// <summary>
        /// Empty override. This variant fetches no number before the record stage and leaves jOrder
        /// unchanged, unlike PurchaseOrderProcessforhk and PurchaseOrderProcessforjdsk.
        /// </summary>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
        }

        /// <summary>
        /// Record-stage counterpart of the plan method, with four templates and no total-item
        /// steps: header insert; for each detail, insert then update; then header update. The
        /// return value follows the same rule: the result of the last header or detail insert, or
        /// 0. On failure the debug log gets the order id (and the drug code for details) but not
        /// the SQL, which appears only in the thrown message.
        /// </summary>
        public override int proOrderInsertForPchOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            string sqlOrdTmpOrder = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpOrder;
            string sqlOrdTmpDetail = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpDetail;
            string sqlOrdAppOrder = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpOrder;
            string sqlOrdAppDetail = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpDetail;
            // Same working-copy pattern as the plan stage: the statement is filled just before it
            // runs and reset to the template afterwards.
            string tmpSqlOrdTmpOrder = sqlOrdTmpOrder;
            string tmpSqlOrdTmpDetail = sqlOrdTmpDetail;
            string tmpSqlOrdAppOrder = sqlOrdAppOrder;
            string tmpSqlOrdAppDetail = sqlOrdAppDetail;
            int orderId = (int)jOrder["orderId"];
            int dealResult = 0;
            if (!string.IsNullOrEmpty(sqlOrdTmpOrder))
            {
                tmpSqlOrdTmpOrder = JsonProcess.replaceStr(tmpSqlOrdTmpOrder, jOrder, null, "采购记录 汇总插入");
                try
                {
                    // Sets the initial return value. A later detail insert replaces it.
                    dealResult = SqlProcessor.ExecuteCommd(tmpSqlOrdTmpOrder, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "[异常]");
                    throw new Exception(
                        "插入采购记录汇总表时出现异常 具体是：" + ex.Message +
                        "当前执行的sql是：" + tmpSqlOrdTmpOrder
                        );
                }
                tmpSqlOrdTmpOrder = sqlOrdTmpOrder;
            }

            // Runs insert then update for each detail. A failure on any detail stops the loop and
            // skips the header update.
            foreach (JObject detail in jOrder["details"])
            {
                string drugCode = detail["drugCode"].ToString();
                if (!string.IsNullOrEmpty(sqlOrdTmpDetail))
                {
                    tmpSqlOrdTmpDetail = JsonProcess.replaceStr(tmpSqlOrdTmpDetail, jOrder, detail, "采购记录 明细插入");
                    try
                    {
                        // As in the plan stage, each detail insert replaces dealResult, so only
                        // the last one counts.
                        dealResult = SqlProcessor.ExecuteCommd(tmpSqlOrdTmpDetail, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception(
                            "插入采购记录明细表时出现异常 具体是：" + ex.Message +
                            "当前执行的sql是：" + tmpSqlOrdTmpDetail
                            );
                    }
                    tmpSqlOrdTmpDetail = sqlOrdTmpDetail;
                }
                if (!string.IsNullOrEmpty(sqlOrdAppDetail))
                {
                    tmpSqlOrdAppDetail = JsonProcess.replaceStr(tmpSqlOrdAppDetail, jOrder, detail, "采购记录 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(tmpSqlOrdAppDetail, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception(
                            "更新采购记录明细表时出现异常 具体是：" + ex.Message +
                            "当前执行的sql是：" + tmpSqlOrdAppDetail
                            );
                    }
                    tmpSqlOrdAppDetail = sqlOrdAppDetail;
                }
            }
            // Runs only after all details succeeded, and its result is discarded.
            if (!string.IsNullOrEmpty(sqlOrdAppOrder))
            {
                tmpSqlOrdAppOrder = JsonProcess.replaceStr(tmpSqlOrdAppOrder, jOrder, null, "采购记录 汇总更新");
                try
                {
                    SqlProcessor.ExecuteCommd(tmpSqlOrdAppOrder, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "[异常]");
                    throw new Exception(
                        "更新采购记录汇总表时出现异常 具体是：" + ex.Message +
                        "当前执行的sql是：" + tmpSqlOrdAppOrder
                        );
                }
                tmpSqlOrdAppOrder = sqlOrdAppOrder;
            }

            return dealResult;
        }

        /// <summary>
        /// Receiving-stage counterpart built from the Trans templates, with the same shape as the
        /// record stage: header insert, per-detail insert then update, header update. It returns
        /// the last insert result, or 0.
        /// </summary>
        public override int proOrderInsertForPchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, bool isRejectedCheck, Log debugLog)
        {
            string SqlReceivableOrder = SysConfigRequest.Instance.SqlStrForInsertPchTransOrder;
            string SqlReceivableDetail = SysConfigRequest.Instance.SqlStrForInsertPchTransDetail;
            string SqlReceivableOrderUpdate = SysConfigRequest.Instance.SqlStrForUpdatePchTransOrder;
            string SqlReceivableDetailUpdate = SysConfigRequest.Instance.SqlStrForUpdatePchTransDetail;
            string tmpSqlReceivableOrder = SqlReceivableOrder;
            string tmpSqlReceivableDetail = SqlReceivableDetail;
            string tmpSqlReceivableOrderUpdate = SqlReceivableOrderUpdate;
            string tmpSqlReceivableDetailUpdate = SqlReceivableDetailUpdate;
            int orderId = (int)jOrder["orderId"];
            int dealResult = 0;
            // Each of the four templates is checked separately. If only the update statements are
            // configured, the updates run without any insert and the method returns 0.
            if (!string.IsNullOrEmpty(SqlReceivableOrder))
            {
                tmpSqlReceivableOrder = JsonProcess.replaceStr(tmpSqlReceivableOrder, jOrder, null, "收货管理 汇总插入");
                try
                {
                    dealResult = SqlProcessor.ExecuteCommd(tmpSqlReceivableOrder, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入收货汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "[异常]");
                    throw new Exception(
                        "插入收货汇总表时出现异常 具体是：" + ex.Message +
                        "当前执行的sql是：" + tmpSqlReceivableOrder
                        );
                }
                tmpSqlReceivableOrder = SqlReceivableOrder;
            }

            // Per detail: insert, then update. A throw from either stops the stage before the
            // header update.
            foreach (JObject detail in jOrder["details"])
            {
                string drugCode = detail["drugCode"].ToString();
                if (!string.IsNullOrEmpty(SqlReceivableDetail))
                {
                    tmpSqlReceivableDetail = JsonProcess.replaceStr(tmpSqlReceivableDetail, jOrder, detail, "收货管理 明细插入");
                    try
                    {
                        dealResult = SqlProcessor.ExecuteCommd(tmpSqlReceivableDetail, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入收货明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception(
                            "插入收货明细表时出现异常 具体是：" + ex.Message +
                            "当前执行的sql是：" + tmpSqlReceivableDetail
                            );
                    }
                    tmpSqlReceivableDetail = SqlReceivableDetail;
                }
                if (!string.IsNullOrEmpty(SqlReceivableDetailUpdate))
                {
                    tmpSqlReceivableDetailUpdate = JsonProcess.replaceStr(tmpSqlReceivableDetailUpdate, jOrder, detail, "收货管理 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(tmpSqlReceivableDetailUpdate, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新收货明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception(
                            "更新收货明细表时出现异常 具体是：" + ex.Message +
                            "当前执行的sql是：" + tmpSqlReceivableDetailUpdate
                            );
                    }
                    tmpSqlReceivableDetailUpdate = SqlReceivableDetailUpdate;
                }
            }
            // The header update comes after all details, so an exception from any detail skips it.
            if (!string.IsNullOrEmpty(SqlReceivableOrderUpdate))
            {
                tmpSqlReceivableOrderUpdate = JsonProcess.replaceStr(tmpSqlReceivableOrderUpdate, jOrder, null, "收货管理 汇总更新");
                try
                {
                    SqlProcessor.ExecuteCommd(tmpSqlReceivableOrderUpdate, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新收货汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "[异常]");
                    throw new Exception(
                        "更新收货汇总表时出现异常 具体是：" + ex.Message +
                        "当前执行的sql是：" + tmpSqlReceivableOrderUpdate
                        );
                }
                tmpSqlReceivableOrderUpdate = SqlReceivableOrderUpdate;
            }

            return dealResult;
        }

        /// <summary>
        /// Acceptance-stage counterpart built from the Rejected templates, with the same sequence
        /// and return rule as the receiving stage.
        /// </summary>
        public override int proOrderInsertForPchRejected(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            string sqlRejectOrder = SysConfigRequest.Instance.SqlStrForInsertPchRejectedOrder;
            string sqlRejectDetail = SysConfigRequest.Instance.SqlStrForInsertPchRejectedDetail;
            string sqlRejectOrderUpdate = SysConfigRequest.Instance.SqlStrForUpdatePchRejectedOrder;
            string sqlRejectDetailUpdate = SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail;
            string tmpSqlRejectOrder = sqlRejectOrder;
            string tmpSqlRejectDetail = sqlRejectDetail;
            string tmpSqlRejectOrderUpdate = sqlRejectOrderUpdate;
            string tmpSqlRejectDetailUpdate = sqlRejectDetailUpdate;
            int orderId = (int)jOrder["orderId"];
            int dealResult = 0;
            if (!string.IsNullOrEmpty(sqlRejectOrder))
            {
                tmpSqlRejectOrder = JsonProcess.replaceStr(tmpSqlRejectOrder, jOrder, null, "验收管理 汇总插入");
                try
                {
                    dealResult = SqlProcessor.ExecuteCommd(tmpSqlRejectOrder, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入验收汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "[异常]");
                    throw new Exception(
                        "插入验收汇总表时出现异常 具体是：" + ex.Message +
                        "当前执行的sql是：" + tmpSqlRejectOrder
                        );
                }
                tmpSqlRejectOrder = sqlRejectOrder;
            }

            // Same per-detail pair. Each detail's insert result replaces dealResult.
            foreach (JObject detail in jOrder["details"])
            {
                string drugCode = detail["drugCode"].ToString();
                if (!string.IsNullOrEmpty(sqlRejectDetail))
                {
                    tmpSqlRejectDetail = JsonProcess.replaceStr(tmpSqlRejectDetail, jOrder, detail, "验收管理 明细插入");
                    try
                    {
                        dealResult = SqlProcessor.ExecuteCommd(tmpSqlRejectDetail, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入验收明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception(
                            "插入验收明细表时出现异常 具体是：" + ex.Message +
                            "当前执行的sql是：" + tmpSqlRejectDetail
                            );
                    }
                    tmpSqlRejectDetail = sqlRejectDetail;
                }
                if (!string.IsNullOrEmpty(sqlRejectDetailUpdate))
                {
                    tmpSqlRejectDetailUpdate = JsonProcess.replaceStr(tmpSqlRejectDetailUpdate, jOrder, detail, "验收管理 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(tmpSqlRejectDetailUpdate, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新验收明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception(
                            "更新验收明细表时出现异常 具体是：" + ex.Message +
                            "当前执行的sql是：" + tmpSqlRejectDetailUpdate
                            );
                    }
                    tmpSqlRejectDetailUpdate = sqlRejectDetailUpdate;
                }
            }
            // Last statement of the stage. Its result is discarded, so the return value still
            // comes from the inserts.
            if (!string.IsNullOrEmpty(sqlRejectOrderUpdate))
            {
                tmpSqlRejectOrderUpdate = JsonProcess.replaceStr(tmpSqlRejectOrderUpdate, jOrder, null, "验收管理 汇总更新");
                try
                {
                    SqlProcessor.ExecuteCommd(tmpSqlRejectOrderUpdate, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新验收汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "[异常]");
                    throw new Exception(
                        "更新验收汇总表时出现异常 具体是：" + ex.Message +
                        "当前执行的sql是：" + tmpSqlRejectOrderUpdate
                        );
                }
                tmpSqlRejectOrderUpdate = sqlRejectOrderUpdate;
            }

            return dealResult;
        }

        /// <summary>
        /// Names this variant's table and its time column under the keys UsingTableName and
        /// TimeColumnName. A new object is built on every call.
        /// </summary>
        protected override JObject getUsingTable()
        {
            return new JObject() { 
                    { "UsingTableName", "ywdn" }, {"TimeColumnName","f15"} 
                };
        }

        /// <summary>
        /// Returns the configured SQL for the next drug code, or a built-in query when the setting
        /// is null, empty or whitespace only.
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            string tmpStr = SysConfigRequest.Instance.SqlStrForNewDrugCode;
            if (string.IsNullOrWhiteSpace(tmpStr))
            {
                // Fallback: the highest id_com in mm1 plus one. If the highest id_com is 500, it
                // yields 501.
                tmpStr = "select max(id_com)+1 from mm1 ";

            }
            return tmpStr;
        }



    }
}
