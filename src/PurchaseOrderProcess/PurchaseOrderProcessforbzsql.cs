/*
 * Supplies SQL Server–specific overrides for the purchase-order pipeline. Before an order is
 * inserted, it checks that the selected rows share one supplier code; if they do not, it shows a
 * dialog and throws an exception. getOfficialDbName scans the local server for databases that hold
 * a t_bill_header table. It narrows them to one name by today's activity, a filter on "lx" in the
 * name, and total row count, and it logs failures and returns an empty string. The SQL for new
 * drug codes comes straight from the SysConfigRequest configuration.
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
using System.Windows.Forms;

namespace StoreManager.PurchaseOrderProcess
{
    /// <summary>
    /// Override set used by the base class's order flow; it declares no fields of its own.
    /// </summary>
    class PurchaseOrderProcessforbzsql:PurchaseOrderProcessBase
    {

        #region BZWSQLSERVER专用

        /// <summary>
        /// Walks the selected detail rows and uses the first providerCode as the reference. While
        /// the reference is still empty, it is replaced by the next row's code, so leading rows
        /// with an empty code are never compared. Example: codes "", "A", "B" set the reference to
        /// "A" at the second row and fail at the third.
        /// </summary>
        public override void proOrderBeforeInsert(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, ref JToken tempData, Log debugLog)
        {
            string providerCode = "";
            foreach (JObject detail in tempData)
            {
                if (providerCode == "")
                {
                    providerCode = detail["providerCode"].ToString();
                }
                if (detail["providerCode"].ToString() != providerCode)
                {
                    // Shows a service-notification message box naming the supplier code that
                    // differs, so the user sees why the batch stopped; the exception thrown next
                    // ends the insert.
                    MessageBox.Show("请选择同一个供应商,多选的供应商编号为：" + detail["providerCode"]?.ToString(),
                                        "系统提示", MessageBoxButtons.OK,
                                        MessageBoxIcon.None, MessageBoxDefaultButton.Button1,
                                         MessageBoxOptions.ServiceNotification);
                    throw new Exception("一次入库不能选择不同供应商");
                }
            }
        }

        /// <summary>
        /// Picks one database name on the local default instance, connecting to master with the
        /// fixed connection string. Candidates are databases that contain a user table named
        /// t_bill_header.
        /// </summary>
        public override string getOfficialDbName() {
            SqlConnection cnn = new SqlConnection(string.Format("server={0};database={1};uid={2};pwd={3};Trusted_Connection=Yes", ".", "master", "sa", ""));
            string res = "";
            if (cnn.State == ConnectionState.Closed)
            {
                try
                {
                    cnn.Open();


                    ArrayList paths=new ArrayList();
                    ArrayList objPaths=new ArrayList();
                    ArrayList retailPaths=new ArrayList();
                    DataTable dt0 = new DataTable();
                    // Lists every database whose status is not negative. The names are collected
                    // first and then queried one by one on the same open connection.
                    SqlDataAdapter Bobag = new SqlDataAdapter("select name from master..sysdatabases where status>=0", cnn);
                    lock (Bobag) { Bobag.Fill(dt0); }
                    foreach (DataRow row in dt0.Rows)
                    {
                        paths.Add(row["name"]);
                    }
                    foreach (var path in paths)
                    {
                        // System and sample databases are skipped without being queried.
                        if (path.ToString().Equals("master") ||
                            path.ToString().Equals("model") ||
                            path.ToString().Equals("msdb") ||
                            path.ToString().Equals("Northwind") ||
                            path.ToString().Equals("pubs") ||
                            path.ToString().Equals("tempdb"))
                        {
                            continue;
                        }
                        // The name is wrapped in brackets with any "]" doubled, so a name
                        // containing "]" still reads as a single identifier. Only a count of
                        // exactly 1 marks the database as a candidate.
                        string ComtxtSQL = string.Format("Select COUNT(*) from [{0}]..sysObjects Where xtype='U'and [name]<>'dtproperties' and name='t_bill_header'",path.ToString().Replace("]", "]]"));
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

                    // With several candidates, a database wins if it is the only one with
                    // t_bill_header rows whose pjrq falls on today.
                    if (objPaths.Count > 1)
                    {
                        foreach (var path in objPaths)
                        {
                            string lstsql = string.Format("select COUNT(*) from [{0}]..t_bill_header  where datediff(day,pjrq,getdate())=0",path.ToString().Replace("]", "]]"));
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
                            // Otherwise, names containing "lx" are dropped. The loop steps i back
                            // after each removal so the element shifted into that slot is also
                            // checked.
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
                                // Among the remaining names, the database with the most
                                // t_bill_header rows is chosen. The strict comparison keeps the
                                // earliest one on ties, and index 0 is used when every count is 0.
                                // Example: A with 50 rows and B with 80 gives B.
                                int totalRows = 0;
                                int j = 0;
                                for (int i = 0; i < objPaths.Count; i++)
                                {
                                    string dbname = objPaths[i].ToString();
                                    string lstsql = string.Format("select COUNT(*) from [{0}]..t_bill_header", dbname.Replace("]", "]]"));
                                    DataTable dt3 = new DataTable();
                                    SqlDataAdapter Boob = new SqlDataAdapter(lstsql, cnn);
                                    lock (Bobag) { Boob.Fill(dt3); }
                                    int curRows=int.Parse(dt3.Rows[0][0] == null ? "0" : dt3.Rows[0][0].ToString());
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

                    // Any failure is uploaded to the store error log under this method's name and
                    // turned into an empty result; the finally block still closes the connection.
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
                return "";
            }

        }

        /// <summary>
        /// Returns the configured SQL for updating purchase sheet details unchanged.
        /// </summary>
        protected override String GetSqlforNewDrugCode()
        {
            return SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
        }

        #endregion

    }
}
