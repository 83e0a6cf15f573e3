/*
 * Moves a purchase order, held as a JObject with an orderId and a details array, into three stages
 * of the store database: purchase plan, purchase record and receiving. For each stage a Before
 * method fetches new sheet numbers by query and writes them into the order, then the matching
 * proOrderInsert method fills SQL templates from SysConfigRequest with the order and each detail
 * line and runs them through SqlProcessor on the caller's command. In each proOrderInsert method
 * the header insert runs first, then the per-detail inserts and updates, then the header update.
 * Any failure is logged and rethrown with the SQL text. A separate routine scans the local SQL
 * Server instance to choose the database that holds the output table.
 */
using System;
using System.Collections;
using System.Threading;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;
using System.Data;
using System.Data.SqlClient;
using System.Data.OracleClient;
using MySql.Data.MySqlClient;


namespace StoreManager.PurchaseOrderProcess
{
    /// <summary>
    /// Supplies the stage hooks of PurchaseOrderProcessBase; the inherited sheet id fields and str
    /// below hold state between calls on one instance, so a Before method and its matching insert
    /// method must run on the same object, Before first.
    /// </summary>
    class PurchaseOrderProcessforcygsp :PurchaseOrderProcessBase
    {
        /// <summary>
        /// Running log of every sheet id fetched by the Before methods on this instance. It is only
        /// appended to, never cleared, so the message thrown on an empty id lists all ids fetched
        /// so far on this object, not just this order's.
        /// </summary>
        private string str = "";

        /// <summary>
        /// Gives the base class the configured SqlStrForUpdatePchShtDetail template as its SQL for
        /// new drug codes; whatever the config holds, including an empty string, is returned
        /// unchanged.
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            return SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
        }

        #region 处理 采购计划
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            //缺货单号
            try
            {
                // QH and JH ids are built from the server clock to the second, so two requests in
                // the same second get the same text; this one-second pause means a QH id fetched
                // by a call made just before this one cannot come back again here.
                Thread.Sleep(1000);
                // Any exception from the fetch is logged and rethrown below with a prefixed
                // message, so the plan stage stops before jOrder gains a QH id.
                pchPlanSheetId = getNewSheetIdByProcedureForCY("QH", sqlCmd, jOrder, debugLog);
                debugLog.displayLog("取到的缺货单单号：" + pchPlanSheetId, "");
                str += "  取到的缺货单单号：" + pchPlanSheetId;
            }
            catch (Exception e)
            {
                debugLog.displayLog("取采购缺货单号出现异常：" + e.Message, "");
                throw new Exception("取采购缺货单号出现异常:" + e.Message);
            }
            // A query that succeeds but yields an empty string still stops the stage here, and the
            // message carries every id fetched so far from str.
            if (pchPlanSheetId.Equals(""))
            {
                throw new Exception("取缺货单号出现异常,缺货单单号为空," + str);
            }
            // The QH id is kept in jOrder under SheetQHId because pchPlanSheetId is overwritten by
            // the JH fetch just below.
            jOrder["SheetQHId"] = pchPlanSheetId;


