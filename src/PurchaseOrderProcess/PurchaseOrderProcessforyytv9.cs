/*
 * Writes incoming purchase orders and new-drug records into a store database by running SQL
 * templates taken from SysConfigRequest.Instance, after generating the sheet numbers and bill ids
 * those templates need. For each of three order kinds, a Before* hook fetches dated sheet numbers
 * and stores them in the order JSON. The matching proOrderInsertFor* method then fills each
 * template from the order and its detail lines through JsonProcess.replaceStr and executes it on
 * the caller's command. proOrderInsertForPchOrdTmp reads billnumber3, which only BeforeOrdTmp
 * writes, so the hook must run first, and any template left empty in configuration skips its step.
 * The drug path flattens category data and sets drugCode in InitDrugInfo, checks for an existing
 * code in CheckDrugInfo, and looks up ids and inserts the product inside its own transaction in
 * proCreatDrugInfo.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;

namespace StoreManager.PurchaseOrderProcess
{
    /// <summary>
    /// Overrides the purchase-order and drug hooks of PurchaseOrderProcessBase. The sheet-number
    /// fields pchShtSheetId, pchPlanSheetId and pchOrdTmpSheetId and the string au come from the
    /// base class; au accumulates each number fetched so it can be quoted in the empty-number
    /// error.
    /// </summary>
    class PurchaseOrderProcessforyytv9:PurchaseOrderProcessBase
    {
        /// <summary>
        /// Returns the current maximum billid of orderidx, or 1 when the table is empty, rather
        /// than a next value; callers add their own offsets. Both callers run it after their header
        /// insert, so if that insert writes these tables its rows count toward the maximum.
        /// </summary>
        public string getNewBillId(IDbCommand sqlCmd, string type = "")
        {
            string getBillIdSql = "SELECT ISNULL(MAX(billid),1) FROM  orderidx ";
            if (type == "GSP")
            {
                // With "GSP" the value is MAX(GSPbillid) minus 2, so proOrderInsertForPchPlan's
                // three ids end at the maximum: if it is 105 this returns 103 and gspBillId1..3
                // become 103, 104 and 105. On an empty GSPbillidx the subtraction stays NULL and
                // ISNULL yields 1, making the ids 1, 2 and 3.
                getBillIdSql = "SELECT ISNULL(MAX(GSPbillid)-2,1) FROM  GSPbillidx  ";
            }
            return this.GetResultStrinFormSQL(getBillIdSql, sqlCmd);
        }

        /// <summary>
        /// Returns the current maximum smb_id of orderbill, or 1 when it has no rows; BeforePchSht
        /// stores this value unchanged as smbid1.
        /// </summary>
        public string getNewSmpId(IDbCommand sqlCmd, string type = "")
        {
            string getBillIdSql = "SELECT ISNULL(MAX(smb_id),1) FROM  orderbill ";
            return this.GetResultStrinFormSQL(getBillIdSql, sqlCmd);
        }

        /// <summary>
        /// 获取医药通门店编码
        /// </summary>
        /// <param name="sqlCmd"></param>
        /// <returns></returns>
        public string getY_id(IDbCommand sqlCmd)
        {
            // Picks one company row that is not deleted and has no children. Any exception from
            // the query, including a failed connection, is swallowed and "2" is returned instead.
            try
            {
                string getBillIdSql = "SELECT TOP 1 company_id FROM  dbo.company WHERE deleted = 0  AND  child_count =0 ";
                return this.GetResultStrinFormSQL(getBillIdSql, sqlCmd);
            }catch
            {
                return "2";
            }
           
        }

        /// <summary>
        /// Builds a sheet number of the form prefix-date-serial. The prefix is "CG-" plus the local
        /// date as yyyy-MM-dd, switched to "SJ-" for type "531" and "YP-" for "YP". The type string
        /// is written into the SQL without quotes, so it must be a numeric literal. The query only
        /// reads BillSNStyle; this method never writes that counter.
        /// </summary>
        public string getNewSheetIdByProcedureForYaoYiTongNew(string type, IDbCommand sqlCmd, Log debugLog)
        {
            string getBillIdSql = "CG-" + DateTime.Now.ToString("yyyy-MM-dd") + "-";
            if (type == "531")
            {
                getBillIdSql = "SJ-" + DateTime.Now.ToString("yyyy-MM-dd") + "-";
            }
            // Padding trace: if the largest SNCount is 7, MAX+1 is 8 with length 1, so '000' is
            // prepended and the serial is "0008". When the next value has five or more digits no
            // CASE branch matches, and when the type has no row MAX is NULL. In both cases, under
            // SQL Server's default settings, the concatenation yields NULL rather than a serial.
            string sqlStr = string.Format("SELECT  CASE WHEN LEN(MAX(SNCount)+1)=4 THEN '' WHEN LEN(MAX(SNCount)+1)=3 THEN '0' WHEN LEN(MAX(SNCount)+1)=2 THEN '00' WHEN LEN(MAX(SNCount)+1)=1 THEN '000' END + CONVERT(VARCHAR,MAX(SNCount)+1)   FROM  BillSNStyle WHERE  BillType = {0}", type);
            if(type=="YP")
            {
                getBillIdSql = "YP-" + DateTime.Now.ToString("yyyy-MM-dd") + "-";
                // For "YP" the serial comes from existing codes instead: among GspTable rows with
                // billtype 22 whose billcode starts with today's prefix, the last four characters
                // are read as a number, incremented and padded. If the highest code ends in "0012"
                // the serial becomes "0013". With no matching rows the fallback gives 1, padded to
                // "0001".
                sqlStr = string.Format("SELECT  CASE WHEN LEN(CONVERT(VARCHAR,ISNULL(MAX(RIGHT(billcode,4))+1,'0001')))=1 THEN '000' when LEN(CONVERT(VARCHAR,ISNULL(MAX(RIGHT(billcode,4))+1,'0001')))=2 THEN '00' when LEN(CONVERT(VARCHAR,ISNULL(MAX(RIGHT(billcode,4))+1,'0001')))=3 THEN '0' ELSE '' END  +CONVERT(VARCHAR,ISNULL(MAX(RIGHT(billcode,4))+1,'0001'))  FROM  GspTable   WHERE  billcode LIKE '{0}%' AND  billtype = 22", getBillIdSql);
            }
            string str= this.GetResultStrinFormSQL(sqlStr, sqlCmd);
            // The prefix and serial are concatenated in C#, so an empty serial still returns a
            // non-empty string that ends in "-".
            debugLog.displayLog(getBillIdSql + str, "");
            return getBillIdSql + str;
        }
        /// <summary>
        /// Returns query text rather than an id; proOrderInsertForPchOrdTmp runs it to get the
        /// current maximum billid of billdraftidx as billid3.
        /// </summary>
        public string getRuKuId(string ordernumber3)
        {
            return "select max(billid) from billdraftidx ";
        }

        /// <summary>
        /// Fetches the type "26" sheet number for billnumber1 and the orderbill maximum for smbid1
        /// inside one try, rewrapping any failure with its message. An empty first number aborts
        /// with the numbers gathered in au. The type "22" number for billnumber2 is fetched
        /// afterwards, outside the try, so its errors propagate as thrown. That call replaces
        /// pchShtSheetId, which then holds billnumber2.
        /// </summary>
        public override void BeforePchSht(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            //生成新的采购收货单号
            string s1 = "";//SMP单的订单类型流水
            try
            {
                this.pchShtSheetId = this.getNewSheetIdByProcedureForYaoYiTongNew("26", sqlCmd, debugLog);
                s1 = this.getNewSmpId(sqlCmd);
                debugLog.displayLog("取到的收货单号：" + this.pchShtSheetId, "");
                au += "  取到的收货单号：" + this.pchShtSheetId;
            }
            catch (Exception e)
            {
                debugLog.displayLog("取采购入库单号出现异常：" + e.Message, "");
                throw new Exception("取采购入库单号出现异常:" + e.Message);
            }
            if (pchShtSheetId.Equals(""))
            {
                throw new Exception("取采购入库单号出现异常,采购入库单号为空," + au);
            }
            jOrder["billnumber1"] = pchShtSheetId;
            pchShtSheetId = getNewSheetIdByProcedureForYaoYiTongNew("22", sqlCmd, debugLog);
            jOrder["billnumber2"] = pchShtSheetId;
            jOrder["smbid1"] = s1;//SMP请货订单流水
            // Yid is whatever getY_id returns, including its "2" fallback when the company query
            // fails.
            jOrder["Yid"] = getY_id(sqlCmd);
            //计算总数量
            JToken jProducts = jOrder["details"];
            // totalqty is the decimal sum of every detail's qty, parsed with the current culture.
            // Details with qty "2" and "3.5" give 5.5, and an empty details array gives 0. A
            // missing details key or a non-numeric qty throws.
            decimal totalnumber = 0;
            foreach (JObject jproInfo in jProducts)
            {
                totalnumber = totalnumber + decimal.Parse(jproInfo["qty"].ToString());
            }
            jOrder["totalqty"] = totalnumber;
        }

        /// <summary>
        /// 处理采购收货单 
        /// </summary>
        /// <param name="sqlConn"></param>
        /// <param name="sqlCmd"></param>
        /// <param name="jOrder"></param>
        /// <param name="debugLog"></param>
        /// <returns></returns>
        public override Int32 proOrderInsertForPchSht(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {

            // Runs up to six configured statements in a fixed order: header insert, header update,
            // per-line detail and other-item inserts, then a second pass of per-line detail
            // updates and other-item updates. Only the header insert's affected-row count is
            // returned, so the result is 0 when that template is empty. A failing statement stops
            // the method with an exception carrying the database message and the filled SQL.
            // Statements already executed are not undone here.
            string SqlStrForInsertPchShtOrder = SysConfigRequest.Instance.SqlStrForInsertPchShtOrder;
            string SqlStrForInsertPchShtDetail = SysConfigRequest.Instance.SqlStrForInsertPchShtDetail;
            string SqlStrForInsertPchShtOtherItem = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
            string SqlForUpdatePchShtOrder = SysConfigRequest.Instance.SqlStrForUpdatePchShtOrder;
            string SqlForUpdatePchShtDetail = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
            string SqlForUpdatePchShtOtherItem = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;

            // The strTemp and updateTemp copies receive the filled SQL. After each execution they
            // are reset from the originals, so the next detail line is substituted into the
            // template with its placeholders, not into the previous line's finished SQL.
            string strTempPchShtOrder = SqlStrForInsertPchShtOrder;
            string strTempPchShtDetail = SqlStrForInsertPchShtDetail;
            string strTempPchShtOtherItem = SqlStrForInsertPchShtOtherItem;

            string updateTempPchShtOrder = SqlForUpdatePchShtOrder;
            string updateTempPchShtDetail = SqlForUpdatePchShtDetail;
            string updateTempPchShtOtherItem = SqlForUpdatePchShtOtherItem;

            int roValue = 0;
            // orderId is used only in log lines, but the cast throws before any SQL runs if the
            // order has no orderId or it is not an integer.
            var orderId = (int)jOrder["orderId"];

            if (!string.IsNullOrEmpty(SqlStrForInsertPchShtOrder))
            {
                strTempPchShtOrder = JsonProcess.replaceStr(strTempPchShtOrder, jOrder, null, "进货管理 汇总插入");
                sqlCmd.CommandText = strTempPchShtOrder;
                try
                {
                    roValue = sqlCmd.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    // Each catch logs the orderId, plus the drugCode in per-line steps, and throws
                    // a new Exception whose message includes the filled SQL; the original
                    // exception type is not kept.
                    debugLog.displayLog("插入进货汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + orderId, "");
                    throw new Exception("插入进货汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + strTempPchShtOrder);
                }
                strTempPchShtOrder = SqlStrForInsertPchShtOrder;
            }
            // billid1 and billid2 are set after the header insert and before the header update, so
            // only the update and the detail statements can substitute them. int.Parse throws if
            // the query result is not an integer.
            var srt = getNewBillId(sqlCmd);
            jOrder["billid1"] = srt;
            jOrder["billid2"] = int.Parse(srt) + 1;
            //更新采购收货订单表
            if (!string.IsNullOrEmpty(SqlForUpdatePchShtOrder))
            {

                updateTempPchShtOrder = JsonProcess.replaceStr(updateTempPchShtOrder, jOrder, null, "进货管理 汇总更新");
                sqlCmd.CommandText = updateTempPchShtOrder;
                try
                {
                    sqlCmd.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    debugLog.displayLog("更新进货汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + orderId, "");
                    throw new Exception("更新进货汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + updateTempPchShtOrder);
                }
                updateTempPchShtOrder = SqlForUpdatePchShtOrder;
            }

            // Details are walked twice, so every line's inserts finish before any line's update
            // runs.
            JToken jproducts = jOrder["details"];

            //以下是明细表的插入
            foreach (JObject jproinfo in jproducts)
            {
                var drugcode = jproinfo["drugCode"].ToString();
                if (!string.IsNullOrEmpty(SqlStrForInsertPchShtDetail))
                {
                    // Substitution draws on both the order-level keys and the current detail line.
                    strTempPchShtDetail = JsonProcess.replaceStr(strTempPchShtDetail, jOrder, jproinfo, "进货管理 明细插入");
                    sqlCmd.CommandText = strTempPchShtDetail;

                    try
                    {
                        sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception e)
                    {
                        debugLog.displayLog("插入进货明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugcode + "处", "");
                        throw new Exception("插入进货明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + strTempPchShtDetail);
                    }
                    strTempPchShtDetail = SqlStrForInsertPchShtDetail;
                }

                if (!string.IsNullOrEmpty(SqlStrForInsertPchShtOtherItem))
                {
                    strTempPchShtOtherItem = JsonProcess.replaceStr(strTempPchShtOtherItem, jOrder, jproinfo, "进货管理 其它明细插入");
                    sqlCmd.CommandText = strTempPchShtOtherItem;

                    try
                    {
                        sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception e)
                    {
                        debugLog.displayLog("插入进货其它明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugcode + "处", "");
                        throw new Exception("插入进货其它明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + strTempPchShtOtherItem);
                    }
                    strTempPchShtOtherItem = SqlStrForInsertPchShtOtherItem;
                }
            }

            foreach (JObject jproinfo in jproducts)
            {
                var drugcode = jproinfo["drugCode"].ToString();
                //更新采购收货明细表
                if (!string.IsNullOrEmpty(SqlForUpdatePchShtDetail))
                {
                    updateTempPchShtDetail = JsonProcess.replaceStr(updateTempPchShtDetail, jOrder, jproinfo, "进货管理 明细更新");
                    sqlCmd.CommandText = updateTempPchShtDetail;

                    try
                    {
                        sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception e)
                    {

                        debugLog.displayLog("更新进货明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugcode + "处", "");
                        throw new Exception("更新进货明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + updateTempPchShtDetail);
                    }
                    updateTempPchShtDetail = SqlForUpdatePchShtDetail;

                }
                //以下是其它明细表的更新
                //更新采购收货其它明细表
                if (!string.IsNullOrEmpty(SqlForUpdatePchShtOtherItem))
                {
                    // The other-item update is filled from the order only, with no detail line,
                    // yet it sits inside the per-line loop, so the same statement runs once per
                    // detail line.
                    updateTempPchShtOtherItem = JsonProcess.replaceStr(updateTempPchShtOtherItem, jOrder, null, "进货管理 其它明细更新");
                    sqlCmd.CommandText = updateTempPchShtOtherItem;
                    try
                    {
                        sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception e)
                    {

                        debugLog.displayLog("更新进货其它明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId, "");
                        throw new Exception("更新进货其它明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + updateTempPchShtOtherItem);
                    }

                    updateTempPchShtOtherItem = SqlForUpdatePchShtOtherItem;
                }
            }

            return roValue;
        }

        /// <summary>
        /// Fetches three sheet numbers of types "511", "521" and "531" into gspBillNumber1, 2 and
        /// 3; type "531" gets the "SJ-" prefix. Only the first call is inside the try and checked
        /// for empty. pchPlanSheetId is overwritten each time and ends holding gspBillNumber3.
        /// </summary>
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            //生成新的采购计划单号
            try
            {
                this.pchPlanSheetId = this.getNewSheetIdByProcedureForYaoYiTongNew("511", sqlCmd, debugLog);
                debugLog.displayLog("取到的收货单号：" + this.pchPlanSheetId, "");
                au = au + "  取到的收货单号：" + this.pchPlanSheetId;
            }
            catch (Exception e)
            {
                debugLog.displayLog("取采购入库单号出现异常：" + e.Message, "");
                throw new Exception("取采购入库单号出现异常:" + e.Message);
            }
            if (pchPlanSheetId.Equals(""))
            {
                throw new Exception("取采购入库单号出现异常,采购入库单号为空," + au);
            }
            jOrder["gspBillNumber1"] = pchPlanSheetId;
            pchPlanSheetId = this.getNewSheetIdByProcedureForYaoYiTongNew("521", sqlCmd, debugLog);
            jOrder["gspBillNumber2"] = pchPlanSheetId;
            pchPlanSheetId = this.getNewSheetIdByProcedureForYaoYiTongNew("531", sqlCmd, debugLog);
            jOrder["gspBillNumber3"] = pchPlanSheetId;
        }

        /// <summary>
        ///  处理采购计划单
        /// </summary>
        /// <param name="sqlConn"></param>
        /// <param name="sqlCmd"></param>
        /// <param name="jOrder"></param>
        /// <param name="debugLog"></param>
        /// <returns></returns>
        public override Int32 proOrderInsertForPchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {

            // Follows the receipt pattern in a different order. The header insert runs first. A
            // single pass over the details then runs the detail insert, total-item insert, detail
            // update and total-item update for each line. The header update runs last. Failures
            // also log the filled SQL before rethrowing. Returns the header insert's row count, or
            // 0 when that template is empty.
            string SqlStrForInsertPchPlanOrder = SysConfigRequest.Instance.SqlStrForInsertPchPlanOrder;
            string SqlStrForInsertPchPlanDetail = SysConfigRequest.Instance.SqlStrForInsertPchPlanDetail;
            string SqlStrForInsertPchPlanTotalItem = SysConfigRequest.Instance.SqlStrForInsertPchPlanTotalItem;
            string SqlForUpdatePchPlanOrder = SysConfigRequest.Instance.SqlStrForUpdatePchPlanOrder;
            string SqlForUpdatePchPlanDetail = SysConfigRequest.Instance.SqlStrForUpdatePchPlanDetail;
            string SqlForUpdatePchPlanTotalItem = SysConfigRequest.Instance.SqlStrForUpdatePchPlanTotalItem;

            string strTempPchPlanOrder = SqlStrForInsertPchPlanOrder;
            string strTempPchPlanDetail = SqlStrForInsertPchPlanDetail;
            string strTempPchPlanTotalItem = SqlStrForInsertPchPlanTotalItem;

            string updateTempPchPlanOrder = SqlForUpdatePchPlanOrder;
            string updateTempPchPlanDetail = SqlForUpdatePchPlanDetail;
            string updateTempPchPlanTotalItem = SqlForUpdatePchPlanTotalItem;

            int orderId = (int)jOrder["orderId"];
            int roValue = 0;

            if (!string.IsNullOrEmpty(SqlStrForInsertPchPlanOrder))
            {
                strTempPchPlanOrder = JsonProcess.replaceStr(strTempPchPlanOrder, jOrder, null, "采购计划 汇总插入");
                sqlCmd.CommandText = strTempPchPlanOrder;
                try
                {
                    roValue = sqlCmd.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    debugLog.displayLog("插入采购计划汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + orderId, "");
                    debugLog.displayLog("异常语句为：" + strTempPchPlanOrder, "");
                    throw new Exception("插入采购计划汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + strTempPchPlanOrder);
                }
                strTempPchPlanOrder = SqlStrForInsertPchPlanOrder;
            }
            // Uses the "GSP" variant, so the three consecutive ids gspBillId1..3 end at the
            // current GSPbillid maximum. They are set before the detail loop, so every per-line
            // statement and the final header update can substitute them.
            var srt = getNewBillId(sqlCmd, "GSP");
            jOrder["gspBillId1"] = srt;
            jOrder["gspBillId2"] = int.Parse(srt) + 1;
            jOrder["gspBillId3"] = int.Parse(srt) + 2;
            //以下是明细表的插入
            foreach (JObject jproinfo in jOrder["details"])
            {
                var drugcode = jproinfo["drugCode"].ToString();
                if (!string.IsNullOrEmpty(SqlStrForInsertPchPlanDetail))
                {
                    strTempPchPlanDetail = JsonProcess.replaceStr(strTempPchPlanDetail, jOrder, jproinfo, "采购计划 明细插入");
                    sqlCmd.CommandText = strTempPchPlanDetail;

                    try
                    {
                        sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception e)
                    {

                        debugLog.displayLog("插入采购计划明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugcode + "处", "");
                        debugLog.displayLog("异常语句为：" + strTempPchPlanDetail, "");
                        throw new Exception("插入采购计划明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + strTempPchPlanDetail);
                    }
                    strTempPchPlanDetail = SqlStrForInsertPchPlanDetail;
                }

                if (!string.IsNullOrEmpty(SqlStrForInsertPchPlanTotalItem))
                {
                    strTempPchPlanTotalItem = JsonProcess.replaceStr(strTempPchPlanTotalItem, jOrder, jproinfo, "采购计划 明细汇总插入");
                    sqlCmd.CommandText = strTempPchPlanTotalItem;

                    try
                    {
                        sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception e)
                    {

                        debugLog.displayLog("插入采购计划明细汇总表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugcode + "处", "");
                        debugLog.displayLog("异常语句为：" + strTempPchPlanTotalItem, "");
                        throw new Exception("插入采购计划明细汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + strTempPchPlanTotalItem);
                    }

                    strTempPchPlanTotalItem = SqlStrForInsertPchPlanTotalItem;
                }
                //更新采购计划明细表
                if (!string.IsNullOrEmpty(SqlForUpdatePchPlanDetail))
                {
                    updateTempPchPlanDetail = JsonProcess.replaceStr(updateTempPchPlanDetail, jOrder, jproinfo, "采购计划 明细更新");
                    sqlCmd.CommandText = updateTempPchPlanDetail;

                    try
                    {
                        sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception e)
                    {

                        debugLog.displayLog("更新采购计划明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugcode + "处", "");
                        debugLog.displayLog("异常语句为：" + updateTempPchPlanDetail, "");
                        throw new Exception("更新采购计划明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + updateTempPchPlanDetail);
                    }

                    updateTempPchPlanDetail = SqlForUpdatePchPlanDetail;

                }
                //更新采购计划明细汇总表
                if (!string.IsNullOrEmpty(SqlForUpdatePchPlanTotalItem))
                {
                    updateTempPchPlanTotalItem = JsonProcess.replaceStr(updateTempPchPlanTotalItem, jOrder, jproinfo, "采购计划 明细汇总更新");
                    sqlCmd.CommandText = updateTempPchPlanTotalItem;

                    try
                    {
                        sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception e)
                    {
                        debugLog.displayLog("更新采购计划明细汇总表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugcode + "处", "");
                        debugLog.displayLog("异常语句为：" + updateTempPchPlanTotalItem, "");
                        throw new Exception("更新采购计划明细汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + updateTempPchPlanTotalItem);
                    }

                    updateTempPchPlanTotalItem = SqlForUpdatePchPlanTotalItem;
                }
            }
            //更新采购计划主表
            if (!string.IsNullOrEmpty(SqlForUpdatePchPlanOrder))
            {
                // The header update runs only after every detail line has succeeded; any line
                // failure throws before reaching it.
                updateTempPchPlanOrder = JsonProcess.replaceStr(updateTempPchPlanOrder, jOrder, null, "采购计划 汇总更新");
                sqlCmd.CommandText = updateTempPchPlanOrder;
                try
                {
                    sqlCmd.ExecuteNonQuery();
                }
                catch (Exception e)
                {

                    debugLog.displayLog("更新采购计划汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + orderId, "");
                    debugLog.displayLog("异常语句为：" + updateTempPchPlanOrder, "");
                    throw new Exception("更新采购计划汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + updateTempPchPlanOrder);
                }

                updateTempPchPlanOrder = SqlForUpdatePchPlanOrder;
            }
            return roValue;
        }

        /// <summary>
        /// Fetches one type "20" sheet number into billnumber3, with the same try, rewrap and empty
        /// check as the other hooks; proOrderInsertForPchOrdTmp reads billnumber3, so this must run
        /// first.
        /// </summary>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {//生成新的采购记录单号
            try
            {
                this.pchOrdTmpSheetId = this.getNewSheetIdByProcedureForYaoYiTongNew("20", sqlCmd, debugLog);
                debugLog.displayLog("取到的收货单号：" + this.pchOrdTmpSheetId, "");
                au = au + "  取到的收货单号：" + this.pchOrdTmpSheetId;
            }
            catch (Exception e)
            {
                debugLog.displayLog("取采购入库单号出现异常：" + e.Message, "");
                throw new Exception("取采购入库单号出现异常:" + e.Message);
            }
            if (pchOrdTmpSheetId.Equals(""))
            {
                throw new Exception("取采购入库单号出现异常,采购入库单号为空," + au);
            }
            jOrder["billnumber3"] = pchOrdTmpSheetId;
        }

        /// <summary>
        /// 处理采购记录单
        /// </summary>
        /// <param name="sqlConn"></param>
        /// <param name="sqlCmd"></param>
        /// <param name="jOrder"></param>
        /// <param name="debugLog"></param>
        /// <returns></returns>
        public override Int32 proOrderInsertForPchOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            // Runs the header insert, reads billid3, and runs the detail insert once for the whole
            // order. It then updates each detail line and finally the header. Returns the header
            // insert's row count, or 0 when that template is empty.
            string SqlStrForInsertPchOrdTmpOrder = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpOrder;
            string SqlStrForInsertPchOrdTmpDetail = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpDetail;
            string SqlForUpdatePchOrdTmpOrder = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpOrder;
            string SqlForUpdatePchOrdTmpDetail = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpDetail;

            string strTempPchOrdTmpOrder = SqlStrForInsertPchOrdTmpOrder;
            string strTempPchOrdTmpDetail = SqlStrForInsertPchOrdTmpDetail;
            string updateTempPchOrdTmpOrder = SqlForUpdatePchOrdTmpOrder;
            string updateTempPchOrdTmpDetail = SqlForUpdatePchOrdTmpDetail;

            int orderId = (int)jOrder["orderId"];
            int roValue = 0;

            if (!string.IsNullOrEmpty(SqlStrForInsertPchOrdTmpOrder))
            {
                strTempPchOrdTmpOrder = JsonProcess.replaceStr(strTempPchOrdTmpOrder, jOrder, null, "采购记录 汇总插入");
                sqlCmd.CommandText = strTempPchOrdTmpOrder;
                try
                {
                    roValue = sqlCmd.ExecuteNonQuery();
                }
                catch (Exception e)
                {

                    debugLog.displayLog("插入采购记录汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + orderId, "");
                    throw new Exception("插入采购记录汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + strTempPchOrdTmpOrder);
                }
                strTempPchOrdTmpOrder = SqlStrForInsertPchOrdTmpOrder;
            }
            // billid3 is the current maximum billid of billdraftidx, read after the header insert.
            // jOrder["billnumber3"] must exist, or ToString throws.
            jOrder["billid3"] = this.GetResultStrinFormSQL(getRuKuId(jOrder["billnumber3"].ToString()), sqlCmd);
            //以下是明细表的插入
            if (!string.IsNullOrEmpty(SqlStrForInsertPchOrdTmpDetail))
            {
                // This detail insert is filled with no detail line, so it runs once per order
                // using order-level values only.
                strTempPchOrdTmpDetail = JsonProcess.replaceStr(strTempPchOrdTmpDetail, jOrder, null, "采购记录 明细插入");
                sqlCmd.CommandText = strTempPchOrdTmpDetail;
                try
                {
                    sqlCmd.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    debugLog.displayLog("插入采购记录明细表时出现异常", "");
                    debugLog.displayLog("异常发生在 订单号=" + orderId, "");
                    throw new Exception("插入采购记录明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + strTempPchOrdTmpDetail);
                }
                strTempPchOrdTmpDetail = SqlStrForInsertPchOrdTmpDetail;
            }

            // Each detail line gets its own update, filled from the order and that line.
            foreach (JObject jproinfo in jOrder["details"])
            {
                var drugcode = jproinfo["drugCode"].ToString();

                //更新采购记录明细表
                if (!string.IsNullOrEmpty(SqlForUpdatePchOrdTmpDetail))
                {
                    updateTempPchOrdTmpDetail = JsonProcess.replaceStr(updateTempPchOrdTmpDetail, jOrder, jproinfo, "采购记录 明细更新");
                    sqlCmd.CommandText = updateTempPchOrdTmpDetail;
                    try
                    {
                        sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception e)
                    {
                        debugLog.displayLog("更新采购记录明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugcode + "处", "");
                        throw new Exception("更新采购记录明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + updateTempPchOrdTmpDetail);
                    }

                    updateTempPchOrdTmpDetail = SqlForUpdatePchOrdTmpDetail;
                }
            }
            //更新采购记录主表
            if (!string.IsNullOrEmpty(SqlForUpdatePchOrdTmpOrder))
            {
                // The header update runs after all line updates have succeeded.
                updateTempPchOrdTmpOrder = JsonProcess.replaceStr(updateTempPchOrdTmpOrder, jOrder, null, "采购记录 汇总更新");
                sqlCmd.CommandText = updateTempPchOrdTmpOrder;
                try
                {
                    sqlCmd.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    debugLog.displayLog("更新采购记录汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + orderId, "");
                    throw new Exception("更新采购记录汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + updateTempPchOrdTmpOrder);
                }

                updateTempPchOrdTmpOrder = SqlForUpdatePchOrdTmpOrder;

            }

            return roValue;
        }



        /// <summary>
        /// A non-empty SqlStrForNewDrugCode takes precedence. Otherwise the built-in query keeps
        /// serial_number values that are "ys" followed by a number, takes their numeric maximum and
        /// adds 1. With ys7 and ys12 present it returns "ys13", where comparing as strings would
        /// have picked ys7. With no matching products it returns "ys1".
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            if (string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForNewDrugCode))
            {
                return @" SELECT  CASE  WHEN COUNT(*)>0 THEN  'ys'+ CONVERT(VARCHAR,MAX(CONVERT(INT,REPLACE(serial_number, 'ys','')))+1)  ELSE 'ys1' end   FROM  products WHERE  serial_number LIKE 'ys%' AND  ISNUMERIC(REPLACE(serial_number,'ys','')) = 1";
            }
            return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }

        /// <summary>
        /// Doubles each single quote so the value stays inside one quoted SQL literal: a'b becomes
        /// a''b. Null stays null, and both string.Format and concatenation write null as an empty
        /// literal.
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Returns one batch that inserts the factory name into AccountComment with classflag '2'
        /// when no row has that name, then selects its CommID. Run on the transactional command,
        /// that insert is rolled back with the rest if product creation fails.
        /// </summary>
        protected string GetFactoryID(string factory)
        {
            return string.Format(@"IF not EXISTS(SELECT * FROM AccountComment WHERE AccountComment = '{0}') 
 BEGIN 
 INSERT AccountComment(AccountComment,pinyin,classflag) VALUES('{0}','','2') 
 END 
  SELECT CommID FROM dbo.AccountComment WHERE AccountComment = '{0}'", EscapeSqlValue(factory));
        }

        /// <summary>
        /// Returns SQL for the next class_id under a parent. The parent id is stripped from each
        /// child's class_id, and the largest remainder plus 1 is left-padded to six digits and
        /// prefixed with the parent id. For parent "01" whose largest child is "01000003", the
        /// remainder "000003" plus 1 gives 4, padded to "000004", giving "01000004". A parent with
        /// no children gets parentId plus "000001".
        /// </summary>
        protected string GetClassID(string parentId)
        {
            return string.Format(@"SELECT '{0}' + CASE WHEN COUNT(*) = 0 THEN '000001' ELSE CASE when LEN(MAX(REPLACE(class_id, parent_id, '')) + 1) = 6 THEN '' WHEN LEN(MAX(REPLACE(class_id, parent_id, '')) + 1) = 5 THEN '0' when LEN(MAX(REPLACE(class_id, parent_id, '')) + 1) = 4 THEN '00' when LEN(MAX(REPLACE(class_id, parent_id, '')) + 1) = 3 THEN '000'when LEN(MAX(REPLACE(class_id, parent_id, '')) + 1) = 2 THEN '0000'when LEN(MAX(REPLACE(class_id, parent_id, '')) + 1) = 1 THEN '00000' END + CONVERT(VARCHAR, MAX(REPLACE(class_id, parent_id, '')) + 1) END   FROM  dbo.products WHERE parent_id = '{0}'", EscapeSqlValue(parentId));
        }
        /// <summary>
        /// One past the largest product_id; on an empty products table MAX is NULL and so is the
        /// result.
        /// </summary>
        protected string GetPID()
        {
            return "SELECT  MAX(product_id)+1 FROM  products";
        }


        /// <summary>
        /// Looks up an undeleted unit by exact name. When the lookup returns empty, it inserts the
        /// unit and takes MAX(unit_id) as the new id, which holds only if no other unit row was
        /// inserted in between.
        /// </summary>
        protected string getUnitId(string unit, IDbCommand sqlCmd)
        {

            string getUnitIdSql = "SELECT *  FROM  dbo.unit WHERE  deleted = 0  AND  name ='" + EscapeSqlValue(unit) + "'";
            string unitId = this.GetResultStrinFormSQL(getUnitIdSql, sqlCmd);
            if (string.IsNullOrEmpty(unitId))
            {
                getUnitIdSql = "INSERT dbo.unit( name, deleted )VALUES  ('" + EscapeSqlValue(unit) + "' ,0)";
                sqlCmd.CommandText = getUnitIdSql;
                sqlCmd.ExecuteNonQuery();
                getUnitIdSql = "SELECT MAX(unit_id) FROM unit";
                unitId = this.GetResultStrinFormSQL(getUnitIdSql, sqlCmd);
            }
            return unitId;
        }
        /// <summary>
        /// A new product's RowIndex is '1' when the parent has no products, otherwise one past the
        /// largest RowIndex under that parent.
        /// </summary>
        protected string GetRowIndex(string parentID)
        {
            return string.Format("SELECT  CASE WHEN COUNT(*)=0 THEN '1' ELSE MAX(RowIndex)+1  end FROM  products WHERE parent_id = '{0}'", EscapeSqlValue(parentID));
        }

        /// <summary>
        /// Returns true only when the configured duplicate-check query, filled from the data
        /// object, yields an empty result; any result means the code exists and gives false. Query
        /// errors also give false, after logging and uploading an error record. data and drugCode
        /// are read before the try, so if either is missing the exception reaches the caller.
        /// </summary>
        public override bool CheckDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            var flag = false;
            #region 新增药品首营 药品编码重读检查
            debugLog.displayLog("药品首营开始查重", "");
            var requestData = (JObject)requstObj["data"]; //药品信息
            Dictionary<string, Object> json = new Dictionary<string, object>(); //返回值
            json["drugCode"] = requestData["drugCode"].ToString();
            try
            {
                string sql_drugInfoCode =SysConfigRequest.Instance.SqlStrForDrugInfoCode;
                sql_drugInfoCode = JsonProcess.replaceStr(sql_drugInfoCode, requestData, null,"药品编码查询");
                debugLog.displayLog("药品首营查重sql语句" + sql_drugInfoCode, "");
                if (!string.IsNullOrEmpty(GetResultStrinFormSQL(sql_drugInfoCode)))
                {
                    flag = false;
                }
                else
                {
                    debugLog.displayLog("药品首营查重通过,没有该重复编码" , "");
                    flag = true;
                }
            }
            catch (Exception e1)
            {
                flag = false;
                debugLog.displayLog("查询药品编码是否存在发现异常 异常信息是：" + e1.Message, "");
                SqlProcessor.uploadStoreErrorLog("查询药品编码出现异常：" + e1.Message, "proCreatDrugInfo");

            }
            return flag;
            #endregion
        }

        /// <summary>
        /// Opens its own connection through SqlProcessor.getSqlConForOrderSync and runs every id
        /// lookup and the create statement in one transaction on that command. A result of zero
        /// rows is logged, still committed, and returns false. Any exception rolls back, is logged
        /// and uploaded, and is rethrown as a new Exception with only the message. The connection
        /// is closed in finally either way.
        /// </summary>
        public override bool proCreatDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            var flag = false;
            debugLog.displayLog("开始创建药品首营", "");
            var requestData = (JObject)requstObj["data"]; //药品信息
            var sqlstr = SysConfigRequest.Instance.SqlStrForCreateDrugInfo;
            IDbConnection sqlCon = null; IDbCommand sqlCmd = null;
            SqlProcessor.getSqlConForOrderSync(ref sqlCon, ref sqlCmd);
            IDbTransaction transaction = sqlCon.BeginTransaction(); sqlCmd.Transaction = transaction;
            try
            {
                // Each lookup stores a key the template can substitute: Pid, factId only when the
                // template mentions factoryc_id in any letter case, Yid, classId and rowindex
                // under parentId, and unitID from the trimmed unit name. parentId, which
                // InitDrugInfo sets from sort list 1, must be present, or ToString throws and the
                // transaction rolls back.
                requestData["Pid"] = GetResultStrinFormSQL(GetPID(), sqlCmd);//pid
                if (sqlstr.ToLower().Contains("factoryc_id"))
                {
                    requestData["factId"] = GetResultStrinFormSQL(GetFactoryID(requestData["factory"].ToString()), sqlCmd);
                }
                requestData["Yid"] =getY_id(sqlCmd);
                requestData["classId"] = GetResultStrinFormSQL(GetClassID(requestData["parentId"].ToString()), sqlCmd);

                var unitName = requestData["unit"].ToString().Trim();
                requestData["rowindex"] =GetResultStrinFormSQL(GetRowIndex(requestData["parentId"].ToString()), sqlCmd);

                requestData["unitID"] =getUnitId( unitName,sqlCmd);

                // The template is filled only after all lookups, so it can use every key set above
                // as well as the received fields.
                sqlstr = JsonProcess.replaceStr(sqlstr, requestData, null, "药品首营资料创建");
                debugLog.displayLog("新建首营执行sql: " + sqlstr, "");
                int rows = 0;
                try
                {
                    // A failure here logs the request data and rethrows to the outer catch, which
                    // rolls back.
                    rows = SqlProcessor.ExecuteCommd(sqlstr, sqlCmd);
                }
                catch (Exception e2)
                {
                    debugLog.displayLog("创建药品首营资料异常 异常信息是：" + requestData.ToString(), "");
                    throw e2;
                }
                if (rows <= 0)
                {
                    debugLog.displayLog("创建药品首营资料未创建成功 药品信息是：" + requestData.ToString(), "");
                }
                else
                {
                    debugLog.displayLog("新建首营创建成功", "");
                    flag = true;
                }
                // The commit also happens when rows is 0, so the lookups' inserts of a new factory
                // or unit are kept even then.
                transaction.Commit();
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Commit Exception Type: {0}", ex.GetType());
                System.Console.WriteLine("  Message: {0}", ex.Message);
                debugLog.displayLog(ex.Message, "");
                SqlProcessor.uploadStoreErrorLog("创建药品首营资料出现异常 开始回滚：" + ex.Message, "proCreatDrugInfo");
                try
                {
                    // If the rollback itself fails, for example on a closed connection, that is
                    // logged and uploaded, and the original exception is still rethrown below.
                    transaction.Rollback();
                }
                catch (Exception ex2)
                {
                    // This catch block will handle any errors that may have occurred 
                    // on the server that would cause the rollback to fail, such as 
                    // a closed connection.
                    System.Console.WriteLine("Rollback Exception Type: {0}", ex2.GetType());
                    System.Console.WriteLine("  Message: {0}", ex2.Message);
                    debugLog.displayLog(ex.Message, "");
                    SqlProcessor.uploadStoreErrorLog("创建药品首营资料回滚出现异常：" + ex.Message, "proCreatDrugInfo");
                }

                flag = false;
                throw new Exception(ex.Message);
            }
            finally
            {

                if (sqlCon != null)
                {
                    sqlCon.Close();
                }
            }
            return flag;
        }


        /// <summary>
        /// Returns false, after logging and uploading an error, when data is missing or not an
        /// object, when the sorts cannot be processed, or when no drugCode can be set. It returns
        /// true only with a non-empty drugCode.
        /// </summary>
        public override bool InitDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            var flag = false;
            #region 对新建药品 中将分类信息替换合并为一个列表 
            if (requstObj == null || requstObj["data"] == null || !(requstObj["data"] is JObject))
            {
                flag = false;
                debugLog.displayLog("socket收到的药品首营资料信息为空", "");
                Dictionary<string, Object> json = new Dictionary<string, object>(); //返回值
                json["drugCode"] = "";
                SqlProcessor.uploadStoreErrorLog("socket收到的药品首营资料信息为空", "proRemoteOrder");
                return flag;
            }
            var requestData = (JObject)requstObj["data"]; //药品信息
            debugLog.displayLog("开始进行商品属性类别列表的处理", "");
            try
            {
                // goInnerOrderId and goOrderId are always blanked, even when the request carried
                // values.
                requestData["goInnerOrderId"] = "";
                requestData["goOrderId"] = "";
                if (requestData["sorts"] != null)
                {
                    // sortListId values 1 to 5 fill parentId, GSPID, RangeID, medtype and opName.
                    // opName takes sortName and the others take sortId. A later entry with the
                    // same list id overwrites an earlier one, and other list ids are ignored here.
                    foreach (JObject jsorts in (JArray)(requestData["sorts"]))
                    {
                        if (jsorts["sortListId"].ToString().Trim() == "1")
                        {
                            requestData["parentId"] = jsorts["sortId"].ToString();//小类ID
                        }
                        else if (jsorts["sortListId"].ToString().Trim() == "2")
                        {
                            requestData["GSPID"] = jsorts["sortId"].ToString();//GSP管理ID
                        }
                        else if (jsorts["sortListId"].ToString().Trim() == "3")
                        {
                            requestData["RangeID"] = jsorts["sortId"].ToString();//剂型/范畴ID
                        }
                        else if (jsorts["sortListId"].ToString().Trim() == "4")
                        {
                            requestData["medtype"] = jsorts["sortId"].ToString();//药品属性ID 	处方药、非处方药、外用药
                        }
                        else if (jsorts["sortListId"].ToString().Trim() == "5")
                        {
                            requestData["opName"] = jsorts["sortName"].ToString();//经营方式名称 
                        }
                    }

                    // Every entry is also copied under keys suffixed with its list id: an entry
                    // with sortListId "3", sortId "17" and sortName "x" adds sortId_3 = "17" and
                    // sortName_3 = "x". A missing field throws, and the catch below turns that
                    // into a false return.
                    if (requestData["sorts"] != null || !(requestData["sorts"] is JArray))
                    {
                        JArray array = requestData["sorts"] as JArray;
                        for (int i = 0, len = array.Count; i < len; i++)
                        {
                            if (array[i] == null)
                            {
                                throw new Exception(String.Format("sorts[{0}]为空", i));
                            }
                            if (array[i]["sortListId"] == null)
                            {
                                throw new Exception(String.Format("sorts[{0}][sortListId]为空", i));
                            }

                            if (array[i]["sortId"] == null)
                            {
                                throw new Exception(String.Format("sorts[{0}][sortId]为空", i));
                            }
                            if (array[i]["sortName"] == null)
                            {
                                throw new Exception(String.Format("sorts[{0}][sortName]为空", i));
                            }
                            requestData["sortId_" + requestData["sorts"][i]["sortListId"]] = requestData["sorts"][i]["sortId"].ToString();
                            requestData["sortName_" + requestData["sorts"][i]["sortListId"]] = requestData["sorts"][i]["sortName"].ToString();
                        }
                    }
                }

            }
            catch (Exception e1)
            {
                flag = false;
                string line = String.Format("新建首营属性类别列表的处理失败 错误为:{0}", e1.Message.ToString());
                debugLog.displayLog(line, "");
                Dictionary<string, Object> json = new Dictionary<string, object>(); //返回值
                json["drugCode"] = "";
                SqlProcessor.uploadStoreErrorLog(line, "proRemoteOrder");
                return flag;
            }

            #region 调用过程获取drugcode
            debugLog.displayLog("商品属性类别列表的处理完成,开始生成新的drugCode", "");
            try
            {
                string sql_drugCode = this.GetSqlforNewDrugCode();

                // This triggers only when the configured text is whitespace, since an empty
                // setting already falls back to the built-in query.
                if (string.IsNullOrWhiteSpace(sql_drugCode))
                {
                    flag = false;
                    string line = String.Format("新建首营获取的商品编码sql为空");
                    debugLog.displayLog(line, "");
                    Dictionary<string, Object> json = new Dictionary<string, object>(); //返回值
                    json["drugCode"] = "";
                    SqlProcessor.uploadStoreErrorLog(line, "proRemoteOrder");
                    return flag;
                }

                // A supplied drugCode is kept. When it is missing or empty, the code query is run
                // and drugCode is then taken from barCode, which must be present or ToString
                // throws into the catch.
                if (requestData["drugCode"] == null || requestData["drugCode"].ToString().Equals(""))
                {
                    sql_drugCode = JsonProcess.replaceStr(sql_drugCode, requestData, null, "药品首营新增首营药品编码");
                    debugLog.displayLog("准备生成新的drugCode, 运行的sql为: " + sql_drugCode, "");
                    GetResultStrinFormSQL(sql_drugCode);
                    requestData["drugCode"] = requestData["barCode"].ToString();
                }

                // A barCode that is empty leaves drugCode empty, which ends here with false.
                if (requestData["drugCode"] == null || requestData["drugCode"].ToString().Equals(""))
                {
                    flag = false;
                    string line = String.Format("新建首营获取的商品编码为空");
                    debugLog.displayLog(line, "");
                    Dictionary<string, Object> json = new Dictionary<string, object>(); //返回值
                    json["drugCode"] = "";
                    SqlProcessor.uploadStoreErrorLog(line, "proRemoteOrder");
                    return flag;
                }
                else
                {
                    flag = true;
                    debugLog.displayLog("药品首营新增首营药品编码为: " + requestData["drugCode"].ToString(), "");

                }

            }
            catch (Exception e1)
            {
                flag = false;
                string line = String.Format("新建首营获取的商品编码出错 错误为:{0}", e1.Message.ToString());
                debugLog.displayLog(line, "");
                Dictionary<string, Object> json = new Dictionary<string, object>(); //返回值
                json["drugCode"] = "";
                SqlProcessor.uploadStoreErrorLog(line, "proRemoteOrder");
                return flag;
            }
            #endregion

            #endregion

         
            return flag;
        }


        

       
        /// <summary>
        /// Names billidx as the table and billdate as its time column, returned to the base class
        /// as a JObject.
        /// </summary>
        protected override JObject getUsingTable()
        {
            JObject json = new JObject();
            json["UsingTableName"] = "billidx";
            json["TimeColumnName"] = "billdate";
            return json;
        }
    }
}
