/*
 * Handles the purchase-order stages and new-drug creation for one database layout, on top of
 * PurchaseOrderProcessBase. Before each stage (plan, receiving, rejection, final check), a Before*
 * override gets new sheet numbers from the GetNewSheetID and GetNewDateSheet stored procedures,
 * rejects empty ones and writes them into the order JSON, where later SQL templates can substitute
 * them. The Is* overrides enter a stage when any of its configured templates is set, and
 * proOrderInsertForPchLastCheck runs those templates through the caller's command. InitDrugInfo
 * prepares a new drug record and assigns its drugCode, and proCreatDrugInfo inserts it in its own
 * transaction.
 */
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.Management;

namespace StoreManager.PurchaseOrderProcess
{
    /// <summary>
    /// Apart from du, the sheet numbers live in fields inherited from the base class
    /// (pchPlanSheetId and the like), so each Before* call sets both those fields and the matching
    /// jOrder keys.
    /// </summary>
    class PurchaseOrderProcessforydw : PurchaseOrderProcessBase
    {
        /// <summary>
        /// Running text of every sheet number fetched by the Before* methods; it is appended to on
        /// each call and never cleared here, and proCreatDrugInfo declares a local du that hides
        /// it.
        /// </summary>
        private string du = "";
        /// <summary>
        /// 自定义生成新单号方式
        /// </summary>
        /// <param name="sheetType">传进去不同的单子类型获取不同的单号</param>
        /// <returns></returns>
        string getNewSheetIdByProcedure(string sheetType)
        {
            // If the procedure leaves @cSheetID unset, the output value is DBNull, whose ToString
            // gives an empty string; the Before* callers treat that as failure.
            string sheetID = "";
            // Typed as IDbConnection so the finally block can close whichever provider's
            // connection was opened.
            IDbConnection sqlCon = null;
            try
            {
                // A connection string that names the SQLOLEDB provider can only be opened through
                // OleDb; any other string goes to SqlClient. Both branches call the same procedure
                // with the same parameters.
                if (Global.getSqlConnString().Contains("Provider=SQLOLEDB;"))
                {
                    OleDbConnection conn = null;
                    conn = new OleDbConnection(Global.getSqlConnString());
                    sqlCon = conn;

                    //sql Server数据库
                    OleDbCommand sqlComMain = new OleDbCommand();
                    sqlComMain.CommandText = "[GetNewSheetID]";
                    sqlComMain.Connection = conn;
                    sqlComMain.CommandType = CommandType.StoredProcedure;

                    // OleDb binds stored-procedure parameters by position, not by name, so
                    // @SheetType must stay first and the output parameter second, matching the
                    // procedure's declaration.
                    sqlComMain.Parameters.Add("@SheetType", OleDbType.VarChar, 10).Value = sheetType;
                    sqlComMain.Parameters.Add("@cSheetID", OleDbType.VarChar, 20).Direction = ParameterDirection.Output; ;
                    // The connection is opened only after the command is built, and the finally
                    // block closes it even when execution throws.
                    conn.Open(); //执行语句

                    sqlComMain.ExecuteNonQuery();

                    // Output parameters are filled only once ExecuteNonQuery has completed, so
                    // this read must come after it.
                    sheetID = sqlComMain.Parameters["@cSheetID"].Value.ToString();
                }
                else
                {
                    SqlConnection conn = null;
                    conn = new SqlConnection(Global.getSqlConnString());
                    sqlCon = conn;
                        //sql Server数据库
                        SqlCommand sqlComMain = new SqlCommand();
                        sqlComMain.CommandText = "[GetNewSheetID]";
                        sqlComMain.Connection = conn;
                        sqlComMain.CommandType = CommandType.StoredProcedure;

                        // The names and sizes are the same as in the OleDb branch; SqlClient
                        // matches these parameters by name.
                        sqlComMain.Parameters.Add("@SheetType", SqlDbType.VarChar, 10).Value = sheetType;
                        sqlComMain.Parameters.Add("@cSheetID", SqlDbType.VarChar, 20).Direction = ParameterDirection.Output; ;
                        conn.Open(); //执行语句

                        sqlComMain.ExecuteNonQuery();

                        sheetID = sqlComMain.Parameters["@cSheetID"].Value.ToString();
                }

                // Returning here still runs finally, so the connection is closed before the caller
                // receives the ID.
                return sheetID;
            }
            catch (SqlException e)
            {
                // Only SqlException is wrapped here; an OleDbException or any other exception
                // passes up unchanged, and the finally block runs in every case.
                throw new Exception(e.Message, e);
            }
            finally
            {
                if (sqlCon != null)
                {
                    sqlCon.Close();
                }
            }
        }
        /// <summary>
        ///自定义生成开单单号方式
        /// </summary>
        /// <param name="sheetType">传进去不同的单子类型获取不同的单号</param>
        /// <returns></returns>

