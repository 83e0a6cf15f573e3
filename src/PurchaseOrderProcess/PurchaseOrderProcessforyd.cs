/*
 * Implements three PurchaseOrderProcessBase hooks for one store setup: the drug-code query,
 * writing a purchase receipt, and choosing the live database. proOrderInsertForPchSht runs up to
 * six SQL templates read from SysConfigRequest, each with placeholders filled from the order JSON
 * and, for detail steps, from each detail. Order-level insert runs first, then per-detail inserts
 * and updates, then the order-level update. A template left empty is skipped, and any failure is
 * logged and rethrown with the failing SQL attached. getOfficialDbName picks a local SQL Server
 * database holding a retmxls table, using the same narrowing steps as the pos_saleseq version.
 */
using System;
using System.Collections;

using System.Windows.Forms;
using System.Data;
using Newtonsoft.Json.Linq;
using System.Data.Common;
using System.Data.SqlClient;


namespace StoreManager.PurchaseOrderProcess
{
    internal class PurchaseOrderProcessforyd : PurchaseOrderProcessBase
    {
        //获取新产生的药品编码
        protected override string GetSqlforNewDrugCode()
        {
            // An empty value triggers a configuration reload through RequestSysConfig before the
            // setting is read again. If the reload still leaves it empty, an empty query is
            // returned.
            if (SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail.Equals(""))
            {
                SysConfigRequest.Instance.RequestSysConfig(null, null);
            }
            return SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
        }

