/*
 * Four variants of PurchaseOrderProcessBase adapt purchase-order import to different store
 * databases. Each variant returns a SQL query for the next drug code, using the configured
 * SysConfigRequest text if present and otherwise a built-in default. Each also names a sales table
 * and its time column through getUsingTable. Hook overrides such as BeforeOrdTmp, BeforePchPlan
 * and BeforePchTrans fetch a new bill number and store it under a fixed key in the order JObject
 * they receive by ref. The hyaoshi variant also runs the configured insert and update templates
 * for the order header and each detail line, and the jyssb variant picks a database on the local
 * SQL Server.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.SqlClient;

namespace StoreManager.PurchaseOrderProcess
{
    /// <summary>
    /// Variant whose drug codes come from the yaoid table and whose order-temp step stamps the
    /// order with a number built from a configured query.
    /// </summary>
    class PurchaseOrderProcessforbx:PurchaseOrderProcessBase 
    {

        protected override string GetSqlforNewDrugCode()
        {
            // Whitespace-only configuration counts as missing here, so the built-in query is used.
            if (String.IsNullOrWhiteSpace(SysConfigRequest.Instance.SqlStrForNewDrugCode))
            {
                // Yields 1 when yaoid is empty, otherwise the largest yaoid plus one.
                return "SELECT  CASE when COUNT(*)>0 THEN MAX(yaoid)+1 ELSE 1 end  FROM  yaoid ";
            }
            else
            {
                return SysConfigRequest.Instance.SqlStrForNewDrugCode;
            }
        }
        /// <summary>
        /// Reads the dataset returned by the SqlStrForInsertPchPlanDetail text and takes the sdate
        /// and dh2 columns from it. It then executes the SqlStrForInsertPchPlanOrder text on sqlCmd
        /// and returns sdate followed by dh2 + 1, padded to four digits. Example: sdate "A1" and
        /// dh2 "0007" give "A10008". An empty string comes back only when the dataset itself is
        /// null.
        /// </summary>
        public string getNewBiLLNoNoForbx(IDbConnection sqlConn, IDbCommand sqlCmd, Log debuglog)
        {
            String lsql1 = SysConfigRequest.Instance.SqlStrForInsertPchPlanDetail;
            String lsql2 = SysConfigRequest.Instance.SqlStrForInsertPchPlanOrder;
            DataSet lds = StoreManager.SqlProcessor.readDataSetDataFromDB(lsql1, 30);
            if (lds == null)
            { return ""; }
            string tmpdh2 = "";
            string tmpsdate = "";
            List<object> llstr = new List<object>();
            foreach (DataTable dt in lds.Tables)
            {
                foreach (DataRow row in dt.Rows)
                {
                    foreach (DataColumn colum in dt.Columns)
                    {
                        if (colum.ColumnName.Equals("sdate"))
                        {
                            tmpsdate = row[colum].ToString();
                        }
                        if (colum.ColumnName.Equals("dh2"))
                        {
                            tmpdh2 = row[colum].ToString();
                        }
                    }
                    // Only the first row of each table is read. If there are several tables, the
                    // first row of the last one wins.
                    break;
                }
            }
            // The second statement runs before dh2 is parsed, so it has already executed if the
            // parse below throws.
            sqlCmd.CommandText = lsql2;
            int ires = sqlCmd.ExecuteNonQuery();
            // If no row held dh2, tmpdh2 is still "" and int.Parse throws FormatException.
            int iresout = int.Parse(tmpdh2) + 1;
            // PadLeft only fills up to four digits, so 10000 stays five digits long.
            return tmpsdate + (iresout).ToString().PadLeft(4, '0');
        }
        /// <summary>
        /// Expects the configured query to return "prefix*number" and returns the prefix followed
        /// by number + 1 padded to four digits. Example: "X*12" gives "X0013". The second
        /// configured statement runs only after the number is built, and the rows it affects are
        /// logged. If the result has no '*', the index [1] throws.
        /// </summary>
        public string getNewBiLLNoNoForbxNew(IDbConnection sqlConn, IDbCommand sqlCmd, Log debuglog)
        {
            string orderId = "";
            String labstr = "";
            String str1 = SysConfigRequest.Instance.SqlStrForInsertPchPlanDetail;
            String str2 = SysConfigRequest.Instance.SqlStrForInsertPchPlanOrder;
            labstr = str1;
            string kk = GetResultStrinFormSQL(labstr, sqlCmd);
            debuglog.displayLog(kk, "");
            String datestr = kk.Split('*')[1];
            orderId = kk.Split('*')[0] + (int.Parse(datestr) + 1).ToString().PadLeft(4, '0');
            debuglog.displayLog(orderId, "");
            sqlCmd.CommandText = str2;
            int ires = 0;
            ires = sqlCmd.ExecuteNonQuery();
            debuglog.displayLog(ires.ToString(), "");
            return orderId;
        }
        /// <summary>
        /// Returns false regardless of its arguments.
        /// </summary>
        public override bool IsEnterPcnPlan(JObject jOrder, bool isPlanCheck, Log debugLog)
        {
            return false;
        }

        public override bool IsEnterPchRejected(JObject jOrder, bool isRejectedCheck, bool isCheck, Log debugLog)
        {
            // True when at least one of the four rejected-order SQL settings is non-empty.
            // Whitespace-only text still counts as set.
            return(!SysConfigRequest.Instance.SqlStrForInsertPchRejectedOrder.Equals("")||
               !SysConfigRequest.Instance.SqlStrForInsertPchRejectedDetail.Equals("")||
               !SysConfigRequest.Instance.SqlStrForUpdatePchRejectedOrder.Equals("")||
               !SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail.Equals(""));
        }
        /// <summary>
        /// Any exception from the number generator propagates. On success the number is stored
        /// under jdInnerOrderId.
        /// </summary>
        public override void BeforeOrdTmp(System.Data.IDbConnection sqlConn, System.Data.IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            
            string innerorderid=getNewBiLLNoNoForbxNew(sqlConn, sqlCmd, debugLog);
            jOrder["jdInnerOrderId"] = innerorderid;
        }

        /// <summary>
        /// Sales table and time column for this variant.
        /// </summary>
        protected override JObject getUsingTable()
        {
            return new JObject(){
                {"UsingTableName","xsjie"}
                ,{"TimeColumnName","xsrq"}
                
            };
        }
    }

    /// <summary>
    /// Variant that defaults drug codes to Goods.GoodsCode and, before a transfer, builds a
    /// nine-digit receipt number from the last one in Manifest.
    /// </summary>
    class PurchaseOrderProcessforcy : PurchaseOrderProcessBase 
    {
        protected override string GetSqlforNewDrugCode()
        {
            // Unlike the forbx variant, this uses IsNullOrEmpty, so whitespace-only configuration
            // is returned as the query.
            if (String.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForNewDrugCode))
            {
                // On an empty Goods table MAX is NULL, so the query yields NULL rather than a
                // first code.
                return "select max(GoodsCode)+1 from Goods";
            }
            else
            {
                return SysConfigRequest.Instance.SqlStrForNewDrugCode;
            }
        }

        //在发送订单前生成新单号
        public override void BeforePchTrans(System.Data.IDbConnection sqlConn, System.Data.IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // Fills jrInnerOrderId and jrOrderId by ref and appends the result to the au text.
                // A failure is logged and rethrown with only its message kept.
                getNewBillNoNo("JR", ref jrInnerOrderId, ref jrOrderId, sqlConn,sqlCmd, debugLog);
                debugLog.displayLog("取到的收货管理新单号：" + jrInnerOrderId, "");
                au = au + "  取到的收货管理新单号：" + jrInnerOrderId;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取收货管理新单号出现异常：" + ex.Message, "");
                throw new Exception("取收货管理新单号出现异常:" + ex.Message);
            }


            // Both numbers must be non-empty before they are written into the order.
            if (jrInnerOrderId.Equals("") || jrOrderId.Equals(""))
            {
                
                debugLog.displayLog("收货管理生成的新单号为空。。。", "");
                throw new Exception("采购管理生成的新单号为空。。。");
            }
            jOrder["jrInnerOrderId"] = jrInnerOrderId;
            jOrder["jrOrderId"] = jrOrderId;
        }
        /// <summary>
        /// Builds a number of the form YYYDDDSSS, where YYY and DDD are three-digit year and
        /// day-of-year parts and SSS is a three-digit sequence. The latest stored number is read
        /// first. If its day part equals today's day of year, the sequence is incremented;
        /// otherwise today's day is used and the sequence restarts at 001. Example on day 45:
        /// "123045007" becomes "123045008", and on day 46 it becomes "123046001". The year part is
        /// always copied from the stored number.
        /// </summary>
        private void getNewBillNoNo(String sheetType,  ref String innerOrderId,ref String orderId,
            IDbConnection sqlConn, IDbCommand sqlCmd, Log debugLog)
        {
            String labstr="";
            // "JD", and any type other than "JR", leaves the query text empty.
            if (sheetType == "JD")
            {
                labstr = "";
            }
            else if (sheetType == "JR")
            {
                labstr = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;
                if (string.IsNullOrWhiteSpace(labstr))
                {
                    // Default query yields '' when Manifest has no ReceiptType 0 rows, which leads
                    // to the fallback below.
                    labstr = "select iif(isnull(max(ReceiptID)),'',max(ReceiptID)) from Manifest where ReceiptType=0";
                }
            }

            string inorderno = GetResultStrinFormSQL(labstr, sqlCmd);
            if (string.IsNullOrEmpty(inorderno))
            {
                // Fallback is the current year mod 1000 followed by "000000". Its day part "000"
                // never equals today's, so the sequence starts at 001.
                inorderno = (DateTime.Now.Year % 1000).ToString().PadLeft(3, '0') + "000000";
            }
            // The stored number must have at least nine characters or Substring throws. Characters
            // after the ninth are ignored.
            string year_till_now = inorderno.Substring(0,3);
            string day_of_year = inorderno.Substring(3,3);
            string serise_no = inorderno.Substring(6,3);
            string day_of_year_tmp = DateTime.Now.DayOfYear.ToString().PadLeft(3, '0');
            if (day_of_year_tmp ==day_of_year)
            {
               // Int32.Parse throws on a non-numeric sequence. 999 + 1 gives "1000", which makes
               // the result ten characters long.
               int dayincrease = Int32.Parse(serise_no);
               dayincrease += 1;

               serise_no = dayincrease.ToString().PadLeft(3, '0');

               

            }
            else
            {
                day_of_year_tmp = DateTime.Now.DayOfYear.ToString().PadLeft(3, '0');
                serise_no = "001";
               
            }
            // Both ids get the same value.
            innerOrderId = year_till_now + day_of_year_tmp + serise_no;
            orderId = year_till_now + day_of_year_tmp + serise_no;
           
        }
        /// <summary>
        /// Sales table and time column for this variant.
        /// </summary>
        protected override JObject getUsingTable()
        {
            return new JObject(){
                {"UsingTableName","saledaily"}
                ,{"TimeColumnName","saledate"}
                
            };
        }
        ///
        /// 获取数据连接文件dbName.cfg默认连接字段
        ///
        public override JObject getDefaultDBParam()
        {
            // Host "." refers to the local machine.
            return new JObject()
            {
                { "host",@"."},
                { "user","admin"},
                { "pw","<DB_PASSWORD>"}
            };
        }
       

    }

    /// <summary>
    /// Variant that takes every new bill number from a configured query after substituting order
    /// values. It also runs the configured header and detail templates in a fixed order for the
    /// plan, order-temp and transfer steps.
    /// </summary>
    class PurchaseOrderProcessforhyaoshi : PurchaseOrderProcessBase
    {
        /// <summary>
        /// Uses the SqlStrForUpdatePchShtDetail text as a query for the new plan number and stores
        /// the result under the key "jOrder". An empty result throws inside the try, so the catch
        /// below wraps it again and the final message carries both texts.
        /// </summary>
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                string sqlstr = JsonProcess.replaceStr(
                    SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail, jOrder, null,"获取采购计划NO");
                string newOrderID = GetResultStrinFormSQL(sqlstr, sqlCmd);
            
                if (!string.IsNullOrEmpty(newOrderID))
            {
                debugLog.displayLog("取到的采购计划新单号:" + newOrderID, "");
                jOrder["jOrder"] = newOrderID;

            }
            else
            {
                throw new Exception("取到采购订单No为空");
            }
            }
            catch (Exception ex)
            { 
                throw new Exception("取采购计划新单号出现异常,错误为: " + ex.Message.ToString());
            }

        }

        /// <summary>
        /// Same pattern with the SqlStrForUpdatePchShtOtherItem text, storing the result under
        /// "pOrder".
        /// </summary>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try {
            string sqlstr = JsonProcess.replaceStr(
                    SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem, jOrder, null, "获取采购计划NO");
                string newOrderID = GetResultStrinFormSQL(sqlstr, sqlCmd);
                if (!string.IsNullOrEmpty(newOrderID))
            {
                debugLog.displayLog("取到的采购记录新单号:" + newOrderID, "");
                jOrder["pOrder"] = newOrderID;

            }
            else
            {
                throw new Exception("取到的采购记录新单号");
            }
            }
            catch (Exception ex)
            { 
                throw new Exception("取到的采购记录新单号,错误为: " + ex.Message.ToString());
            }

        }

        /// <summary>
        /// Same pattern with the SqlStrForInsertPchShtOtherItem text, storing the result under
        /// "transSheetId".
        /// </summary>
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try {
            string sqlstr = JsonProcess.replaceStr(
                    SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem, jOrder, null, "获取采购计划NO");
                string newOrderID = GetResultStrinFormSQL(sqlstr, sqlCmd);
                if (!string.IsNullOrEmpty(newOrderID))
            {
                debugLog.displayLog("取到的收货管理新单号:" + newOrderID, "");
                jOrder["transSheetId"] = newOrderID;
            }
            else
            {
                throw new Exception("取到的收货管理新单号");
            }
            }
            catch (Exception ex)
            { 
                throw new Exception("取到的收货管理新单号,错误为: " + ex.Message.ToString());
            }
        }
        /// <summary>
        /// Sales table and time column for this variant.
        /// </summary>
        protected override JObject getUsingTable()
        {
            return new JObject(){
                {"UsingTableName","sale"}
                ,{"TimeColumnName","rq"}
                
            };
        }
        /// <summary>
        /// Default takes the largest ypdm plus one, counting only rows whose shflag is not '2'.
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            if (String.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForNewDrugCode))
            {
                return "select max(ypdm)+1 from ypdmk where shflag!='2'";
            }
            else
            {
                return SysConfigRequest.Instance.SqlStrForNewDrugCode;
            }
        }

        /// <summary>
        /// Runs the header insert once. Then, for each detail line in turn, it runs the detail
        /// insert, the total-item insert, the detail update and the total-item update. The header
        /// update runs last. Any step whose configured text is empty is skipped. A failure logs the
        /// order id and statement and throws with the statement text, and earlier statements on
        /// sqlCmd are not undone here. Returns the affected-row count of the last header or detail
        /// statement that ran, or 0 if none ran.
        /// </summary>
        public override int proOrderInsertForPchPlan(IDbConnection sqlConn, IDbCommand sqlCmd,
            JObject jOrder, Log debugLog)
        {

            String sqlpchHz = SysConfigRequest.Instance.SqlStrForInsertPchPlanOrder;
            String sqlpchMs = SysConfigRequest.Instance.SqlStrForInsertPchPlanDetail;
            String sqlpchTotMs = SysConfigRequest.Instance.SqlStrForInsertPchPlanTotalItem;
            String sqlpchUpHz = SysConfigRequest.Instance.SqlStrForUpdatePchPlanOrder;
            String sqlpchUpdateMs = SysConfigRequest.Instance.SqlStrForUpdatePchPlanDetail;
            String sqlpchUpTotMs = SysConfigRequest.Instance.SqlStrForUpdatePchPlanTotalItem;

            String sqlstr = sqlpchHz;
            String sqlstr2 = sqlpchMs;
            String sqlstr3 = sqlpchTotMs;
            String sqlstr4 = sqlpchUpHz;
            String sqlstr5 = sqlpchUpdateMs;
            String sqlstr6 = sqlpchUpTotMs;

            // Throws if orderId is missing or cannot convert to int.
            int orderId = (int)jOrder["orderId"];
            int Ires = 0;
            if (!string.IsNullOrEmpty(sqlpchHz))
            {
                sqlstr = JsonProcess.replaceStr(sqlstr, jOrder, null, "采购计划 汇总插入");
                try
                {
                    Ires = SqlProcessor.ExecuteCommd(sqlstr, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入采购计划汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "[异常]");
                    debugLog.displayLog("异常语句为：" + sqlstr, "[异常]");
                    throw new Exception("插入采购计划汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlstr);
                }
                // Restores the raw template after substitution, so any later use starts from the
                // unfilled text.
                sqlstr = sqlpchHz;
            }

            // "details" must be present, and each element must be a JObject.
            foreach (JObject drug in jOrder["details"])
            {
                // Used only in log messages. A line without drugCode throws here.
                string drugCode1 = drug["drugCode"].ToString();
                if (!string.IsNullOrEmpty(sqlpchMs))
                {
                sqlstr2 = JsonProcess.replaceStr(sqlstr2, jOrder, drug, "采购计划 明细插入");
                try
                {
                    Ires = SqlProcessor.ExecuteCommd(sqlstr2, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入采购计划明细表时出现异常", "[异常]");
                    debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode1 + "处", "[异常]");
                    debugLog.displayLog("异常语句为：" + sqlstr2, "[异常]");
                    throw new Exception("插入采购计划明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlstr2);
                }
                // Without this reset, the next drug would be substituted into text already filled
                // for the previous one.
                sqlstr2 = sqlpchMs;
                }
                if (!string.IsNullOrEmpty(sqlpchTotMs))
                {
                sqlstr3 = JsonProcess.replaceStr(sqlstr3, jOrder, drug, "采购计划 明细汇总插入");
                try
                {
                    // The result is not kept in Ires, so total-item statements never set the
                    // return value.
                    SqlProcessor.ExecuteCommd(sqlstr3, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入采购计划明细汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode1 + "处", "[异常]");
                    debugLog.displayLog("异常语句为：" + sqlstr3, "[异常]");
                    throw new Exception("插入采购计划明细汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlstr3);
                }
                sqlstr3 = sqlpchTotMs;
                }
                if (!string.IsNullOrEmpty(sqlpchUpdateMs))
                {
                sqlstr5 = JsonProcess.replaceStr(sqlstr5, jOrder, drug, "采购计划 明细更新");
                try
                {
                    SqlProcessor.ExecuteCommd(sqlstr5, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新采购计划明细表时出现异常", "[异常]");
                    debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode1 + "处", "[异常]");
                    debugLog.displayLog("异常语句为：" + sqlstr5, "[异常]");
                    throw new Exception("更新采购计划明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlstr5);
                }
                sqlstr5 = sqlpchUpdateMs;
                }
                if (!string.IsNullOrEmpty(sqlpchUpTotMs))
                {
                sqlstr6 = JsonProcess.replaceStr(sqlstr6, jOrder, drug, "采购计划 明细汇总更新");
                try
                {
                    SqlProcessor.ExecuteCommd(sqlstr6, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新采购计划明细汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode1 + "处", "[异常]");
                    debugLog.displayLog("异常语句为：" + sqlstr6, "[异常]");
                    throw new Exception("更新采购计划明细汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlstr6);
                }
                sqlstr6 = sqlpchUpTotMs;
                }
            }
            // Runs after all detail lines, so the header update sees their inserts.
            if (!string.IsNullOrEmpty(sqlpchUpHz))
            {
                sqlstr4 = JsonProcess.replaceStr(sqlstr4, jOrder, null, "采购计划 汇总更新");
                try
                {
                    Ires = SqlProcessor.ExecuteCommd(sqlstr4, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新采购计划汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "[异常]");
                    debugLog.displayLog("异常语句为：" + sqlstr4, "[异常]");
                    throw new Exception("更新采购计划汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlstr4);
                }
                sqlstr4 = sqlpchUpHz;
            }
            return Ires;
        }

        /// <summary>
        /// Same header, then per-line, then header-update pattern for the order-temp tables, with
        /// no total-item steps. Error logs omit the statement, but the thrown message includes it.
        /// </summary>
        public override int proOrderInsertForPchOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd,
            JObject jOrder, Log debugLog)
        {
            String sqlpchOrdtmpHz = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpOrder;
            String sqlpchOrdtmpMs = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpDetail;
            String sqlpchOrdtmpUpHz = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpOrder;
            String sqlpchOrdtmpUpMs = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpDetail;
            String sqlstr = sqlpchOrdtmpHz;
            String sqlstr2 = sqlpchOrdtmpMs;
            String sqlstr3 = sqlpchOrdtmpUpHz;
            String sqlstr4 = sqlpchOrdtmpUpMs;
            int orderId = (int)jOrder["orderId"];
            int Ires = 0;

            if (!string.IsNullOrEmpty(sqlpchOrdtmpHz))
            {
                sqlstr = JsonProcess.replaceStr(sqlstr, jOrder, null, "采购记录 汇总插入");
                try
                {
                    Ires = SqlProcessor.ExecuteCommd(sqlstr, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "[异常]");
                    throw new Exception("插入采购记录汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlstr);
                }
                sqlstr = sqlpchOrdtmpHz;
            }

            foreach (JObject drug in jOrder["details"])
            {
                string drugCode1 = drug["drugCode"].ToString();
                if (!string.IsNullOrEmpty(sqlpchOrdtmpMs))
                {
                sqlstr2 = JsonProcess.replaceStr(sqlstr2, jOrder, drug, "采购记录 明细插入");
                try
                {
                    Ires = SqlProcessor.ExecuteCommd(sqlstr2, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入采购记录明细表时出现异常", "[异常]");
                    debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode1 + "处", "[异常]");
                    throw new Exception("插入采购记录明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlstr2);
                }
                sqlstr2 = sqlpchOrdtmpMs;
                }
                if (!string.IsNullOrEmpty(sqlpchOrdtmpUpMs))
                {
                sqlstr4 = JsonProcess.replaceStr(sqlstr4, jOrder, drug, "采购记录 明细更新");
                try
                {
                    Ires = SqlProcessor.ExecuteCommd(sqlstr4, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新采购记录明细表时出现异常", "[异常]");
                    debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode1 + "处", "[异常]");
                    throw new Exception("更新采购记录明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlstr4);
                }
                sqlstr4 = sqlpchOrdtmpUpMs;
                }
            }
            if (!string.IsNullOrEmpty(sqlpchOrdtmpUpHz))
            {
                sqlstr3 = JsonProcess.replaceStr(sqlstr3, jOrder, null, "采购记录 汇总更新");
                try
                {
                    Ires = SqlProcessor.ExecuteCommd(sqlstr3, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "[异常]");
                    throw new Exception("更新采购记录汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlstr3);
                }
                sqlstr3 = sqlpchOrdtmpUpHz;
            }
            return Ires;
        }

        /// <summary>
        /// Same pattern for the transfer (receipt) tables: header insert, then per-line insert and
        /// update, then header update. Returns the count from the last statement that ran, or 0 if
        /// none ran.
        /// </summary>
        public override int proOrderInsertForPchTrans(IDbConnection sqlConn, IDbCommand sqlCmd,
            JObject jOrder, bool isRejectedCheck, Log debugLog)
        {
           String sqlpchtranHz= SysConfigRequest.Instance.SqlStrForInsertPchTransOrder;
           String sqlpchtranMs=SysConfigRequest.Instance.SqlStrForInsertPchTransDetail;
           String sqlpchtranUpHz=SysConfigRequest.Instance.SqlStrForUpdatePchTransOrder;
           String sqlpchtranUpMs=SysConfigRequest.Instance.SqlStrForUpdatePchTransDetail;
            String sqlstr = sqlpchtranHz;
            String sqlstr2 = sqlpchtranMs;
            String sqlstr3 = sqlpchtranUpHz;
            String sqlstr4 = sqlpchtranUpMs;
            int orderId = (int)jOrder["orderId"];
            int Ires = 0;

            if (!string.IsNullOrEmpty(sqlpchtranHz))
            {
                sqlstr = JsonProcess.replaceStr(sqlstr, jOrder, null, "收货管理 汇总插入");
                try
                {
                    Ires = SqlProcessor.ExecuteCommd(sqlstr, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入收货汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "[异常]");
                    throw new Exception("插入收货汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlstr);
                }
                sqlstr = sqlpchtranHz;
            }

            foreach (JObject drug in jOrder["details"])
            {
                string drugCode1 = drug["drugCode"].ToString();
                if (!string.IsNullOrEmpty(sqlpchtranMs))
                {
                    sqlstr2 = JsonProcess.replaceStr(sqlstr2, jOrder, drug, "收货管理 明细插入");
                    try
                    {
                        Ires = SqlProcessor.ExecuteCommd(sqlstr2, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入收货明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode1 + "处", "[异常]");
                        throw new Exception("插入收货明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlstr2);
                    }
                    sqlstr2 = sqlpchtranMs;
                }
                if (!string.IsNullOrEmpty(sqlpchtranUpMs))
                {
                    sqlstr4 = JsonProcess.replaceStr(sqlstr4, jOrder, drug, "收货管理 明细更新");
                    try
                    {
                        Ires = SqlProcessor.ExecuteCommd(sqlstr4, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新收货明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode1 + "处", "[异常]");
                        throw new Exception("更新收货明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlstr4);
                    }
                    sqlstr4 = sqlpchtranUpMs;
                }
            }
            if (!string.IsNullOrEmpty(sqlpchtranUpHz))
            {
                sqlstr3 = JsonProcess.replaceStr(sqlstr3, jOrder, null, "收货管理 汇总更新");
                try
                {
                    Ires = SqlProcessor.ExecuteCommd(sqlstr3, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新收货汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "[异常]");
                    throw new Exception("更新收货汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + sqlstr3);
                }
                sqlstr3 = sqlpchtranUpHz;
            }
            return Ires;
        }
    }


    /// <summary>
    /// Variant whose drug-code query is always the SqlStrForUpdatePchShtDetail setting, and which
    /// finds the active store database on the local server.
    /// </summary>
    class PurchaseOrderProcessforjyssb : PurchaseOrderProcessBase
    {
        protected override string GetSqlforNewDrugCode()
        {
            // No built-in default: whatever the setting holds is returned.
            return SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
        }
        #region 双重数据库选表格方式
        /// <summary>
        /// Lists the local server's databases and skips the system and sample ones. It keeps those
        /// that contain a user table named pos_saleseq. With more than one candidate, one with
        /// today's rows wins if it is the only such database. Otherwise, names containing "lx" are
        /// dropped; if one remains it is chosen, and if several remain the one with the most
        /// pos_saleseq rows is chosen. Any exception, including having no candidates, is logged and
        /// "" is returned.
        /// </summary>
        public override string getOfficialDbName()
        {

            // Trusted_Connection=Yes makes SqlClient use Windows authentication.
            String conStr = string.Format("server={0};database={1};uid={2};pwd={3};Trusted_Connection=Yes", ".", "master", "sa", "");
            string returnOfficcialDb = "";
            SqlConnection sqlCon = new SqlConnection(conStr);
            if (sqlCon.State == ConnectionState.Closed)
            {
                try
                {
                    sqlCon.Open();
                    ArrayList alldb = new ArrayList();
                    ArrayList alldbskey = new ArrayList();
                    ArrayList alldbskeyneed = new ArrayList();
                    DataTable dtable = new DataTable();
                    SqlDataAdapter sdap = new SqlDataAdapter("select name from master..sysdatabases where status>=0", sqlCon);
                    lock (sdap)
                    {
                        sdap.Fill(dtable);
                    }

                    foreach (DataRow row in dtable.Rows)
                    {
                        alldb.Add(row["name"]);
                    }

                    foreach (String str in alldb)
                    {
                        if (str == "master" || str == "model" || str == "msdb" || str == "Northwind" || str == "pubs" || str == "tempdb")
                        { }
                        else
                        {
                            // Doubling ']' keeps the name valid inside brackets. A count of 1
                            // means the table exists.
                            string readstr = string.Format("Select COUNT(*) from [{0}]..sysObjects Where xtype='U'and [name]<>'dtproperties' and name='pos_saleseq'", str.Replace("]", "]]"));
                            DataTable dtableDB = new DataTable();
                            SqlDataAdapter sdapDB = new SqlDataAdapter(readstr, sqlCon);
                            lock (sdap)
                            {
                                sdapDB.Fill(dtableDB);
                            }
                            foreach (DataRow row in dtableDB.Rows)
                            {
                                if ((row[0]).ToString().Equals("1"))
                                {
                                    alldbskey.Add(str);
                                }
                            }

                        }
                    }

                    if (alldbskey.Count > 1)
                    {
                        foreach (string str in alldbskey)
                        {
                            // DATEDIFF(day, oper_date, GETDATE()) = 0 matches rows whose oper_date
                            // falls on the server's current day.
                            string readstr = string.Format("select COUNT(*) from [{0}]..pos_saleseq  where datediff(day,oper_date,getdate())=0", str.Replace("]", "]]"));
                            DataTable dtableDB = new DataTable();
                            SqlDataAdapter sdapDB = new SqlDataAdapter(readstr, sqlCon);
                            lock (sdap)
                            {
                                sdapDB.Fill(dtableDB);
                            }
                            foreach (DataRow row in dtableDB.Rows)
                            {
                                if (Int32.Parse(row[0] == null ? "0" : row[0].ToString()) > 0)
                                {
                                    alldbskeyneed.Add(str);
                                }

                            }
                        }
                        // With zero or several databases active today, the name filter below runs
                        // on all candidates, not only the active ones.
                        if (alldbskeyneed.Count == 1)
                        {
                            returnOfficcialDb = alldbskeyneed[0].ToString();
                        }
                        else
                        {
                            for (int i = 0; i < alldbskey.Count; i++)
                            {
                                if ((alldbskey[i].ToString()).Contains("lx"))
                                {
                                    // Stepping i back keeps the loop on the element that shifted
                                    // into the removed slot.
                                    alldbskey.RemoveAt(i);
                                    i--;
                                }
                            }
                            if (alldbskey.Count == 1)
                            {
                                returnOfficcialDb = alldbskey[0].ToString();
                            }
                            else
                            {
                                // The comparison is strictly greater, so ties keep the earlier
                                // database. If every count is 0, index 0 is chosen. If the filter
                                // removed every name, the index below throws and the catch returns
                                // "".
                                int seriseMax = 0;
                                int seriseMaxIndex = 0;
                                for (int i = 0; i < alldbskey.Count; i++)
                                {
                                    string curDB = alldbskey[i].ToString();
                                    string readstr = string.Format("select COUNT(*) from [{0}]..pos_saleseq", curDB.Replace("]", "]]"));
                                    DataTable dtableDB = new DataTable();
                                    SqlDataAdapter sdapDB = new SqlDataAdapter(readstr, sqlCon);
                                    lock (sdap)
                                    {
                                        sdapDB.Fill(dtableDB);
                                    }
                                    int curSeriesCount = Int32.Parse(dtableDB.Rows[0][0] == null ? "0" : dtableDB.Rows[0][0].ToString());
                                    if (curSeriesCount > seriseMax)
                                    {
                                        seriseMax = curSeriesCount;
                                        seriseMaxIndex = i;
                                    }


                                }
                                returnOfficcialDb = alldbskey[seriseMaxIndex].ToString();

                            }

                        }

                    }
                    else
                    {
                        // Reached with exactly one candidate, or with none, in which case the
                        // index throws and the catch returns "".
                        returnOfficcialDb = alldbskey[0].ToString();

                    }

                    return returnOfficcialDb;
                }
                catch (Exception ex)
                {
                    
                    // Errors are reported through uploadStoreErrorLog, and the connection is
                    // closed in finally either way.
                    SqlProcessor.uploadStoreErrorLog(ex.Message.ToString(), "getOfficialDbName");
                    return "";
                }
                finally
                {
                    sqlCon.Close();
                }
            }
            else
            {
                return "";
            }

        }
        #endregion
    }
}