        string getNewDateSheetByProcedure(string sheetType)
        {
            string sheetID = "";
            IDbConnection sqlCon = null;
            try
            {
                // Uses the same provider switch and connection handling as
                // getNewSheetIdByProcedure, but calls GetNewDateSheet with @SHEETTYPE and
                // @SHEETDATEID, and returns the date-sheet number stored beside the sheet ID.
                if (Global.getSqlConnString().Contains("Provider=SQLOLEDB;"))
                {
                    OleDbConnection conn = null;
                    conn = new OleDbConnection(Global.getSqlConnString());
                    sqlCon = conn;

                    //sql Server数据库
                    OleDbCommand sqlComMain = new OleDbCommand();
                    sqlComMain.CommandText = "[GetNewDateSheet]";
                    sqlComMain.Connection = conn;
                    sqlComMain.CommandType = CommandType.StoredProcedure;

                    // Under OleDb the binding is positional here too: the type comes first and the
                    // output second.
                    sqlComMain.Parameters.Add("@SHEETTYPE", OleDbType.VarChar, 10).Value = sheetType;
                    sqlComMain.Parameters.Add("@SHEETDATEID", OleDbType.VarChar, 20).Direction = ParameterDirection.Output;
                    conn.Open(); //执行语句

                    sqlComMain.ExecuteNonQuery();

                    sheetID = sqlComMain.Parameters["@SHEETDATEID"].Value.ToString();
                }
                else
                {
                    SqlConnection conn = null;
                    conn = new SqlConnection(Global.getSqlConnString());
                    sqlCon = conn;
                    //sql Server数据库
                    SqlCommand sqlComMain = new SqlCommand();
                    sqlComMain.CommandText = "[GetNewDateSheet]";
                    sqlComMain.Connection = conn;
                    sqlComMain.CommandType = CommandType.StoredProcedure;

                    sqlComMain.Parameters.Add("@SHEETTYPE", SqlDbType.VarChar, 10).Value = sheetType;
                    sqlComMain.Parameters.Add("@SHEETDATEID", SqlDbType.VarChar, 20).Direction = ParameterDirection.Output;
                    conn.Open(); //执行语句

                    sqlComMain.ExecuteNonQuery();

                    sheetID = sqlComMain.Parameters["@SHEETDATEID"].Value.ToString();
                }
                return sheetID;
            }
            catch (SqlException e)
            {
                throw new Exception(e.Message, e);
            }
            finally
            {
                if (sqlCon != null)
                {
                    sqlCon.Close();
                }
            }
        }

        /// <summary>
        /// Returns the next system serial as the current maximum plus one, taken from the query
        /// that GetSqlforNewDrugCode supplies (a subclass can override that query). Returns an
        /// empty string when the read yields no DataSet.
        /// </summary>
        private string getSysSerialID()
        {
            DataSet resultDataSet = SqlProcessor.readDataSetDataFromDB(GetSqlforNewDrugCode(), 30);
            if (resultDataSet == null)
            {
                return "";
            }
            int beginNumber = 0;
            string retString = "";
            List<object> schemaList = new List<object>();
            // Walks every table and row but reads only the first column of each row (the inner
            // break), so the last row read decides beginNumber; the query in this class returns
            // one row with one column.
            foreach (DataTable t in resultDataSet.Tables)
            {
                foreach (DataRow r in t.Rows)
                {
                    foreach (DataColumn c in t.Columns)
                    {
                        // The cast needs the column value to come back boxed as an int.
                        beginNumber = (int)r[c];
                        break;
                    }
                }
            }
            // A zero maximum means no serial exists yet, so the result starts at 000001. Otherwise
            // the result is the maximum plus one with no padding: a maximum of 42 gives 43, not
            // 000043.
            if (beginNumber == 0)
            {
                retString = "000001";
            }
            else
            {
                beginNumber++;
                retString = beginNumber.ToString();
            }
            return retString;

        }