            //计划单号
            try
            {
                // Reuses pchPlanSheetId, so after this method returns the field holds the JH plan
                // id, not the QH id.
                pchPlanSheetId = getNewSheetIdByProcedureForCY("PLA", sqlCmd, jOrder, debugLog);
                debugLog.displayLog("取到的采购计划单号：" + pchPlanSheetId, "");
                str += "  取到的采购计划单号：" + pchPlanSheetId;
            }
            catch (Exception e)
            {
                debugLog.displayLog("取计划单号出现异常：" + e.Message, "");
                throw new Exception("取计划单号出现异常:" + e.Message);
            }
            if (pchPlanSheetId.Equals(""))
            {
                throw new Exception("取计划单号出现异常,计划单号为空," + str);
            }
            jOrder["SheetJHId"] = pchPlanSheetId;
        }
        /// <summary>
        /// Returns the row count of the header insert, or 1 once any detail insert reports affected
        /// rows. Example: header insert affects 0 rows and one detail inserts 1 row, giving 1;
        /// header insert affects 2 rows and no detail inserts run, giving 2. If every template is
        /// empty, nothing runs and 0 is returned.
        /// </summary>
        public override int proOrderInsertForPchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            string sqlPart1 = SysConfigRequest.Instance.SqlStrForInsertPchPlanOrder;//采购计划汇总 插入
            string sqlPart2 = SysConfigRequest.Instance.SqlStrForInsertPchPlanDetail;//采购计划明细 插入
            string sqlPart3 = SysConfigRequest.Instance.SqlStrForInsertPchPlanTotalItem;//采购计划明细之和 插入
            string sqlPart4 = SysConfigRequest.Instance.SqlStrForUpdatePchPlanOrder;//采购计划汇总 更新
            string sqlPart5 = SysConfigRequest.Instance.SqlStrForUpdatePchPlanDetail;//采购计划明细 更新
            string sqlPart6 = SysConfigRequest.Instance.SqlStrForUpdatePchPlanTotalItem;//采购计划明细之和 更新
            // Each sqlN is a working copy that replaceStr overwrites with filled text; the
            // matching sqlPartN keeps the untouched template so it can be restored after each use.
            string sql = sqlPart1;
            string sql2 = sqlPart2;
            string sql3 = sqlPart3;
            string sql4 = sqlPart4;
            string sql5 = sqlPart5;
            string sql6 = sqlPart6;
            // The explicit cast throws if orderId is missing or not convertible, before any SQL
            // runs; the value is used only in log messages.
            int orderId = (int)jOrder["orderId"];
            int result = 0;

            //插入采购计划汇总
            if (!string.IsNullOrEmpty(sqlPart1))
            {
                // Passing null as the detail fills the header template from the order fields
                // alone.
                sql = JsonProcess.replaceStr(sql, jOrder, null, "采购计划 汇总插入");
                try
                {
                    result = SqlProcessor.ExecuteCommd(sql, sqlCmd);
                }
                catch (Exception e)
                {
                    debugLog.displayLog("插入采购计划汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "[异常]");
                    debugLog.displayLog("异常语句为：" + sql, "[异常]");
                    throw new Exception("插入采购计划汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sql);
                }
                // Restores the template; inside the detail loop the same reset is what lets each
                // line be filled from the raw template rather than from the previous line's
                // already-substituted text.
                sql = sqlPart1;
            }

            //插入每个药品的采购计划
            foreach (JObject eachDetailInOrder in jOrder["details"])
            {
                // Every detail must carry drugCode: it is read here for log messages even when no
                // detail template is configured, and a missing key fails at this point.
                string drugCode = eachDetailInOrder["drugCode"].ToString();

                //插入采购计划明细
                if (!string.IsNullOrEmpty(sqlPart2))
                {
                    sql2 = JsonProcess.replaceStr(sql2, jOrder, eachDetailInOrder, "采购计划 明细插入");
                    try
                    {
                        // The header insert count is replaced by 1 as soon as any detail insert
                        // affects rows; a later detail that affects none does not lower it.
                        if (SqlProcessor.ExecuteCommd(sql2, sqlCmd) > 0)
                        {
                            result = 1;
                        }
                    }
                    catch (Exception e)
                    {
                        debugLog.displayLog("插入采购计划明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                        debugLog.displayLog("异常语句为：" + sql2, "[异常]");
                        throw new Exception("插入采购计划明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sql2);
                    }
                    sql2 = sqlPart2;
                }

                //插入采购计划明细之和                
                if (!string.IsNullOrEmpty(sqlPart3))
                {
                    // For each detail the order is fixed: detail insert, total-item insert, detail
                    // update, total-item update, so the updates see the rows inserted for the same
                    // line.
                    sql3 = JsonProcess.replaceStr(sql3, jOrder, eachDetailInOrder, "采购计划 明细汇总插入");
                    try
                    {
                        SqlProcessor.ExecuteCommd(sql3, sqlCmd);
                    }
                    catch (Exception e)
                    {
                        debugLog.displayLog("插入采购计划明细汇总表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                        debugLog.displayLog("异常语句为：" + sql3, "[异常]");
                        throw new Exception("插入采购计划明细汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sql3);
                    }
                    sql3 = sqlPart3;
                }

                //更新采购计划明细
                if (!string.IsNullOrEmpty(sqlPart5))
                {
                    // The update templates run on every detail even when the insert above affected
                    // no rows.
                    sql5 = JsonProcess.replaceStr(sql5, jOrder, eachDetailInOrder, "采购计划 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(sql5, sqlCmd);
                    }
                    catch (Exception e)
                    {
                        debugLog.displayLog("更新采购计划明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                        debugLog.displayLog("异常语句为：" + sql5, "[异常]");
                        throw new Exception("更新采购计划明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sql5);
                    }
                    sql5 = sqlPart5;
                }

                //更新采购计划明细之和
                if (!string.IsNullOrEmpty(sqlPart6))
                {
                    sql6 = JsonProcess.replaceStr(sql6, jOrder, eachDetailInOrder, "采购计划 明细汇总更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(sql6, sqlCmd);
                    }
                    catch (Exception e)
                    {
                        debugLog.displayLog("更新采购计划明细汇总表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                        debugLog.displayLog("异常语句为：" + sql6, "[异常]");
                        throw new Exception("更新采购计划明细汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sql6);
                    }
                    sql6 = sqlPart6;
                }
            }

            //更新采购计划汇总
            if (!string.IsNullOrEmpty(sqlPart4))
            {
                // Runs only after every detail line has been handled, so the header update sees
                // all rows the loop wrote.
                sql4 = JsonProcess.replaceStr(sql4, jOrder, null, "采购计划 汇总更新");
                try
                {
                    SqlProcessor.ExecuteCommd(sql4, sqlCmd);
                }
                catch (Exception e)
                {
                    debugLog.displayLog("更新采购计划汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "[异常]");
                    debugLog.displayLog("异常语句为：" + sql4, "[异常]");
                    throw new Exception("更新采购计划汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sql4);
                }
                sql4 = sqlPart4;
            }

            // Exceptions never reach this line; any failed statement throws, leaving rows already
            // written on this command for the caller's transaction handling to keep or undo.
            return result;
        }
        #endregion
        #region 处理 采购记录
        /// <summary>
        /// Fetches one DH id for the purchase record stage and stores it under SheetCGDId; an empty
        /// result throws before jOrder is changed.
        /// </summary>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            //采购单号
            try
            {
                pchOrdTmpSheetId = getNewSheetIdByProcedureForCY("DH", sqlCmd, jOrder, debugLog);
                debugLog.displayLog("取到的采购入库单号：" + pchOrdTmpSheetId, "");
                str += "  取到的采购入库单号：" + pchOrdTmpSheetId;
            }
            catch (Exception e)
            {
                debugLog.displayLog("取采购入库单号出现异常：" + e.Message, "");
                throw new Exception("取采购入库单号出现异常:" + e.Message);
            }
            if (pchOrdTmpSheetId.Equals(""))
            {
                throw new Exception("取采购入库单号出现异常,采购入库单号为空," + str);
            }
            jOrder["SheetCGDId"] = pchOrdTmpSheetId;
        }
        /// <summary>
        /// Same pattern as the plan stage, with four templates: header insert, then per-detail
        /// insert and update, then header update; the result rule is the same (header count, or 1
        /// once a detail insert affects rows).
        /// </summary>
        public override int proOrderInsertForPchOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            string sqlPart1 = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpOrder;//采购记录汇总 插入
            string sqlPart2 = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpDetail;//采购记录明细 插入
            string sqlPart3 = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpOrder;//采购记录汇总 更新
            string sqlPart4 = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpDetail;//采购记录明细 更新
            string sql = sqlPart1;
            string sql2 = sqlPart2;
            string sql3 = sqlPart3;
            string sql4 = sqlPart4;
            int orderId = (int)jOrder["orderId"];
            int result = 0;

            //插入采购单
            if (!string.IsNullOrEmpty(sqlPart1))
            {
                sql = JsonProcess.replaceStr(sql, jOrder, null, "采购记录 汇总插入");
                try
                {
                    result = SqlProcessor.ExecuteCommd(sql, sqlCmd);
                }
                catch (Exception e)
                {
                    debugLog.displayLog("插入采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "[异常]");
                    throw new Exception("插入采购记录汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sql);
                }
                sql = sqlPart1;
            }

            //插入每个药品的采购记录
            foreach (JObject eachDetailInOrder in jOrder["details"])
            {
                string drugCode = eachDetailInOrder["drugCode"].ToString();

                //插入采购记录明细
                if (!string.IsNullOrEmpty(sqlPart2))
                {
                    sql2 = JsonProcess.replaceStr(sql2, jOrder, eachDetailInOrder, "采购记录 明细插入");
                    try
                    {
                        // Result is raised to 1 only by detail inserts, never by the detail update
                        // below.
                        if (SqlProcessor.ExecuteCommd(sql2, sqlCmd) > 0)
                        {
                            result = 1;
                        }
                    }
                    catch (Exception e)
                    {
                        debugLog.displayLog("插入采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("插入采购记录明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sql2);
                    }
                    sql2 = sqlPart2;
                }

                //更新采购记录明细
                if (!string.IsNullOrEmpty(sqlPart4))
                {
                    // Filled from the raw template each time, because sql4 is reset after every
                    // detail.
                    sql4 = JsonProcess.replaceStr(sql4, jOrder, eachDetailInOrder, "采购记录 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(sql4, sqlCmd);
                    }
                    catch (Exception e)
                    {
                        debugLog.displayLog("更新采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("更新采购记录明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sql4);
                    }
                    sql4 = sqlPart4;
                }
            }

            //更新采购记录汇总
            if (!string.IsNullOrEmpty(sqlPart3))
            {
                // The header update runs last, after every detail line has been inserted and
                // updated.
                sql3 = JsonProcess.replaceStr(sql3, jOrder, null, "采购记录 汇总更新");
                try
                {
                    SqlProcessor.ExecuteCommd(sql3, sqlCmd);
                }
                catch (Exception e)
                {
                    debugLog.displayLog("更新采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "[异常]");
                    throw new Exception("更新采购记录汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sql3);
                }
                sql3 = sqlPart3;
            }

            return result;
        }
        #endregion
        #region 处理 收货管理
        /// <summary>
        /// Fetches one YS id for receiving and stores it under SheetYSId; the log and exception
        /// texts reuse the purchase record wording.
        /// </summary>
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            //收货单号
            try
            {
                pchTransSheetId = getNewSheetIdByProcedureForCY("YS", sqlCmd, jOrder, debugLog);
                debugLog.displayLog("取到的收货单号：" + pchTransSheetId, "");
                str += "  取到的收货单号：" + pchTransSheetId;
            }
            catch (Exception e)
            {
                debugLog.displayLog("取采购入库单号出现异常：" + e.Message, "");
                throw new Exception("取采购入库单号出现异常:" + e.Message);
            }
            if (pchTransSheetId.Equals(""))
            {
                throw new Exception("取采购入库单号出现异常,采购入库单号为空," + str);
            }
            jOrder["SheetYSId"] = pchTransSheetId;
        }
        /// <summary>
        /// Same four-step order and result rule as the purchase record stage, using the receiving
        /// templates.
        /// </summary>
        public override int proOrderInsertForPchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, bool isRejectedCheck, Log debugLog)
        {

            string sqlPart1 = SysConfigRequest.Instance.SqlStrForInsertPchTransOrder;//收货管理汇总 插入
            string sqlPart2 = SysConfigRequest.Instance.SqlStrForInsertPchTransDetail;//收货管理明细 插入
            string sqlPart3 = SysConfigRequest.Instance.SqlStrForUpdatePchTransOrder;//收货管理汇总 更新
            string sqlPart4 = SysConfigRequest.Instance.SqlStrForUpdatePchTransDetail;//收货管理明细 更新
            string sql = sqlPart1;
            string sql2 = sqlPart2;
            string sql3 = sqlPart3;
            string sql4 = sqlPart4;
            int orderId = (int)jOrder["orderId"];
            int result = 0;

            //插入收货单
            if (!string.IsNullOrEmpty(sqlPart1))
            {
                sql = JsonProcess.replaceStr(sql, jOrder, null, "收货管理 汇总插入");
                try
                {
                    result = SqlProcessor.ExecuteCommd(sql, sqlCmd);
                }
                catch (Exception e)
                {
                    debugLog.displayLog("插入收货汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "[异常]");
                    throw new Exception("插入收货汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sql);
                }
                sql = sqlPart1;
            }

            //插入每个药品的收货记录
            foreach (JObject eachDetailInOrder in jOrder["details"])
            {
                string drugCode = eachDetailInOrder["drugCode"].ToString();

                //插入收货明细
                if (!string.IsNullOrEmpty(sqlPart2))
                {
                    sql2 = JsonProcess.replaceStr(sql2, jOrder, eachDetailInOrder, "收货管理 明细插入");
                    try
                    {
                        // A detail insert that affects at least one row sets result to 1, whatever
                        // the header insert returned.
                        if (SqlProcessor.ExecuteCommd(sql2, sqlCmd) > 0)
                        {
                            result = 1;
                        }
                    }
                    catch (Exception e)
                    {
                        debugLog.displayLog("插入收货明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("插入收货明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sql2);
                    }
                    sql2 = sqlPart2;
                }

                //更新收货明细
                if (!string.IsNullOrEmpty(sqlPart4))
                {
                    sql4 = JsonProcess.replaceStr(sql4, jOrder, eachDetailInOrder, "收货管理 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(sql4, sqlCmd);
                    }
                    catch (Exception e)
                    {
                        debugLog.displayLog("更新收货明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("更新收货明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sql4);
                    }
                    sql4 = sqlPart4;
                }
            }

            //更新收货汇总
            if (!string.IsNullOrEmpty(sqlPart3))
            {
                // Runs after the detail loop so the header update follows all detail rows.
                sql3 = JsonProcess.replaceStr(sql3, jOrder, null, "收货管理 汇总更新");
                try
                {
                    SqlProcessor.ExecuteCommd(sql3, sqlCmd);
                }
                catch (Exception e)
                {
                    debugLog.displayLog("更新收货汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "[异常]");
                    throw new Exception("更新收货汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sql3);
                }
                sql3 = sqlPart3;
            }

            return result;
        }
        #endregion

        /// <summary>
        /// 获取一个新的单据号。
        /// </summary>
        /// <returns></returns>
        private String getNewSheetIdByProcedureForCY(String type, IDbCommand dbc, JObject jObj, Log debugLog)
        {
            // Stays empty for any type other than QH, PLA, DH or YS, and the empty text is then
            // passed to GetResultStrinFormSQL unchanged.
            string sql = "";

            try
            {
                if (type == "QH")
                {
                    // CONVERT style 20 yields 'yyyy-mm-dd hh:mi:ss'; stripping the dashes, colons
                    // and space leaves fourteen digits, yyyymmddhhmiss, so the id is QH followed
                    // by that string. The PLA and DH branches build the same digits after JH and
                    // D.
                    sql = "SELECT 'QH'+REPLACE(REPLACE(REPLACE(CONVERT(varchar(100),GETDATE(),20),'-',''),':',''),' ','')";
                }
                else if (type == "PLA")
                {
                    sql = "SELECT 'JH'+REPLACE(REPLACE(REPLACE(CONVERT(varchar(100),GETDATE(),20),'-',''),':',''),' ','')";
                }
                else if (type == "DH")
                {
                    sql = "SELECT 'D'+REPLACE(REPLACE(REPLACE(CONVERT(varchar(100),GETDATE(),20),'-',''),':',''),' ','')";
                }
                else if (type == "YS")
                {
                    // Builds 'R' plus the single clinic_no from dept plus an 8-character counter:
                    // it takes in_bill_code from the sixth character on for every R code, adds 1
                    // to the largest, and left-pads with zeros. Example: a largest suffix of 123
                    // gives 124, and RIGHT('0000000124',8) gives 00000124. If dept returns more
                    // than one distinct clinic_no, SQL Server rejects the subquery.
                    sql = "select 'R'+(SELECT DISTINCT clinic_no FROM dept)+RIGHT('0000000'+CONVERT(VARCHAR,MAX(substring(in_bill_code,6,len(in_bill_code)-1))+1 ),8)from inputrecord WHERE in_bill_code LIKE 'R%'";
                }

                // Logs the raw id before returning it; the Before callers do the empty-string
                // check.
                string Value = GetResultStrinFormSQL(sql, dbc);
                debugLog.displayLog(Value, "");
                return Value;
            }
            catch (Exception eee)
            {
                debugLog.displayLog(eee.Message, "");
                // Rethrows with the original exception kept as the inner exception, after logging
                // its message.
                throw new Exception(eee.Message, eee);
            }

        }
        /// <summary>
        /// Picks the database name to use on the local server. Candidates are non-system databases
        /// with a user table named output. If there are several, a single one with output rows
        /// dated today wins. Otherwise names containing lx are dropped, and if more than one
        /// remains the one with the most output rows is chosen.
        /// </summary>
        public override String getOfficialDbName()
        {

            // Connects to master on the local default instance, where sysdatabases lists every
            // database.
            SqlConnection conn = new SqlConnection(string.Format("server={0};database={1};uid={2};pwd={3};Trusted_Connection=Yes", ".", "master", "sa", ""));
            string result = "";
            if (conn.State == ConnectionState.Closed)
            {
                try
                {
                    conn.Open();
                    ArrayList dbList = new ArrayList();
                    ArrayList dbNeedList = new ArrayList();
                    ArrayList dbFinalNeedList = new ArrayList();
                    DataTable dataTable = new DataTable();
                    // Only names are read; each later query opens a new adapter on the same open
                    // connection.
                    SqlDataAdapter adapter = new SqlDataAdapter("select name from master..sysdatabases where status>=0", conn);
                    lock (adapter)
                    {
                        adapter.Fill(dataTable);
                    }
                    foreach (DataRow row in dataTable.Rows)
                    {
                        dbList.Add(row["name"]);
                    }
                    foreach (String dbName in dbList)
                    {
                        // System and sample databases are skipped so they are never candidates.
                        if (dbName == "master" || dbName == "model" || dbName == "msdb" || dbName == "Northwind" || dbName == "pubs" || dbName == "tempdb")
                            continue;
                        // Closing brackets in the name are doubled so it stays valid inside the
                        // [..] quoting.
                        String sql = string.Format("Select COUNT(*) from [{0}]..sysObjects Where xtype='U'and [name]<>'dtproperties' and name='output'", dbName.Replace("]", "]]"));
                        DataTable dataTable2 = new DataTable();
                        SqlDataAdapter adapter2 = new SqlDataAdapter(sql, conn);
                        lock (adapter)
                        {
                            adapter2.Fill(dataTable2);
                        }
                        foreach (DataRow row in dataTable2.Rows)
                        {
                            // A count of exactly 1 means the database has a user table called
                            // output.
                            if (row[0].ToString().Equals("1"))
                            {
                                dbNeedList.Add(dbName);
                            }
                        }
                    }
                    // With more than one candidate, rows from today in output decide; each count
                    // is compared against 0.
                    if (dbNeedList.Count > 1)
                    {
                        foreach (String dbName in dbNeedList)
                        {
                            // datediff(day, OPER_DTIME, getdate()) = 0 counts only rows whose
                            // OPER_DTIME falls on the server's current date.
                            String sql = string.Format("select COUNT(*) from [{0}]..output  where datediff(day,OPER_DTIME,getdate())=0", dbName.Replace("]", "]]"));
                            DataTable dataTable3 = new DataTable();
                            SqlDataAdapter adapter3 = new SqlDataAdapter(sql, conn);
                            lock (adapter)
                            {
                                adapter3.Fill(dataTable3);
                            }
                            foreach (DataRow row in dataTable3.Rows)
                            {
                                if (int.Parse(row[0] == null ? "0" : row[0].ToString()) > 0)
                                {
                                    dbFinalNeedList.Add(dbName);
                                }
                            }
                        }
                        // Exactly one database with rows from today wins outright; zero or several
                        // fall through to the name and size checks.
                        if (dbFinalNeedList.Count == 1)
                        {
                            result = dbFinalNeedList[0].ToString();
                        }
                        else
                        {

                            // Walking backwards keeps the indexes not yet visited valid while
                            // RemoveAt shifts later items; Contains is case-sensitive, so names
                            // with LX in capitals stay.
                            for (int i = dbNeedList.Count - 1; i >= 0; i--)
                            {
                                if (dbNeedList[i].ToString().Contains("lx"))
                                {
                                    dbNeedList.RemoveAt(i);
                                }
                            }
                            if (dbNeedList.Count == 1)
                            {
                                result = dbNeedList[0].ToString();
                            }
                            else
                            {
                                // Chooses the candidate with the largest total output row count.
                                // The comparison is strict, so on a tie the earlier name wins, and
                                // if every count is 0, index stays 0. Example: candidates A and C
                                // with 10 and 40 rows give C.
                                int count = 0;
                                int index = 0;
                                for (int i = 0; i < dbNeedList.Count; i++)
                                {
                                    String dbName = dbNeedList[i].ToString();
                                    String sql = string.Format("select COUNT(*) from [{0}]..output", dbName.Replace("]", "]]"));
                                    DataTable dataTable4 = new DataTable();
                                    SqlDataAdapter adapter4 = new SqlDataAdapter(sql, conn);
                                    lock (adapter)
                                    {
                                        adapter4.Fill(dataTable4);
                                    }
                                    // Reads the single COUNT(*) value; a row of results always
                                    // comes back from COUNT, so Rows[0] is present.
                                    int i_sum = int.Parse(dataTable4.Rows[0][0] == null ? "0" : dataTable4.Rows[0][0].ToString());
                                    if (i_sum > count)
                                    {
                                        count = i_sum;
                                        index = i;
                                    }
                                }
                                result = dbNeedList[index].ToString();
                            }
                        }
                    }
                    else
                    {
                        // Covers one or zero candidates. With none, reading element 0 throws, and
                        // the catch below logs it and returns an empty string.
                        result = dbNeedList[0].ToString();
                    }
                    return result;
                }
                catch (Exception ee)
                {
                    // Every failure, including an unreachable server, ends as an empty name after
                    // being reported through uploadStoreErrorLog.
                    SqlProcessor.uploadStoreErrorLog(ee.Message.ToString(), "getOfficialDbName");
                    return "";
                }
                finally
                {
                    // Runs on both the return and the catch path, so the connection is closed
                    // however the method leaves.
                    conn.Close();
                }

            }
            return "";
        }
    }
}
