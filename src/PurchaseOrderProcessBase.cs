/*
 * Handles purchase-order stages and new drug-record requests that arrive as JSON, and looks for
 * the live business database on the configured server. Each purchase stage (plan, record,
 * receiving, acceptance) has three parts: an IsEnter* test that checks a caller flag and whether
 * any of that stage's SQL templates in SysConfigRequest.Instance is non-empty, an empty Before*
 * hook, and a proOrderInsertFor* method that runs the templates in a fixed order on the caller's
 * command. Every template goes through JsonProcess.replaceStr with the order, plus the current
 * detail for per-line statements, before SqlProcessor.ExecuteCommd runs it. The drug-record
 * methods InitDrugInfo, CheckDrugInfo and proCreatDrugInfo all read and change the same request's
 * data object, and the later two rely on the drugCode the first one sets. getOfficialDbName
 * narrows the server's databases by whether they hold a configured table, whether that table has
 * rows for today, their name, and finally their row count.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Data;

using System.Data.SqlClient;
using MySql.Data.MySqlClient;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace  StoreManager
{
    /// <summary>
    /// Every method in this class is virtual, and many stage hooks here are empty or return fixed
    /// values. A stage therefore acts only through its configured SQL templates or through a
    /// derived class that overrides it.
    /// </summary>
    class PurchaseOrderProcessBase
    {
        /// <summary>
        /// These protected string fields all start as empty strings, not null. A derived class that
        /// reads one before setting it gets "".
        /// </summary>
        protected string pchPlanSheetId = "";
        protected string pchPlanSheetDateId = "";

        protected string pchOrdTmpSheetId = "";

        protected string pchTransSheetId = "";

        protected string pchRejectedSheetId = "";

        protected string pchShtSheetId = "";
        protected string pchShtSheetDateId = "";

        protected string jdInnerOrderId = "";
        protected string jdOrderId = "";
        protected string jrInnerOrderId = "";
        protected string jrOrderId = "";
        protected string jjInnerOrderId = "";
        protected string jjOrderId = "";
        protected string au = "";
        /// <summary>
        /// 一键入库会用到的入库表的额外下拉列表
        /// </summary>
        /// <param name="jOrder"></param>
        public virtual void InitInStockList(IDbConnection sqlConn, IDbCommand sqlCmd, JObject AllOrderData, ref JObject jOrder, ref JToken tempData, Log debugLog)
        {
            //判断如果入库相关sql未配置，则不进行后续处理，返回
            if(string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForInStockList))
            {
                // Returns early and does nothing when SqlStrForInStockList is null or empty. This
                // method only tests that setting and never runs it as SQL.
                if(debugLog!=null)
                {
                    debugLog.displayLog("由于入库相关的额外下拉列表sql为空,不进行处理", "[信息]");
                }
                return;
            }

            //如果socket发送的数据为空或者 data属性为空或者data属性不是jsonObject类型 则异常返回
            if (AllOrderData == null || AllOrderData["data"] == null || !(AllOrderData["data"] is JObject))
            {
                // Reached only when the in-stock setting is configured. A missing request, a
                // missing data key, or a data value that is not a JSON object is logged, uploaded
                // through SqlProcessor.uploadStoreErrorLog and thrown. The order is not left
                // silently unchanged. This path calls debugLog without a null check, so a logger
                // must be passed whenever the setting is configured.
                debugLog.displayLog("socket收到的一键入库数据为空", "[异常]");
                SqlProcessor.uploadStoreErrorLog("socket收到的一键入库数据为空", "proRemoteOrder");

                throw new Exception("socket收到的一键入库数据为空");
            }

            // The cast cannot fail here because the test above has already confirmed that data is
            // a JObject.
            JObject requstObj = (JObject)AllOrderData["data"];

            debugLog.displayLog("开始进行入库相关的额外下拉列表的处理", "");

            try
            {
                // sorts must be a JSON array; a missing key or any other type throws. Each element
                // must carry inStockListId, inStockId and inStockName. The first element that
                // lacks one throws with its index, and the entries before it have already been
                // written into jOrder by then.
                if (requstObj["sorts"] != null && (requstObj["sorts"] is JArray))
                {
                    JArray array = requstObj["sorts"] as JArray;
                    for(int n=0;n<array.Count;n++)
                    {
                        if (array[n] == null)
                        {
                            string emsg = string.Format("入库相关的额外下拉列表的处理失败 错误为:sorts[{0}]为空",n);
                            throw new Exception(emsg);
                        }
                        if (array[n]["inStockListId"] == null)
                        {
                            string emsg = string.Format("入库相关的额外下拉列表的处理失败 错误为:sorts[{0}][inStockListId]为空",n);
                            throw new Exception(emsg);
                        }
                        if (array[n]["inStockId"] == null)
                        {
                            string emsg = string.Format("入库相关的额外下拉列表的处理失败 错误为:sorts[{0}][inStockId]为空",n);
                            throw new Exception(emsg);
                        }
                        if (array[n]["inStockName"] == null)
                        {
                            string emsg = string.Format("入库相关的额外下拉列表的处理失败 错误为:sorts[{0}][inStockName]为空",n);
                            throw new Exception(emsg);
                        }

                        // Copies each entry into two top-level order keys named after its list id.
                        // For example, {inStockListId: 2, inStockId: "W01", inStockName: "Main"}
                        // sets jOrder["inStockId_2"] = "W01" and jOrder["inStockName_2"] = "Main".
                        // A later entry with the same list id overwrites the earlier pair.
                        jOrder["inStockId_" + array[n]["inStockListId"].ToString()] = array[n]["inStockId"].ToString();
                        jOrder["inStockName_" + array[n]["inStockListId"].ToString()] = array[n]["inStockName"].ToString();
                    }
                    if (debugLog != null)
                    {
                        debugLog.displayLog("入库额外下拉列表处理完成", "[成功]");
                    }
                }
                else
                {
                    throw new Exception("入库相关的额外下拉列表的处理失败 错误为:不存在sorts列表或sorts不能转化为数组类型");
                }
            }
            catch (Exception ieex)
            {
                // Every failure inside the try, including the validation throws above, ends here.
                // It is logged, uploaded under the tag InitInStockList and rethrown as a new plain
                // Exception with the formatted message. The original exception object is not
                // attached as an inner exception.
                string errmsg = string.Format("入库相关的额外下拉列表的处理失败 错误为:{0}", ieex.Message.ToString());
                debugLog.displayLog(errmsg, "[异常]");
                SqlProcessor.uploadStoreErrorLog(errmsg, "InitInStockList");
                throw new Exception(errmsg);
            }
            
        }

        /// <summary>
        /// Empty hook. jOrder and tempData are passed by ref, so an override can replace the
        /// objects the caller holds, not just edit them.
        /// </summary>
        public virtual void proOrderBeforeInsert(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, ref JToken tempData, Log debugLog)
        {
        }

        //-------------采购入库提交订单处理处----------------------------------------------------------
        public virtual bool IsEnterPchSht(JObject jOrder, Log debugLog)
        {
            // The base always enters the stock-in stage. proOrderInsertForPchSht below does
            // nothing and returns 0, so this stage has an effect only when a derived class
            // overrides it.
            return true;
        }

        /// <summary>
        /// The Before* hooks for each stage take jOrder by ref and are empty here. An override can
        /// rewrite the order or swap in a different object before that stage's proOrderInsertFor*
        /// method is handed the order.
        /// </summary>
        public virtual void BeforePchSht(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
        }

        public virtual int proOrderInsertForPchSht(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            return 0;
        }

        //-------------采购计划单提交订单处理处----------------------------------------------------------
        public virtual bool IsEnterPcnPlan(JObject jOrder, bool isPlanCheck, Log debugLog)
        {
            // True only when isPlanCheck is set and at least one of the four plan header/detail
            // insert/update templates is non-empty. The two total-item templates are not part of
            // this test. For example, with isPlanCheck true and only
            // SqlStrForInsertPchPlanTotalItem set, the result is false. Each of the four templates
            // is dereferenced with Equals, so none may be null.
            return isPlanCheck &&
                (
                    !SysConfigRequest.Instance.SqlStrForInsertPchPlanOrder.Equals("")
                    || !SysConfigRequest.Instance.SqlStrForInsertPchPlanDetail.Equals("")
                    || !SysConfigRequest.Instance.SqlStrForUpdatePchPlanOrder.Equals("")
                    || !SysConfigRequest.Instance.SqlStrForUpdatePchPlanDetail.Equals("")
                );
        }

        public virtual void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
        }

        /// <summary>
        /// Runs the plan templates on the caller's sqlCmd in this order: header insert once; then,
        /// for each detail, detail insert, total-item insert, detail update and total-item update;
        /// then header update once. Empty templates are skipped. The first failing statement logs
        /// context and throws, and later statements do not run. Whether earlier statements are
        /// undone depends on any transaction the caller attached to sqlCmd.
        /// </summary>
        public virtual int proOrderInsertForPchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            string SqlStrForInsertPchPlanOrder = SysConfigRequest.Instance.SqlStrForInsertPchPlanOrder;
            string SqlStrForInsertPchPlanDetail = SysConfigRequest.Instance.SqlStrForInsertPchPlanDetail;
            string SqlStrForInsertPchPlanTotalItem = SysConfigRequest.Instance.SqlStrForInsertPchPlanTotalItem;

            string SqlStrForUpdatePchPlanOrder = SysConfigRequest.Instance.SqlStrForUpdatePchPlanOrder;
            string SqlStrForUpdatePchPlanDetail = SysConfigRequest.Instance.SqlStrForUpdatePchPlanDetail;
            string SqlStrForUpdatePchPlanTotalItem = SysConfigRequest.Instance.SqlStrForUpdatePchPlanTotalItem;

            // Working copies of the templates. The SqlStr* locals keep the raw text. Each working
            // copy receives the replaced text just before it runs and is reset from its raw
            // template right after.
            string InsertPchPlanOrder = SqlStrForInsertPchPlanOrder;
            string InsertPchPlanDetail = SqlStrForInsertPchPlanDetail;
            string InsertPchPlanTotalItem = SqlStrForInsertPchPlanTotalItem;
            string UpdatepchPlanOrder = SqlStrForUpdatePchPlanOrder;
            string UpdatepchPlanDetail = SqlStrForUpdatePchPlanDetail;
            string UpdatepchPlanTotalItem = SqlStrForUpdatePchPlanTotalItem;

            // orderId must be present and convertible to int, or this cast throws before any SQL
            // runs. In this method it is used only in log and error text.
            int orderId = (int)jOrder["orderId"];
            // Stays 0 unless the header-insert template is configured. Otherwise it holds whatever
            // ExecuteCommd returned for that statement, and that value is what the method returns.
            int pchPlanOrderIndex = 0;

            if (!string.IsNullOrEmpty(SqlStrForInsertPchPlanOrder))
            {
                // replaceStr receives the order and a null detail, so the header statement can
                // draw only on order-level values. The final argument is a label for this step.
                InsertPchPlanOrder = JsonProcess.replaceStr(InsertPchPlanOrder, jOrder, null, "采购计划 汇总插入");
                try
                {
                    pchPlanOrderIndex = SqlProcessor.ExecuteCommd(InsertPchPlanOrder, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入采购计划汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId, "[异常]");
                    debugLog.displayLog("异常语句为：" + InsertPchPlanOrder, "[异常]");
                    throw new Exception("插入采购计划汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + InsertPchPlanOrder);
                }
                // Restores the raw template. For the header this has no later effect. The same
                // reset inside the loop below is what lets each detail start from the raw template
                // rather than from the text produced for the previous detail.
                InsertPchPlanOrder = SqlStrForInsertPchPlanOrder;
            }

            // details must exist and every element must be a JSON object, or the foreach throws.
            // An empty array runs only the header insert and header update. Each detail must have
            // drugCode, because ToString on a missing key throws; the code is only used in log
            // text.
            foreach (JObject detail in jOrder["details"])
            {
                string drugCode = detail["drugCode"].ToString();
                if (!string.IsNullOrEmpty(SqlStrForInsertPchPlanDetail))
                {
                    InsertPchPlanDetail = JsonProcess.replaceStr(InsertPchPlanDetail, jOrder, detail, "采购计划 明细插入");
                    try
                    {
                        SqlProcessor.ExecuteCommd(InsertPchPlanDetail, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入采购计划明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        debugLog.displayLog("异常语句为：" + InsertPchPlanDetail, "[异常]");
                        throw new Exception("插入采购计划明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + InsertPchPlanDetail);
                    }
                    // Without this reset, the second detail would be given the first detail's
                    // already-replaced text as its template.
                    InsertPchPlanDetail = SqlStrForInsertPchPlanDetail;
                }

                if (!string.IsNullOrEmpty(SqlStrForInsertPchPlanTotalItem))
                {
                    // Total-item rows are written once per detail, right after that detail's own
                    // insert and with the same order and detail values.
                    InsertPchPlanTotalItem = JsonProcess.replaceStr(InsertPchPlanTotalItem, jOrder, detail, "采购计划 明细汇总插入");
                    try
                    {
                        SqlProcessor.ExecuteCommd(InsertPchPlanTotalItem, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入采购计划明细汇总表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        debugLog.displayLog("异常语句为：" + InsertPchPlanTotalItem, "[异常]");
                        throw new Exception("插入采购计划明细汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + InsertPchPlanTotalItem);
                    }
                    InsertPchPlanTotalItem = SqlStrForInsertPchPlanTotalItem;
                }

                // The two updates run after both inserts for the same detail, within the same pass
                // of the loop. Reordering these blocks changes which rows each statement finds in
                // the database.
                if (!string.IsNullOrEmpty(SqlStrForUpdatePchPlanDetail))
                {
                    UpdatepchPlanDetail = JsonProcess.replaceStr(UpdatepchPlanDetail, jOrder, detail, "采购计划 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(UpdatepchPlanDetail, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新采购计划明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        debugLog.displayLog("异常语句为：" + UpdatepchPlanDetail, "[异常]");
                        throw new Exception("更新采购计划明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + UpdatepchPlanDetail);
                    }
                    UpdatepchPlanDetail = SqlStrForUpdatePchPlanDetail;
                }

                if (!string.IsNullOrEmpty(SqlStrForUpdatePchPlanTotalItem))
                {
                    UpdatepchPlanTotalItem = JsonProcess.replaceStr(UpdatepchPlanTotalItem, jOrder, detail, "采购计划 明细汇总更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(UpdatepchPlanTotalItem, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新采购计划明细汇总表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        debugLog.displayLog("异常语句为：" + UpdatepchPlanTotalItem, "[异常]");
                        throw new Exception("更新采购计划明细汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + UpdatepchPlanTotalItem);
                    }
                    UpdatepchPlanTotalItem = SqlStrForUpdatePchPlanTotalItem;
                }
            }

            // The header update runs once, after every detail has been handled, so it can see all
            // rows the loop wrote. Its return value is ignored.
            if (!string.IsNullOrEmpty(SqlStrForUpdatePchPlanOrder))
            {
                UpdatepchPlanOrder = JsonProcess.replaceStr(UpdatepchPlanOrder, jOrder, null, "采购计划 汇总更新");
                try
                {
                    SqlProcessor.ExecuteCommd(UpdatepchPlanOrder, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新采购计划汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId, "[异常]");
                    debugLog.displayLog("异常语句为：" + UpdatepchPlanOrder, "[异常]");
                    throw new Exception("更新采购计划汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + UpdatepchPlanOrder);
                }
                UpdatepchPlanOrder = SqlStrForUpdatePchPlanOrder;
            }

            // Only the header insert's result is returned; the results of the detail and update
            // statements are not kept.
            return pchPlanOrderIndex;
        }
        //-------------采购计划单提交订单处理处----------------------------------------------------------



        //-------------采购记录提交订单处理处----------------------------------------------------------
        public virtual bool IsEnterOrdTmp(JObject jOrder, bool isOrdTmpCheck, Log debugLog)
        {
            // When isOrdTmpCheck is false, returns false without reading the configuration or
            // logging. When it is true, returns whether any of the four record templates is
            // non-empty, and logs that outcome as "tmp:True" or "tmp:False". debugLog must
            // therefore be non-null whenever the flag is set.
            bool isOldnew = true;
            if (isOrdTmpCheck)
            {
                isOldnew = (
                    !SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpOrder.Equals("")
                    || !SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpDetail.Equals("")
                    || !SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpOrder.Equals("")
                    || !SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpDetail.Equals("")
                );
                debugLog.displayLog("tmp:" + isOldnew, "");
                return isOldnew;
            }
            else
            {
                return false;
            }

        }

        public virtual void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
        }

        /// <summary>
        /// Follows the plan stage's pattern with fewer steps: header insert, then for each detail
        /// an insert followed by an update, then header update. There is no total-item step. The
        /// error logs here give the order id and drug code but not the SQL text, which appears only
        /// in the thrown exception's message. Returns the header insert's result, or 0 when that
        /// template is empty.
        /// </summary>
        public virtual int proOrderInsertForPchOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            string SqlStrForInsertPchOrdTmpOrder = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpOrder;
            string SqlStrForInsertPchOrdTmpDetail = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpDetail;
            string SqlStrForUpdatePchOrdTmpOrder = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpOrder;
            string SqlStrForUpdatePchOrdTmpDetail = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpDetail;

            string InsertPchOrdTmpOrder = SqlStrForInsertPchOrdTmpOrder;
            string InsertPchOrdTmpDetail = SqlStrForInsertPchOrdTmpDetail;
            string UpdatePchOrdTmpOrder = SqlStrForUpdatePchOrdTmpOrder;
            string UpdatePchOrdTmpDetail = SqlStrForUpdatePchOrdTmpDetail;

            // As in the plan stage, a missing or non-integer orderId throws here, before any
            // statement runs.
            int orderId = (int)jOrder["orderId"];
            int pchOrdTmpOrderIndex = 0;

            if (!string.IsNullOrEmpty(SqlStrForInsertPchOrdTmpOrder))
            {
                InsertPchOrdTmpOrder = JsonProcess.replaceStr(InsertPchOrdTmpOrder, jOrder, null, "采购记录 汇总插入");
                try
                {
                    pchOrdTmpOrderIndex = SqlProcessor.ExecuteCommd(InsertPchOrdTmpOrder, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId, "[异常]");
                    throw new Exception("插入采购记录汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + InsertPchOrdTmpOrder);
                }
                // Restores the raw header template, matching the per-detail resets below.
                InsertPchOrdTmpOrder = SqlStrForInsertPchOrdTmpOrder;
            }

            // Each detail must be a JSON object with a drugCode key. An empty details array leaves
            // just the two header statements.
            foreach (JObject detail in jOrder["details"])
            {
                string drugCode = detail["drugCode"].ToString();
                if (!string.IsNullOrEmpty(SqlStrForInsertPchOrdTmpDetail))
                {
                    InsertPchOrdTmpDetail = JsonProcess.replaceStr(InsertPchOrdTmpDetail, jOrder, detail, "采购记录 明细插入");
                    try
                    {
                        SqlProcessor.ExecuteCommd(InsertPchOrdTmpDetail, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("插入采购记录明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + InsertPchOrdTmpDetail);
                    }
                    // Resetting here gives the next detail the raw template rather than this
                    // detail's replaced text.
                    InsertPchOrdTmpDetail = SqlStrForInsertPchOrdTmpDetail;
                }

                if (!string.IsNullOrEmpty(SqlStrForUpdatePchOrdTmpDetail))
                {
                    UpdatePchOrdTmpDetail = JsonProcess.replaceStr(UpdatePchOrdTmpDetail, jOrder, detail, "采购记录 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(UpdatePchOrdTmpDetail, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("更新采购记录明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + UpdatePchOrdTmpDetail);
                    }
                    UpdatePchOrdTmpDetail = SqlStrForUpdatePchOrdTmpDetail;
                }
            }

            // Runs once after the loop. Its result is discarded, and any error aborts the method
            // with the order id logged.
            if (!string.IsNullOrEmpty(SqlStrForUpdatePchOrdTmpOrder))
            {
                UpdatePchOrdTmpOrder = JsonProcess.replaceStr(UpdatePchOrdTmpOrder, jOrder, null, "采购记录 汇总更新");
                try
                {
                    SqlProcessor.ExecuteCommd(UpdatePchOrdTmpOrder, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId, "[异常]");
                    throw new Exception("更新采购记录汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + UpdatePchOrdTmpOrder);
                }
                UpdatePchOrdTmpOrder = SqlStrForUpdatePchOrdTmpOrder;
            }

            return pchOrdTmpOrderIndex;
        }
        //-------------采购记录提交订单处理处----------------------------------------------------------


        //-------------收货处理处----------------------------------------------------------
        public virtual bool IsEnterPchTrans(JObject jOrder, bool isTransCheck, Log debugLog)
        {
            // True only when isTransCheck is set and at least one of the four receiving templates
            // is non-empty. With the flag false, the configuration is not read.
            return isTransCheck &&
                (
                    !SysConfigRequest.Instance.SqlStrForInsertPchTransOrder.Equals("")
                    || !SysConfigRequest.Instance.SqlStrForInsertPchTransDetail.Equals("")
                    || !SysConfigRequest.Instance.SqlStrForUpdatePchTransOrder.Equals("")
                    || !SysConfigRequest.Instance.SqlStrForUpdatePchTransDetail.Equals("")
                );
        }

        public virtual void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
        }
        /// <summary>
        /// Receiving stage, with the same shape as the record stage. For example, an order with two
        /// details and all four templates set runs six statements: header insert, insert and update
        /// for detail 1, insert and update for detail 2, then header update. The isRejectedCheck
        /// argument does not change which statements run in this body. Returns the header insert's
        /// result or 0.
        /// </summary>
        public virtual int proOrderInsertForPchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, bool isRejectedCheck, Log debugLog)
        {
            string SqlStrForInsertPchTransOrder = SysConfigRequest.Instance.SqlStrForInsertPchTransOrder;
            string SqlStrForInsertPchTransDetail = SysConfigRequest.Instance.SqlStrForInsertPchTransDetail;
            string SqlStrForUpdatePchTransOrder = SysConfigRequest.Instance.SqlStrForUpdatePchTransOrder;
            string SqlStrForUpdatePchTransDetail = SysConfigRequest.Instance.SqlStrForUpdatePchTransDetail;

            string InsertPchTransOrder = SqlStrForInsertPchTransOrder;
            string InsertPchTransDetail = SqlStrForInsertPchTransDetail;
            string UpdatePchTransOrder = SqlStrForUpdatePchTransOrder;
            string UpdatePchTransDetail = SqlStrForUpdatePchTransDetail;

            // orderId must convert to int here as well; it appears only in log and error text.
            int orderId = (int)jOrder["orderId"];
            int pchTransOrderIndex = 0;

            if (!string.IsNullOrEmpty(SqlStrForInsertPchTransOrder))
            {
                InsertPchTransOrder = JsonProcess.replaceStr(InsertPchTransOrder, jOrder, null, "收货管理 汇总插入");
                try
                {
                    pchTransOrderIndex = SqlProcessor.ExecuteCommd(InsertPchTransOrder, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入收货汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId, "[异常]");
                    throw new Exception("插入收货汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + InsertPchTransOrder);
                }
                InsertPchTransOrder = SqlStrForInsertPchTransOrder;
            }

            // Per-detail loop. A missing details key throws, and every element must carry
            // drugCode.
            foreach (JObject detail in jOrder["details"])
            {
                string drugCode = detail["drugCode"].ToString();
                if (!string.IsNullOrEmpty(SqlStrForInsertPchTransDetail))
                {
                    InsertPchTransDetail = JsonProcess.replaceStr(InsertPchTransDetail, jOrder, detail, "收货管理 明细插入");
                    try
                    {
                        SqlProcessor.ExecuteCommd(InsertPchTransDetail, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入收货明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("插入收货明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + InsertPchTransDetail);
                    }
                    // Reset so the next detail is built from the raw template.
                    InsertPchTransDetail = SqlStrForInsertPchTransDetail;
                }

                if (!string.IsNullOrEmpty(SqlStrForUpdatePchTransDetail))
                {
                    UpdatePchTransDetail = JsonProcess.replaceStr(UpdatePchTransDetail, jOrder, detail, "收货管理 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(UpdatePchTransDetail, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新收货明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("更新收货明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + UpdatePchTransDetail);
                    }
                    UpdatePchTransDetail = SqlStrForUpdatePchTransDetail;
                }
            }

            // The receiving header update runs once after all details; any error stops the method
            // with the order id logged.
            if (!string.IsNullOrEmpty(SqlStrForUpdatePchTransOrder))
            {
                UpdatePchTransOrder = JsonProcess.replaceStr(UpdatePchTransOrder, jOrder, null, "收货管理 汇总更新");
                try
                {
                    SqlProcessor.ExecuteCommd(UpdatePchTransOrder, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新收货汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId, "[异常]");
                    throw new Exception("更新收货汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + UpdatePchTransOrder);
                }
                UpdatePchTransOrder = SqlStrForUpdatePchTransOrder;
            }

            return pchTransOrderIndex;
        }
        //-------------收货处理处----------------------------------------------------------



        //-------------验收处理处----------------------------------------------------------

        public virtual bool IsEnterPchRejected(JObject jOrder, bool isRejectedCheck, bool isCheck, Log debugLog)
        {
            // isRejectedCheck != false is simply isRejectedCheck. Both flags must be true, and at
            // least one of the four acceptance templates must be non-empty. For example, isCheck
            // true with isRejectedCheck false gives false whatever is configured.
            return isCheck && (isRejectedCheck != false) &&
                (
                    !SysConfigRequest.Instance.SqlStrForInsertPchRejectedOrder.Equals("")
                    || !SysConfigRequest.Instance.SqlStrForInsertPchRejectedDetail.Equals("")
                    || !SysConfigRequest.Instance.SqlStrForUpdatePchRejectedOrder.Equals("")
                    || !SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail.Equals("")
                );
        }

        public virtual void BeforePchRejected(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
        }

        /// <summary>
        /// Acceptance stage, with the same sequence as receiving: header insert, per-detail insert
        /// and update, header update, each skipped when its template is empty. The first failure
        /// logs order id (and drug code for detail statements) and throws with the SQL text.
        /// Returns the header insert's result or 0.
        /// </summary>
        public virtual int proOrderInsertForPchRejected(IDbConnection sqlConn, IDbCommand sqlCmd,
            JObject jOrder, Log debugLog)
        {
            string SqlStrForInsertPchRejectedOrder = SysConfigRequest.Instance.SqlStrForInsertPchRejectedOrder;
            string SqlStrForInsertPchRejectedDetail = SysConfigRequest.Instance.SqlStrForInsertPchRejectedDetail;
            string SqlStrForUpdatePchRejectedOrder = SysConfigRequest.Instance.SqlStrForUpdatePchRejectedOrder;
            string SqlStrForUpdatePchRejectedDetail = SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail;

            string InsertPchRejectedOrder = SqlStrForInsertPchRejectedOrder;
            string InsertPchRejectedDetail = SqlStrForInsertPchRejectedDetail;
            string UpdatePchRejectedOrder = SqlStrForUpdatePchRejectedOrder;
            string UpdatePchRejectedDetail = SqlStrForUpdatePchRejectedDetail;

            // The orderId cast throws before any SQL runs if the key is missing or not an integer.
            int orderId = (int)jOrder["orderId"];
            int pchRejectedOrderIndex = 0;

            if (!string.IsNullOrEmpty(SqlStrForInsertPchRejectedOrder))
            {
                InsertPchRejectedOrder = JsonProcess.replaceStr(InsertPchRejectedOrder, jOrder, null, "验收管理 汇总插入");
                try
                {
                    pchRejectedOrderIndex = SqlProcessor.ExecuteCommd(InsertPchRejectedOrder, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入验收汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId, "[异常]");
                    throw new Exception("插入验收汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + InsertPchRejectedOrder);
                }
                InsertPchRejectedOrder = SqlStrForInsertPchRejectedOrder;
            }

            // Every detail must be a JSON object with drugCode, which is used only in log text.
            foreach (JObject detail in jOrder["details"])
            {
                string drugCode = detail["drugCode"].ToString();
                if (!string.IsNullOrEmpty(SqlStrForInsertPchRejectedDetail))
                {
                    InsertPchRejectedDetail = JsonProcess.replaceStr(InsertPchRejectedDetail, jOrder, detail, "验收管理 明细插入");
                    try
                    {
                        SqlProcessor.ExecuteCommd(InsertPchRejectedDetail, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入验收明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("插入验收明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + InsertPchRejectedDetail);
                    }
                    // Without this reset, the next detail would be handed the text already
                    // replaced for this one.
                    InsertPchRejectedDetail = SqlStrForInsertPchRejectedDetail;
                }

                if (!string.IsNullOrEmpty(SqlStrForUpdatePchRejectedDetail))
                {
                    UpdatePchRejectedDetail = JsonProcess.replaceStr(UpdatePchRejectedDetail, jOrder, detail, "验收管理 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(UpdatePchRejectedDetail, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新验收明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("更新验收明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + UpdatePchRejectedDetail);
                    }
                    UpdatePchRejectedDetail = SqlStrForUpdatePchRejectedDetail;
                }
            }

            // Runs once after every detail has been handled; its result is discarded.
            if (!string.IsNullOrEmpty(SqlStrForUpdatePchRejectedOrder))
            {
                UpdatePchRejectedOrder = JsonProcess.replaceStr(UpdatePchRejectedOrder, jOrder, null, "验收管理 汇总更新");
                try
                {
                    SqlProcessor.ExecuteCommd(UpdatePchRejectedOrder, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新验收汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId, "[异常]");
                    throw new Exception("更新验收汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + UpdatePchRejectedOrder);
                }
                UpdatePchRejectedOrder = SqlStrForUpdatePchRejectedOrder;
            }

            return pchRejectedOrderIndex;
        }
        //-------------验收处理处----------------------------------------------------------


        //-------------最后确认处理处----------------------------------------------------------
        public virtual bool IsEnterPchLastCheck(JObject jOrder, Log debugLog)
        {
            // The base never enters the final-check stage. Its Before and insert hooks below are
            // empty or return 0, so this stage acts only through overrides.
            return false;
        }

        public virtual void BeforePchLastCheck(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
        }

        public virtual int proOrderInsertForPchLastCheck(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            return 0;
        }
        //-------------最后确认处理处----------------------------------------------------------


        //-------------根据今天进销存特征表寻找正式数据库------------------------------------------------------
        /// <summary>
        /// 返回正式数据库的名称
        /// </summary>
        /// <returns></returns>
        public virtual string getOfficialDbName()
        {
            // The fallback result is DefaultDBName from getUsingTable(), or "" when that value is
            // absent or empty. getUsingTable() builds a new object on every call, so an override
            // must return the same values each time it is asked.
            string defaultDBName = "";
            if (getUsingTable()["DefaultDBName"] != null && !string.IsNullOrEmpty(getUsingTable()["DefaultDBName"].ToString()))
            {
                defaultDBName = getUsingTable()["DefaultDBName"].ToString();
            }


            try
            {
                // In the base class, UsingTableName and TimeColumnName are empty. Unless
                // getUsingTable is overridden, the method returns the fallback here without
                // opening any connection.
                if (getUsingTable()["UsingTableName"] == null || string.IsNullOrEmpty(getUsingTable()["UsingTableName"].ToString()))
                {
                    return defaultDBName;
                    
                }
                if (getUsingTable()["TimeColumnName"] == null || string.IsNullOrEmpty(getUsingTable()["TimeColumnName"].ToString()))
                {
                    return defaultDBName;
                    
                }


                // sqlType must exist in SysConfigData. If it is missing, ToString throws and the
                // outer catch returns "".
                string dbType = SysConfigManager.Instance.SysConfigData["sqlType"].ToString();

            
                switch (dbType)
                {
                    case "sqlserver":
                        {

                            // Connects to the master database on the configured host. An empty
                            // host uses "." (the local default instance) and an empty user uses
                            // "sa". getDefaultDBParam() must supply host, user and pw keys;
                            // otherwise ToString throws here, outside the inner try, and the outer
                            // catch returns "".
                            string wstrConnection = "server={0};database={1};uid={2};pwd={3};Trusted_Connection=Yes";
                            object[] param = new object[] { 
                                !string.IsNullOrEmpty(getDefaultDBParam()["host"].ToString()) ? getDefaultDBParam()["host"].ToString() : ".",
                                "master",
                                string.IsNullOrEmpty(getDefaultDBParam()["user"].ToString()) ? "sa" : getDefaultDBParam()["user"].ToString(),
                                string.IsNullOrEmpty(getDefaultDBParam()["pw"].ToString()) ? "" : getDefaultDBParam()["pw"].ToString()
                                                            };
                            SqlConnection wdbConnection = new SqlConnection(string.Format(wstrConnection, param));

                            if (wdbConnection.State == ConnectionState.Closed)
                            {
                                try
                                {
                                    wdbConnection.Open();

                                    // dbList holds every database name. matchDBList holds those
                                    // that contain the usage table. matchList holds those whose
                                    // usage table has rows dated today.
                                    ArrayList dbList = new ArrayList();
                                    ArrayList matchList = new ArrayList();
                                    ArrayList matchDBList = new ArrayList();

                                    DataTable dt = new DataTable();
                                    SqlDataAdapter da = new SqlDataAdapter("select name from master..sysdatabases where status>=0", wdbConnection);
                                    lock (da)
                                    {
                                        da.Fill(dt);
                                    }
                                    foreach (DataRow row in dt.Rows)
                                    {
                                        dbList.Add(row["name"]);
                                    }

                                    foreach (string dbName in dbList)
                                    {
                                        // System and sample databases are skipped, so they can
                                        // never become the result.
                                        if (
                                                dbName == "master"
                                                || dbName == "model"
                                                || dbName == "msdb"
                                                || dbName == "Northwind"
                                                || dbName == "pubs"
                                                || dbName == "tempdb"
                                            )
                                        {
                                            continue;
                                        }
                                        else
                                        {
                                            // Counts user tables (xtype 'U') named UsingTableName
                                            // in each database. The table name is passed as a
                                            // parameter, while the database name is inserted into
                                            // the query text in brackets. Only a count of exactly
                                            // "1" adds the database as a candidate.
                                            string exitSql = string.Format("Select COUNT(*) from [{0}]..sysObjects Where xtype='U'and [name]<>'dtproperties' and name=@tableName", dbName);
                                            DataTable exitDT = new DataTable();
                                            SqlDataAdapter exitDa = new SqlDataAdapter(exitSql, wdbConnection);
                                            exitDa.SelectCommand.Parameters.AddWithValue("@tableName", getUsingTable()["UsingTableName"].ToString());
                                            lock (da)
                                            {
                                                exitDa.Fill(exitDT);
                                            }
                                            foreach (DataRow row in exitDT.Rows)
                                            {
                                                if (row[0].ToString().Equals("1"))
                                                {
                                                    matchDBList.Add(dbName);
                                                }
                                            }
                                        }
                                    }

                                    // Narrowing with two or more candidates. Example: shop,
                                    // shop_lx and shop2 all hold the table. If only shop has rows
                                    // for today, it wins. If none or several do, names containing
                                    // "lx" are dropped, leaving shop and shop2, and the one with
                                    // more total rows wins.
                                    if (matchDBList.Count > 1)
                                    {
                                        foreach (string dbName in matchDBList)
                                        {
                                            // datediff(day, column, getdate())=0 counts rows whose
                                            // time column falls on the server's current date. The
                                            // table and column names are placed straight into the
                                            // query text.
                                            string todaySql = string.Format("select COUNT(*) from [{0}]..{1} where datediff(day,{2},getdate())=0", dbName, getUsingTable()["UsingTableName"].ToString(), getUsingTable()["TimeColumnName"].ToString());
                                            DataTable todayDT = new DataTable();
                                            SqlDataAdapter todayDa = new SqlDataAdapter(todaySql, wdbConnection);
                                            lock (da)
                                            {
                                                todayDa.Fill(todayDT);
                                            }
                                            foreach (DataRow row in todayDT.Rows)
                                            {
                                                // A null cell parses as 0. Each database adds at
                                                // most one entry, because COUNT returns a single
                                                // row.
                                                int todayCount = int.Parse(row[0] != null ? row[0].ToString() : "0");
                                                if (todayCount > 0)
                                                {
                                                    matchList.Add(dbName);
                                                }
                                            }
                                        }
                                        if (matchList.Count == 1)
                                        {
                                            defaultDBName = matchList[0].ToString();
                                        }

                                        
                                        else
                                        {

                                            // When several databases have rows for today, this
                                            // narrowing restarts from all candidates, not only
                                            // those. Removing at i and stepping back keeps the
                                            // index on the element that slid into that slot. Count
                                            // > 1 is rechecked on every pass, so one candidate
                                            // always survives: [a_lx, b_lx] removes a_lx and stops
                                            // at [b_lx].
                                            for (int i = 0; i < matchDBList.Count; i++)
                                            {
                                                if (matchDBList.Count > 1 && matchDBList[i].ToString().Contains("lx"))
                                                {
                                                    matchDBList.RemoveAt(i);
                                                    i--;
                                                }
                                            }

                                            if (matchDBList.Count == 1)
                                            {
                                                defaultDBName = matchDBList[0].ToString();
                                            }
                                            else
                                            {
                                                // rowMaxCount starts at 0 and the comparison is
                                                // strict. Ties keep the earlier database, and if
                                                // every table is empty the first remaining candidate
                                                // is chosen.
                                                int rowMaxCount = 0;
                                                int maxDBIndex = 0;
                                                for (int j = 0; j < matchDBList.Count; j++)
                                                {
                                                    string dbName = matchDBList[j].ToString();
                                                    string rowCountSql = string.Format("select COUNT(*) from [{0}]..{1}", dbName, getUsingTable()["UsingTableName"].ToString());
                                                    DataTable rowCountDT = new DataTable();
                                                    SqlDataAdapter rowCountDa = new SqlDataAdapter(rowCountSql, wdbConnection);
                                                    lock (da)
                                                    {
                                                        rowCountDa.Fill(rowCountDT);
                                                    }
                                                    int rowCount = int.Parse(rowCountDT.Rows[0][0] != null ? rowCountDT.Rows[0][0].ToString() : "0");
                                                    if (rowCount > rowMaxCount)
                                                    {
                                                        rowMaxCount = rowCount;
                                                        maxDBIndex = j;
                                                    }
                                                }

                                                defaultDBName = matchDBList[maxDBIndex].ToString();
                                            }


                                        }
                                    }
                                    else
                                    {
                                        // Reached with exactly one candidate, which becomes the
                                        // result, or with none, in which case indexing [0] throws
                                        // and the catch below returns the fallback.
                                        defaultDBName = matchDBList[0].ToString();
                                    }


                                    return defaultDBName;


                                }
                                catch (Exception dbex)
                                {

                                    // Any failure during the search is uploaded under the tag
                                    // getOfficialDbName and answered with the DefaultDBName
                                    // fallback. The finally block closes the connection whether
                                    // the search returned or failed.
                                    SqlProcessor.uploadStoreErrorLog("寻找匹配数据库发生异常: " + dbex.Message.ToString(), "getOfficialDbName");
                                    return defaultDBName;


                                }
                                finally
                                {
                                    wdbConnection.Close();
                                }
                            }
                            else
                            {
                                return defaultDBName;

                            }



                            
                        }
                    case "mysql":
                        {

                            string wstrConnection = "server={0};port={1};database={2};user id={3}; password={4};CharSet=utf8; ";
                            object[] param = new object[] { 
                                !string.IsNullOrEmpty(getDefaultDBParam()["host"].ToString()) ? getDefaultDBParam()["host"].ToString().Split(',')[0] : "127.0.0.1",
                                getDefaultDBParam()["host"].ToString().Contains(",") ? getDefaultDBParam()["host"].ToString().Split(',')[1] : "3306",
                                "mysql",
                                string.IsNullOrEmpty(getDefaultDBParam()["user"].ToString()) ? "mysql" : getDefaultDBParam()["user"].ToString(),
                                string.IsNullOrEmpty(getDefaultDBParam()["pw"].ToString()) ? "" : getDefaultDBParam()["pw"].ToString()
                            
                            };
                            MySqlConnection mySqlConnection = new MySqlConnection(string.Format(wstrConnection, param));

                            if (mySqlConnection.State == ConnectionState.Closed)
                            {
                                try
                                {
                                    mySqlConnection.Open();

                                    ArrayList dbList = new ArrayList();
                                    ArrayList matchList = new ArrayList();
                                    ArrayList matchDBList = new ArrayList();

                                    DataTable dt = new DataTable();

                                    // SHOW DATABASES returns one row per schema, in a column named
                                    // Database, which the loop below reads.
                                    MySqlCommand myCmd = new MySqlCommand("show databases;", mySqlConnection);
                                    MySqlDataAdapter da = new MySqlDataAdapter(myCmd);
                                    lock (da)
                                    {
                                        da.Fill(dt);
                                    }
                                    foreach (DataRow row in dt.Rows)
                                    {
                                        dbList.Add(row["Database"]);
                                    }

                                    foreach (string dbName in dbList)
                                    {
                                        // MySQL system schemas are skipped, so they can never
                                        // become the result.
                                        if (
                                               dbName == "information_schema"
                                               || dbName == "mysql"
                                                 || dbName == "performance_schema"
                                            )
                                        {
                                            continue;
                                        }
                                        else
                                        {
                                            // Both the schema and the table name are parameters
                                            // here. table_type 'base table' keeps views from
                                            // counting as a match.
                                            string exitSql = "select count(*) from information_schema.tables where table_schema=@schemaName and table_type='base table' and table_name=@tableName;";
                                            DataTable exitDT = new DataTable();
                                            MySqlCommand existSqlCmd = new MySqlCommand(exitSql, mySqlConnection);
                                            existSqlCmd.Parameters.AddWithValue("@schemaName", dbName);
                                            existSqlCmd.Parameters.AddWithValue("@tableName", getUsingTable()["UsingTableName"].ToString());
                                            MySqlDataAdapter exitDa = new MySqlDataAdapter(existSqlCmd);
                                            lock (da)
                                            {
                                                exitDa.Fill(exitDT);
                                            }
                                            foreach (DataRow row in exitDT.Rows)
                                            {
                                                if (row[0].ToString().Equals("1"))
                                                {
                                                    matchDBList.Add(dbName);
                                                }
                                            }
                                        }
                                    }

                                    // Same narrowing rules as the SQL Server branch: today's rows,
                                    // then dropping "lx" names, then the largest row count. Only
                                    // the SQL dialect differs.
                                    if (matchDBList.Count > 1)
                                    {
                                        foreach (string dbName in matchDBList)
                                        {
                                          
                                            // MySQL's datediff(column, now())=0 holds when the
                                            // column's date equals today's date. Schema and table
                                            // are joined as schema.table without quoting.
                                            string todaySql = string.Format("select COUNT(*) from {0}.{1}  where datediff({2},now())=0", dbName, getUsingTable()["UsingTableName"].ToString(), getUsingTable()["TimeColumnName"].ToString());

                                           
                                            DataTable todayDT = new DataTable();
                                            MySqlCommand todaySqlCmd = new MySqlCommand(todaySql, mySqlConnection);
                                            MySqlDataAdapter todayDa = new MySqlDataAdapter(todaySqlCmd);
                                            lock (da)
                                            {
                                                todayDa.Fill(todayDT);
                                            }
                                            foreach (DataRow row in todayDT.Rows)
                                            {
                                                // A null cell parses as 0, and a positive count
                                                // marks this schema as having rows for today.
                                                int todayCount = int.Parse(row[0] != null ? row[0].ToString() : "0");
                                                if (todayCount > 0)
                                                {
                                                    matchList.Add(dbName);
                                                }
                                            }
                                        }
                                        if (matchList.Count == 1)
                                        {
                                            defaultDBName = matchList[0].ToString();
                                        }

                                        
                                        else
                                        {

                                            for (int i = 0; i < matchDBList.Count; i++)
                                            {
                                                // Same removal loop as above. The Count > 1 guard
                                                // keeps at least one candidate even when every name
                                                // contains "lx".
                                                if (matchDBList.Count > 1 && matchDBList[i].ToString().Contains("lx"))
                                                {
                                                    matchDBList.RemoveAt(i);
                                                    i--;
                                                }
                                            }

                                            if (matchDBList.Count == 1)
                                            {
                                                defaultDBName = matchDBList[0].ToString();
                                            }
                                            else
                                            {

                                               
                                                // Strict comparison from 0: ties keep the earlier
                                                // schema, and all-empty tables select the first
                                                // remaining one.
                                                int rowMaxCount = 0;
                                                int maxDBIndex = 0;
                                                for (int j = 0; j < matchDBList.Count; j++)
                                                {
                                                    string dbName = matchDBList[j].ToString();
                                                    string rowCountSql = string.Format("select COUNT(*) from {0}.{1}", dbName, getUsingTable()["UsingTableName"].ToString());
                                                    DataTable rowCountDT = new DataTable();
                                                    MySqlCommand rowCountCmd = new MySqlCommand(rowCountSql, mySqlConnection);
                                                    MySqlDataAdapter rowCountDa = new MySqlDataAdapter(rowCountCmd);
                                                    lock (da)
                                                    {
                                                        rowCountDa.Fill(rowCountDT);
                                                    }
                                                    int rowCount = int.Parse(rowCountDT.Rows[0][0] != null ? rowCountDT.Rows[0][0].ToString() : "0");
                                                    if (rowCount > rowMaxCount)
                                                    {
                                                        rowMaxCount = rowCount;
                                                        maxDBIndex = j;
                                                    }
                                                }

                                                defaultDBName = matchDBList[maxDBIndex].ToString();
                                            }


                                        }
                                    }
                                    else
                                    {
                                        // With a single candidate it is chosen. With none,
                                        // indexing [0] throws and the catch below handles it.
                                        defaultDBName = matchDBList[0].ToString();
                                    }


                                    return defaultDBName;

                                }
                                catch (Exception dbex)
                                {
                                    // Unlike the SQL Server branch, a failure here, including the
                                    // no-candidate case, returns "" rather than the DefaultDBName
                                    // fallback.
                                    SqlProcessor.uploadStoreErrorLog(dbex.Message.ToString(), "getOfficialDbName");
                                    return "";

                                }
                                finally
                                {
                                    mySqlConnection.Close();
                                }
                            }
                            else
                            {
                                return "";
                            }

                            
                        }
                    // No search is made for Oracle, which returns "". The access and
                    // sqlservercompact cases return a fixed prompt string instead of a database
                    // name, so their result is never empty.
                    case "oracle":
                        {
                            return "";
                            
                        }
                    case "access":
                        {
                            return "请选择数据库所在文件";
                            
                        }
                    case "sqlservercompact": 
                        {
                            return "请选择数据库所在文件";
                            
                        }
                    default:
                        {
                            return "";
                            
                        }
                }

               
            }
            catch (Exception)
            {
                // Catches anything thrown before a branch's inner try, such as a missing sqlType
                // or a missing connection key, and returns "".
                return "";
            }
            


        }

        /// <summary>
        /// 返回默认数据库的设置
        /// </summary>
        /// <returns></returns>
        public virtual JObject getDefaultDBParam()
        {
            
            // Base settings: server ".", user "sa" and an empty password. getOfficialDbName reads
            // exactly these three keys and applies its own defaults only when a value is empty. An
            // override must keep all three keys present.
            return 
                  new JObject(
                       new JProperty("host", "."),
                       new JProperty("user", "sa"),
                       new JProperty("pw", "")
                    );
           
        }

        /// <summary>
        /// 返回寻找正确数据库的依据表
        /// </summary>
        /// <returns></returns>
        protected virtual JObject getUsingTable()
        {
            // All three values are empty here, so getOfficialDbName stops before connecting. An
            // override supplies the fallback name, the table whose presence marks a candidate
            // database, and the time column used to find today's rows.
            return new JObject(
                new JProperty("DefaultDBName", "")
                , new JProperty("UsingTableName", "")
                , new JProperty("TimeColumnName", "")
                 );
        }
        //-------------根据今天进销存特征表寻找正式数据库------------------------------------------------------


        //---------------------------下面是首营相关的处理------------------------
        /// <summary>
        /// 返回创建新药品编码的sql
        /// </summary>
        /// <returns></returns>
        protected virtual string GetSqlforNewDrugCode()
        {
            // A null, empty or whitespace-only setting all come back as "". Callers test the
            // result with IsNullOrWhiteSpace.
            if (string.IsNullOrWhiteSpace(SysConfigRequest.Instance.SqlStrForNewDrugCode))
            {
                return "";
            }

            return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }

        /// <summary>
        /// 首营审核的第一步准备工作 可以用来返回特殊的成功或者失败 
        /// 特殊之处在于 这里可能返回 true 或 false 
        /// 也可能抛出异常
        /// </summary>
        /// <param name="msgId">msg的唯一id</param>
        /// <param name="requstObj">请求信息</param>
        /// <param name="debugLog">debuglog</param>
        /// <returns></returns>
        public virtual bool BeforeCreateDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            // The base approves every request. An override can return false, or throw, to stop
            // before InitDrugInfo is reached by whatever calls these steps.
            return true;
        }
        /// <summary>
        /// 首营审核的第一步  对socket传入数据的处理 异常则返回false
        /// </summary>
        /// <param name="msgId"></param>
        /// <param name="requstObj"></param>
        /// <param name="debugLog"></param>
        /// <returns></returns>
        public virtual bool InitDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            // Returns false instead of throwing for the failures it detects, after logging them
            // and uploading them under the tag proRemoteOrder. It becomes true only once a
            // non-empty drugCode is confirmed in data.
            bool retTakeResult = false;

            //判断请求是否正确
            if (requstObj == null
                || requstObj["data"] == null
                || !(requstObj["data"] is JObject)
                )
            {
                retTakeResult = false;
                debugLog.displayLog("socket收到的药品首营资料信息为空", "[异常]");
                SqlProcessor.uploadStoreErrorLog("socket收到的药品首营资料信息为空",  "proRemoteOrder");
                return retTakeResult;

            }

            // data is known to be a JSON object here. The keys added below go into the same object
            // that requstObj holds, so later steps that read requstObj["data"] see them.
            JObject requstDrugObj = (JObject)requstObj["data"];


            //对药品属性的处理 
            if (!string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForDrugAllSortList))
            {
                debugLog.displayLog("开始进行商品属性类别列表的处理", "");
                try
                {
                    // Sort handling runs only when SqlStrForDrugAllSortList is configured. sorts
                    // must then be an array whose every element has sortListId, sortId and
                    // sortName. The first bad element fails the whole step and returns false.
                    if (requstDrugObj["sorts"] != null && (requstDrugObj["sorts"] is JArray))
                    {
                        JArray array = requstDrugObj["sorts"] as JArray;
                        for (int sortIndex = 0, sortCount = array.Count; sortIndex < sortCount; sortIndex++)
                        {
                            if (array[sortIndex] == null)
                            {
                                throw new Exception(String.Format("sorts[{0}]为空", sortIndex));

                            }
                            if (array[sortIndex]["sortListId"] == null)
                            {
                                throw new Exception(String.Format("sorts[{0}][sortListId]为空", sortIndex));

                            }
                            if (array[sortIndex]["sortId"] == null)
                            {
                                throw new Exception(String.Format("sorts[{0}][sortId]为空", sortIndex));

                            }
                            if (array[sortIndex]["sortName"] == null)
                            {
                                throw new Exception(String.Format("sorts[{0}][sortName]为空", sortIndex));

                            }

                            // Example: an element {sortListId: 5, sortId: "A1", sortName: "Cold"}
                            // adds data["sortId_5"] = "A1" and data["sortName_5"] = "Cold". A
                            // later element with the same list id overwrites them.
                            requstDrugObj["sortId_" + requstDrugObj["sorts"][sortIndex]["sortListId"]?.ToString()] = requstDrugObj["sorts"][sortIndex]["sortId"].ToString();
                            requstDrugObj["sortName_" + requstDrugObj["sorts"][sortIndex]["sortListId"]?.ToString()] = requstDrugObj["sorts"][sortIndex]["sortName"].ToString();
                        }
                    }
                    else
                    {
                        throw new Exception("药品新建首营数据中sorts为空或不能转换为数组");
                    }


                }
                catch (Exception ex)
                {
                    retTakeResult = false;
                    string msg = string.Format("新建首营属性类别列表的处理失败 错误为:{0}", ex.Message.ToString());
                    debugLog.displayLog(msg, "[异常]");
                    SqlProcessor.uploadStoreErrorLog(msg,  "proRemoteOrder");
                    return retTakeResult;
                }

                

                debugLog.displayLog("商品属性类别列表的处理完成,开始生成新的drugCode", "");

            }
            else
            {
                if (debugLog != null)
                {
                    debugLog.displayLog("商品属性类别列表sql为空,不进行属性列表处理", "[信息]");
                }
            }

            //请求商品数据生成新的drugCode 
            try
            {
                // The new-code template is required even when the request already carries a
                // drugCode. An empty template returns false before drugCode is looked at.
                string newDrugCodeSql = GetSqlforNewDrugCode();
                if (string.IsNullOrWhiteSpace(newDrugCodeSql))
                {
                    retTakeResult = false;
                    string msg = string.Format("新建首营获取的商品编码sql为空", new object[0]);
                    debugLog.displayLog(msg, "[异常]");
                    SqlProcessor.uploadStoreErrorLog(msg,  "proRemoteOrder");
                    return retTakeResult;
                }


                // Only a missing or empty drugCode triggers generation. An existing value is kept
                // unchanged and the template is not run.
                if (requstDrugObj["drugCode"] == null || requstDrugObj["drugCode"].ToString().Equals(""))
                {
                    string newDrugCode = "";
                    newDrugCodeSql = JsonProcess.replaceStr(newDrugCodeSql, requstDrugObj, null, "药品首营新增首营药品编码");

                    debugLog.displayLog("准备生成新的drugCode, 运行的sql为: " + newDrugCodeSql, "");

                    // Runs on a connection opened by the one-argument GetResultStrinFormSQL, not
                    // on any caller transaction. No row or a SQL NULL yields "", which the check
                    // below turns into false.
                    newDrugCode = GetResultStrinFormSQL(newDrugCodeSql);
                    requstDrugObj["drugCode"] = newDrugCode;
                }

                if (requstDrugObj["drugCode"] == null || requstDrugObj["drugCode"].ToString().Equals(""))
                {
                    retTakeResult = false;
                    string msg = string.Format("新建首营获取的商品编码为空", new object[0]);
                    debugLog.displayLog(msg, "");
                    SqlProcessor.uploadStoreErrorLog(msg,  "proRemoteOrder");
                    return retTakeResult;
                }
                else
                {
                    // Success means only that data.drugCode is non-empty; whether that code
                    // already exists is left to CheckDrugInfo.
                    retTakeResult = true;
                    debugLog.displayLog("药品首营新增首营药品编码为: " + requstDrugObj["drugCode"].ToString(), "");
                }

               
            }
            catch (Exception ex)
            {
                retTakeResult = false;
                string msg = string.Format("新建首营获取的商品编码出错 错误为:{0}", ex.Message.ToString());
                debugLog.displayLog(msg, "");
                SqlProcessor.uploadStoreErrorLog(msg,  "proRemoteOrder");
                return retTakeResult;
            }


            return retTakeResult;
        }

        /// <summary>
        /// 首营审核的第二步 查重 如果没有返回为true 有返回为false 异常也返回false
        /// </summary>
        /// <param name="msgId"></param>
        /// <param name="requstObj"></param>
        /// <param name="debugLog"></param>
        /// <returns></returns>
        public virtual bool CheckDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            // Assumes InitDrugInfo has run. data must be a JSON object with drugCode, because the
            // cast and drugCode.ToString() here sit outside the try and throw to the caller
            // instead of returning false.
            bool drugCodeIsGot = false;
            debugLog.displayLog("药品首营开始查重", "");
            JObject requstDrugObj = (JObject)requstObj["data"];
            Dictionary<string, Object> param = new Dictionary<string, object>();
            param["drugCode"] = requstDrugObj["drugCode"].ToString();

            try
            {
                // The query gets its values from data through replaceStr. Any non-empty scalar
                // counts as a duplicate and yields false; no row, a SQL NULL or an empty string
                // lets the check pass.
                string checkDrugCodeSql = SysConfigRequest.Instance.SqlStrForDrugInfoCode;
                checkDrugCodeSql = JsonProcess.replaceStr(checkDrugCodeSql, requstDrugObj, null, "药品编码查询");

                debugLog.displayLog("药品首营查重sql语句" + checkDrugCodeSql, "");
                string resultSql = GetResultStrinFormSQL(checkDrugCodeSql);
                if (!string.IsNullOrEmpty(resultSql))
                {
                    drugCodeIsGot = false;
                }
                else
                {
                    debugLog.displayLog("药品首营查重通过,没有该重复编码", "[成功]");
                    drugCodeIsGot = true;
                }
            }
            catch (Exception ex)
            {
                // An error also yields false, so a caller cannot tell a failed query from a
                // duplicate by the return value alone; only the log and the uploaded message
                // differ.
                drugCodeIsGot = false;
                debugLog.displayLog("查询药品编码是否存在发现异常 异常信息是：" + ex.Message, "[异常]");
                SqlProcessor.uploadStoreErrorLog("查询药品编码出现异常：" + ex.Message,  "proCreatDrugInfo");
            }
            return drugCodeIsGot;
        }

        /// <summary>
        /// 首营审核的第三步 创建首营
        /// </summary>
        /// <param name="msgId"></param>
        /// <param name="requstObj"></param>
        /// <param name="debugLog"></param>
        /// <returns></returns>
        public virtual bool proCreatDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
                    // Opens its own connection through SqlProcessor.getSqlConForOrderSync and runs
                    // the single create statement inside a transaction on that command. Returns
                    // true only when ExecuteCommd reports more than zero. A zero result is logged,
                    // still committed, and returns false. Failures are rolled back, uploaded under
                    // proCreatDrugInfo and rethrown as a new Exception carrying only the message.
                    bool isHaveCreated = false;

                    debugLog.displayLog("开始创建药品首营", "");

                    JObject requstDrugObj = (JObject)requstObj["data"];


                   string createDrugInfoSql = SysConfigRequest.Instance.SqlStrForCreateDrugInfo;

                   IDbConnection wDBConnection = null;

                   IDbCommand wDBCommand = null;
                   SqlProcessor.getSqlConForOrderSync(ref wDBConnection, ref wDBCommand);
                   // The transaction is started before the try block, so a failure to begin it
                   // reaches the caller directly, without the rollback and upload handling below.
                   IDbTransaction wIDBTransaction = wDBConnection.BeginTransaction();
                   wDBCommand.Transaction = wIDBTransaction;



                    try
                    {
                        createDrugInfoSql = JsonProcess.replaceStr(createDrugInfoSql, requstDrugObj, null, "药品首营资料创建");

                        debugLog.displayLog("新建首营执行sql: " + createDrugInfoSql, "");


                            int createIndex = 0;
                            try
                            {
                                createIndex = SqlProcessor.ExecuteCommd(createDrugInfoSql, wDBCommand);

                            }
                            catch (Exception ex)
                            {
                                debugLog.displayLog("创建药品首营资料异常 异常信息是：" + requstDrugObj.ToString(), "[异常]");
                                // Passed on to the outer catch, which logs the stack and exception
                                // type and then rolls back.
                                throw ex;

                            }

                            if (createIndex <= 0)
                            {
                                debugLog.displayLog("创建药品首营资料未创建成功 药品信息是：" + requstDrugObj.ToString(), "[异常]");
                            }
                            else
                            {
                                debugLog.displayLog("新建首营创建成功", "[成功]");
                                isHaveCreated = true;
                            }
                      


                                
                           // Commit is reached both when rows were created and when none were;
                           // only an exception leads to rollback.
                           wIDBTransaction.Commit();


                        
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("创建药品首营资料出现异常：" + ex.Message, "[异常]");
                        debugLog.displayLog("创建药品首营资料出现异常, 栈堆为：" + ex.StackTrace, "[异常]");
                        if (ex.GetType() != null)
                        {
                            debugLog.displayLog("创建药品首营资料出现异常, Commit Exception Type为：" + ex.GetType()?.ToString(), "[异常]");
                        }

                        SqlProcessor.uploadStoreErrorLog("创建药品首营资料出现异常 开始回滚："+ ex.Message , "proCreatDrugInfo");

                        // A rollback that itself fails is logged and uploaded, and the original
                        // failure is still rethrown afterwards.
                        try
                        {
                            wIDBTransaction.Rollback();

                        }
                        catch (Exception rollEx)
                        {
                            debugLog.displayLog("创建药品首营资料回滚出现异常：" + rollEx.Message, "[异常]");
                            debugLog.displayLog("创建药品首营资料回滚出现异常, 栈堆为：" + rollEx.StackTrace, "[异常]");
                            if (rollEx.GetType() != null)
                            {
                                debugLog.displayLog("创建药品首营资料回滚出现异常, Commit Exception Type为：" + rollEx.GetType()?.ToString(), "[异常]");
                            }
                            SqlProcessor.uploadStoreErrorLog("创建药品首营资料回滚出现异常："+ ex.Message , "proCreatDrugInfo");

                        }


                        isHaveCreated = false;
                        throw new Exception(ex.Message);
                    }
                    finally
                    {
                        if (wDBConnection != null)
                        {
                            wDBConnection.Close();
                        }
                    }

                    if (wDBConnection != null)
                    {
                        wDBConnection.Close();
                    }

                    return isHaveCreated;
        }


        /// <summary>
        /// 修改价格
        /// </summary>
        /// <param name="msgId"></param>
        /// <param name="requstObj"></param>
        /// <param name="debugLog"></param>
        /// <returns></returns>
        public virtual bool ChangePrice(string msgId, ref JObject requstObj, Log debugLog)
        {
            // Same transaction pattern as proCreatDrugInfo: its own connection, one statement,
            // commit on success, and rollback plus rethrow on any exception. Returns true only
            // when the update reports more than zero rows. A zero result is committed and returns
            // false.
            bool priceChanged = false;

            debugLog.displayLog("开始修改药品价格", "");

            JObject requstDrugObj = (JObject)requstObj["data"];

            string changeDrugPriceSql = SysConfigRequest.Instance.SqlforUpdateDrugPrice;

            IDbConnection wDBConnection = null;
            IDbCommand wDBCommand = null;
            SqlProcessor.getSqlConForOrderSync(ref wDBConnection, ref wDBCommand);
            IDbTransaction wIDBTransaction = wDBConnection.BeginTransaction();
            wDBCommand.Transaction = wIDBTransaction;

            try
            {
                // Only the presence of the drugCode key is checked; an empty value passes and goes
                // into the SQL as is.
                if (requstDrugObj["drugCode"] == null)
                {
                    debugLog.displayLog("药品价格修改异常 异常信息是：无药品编号[异常]", "");
                    throw new Exception("药品价格修改异常 异常信息是：无药品编号[异常]");
                }


                // priceList is optional. When it is absent or not an array, no price keys are
                // added and the update still runs with whatever data already holds.
                if (requstDrugObj["priceList"] != null && (requstDrugObj["priceList"] is JArray))
                {
                    JArray array = requstDrugObj["priceList"] as JArray;
                    for (int priceIndex = 0, priceCount = array.Count; priceIndex < priceCount; priceIndex++)
                    {
                        if (array[priceIndex] == null)
                        {
                            throw new Exception(String.Format("sorts[{0}]为空", priceIndex));

                        }
                        if (array[priceIndex]["priceId"] == null)
                        {
                            throw new Exception(String.Format("sorts[{0}][priceId]为空", priceIndex));

                        }
                        if (array[priceIndex]["priceValue"] == null)
                        {
                            throw new Exception(String.Format("sorts[{0}][priceValue]为空", priceIndex));

                        }
                        if (array[priceIndex]["priceName"] == null)
                        {
                            throw new Exception(String.Format("sorts[{0}][priceName]为空", priceIndex));

                        }

                        // Example: an element {priceId: 3, priceValue: 12.5, priceName: "Retail"}
                        // adds data["priceValue_3"] = "12.5" and data["priceName_3"] = "Retail".
                        requstDrugObj["priceValue_" + requstDrugObj["priceList"][priceIndex]["priceId"]?.ToString()] = requstDrugObj["priceList"][priceIndex]["priceValue"].ToString();
                        requstDrugObj["priceName_" + requstDrugObj["priceList"][priceIndex]["priceId"]?.ToString()] = requstDrugObj["priceList"][priceIndex]["priceName"].ToString();
                    }
                }



                    // The template runs once for the whole drug, after every price key has been
                    // added, so it can refer to any of them.
                    changeDrugPriceSql = JsonProcess.replaceStr(changeDrugPriceSql, requstDrugObj, null, "药品价格修改");

                    debugLog.displayLog("药品价格修改执行sql: " + changeDrugPriceSql, "");

                    int changeIndex = 0;
                    try
                    {
                        changeIndex = SqlProcessor.ExecuteCommd(changeDrugPriceSql, wDBCommand);

                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("药品价格修改异常 异常信息是：" + requstDrugObj.ToString(), "[异常]");
                        throw ex;

                    }

                    // Zero affected rows is logged as a failure but does not throw, so the commit
                    // below still runs and false is returned.
                    if (changeIndex <= 0)
                    {
                        debugLog.displayLog("药品价格修改未成功 药品信息是：" + requstDrugObj.ToString(), "[异常]");
                    }
                    else
                    {
                        debugLog.displayLog("药品价格修改成功", "[成功]");
                        priceChanged = true;
                    }


                wIDBTransaction.Commit();




            }
            catch (Exception ex)
            {
                // Logs the request, attempts a rollback and rethrows the caught exception. A
                // failed rollback is only logged.
                debugLog.displayLog("药品价格修改异常 异常信息是：" + requstDrugObj.ToString(), "[异常]");
                try
                {
                    wIDBTransaction.Rollback();
                }
                catch (Exception rollEx)
                {
                    debugLog.displayLog("药品价格修改回滚出现异常：" + rollEx.Message, "[异常]");
                }
                throw ex;
            }
            finally
            {
                if (wDBConnection != null)
                {
                    wDBConnection.Close();
                }
            }

            return priceChanged;
        }
        /// <summary>
        /// 修改药品资料
        /// </summary>
        public virtual bool proModifyDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            // The base accepts every modification request without running any SQL.
            return true;
        }

        /// <summary>
        /// 新建自编码的工具函数 专用于业务处理期间 
        /// 请不要再其他地方调用
        /// </summary>
        /// <returns></returns>
        public virtual string GetNewDrugCode(Log debugLog)
        {
            // Runs the raw new-code template on a command from a fresh connection. Unlike
            // InitDrugInfo, it does not pass the template through JsonProcess.replaceStr, so the
            // template cannot rely on request values. Errors are logged, uploaded and rethrown.
            try
            {
                IDbConnection wDBConnection = null;
                IDbCommand wDBCommand = null;
                SqlProcessor.getSqlConForOrderSync(ref wDBConnection, ref wDBCommand);

                string drugCode = GetResultStrinFormSQL(GetSqlforNewDrugCode(), wDBCommand);
                return drugCode;

            }
            catch (Exception ex)
            {
                debugLog.displayLog("请求获取自编码 发生异常 " + ex.Message, "[异常]");
                SqlProcessor.uploadStoreErrorLog("请求获取自编码 发生异常："+ ex.Message , "proRemoteOrder");
                throw ex;
                
            }

        }


        /// <summary>
        /// 执行sql语句 并获取返回值的字符串形式 返回值为空时返回空字符串
        /// 如果执行错误 抛出异常 
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        protected virtual string GetResultStrinFormSQL(string sql , IDbCommand sqlCmd)
        {

            // Uses the caller's command as it is, changing only CommandText, so the query runs
            // inside whatever connection and transaction the caller attached. The caller's command
            // keeps this SQL text afterwards. ExecuteScalar returns the first column of the first
            // row. No row gives null and leaves "". A SQL NULL comes back as DBNull, whose
            // ToString() is also "".
            string ret = "";
            try
            {

                sqlCmd.CommandText = sql;

                Object obj = sqlCmd.ExecuteScalar();


                if (obj != null)
                {
                    ret = obj.ToString();
                }


            }
            catch (Exception ex)
            {
                // The wrapped message includes the SQL text that ran, and the original exception
                // is not kept.
                throw new Exception("运行sql获取值出错,错误为:" + ex.Message + ",运行的sql为: " + sql);

            }
            return ret;
        }


        /// <summary>
        /// 执行sql语句 并获取返回值的字符串形式 返回值为空时返回空字符串
        /// 如果执行错误 抛出异常 
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        protected virtual string GetResultStrinFormSQL(string sql)
        {

            // Opens its own connection through SqlProcessor.getSqlConForOrderSync, so the query is
            // independent of any caller transaction. Empty results follow the same rules as the
            // overload above. The connection is closed once the value has been read.
            string ret = "";

            IDbConnection wDBConnection = null;

            IDbCommand sqlCmd = null;
            try
            {

                SqlProcessor.getSqlConForOrderSync(ref wDBConnection, ref sqlCmd);


                sqlCmd.CommandText = sql;

                Object obj = sqlCmd.ExecuteScalar();


                if (obj != null)
                {
                    ret = obj.ToString();
                }


            }
            catch (Exception ex)
            {
                // Any error, including one from opening the connection, is rethrown with the SQL
                // text added to the message.
                throw new Exception("运行sql获取值出错,错误为:" + ex.Message + ",运行的sql为: " + sql);

            }

            if (wDBConnection != null)
            {
                wDBConnection.Close();
            }
            return ret;
        }

        //---------------------------下面是首营相关的处理------------------------

    }
}
