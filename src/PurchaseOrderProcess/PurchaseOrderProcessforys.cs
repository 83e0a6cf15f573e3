/*
 * Supplies store-specific steps for purchase processing. It provides a new-drug-code query with a
 * built-in fallback and a receiving (JR) bill number made by incrementing the highest existing
 * one. It also chooses one database on the local SQL Server instance by its sales rows.
 * BeforePchTrans fills the inherited jrInnerOrderId and jrOrderId through getNewBillNoNo, which
 * parses and rebuilds the last number, and copies both into jOrder. getOfficialDbName works apart
 * from the connection used for orders: it opens its own connection to master, keeps databases that
 * contain a user table named SALES, and narrows them to one name. It returns an empty string on
 * any error.
 */
using Newtonsoft.Json.Linq;
using StoreManager.PurchaseOrderProcess;
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforys : PurchaseOrderProcessBase
    {

        protected override string GetSqlforNewDrugCode()
        {
            // An empty configured query falls back to the highest com_id in COMMODITY_INFO plus
            // one; in SQL, max over an empty table is NULL, so the result is then NULL as well.
            if (string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForNewDrugCode))
            {
                return "select max(com_id)+1 from COMMODITY_INFO"; 
            }
            else
            {
                return SysConfigRequest.Instance.SqlStrForNewDrugCode;
            }
        }

        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // The ref arguments write straight into the inherited jr fields.
                getNewBillNoNo("JR", ref jrInnerOrderId, ref jrOrderId, sqlConn, sqlCmd, debugLog);
                debugLog.displayLog("取到的收货管理新单号：" + jrInnerOrderId, "");
                au += "  取到的收货管理新单号：" + jrInnerOrderId;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取收货管理新单号出现异常：" + ex.Message, "");
                throw new Exception("取收货管理新单号出现异常:" + ex.Message);
            }
            // An empty number is rejected before anything is written into jOrder.
            if (jrInnerOrderId.Equals("") || jrOrderId.Equals(""))
            {
                debugLog.displayLog("收货管理生成的新单号为空。。。", "");
                throw new Exception("采购管理生成的新单号为空。。。");
            }
            jOrder["jrInnerOrderId"] = jrInnerOrderId;
            jOrder["jrOrderId"] = jrOrderId;
        }


        /// <summary>
        /// BeforePchTrans passes only JR here; JD and unknown types leave the query empty, and GO
        /// uses a fixed query on FIRST_COM.
        /// </summary>
        private void getNewBillNoNo(string sheetType, ref string innerOrderId, ref string orderId, IDbConnection sqlConn, IDbCommand sqlCmd, Log debugLog)
        {
            string sqlStr = "";
            if (sheetType == "JD")
            {
                sqlStr = "";
            }
            else if (sheetType == "JR")
            {
                // The receiving-number query comes from the SqlStrForUpdatePchShtOtherItem
                // setting; when that is empty, the highest storein_code in doc_storage is used.
                if (SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem.Equals(""))
                {
                    sqlStr = "select max(storein_code) from doc_storage";
                }
                else
                {
                    sqlStr = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;
                }
            }
            else if (sheetType == "GO")
            {
                sqlStr = "select max(APP_id) from FIRST_COM";
            }
            else
            {
                sqlStr = "";
            }

            string strTemp = GetResultStrinFormSQL(sqlStr, sqlCmd); 
            // The last number is read by fixed positions: four prefix characters, six date
            // characters compared against yyMMdd, index 10 skipped, a three-digit sequence at 11
            // to 13, and the final character as suffix. A string shorter than 14 characters makes
            // Substring throw, which BeforePchTrans turns into its own exception.
            string strLen = strTemp.Substring(0, 4);
            string strDate = strTemp.Substring(4, 6);
            string sNumber = strTemp.Substring(11, 3);
            string strEnd = strTemp.Substring(strTemp.Length - 1, 1);
            // The date comes from the local machine clock, not from the database server.
            string snowDate = DateTime.Now.ToString("yyMMdd");
            // On the same day, the sequence is incremented and padded back to three digits, so 007
            // becomes 008. Past 999 it becomes 1000, four digits, which makes the new number one
            // character longer than the layout read above. Any other day restarts the sequence at
            // 001.
            if (snowDate == strDate)
            {
                int num = int.Parse(sNumber);
                num++;
                sNumber = num.ToString().PadLeft(3, '0');
            }
            else
            {
                snowDate = DateTime.Now.ToString("yyMMdd");
                sNumber = "001";
            }
            string stringtemp = strLen + snowDate + "-" + sNumber + strEnd;
            // Both ids receive the same rebuilt number, laid out as prefix, today's yyMMdd, a
            // dash, the sequence and the suffix.
            innerOrderId = strLen + snowDate + "-" + sNumber + strEnd;
            orderId = strLen + snowDate + "-" + sNumber + strEnd;

        }

        public override string getOfficialDbName()
        {
            // Uses a connection of its own to master on the local default instance, not the
            // sqlConn passed to the other methods.
            SqlConnection conn = new SqlConnection(string.Format("server={0};database={1};uid={2};pwd={3};Trusted_Connection=Yes", ".", "master", "sa", ""));

            string officialDbName = "";
            if (conn.State == ConnectionState.Closed)
            {
                try
                {
                    conn.Open();
                    ArrayList arrayAllDb = new ArrayList();//存储所有数据库名
                    ArrayList arrayOfficialDb = new ArrayList();//可能是所有正式的数据库
                    #region 获取所有非模板数据库 并存储于arrayAllDb
                    DataTable table = new DataTable();
                    // Lists databases from master..sysdatabases whose status is not negative.
                    SqlDataAdapter dataAdapter = new SqlDataAdapter("select name from master..sysdatabases where status>=0", conn);
                    lock (dataAdapter)
                    {
                        dataAdapter.Fill(table);
                    }
                    foreach (DataRow row in table.Rows)
                    {
                        arrayAllDb.Add(row["name"]);
                    }
                    #endregion
                    #region  遍历每个非模板数据库,并且非模板数据库具有收费系统的数据库表则将该数据库名存入到arrayOfficialDb
                    foreach (string dataBaseName in arrayAllDb)
                    {
                        // System databases and two sample databases are skipped by exact,
                        // case-sensitive name comparison.
                        if (dataBaseName == "master") continue;
                        if (dataBaseName == "model") continue;
                        if (dataBaseName == "msdb") continue;
                        if (dataBaseName == "Northwind") continue;
                        if (dataBaseName == "pubs") continue;
                        if (dataBaseName == "tempdb") continue;
                        // Counts user tables named SALES in each database, and only a count of
                        // exactly 1 makes the database a candidate. The name is bracketed with any
                        // ] doubled so it stays quoted.
                        string sql_uadb = string.Format("Select COUNT(*) from [{0}]..sysObjects Where xtype='U'and [name]<>'dtproperties' and name='SALES'", dataBaseName.Replace("]", "]]"));
                        DataTable table_uadb = new DataTable();
                        SqlDataAdapter dataAdapter_uadb = new SqlDataAdapter(sql_uadb, conn);
                        lock (dataAdapter)
                        {
                            dataAdapter_uadb.Fill(table_uadb);
                        }
                        foreach (DataRow row in table_uadb.Rows)
                        {
                            if (row[0].ToString().Equals("1"))
                            {
                                arrayOfficialDb.Add(dataBaseName);
                            }
                        }
                    }
                    #endregion

                    #region 获取真正的使用的数据库名
                    if (arrayOfficialDb.Count > 1)
                    {//从arrayOfficialDb中除去旧版本的数据库  如需处理有多个又是当日产生的销售 则需要判断那一个当日产生的销售数更多
                        ArrayList arrayOfficialDb_todaySales_more_2 = new ArrayList();//存储当日有上传销售的正式运用数据库

                        foreach (string dataBaseName in arrayOfficialDb)
                        {
                            // Counts rows in SALES whose doctime falls on the database server's
                            // current day.
                            string sql_today_sales = string.Format("select COUNT(*) from [{0}]..SALES where datediff(day,doctime,getdate())=0", dataBaseName.Replace("]", "]]"));
                            DataTable table_today_sales = new DataTable();
                            SqlDataAdapter dataAdapter_today_sales = new SqlDataAdapter(sql_today_sales, conn);
                            lock (dataAdapter)
                            {
                                dataAdapter_today_sales.Fill(table_today_sales);
                            }
                            foreach (DataRow row in table_today_sales.Rows)
                            {
                                if (int.Parse(row[0] == null ? "0" : row[0].ToString()) > 0)
                                {
                                    arrayOfficialDb_todaySales_more_2.Add(dataBaseName);
                                }
                            }
                        }
                        // Exactly one candidate with sales today wins outright; zero or several
                        // fall through to the name filter and total counts.
                        if (arrayOfficialDb_todaySales_more_2.Count == 1)
                        {//如果只有一个当日产生的销售 则以该数据库为正式数据库
                            officialDbName = arrayOfficialDb_todaySales_more_2[0].ToString();
                        }
                        else
                        {//否则遍历arrayOfficialDb  删除含有旧版本特征数据的数据库名 计算剩余数据库存储销售数 然后挑选销售数最多的数据库与程序对接 菜鸟程序
                            //至少能保证销售数最多的数据库是程序最后使用的数据库
                            for (int q = 0; q < arrayOfficialDb.Count; q++)
                            {
                                // Drops candidates whose name contains lx. The q-- makes the loop
                                // recheck the index the next name slid into, so for [a_lx, b_lx,
                                // c] both lx names go and only c remains.
                                if (arrayOfficialDb[q].ToString().Contains("lx"))
                                {
                                    arrayOfficialDb.RemoveAt(q);
                                    q--;
                                }
                            }
                            if (arrayOfficialDb.Count == 1)
                            {
                                officialDbName = arrayOfficialDb[0].ToString();
                            }
                            else
                            {
                                // maxSales starts at 0 and the comparison is strict, so ties keep
                                // the earlier database, and when every count is 0 the first
                                // remaining name is chosen.
                                int maxSales = 0;
                                int maxNumberIndex = 0;
                                for (int i = 0; i < arrayOfficialDb.Count; i++)
                                {
                                    string dbName = arrayOfficialDb[i].ToString();
                                    string sql_today_sales = string.Format("select COUNT(*) from [{0}]..SALES", dbName.Replace("]", "]]"));
                                    DataTable table_today_sales = new DataTable();
                                    SqlDataAdapter dataAdapter_today_sales = new SqlDataAdapter(sql_today_sales, conn);
                                    lock (dataAdapter)
                                    {
                                        dataAdapter_today_sales.Fill(table_today_sales);
                                    }
                                    int saleNum = int.Parse(table_today_sales.Rows[0][0] == null ? "0" : table_today_sales.Rows[0][0].ToString());
                                    if (saleNum > maxSales)
                                    {
                                        maxSales = saleNum;
                                        maxNumberIndex = i;
                                    }
                                }
                                // If the filter removed every name, the loop above never ran and
                                // reading index 0 throws, so the catch returns an empty string.
                                officialDbName = arrayOfficialDb[maxNumberIndex].ToString();
                            }
                        }
                    }
                    else
                    {
                        // With exactly one candidate it is returned directly; with none, indexing
                        // the empty list throws and the catch returns an empty string.
                        officialDbName = arrayOfficialDb[0].ToString();
                    }
                    #endregion
                    return officialDbName;
                }
                catch (Exception ex)
                {
                    // Any failure, including an empty candidate list, is reported through
                    // uploadStoreErrorLog and yields an empty name.
                    SqlProcessor.uploadStoreErrorLog(ex.Message.ToString(), "getOfficialDbName");
                    return "";
                }
                finally
                {
                    // The finally block closes the connection on both the success and the error
                    // return.
                    conn.Close();
                }
            }
            return "";
        }
    }
}
