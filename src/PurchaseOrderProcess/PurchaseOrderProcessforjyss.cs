/*
 * Picks which local SQL Server database counts as the live one, and supplies the drug-code query
 * from configuration. getOfficialDbName connects to master on the local server and lists every
 * database. It keeps the non-system ones that contain a user table named pos_saleseq. If several
 * qualify, it narrows them down in order: one database with sales rows dated today, then removing
 * names containing "lx", then the one with the most pos_saleseq rows. Any failure is logged and
 * yields an empty string.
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
    internal class PurchaseOrderProcessforjyss : PurchaseOrderProcessBase
    {
        //获取新产生的药品编码
        protected override string GetSqlforNewDrugCode()
        {
            // Returns the configured SqlStrForUpdatePchShtDetail text unchanged as the drug-code
            // query, so an empty configuration value gives an empty query.
            return SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
        }

        //获取使用的正式数据库
        public override String getOfficialDbName()
        {
            // Server "." is the local default instance, and the session starts in master so the
            // catalog views can be queried. Trusted_Connection=Yes makes SqlClient use Windows
            // authentication, so the uid and pwd parts are ignored.
            SqlConnection conn = new SqlConnection(string.Format("server={0};database={1};uid={2};pwd={3};Trusted_Connection=Yes", new object[]
			{
				".",
				"master",
				"sa",
				""
			}));
            string result = "";
            // A freshly constructed SqlConnection starts Closed, so this block always runs.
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
                    // Collects every database name first, so each candidate can then be checked
                    // with its own query on the same open connection.
                    foreach (DataRow dr1 in dt1.Rows)
                    {
                        dbnames.Add(dr1["name"]);
                    }
                    // System and sample databases are skipped by exact, case-sensitive name
                    // comparison; any other name is probed.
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
                                                // Counts user tables named pos_saleseq inside
                                                // database nd; doubling "]" keeps a name containing
                                                // a bracket inside the [..] quoting. Only a count of
                                                // exactly 1 makes the database a candidate.
                                                string checksql = string.Format("Select COUNT(*) from [{0}]..sysObjects Where xtype='U'and [name]<>'dtproperties' and name='pos_saleseq'", nd.Replace("]", "]]"));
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
                    // With exactly one candidate it is returned directly. With none, indexing the
                    // empty list throws, and the catch turns that into "".
                    if (useDbNames.Count > 1)
                    {
                        foreach (string udn in useDbNames)
                        {
                            // Counts pos_saleseq rows whose oper_date falls on the server's
                            // current calendar day.
                            string s3 = string.Format("select COUNT(*) from [{0}]..pos_saleseq  where datediff(day,oper_date,getdate())=0", udn.Replace("]", "]]"));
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
                        // Example: candidates A and B, where A has 3 rows today and B has 0, so
                        // effetDates = [A] and A is returned. If both or neither had rows today,
                        // the fallbacks below run.
                        if (effetDates.Count == 1)
                        {
                            result = effetDates[0].ToString();
                        }
                        else
                        {
                            // Removes every name containing "lx". Decrementing i after RemoveAt
                            // re-checks the element that shifted into the freed slot, so adjacent
                            // matches are not skipped.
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
                                // Last resort: picks the candidate with the most pos_saleseq rows.
                                // Strict ">" keeps the earlier one on ties, and index 0 wins if
                                // all counts are 0. If every name was removed above, useDbNames[0]
                                // throws and the result becomes "".
                                int maxnum = 0;
                                int maxInde = 0;
                                for (int j = 0; j < useDbNames.Count; j++)
                                {
                                    string db = useDbNames[j].ToString();
                                    string s4 = string.Format("select COUNT(*) from [{0}]..pos_saleseq", db.Replace("]", "]]"));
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
                    // Any error from opening, querying or indexing is reported through
                    // uploadStoreErrorLog under this method's name, and an empty string is
                    // returned.
                    SqlProcessor.uploadStoreErrorLog(ep.Message.ToString(), "getOfficialDbName");
                    result = "";
                }
                finally
                {
                    // Runs on every path, so the connection is closed whether or not selection
                    // succeeded.
                    conn.Close();
                }
            }
            return result;
        }
    }
}
