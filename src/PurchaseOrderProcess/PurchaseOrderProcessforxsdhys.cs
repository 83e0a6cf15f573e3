/*
 * Implements purchase-order overrides in which new sheet numbers come from the stored procedure
 * p_ins_no. proOrderBeforeInsert fills in a default warehouse when the order has none and stores
 * the operator and warehouse signs in the order JSON. The BeforePchPlan, BeforeOrdTmp,
 * BeforePchTrans and BeforePchRejected hooks pass those signs, with a number-type name, to
 * getHYSNewSheetIdByProcedure. They write the returned numbers into inherited fields, the order
 * and its details. The rejected-receipt path runs only when configuration holds at least one of
 * four SQL templates, applied to the header first, then to each detail, then to the header again.
 * getOfficialDbName chooses the working database by its retail tables.
 */
using System;
using System.Collections;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using MySql.Data.MySqlClient;
using MySql.Data;
using System.Data.Odbc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StoreManager.PurchaseOrderProcess
{
    /// <summary>
    /// Declares no fields of its own; sheet numbers go into fields inherited from the base class.
    /// </summary>
    class PurchaseOrderProcessforxsdhys:PurchaseOrderProcessBase
    {

        #region hys专用

        /// <summary>
        /// Looks up one value by kind: "DbSign" is the sign of the database linked to store Id,
        /// "OprSign" the operator's sign, and "WareName" the store name. "WareId" is described
        /// below and ignores Id. Single quotes in Id are doubled so the value stays inside its
        /// string literal. Any other kind leaves the SQL empty.
        /// </summary>
        public String getSign(String Id,String signtype,IDbCommand sqlCmd) {
            string Sql = "";
            if (signtype == "DbSign")
            {
                Sql = string.Format("select a.sign from dbinfo a left join store b on a.database_id=b.database_id where b.store_id='{0}'", Id.Trim().Replace("'", "''"));
            }
            else if (signtype == "OprSign")
            {
                Sql = string.Format("select sign from operator where operator_id = '{0}'", Id.Trim().Replace("'", "''"));
            }
            else if (signtype == "WareId")
            {
                // Counts stock_remain rows per store whose str_in_date falls within the last two
                // months and returns the store with the highest count.
                Sql = string.Format("SELECT top 1 t.store_id FROM (SELECT  stock_remain_id,store_id FROM stock_remain where str_in_date > DATEADD(m,-2,GETDATE()) ) t GROUP BY t.store_id ORDER BY COUNT(t.stock_remain_id)desc");
            }
            else if (signtype == "WareName")
            {
                Sql = string.Format("select store_name from store where store_id='{0}'", Id.Trim().Replace("'", "''"));
            }
            return GetResultStrinFormSQL(Sql, sqlCmd);
        }

        public String getHYSNewSheetIdByProcedure(string OprSign, string DbSign, string InsName) 
        {
            string NewSheetId = "";
            IDbConnection conn = null;
            try
            {
                if (Global.getSqlConnString().Contains("Provider=SQLOLEDB;"))
                {
                    global::System.Data.OleDb.OleDbConnection tempconn = null;
                    tempconn = new global::System.Data.OleDb.OleDbConnection(Global.getSqlConnString());
                    conn = tempconn;
                    global::System.Data.OleDb.OleDbCommand mysql = new global::System.Data.OleDb.OleDbCommand();
                    mysql.CommandText = "[p_ins_no]";
                    mysql.Connection = tempconn;
                    mysql.CommandType = global::System.Data.CommandType.StoredProcedure;

                    mysql.Parameters.Add("@OprSign", global::System.Data.OleDb.OleDbType.VarChar, 10).Value = OprSign;
                    mysql.Parameters.Add("@DbSign", global::System.Data.OleDb.OleDbType.VarChar, 10).Value = DbSign;
                    mysql.Parameters.Add("@InsName", global::System.Data.OleDb.OleDbType.VarChar, 20).Value = InsName;
                    // @BillId is an output parameter; its value is read only after ExecuteNonQuery
                    // has returned.
                    mysql.Parameters.Add("@BillId", global::System.Data.OleDb.OleDbType.VarChar, 20).Direction = global::System.Data.ParameterDirection.Output;

                    tempconn.Open();
                    mysql.ExecuteNonQuery();
                    NewSheetId = mysql.Parameters["@BillId"].Value.ToString();
                }
                else
                {
                    global::System.Data.SqlClient.SqlConnection tempconn = null; 
                    tempconn = new global::System.Data.SqlClient.SqlConnection(Global.getSqlConnString());
                    conn = tempconn;
                    global::System.Data.SqlClient.SqlCommand mysql = new global::System.Data.SqlClient.SqlCommand();
                    mysql.CommandText = "[p_ins_no]";
                    mysql.Connection = tempconn;
                    mysql.CommandType = global::System.Data.CommandType.StoredProcedure;

                    mysql.Parameters.Add("@OprSign", global::System.Data.SqlDbType.VarChar, 10).Value = OprSign;
                    mysql.Parameters.Add("@DbSign", global::System.Data.SqlDbType.VarChar, 10).Value = DbSign;
                    mysql.Parameters.Add("@InsName", global::System.Data.SqlDbType.VarChar, 20).Value = InsName;
                    mysql.Parameters.Add("@BillId", global::System.Data.SqlDbType.VarChar, 20).Direction = global::System.Data.ParameterDirection.Output;

                    tempconn.Open();
                    mysql.ExecuteNonQuery();
                    NewSheetId = mysql.Parameters["@BillId"].Value.ToString();
                }
                return NewSheetId.ToUpper();
            }
            catch (System.Data.SqlClient.SqlException err)
            {
                throw new Exception(err.Message, err);
            }
            finally
            {
                if (conn != null)
                    conn.Close();
            }
        }

        /// <summary>
        /// Runs before the order is inserted and prepares the signs that every later number request
        /// needs. When wareId is empty, a default warehouse id and its name are fetched with
        /// getSign and written into the order. The operator sign is looked up from opId and the
        /// database sign from wareId. Both are stored as OprSign and DbSign, which the later
        /// Before* hooks read back from the order.
        /// </summary>
        public override void proOrderBeforeInsert(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, ref JToken tempData, Log debugLog)
        {
            string wareId="";
            string wareName = "";
            if (jOrder["wareId"].ToString() == null || jOrder["wareId"].ToString().Equals(""))
            {
                // wareId is still empty here, which is harmless because the WareId lookup ignores
                // its Id; the name lookup that follows uses the id just found.
                wareId = getSign(wareId, "WareId", sqlCmd);
                wareName = getSign(wareId, "WareName", sqlCmd);
                debugLog.displayLog("获得默认仓库ID：" + wareId, "");
                debugLog.displayLog("获得默认仓库名：" + wareName, "");
                jOrder["wareId"] = wareId;
                jOrder["wareName"] = wareName;
            }
            string OprSign = "";
            string DbSign = "";
            OprSign = getSign(jOrder["opId"].ToString(), "OprSign", sqlCmd);
            // Reads jOrder["wareId"] after any default was written, so the database sign follows
            // the defaulted warehouse.
            DbSign = getSign(jOrder["wareId"].ToString(), "DbSign", sqlCmd);
            jOrder["OprSign"] = OprSign;
            jOrder["DbSign"] = DbSign;
            debugLog.displayLog("仓库Sign：" + DbSign, "");
        }

        /// <summary>
        /// Requests a purchase-plan number with number type "pch_plan_id", keeps it in the
        /// inherited pchPlanSheetId, appends it to au and writes it to planSheetId. Failures and an
        /// empty number are logged and thrown, so the step stops without a number.
        /// </summary>
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                pchPlanSheetId = getHYSNewSheetIdByProcedure(jOrder["OprSign"].ToString(),jOrder["DbSign"].ToString(),"pch_plan_id");
                debugLog.displayLog("取到的采购计划新单号：" + pchPlanSheetId, "");
                au += "取到的采购计划新单号：" + pchPlanSheetId;
            }
            catch (Exception err)
            {
                debugLog.displayLog("取采购计划新单号或者取采购计划开单号出现异常：" + err.Message, "");
                throw new Exception("取采购计划新单号或者取采购计划开单号出现异常:" + err.Message);
            }
            if (pchPlanSheetId.Equals(""))
            {
                debugLog.displayLog("采购计划生成的新单号为空。。。", "");
                throw new Exception("采购计划生成的新单号为空。。。");
            }
            jOrder["planSheetId"] = pchPlanSheetId;
        }

        /// <summary>
        /// Follows the same pattern as BeforePchPlan with number type "PchOrder_id"; the
        /// purchase-record number goes to pchOrdTmpSheetId and to the order's ordTmpSheetId.
        /// </summary>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                pchOrdTmpSheetId = getHYSNewSheetIdByProcedure(jOrder["OprSign"].ToString(), jOrder["DbSign"].ToString(), "PchOrder_id");
                debugLog.displayLog("取到的采购记录新单号：" + pchOrdTmpSheetId, "");
                au = au + " 取到的采购记录新单号：" + pchOrdTmpSheetId;
            }
            catch (Exception err)
            {
                debugLog.displayLog("取采购记录新单号出现异常：" + err.Message, "");
                throw new Exception("取采购记录新单号出现异常:" + err.Message);
            }
            if (pchOrdTmpSheetId.Equals(""))
            {
                debugLog.displayLog("采购记录生成的新单号为空。。。", "");
                throw new Exception("采购记录生成的新单号为空。。。");
            }
            jOrder["ordTmpSheetId"] = pchOrdTmpSheetId;
        }

        /// <summary>
        /// Requests the receipt number with "str_in_bill_id" and stores it in pchTransSheetId and
        /// transSheetId. It then requests a separate "batch_id" number for each detail line, each
        /// through its own procedure call and connection.
        /// </summary>
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                pchTransSheetId = getHYSNewSheetIdByProcedure(jOrder["OprSign"].ToString(), jOrder["DbSign"].ToString(), "str_in_bill_id");
                debugLog.displayLog("取到的收货管理新单号：" + pchTransSheetId, "");
                au = au + "  取到的收货管理新单号：" + pchTransSheetId;
            }
            catch (Exception err)
            {
                debugLog.displayLog("取收货管理新单号出现异常：" + err.Message, "");
                throw new Exception("取收货管理新单号出现异常:" + err.Message);
            }
            if (pchTransSheetId.Equals(""))
            {
                debugLog.displayLog("收货管理生成的新单号为空。。。", "");
                throw new Exception("采购管理生成的新单号为空。。。");
            }
            jOrder["transSheetId"] = pchTransSheetId;

            //给批次表赋值
            JArray details = (JArray)jOrder["details"];
            int count = details.Count();
            for (int j = 0; j < count; j++)
            {
                // Details are numbered in order, and the loop stops at the first line with an
                // empty drugCode, so later lines get no storeBatchId. Example: codes A, B, "", C
                // give batch numbers to A and B only.
                if (!((String)details[j]["drugCode"]).Equals(""))
                {
                    details[j]["storeBatchId"] = getHYSNewSheetIdByProcedure(jOrder["OprSign"].ToString(), jOrder["DbSign"].ToString(), "batch_id");
                }
                else
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Decides from configuration alone and ignores its arguments: the rejected-receipt step
        /// runs when at least one of the four rejected SQL templates is non-empty.
        /// </summary>
        public override bool IsEnterPchRejected(JObject jOrder, bool isRejectedCheck, bool isCheck, Log debugLog)
        {
            return !SysConfigRequest.Instance.SqlStrForInsertPchRejectedOrder.Equals("") ||
                !SysConfigRequest.Instance.SqlStrForInsertPchRejectedDetail.Equals("") ||
                !SysConfigRequest.Instance.SqlStrForUpdatePchRejectedOrder.Equals("") ||
                !SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail.Equals("");
        }


        /// <summary>
        /// Gives each detail line an "exam_id" number in rejectedSheetId. It stops at the first
        /// empty drugCode, the same way as the batch numbering.
        /// </summary>
        public override void BeforePchRejected(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            JArray details = (JArray)jOrder["details"];
            int count = details.Count();
            for (int j = 0; j < count; j++)
            {
                if (!((String)details[j]["drugCode"]).Equals(""))
                {
                    details[j]["rejectedSheetId"] = getHYSNewSheetIdByProcedure(jOrder["OprSign"].ToString(), jOrder["DbSign"].ToString(), "exam_id");
                }
                else
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Writes the rejected receipt with up to four configured templates, skipping each one that
        /// is empty: header insert, then an insert and an update for every detail, then the header
        /// update. JsonProcess.replaceStr fills each template from the order, plus the current
        /// detail for detail statements. Every failure is logged with the order id and rethrown
        /// with the SQL text.
        /// </summary>
        public override int proOrderInsertForPchRejected(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            string sqlInsertOrder = SysConfigRequest.Instance.SqlStrForInsertPchRejectedOrder;
            string sqlInsertDetail = SysConfigRequest.Instance.SqlStrForInsertPchRejectedDetail;
            string sqlUpdateOrder = SysConfigRequest.Instance.SqlStrForUpdatePchRejectedOrder;
            string sqlUpdateDetail = SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail;

            string executeSqlInsertOrder = sqlInsertOrder;
            string executeSqlInsertDetail = sqlInsertDetail;
            string executeSqlUpdateOrder = sqlUpdateOrder;
            string executeSqlUpdateDetail = sqlUpdateDetail;
            // orderId must convert to int; it is used only in the log messages.
            int orderId = (int)jOrder["orderId"];
            int intQueryResult = 0;
            int intResult = 0;//用来返回，记录插入成功的结果


            //插入汇总表
            if (!String.IsNullOrEmpty(sqlInsertOrder))
            {
                executeSqlInsertOrder = JsonProcess.replaceStr(executeSqlInsertOrder, jOrder, null, "验收管理 汇总插入");
                try
                {
                    intQueryResult = SqlProcessor.ExecuteCommd(executeSqlInsertOrder, sqlCmd);
                    intResult = intQueryResult;
                }
                catch (Exception err)
                {
                    debugLog.displayLog("插入验收汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "[异常]");
                    throw new Exception("插入验收汇总表时出现异常 具体是：" + err.Message + "当前执行的sql是：" + executeSqlInsertOrder);
                }
                // Restoring the raw template after use keeps its placeholders for the next fill.
                executeSqlInsertOrder = sqlInsertOrder;
            }

            //插入明细表，更新明细表
            foreach (JObject detail in jOrder["details"])
            {
                string drugCode = detail["drugCode"].ToString();

                if (!String.IsNullOrEmpty(sqlInsertDetail))
                {
                    executeSqlInsertDetail = JsonProcess.replaceStr(executeSqlInsertDetail, jOrder, detail, "验收管理 明细插入");

                    try
                    {
                        intQueryResult = SqlProcessor.ExecuteCommd(executeSqlInsertDetail, sqlCmd);
                        // A detail insert counts toward the result only when there is no header
                        // insert template.
                        if (String.IsNullOrEmpty(sqlInsertOrder) && intQueryResult > 0)
                        {
                            intResult = 1;
                        }
                    }
                    catch (Exception err)
                    {
                        debugLog.displayLog("插入验收明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("插入验收明细表时出现异常 具体是：" + err.Message + "当前执行的sql是：" + executeSqlInsertDetail);
                    }
                    // Resetting matters inside the loop: without it, the second detail would be
                    // substituted into SQL already filled for the first.
                    executeSqlInsertDetail = sqlInsertDetail;
                }

                if (!String.IsNullOrEmpty(sqlUpdateDetail))
                {
                    executeSqlUpdateDetail = JsonProcess.replaceStr(executeSqlUpdateDetail, jOrder, detail, "验收管理 明细更新");
                    try
                    {
                        intQueryResult = SqlProcessor.ExecuteCommd(executeSqlUpdateDetail, sqlCmd);
                    }
                    catch (Exception err)
                    {
                        debugLog.displayLog("更新验收明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("更新验收明细表时出现异常 具体是：" + err.Message + "当前执行的sql是：" + executeSqlUpdateDetail);
                    }
                    executeSqlUpdateDetail = sqlUpdateDetail;
                }
            }

            //更新汇总表
            if (!String.IsNullOrEmpty(sqlUpdateOrder))
            {
                executeSqlUpdateOrder = JsonProcess.replaceStr(executeSqlUpdateOrder, jOrder, null, "验收管理 汇总更新");
                try
                {
                    intQueryResult = SqlProcessor.ExecuteCommd(executeSqlUpdateOrder, sqlCmd);
                }
                catch (Exception err)
                {
                    debugLog.displayLog("更新验收汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "[异常]");
                    throw new Exception("更新验收汇总表时出现异常 具体是：" + err.Message + "当前执行的sql是：" + executeSqlUpdateOrder);
                }
                executeSqlUpdateOrder = sqlUpdateOrder;
            }
            // Returns the header insert's affected-row count when a header template exists;
            // otherwise it returns 1 if any detail insert affected rows, and 0 if none did.
            // Updates never change the result. Example: with no header template, two detail
            // inserts of one row each return 1.
            return intResult;
        }



        /// <summary>
        /// Chooses the working database the same way as the other getOfficialDbName overrides,
        /// keyed on a user table named retail. Activity is measured as the sum of pre_retail and
        /// retail rows.
        /// </summary>
        public override string getOfficialDbName() {
            SqlConnection cnn = new SqlConnection(string.Format("server={0};database={1};uid={2};pwd={3};Trusted_Connection=Yes", ".", "master", "sa", ""));
            string res = "";
            if (cnn.State == ConnectionState.Closed)
            {
                try
                {
                    cnn.Open();

                    ArrayList paths = new ArrayList();
                    ArrayList objPaths = new ArrayList();
                    ArrayList retailPaths = new ArrayList();
                    DataTable dt0 = new DataTable();
                    SqlDataAdapter Bobag = new SqlDataAdapter("select name from master..sysdatabases where status>=0", cnn);
                    lock (Bobag) { Bobag.Fill(dt0); }
                    foreach (DataRow row in dt0.Rows)
                    {
                        paths.Add(row["name"]);
                    }
                    foreach (var path in paths)
                    {
                        if (path.ToString().Equals("master") ||
                            path.ToString().Equals("model") ||
                            path.ToString().Equals("msdb") ||
                            path.ToString().Equals("Northwind") ||
                            path.ToString().Equals("pubs") ||
                            path.ToString().Equals("tempdb"))
                        {
                            continue;
                        }
                        // Bracket quoting with "]" doubled keeps the database name as one
                        // identifier; only a count of exactly 1 marks a candidate.
                        string ComtxtSQL = string.Format("Select COUNT(*) from [{0}]..sysObjects Where xtype='U'and [name]<>'dtproperties' and name='retail'", path.ToString().Replace("]", "]]"));
                        DataTable dt1 = new DataTable();
                        SqlDataAdapter Booga = new SqlDataAdapter(ComtxtSQL, cnn);
                        lock (Bobag) { Booga.Fill(dt1); }
                        foreach (DataRow row in dt1.Rows)
                        {
                            if (row[0].ToString().Equals("1"))
                            {
                                objPaths.Add(path);
                            }
                        }

                    }

                    // With several candidates, a database is chosen if it is the only one with
                    // pre_retail or retail rows whose operator_date is today.
                    if (objPaths.Count > 1)
                    {
                        foreach (var path in objPaths)
                        {
                            string lstsql = string.Format("select(select count(*) from  [{0}]..pre_retail  where datediff(day,operator_date,GETDATE())=0)+(select count(*) from  [{0}]..retail  where datediff(day,operator_date,GETDATE())=0)", path.ToString().Replace("]", "]]"));
                            DataTable dt3 = new DataTable();
                            SqlDataAdapter Boob = new SqlDataAdapter(lstsql, cnn);
                            lock (Bobag) { Boob.Fill(dt3); }
                            foreach (DataRow row in dt3.Rows)
                            {
                                if (int.Parse(row[0] == null ? "0" : row[0].ToString()) > 0)
                                {
                                    retailPaths.Add(path);
                                }
                            }
                        }
                        if (retailPaths.Count == 1)
                        {
                            res = retailPaths[0].ToString();
                        }
                        else
                        {
                            // Names containing "lx" are removed; decrementing i after each removal
                            // rechecks the element that moved into that slot.
                            for (int i = 0; i < objPaths.Count; i++)
                            {
                                if (objPaths[i].ToString().Contains("lx"))
                                {
                                    objPaths.RemoveAt(i);
                                    i--;
                                }
                            }

                            if (objPaths.Count == 1)
                            {
                                res = objPaths[0].ToString();
                            }
                            else
                            {
                                // Any remaining tie goes to the largest combined pre_retail plus
                                // retail row count, with the first database winning on equal
                                // counts. Example: A with 30 plus 20 and B with 10 plus 45 gives
                                // B, 55 against 50.
                                int totalRows = 0;
                                int j = 0;
                                for (int i = 0; i < objPaths.Count; i++)
                                {
                                    string dbname = objPaths[i].ToString();
                                    string lstsql = string.Format("select(select count(*) from  [{0}]..pre_retail)+(select count(*) from  [{0}]..retail)", dbname.Replace("]", "]]"));
                                    DataTable dt3 = new DataTable();
                                    SqlDataAdapter Boob = new SqlDataAdapter(lstsql, cnn);
                                    lock (Bobag) { Boob.Fill(dt3); }
                                    int curRows = int.Parse(dt3.Rows[0][0] == null ? "0" : dt3.Rows[0][0].ToString());
                                    if (curRows > totalRows)
                                    {
                                        totalRows = curRows;
                                        j = i;
                                    }
                                }
                                res = objPaths[j].ToString();
                            }
                        }
                    }
                    else
                    {
                        res = objPaths[0].ToString();
                    }
                    return res;
                }
                catch (Exception err)
                {

                    // Failures are uploaded to the store error log and give an empty name; finally
                    // closes the connection.
                    SqlProcessor.uploadStoreErrorLog(err.Message.ToString(), "getOfficialDbName");
                    return "";
                }
                finally
                {
                    cnn.Close();
                }

            }
            else
            {
                return null;
            }

        }
        #endregion
    }
}