        //进货管理
        public override int proOrderInsertForPchSht(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            // All six templates are read once at the start, so every detail in this call uses the
            // same configuration snapshot.
            string sql_insert_PchSht_order = SysConfigRequest.Instance.SqlStrForInsertPchShtOrder;
            string sql_insert_PchSht_detail = SysConfigRequest.Instance.SqlStrForInsertPchShtDetail;
            string sql_insert_PchSht_otheritem = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
            string sql_update_PchSht_order = SysConfigRequest.Instance.SqlStrForUpdatePchShtOrder;
            string sql_update_PchSht_detail = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
            string sql_update_PchSht_otheritem = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;

            // Each *_temp variable holds the template with its placeholders filled. It is reset to
            // the raw template after every use, so the next detail is substituted from clean
            // placeholders rather than the previous detail's values.
            string sql_insert_str_designed_temp = sql_insert_PchSht_order;//用于写日志
            string sql_insert_str_detail_temp = sql_insert_PchSht_detail;//用于写日志
            string sql_insert_str_otheritem_temp = sql_insert_PchSht_otheritem;//用于写日志
            string sql_update_str_designed_temp = sql_update_PchSht_order;//用于写日志
            string sql_update_str_detail_temp = sql_update_PchSht_detail;//用于写日志
            string sql_update_str_otheritem_temp = sql_update_PchSht_otheritem;//用于写日志

            // Only the order insert and the detail insert assign ret. The result is therefore the
            // count from the last detail insert, or from the order insert when there is no detail
            // template, or 0 when neither runs.
            int ret = 0;//数据操作影响的行数
            // Requires jOrder["orderId"] to convert to int; a missing or non-numeric value throws
            // before any SQL runs. The value is used only in log and exception text.
            int inOutOrderId = (int)jOrder["orderId"];//用于打印异常单据的单据号

            // The order-level insert runs once, before any detail rows, with only order fields
            // available for substitution.
            if (!string.IsNullOrEmpty(sql_insert_PchSht_order))
            {
                sql_insert_str_designed_temp = JsonProcess.replaceStr(sql_insert_str_designed_temp, jOrder, null, "进货管理 汇总插入");
                try
                {
                    ret = SqlProcessor.ExecuteCommd(sql_insert_str_designed_temp, sqlCmd);
                }
                catch (Exception e)
                {
                    debugLog.displayLog("插入进货汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + inOutOrderId.ToString(), "");
                    throw new Exception("插入进货汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sql_insert_str_designed_temp);
                }

                sql_insert_str_designed_temp = sql_insert_PchSht_order;//RESET
            }
            // Each element of jOrder["details"] must be a JObject. For every detail the steps run
            // in a fixed order: detail insert, other-item insert, detail update, other-item
            // update.
            foreach (JObject jDetail in jOrder["details"])
            {
                // The drug code is read for every detail, so a detail without drugCode throws even
                // when it appears in no template. It is used only in error messages.
                string strDrugCode = jDetail["drugCode"].ToString();
                if (!string.IsNullOrEmpty(sql_insert_PchSht_detail))
                {
                    sql_insert_str_detail_temp = JsonProcess.replaceStr(sql_insert_str_detail_temp, jOrder, jDetail, "进货管理 明细插入");
                    try
                    {
                        ret = SqlProcessor.ExecuteCommd(sql_insert_str_detail_temp, sqlCmd);
                    }
                    catch (Exception e)
                    {
                        debugLog.displayLog("插入进货明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + inOutOrderId.ToString() + "及药品编码=" + strDrugCode + "处", "");
                        throw new Exception("插入进货明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sql_insert_str_detail_temp);
                    }

                    // Without this reset, the second detail would reuse SQL already filled with
                    // the first detail's values.
                    sql_insert_str_detail_temp = sql_insert_PchSht_detail;//RESET
                }

                if (!string.IsNullOrEmpty(sql_insert_PchSht_otheritem))
                {
                    sql_insert_str_otheritem_temp = JsonProcess.replaceStr(sql_insert_str_otheritem_temp, jOrder, jDetail, "进货管理 其它明细插入");
                    try
                    {
                        // The affected-row count from the other-item insert and both updates is
                        // discarded; only exceptions from them matter.
                        SqlProcessor.ExecuteCommd(sql_insert_str_otheritem_temp, sqlCmd);
                    }
                    catch (Exception e)
                    {
                        debugLog.displayLog("插入进货其它明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + inOutOrderId.ToString() + "及药品编码=" + strDrugCode + "处", "");
                        throw new Exception("插入进货其它明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sql_insert_str_otheritem_temp);
                    }

                    sql_insert_str_otheritem_temp = sql_insert_PchSht_otheritem;//RESET
                }
                // The detail update runs after that detail's inserts, so it can touch rows those
                // inserts just created.
                if (!string.IsNullOrEmpty(sql_update_PchSht_detail))
                {
                    sql_update_str_detail_temp = JsonProcess.replaceStr(sql_update_str_detail_temp, jOrder, jDetail, "进货管理 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(sql_update_str_detail_temp, sqlCmd);
                    }
                    catch (Exception e)
                    {
                        debugLog.displayLog("更新进货明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + inOutOrderId.ToString() + "及药品编码=" + strDrugCode + "处", "");
                        throw new Exception("更新进货明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sql_update_str_detail_temp);
                    }

                    sql_update_str_detail_temp = sql_update_PchSht_detail;//RESET
                }
                if (!string.IsNullOrEmpty(sql_update_PchSht_otheritem))
                {
                    sql_update_str_otheritem_temp = JsonProcess.replaceStr(sql_update_str_otheritem_temp, jOrder, jDetail, "进货管理 其它明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(sql_update_str_otheritem_temp, sqlCmd);
                    }
                    catch (Exception e)
                    {
                        debugLog.displayLog("更新进货其它明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + inOutOrderId.ToString() + "及药品编码=" + strDrugCode + "处", "");
                        throw new Exception("更新进货其它明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sql_update_str_otheritem_temp);
                    }

                    sql_update_str_otheritem_temp = sql_update_PchSht_otheritem;//RESET
                }
            }//foreach
            // The order-level update runs last, after every detail has been written, with only
            // order fields substituted.
            if (!string.IsNullOrEmpty(sql_update_PchSht_order))
            {
                sql_update_str_designed_temp = JsonProcess.replaceStr(sql_update_str_designed_temp, jOrder, null, "进货管理 汇总更新");
                // CommandText is set on the shared command before ExecuteCommd is called with the
                // same SQL text.
                sqlCmd.CommandText = sql_update_str_designed_temp;
                try
                {
                    SqlProcessor.ExecuteCommd(sql_update_str_designed_temp, sqlCmd);
                }
                catch (Exception e)
                {
                    debugLog.displayLog("更新进货汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + inOutOrderId.ToString(), "");
                    throw new Exception("更新进货汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sql_update_str_designed_temp);
                }

                sql_update_str_designed_temp = sql_update_PchSht_order;//RESET
            }

            // Every failure above throws, so reaching this line means every configured statement
            // ran.
            return ret;//执行成功返回正数，否则抛异常
        }
        //获取使用的正式数据库
        public override String getOfficialDbName()
        {
            // Server "." is the local default instance, and the session starts in master.
            // Trusted_Connection=Yes means Windows authentication is used and the uid and pwd
            // values are ignored.
            SqlConnection conn = new SqlConnection(string.Format("server={0};database={1};uid={2};pwd={3};Trusted_Connection=Yes", new object[]
			{
				".",
				"master",
				"sa",
				""
			}));
            string result = "";
            // A newly created SqlConnection is Closed, so this branch always executes.
            if (conn.State == ConnectionState.Closed)
            {
                try
                {
                    conn.Open();
                    ArrayList dbnames = new ArrayList();
                    ArrayList useDbNames = new ArrayList();
                    ArrayList effetDates = new ArrayList();
                    DataTable dt1 = new DataTable();
                    SqlDataAdapter adap1 = new SqlDataAdapter("select name from master..sysdatabases where status>=0", conn);
                    lock (adap1)
                    {
                        adap1.Fill(dt1);
                    }
                    foreach (DataRow dr1 in dt1.Rows)
                    {
                        dbnames.Add(dr1["name"]);
                    }
                    // System and sample databases are excluded by exact name; every remaining
                    // database is probed for a retmxls user table.
                    foreach (string nd in dbnames)
                    {
                        if (!nd.Equals("master"))
                        {
                            if (!nd.Equals("model"))
                            {
                                if (!nd.Equals("msdb"))
                                {
                                    if (!nd.Equals("Northwind"))
                                    {
                                        if (!nd.Equals("pubs"))
                                        {
                                            if (!nd.Equals("tempdb"))
                                            {
                                                // Doubling "]" keeps the database name inside its
                                                // bracket quoting. Only a result of exactly "1" adds
                                                // the database as a candidate.
                                                string checksql = string.Format("Select COUNT(*) from [{0}]..sysObjects Where xtype='U'and [name]<>'dtproperties' and name='retmxls'", nd.Replace("]", "]]"));
                                                DataTable dt2 = new DataTable();
                                                SqlDataAdapter adap2 = new SqlDataAdapter(checksql, conn);
                                                lock (adap1)
                                                {
                                                    adap2.Fill(dt2);
                                                }
                                                foreach (DataRow dr2 in dt2.Rows)
                                                {
                                                    if (dr2[0].ToString().Equals("1"))
                                                    {
                                                        useDbNames.Add(nd);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // With one candidate it is returned directly. With zero, useDbNames[0] throws
                    // and the catch returns "".
                    if (useDbNames.Count > 1)
                    {
                        foreach (string udn in useDbNames)
                        {
                            // Counts retmxls rows whose riqi date is the server's current day, so
                            // candidates in use today can be told apart.
                            string s3 = string.Format("select COUNT(*) from [{0}]..retmxls where datediff(day,riqi,getdate())=0", udn.Replace("]", "]]"));
                            DataTable dt3 = new DataTable();
                            SqlDataAdapter adp3 = new SqlDataAdapter(s3, conn);
                            lock (adap1)
                            {
                                adp3.Fill(dt3);
                            }
                            foreach (DataRow dr3 in dt3.Rows)
                            {
                                if (int.Parse((dr3[0] == null) ? "0" : dr3[0].ToString()) > 0)
                                {
                                    effetDates.Add(udn);
                                }
                            }
                        }
                        // Example: if only candidate A has rows dated today, A wins. When zero or
                        // several have rows today, the code falls through to the name filter and
                        // row-count comparison.
                        if (effetDates.Count == 1)
                        {
                            result = effetDates[0].ToString();
                        }
                        else
                        {
                            // Drops names containing "lx"; stepping i back after RemoveAt
                            // re-examines the element that moved into the removed position.
                            for (int i = 0; i < useDbNames.Count; i++)
                            {
                                if (useDbNames[i].ToString().Contains("lx"))
                                {
                                    useDbNames.RemoveAt(i);
                                    i--;
                                }
                            }
                            if (useDbNames.Count == 1)
                            {
                                result = useDbNames[0].ToString();
                            }
                            else
                            {
                                // Chooses the candidate with the largest total retmxls row count.
                                // A tie keeps the earliest, all-zero counts pick index 0, and an
                                // emptied list throws, which becomes "".
                                int maxnum = 0;
                                int maxInde = 0;
                                for (int j = 0; j < useDbNames.Count; j++)
                                {
                                    string db = useDbNames[j].ToString();
                                    string s4 = string.Format("select COUNT(*) from [{0}]..retmxls", db.Replace("]", "]]"));
                                    DataTable dt4 = new DataTable();
                                    SqlDataAdapter adp4 = new SqlDataAdapter(s4, conn);
                                    lock (adap1)
                                    {
                                        adp4.Fill(dt4);
                                    }
                                    int tablecount = int.Parse((dt4.Rows[0][0] == null) ? "0" : dt4.Rows[0][0].ToString());
                                    if (tablecount > maxnum)
                                    {
                                        maxnum = tablecount;
                                        maxInde = j;
                                    }
                                }
                                result = useDbNames[maxInde].ToString();
                            }
                        }
                    }
                    else
                    {
                        result = useDbNames[0].ToString();
                    }
                }
                catch (Exception ep)
                {
                    // Any failure is sent to uploadStoreErrorLog with this method's name, and the
                    // caller receives an empty string instead of an exception.
                    SqlProcessor.uploadStoreErrorLog(ep.Message.ToString(), "getOfficialDbName");
                    result = "";
                }
                finally
                {
                    // Always executed, so the master connection is released on both success and
                    // failure.
                    conn.Close();
                }
            }
            return result;
        }
    }
}
