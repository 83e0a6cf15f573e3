/*
 * Provides purchase-order overrides that create goods-receipt sheet numbers in code. Before a
 * receipt transaction, BeforePchTrans asks getNewBillNoNo for the next number. That method reads a
 * value through a configured SQL template formatted with today's date and builds "P01" plus the
 * date plus a four-digit counter. Both forms of the number go into inherited fields and into the
 * order JSON. getOfficialDbName repeats the database-selection scan, keyed on the lsd_hdr_his
 * table and its qrsj date column. New drug codes use the configured detail-update SQL.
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
    class PurchaseOrderProcessfordfyg:PurchaseOrderProcessBase
    {

        #region 倒发药工专用

        /// <summary>
        /// Returns the configured SQL for updating purchase sheet details unchanged.
        /// </summary>
        protected override String GetSqlforNewDrugCode()
        {
            return SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
        }

        /// <summary>
        /// Builds the next receipt number for sheet type "JR"; any other type leaves the SQL empty.
        /// A non-empty query result is parsed as the current highest counter and incremented;
        /// otherwise numbering starts at 0001. The query can run up to three times. Example: a
        /// result of "12" gives "0013", so orderId is "P01" plus the yyMMdd date plus "0013", and
        /// innerOrderId is the date plus "0013". A result of "9999" gives five digits, because
        /// PadLeft never truncates.
        /// </summary>
        private String getNewBillNoNo(String sheetType, ref String innerOrderId, ref String orderId, IDbConnection sqlConn, IDbCommand sqlCmd)
        {
            String billId = "";//药材号
            String innerBillNo = "";//药材内部订单号

            // The SQL template receives today's date as yyyy-MM-dd, while the number itself uses
            // the shorter yyMMdd form set further down.
            String curDate = DateTime.Now.ToString("yyyy-MM-dd");
            String sql = "";
            switch (sheetType)
            {
                case "JR":
                    sql = string.Format(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem, curDate);
                    break;
                default:
                    sql = "";
                    break;
            }

            int curNo = 0;
            if (!GetResultStrinFormSQL(sql, sqlCmd).Equals("") && GetResultStrinFormSQL(sql, sqlCmd) != null)
            {
                curNo = int.Parse(GetResultStrinFormSQL(sql, sqlCmd));
            }
            if (curNo == 0)
            {//当前最大药材号为0
                innerBillNo = "0001";
            }
            else
            {//当前最大药材号不为0
                innerBillNo = (++curNo).ToString().PadLeft(4, '0');
            }
            curDate = DateTime.Now.ToString("yyMMdd");

            // The returned billId equals orderId; BeforePchTrans uses only the ref outputs and
            // ignores the return value.
            billId = "P01" + curDate + innerBillNo;//以“P01”+年月日+“0001”为格式生成药材号
            innerOrderId = (curDate + innerBillNo);
            orderId = ("P01" + curDate + innerBillNo);

            return billId;
        }

        /// <summary>
        /// Fills the inherited jrInnerOrderId and jrOrderId fields before the receipt transaction,
        /// logs the new number and appends it to au. Any failure, including an empty number, is
        /// logged and rethrown as a plain Exception, so the transaction does not go ahead without a
        /// sheet number.
        /// </summary>
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                getNewBillNoNo("JR", ref jrInnerOrderId, ref jrOrderId, sqlConn, sqlCmd);
                debugLog.displayLog("取到的收货管理新单号：" + jrInnerOrderId, "");
                au = au + "  取到的收货管理新单号：" + jrInnerOrderId;
            }
            catch (Exception err)
            {
                debugLog.displayLog("取收货管理新单号出现异常：" + err.Message, "");
                throw new Exception("取收货管理新单号出现异常:" + err.Message);
            }
            if (jrInnerOrderId.Equals("") || jrOrderId.Equals(""))
            {
                debugLog.displayLog("收货管理生成的新单号为空。。。", "");
                throw new Exception("收货管理生成的新单号为空。。。");
            }
            // Later steps read the numbers from the order JSON under these keys.
            jOrder["jrInnerOrderId"] = jrInnerOrderId;
            jOrder["jrOrderId"] = jrOrderId;
        }

        /// <summary>
        /// Chooses the working database the same way as the other getOfficialDbName overrides, but
        /// candidates must contain a user table named lsd_hdr_his, and today's activity is measured
        /// by its qrsj column.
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
                        // Bracket quoting with "]" doubled keeps unusual database names as one
                        // identifier; only a count of exactly 1 marks a candidate.
                        string ComtxtSQL = string.Format("Select COUNT(*) from [{0}]..sysObjects Where xtype='U'and [name]<>'dtproperties' and name='lsd_hdr_his'",path.ToString().Replace("]", "]]"));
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

                    // With several candidates, a database is preferred if it is the only one with
                    // lsd_hdr_his rows whose qrsj falls on today.
                    if (objPaths.Count > 1)
                    {
                        foreach (var path in objPaths)
                        {
                            string lstsql = string.Format("select COUNT(*) from [{0}]..lsd_hdr_his where datediff(day,qrsj,getdate())=0",path.ToString().Replace("]", "]]"));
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
                            // rechecks the element that slid into that position.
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
                                // Any remaining tie is broken by total lsd_hdr_his rows. The first
                                // database wins on equal counts, and index 0 is used if every
                                // count is 0.
                                int totalRows = 0;
                                int j = 0;
                                for (int i = 0; i < objPaths.Count; i++)
                                {
                                    string dbname = objPaths[i].ToString();
                                    string lstsql = string.Format("select COUNT(*) from [{0}]..lsd_hdr_his", dbname.Replace("]", "]]"));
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

                    // Errors go to the uploaded store error log and yield an empty name; the
                    // connection is closed in finally either way.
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
        #endregion
    }
}
