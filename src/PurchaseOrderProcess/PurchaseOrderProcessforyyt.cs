/*
 * Turns incoming purchase orders and drug records, carried as JSON objects, into SQL Server rows
 * by filling SQL templates from SysConfigRequest.Instance with JsonProcess.replaceStr and running
 * them on the caller's command. Each order flow has two steps. A Before* hook reserves sheet
 * numbers from the serial tables and writes them into the order. The matching proOrderInsertFor*
 * method then runs header, bill-id, detail and update statements in a fixed order, because later
 * templates read ids stored in the order by earlier steps. For new drugs, InitDrugInfo fills sort
 * fields and a drug code, CheckDrugInfo looks for a duplicate code, and proCreatDrugInfo resolves
 * related ids inside one transaction before running the create statement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using System.Net.Sockets;
using System.Data.OracleClient;
using System.Data.OleDb;
using System.Data.Odbc;

namespace StoreManager.PurchaseOrderProcess
{
    /// <summary>
    /// Overrides the base class's purchase-order hooks. The inherited fields pchShtSheetId,
    /// pchPlanSheetId, pchOrdTmpSheetId and au hold the last sheet number taken in each flow and a
    /// running trace text that is added to error messages.
    /// </summary>
    class PurchaseOrderProcessforyyt : PurchaseOrderProcessBase
    {

        /// <summary>
        /// 取得新的订单编号 这个为汇总表 只需要显示
        /// </summary>
        /// <param name="sqlCmd"></param>
        /// <param name="type">订单种类 GSP代表GSP的单号</param>
        /// <returns></returns>
        public string getNewBillId(IDbCommand sqlCmd, string type = "")
        {
            // Returns the current maximum billid rather than the next one, and 1 when orderidx is
            // empty because ISNULL replaces the NULL from MAX; proOrderInsertForPchSht adds 1
            // itself for the second id.
            string sqlp = "SELECT ISNULL(MAX(billid),1) FROM  orderidx ";
            if (type == "GSP")
            {
                // Subtracting 2 lets the caller add 0, 1 and 2 and end at the current maximum: a
                // maximum of 105 gives 103, and proOrderInsertForPchPlan then uses 103, 104 and
                // 105.
                sqlp = "SELECT ISNULL(MAX(GSPbillid)-2,1) FROM  GSPbillidx  ";
            }
            // GetResultStrinFormSQL comes from the base class and returns the query's result as
            // text on the given command, so this read sees the caller's connection and any open
            // transaction on that command.
            return GetResultStrinFormSQL(sqlp, sqlCmd);
        }

        public string getNewSmpId(IDbCommand sqlCmd, string type = "")
        {
            // Returns the highest smb_id as it stands, or 1 on an empty orderbill table; the value
            // is not incremented. BeforePchSht stores it as smbid1.
            string sql_p = "SELECT ISNULL(MAX(smb_id),1) FROM  orderbill ";
            return GetResultStrinFormSQL(sql_p, sqlCmd);
        }

        public string getY_id(IDbCommand sqlCmd)
        {
            try
            {
                // Picks one non-deleted company row whose child_count is 0; the query has no ORDER
                // BY, so it does not choose among several matching rows.
                string sqlString = "SELECT TOP 1 company_id FROM  dbo.company WHERE deleted = 0  AND  child_count =0 ";
                return GetResultStrinFormSQL(sqlString, sqlCmd);
            }
            catch (Exception err) {
                // Any failure of the lookup yields the string "2", the same value the ...New1 and
                // ...New2 serial queries filter on as Y_ID.
                return "2";
            }
        }
        #region 根据表来获取新单号
        /// <summary>
        /// Builds a sheet number as a type-specific prefix plus today's date and a four-digit
        /// serial. For example, a MAX(SNCount) of 41 becomes 42, which has two digits, so '00' is
        /// prepended and the result is "CG-&lt;yyyy-MM-dd&gt;-0042". Reading the serial does not
        /// update SNCount.
        /// </summary>
        public string getNewSheetIdByProcedureForYaoYiTongNew(string type, IDbCommand sqlCmd, Log debugLog)
        {
            // Default prefix for every type that no branch below handles, including "26", "22",
            // "511", "521" and "20" as passed by the Before* hooks.
            string prefix = "CG-" + System.DateTime.Now.ToString("yyyy-MM-dd") + "-";
            
            if (type == "531")
            {
                prefix = "SJ-" + System.DateTime.Now.ToString("yyyy-MM-dd") + "-";
            }

            // type is formatted into the query without quotes, so the statement compares BillType
            // with it as a number. The CASE pads only results of one to four digits; no branch
            // covers five or more digits.
            string sqlp = string.Format("SELECT  CASE WHEN LEN(MAX(SNCount)+1)=4 THEN '' WHEN LEN(MAX(SNCount)+1)=3 THEN '0' WHEN LEN(MAX(SNCount)+1)=2 THEN '00' WHEN LEN(MAX(SNCount)+1)=1 THEN '000' END + CONVERT(VARCHAR,MAX(SNCount)+1)   FROM  BillSNStyle WHERE  BillType = {0}", type);
            // This is a separate if, not part of the chain below, so "2205" sets its prefix and
            // serial table here and then also passes through the "2222"/"YP" checks without
            // matching them.
            if (type == "2205")
            {
                prefix = "YP-" + System.DateTime.Now.ToString("yyyy-MM-dd") + "-";
                // Types "2205" and "2222" read their counters from gspSNStyle instead of
                // BillSNStyle.
                sqlp = string.Format("SELECT  CASE WHEN LEN(MAX(SNCount)+1)=4 THEN '' WHEN LEN(MAX(SNCount)+1)=3 THEN '0' WHEN LEN(MAX(SNCount)+1)=2 THEN '00' WHEN LEN(MAX(SNCount)+1)=1 THEN '000' END + CONVERT(VARCHAR,MAX(SNCount)+1)   FROM  gspSNStyle WHERE  BillType = {0}", type);
            }

            if (type == "2222")
            {
                prefix = "GJ-" + System.DateTime.Now.ToString("yyyy-MM-dd") + "-";
                sqlp = string.Format("SELECT  CASE WHEN LEN(MAX(SNCount)+1)=4 THEN '' WHEN LEN(MAX(SNCount)+1)=3 THEN '0' WHEN LEN(MAX(SNCount)+1)=2 THEN '00' WHEN LEN(MAX(SNCount)+1)=1 THEN '000' END + CONVERT(VARCHAR,MAX(SNCount)+1)   FROM  gspSNStyle WHERE  BillType = {0}", type);
            }
            else if (type == "YP")
            {
                prefix = "YP-" + System.DateTime.Now.ToString("yyyy-MM-dd") + "-";
                // For "YP" the serial is not taken from a counter table. It is the highest
                // last-four-character suffix among billtype 22 rows of GspTable whose billcode
                // starts with today's prefix, plus one. This restarts numbering each day. With no
                // rows yet, ISNULL yields 1, which pads to "0001". This query also puts the prefix
                // in its own output.
                sqlp = string.Format("SELECT  '{0}' + CASE WHEN LEN(CONVERT(VARCHAR,ISNULL(MAX(RIGHT(billcode,4))+1,'0001')))=1 THEN '000' when LEN(CONVERT(VARCHAR,ISNULL(MAX(RIGHT(billcode,4))+1,'0001')))=2 THEN '00' when LEN(CONVERT(VARCHAR,ISNULL(MAX(RIGHT(billcode,4))+1,'0001')))=3 THEN '0' ELSE '' END  +CONVERT(VARCHAR,ISNULL(MAX(RIGHT(billcode,4))+1,'0001'))  FROM  GspTable   WHERE  billcode LIKE '{0}%' AND  billtype = 22",prefix );
            }
            
            // This is the only database call in the method, so an exception from it goes straight
            // to the caller; BeforePchSht and the other hooks wrap it with their own message.
            var sheetNo = GetResultStrinFormSQL(sqlp, sqlCmd);
            
            debugLog.displayLog(prefix + sheetNo, "");
            return prefix + sheetNo;
        }

        /// <summary>
        /// Variant whose serial query also requires Y_ID = 2. Types "22" and "20" get fixed
        /// prefixes with no date, so a serial of "0042" gives "CH00000042" or "CR00000042".
        /// </summary>
        public string getNewSheetIdByProcedureForYaoYiTongNew2(string type, IDbCommand sqlCmd, Log debugLog)
        {
            string prefix = "CG-" + System.DateTime.Now.ToString("yyyy-MM-dd") + "-";

            if (type == "22")
            {
                prefix = "CH0000";
            }
            else if (type == "26")
            {
                prefix = "CH-" + System.DateTime.Now.ToString("yyyy-MM-dd") + "-";
            }
            else if (type == "511")
            {
                prefix = "CG-" + System.DateTime.Now.ToString("yyyy-MM-dd") + "-";
            }
            else if (type == "521")
            {
                prefix = "CG-" + System.DateTime.Now.ToString("yyyy-MM-dd") + "-";
            }
            else if (type == "531")
            {
                prefix = "SJ-" + System.DateTime.Now.ToString("yyyy-MM-dd") + "-";
            }
            else if (type == "20")
            {
                prefix = "CR0000";
            }
            
            // All types share the BillSNStyle table here; there is no gspSNStyle or "YP" branch as
            // in the first variant.
            string sqlp = string.Format("SELECT  CASE WHEN LEN(MAX(SNCount)+1)=4 THEN '' WHEN LEN(MAX(SNCount)+1)=3 THEN '0' WHEN LEN(MAX(SNCount)+1)=2 THEN '00' WHEN LEN(MAX(SNCount)+1)=1 THEN '000' END + CONVERT(VARCHAR,MAX(SNCount)+1)   FROM  BillSNStyle WHERE  BillType = {0} and Y_ID = 2 ", type);
            
            var sheetNo = GetResultStrinFormSQL(sqlp, sqlCmd);
            
            debugLog.displayLog(prefix + sheetNo, "");
            return prefix + sheetNo;
        }


        /// <summary>
        /// Variant with its own prefixes and the Y_ID = 2 filter. For "22" the date is written as
        /// yyyyMMdd with no trailing hyphen, so the serial follows the date directly, as in
        /// "2-CGDD-&lt;yyyyMMdd&gt;0042".
        /// </summary>
        public string getNewSheetIdByProcedureForYaoYiTongNew1(string type, IDbCommand sqlCmd, Log debugLog)
        {
            string prefix = "CG-" + System.DateTime.Now.ToString("yyyy-MM-dd") + "-";

            if (type == "22")
            {
                prefix = "2-CGDD-" + System.DateTime.Now.ToString("yyyyMMdd");
            }
            else if (type == "26")
            {
                prefix = "2-CG-" + System.DateTime.Now.ToString("yyyy-MM-dd") + "-";
            }
            else if (type == "511")
            {
                prefix = "CG-" + System.DateTime.Now.ToString("yyyy-MM-dd") + "-";
            }
            else if (type == "521")
            {
                prefix = "CG-" + System.DateTime.Now.ToString("yyyy-MM-dd") + "-";
            }
            else if (type == "531")
            {
                prefix = "ST-" + System.DateTime.Now.ToString("yyyy-MM-dd") + "-";
            }
            else if (type == "20")
            {
                prefix = "CG-" + System.DateTime.Now.ToString("yyyy-MM-dd") + "-";
            }

            // Same padding rule as the other variants: MAX(SNCount) 9 becomes 10, which gets '00'
            // and gives "0010".
            string sqlp = string.Format("SELECT  CASE WHEN LEN(MAX(SNCount)+1)=4 THEN '' WHEN LEN(MAX(SNCount)+1)=3 THEN '0' WHEN LEN(MAX(SNCount)+1)=2 THEN '00' WHEN LEN(MAX(SNCount)+1)=1 THEN '000' END + CONVERT(VARCHAR,MAX(SNCount)+1)   FROM  BillSNStyle WHERE  BillType = {0} and Y_ID=2", type);
            
            var sheetNo = GetResultStrinFormSQL(sqlp, sqlCmd);
            
            debugLog.displayLog(prefix + sheetNo, "");
            return prefix + sheetNo;
        }

        #endregion

        public string getRuKuId(string ordernumber3)
        {
            // Returns query text, not an id. proOrderInsertForPchOrdTmp runs it to read the
            // highest billid in billdraftidx; the argument does not change the query.
            return "select max(billid) from billdraftidx ";
        }

        /// <summary>
        /// 进货 进货前操作 生成几个单号 设置为单号1 2 及GSP单号
        /// </summary>
        /// <param name="sqlConn"></param>
        /// <param name="sqlCmd"></param>
        /// <param name="jOrder"></param>
        /// <param name="debugLog"></param>
        public override void BeforePchSht(IDbConnection sqlConn, IDbCommand sqlCmd,  ref JObject jOrder, Log debugLog)
        {
            //去新的订单编号
            string sbid = "";
            
            // Reserves four numbers in a fixed order: type "26" goes to billnumber1, "22" to
            // billnumber2, "2205" to Gspbillnumber and "2222" to Gspbillnumber2. pchShtSheetId is
            // reused for each, so afterwards it holds the "2222" number. Only the first is checked
            // for emptiness and wrapped in a custom error.
            try
            {
                pchShtSheetId=getNewSheetIdByProcedureForYaoYiTongNew("26", sqlCmd, debugLog);
                 // smbid1 is the current maximum smb_id, as read by getNewSmpId, and is not
                 // incremented.
                 sbid = getNewSmpId(sqlCmd);
                debugLog.displayLog("取到的收货单号：" + this.pchShtSheetId, "");
                this.au = this.au + "  取到的收货单号：" + this.pchShtSheetId;
            }
            catch (Exception e)
            {
                debugLog.displayLog("取采购入库单号出现异常：" + e.Message, "");
                throw new Exception("取采购入库单号出现异常:" + e.Message);
            }

            // au gathers the trace text added above, so this error message shows which number was
            // obtained.
            if (this.pchShtSheetId.Equals(""))
            {
                throw new Exception("取采购入库单号出现异常,采购入库单号为空," + this.au);
            }

            // These keys are what the configured templates later read through
            // JsonProcess.replaceStr. Because JObject keys are case-sensitive, templates must use
            // the same spelling and case, such as Gspbillnumber here against gspBillNumber1 in
            // BeforePchPlan.
            jOrder["billnumber1"] = pchShtSheetId;

            pchShtSheetId = getNewSheetIdByProcedureForYaoYiTongNew("22", sqlCmd, debugLog);
            jOrder["billnumber2"] = pchShtSheetId;

            pchShtSheetId = getNewSheetIdByProcedureForYaoYiTongNew("2205", sqlCmd, debugLog);
            jOrder["Gspbillnumber"] = pchShtSheetId;

            pchShtSheetId = getNewSheetIdByProcedureForYaoYiTongNew("2222", sqlCmd, debugLog);
            jOrder["Gspbillnumber2"] = pchShtSheetId;

            jOrder["smbid1"] = sbid;

            // getY_id never throws, because it falls back to "2", so Yid is always set.
            jOrder["Yid"] = getY_id(sqlCmd);
            //计算明细总量

            JToken details = jOrder["details"];

            // Sums the qty of every detail line as decimals. For example, lines with "2" and "3.5"
            // give 5.5, and an empty details array gives 0. A non-numeric qty makes decimal.Parse
            // throw, and the exception is not caught here.
            decimal totalqty;
            totalqty = 0;

            foreach (JObject jsb in details)
            {
                totalqty += decimal.Parse(jsb["qty"].ToString());
            }

            jOrder["totalqty"] = totalqty;

        }

        /// <summary>
        /// 进货 订单插入
        /// </summary>
        /// <param name="sqlConn"></param>
        /// <param name="sqlCmd"></param>
        /// <param name="jOrder"></param>
        /// <param name="debugLog"></param>
        /// <returns></returns>
        public override int proOrderInsertForPchSht(IDbConnection sqlConn, IDbCommand sqlCmd,  JObject jOrder, Log debugLog)
        {
            // Six templates are read from configuration: header, detail and other-item inserts,
            // plus their matching updates. Any template left empty is skipped. The t* copies hold
            // the filled text for one statement and are reset to the raw template after each use,
            // so the next detail line starts from unfilled placeholders again.
            string sqlBillDisMethod = SysConfigRequest.Instance.SqlStrForInsertPchShtOrder;

            string sqlWholeSale = SysConfigRequest.Instance.SqlStrForInsertPchShtDetail;

            string sqlOtherItem = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;

            string sqlBillDisMethod1 = SysConfigRequest.Instance.SqlStrForUpdatePchShtOrder;

            string sqlWholeSale1 = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;

            string sqlOtherItem1 = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;

            string tSqlBillDisMethod = sqlBillDisMethod;

            string tSqlWholeSale = sqlWholeSale;

            string tSqlOtherItem = sqlOtherItem;

            string tSqlBillDisMethod1 = sqlBillDisMethod1;

            string tSqlWholeSale1 = sqlWholeSale1;

            string tSqlOtherItem1 = sqlOtherItem1;

            int dbret = 0;
            // The cast throws if orderId is missing or not an integer, before any statement runs.
            int orderId = (int)jOrder["orderId"];

            if (!string.IsNullOrEmpty(sqlBillDisMethod))
            {
                tSqlBillDisMethod = JsonProcess.replaceStr(tSqlBillDisMethod, jOrder, null, "进货管理 汇总插入");

                sqlCmd.CommandText = tSqlBillDisMethod;

                try
                {
                    // dbret keeps the affected-row count of this header insert only, and is what
                    // the method returns; it stays 0 when no header insert template is configured.
                    dbret = sqlCmd.ExecuteNonQuery();
                    
                }
                catch (Exception sqlSew)
                {
                    debugLog.displayLog("插入进货汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "");
                    throw new Exception("插入进货汇总表时出现异常 具体是：" + sqlSew.Message + "当前执行的sql是：" + tSqlBillDisMethod);
                }
                tSqlBillDisMethod = sqlBillDisMethod;
            }

            // The bill id is read only after the header insert, so any row that insert added to
            // orderidx counts toward the maximum. A maximum of 500 gives billid1 "500" and billid2
            // 501. int.Parse throws if the result is not numeric.
            string tBillId = getNewBillId(sqlCmd,"");
            jOrder["billid1"] = tBillId;
            jOrder["billid2"] = int.Parse(tBillId) + 1;
            debugLog.displayLog("billid1:" + jOrder["billid1"].ToString(), "");
            debugLog.displayLog("billid2:" + jOrder["billid2"].ToString(), "");

            // In this flow the header update runs before the detail lines, after billid1 and
            // billid2 are in the order; in proOrderInsertForPchPlan and proOrderInsertForPchOrdTmp
            // the header update runs last.
            if (!string.IsNullOrEmpty(sqlBillDisMethod1))
            {
                tSqlBillDisMethod1 = JsonProcess.replaceStr(tSqlBillDisMethod1, jOrder, null, "进货管理 汇总更新");
                sqlCmd.CommandText = tSqlBillDisMethod1;
                try
                {
                    sqlCmd.ExecuteNonQuery();

                }
                catch (Exception sqlSew)
                {
                    debugLog.displayLog("更新进货汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "");
                    throw new Exception("更新进货汇总表时出现异常 具体是：" + sqlSew.Message + "当前执行的sql是：" + tSqlBillDisMethod1);
                }
                tSqlBillDisMethod1 = sqlBillDisMethod1;
            }


            // The first pass inserts each line's detail row and then its other-item row, filling
            // placeholders from both the order and the current line.
            JToken details = jOrder["details"];

            foreach (JObject jsb in details)
            {
                var drugCode = jsb["drugCode"].ToString();
                if (!string.IsNullOrEmpty(sqlWholeSale))
                {
                    // replaceStr receives both jOrder and the line, so placeholders can name
                    // order-level keys such as billid1 as well as line fields.
                    tSqlWholeSale = JsonProcess.replaceStr(tSqlWholeSale, jOrder, jsb, "进货管理 明细插入");
                    sqlCmd.CommandText = tSqlWholeSale;

                    try
                    {
                        sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception sqlSew)
                    {
                        debugLog.displayLog("插入进货明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "");
                        throw new Exception("插入进货明细表时出现异常 具体是：" + sqlSew.Message + "当前执行的sql是：" + tSqlWholeSale);
                    }
                    tSqlWholeSale = sqlWholeSale;
                }

                if (!string.IsNullOrEmpty(sqlOtherItem))
                {

                    tSqlOtherItem = JsonProcess.replaceStr(tSqlOtherItem, jOrder, jsb, "进货管理 其它明细插入");
                    sqlCmd.CommandText = tSqlOtherItem;
                    try
                    {
                        sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception sqlSew)
                    {
                        debugLog.displayLog("插入进货其它明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "");
                        throw new Exception("插入进货其它明细表时出现异常 具体是：" + sqlSew.Message + "当前执行的sql是：" + tSqlOtherItem);
                    }

                    tSqlOtherItem = sqlOtherItem;
                }
            }


            // The second pass runs the update templates only after every line has been inserted,
            // so an update can rely on all detail rows existing.
            foreach (JObject jsb in details)
            {
                var drugCode = jsb["drugCode"].ToString();
                if (!string.IsNullOrEmpty(sqlWholeSale1))
                {
                    tSqlWholeSale1 = JsonProcess.replaceStr(tSqlWholeSale1, jOrder, jsb, "进货管理 明细更新");
                    sqlCmd.CommandText = tSqlWholeSale1;

                    try
                    {
                        sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception sqlSew)
                    {
                        debugLog.displayLog("更新进货明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "");
                        throw new Exception("更新进货明细表时出现异常 具体是：" + sqlSew.Message + "当前执行的sql是：" + tSqlWholeSale1);
                    }
                    tSqlWholeSale1 = sqlWholeSale1;
                }

                if (!string.IsNullOrEmpty(sqlOtherItem1))
                {
                    // This update is filled with a null line, so its text depends only on the
                    // order and the same statement runs once for each detail line.
                    tSqlOtherItem1 = JsonProcess.replaceStr(tSqlOtherItem1, jOrder, null, "进货管理 其它明细更新");
                    sqlCmd.CommandText = tSqlOtherItem1;
                    try
                    {
                        sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception sqlSew)
                    {
                        debugLog.displayLog("更新进货其它明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() , "");
                        throw new Exception("更新进货其它明细表时出现异常 具体是：" + sqlSew.Message + "当前执行的sql是：" + tSqlOtherItem1);
                    }

                    tSqlOtherItem1 = sqlOtherItem1;
                }
            }

            // No transaction is started or committed here, so whether these statements commit
            // together depends on the command the caller passes in.
            debugLog.displayLog("更新进货完成", "");
            
            return dbret;
        }

        /// <summary>
        /// 采购计划 取单号
        /// </summary>
        /// <param name="sqlConn"></param>
        /// <param name="sqlCmd"></param>
        /// <param name="jOrder"></param>
        /// <param name="debugLog"></param>
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd,  ref JObject jOrder, Log debugLog)
        {
            try
            {
                // Reserves three numbers from BillSNStyle: type "511" goes to gspBillNumber1,
                // "521" to gspBillNumber2 and "531" to gspBillNumber3. "511" and "521" get the CG
                // prefix and "531" gets SJ. pchPlanSheetId ends holding the "531" number.
                pchPlanSheetId = getNewSheetIdByProcedureForYaoYiTongNew("511", sqlCmd, debugLog);
                debugLog.displayLog("取到的收货单号：" + this.pchPlanSheetId, "");
                this.au = this.au + "  取到的收货单号：" + this.pchPlanSheetId;
            }
            catch (Exception e)
            {
                debugLog.displayLog("取采购入库单号出现异常：" + e.Message, "");
                throw new Exception("取采购入库单号出现异常:" + e.Message);
            }

            // Only the "511" number is checked for emptiness; the other two are stored as
            // returned.
            if (this.pchPlanSheetId.Equals(""))
            {
                throw new Exception("取采购入库单号出现异常,采购入库单号为空," + this.au);
            }

            jOrder["gspBillNumber1"] = pchPlanSheetId;

            pchPlanSheetId=getNewSheetIdByProcedureForYaoYiTongNew("521", sqlCmd, debugLog);

            jOrder["gspBillNumber2"] = pchPlanSheetId;

            pchPlanSheetId = getNewSheetIdByProcedureForYaoYiTongNew("531", sqlCmd, debugLog);

            jOrder["gspBillNumber3"] = pchPlanSheetId;
        }

        /// <summary>
        /// 采购计划插入
        /// </summary>
        /// <param name="sqlConn"></param>
        /// <param name="sqlCmd"></param>
        /// <param name="jOrder"></param>
        /// <param name="debugLog"></param>
        /// <returns></returns>
        public override int proOrderInsertForPchPlan(IDbConnection sqlConn, IDbCommand sqlCmd,  JObject jOrder, Log debugLog)
        {
            // Same pattern as the purchase-receipt insert, with a total-item template in place of
            // the other-item one. Each statement runs only when its template is non-empty.
            string sqlBillDisMethod = SysConfigRequest.Instance.SqlStrForInsertPchPlanOrder;

            string sqlWholeSale = SysConfigRequest.Instance.SqlStrForInsertPchPlanDetail;

            string sqlTotalItem = SysConfigRequest.Instance.SqlStrForInsertPchPlanTotalItem;

            string sqlBillDisMethod1 = SysConfigRequest.Instance.SqlStrForUpdatePchPlanOrder;

            string sqlWholeSale1 = SysConfigRequest.Instance.SqlStrForUpdatePchPlanDetail;

            string sqlTotalItem1 = SysConfigRequest.Instance.SqlStrForUpdatePchPlanTotalItem;

            string tSqlBillDisMethod = sqlBillDisMethod;

            string tSqlWholeSale = sqlWholeSale;

            string tSqlTotalItem = sqlTotalItem;
            
            string tSqlBillDisMethod1 = sqlBillDisMethod1;

            string tSqlWholeSale1 = sqlWholeSale1;

            string tSqlTotalItem1 = sqlTotalItem1;


            int orderId = (int)jOrder["orderId"];
            debugLog.displayLog("插入采购计划汇总", "");
            int ret = 0;

            if (!string.IsNullOrEmpty(sqlBillDisMethod))
            {
                tSqlBillDisMethod = JsonProcess.replaceStr(tSqlBillDisMethod, jOrder, null, "采购计划 汇总插入");


                sqlCmd.CommandText = tSqlBillDisMethod;
                try
                {
                    // ret takes the affected-row count of the header insert and is the method's
                    // return value.
                    ret = sqlCmd.ExecuteNonQuery();

                }
                catch (Exception sqlSew)
                {
                    debugLog.displayLog("插入采购计划汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "");
                    debugLog.displayLog("异常语句为：" + tSqlBillDisMethod, "");
                    throw new Exception("插入采购计划汇总表时出现异常 具体是：" + sqlSew.Message + "当前执行的sql是：" + tSqlBillDisMethod);
                }

                tSqlBillDisMethod = sqlBillDisMethod;
            }

            // Read after the header insert. A GSPbillidx maximum of 105 gives gspBillId1 "103",
            // gspBillId2 104 and gspBillId3 105, which fills three consecutive ids per plan.
            string tBillId = getNewBillId(sqlCmd, "GSP");
            jOrder["gspBillId1"] = tBillId;
            jOrder["gspBillId2"] = int.Parse(tBillId) + 1;
            jOrder["gspBillId3"] = int.Parse(tBillId) + 2;

            JToken details = jOrder["details"];


            // Each line runs four statements in turn: detail insert, total-item insert, detail
            // update and total-item update. A failure on any line stops the loop with an exception
            // that names the drug code.
            foreach (JObject jsb in details)
            {

                var drugCode = jsb["drugCode"].ToString();

                if (!string.IsNullOrEmpty(sqlWholeSale))
                {
                    tSqlWholeSale = JsonProcess.replaceStr(tSqlWholeSale, jOrder, jsb, "采购计划 明细插入");
                    sqlCmd.CommandText = tSqlWholeSale;


                    try
                    {
                        sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception sqlSew)
                    {
                        debugLog.displayLog("插入采购计划明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "");
                        debugLog.displayLog("异常语句为：" + tSqlWholeSale, "");
                        throw new Exception("插入采购计划明细表时出现异常 具体是：" + sqlSew.Message + "当前执行的sql是：" + tSqlWholeSale);
                    }

                    tSqlWholeSale = sqlWholeSale;
                }

                if (!string.IsNullOrEmpty(sqlTotalItem))
                {
                    tSqlTotalItem = JsonProcess.replaceStr(tSqlTotalItem, jOrder, jsb, "采购计划 明细汇总插入");
                    sqlCmd.CommandText = tSqlTotalItem;

                    try
                    {
                        sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception sqlSew)
                    {
                        debugLog.displayLog("插入采购计划明细汇总表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "");
                        debugLog.displayLog("异常语句为：" + tSqlTotalItem, "");
                        throw new Exception("插入采购计划明细汇总表时出现异常 具体是：" + sqlSew.Message + "当前执行的sql是：" + tSqlTotalItem);
                    }
                    tSqlTotalItem = sqlTotalItem;
                }


                if (!string.IsNullOrEmpty(sqlWholeSale1))
                {
                    tSqlWholeSale1 = JsonProcess.replaceStr(tSqlWholeSale1, jOrder, jsb, "采购计划 明细更新");
                    sqlCmd.CommandText = tSqlWholeSale1;


                    try
                    {
                        sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception sqlSew)
                    {
                        debugLog.displayLog("更新采购计划明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "");
                        debugLog.displayLog("异常语句为：" + tSqlWholeSale1, "");
                        throw new Exception("更新采购计划明细表时出现异常 具体是：" + sqlSew.Message + "当前执行的sql是：" + tSqlWholeSale1);
                    }

                    tSqlWholeSale1 = sqlWholeSale1;
                }



                if (!string.IsNullOrEmpty(sqlTotalItem1))
                {
                    tSqlTotalItem1 = JsonProcess.replaceStr(tSqlTotalItem1, jOrder, jsb, "采购计划 明细汇总更新");
                    sqlCmd.CommandText = tSqlTotalItem1;

                    try
                    {
                        sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception sqlSew)
                    {
                        debugLog.displayLog("更新采购计划明细汇总表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "");
                        debugLog.displayLog("异常语句为：" + tSqlTotalItem1, "");
                        throw new Exception("更新采购计划明细汇总表时出现异常 具体是：" + sqlSew.Message + "当前执行的sql是：" + tSqlTotalItem1);
                    }
                    tSqlTotalItem1 = sqlTotalItem1;
                }

            }

            // The header update comes after all lines, so it can depend on the detail and
            // total-item rows written above.
            if (!string.IsNullOrEmpty(sqlBillDisMethod1))
            {
                tSqlBillDisMethod1 = JsonProcess.replaceStr(tSqlBillDisMethod1, jOrder, null, "采购计划 汇总更新");

                sqlCmd.CommandText = tSqlBillDisMethod1;

                try
                {
                    sqlCmd.ExecuteNonQuery();

                }
                catch (Exception sqlSew)
                {
                    debugLog.displayLog("更新采购计划汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "");
                    debugLog.displayLog("异常语句为：" + tSqlBillDisMethod1, "");
                    throw new Exception("更新采购计划汇总表时出现异常 具体是：" + sqlSew.Message + "当前执行的sql是：" + tSqlBillDisMethod1);
                }

                tSqlBillDisMethod1 = sqlBillDisMethod1;
            }
            
            return ret;
        }

        /// <summary>
        /// 采购记录 取单号
        /// </summary>
        /// <param name="sqlConn"></param>
        /// <param name="sqlCmd"></param>
        /// <param name="jOrder"></param>
        /// <param name="debugLog"></param>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd,  ref JObject jOrder, Log debugLog)
        {
            //去新的订单编号
            try
            {
                // Type "20" has no branch in getNewSheetIdByProcedureForYaoYiTongNew, so this
                // number gets the default CG prefix.
                pchOrdTmpSheetId=getNewSheetIdByProcedureForYaoYiTongNew("20", sqlCmd, debugLog);
                debugLog.displayLog("取到的收货单号：" + this.pchOrdTmpSheetId, "");
                this.au = this.au + "  取到的收货单号：" + this.pchOrdTmpSheetId;
            }
            catch (Exception e)
            {
                debugLog.displayLog("取采购入库单号出现异常：" + e.Message, "");
                throw new Exception("取采购入库单号出现异常:" + e.Message);
            }

            if (this.pchOrdTmpSheetId.Equals(""))
            {
                throw new Exception("取采购入库单号出现异常,采购入库单号为空," + this.au);
            }

            // proOrderInsertForPchOrdTmp calls ToString on billnumber3, so this hook must run
            // first or that call throws on the missing key.
            jOrder["billnumber3"] = pchOrdTmpSheetId;

        }

        /// <summary>
        /// 订单插入 记录进货订单
        /// </summary>
        /// <param name="sqlConn"></param>
        /// <param name="sqlCmd"></param>
        /// <param name="jOrder"></param>
        /// <param name="debugLog"></param>
        /// <returns></returns>
        public override int proOrderInsertForPchOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd,  JObject jOrder, Log debugLog)
        {
            string sqlBillDisMethod = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpOrder;

            string sqlWholeSale = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpDetail;

            string sqlBillDisMethod1 = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpOrder;

            string sqlWholeSale1 = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpDetail;


            string tSqlBillDisMethod = sqlBillDisMethod;

            string tSqlWholeSale = sqlWholeSale;
            
            string tSqlBillDisMethod1 = sqlBillDisMethod1;

            string tSqlWholeSale1 = sqlWholeSale1;


            int orderId = (int)jOrder["orderId"];
            int ret = 0;
            debugLog.displayLog("插入采购记录汇总表", "");
            if (!string.IsNullOrEmpty(sqlBillDisMethod))
            {
                tSqlBillDisMethod = JsonProcess.replaceStr(tSqlBillDisMethod, jOrder, null, "采购记录 汇总插入");

                sqlCmd.CommandText = tSqlBillDisMethod;

                try
                {
                    // ret takes the affected-row count of the header insert and is the method's
                    // return value.
                    ret = sqlCmd.ExecuteNonQuery();

                }
                catch (Exception sqlSew)
                {
                    debugLog.displayLog("插入采购记录汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "");
                    throw new Exception("插入采购记录汇总表时出现异常 具体是：" + sqlSew.Message + "当前执行的sql是：" + tSqlBillDisMethod);
                }

                tSqlBillDisMethod = sqlBillDisMethod;
            }

            //billid

            jOrder["billid3"] = GetResultStrinFormSQL(getRuKuId(jOrder["billnumber3"].ToString()), sqlCmd);

            // The detail insert is filled with a null line and runs once per order, not once per
            // detail line; only the detail update below runs per line.
            if (!string.IsNullOrEmpty(sqlWholeSale))
            {
                tSqlWholeSale = JsonProcess.replaceStr(tSqlWholeSale, jOrder, null, "采购记录 明细插入");
                sqlCmd.CommandText = tSqlWholeSale;


                try
                {
                    sqlCmd.ExecuteNonQuery();
                }
                catch (Exception sqlSew)
                {
                    debugLog.displayLog("插入采购记录明细表时出现异常", "");
                    debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() , "");
                    throw new Exception("插入采购记录明细表时出现异常 具体是：" + sqlSew.Message + "当前执行的sql是：" + tSqlWholeSale);
                }

                tSqlWholeSale = sqlWholeSale;
            }


            // Each line runs the detail update with its own fields, after the single detail insert
            // and billid3 are already in place.
            foreach (JObject jsb in jOrder["details"])
            {
                var drugCode = jsb["drugCode"].ToString();

                if (!string.IsNullOrEmpty(sqlWholeSale1))
                {
                    tSqlWholeSale1 = JsonProcess.replaceStr(tSqlWholeSale1, jOrder, jsb, "采购记录 明细更新");
                    sqlCmd.CommandText = tSqlWholeSale1;


                    try
                    {
                        sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception sqlSew)
                    {
                        debugLog.displayLog("更新采购记录明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "");
                        throw new Exception("更新采购记录明细表时出现异常 具体是：" + sqlSew.Message + "当前执行的sql是：" + tSqlWholeSale1);
                    }

                    tSqlWholeSale1 = sqlWholeSale1;
                }


            }



            // The header update runs last, after every per-line update.
            if (!string.IsNullOrEmpty(sqlBillDisMethod1))
            {
                tSqlBillDisMethod1 = JsonProcess.replaceStr(tSqlBillDisMethod1, jOrder,null, "采购记录 汇总更新");

                sqlCmd.CommandText = tSqlBillDisMethod1;

                try
                {
                    sqlCmd.ExecuteNonQuery();

                }
                catch (Exception sqlSew)
                {
                    debugLog.displayLog("更新采购记录汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "");
                    throw new Exception("更新采购记录汇总表时出现异常 具体是：" + sqlSew.Message + "当前执行的sql是：" + tSqlBillDisMethod1);
                }

                tSqlBillDisMethod1 = sqlBillDisMethod1;
            }

            return ret;
        }

        /// <summary>
        /// 药品首营新增获取药品编码sql
        /// </summary>
        /// <returns></returns>
        protected override string GetSqlforNewDrugCode()
        {

            // A configured query takes precedence. The default returns 'ys' plus one more than the
            // largest number following 'ys' among serial_numbers whose remainder is numeric. For
            // example, ys7 and ys12 give ys13, because the comparison is numeric rather than
            // textual. When no row matches, it returns 'ys1'.
            if (string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForNewDrugCode))
            {
                return " SELECT  CASE  WHEN COUNT(*)>0 THEN  'ys'+ CONVERT(VARCHAR,MAX(CONVERT(INT,REPLACE(serial_number, 'ys','')))+1)  ELSE 'ys1' end   FROM  products WHERE  serial_number LIKE 'ys%' AND  ISNUMERIC(REPLACE(serial_number,'ys','')) = 1";
            }
            else {
                return SysConfigRequest.Instance.SqlStrForNewDrugCode;
            }
        }

        private static string EscapeSqlLiteral(string value)
        {
            // Doubles each single quote so the value stays inside the quoted SQL literal it is
            // placed in: a'b becomes a''b. A null value becomes an empty string.
            return (value ?? "").Replace("'", "''");
        }

        protected string GetFactoryID(string factory)
        {
            // One batch inserts the AccountComment row with classflag '2' only when the name is
            // absent, then selects its CommID, so the result is the existing or newly inserted id.
            // Under proCreatDrugInfo's transaction, the insert is undone if the transaction rolls
            // back.
            return string.Format(
            @"IF not EXISTS(SELECT * FROM AccountComment WHERE AccountComment = '{0}') 
 BEGIN 
 INSERT AccountComment(AccountComment,pinyin,classflag) VALUES('{0}','','2') 
 END 
  SELECT CommID FROM dbo.AccountComment WHERE AccountComment = '{0}'", EscapeSqlLiteral(factory));
        }

        protected string GetClassID(string parentId)
        {

            // Returns the same next-'ys' code query as the default in GetSqlforNewDrugCode;
            // proCreatDrugInfo stores its result as classId.
            return  "SELECT  CASE  WHEN COUNT(*)>0 THEN  'ys'+ CONVERT(VARCHAR,MAX(CONVERT(INT,REPLACE(serial_number, 'ys','')))+1)  ELSE 'ys1' end   FROM  products WHERE  serial_number LIKE 'ys%' AND  ISNUMERIC(REPLACE(serial_number,'ys','')) = 1";
        }

        protected string GetPID()
        {
            // Yields the next product_id as the current maximum plus one, or NULL when products is
            // empty.
            return "SELECT  MAX(product_id)+1 FROM  products";
        }

        protected string getUnitId(string unit, IDbCommand sqlCmd)
        {
            // Looks up the unit by name among non-deleted rows and uses whatever
            // GetResultStrinFormSQL reads from this SELECT *.
            string sqlString = "SELECT *  FROM  dbo.unit WHERE  deleted = 0  AND  name ='" + EscapeSqlLiteral(unit) + "'";
            string unitId = GetResultStrinFormSQL(sqlString, sqlCmd);
            if (string.IsNullOrEmpty(unitId))
            {
                // When the name is not found, a unit row is inserted and its id is taken as the
                // largest unit_id afterwards, which assumes the new row received the highest id.
                sqlString = "INSERT dbo.unit( name, deleted )VALUES  ('" + EscapeSqlLiteral(unit) + "' ,0)";
                sqlCmd.CommandText = sqlString;
                sqlCmd.ExecuteNonQuery();
                sqlString = "SELECT MAX(unit_id) FROM unit";
                unitId = GetResultStrinFormSQL(sqlString, sqlCmd);
            }
            return unitId;
        }


        protected string GetRowIndex(string parentID)
        {
            // Returns the next RowIndex under the given parent: '1' when the parent has no
            // products, otherwise the maximum plus one, so a maximum of 4 gives 5.
            return string.Format("SELECT  CASE WHEN COUNT(*)=0 THEN '1' ELSE MAX(RowIndex)+1  end FROM  products WHERE parent_id = '{0}'", EscapeSqlLiteral(parentID));
        }

        public override bool CheckDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            bool retb = false;

            debugLog.displayLog("药品首营开始查重", "");

            // The cast throws if data is missing or not an object. Reading drugCode below happens
            // before the try, so a missing drugCode throws to the caller instead of returning
            // false.
            var dataObj = (JObject)requstObj["data"];

            //1 药品编号 查重sql
            Dictionary<string, object> ilogDict = new Dictionary<string, object>(){
                 { "drugCode", dataObj["drugCode"].ToString()}
            };

            try
            {
                string csl = SysConfigRequest.Instance.SqlStrForDrugInfoCode;

                // The duplicate check is the configured SqlStrForDrugInfoCode filled from the data
                // object. It uses the GetResultStrinFormSQL overload that takes no command, so it
                // is not tied to any transaction.
                csl = JsonProcess.replaceStr(csl, dataObj, null, "药品编码查询");
               
                debugLog.displayLog("药品首营查重sql语句" + csl, "");

                // Any non-empty result counts as an existing code, so the method returns true only
                // when the query finds nothing.
                if (!string.IsNullOrEmpty(GetResultStrinFormSQL(csl)))
                {
                    retb = false;
                }
                else
                {
                    debugLog.displayLog("药品首营查重通过,没有该重复编码", "");
                    retb = true;
                }

            }
            catch (Exception exc)
            {
                // Query failures are reported as false and sent to the error upload, not rethrown.
                retb = false;
                debugLog.displayLog("查询药品编码是否存在发现异常 异常信息是：" + exc.Message, "");
                SqlProcessor.uploadStoreErrorLog("查询药品编码出现异常：" + exc.Message, "proCreatDrugInfo");
            }

            return retb;
        }

        public override bool proCreatDrugInfo(string msgId, ref JObject requstObj,  Log debugLog)
        {
            bool retb = false;

            debugLog.displayLog("开始创建药品首营", "");

            var dataObj = (JObject)requstObj["data"];
            // Needs factory, parentId and unit in the data object, plus whatever keys the
            // configured create template names; a missing one makes ToString throw inside the try,
            // which rolls back.
            string datasql = SysConfigRequest.Instance.SqlStrForCreateDrugInfo;

            IDbConnection sqlConn = null;
            IDbCommand sqlCmd = null;
            SqlProcessor.getSqlConForOrderSync(ref sqlConn, ref sqlCmd);


            IDbTransaction myTrans;
            // Every lookup and insert below shares this transaction through sqlCmd, so a factory
            // or unit row created along the way is undone if a later step fails.
            myTrans = sqlConn.BeginTransaction();
            sqlCmd.Transaction = myTrans;
            try
            {

                // Order matters only in that every id must be in dataObj before replaceStr fills
                // the create template below.
                dataObj["Pid"] = GetResultStrinFormSQL(GetPID(), sqlCmd);
                dataObj["factId"] = GetResultStrinFormSQL(GetFactoryID(dataObj["factory"].ToString()), sqlCmd);

                dataObj["Yid"] = getY_id(sqlCmd);
                dataObj["classId"] = GetResultStrinFormSQL(GetClassID(dataObj["parentId"].ToString()), sqlCmd);
                string unit = dataObj["unit"].ToString().Trim();
                dataObj["rowindex"] = GetResultStrinFormSQL(GetRowIndex(dataObj["parentId"].ToString()), sqlCmd);
                dataObj["unitID"] = getUnitId(unit, sqlCmd);
                datasql = JsonProcess.replaceStr(datasql, dataObj, null, "药品首营资料创建");
                debugLog.displayLog("新建首营执行sql: " + datasql, "");

                int ret= 0 ;
                try
                {
                    ret = SqlProcessor.ExecuteCommd(datasql, sqlCmd);
                }
                catch (Exception err)
                {
                    debugLog.displayLog("创建药品首营资料异常 异常信息是：" + dataObj.ToString(), "");
                    throw err;
                }
                

                // A zero row count is only logged. The transaction is still committed, so factory
                // or unit rows created above remain, and the method returns false.
                if (ret<=0)
                {
                    debugLog.displayLog("创建药品首营资料未创建成功 药品信息是：" + dataObj.ToString(), "");
                }
                else
                {
                    debugLog.displayLog("新建首营创建成功", "");
                    retb = true;
                }

                myTrans.Commit();
            }
            catch (Exception ex)
            {
                // On any failure the transaction is rolled back, and a rollback failure is logged
                // and swallowed. The caller then receives a new Exception with only the original
                // message.
                Console.WriteLine("Commit Exception Type: {0}", ex.GetType());
                Console.WriteLine("  Message: {0}", ex.Message);
                debugLog.displayLog(ex.Message, "");
                SqlProcessor.uploadStoreErrorLog("创建药品首营资料出现异常 开始回滚："+ex.Message, "proCreatDrugInfo");
                try
                {
                    myTrans.Rollback();
                }
                catch (Exception ex2)
                {
                    Console.WriteLine("Rollback Exception Type: {0}", ex2.GetType());
                    Console.WriteLine("  Message: {0}", ex2.Message);
                    debugLog.displayLog(ex.Message, "");
                    SqlProcessor.uploadStoreErrorLog("创建药品首营资料回滚出现异常：" + ex.Message, "proCreatDrugInfo");
                }
                retb = false;

                throw new Exception(ex.Message);
            }
            finally
            {
                if(sqlConn!=null){
                    // The connection is closed in finally on every path, including after a
                    // rethrow.
                    sqlConn.Close();
                }
            }
            if(sqlConn != null){
                sqlConn.Close();
            }

            return retb;
        }

        public override bool InitDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {

            bool retb = false;


            // Rejects a request without a JSON object under data, logging and uploading the error
            // and returning false without touching the database.
            if (requstObj == null || requstObj["data"] == null || !(requstObj["data"] is JObject))
            {
                retb = false;

                debugLog.displayLog("socket收到的药品首营资料信息为空", "");

                Dictionary<string, object> ilogDict = new Dictionary<string, object>()
                {
                     { "drugCode", "" }
                };
                SqlProcessor.uploadStoreErrorLog("socket收到的药品首营资料信息为空", "proRemoteOrder");

                return retb;
            }

            var dataObj = (JObject)requstObj["data"];
            debugLog.displayLog("开始进行商品属性类别列表的处理" ,"");

            try
            {
                // Both keys are reset to empty strings on every call, overwriting any values the
                // request carried.
                dataObj["goInnerOrderId"] = "";
                dataObj["goOrderId"] = "";
                if (dataObj["sorts"] != null)
                {
                    // Copies sort ids into named fields by sortListId: 1 sets parentId, 2 sets
                    // GSPID, 3 sets RangeID and 4 sets medtype, while 5 sets opName from sortName
                    // instead of sortId. Later entries with the same list id overwrite earlier
                    // ones. The cast throws if sorts is not an array, and that is caught below.
                    foreach (JObject tSort in (JArray)dataObj["sorts"])
                    {
                        if (tSort["sortListId"].ToString().Trim() == "1")
                        {
                            dataObj["parentId"] = tSort["sortId"].ToString();
                        }
                        else if (tSort["sortListId"].ToString().Trim() == "2")
                        {
                             dataObj["GSPID"] = tSort["sortId"].ToString();
                        }
                        else if (tSort["sortListId"].ToString().Trim() == "3")
                        {
                            dataObj["RangeID"] = tSort["sortId"].ToString();
                        }
                        else if (tSort["sortListId"].ToString().Trim() == "4")
                        {
                            dataObj["medtype"] = tSort["sortId"].ToString();
                        }
                        else if (tSort["sortListId"].ToString().Trim() == "5")
                        {
                            dataObj["opName"] = tSort["sortName"].ToString();
                        }
                    }
                    if (dataObj["sorts"] != null && dataObj["sorts"] is JArray)
                    {
                        var sortArray = dataObj["sorts"] as JArray;

                        // Also adds a sortId_<listId> and sortName_<listId> pair for each entry.
                        // For example, {sortListId:"1", sortId:"17", sortName:"x"} gives sortId_1
                        // "17" and sortName_1 "x". Both loops sit in one try, so a malformed entry
                        // makes the method return false either way.
                        for (int i = 0, il = sortArray.Count; i < il; i++)
                        {
                            if (sortArray[i] == null)
                            {
                                throw new Exception(String.Format("sorts[{0}]为空", i));
                            }
                            if (sortArray[i]["sortListId"] == null)
                            {
                                throw new Exception(String.Format("sorts[{0}][sortListId]为空", i));
                            }
                            if (sortArray[i]["sortId"] == null)
                            {
                                throw new Exception(String.Format("sorts[{0}][sortId]为空", i));
                            }
                            if (sortArray[i]["sortName"] == null)
                            {
                                throw new Exception(String.Format("sorts[{0}][sortName]为空", i));
                            }

                            dataObj["sortId_" + dataObj["sorts"][i]["sortListId"]?.ToString()] = dataObj["sorts"][i]["sortId"].ToString();
                            dataObj["sortName_" + dataObj["sorts"][i]["sortListId"]?.ToString()] = dataObj["sorts"][i]["sortName"].ToString();
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                retb = false;
                String ilog = String.Format("新建首营属性类别列表的处理失败 错误为:{0}", exc.Message.ToString());
                debugLog.displayLog(ilog, "");
                Dictionary<string, object> ilogDict = new Dictionary<string, object>()
                {
                     { "drugCode", "" }
                };
                SqlProcessor.uploadStoreErrorLog(ilog, "proRemoteOrder");

                return retb;
            }
            debugLog.displayLog("商品属性类别列表的处理完成,开始生成新的drugCode","");

            //药品编码处理 
            try
            {
                // Uses the configured or default code query from GetSqlforNewDrugCode; a blank
                // query stops the method with false.
                string sqlForNewCommodity = this.GetSqlforNewDrugCode();

                if (string.IsNullOrWhiteSpace(sqlForNewCommodity))
                {
                    retb = false;
                    String ilogstr = String.Format("新建首营获取的商品编码sql为空");
                    debugLog.displayLog(ilogstr, "");
                    Dictionary<string, object> ilogDict = new Dictionary<string, object>()
                     {
                             { "drugCode", "" }
                     };
                    SqlProcessor.uploadStoreErrorLog(ilogstr, "proRemoteOrder");
                    return retb;
                }
                // A drugCode supplied in the request is kept; only a missing or empty one is
                // replaced by the generated code.
                if (dataObj["drugCode"] == null || dataObj["drugCode"].ToString().Equals(""))
                {

                    string newCommodityCode = "";

                    sqlForNewCommodity = JsonProcess.replaceStr(sqlForNewCommodity, dataObj, null, "药品首营新增首营药品编码");
                    debugLog.displayLog("准备生成新的drugCode, 运行的sql为: " + sqlForNewCommodity, "");
                    newCommodityCode = GetResultStrinFormSQL(sqlForNewCommodity);
                    dataObj["drugCode"] = newCommodityCode;
                }

                // Also catches a generating query that returned nothing, so true is returned only
                // when dataObj holds a non-empty drugCode.
                if (dataObj["drugCode"] == null || dataObj["drugCode"].ToString().Equals(""))
                {
                    retb = false;
                    String ilogstr = String.Format("新建首营获取的商品编码为空");
                    debugLog.displayLog(ilogstr, "");

                    Dictionary<string, object> ilogDict = new Dictionary<string, object>()
                     {
                             { "drugCode", "" }
                     };
                    SqlProcessor.uploadStoreErrorLog(ilogstr, "proRemoteOrder");
                    return retb;
                }
                retb = true;
                debugLog.displayLog("药品首营新增首营药品编码为: " + dataObj["drugCode"].ToString() , "");

            }
            catch (Exception exc)
            {
                // Any exception while building the code is logged, uploaded and turned into false
                // rather than rethrown.
                retb = false;
                String ilog = String.Format("新建首营获取的商品编码出错 错误为:{0}", exc.Message.ToString());
                debugLog.displayLog(ilog, "");
                Dictionary<string, object> ilogDict = new Dictionary<string, object>()
                 {
                         { "drugCode", "" }
                 };
                SqlProcessor.uploadStoreErrorLog(ilog, "proRemoteOrder");

                return retb;
            }

            return retb;
        }

        protected override JObject getUsingTable()
        {
            // Gives the base class the table name billidx and its time column billdate as a
            // JObject under UsingTableName and TimeColumnName.
            return new JObject{
                { "UsingTableName", "billidx"},
                { "TimeColumnName", "billdate"}
            };
        }
    }
}
