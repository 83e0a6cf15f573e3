/*
 * Adapts the purchase-order flow for a SQL Server variant that keeps the base numbering hooks and
 * overrides three things. New drug codes come straight from configuration. IsEnterPchRejected
 * answers true for every input. getOfficialDbName chooses the working database on the local server
 * by the same candidate rules as the first SQL Server variant, keyed on a g_sale_m table and its
 * finaltime column.
 */
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Data;
using System.Data.Odbc;
using System.Data.SqlClient;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforjd : PurchaseOrderProcessBase
    {

        /// <summary>
        /// Returns the SqlStrForUpdatePchShtDetail setting with no fallback query.
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            return SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
        }

        /// <summary>
        /// Ignores the order, both flags and the log, and answers true.
        /// </summary>
        public override bool IsEnterPchRejected(JObject jOrder, bool isRejectedCheck, bool isCheck, Log debugLog)
        {
            return true;
        }
        /// <summary>
        /// Opens and closes its own master connection. Candidates are user databases with exactly
        /// one user table named g_sale_m. Among several, a single one with g_sale_m rows dated
        /// today wins. Otherwise lx names are dropped while more than one remains, and then the
        /// largest g_sale_m wins. Errors are logged and give an empty string.
        /// </summary>
        public override string getOfficialDbName()
        {
            SqlConnection connstr = new SqlConnection(string.Format("server={0};database={1};uid={2};pwd={3};Trusted_Connection=Yes", ".", "master", "sa", ""));
            string result = "";
            if (connstr.State == ConnectionState.Closed)
                try
                {
                    connstr.Open();
                    //查询库名
                    ArrayList array = new ArrayList();
                    ArrayList actualDB = new ArrayList();
                    ArrayList todayDB = new ArrayList();
                    DataTable rt = new DataTable();
                    SqlDataAdapter da = new SqlDataAdapter("select name from master..sysdatabases where status>=0", connstr);
                    lock (da) { da.Fill(rt); }
                    foreach (DataRow temp in rt.Rows)
                    {
                        array.Add(temp["name"]);
                    }

                    //遍历查询正式库
                    foreach (string item in array)
                    {
                        // System and sample databases are skipped by exact name. Each name is
                        // bracket-quoted with ] doubled so that it stays one identifier.
                        if (item != "master" && item != "model" && item != "msdb" && item != "Northwind" && item != "pubs" && item != "tempdb")
                        {
                            string str = string.Format("Select COUNT(*) from [{0}]..sysObjects Where xtype='U'and [name]<>'dtproperties' and name='g_sale_m'", item.Replace("]", "]]"));
                            DataTable query = new DataTable();
                            SqlDataAdapter queryDA = new SqlDataAdapter(str, connstr);
                            lock (queryDA) { queryDA.Fill(query); }
                            foreach (DataRow row in query.Rows)
                            {
                                if (row[0].ToString().Equals("1"))
                                {
                                    actualDB.Add(item);
                                }
                            }
                        }
                    }

                    //查询正式库今日是否有记录;
                    if (actualDB.Count > 1)
                    {
                        foreach (string item in actualDB)
                        {
                            // datediff(day, finaltime, getdate()) is 0 for rows on the server's
                            // current calendar day.
                            string str = string.Format("select COUNT(*) from [{0}]..g_sale_m  where datediff(day,finaltime,getdate())=0", item.Replace("]", "]]"));

                            DataTable query = new DataTable();
                            SqlDataAdapter queryDA = new SqlDataAdapter(str, connstr);
                            lock (queryDA) { queryDA.Fill(query); }
                            foreach (DataRow row in query.Rows)
                            {
                                int rowNum = int.Parse(row[0] == null ? "0" : row[0].ToString());
                                if (rowNum > 0)
                                {
                                    todayDB.Add(item);
                                }
                            }
                        }

                        if (todayDB.Count == 1)
                        {
                            result = todayDB[0].ToString();
                        }
                        else
                        {
                            // Removes lx names only while more than one candidate remains.
                            // Stepping i back offsets the shift caused by RemoveAt, so [a_lx,
                            // b_lx, c] ends as [c].
                            for (int i = 0; i < actualDB.Count; i++)
                            {
                                if (actualDB.Count > 1 && actualDB[i].ToString().Contains("lx"))
                                {
                                    actualDB.RemoveAt(i);
                                    i--;
                                }
                            }
                            if (actualDB.Count == 1)
                            {
                                result = actualDB[0].ToString();
                            }
                            else
                            {
                                int temp = 0;
                                int index = 0;
                                // Takes the first database with the strictly largest g_sale_m
                                // count. If all counts are 0, the first candidate is chosen.
                                for (int i = 0; i < actualDB.Count; i++)
                                {
                                    string currentDB = actualDB[i].ToString();
                                    string str = string.Format("select COUNT(*) from [{0}]..g_sale_m", currentDB.Replace("]", "]]"));

                                    DataTable query = new DataTable();
                                    SqlDataAdapter queryDA = new SqlDataAdapter(str, connstr);
                                    lock (queryDA) { queryDA.Fill(query); }


                                    int count = int.Parse(query.Rows[0][0] == null ? "0" : query.Rows[0][0].ToString());
                                    if (count > temp)
                                    {
                                        temp = count;
                                        index = i;
                                    }
                                }
                                result = actualDB[index].ToString();
                            }
                        }
                    }
                    else
                    {
                        // Handles one candidate directly. With none, actualDB[0] throws and the
                        // catch returns an empty string.
                        result = actualDB[0].ToString();
                    }

                    return result;
                }
                catch (Exception ex)
                {
                    SqlProcessor.uploadStoreErrorLog(ex.Message.ToString(), "getOfficialDbName");
                    return "";
                }
                finally { connstr.Close(); }
            return "";
        }
    }
}
