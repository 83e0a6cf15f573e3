/*
 * Stamps the order JSON with new PO and GRN sheet numbers in BeforePchPlan, then writes the
 * purchase plan and the purchase record by running SQL templates taken from SysConfigRequest.
 * Sheet numbers come from a scalar query over po.dbf or grn.dbf, run on a connection of their own
 * rather than on the caller's command. Both write methods follow one pattern. Each non-empty
 * template is filled from the order and, for line-level steps, from the current detail. It is then
 * executed on the caller's sqlCmd and reset to its raw form. The first failure is logged and
 * rethrown with the failing SQL text.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;


namespace StoreManager.PurchaseOrderProcess
{
    /// <summary>
    /// Overrides the plan hook and both write steps; other behaviour is inherited from
    /// PurchaseOrderProcessBase.
    /// </summary>
    class PurchaseOrderProcessforls3000:PurchaseOrderProcessBase
    {

        /// <summary>
        /// Sets PoShtId and GrnShtId on the shared order object, so SQL templates filled from
        /// jOrder afterwards can use both numbers. sqlConn and sqlCmd are not used here; the
        /// numbers are read over a separate connection.
        /// </summary>
        public override void BeforePchPlan(System.Data.IDbConnection sqlConn, System.Data.IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            // PO is queried before GRN, and each reads its own table, so the two sequences advance
            // independently.
            jOrder["PoShtId"] = GetOrderId("PO");
            jOrder["GrnShtId"] = GetOrderId("GRN");
        }
        
        /// <summary>
        /// Builds a sheet number as prefix + yyMMdd + zero-padded sequence. type "PO" reads po.dbf
        /// with prefix YSBPO; any other value, including null, falls through to grn.dbf with prefix
        /// YSBGRN. The sequence is one more than the highest last-four-character suffix among
        /// today's numbers, or 1 when today has none.
        /// </summary>
        public string GetOrderId(string type)
        {
            //yyMMdd
            string sqlCommad = "";
            // The date comes from the local clock and also goes into the LIKE filter, so each
            // day's numbers start again from 1.
            string dateTimeStr = DateTime.Now.ToString("yyMMdd");
            string valueresult;
            string str4len;

            int getValue;
            int i;
             
            if (type == "PO")
            {
                // The query returns 1 when no po_no starts with today's prefix, otherwise the
                // largest numeric value of the last four characters plus 1; e.g. if today's
                // highest ends in 0041, it returns 42.
                sqlCommad = "SELECT iif(count(*)=0,1,INT(max(VAL(right(trim(po_no),4))+1)))from po.dbf where po_no like 'YSBPO" + dateTimeStr + "%'";
                valueresult = GetResultStrinFormSQL(sqlCommad);
                str4len = "";
                // An empty result leaves the suffix empty, so the number returned is only prefix
                // and date.
                if (!string.IsNullOrEmpty(valueresult))
                {
                    // Pads on the left to four characters: "42" gives "0042". A result of four or
                    // more characters makes this negative, the loop does not run, and the value is
                    // used whole.
                    getValue = 4 - valueresult.Length;
                    for (i = 0; i < getValue; i++)
                    {
                        str4len += "0";
                    }
                    str4len += valueresult;
                }
                return string.Concat("YSBPO", dateTimeStr, str4len);
            }

            // Same rule for grn_no: with no GRN today the query yields 1, which becomes YSBGRN +
            // yyMMdd + "0001".
            sqlCommad = "SELECT iif(count(*)=0,1,INT(max(VAL(right(trim(grn_no),4))+1)))from grn.dbf where grn_no like 'YSBGRN" + dateTimeStr + "%'";
            string valueresult2 = GetResultStrinFormSQL(sqlCommad);
            str4len = "";
            if (!string.IsNullOrEmpty(valueresult2))
            {
                getValue = 4 - valueresult2.Length;
                for (i = 0; i < getValue; i++)
                {
                    str4len += "0";
                }
                str4len += valueresult2;
            }
            // The GRN number is assembled exactly like the PO number, only with its own prefix.
            return string.Concat("YSBGRN", dateTimeStr, str4len);
        }

        /// <summary>
        /// Runs one scalar query and returns the value as text, or an empty string when there is no
        /// value. It opens its own connection through SqlProcessor.getSqlConForOrderSync and does
        /// not share the caller's connection.
        /// </summary>
        protected virtual string GetResultStrinFormSQL(string sql)
        {
            string backStr = "";
            System.Data.IDbConnection conn_thridPartySql = null;
            System.Data.IDbCommand cmd_thridPartySql = null;
            try
            {
                SqlProcessor.getSqlConForOrderSync(ref conn_thridPartySql, ref cmd_thridPartySql);
                cmd_thridPartySql.CommandText = sql;
                object result = cmd_thridPartySql.ExecuteScalar();
                // ExecuteScalar gives null when there are no rows and DBNull for a database NULL;
                // DBNull's ToString is empty, so both cases end as "".
                if (result != null)
                {
                    backStr = result.ToString();
                }
            }
            catch (Exception ex)
            {
                // The new exception carries the original message and the SQL text but not the
                // original exception as its inner exception.
                throw new Exception("运行sql获取值出错,错误为:" + ex.Message + ",运行的sql为: " + sql);
            }
            // Reached only after a successful read; the connection is then closed before the value
            // is returned.
            if (conn_thridPartySql != null)
            {
                conn_thridPartySql.Close();
            }
            return backStr;
        }


        /// <summary>
        /// Writes a purchase plan in a fixed order. The summary insert runs first. Each detail line
        /// then gets a detail insert, a total-item insert, a detail update and a total-item update.
        /// The summary update runs last. Each step runs only if its configured template is
        /// non-empty, and an order with no details runs only the summary steps. All statements go
        /// through the caller's sqlCmd.
        /// </summary>
        public override int proOrderInsertForPchPlan(System.Data.IDbConnection sqlConn, System.Data.IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            string sqlStrForInsertPchPlanOrder = SysConfigRequest.Instance.SqlStrForInsertPchPlanOrder;//采购计划汇总表插入sql
            string sqlStrForInsertPchPlanDetail = SysConfigRequest.Instance.SqlStrForInsertPchPlanDetail;//采购计划明细表插入sql
            string sqlStrForInsertPchPlanTotalItem = SysConfigRequest.Instance.SqlStrForInsertPchPlanTotalItem;//采购计划明细汇总表插入sql
            string sqlStrForUpdatePchPlanOrder = SysConfigRequest.Instance.SqlStrForUpdatePchPlanOrder;//采购计划汇总表修改sql
            string sqlStrForUpdatePchPlanDetail = SysConfigRequest.Instance.SqlStrForUpdatePchPlanDetail;//采购计划明细表修改sql
            string sqlStrForUpdatePchPlanTotalItem = SysConfigRequest.Instance.SqlStrForUpdatePchPlanTotalItem;//采购计划明细汇总表修改sql

            // The ...log copies hold the filled SQL while a step runs, so log lines and exception
            // messages show the exact statement executed; the originals keep the raw templates.
            string sqlStrForInsertPchPlanOrderlog = sqlStrForInsertPchPlanOrder;//采购计划汇总表插入sql
            string sqlStrForInsertPchPlanDetaillog = sqlStrForInsertPchPlanDetail;//采购计划明细表插入sql
            string sqlStrForInsertPchPlanTotalItemlog = sqlStrForInsertPchPlanTotalItem;//采购计划明细汇总表插入sql
            string sqlStrForUpdatePchPlanOrderlog = sqlStrForUpdatePchPlanOrder;//采购计划汇总表修改sql
            string sqlStrForUpdatePchPlanDetaillog = sqlStrForUpdatePchPlanDetail;//采购计划明细表修改sql
            string sqlStrForUpdatePchPlanTotalItemlog = sqlStrForUpdatePchPlanTotalItem;//采购计划明细汇总表修改sql
            // orderId must be present and convertible to int; here it is only used in log and
            // error text.
            int orderID = (int)jOrder["orderId"];

            // Only the summary insert writes into this count; row counts of every other step are
            // discarded, so the result is 0 when that template is empty.
            int effectRow = 0;

            if (!string.IsNullOrEmpty(sqlStrForInsertPchPlanOrder))//如果汇总插入
            {
                // Summary-level templates are filled from jOrder alone; the detail argument is
                // null.
                sqlStrForInsertPchPlanOrderlog = JsonProcess.replaceStr(sqlStrForInsertPchPlanOrderlog, jOrder, null, "采购计划 汇总插入");
                try
                {
                    effectRow = SqlProcessor.ExecuteCommd(sqlStrForInsertPchPlanOrderlog, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入采购计划汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderID.ToString(), "[异常]");
                    debugLog.displayLog("异常语句为：" + sqlStrForInsertPchPlanOrderlog, "[异常]");
                    // After logging three lines, a new exception stops the method, so no later
                    // step runs for this order.
                    throw new Exception("插入采购计划汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlStrForInsertPchPlanOrderlog);
                }
                sqlStrForInsertPchPlanOrderlog = sqlStrForInsertPchPlanOrder;//赋值为带关键字的表达式
            }

            // details must be an array of objects; a missing key gives null and the foreach
            // throws. Each element needs drugCode, which is read only for log text.
            JArray details = (JArray)jOrder["details"];
            foreach (JObject detailObj in details)
            {
                string drugCode = detailObj["drugCode"].ToString();//药品编码
                if (!string.IsNullOrEmpty(sqlStrForInsertPchPlanDetail))//如果明细插入
                {
                    // Line-level templates receive both jOrder and the current detail, so
                    // placeholders can draw on order and line fields.
                    sqlStrForInsertPchPlanDetaillog = JsonProcess.replaceStr(sqlStrForInsertPchPlanDetaillog, jOrder, detailObj, "采购计划 明细插入");
                    try
                    {
                        SqlProcessor.ExecuteCommd(sqlStrForInsertPchPlanDetaillog, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入采购计划明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderID.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                        debugLog.displayLog("异常语句为：" + sqlStrForInsertPchPlanDetaillog, "[异常]");
                        throw new Exception("插入采购计划明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlStrForInsertPchPlanDetaillog);
                    }
                    // Resetting to the raw template is what lets the next line be filled afresh.
                    // Without it, the next line would be passed SQL already filled with this
                    // line's values.
                    sqlStrForInsertPchPlanDetaillog = sqlStrForInsertPchPlanDetail;//赋值为带关键字的表达式
                }

                // The total-item insert runs after the detail insert for the same line, and before
                // either update.
                if (!string.IsNullOrEmpty(sqlStrForInsertPchPlanTotalItem))//如果明细汇总插入
                {
                    sqlStrForInsertPchPlanTotalItemlog = JsonProcess.replaceStr(sqlStrForInsertPchPlanTotalItemlog, jOrder, detailObj, "采购计划 明细汇总插入");
                    try
                    {
                        SqlProcessor.ExecuteCommd(sqlStrForInsertPchPlanTotalItemlog, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入采购计划明细汇总表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderID.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                        debugLog.displayLog("异常语句为：" + sqlStrForInsertPchPlanTotalItemlog, "[异常]");
                        throw new Exception("插入采购计划明细汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlStrForInsertPchPlanTotalItemlog);
                    }
                    sqlStrForInsertPchPlanTotalItemlog = sqlStrForInsertPchPlanTotalItem;//赋值为带关键字的表达式
                }


                // Updates for a line run after both of its inserts, so an update template can act
                // on rows those inserts just wrote.
                if (!string.IsNullOrEmpty(sqlStrForUpdatePchPlanDetail))//如果明细更新
                {
                    sqlStrForUpdatePchPlanDetaillog = JsonProcess.replaceStr(sqlStrForUpdatePchPlanDetaillog, jOrder, detailObj, "采购计划 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(sqlStrForUpdatePchPlanDetaillog, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新采购计划明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderID.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                        debugLog.displayLog("异常语句为：" + sqlStrForUpdatePchPlanDetaillog, "[异常]");
                        throw new Exception("更新采购计划明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlStrForUpdatePchPlanDetaillog);
                    }
                    sqlStrForUpdatePchPlanDetaillog = sqlStrForUpdatePchPlanDetail;//赋值为带关键字的表达式
                }

                if (!string.IsNullOrEmpty(sqlStrForUpdatePchPlanTotalItem))//如果明细汇总更新
                {
                    sqlStrForUpdatePchPlanTotalItemlog = JsonProcess.replaceStr(sqlStrForUpdatePchPlanTotalItemlog, jOrder, detailObj, "采购计划 明细汇总更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(sqlStrForUpdatePchPlanTotalItemlog, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新采购计划明细汇总表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderID.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                        debugLog.displayLog("异常语句为：" + sqlStrForUpdatePchPlanTotalItemlog, "[异常]");
                        throw new Exception("更新采购计划明细汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlStrForUpdatePchPlanTotalItemlog);
                    }
                    sqlStrForUpdatePchPlanTotalItemlog = sqlStrForUpdatePchPlanTotalItem;//赋值为带关键字的表达式
                }
            }

            // The summary update runs once after all lines, so it sees every detail row written
            // above.
            if (!string.IsNullOrEmpty(sqlStrForUpdatePchPlanOrder))//如果汇总更新
            {
                sqlStrForUpdatePchPlanOrderlog = JsonProcess.replaceStr(sqlStrForUpdatePchPlanOrderlog, jOrder, null, "采购计划 汇总更新");
                try
                {
                    SqlProcessor.ExecuteCommd(sqlStrForUpdatePchPlanOrderlog, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新采购计划汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderID.ToString(), "[异常]");
                    debugLog.displayLog("异常语句为：" + sqlStrForUpdatePchPlanOrderlog, "[异常]");
                    throw new Exception("更新采购计划汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlStrForUpdatePchPlanOrderlog);
                }
                sqlStrForUpdatePchPlanOrderlog = sqlStrForUpdatePchPlanOrder;//赋值为带关键字的表达式
            }

            return effectRow;
        }


        /// <summary>
        /// Writes a purchase record in the same way as proOrderInsertForPchPlan, but with four
        /// templates. The summary insert runs first, then each detail line gets a detail insert and
        /// a detail update, and the summary update runs last. Empty templates are skipped, and
        /// statements share the caller's sqlCmd. The return value is the summary insert's row
        /// count, or 0 if that template is empty.
        /// </summary>
        public override int proOrderInsertForPchOrdTmp(System.Data.IDbConnection sqlConn, System.Data.IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {

            string sqlStrForInsertPchOrdTmpOrder = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpOrder;//采购进货汇总表插入sql
            string sqlStrForInsertPchOrdTmpDetail = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpDetail;//采购进货明细表插入sql
            string sqlStrForUpdatePchOrdTmpOrder = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpOrder;//采购进货汇总表更新sql
            string sqlStrForUpdatePchOrdTmpDetail = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpDetail;//采购进货明细表更新sql

            string sqlStrForInsertPchOrdTmpOrderlog = sqlStrForInsertPchOrdTmpOrder;//采购进货汇总表插入sql
            string sqlStrForInsertPchOrdTmpDetaillog = sqlStrForInsertPchOrdTmpDetail;//采购进货明细表插入sql
            string sqlStrForUpdatePchOrdTmpOrderlog = sqlStrForUpdatePchOrdTmpOrder;//采购进货汇总表更新sql
            string sqlStrForUpdatePchOrdTmpDetaillog = sqlStrForUpdatePchOrdTmpDetail;//采购进货明细表更新sql


            int orderID = (int)jOrder["orderId"];
            int effectRow = 0;
            if (!string.IsNullOrEmpty(sqlStrForInsertPchOrdTmpOrder))//如果汇总插入
            {
                sqlStrForInsertPchOrdTmpOrderlog = JsonProcess.replaceStr(sqlStrForInsertPchOrdTmpOrderlog, jOrder, null, "采购记录 汇总插入");
                try
                {
                    effectRow = SqlProcessor.ExecuteCommd(sqlStrForInsertPchOrdTmpOrderlog, sqlCmd);
                }
                catch (Exception ex)
                {
                    // Unlike the plan method, failures here log two lines without the SQL; the SQL
                    // appears only in the thrown message.
                    debugLog.displayLog("插入采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderID.ToString(), "[异常]");
                    throw new Exception("插入采购记录汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlStrForInsertPchOrdTmpOrderlog);
                }
                sqlStrForInsertPchOrdTmpOrderlog = sqlStrForInsertPchOrdTmpOrder;//赋值为带关键字的表达式
            }

            // Same precondition as the plan method: an array of objects, each with a drugCode.
            JArray details = (JArray)jOrder["details"];
            foreach (JObject detailObj in details)
            {
                string drugCode = detailObj["drugCode"].ToString();//药品编码
                if (!string.IsNullOrEmpty(sqlStrForInsertPchOrdTmpDetail))//如果明细插入
                {
                    sqlStrForInsertPchOrdTmpDetaillog = JsonProcess.replaceStr(sqlStrForInsertPchOrdTmpDetaillog, jOrder, detailObj, "采购记录 明细插入");
                    try
                    {
                        SqlProcessor.ExecuteCommd(sqlStrForInsertPchOrdTmpDetaillog, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderID.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("插入采购记录明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlStrForInsertPchOrdTmpDetaillog);
                    }
                    // Reset so the next detail line is filled from the raw template, not from this
                    // line's filled SQL.
                    sqlStrForInsertPchOrdTmpDetaillog = sqlStrForInsertPchOrdTmpDetail;//赋值为带关键字的表达式
                }


                if (!string.IsNullOrEmpty(sqlStrForUpdatePchOrdTmpDetail))//如果明细更新
                {
                    sqlStrForUpdatePchOrdTmpDetaillog = JsonProcess.replaceStr(sqlStrForUpdatePchOrdTmpDetaillog, jOrder, detailObj, "采购记录 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(sqlStrForUpdatePchOrdTmpDetaillog, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderID.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("更新采购记录明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlStrForUpdatePchOrdTmpDetaillog);
                    }
                    sqlStrForUpdatePchOrdTmpDetaillog = sqlStrForUpdatePchOrdTmpDetail;//赋值为带关键字的表达式
                }
            }

            // Runs after all detail lines; a failure here leaves the earlier statements executed
            // on sqlCmd.
            if (!string.IsNullOrEmpty(sqlStrForUpdatePchOrdTmpOrder))//如果汇总更新
            {
                sqlStrForUpdatePchOrdTmpOrderlog = JsonProcess.replaceStr(sqlStrForUpdatePchOrdTmpOrderlog, jOrder, null, "采购记录 汇总更新");
                try
                {
                    SqlProcessor.ExecuteCommd(sqlStrForUpdatePchOrdTmpOrderlog, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderID.ToString(), "[异常]");
                    throw new Exception("更新采购记录汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlStrForUpdatePchOrdTmpOrderlog);
                }
                sqlStrForUpdatePchOrdTmpOrderlog = sqlStrForUpdatePchOrdTmpOrder;//赋值为带关键字的表达式
            }
            
            return effectRow;
        }
    }
}