        /// <summary>
        /// Fetches three numbers: the plan sheet ID and plan date-sheet ID (type PP) and the
        /// purchase-record sheet ID (type JD). The helpers open their own connections from Global,
        /// so these calls do not use sqlConn or sqlCmd.
        /// </summary>
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                pchPlanSheetId = getNewSheetIdByProcedure("PP");
                debugLog.displayLog("取到的采购计划新单号：" + pchPlanSheetId, "");
                du += "取到的采购计划新单号：" + pchPlanSheetId;
                pchPlanSheetDateId = getNewDateSheetByProcedure("PP");
                debugLog.displayLog("取到的采购计划开单号：" + pchPlanSheetDateId, "");

            }
            catch (Exception e)
            {
                debugLog.displayLog("取采购计划新单号或者取采购计划开单号出现异常：" + e.Message, "");
                throw new Exception("取采购计划新单号或者取采购计划开单号出现异常:" + e.Message);
            }
            // If either plan number is empty, the stage stops before the record number is fetched,
            // and jOrder is left unchanged.
            if (pchPlanSheetId.Equals("") || pchPlanSheetDateId.Equals(""))
            {
                debugLog.displayLog("采购计划生成的新单号为空。。。", "");
                throw new Exception("采购计划生成的新单号为空。。。");
            }
            try
            {
                pchOrdTmpSheetId = getNewSheetIdByProcedure("JD");
                debugLog.displayLog("取到的采购记录新单号：" + pchOrdTmpSheetId, "");
                du += " 取到的采购记录新单号：" + pchOrdTmpSheetId;
            }
            catch (Exception e)
            {
                debugLog.displayLog("取采购记录新单号出现异常：" + e.Message, "");
                throw new Exception("取采购记录新单号出现异常:" + e.Message);
            }
            if (pchOrdTmpSheetId.Equals(""))
            {
                debugLog.displayLog("采购记录生成的新单号为空。。。", "");
                throw new Exception("采购记录生成的新单号为空。。。");
            }
            // These keys are written only after all three checks pass, so the stage's SQL
            // templates can then substitute them.
            jOrder["planSheetId"] = pchPlanSheetId;
            jOrder["planSheetDateId"] = pchPlanSheetDateId;
            jOrder["ordTmpSheetId"] = pchOrdTmpSheetId;

        }


        /// <summary>
        /// The receiving stage follows the same pattern with sheet type YAJ; jOrder gains
        /// transSheetId only when the number is non-empty.
        /// </summary>
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                pchTransSheetId = getNewSheetIdByProcedure("YAJ");
                debugLog.displayLog("取到的收货管理新单号：" + pchTransSheetId, "");
                du += "  取到的收货管理新单号：" + pchTransSheetId;
            }
            catch (Exception e)
            {
                debugLog.displayLog("取收货管理新单号出现异常：" + e.Message, "");
                throw new Exception("取收货管理新单号出现异常:" + e.Message);
            }
            if (pchTransSheetId.Equals(""))
            {
                debugLog.displayLog("取收货管理新单号为空。。。", "");
                throw new Exception("取收货管理新单号为空。。。");
            }
            jOrder["transSheetId"] = pchTransSheetId;
        }

        public override bool IsEnterPchRejected(JObject jOrder,bool isRejectedCheck,bool isCheck, Log debugLog)
        {
            // The stage is entered when at least one of the four rejection templates is
            // configured, and all four empty gives false. Neither jOrder nor the two flags affect
            // the result.
            return !(SysConfigRequest.Instance.SqlStrForInsertPchRejectedOrder.Equals("")
                && SysConfigRequest.Instance.SqlStrForInsertPchRejectedDetail.Equals("")
                && SysConfigRequest.Instance.SqlStrForUpdatePchRejectedOrder.Equals("")
                && SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail.Equals(""));
        }
        /// <summary>
        /// The rejection stage uses sheet type RJ, stores the number as rejectedSheetId and applies
        /// the same empty check.
        /// </summary>
        public override void BeforePchRejected(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                pchRejectedSheetId = getNewSheetIdByProcedure("RJ");
                debugLog.displayLog("取到的验收管理新单号：" + pchRejectedSheetId, "");
                du += "  取到的验收管理新单号：" + pchRejectedSheetId;
            }
            catch (Exception e)
            {
                debugLog.displayLog("取验收管理新单号出现异常：" + e.Message, "");
                throw new Exception("取收货管理新单号出现异常:" + e.Message);
            }
            if (pchRejectedSheetId.Equals(""))
            {
                debugLog.displayLog("验收管理新单号为空。。。", "");
                throw new Exception("验收管理新单号为空。。。");
            }
            jOrder["rejectedSheetId"] = pchRejectedSheetId;
        }


        public override bool IsEnterPchLastCheck(JObject jOrder, Log debugLog)
        {
            // Applies the same rule as IsEnterPchRejected to the four final-check (Sht) templates;
            // the other-item templates do not count here.
            return !(SysConfigRequest.Instance.SqlStrForInsertPchShtOrder.Equals("")
                && SysConfigRequest.Instance.SqlStrForInsertPchShtDetail.Equals("")
                && SysConfigRequest.Instance.SqlStrForUpdatePchShtOrder.Equals("")
                && SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail.Equals(""));
        }

        public override void BeforePchLastCheck(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // Both the sheet ID and the date-sheet ID use sheet type JH.
                pchShtSheetId = getNewSheetIdByProcedure("JH");
                pchShtSheetDateId = getNewDateSheetByProcedure("JH");
                debugLog.displayLog("取到的进货新单号：" + pchShtSheetId, "");
                debugLog.displayLog("取到的进货新开单号：" + pchShtSheetDateId, "");
                du += "  取到的进货新单号：" + pchShtSheetId;
            }
            catch (Exception e)
            {
                debugLog.displayLog("取进货新单号出现异常：" + e.Message, "");
                throw new Exception("取进货新单号出现异常:" + e.Message);
            }
            // Only the sheet ID is tested here, so an empty date-sheet ID still reaches jOrder.
            if (pchShtSheetId.Equals(""))
            {
                debugLog.displayLog("验收管理新单号为空。。。", "");
                throw new Exception("验收管理新单号为空。。。");
            }
            jOrder["shtSheetId"] = pchShtSheetId;
            jOrder["shtSheetDateId"] = pchShtSheetDateId;
        }

        /// <summary>
        /// Runs the final-check templates through the caller's sqlCmd in a fixed order: the header
        /// insert once; then, for each entry of jOrder["details"], the detail insert, other-item
        /// insert, detail update and other-item update; then the header update last. A null or
        /// empty template is skipped. The return value is the row count of the header insert alone,
        /// or 0 when that template is not set.
        /// </summary>
        public override int proOrderInsertForPchLastCheck(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            string sqlstrForPchShtOrder = SysConfigRequest.Instance.SqlStrForInsertPchShtOrder;
            string sqlstrForPchShtOrderItem = SysConfigRequest.Instance.SqlStrForInsertPchShtDetail;
            string sqlstrForPchShtOtherItem = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;

            string sqlstrForPchOrderUpd = SysConfigRequest.Instance.SqlStrForUpdatePchShtOrder;
            string sqlstrForPchOrderItemUpd = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
            string sqlstrForPchOtherItemUpd = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;

            // These are working copies. Each is filled by JsonProcess.replaceStr and then reset to
            // its raw template, so the next detail is substituted from the placeholders again and
            // not from the previous detail's values.
            string ss = sqlstrForPchShtOrder;
            string si = sqlstrForPchShtOrderItem;
            string os = sqlstrForPchShtOtherItem;

            string ou = sqlstrForPchOrderUpd;
            string su = sqlstrForPchOrderItemUpd;
            string ru = sqlstrForPchOtherItemUpd;

            int result = 0;
            // The order must carry an orderId that converts to int; here it appears only in log
            // and error text.
            int orderId = (int)jOrder["orderId"];
            if (!string.IsNullOrEmpty(sqlstrForPchShtOrder))
            {

                // The header template is filled from the order alone (a null detail), because
                // there is one header row per order.
                ss = JsonProcess.replaceStr(ss, jOrder, null, "进货管理 汇总插入");

                try
                {
                    result = SqlProcessor.ExecuteCommd(ss, sqlCmd);
                }
                catch (Exception ce)
                {
                    debugLog.displayLog("插入进货汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "");
                    // The thrown message includes the substituted SQL, so the failing statement
                    // can be read back from the error.
                    throw new Exception("插入进货汇总表时出现异常 具体是：" + ce.Message + "当前执行的sql是：" + ss);
                }
                ss = sqlstrForPchShtOrder;
            }
            // Each element of details must be a JSON object that has a drugCode; the code is read
            // first so that error text can name the item.
            foreach (JObject jDetail in jOrder["details"])
            {
                string drugCode = jDetail["drugCode"].ToString();
                if (!string.IsNullOrEmpty(sqlstrForPchShtOrderItem))
                {
                    // Detail templates are filled from both the order and the current detail.
                    si = JsonProcess.replaceStr(si, jOrder, jDetail, "进货管理 明细插入");
                    try
                    {
                        SqlProcessor.ExecuteCommd(si, sqlCmd);
                    }
                    catch (Exception ce)
                    {
                        debugLog.displayLog("插入进货明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "");
                        throw new Exception("插入进货明细表时出现异常 具体是：" + ce.Message + "当前执行的sql是：" + si);
                    }
                    si = sqlstrForPchShtOrderItem;
                }
                if (!string.IsNullOrEmpty(sqlstrForPchShtOtherItem))
                {
                    os = JsonProcess.replaceStr(os, jOrder, jDetail, "进货管理 其它明细插入");
                    try
                    {
                        SqlProcessor.ExecuteCommd(os, sqlCmd);
                    }
                    catch (Exception ce)
                    {
                        debugLog.displayLog("插入进货其它明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "");
                        throw new Exception("插入进货其它明细表时出现异常 具体是：" + ce.Message + "当前执行的sql是：" + os);
                    }
                    os = sqlstrForPchShtOtherItem;
                }
                if (!string.IsNullOrEmpty(sqlstrForPchOrderItemUpd))
                {
                    su = JsonProcess.replaceStr(su, jOrder, jDetail, "进货管理 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(su, sqlCmd);
                    }
                    catch (Exception ce)
                    {
                        debugLog.displayLog("更新进货明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "");
                        throw new Exception("更新进货明细表时出现异常 具体是：" + ce.Message + "当前执行的sql是：" + su);
                    }
                    su = sqlstrForPchOrderItemUpd;
                }
                if (!string.IsNullOrEmpty(sqlstrForPchOtherItemUpd))
                {
                    ru = JsonProcess.replaceStr(ru, jOrder, jDetail, "进货管理 其它明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(ru, sqlCmd);
                    }
                    catch (Exception ce)
                    {
                        debugLog.displayLog("更新进货其它明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "");
                        throw new Exception("更新进货其它明细表时出现异常 具体是：" + ce.Message + "当前执行的sql是：" + ru);
                    }
                    ru = sqlstrForPchOtherItemUpd;
                }
            }
            if (!string.IsNullOrEmpty(sqlstrForPchOrderUpd))
            {
                // The header update runs once, after the detail loop, and is filled from the order
                // alone.
                ou = JsonProcess.replaceStr(ou, jOrder, null, "进货管理 汇总更新");
                sqlCmd.CommandText = ou;
                try
                {
                    SqlProcessor.ExecuteCommd(ou, sqlCmd);
                }
                catch (Exception ce)
                {
                    debugLog.displayLog("更新进货汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "");
                    throw new Exception("更新进货汇总表时出现异常 具体是：" + ce.Message + "当前执行的sql是：" + ou);
                }
                ou = sqlstrForPchOrderUpd;
            }
            return result;
        }
        public override string getOfficialDbName()
        {
            // Connects to the master database on the local SQL Server instance (server ".") and
            // picks one database by inspecting it; the candidates are the databases that contain a
            // user table named SalShtChk.
            String connStr = string.Format("server={0};database={1};uid={2};pwd={3};Trusted_Connection=Yes", ".", "master", "sa", "");
            SqlConnection conn = new SqlConnection(connStr);
            string dbName = "";
            if (conn.State == System.Data.ConnectionState.Closed)
            {
                try
                {
                    conn.Open();
                    ArrayList dblist = new ArrayList();
                    ArrayList listAll = new ArrayList();
                    ArrayList list11 = new ArrayList();
                    DataTable da = new DataTable();
                    // Every name listed from sysdatabases becomes a candidate to probe.
                    SqlDataAdapter adapter = new SqlDataAdapter("select name from master..sysdatabases where status>=0", conn);
                    lock (adapter)
                        adapter.Fill(da);
                    foreach (DataRow dr in da.Rows)
                    {
                        dblist.Add(dr["name"]);
                    }
                    foreach (string item in dblist)
                    {
                        // The name is bracket-quoted with each ] doubled, so a name containing ]
                        // still forms one identifier. The count is 1 exactly when SalShtChk exists
                        // there as a user table.
                        String sql = string.Format("Select COUNT(*) from [{0}]..sysObjects Where xtype='U'and [name]<>'dtproperties' and name='SalShtChk'", item.Replace("]", "]]"));
                        DataTable tb= new DataTable();
                        lock (adapter)
                            new SqlDataAdapter(sql, conn).Fill(tb);
                        foreach (var item1 in tb.Rows)
                        {
                            if (((DataRow)item1)[0].ToString().Equals("1"))
                            {
                                listAll.Add(item);
                            }
                        }
                    }
                    // With two or more candidates, the rules are tried in turn: the single
                    // database with SalShtChk rows dated today; otherwise the only one left after
                    // dropping names that contain lx; otherwise the one whose SalShtChk has the
                    // most rows.
                    if (listAll.Count > 1)
                    {
                        foreach (string item in listAll)
                        {
                            // Matches rows whose combined Sdate and sTime fall on today's date on
                            // the server.
                            String sql = string.Format("select COUNT(*) from [{0}]..SalShtChk where datediff(day,Sdate+sTime,getdate())=0", item.Replace("]", "]]"));
                            DataTable tb = new DataTable();
                            lock (adapter)
                                new SqlDataAdapter(sql, conn).Fill(tb);
                            foreach (DataRow dr in tb.Rows)
                            {
                                if (int.Parse((dr[0] == null ? "0" : dr[0].ToString())) > 0)
                                {
                                    list11.Add(item);
                                }
                            }
                        }
                        // Exactly one database active today wins; zero or several fall through to
                        // the next rule.
                        if (list11.Count == 1)
                        {
                            dbName = list11[0].ToString();
                        }
                        else
                        {
                            // After RemoveAt(i), stepping i back keeps the name that shifted into
                            // slot i from being skipped.
                            for (int i = 0; i < listAll.Count; i++)
                            {
                                if (listAll[i].ToString().Contains("lx"))
                                {
                                    listAll.RemoveAt(i);
                                    i--;
                                }
                            }
                            if (listAll.Count == 1) dbName = listAll[0].ToString();
                            else
                            {
                                // Only a strictly larger count replaces the current pick, so ties
                                // keep the earlier database, and if every count is 0 the first
                                // remaining one wins. For example, counts 5, 9, 9 pick the second.
                                int tmpCount = 0; int tmpi = 0;
                                for (int i = 0; i < listAll.Count; i++)
                                {
                                    var item = listAll[i].ToString();
                                    String sql = string.Format("select COUNT(*) from [{0}]..SalShtChk", item.Replace("]", "]]"));
                                    DataTable tb = new DataTable();
                                    lock (adapter)
                                        new SqlDataAdapter(sql, conn).Fill(tb);
                                    int count = int.Parse((tb.Rows[0][0] == null ? "0" : tb.Rows[0][0].ToString()));
                                    if (count > tmpCount)
                                    {
                                        tmpCount = count;
                                        tmpi = i;
                                    }
                                }
                                dbName = listAll[tmpi].ToString();
                            }
                        }
                    }
                    else
                    {
                        // A single candidate is used as it is. With none, the indexing throws, and
                        // the catch below reports it and returns an empty string.
                        dbName= listAll[0].ToString();
                    }

                    return dbName;
                }
                catch (Exception e)
                {
                    // Any failure, including a refused connection, is uploaded as a store error
                    // log and reported to the caller as an empty string.
                    SqlProcessor.uploadStoreErrorLog(e.Message.ToString(), "getOfficialDbName");
                    return "";
                }
                finally
                {
                    conn.Close();
                }
            }
            return null;
        }

        protected override string GetSqlforNewDrugCode()
        {
            // This is the query getSysSerialID uses: the largest SysSerialID in bsgoods read as an
            // int, with NULL counted as 0.
            string sqlStr = "Select Max(Cast(IsNull(SysSerialID,'0') as int)) SysSerialID from bsgoods";
            return sqlStr;
        }
        /// <summary>
        /// Prepares the first-time drug record in requstObj["data"] for proCreatDrugInfo by
        /// flattening its sorts list into top-level keys and making sure it has a drugCode. The
        /// record is changed in place. Returns false, after logging and uploading an error, when
        /// data is missing or not an object, the sorts cannot be read, the code SQL is not
        /// configured, or no code results.
        /// </summary>
        public override bool InitDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            bool ret = true;
            if (requstObj == null || requstObj["data"] == null || !(requstObj["data"] is JObject))
            {
                ret = false;
                debugLog.displayLog("socket收到的药品首营资料信息为空", "[异常]");
                Dictionary<string, object> retDic = new Dictionary<string, object>();
                retDic["drugCode"] = "";
                SqlProcessor.uploadStoreErrorLog("socket收到的药品首营资料信息为空", "proRemoteOrder");
                return ret;
            }
            JObject jCreatSpecOrder = (JObject)requstObj["data"];

            //增加对于sorts的处理
            debugLog.displayLog("开始进行商品属性类别列表的处理","");
            try
            {
                // Both order references are blanked before any template sees the record.
                jCreatSpecOrder["goInnerOrderId"] = "";
                jCreatSpecOrder["goOrderId"] = "";
                if (jCreatSpecOrder["sorts"] != null)
                {
                    int index = 0;
                    // Each sort becomes two keys named after its sortListId: {sortListId:"3",
                    // sortId:"12", sortName:"A"} gives sortId_3 = "12" and sortName_3 = "A". A
                    // missing sortListId yields the key sortId_, while a missing sortId or
                    // sortName throws and is handled by the catch below. index moves in step with
                    // the loop.
                    foreach(JToken Obj in jCreatSpecOrder["sorts"])
                    {
                        jCreatSpecOrder["sortId_" + jCreatSpecOrder["sorts"][index]["sortListId"]?.ToString()]
                            = jCreatSpecOrder["sorts"][index]["sortId"].ToString();
                        jCreatSpecOrder["sortName_" + jCreatSpecOrder["sorts"][index]["sortListId"]?.ToString()]
                              = jCreatSpecOrder["sorts"][index]["sortName"].ToString();
                        index++;
                    }
                }
            }
            catch (Exception e)
            {
                ret = false;
                string errInfo = string.Format("新建首营属性类别列表的处理失败 错误为:{0}", e.Message.ToString());
                debugLog.displayLog(errInfo, "[异常]");
                Dictionary<string, object> retDic = new Dictionary<string, object>();
                retDic["drugCode"] = "";
                SqlProcessor.uploadStoreErrorLog(errInfo, "proRemoteOrder");
                return ret;
            }
            debugLog.displayLog("商品属性类别列表的处理完成,开始生成新的drugCode","");
            try
            {
                string sqlForGetDrugInfoCode = SysConfigRequest.Instance.SqlStrForNewDrugCode;
                // The code SQL must be configured even when the request already carries a
                // drugCode.
                if (string.IsNullOrWhiteSpace(sqlForGetDrugInfoCode))
                {
                    ret = false;
                    string errInfo = string.Format("新建首营获取的商品编码sql为空");
                    debugLog.displayLog(errInfo, "[异常]");
                    Dictionary<string, object> retDic = new Dictionary<string, object>();
                    retDic["drugCode"] = "";
                    SqlProcessor.uploadStoreErrorLog(errInfo, "proRemoteOrder");
                    return ret;
                }
                // A supplied drugCode is kept. Only a missing or empty one is generated, by
                // running the template after it has been filled from the record.
                if(jCreatSpecOrder["drugCode"] == null || jCreatSpecOrder["drugCode"].ToString().Equals(""))
                {
                    string codeResult = "";
                    sqlForGetDrugInfoCode = JsonProcess.replaceStr(sqlForGetDrugInfoCode, jCreatSpecOrder, null, "药品首营新增首营药品编码");
                    debugLog.displayLog("准备生成新的drugCode, 运行的sql为: " + sqlForGetDrugInfoCode,"");
                    codeResult = GetResultStrinFormSQL(sqlForGetDrugInfoCode);
                    jCreatSpecOrder["drugCode"] = codeResult;
                }

                // Checked again because the query can itself return an empty result.
                if (jCreatSpecOrder["drugCode"] == null || jCreatSpecOrder["drugCode"].ToString().Equals(""))
                {
                    ret = false;
                    string errInfo = string.Format("新建首营获取的商品编码为空");
                    debugLog.displayLog(errInfo, "");
                    Dictionary<string, object> retDic = new Dictionary<string, object>();
                    retDic["drugCode"] = "";
                    SqlProcessor.uploadStoreErrorLog(errInfo, "proRemoteOrder");
                    return ret;
                }
                ret = true;
                debugLog.displayLog("药品首营新增首营药品编码为: " + jCreatSpecOrder["drugCode"].ToString(), "");
            }
            catch (Exception e)
            {
                ret = false;
                string errInfo = string.Format("新建首营获取的商品编码出错 错误为:{0}", e.Message.ToString());
                debugLog.displayLog(errInfo, "");
                Dictionary<string, object> retDic = new Dictionary<string, object>();
                retDic["drugCode"] = "";
                SqlProcessor.uploadStoreErrorLog(errInfo, "proRemoteOrder");
                return ret;
            }
            return ret;
        }

        public override bool CheckDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            // No checks are made, so every request is accepted.
            bool ret = true;
            return ret;
        }

        public override bool proCreatDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            // Inserts the record prepared by InitDrugInfo inside its own transaction, on a
            // connection from SqlProcessor.getSqlConForOrderSync. It assigns a system serial,
            // refuses the record if the existence query returns any row, then runs the create
            // template and commits. Returns true only when the insert affects at least one row;
            // each exception path rolls back, closes the connection and throws.
            bool ret = false;
            string sysNewSerialID = "";
            // Fixed at 1, so whether the serial step runs depends only on the create template
            // being set.
            int needCheckNo = 1;
            string du = "";

            // Cast without a null check; InitDrugInfo is the method here that validates data.
            JObject jCreatSpecOrder = (JObject)requstObj["data"];

            string sqlstrtocreate = SysConfigRequest.Instance.SqlStrForCreateDrugInfo;
            string sqlstrForDrugInfoCode = SysConfigRequest.Instance.SqlStrForDrugInfoCode;

            Dictionary<string, object> retDic = new Dictionary<string, object>();
            retDic["drugCode"] = "";

            IDbConnection sqlConn = null;
            IDbCommand sqlCmd = null;

            SqlProcessor.getSqlConForOrderSync(ref sqlConn, ref sqlCmd);
            // Every statement below shares this transaction through sqlCmd, and it is committed
            // once, after the insert.
            IDbTransaction sqlTran = sqlConn.BeginTransaction();
            sqlCmd.Transaction = sqlTran;

            if (needCheckNo != 0 && !sqlstrtocreate.Equals(""))
            {
                try
                {
                    // getSysSerialID reads through SqlProcessor.readDataSetDataFromDB, not through
                    // sqlCmd.
                    sysNewSerialID = getSysSerialID();
                    debugLog.displayLog("取到的系统编码：" + sysNewSerialID, "");
                    du += "  取到的系统编码：" + sysNewSerialID;
                }
                catch (Exception e)
                {
                    debugLog.displayLog("取系统编码出现异常：" + e.Message, "");
                    try { sqlTran.Rollback(); } catch (Exception) { }
                    sqlConn.Close();
                    throw new Exception("取系统编码出现异常：" + e.Message);
                }
                // Stored as SysSerialId so the existence and create templates can substitute it.
                jCreatSpecOrder["SysSerialId"] = sysNewSerialID;
            }

            //检查是否存在
            try
            {
                if (!sqlstrForDrugInfoCode.Equals(""))
                {
                    sqlstrForDrugInfoCode = JsonProcess.replaceStr(sqlstrForDrugInfoCode, jCreatSpecOrder, null, "药品首营资料创建");
                    sqlCmd.CommandText = sqlstrForDrugInfoCode;
                    IDataReader reader = sqlCmd.ExecuteReader();
                    // Any returned row means the code already exists. The reader is closed before
                    // throwing, and again after the loop when no row came back.
                    while (reader.Read())
                    {
                        reader.Close();
                        debugLog.displayLog("创建的药品首营资料编码已存在 返回的drugCode：" + retDic["drugCode"].ToString(), "");
                        throw new Exception("插入的商品表已经存在这个编码" + retDic["drugCode"].ToString());
                    }
                    reader.Close();
                }
            }
            catch (Exception e)
            {
                debugLog.displayLog("查询编码是否存在出现异常 异常信息是：" + jCreatSpecOrder.ToString(), "");
                try { sqlTran.Rollback(); } catch (Exception) { }
                sqlConn.Close();
                throw e;
            }

            try
            {
                sqlstrtocreate = JsonProcess.replaceStr(sqlstrtocreate, jCreatSpecOrder, null, "药品首营资料创建");
                sqlCmd.CommandText = sqlstrtocreate;
                int resCommd = 0;
                try
                {
                    resCommd = sqlCmd.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    debugLog.displayLog("创建药品首营资料异常 异常信息是：" + jCreatSpecOrder.ToString(), "");
                    throw e;
                }
                // Zero affected rows is only logged: the transaction still commits and the method
                // returns false.
                if (resCommd <= 0)
                {
                    debugLog.displayLog("创建药品首营资料未创建成功 药品信息是：" + jCreatSpecOrder.ToString(), "");
                }
                else
                {
                    ret = true;
                }
                // A failed commit also lands in the catch below, which then attempts a rollback.
                sqlTran.Commit();
            }
            catch (Exception e)
            {
                Console.WriteLine("Commit Exception Type: {0}", e.GetType());
                Console.WriteLine("  Message: {0}", e.Message);
                debugLog.displayLog(e.Message, "");
                SqlProcessor.uploadStoreErrorLog("创建药品首营资料出现异常 开始回滚：" + e.Message, "proCreatDrugInfo");
                // A failing rollback is logged and uploaded, and the original error is still
                // thrown afterwards.
                try
                {
                    sqlTran.Rollback();
                }
                catch (Exception e2)
                {
                    Console.WriteLine("Rollback Exception Type: {0}", e2.GetType());
                    Console.WriteLine("  Message: {0}", e2.Message);
                    debugLog.displayLog(e.Message, "");
                    SqlProcessor.uploadStoreErrorLog("创建药品首营资料回滚出现异常：" + e.Message, "proCreatDrugInfo");
                }

                //失败
                ret = false;
                throw new Exception(e.Message);
            }
            finally
            {
                // The earlier failure paths close the connection themselves, because they lie
                // outside this try block.
                if (sqlConn != null)
                {
                    sqlConn.Close();
                }
            }
            return ret;
        }
    }
}
