/*
 * Chooses which local SQL Server database this store's purchase processing should use. It also
 * always enters the purchase-return check and takes the new drug code SQL straight from
 * configuration. getOfficialDbName opens one connection to master, lists the databases, and keeps
 * those that have a user table named yf_retailM. When there are several candidates it narrows them
 * down: a single database with rows dated today wins; failing that, names containing "lx" are
 * dropped; failing that, the database with the most yf_retailM rows is taken. Any failure is
 * logged through SqlProcessor.uploadStoreErrorLog and gives back an empty string.
 */
using MySql.Data;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;

namespace StoreManager.PurchaseOrderProcess
{
    /// <summary>
    /// 采购处理
    /// </summary>
    internal class PurchaseOrderProcessforyf :PurchaseOrderProcessBase
    {
        /// <summary>
        ///  进入采购退货验证 也就是是否验证采购退货单
        /// </summary>
        /// <returns></returns>
        public override bool IsEnterPchRejected(JObject jOrder, bool isRejectedCheck, bool isCheck, Log debugLog)
        {
            // Returns true whatever the order or flags are, so purchase-return handling is always
            // entered for this variant.
            return true;
        }
        public override string getOfficialDbName()
        {

            // Connects to the default local instance "." on master. A newly built SqlConnection
            // starts Closed, so the search branch below is the one that runs.
            SqlConnection sqlConnection = new SqlConnection(String.Format("server={0};database={1};uid={2};pwd={3};Trusted_Connection=Yes", ".", "master", "sa", ""));
            string dbResult = "";
            if (sqlConnection.State == System.Data.ConnectionState.Closed)
            {
                try
                {
                    sqlConnection.Open();

                    ArrayList dbList = new ArrayList();
                    ArrayList retailDbList = new ArrayList();
                    ArrayList retailHaveDateDbList = new ArrayList();

                    DataTable table = new DataTable();
                    // status>=0 keeps every database row whose status is non-negative, and the
                    // names come back in the "name" column read below.
                    SqlDataAdapter adapter = new SqlDataAdapter("select name from master..sysdatabases where status>=0", sqlConnection);
                    lock (adapter)
                    {
                        adapter.Fill(table);
                    }

                    foreach (DataRow second in table.Rows)
                    {
                        dbList.Add(second["name"]);
                    }

                    foreach (string db in dbList)
                    {
                        // System and sample databases are skipped by exact, case-sensitive
                        // comparison, so a differently cased name would still be checked.
                        if (!db.Equals("master") && !db.Equals("model") && !db.Equals("msdb") && !db.Equals("Northwind") && !db.Equals("pubs") && !db.Equals("tempdb")) //过滤无关库
                        {
                            // Doubling "]" keeps the database name inside its [..] brackets. The
                            // count is 1 only when that database has a user table named
                            // yf_retailM.
                            string availablesql = String.Format("Select COUNT(*) from [{0}]..sysObjects Where xtype='U'and [name]<>'dtproperties' and name='yf_retailM'", db.Replace("]", "]]"));
                            DataTable availabletable = new DataTable();
                            SqlDataAdapter availableadapter = new SqlDataAdapter(availablesql, sqlConnection);
                            lock (adapter)
                            {
                                availableadapter.Fill(availabletable);
                            }
                            foreach (DataRow dataRow in availabletable.Rows)
                            {
                                if (dataRow[0].ToString().Equals("1"))
                                {
                                    retailDbList.Add(db);
                                }
                            }
                        }
                    }
                    // One candidate goes straight to the else branch. With no candidates, reading
                    // retailDbList[0] there throws, and the catch returns "".
                    if (retailDbList.Count > 1)
                    {
                        foreach (string db1 in retailDbList)
                        {
                            // datediff(day, billdate, getdate()) = 0 counts the rows whose
                            // billdate falls on the server's current day.
                            string datesql = String.Format("select COUNT(*) from [{0}]..yf_retailM  where datediff(day,billdate,getdate())=0", db1.Replace("]", "]]"));
                            DataTable datetable = new DataTable();
                            SqlDataAdapter dateadapter = new SqlDataAdapter(datesql, sqlConnection);
                            lock (adapter) { dateadapter.Fill(datetable); }
                            foreach (DataRow dataRow in datetable.Rows)
                            {
                                // Any positive count marks the database as having bills today.
                                if (Int32.Parse(dataRow[0]==null?"0": dataRow[0].ToString()) > 0)
                                {
                                    retailHaveDateDbList.Add(db1);
                                }
                            }
                        }
                        // Only a unique database with today's bills decides the result directly.
                        // Zero, or two or more, such databases fall through to the name and size
                        // rules.
                        if (retailHaveDateDbList.Count == 1)
                        {
                            dbResult = retailHaveDateDbList[0].ToString();
                        }
                        else
                        {
                            // Stepping i back after RemoveAt stops the element that shifts into
                            // slot i from being skipped; for example ["a_lx","b_lx","c"] becomes
                            // ["c"].
                            for (int i = 0; i < retailDbList.Count; i++)
                            {
                                if (retailDbList[i].ToString().Contains("lx"))
                                {
                                    retailDbList.RemoveAt(i);
                                    i--;
                                }
                            }
                            if (retailDbList.Count == 1)
                            {
                                dbResult = retailDbList[0].ToString();
                            }
                            else
                            {
                                // Only a strictly larger count replaces the best, so ties and the
                                // all-zero case keep the earlier database. If the "lx" filter
                                // emptied the list, reading the index throws and the catch returns
                                // "".
                                int maxCount = 0;
                                int maxCountIndex = 0;
                                for (int i = 0; i < retailDbList.Count; i++)
                                {
                                    string db = retailDbList[i].ToString();
                                    string dateFromsql = String.Format("select COUNT(*) from [{0}]..yf_retailM", db.Replace("]", "]]"));
                                    DataTable sqldatetable = new DataTable();
                                    SqlDataAdapter sqldateadapter = new SqlDataAdapter(dateFromsql, sqlConnection);
                                    lock (adapter)
                                    {
                                        sqldateadapter.Fill(sqldatetable);
                                    }
                                    int count = Int32.Parse(sqldatetable.Rows[0][0] == null ? "0" : sqldatetable.Rows[0][0].ToString());
                                    if (count > maxCount)
                                    {
                                        maxCount = count;
                                        maxCountIndex = i;
                                    }
                                }
                                dbResult = retailDbList[maxCountIndex].ToString();
                            }
                        }
                    }
                    else
                    {
                        dbResult = retailDbList[0].ToString();
                    }
                    return dbResult;
                }
                catch (Exception ex)
                {
                    SqlProcessor.uploadStoreErrorLog(ex.Message.ToString(), "getOfficialDbName");
                    return "";
                }
                finally
                {
                    // Runs after both the return and the catch, so the connection is closed on
                    // every path out of the try.
                    sqlConnection.Close();
                }
            }
            else
            {
                return "";
            }
        }
        protected override string GetSqlforNewDrugCode()
        {

            // There is no fallback here: whatever is configured, including an empty value, goes
            // straight to the caller.
            return SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
        }
    }
}
