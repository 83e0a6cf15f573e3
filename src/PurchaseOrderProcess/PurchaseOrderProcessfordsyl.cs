/*
 * Specializes the base purchase-order workflow for one store database. Before a receiving
 * transaction, BeforePchTrans draws receipt numbers from the rukuguaqi table and writes them onto
 * the order as RKDSheetId and RKDId. proOrderInsertForPchTrans then runs the configured SQL
 * templates in a fixed order on the caller's command: header insert, then a detail insert and
 * update for each detail, then a header update. getOfficialDbName scans the local SQL Server
 * instance for the database that holds a jf_jilu table. proCreatDrugInfo writes one drug record
 * inside its own transaction on a connection it opens itself.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.Management;
using System.Net.Sockets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessfordsyl : PurchaseOrderProcessBase
    {
        private int bshid;
        private string machineNum = "101";
        /// <summary>
        /// An instance field that is only ever appended to, so its text grows with each call on the
        /// same object and ends up in the empty-number error message.
        /// </summary>
        private string strForSerialOrder = "";

        /// <summary>
        /// Must run before proOrderInsertForPchTrans, because the insert templates are filled from
        /// the RKDSheetId and RKDId keys that this method sets on jOrder.
        /// </summary>
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // Runs the receipt-number query through the caller's command, so it takes part in
                // whatever connection and transaction that command already carries.
                pchTransSheetId = getNewIdByProcedureForDaSheng(sqlCmd, debugLog);
                debugLog.displayLog("取到的收货单号：" + pchTransSheetId, "");
                strForSerialOrder += "  取到的收货单号：" + pchTransSheetId;
            }
            catch (Exception se)
            {
                debugLog.displayLog("取采购入库单号出现异常：" + se.Message, "");
                // The original exception is reduced to its message, so callers see only this
                // wrapped text.
                throw new Exception("取采购入库单号出现异常:" + se.Message);
            }
            if (pchTransSheetId.Equals(""))
            {
                throw new Exception("取采购入库单号出现异常,采购入库单号为空," + strForSerialOrder);
            }
            jOrder["RKDSheetId"] = pchTransSheetId;
            // Runs the same query a second time with nothing written in between. RKDId gets that
            // result, and pchTransSheetId is left holding this second value rather than the one
            // stored in RKDSheetId.
            pchTransSheetId = getNewIdByProcedureForDaSheng(sqlCmd, debugLog);
            jOrder["RKDId"] = pchTransSheetId;
        }

        /// <summary>
        /// 插收货汇总桌 插收货明细表 更新收货汇总表
        /// </summary>
        /// <param name="sqlConn"></param>
        /// <param name="jOrder"></param>
        public override int proOrderInsertForPchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, bool isRejectedCheck, Log debugLog)
        {
            // Each of the four templates is optional, and an empty or null setting skips its step
            // entirely.
            string SqlStrForInsertPchTransOrder = SysConfigRequest.Instance.SqlStrForInsertPchTransOrder;//插收货汇总
            string SqlStrForInsertPchTransDetail = SysConfigRequest.Instance.SqlStrForInsertPchTransDetail;//插收货明细
            string SqlStrForUpdatePchTransOrder = SysConfigRequest.Instance.SqlStrForUpdatePchTransOrder;//更新收货汇总
            string SqlStrForUpdatePchTransDetail = SysConfigRequest.Instance.SqlStrForUpdatePchTransDetail;//更新收货明细
            // The SqlStr4 to SqlStr7 variables are working copies. Each one is refilled from its
            // template before use and reset afterwards, so every detail starts from the raw
            // placeholders again.
            string SqlStr4 = SqlStrForInsertPchTransOrder;
            string SqlStr5 = SqlStrForInsertPchTransDetail;
            string SqlStr6 = SqlStrForUpdatePchTransOrder;
            string SqlStr7 = SqlStrForUpdatePchTransDetail;
            // The order id is used only in log lines. The cast throws if orderId is missing or not
            // numeric.
            int gridOrderId = (int)jOrder["orderId"];
            // Holds the row count of the last insert that ran, either the header insert or the
            // last detail insert. The update results are ignored, so the method returns 0 when
            // both insert templates are empty.
            int i = 0;
            //插收货汇总表
            if (!string.IsNullOrEmpty(SqlStrForInsertPchTransOrder))
            {
                SqlStr4 = JsonProcess.replaceStr(SqlStr4, jOrder, null, "收货管理 汇总插入");
                try
                {
                    i = SqlProcessor.ExecuteCommd(SqlStr4, sqlCmd);
                }
                catch (Exception ex1)
                {
                    debugLog.displayLog("插入收货汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + gridOrderId, "");
                    throw new Exception("插入收货汇总表时出现异常 具体是：" + ex1.Message + "当前执行的sql是：" + SqlStr4);
                }
                SqlStr4 = SqlStrForInsertPchTransOrder;//恢复，
            }
            // For each detail, the detail insert runs before the detail update, so the update can
            // find the row that was just inserted.
            foreach (JObject gridDetailObj in jOrder["details"])
            {
                string drugCode = gridDetailObj["drugCode"].ToString();
                //插收货明细
                if (!string.IsNullOrEmpty(SqlStrForInsertPchTransDetail))
                {
                    // Both the order and the current detail are passed in, so the template can
                    // draw values from either level.
                    SqlStr5 = JsonProcess.replaceStr(SqlStr5, jOrder, gridDetailObj, "收货管理 明细插入");
                    try
                    {
                        i = SqlProcessor.ExecuteCommd(SqlStr5, sqlCmd);
                    }
                    catch (Exception ex1)
                    {
                        debugLog.displayLog("插入收货明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + gridOrderId + "及药品编码=" + drugCode + "处", "");
                        throw new Exception("插入收货明细表时出现异常 具体是：" + ex1.Message + "当前执行的sql是：" + SqlStr5);
                    }
                    SqlStr5 = SqlStrForInsertPchTransDetail;//恢复，
                }                
                //更新收货明细
                if (!string.IsNullOrEmpty(SqlStrForUpdatePchTransDetail))
                {
                    SqlStr7 = JsonProcess.replaceStr(SqlStr7, jOrder, gridDetailObj, "收货管理 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(SqlStr7, sqlCmd);
                    }
                    catch (Exception ex1)
                    {
                        debugLog.displayLog("更新收货明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + gridOrderId + "及药品编码=" + drugCode + "处", "");
                        throw new Exception("更新收货明细表时出现异常 具体是：" + ex1.Message + "当前执行的sql是：" + SqlStr7);
                    }
                    SqlStr7 = SqlStrForUpdatePchTransDetail;//恢复，
                }
            }
            //更新收货汇总表
            if (!string.IsNullOrEmpty(SqlStrForUpdatePchTransOrder))
            {
                SqlStr6 = JsonProcess.replaceStr(SqlStr6, jOrder, null, "收货管理 汇总更新");
                try
                {
                    SqlProcessor.ExecuteCommd(SqlStr6, sqlCmd);
                }
                catch (Exception ex1)
                {
                    debugLog.displayLog("更新收货汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + gridOrderId, "");
                    throw new Exception("更新收货汇总表时出现异常 具体是：" + ex1.Message + "当前执行的sql是：" + SqlStr6);
                }
                SqlStr6 = SqlStrForUpdatePchTransOrder;//恢复，
            }
            return i;
        }

        /// <summary>
        /// 获取大盛数据库名称
        /// </summary>
        /// <returns></returns>
        public override string getOfficialDbName()
        {
            // Connects to the master database of the local default instance using integrated
            // Windows security.
            SqlConnection mConnection = new SqlConnection(string.Format("server={0};database={1};uid={2};pwd={3};Trusted_Connection=Yes", ".", "master", "sa", ""));
            string official = "";
            // A newly created SqlConnection is always Closed, so this branch is the normal path.
            // The final return is reached only if the state is something else.
            if (mConnection.State == ConnectionState.Closed)
            {
                try
                {
                    mConnection.Open();
                    ArrayList dbList = new ArrayList();
                    ArrayList officialDbList1 = new ArrayList();
                    ArrayList officialDbList2 = new ArrayList();
                    DataTable dt = new DataTable();
                    // Lists every database name on the instance from the legacy sysdatabases view.
                    SqlDataAdapter da = new SqlDataAdapter("select name from master..sysdatabases where status>=0", mConnection);
                    da.Fill(dt);
                    foreach (DataRow dr in dt.Rows)
                    {
                        dbList.Add(dr["name"]);
                    }
                    foreach (string db in dbList)
                    {
                        // Skips the system databases and the classic sample databases so they are
                        // never candidates.
                        if (db == "master" || db == "model" || db == "msdb" || db == "Northwind" || db == "pubs" || db == "tempdb") { continue; }
                        // Counts user tables named jf_jilu in each database. A result of exactly 1
                        // marks that database as a candidate.
                        string sql = string.Format("Select COUNT(*) from [{0}]..sysObjects Where xtype='U'and [name]<>'dtproperties' and name='jf_jilu'", db);
                        DataTable dt1 = new DataTable();
                        SqlDataAdapter da1 = new SqlDataAdapter(sql, mConnection);
                        da1.Fill(dt1);
                        foreach (DataRow dr1 in dt1.Rows)
                        {
                            if (dr1[0].ToString().Equals("1"))
                            {
                                officialDbList1.Add(db);
                            }
                        }
                    }
                    // With more than one candidate, the first tie-breaker keeps only the databases
                    // that have jf_jilu rows whose jilutime falls on the current day.
                    if (officialDbList1.Count > 1)
                    {
                        foreach (string db1 in officialDbList1)
                        {
                            string sql1 = string.Format("select COUNT(*) from [{0}]..jf_jilu  where datediff(day,jilutime,getdate())=0", db1);
                            DataTable dt2 = new DataTable();
                            SqlDataAdapter da2 = new SqlDataAdapter(sql1, mConnection);
                            da2.Fill(dt2);
                            foreach (DataRow dr2 in dt2.Rows)
                            {
                                if (int.Parse(dr2[0] == null ? "0" : dr2[0].ToString()) > 0)
                                {
                                    officialDbList2.Add(db1);
                                }
                            }
                        }
                        // Exactly one database active today decides the result. Zero or several
                        // fall through to the name filter below.
                        if (officialDbList2.Count == 1)
                        {
                            official = officialDbList2[0].ToString();
                        }
                        else
                        {
                            // Removes every candidate whose name contains "lx". The i--
                            // re-examines the index that the next element shifts into, so two such
                            // names in a row are both removed.
                            for (int i = 0; i < officialDbList1.Count; i++)
                            {
                                if (officialDbList1[i].ToString().Contains("lx"))
                                {
                                    officialDbList1.RemoveAt(i);
                                    i--;
                                }
                            }
                            if (officialDbList1.Count == 1)
                            {
                                official = officialDbList1[0].ToString();
                            }
                            else
                            {
                                // Picks the candidate with the most jf_jilu rows, and on a tie the
                                // earlier one wins. For example, counts 5, 9 and 9 pick index 1.
                                // Because temp1 starts at 0, all-zero counts pick the first name.
                                // If the list is now empty, indexing it throws and the catch
                                // returns "".
                                int temp = 0, temp1 = 0;
                                for (int i = 0; i < officialDbList1.Count; i++)
                                {
                                    string dbname = officialDbList1[i].ToString();
                                    string sql2 = string.Format("select COUNT(*) from [{0}]..jf_jilu", dbname);
                                    DataTable dt3 = new DataTable();
                                    SqlDataAdapter da3 = new SqlDataAdapter(sql2, mConnection);
                                    da3.Fill(dt3);
                                    int count = int.Parse(dt3.Rows[0][0] == null ? "0" : dt3.Rows[0][0].ToString());
                                    if (count > temp)
                                    {
                                        temp = count;
                                        temp1 = i;
                                    }
                                }
                                official = officialDbList1[temp1].ToString();
                            }
                        }

                    }
                    else
                    {
                        // Reached with one candidate or none. With none, indexing the empty list
                        // throws, and the catch below logs it and returns an empty string.
                        official = officialDbList1[0].ToString();
                    }
                    return official;
                }
                catch (Exception ex)
                {
                    // Every failure here reports to the store error log and yields "", so callers
                    // must treat an empty name as "not found".
                    SqlProcessor.uploadStoreErrorLog(ex.Message.ToString(), "getOfficialDbName");
                    return "";
                }
                finally
                {
                    mConnection.Close();
                }
            }
            return "";
        }

        /// <summary>
        /// Overrides the base hook by returning the configured SqlStrForUpdatePchShtDetail string.
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            return SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
        }

        /// <summary>
        /// 新增药品
        /// </summary>
        /// <param name="msgId"></param>
        /// <param name="requstObj"></param>
        /// <param name="debugLog"></param>
        /// <returns></returns>
        public override bool proCreatDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            bool ok = false;
            // jDInfo is the same token held inside requstObj, so the keys added below are visible
            // to the caller through the ref parameter.
            JObject jDInfo = (JObject)requstObj["data"];
            string SqlStrForCreateDrugInfo = SysConfigRequest.Instance.SqlStrForCreateDrugInfo;
            // Blanks these two keys so that any template placeholders for them resolve to empty
            // text.
            jDInfo["goInnerOrderId"] = "";
            jDInfo["goOrderId"] = "";
            // Flattens each sort entry into keys named after its sortListId. For example,
            // sortListId 2 with sortId "A1" sets sortId_2 = "A1" and sortName_2. A repeated
            // sortListId overwrites the earlier entry.
            if (jDInfo["sorts"] != null)
            {
                int i = 0;
                foreach (JToken jsorts in jDInfo["sorts"])
                {
                    jDInfo["sortId_" + jDInfo["sorts"][i]["sortListId"]?.ToString()] = jDInfo["sorts"][i]["sortId"].ToString();
                    jDInfo["sortName_" + jDInfo["sorts"][i]["sortListId"]?.ToString()] = jDInfo["sorts"][i]["sortName"].ToString();
                    i++;
                }
            }
            IDbConnection connection = null;
            IDbCommand dbc = null;
            // Opens a connection and command of its own, separate from any order-sync transaction
            // a caller may hold.
            SqlProcessor.getSqlConForOrderSync(ref connection, ref dbc);
            // A new code is always fetched, but it is used only when the incoming drugCode is an
            // empty string.
            string newDrugCode = GetNewDrugCode(debugLog);
            if (jDInfo["drugCode"].ToString().Equals(""))
            {
                jDInfo["drugCode"] = newDrugCode;
            }
            
            IDbTransaction tran = connection.BeginTransaction();
            dbc.Transaction = tran;
            try
            {
                SqlStrForCreateDrugInfo = JsonProcess.replaceStr(SqlStrForCreateDrugInfo, jDInfo, null, "药品首营资料创建");
                dbc.CommandText = SqlStrForCreateDrugInfo;
                int tmp = 0;
                try
                {
                    tmp = dbc.ExecuteNonQuery();
                }
                catch (Exception sqlex)
                {
                    debugLog.displayLog("创建药品首营资料异常 异常信息是：" + jDInfo.ToString(), "");
                    throw sqlex;
                }
                // Zero affected rows makes the method return false, yet the transaction is still
                // committed.
                if (tmp <= 0)
                {
                    debugLog.displayLog("创建药品首营资料未创建成功 药品信息是：" + jDInfo.ToString(), "");
                    ok = false;
                }
                else
                {
                    ok = true;
                }
                tran.Commit();
            }
            catch (Exception ex1)
            {
                Console.WriteLine("Commit Exception Type: {0}", ex1.GetType());
                Console.WriteLine("  Message: {0}", ex1.Message);
                debugLog.displayLog(ex1.Message, "");
                SqlProcessor.uploadStoreErrorLog("创建药品首营资料出现异常 开始回滚：" + ex1.Message, "proCreatDrugInfo");
                try
                {
                    // Attempt to roll back the transaction.
                    tran.Rollback();
                }
                catch (Exception ex2)
                {
                    // This catch block will handle any errors that may have occurred
                    // on the server that would cause the rollback to fail, such as
                    // a closed connection.
                    Console.WriteLine("Rollback Exception Type: {0}", ex2.GetType());
                    Console.WriteLine("  Message: {0}", ex2.Message);
                    debugLog.displayLog(ex1.Message, "");
                    SqlProcessor.uploadStoreErrorLog("创建药品首营资料回滚出现异常：" + ex1.Message, "proCreatDrugInfo");
                }
                ok = false;
                throw new Exception(ex1.Message);
            }
            finally
            {
                if (connection != null)
                {
                    connection.Close();
                }
            }
            if (connection != null)
            {
                connection.Close();
            }
            return ok;
        }

        /// <summary>
        /// 获取大盛收货单号
        /// </summary>
        /// <param name="dbc"></param>
        /// <param name="debugLog"></param>
        /// <returns></returns>
        public string getNewIdByProcedureForDaSheng( IDbCommand dbc, Log debugLog)
        {
            // Builds the number as 'a-RK', then the date as yyyyMMdd, then '-', then a sequence.
            // If no rukuguaqi row has today's date in characters 5 to 12 of rukudanhao1, the
            // sequence is '2'. Otherwise it is the largest numeric part after the last '-' plus 1,
            // so an existing a-RK<today>-12 yields a-RK<today>-13.
            string newId = "";
            try
            {              
                string creatIdbyPro = "select 'a-RK'+ CONVERT(VARCHAR,GETDATE(),112) +'-'"+
                     "+case when isnull((select max(rukudanhao1) from  rukuguaqi where  SUBSTRING(rukudanhao1,5,8) = RIGHT(CONVERT(VARCHAR, GETDATE(), 112), 8)),'') = ''" +
                     " then '2' else convert(varchar, (select max(convert(int, right(rukudanhao1, charindex('-', reverse(rukudanhao1)) - 1))) + 1 from rukuguaqi where SUBSTRING(rukudanhao1, 5, 8) = CONVERT(VARCHAR, GETDATE(), 112))) end";
                // Runs the query on the caller's command, so it sees that command's connection and
                // transaction.
                newId = GetResultStrinFormSQL(creatIdbyPro,dbc);
                debugLog.displayLog(newId, "");
            }
            catch (Exception ex)
            {
                debugLog.displayLog(ex.Message, "");
                throw new Exception(ex.Message, ex);
            }
            return newId;
        }
    }
}
