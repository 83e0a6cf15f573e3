/*
 * Provides purchase-order (JD) numbering and database selection for stores whose databases are
 * identified by a user table named ls_fs. BeforeOrdTmp gets two numbers from getNewBillNoNo into
 * the inherited jdInnerOrderId and jdOrderId fields and copies them into jOrder under keys of the
 * same names. getNewBillNoNo runs two configured queries, one for each id, and substitutes 1 for
 * an empty result. getOfficialDbName opens its own connection to a fixed server and keeps the
 * databases holding ls_fs. It narrows them to one by today's rows, then by name, then by total
 * rows, returning an empty string on error.
 */
using Newtonsoft.Json.Linq;
using StoreManager.PurchaseOrderProcess;
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforytx : PurchaseOrderProcessBase
    {
        /// <summary>
        /// The new-drug-code query is taken from the SqlStrForUpdatePchShtDetail setting and
        /// returned unchanged.
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            return SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
        }

        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // The ref arguments write straight into the inherited jd fields, which keep the
                // numbers after this call.
                getNewBillNoNo("JD", ref jdInnerOrderId, ref jdOrderId, sqlConn, sqlCmd, debugLog);
                debugLog.displayLog("取到的采购记录新单号：" + jdInnerOrderId, "");
                au += "  取到的采购记录新单号：" + jdInnerOrderId;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取采购记录新单号出现异常：" + ex.Message, "");
                throw new Exception("取采购记录新单号出现异常:" + ex.Message);
            }
            if (jdInnerOrderId.Equals("") || jdOrderId.Equals(""))
            {
                debugLog.displayLog("采购记录生成的新单号为空。。。", "");
                throw new Exception("采购记录生成的新单号为空。。。");
            }
            // Templates read the new numbers from these jd keys.
            jOrder["jdInnerOrderId"] = jdInnerOrderId;
            jOrder["jdOrderId"] = jdOrderId;
        }


        private void getNewBillNoNo(string sheetType, ref string innerOrderId, ref string orderId, IDbConnection sqlConn, IDbCommand sqlCmd, Log debugLog)
        {
            string insertSql = "";
            string updateSql = "";

            // Only JD selects queries; any other type leaves both SQL strings empty, and they are
            // still passed to GetResultStrinFormSQL.
            if (sheetType == "JD")
            {
                insertSql = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
                updateSql = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;
            }

            // Two separate queries feed the two ids, so innerOrderId and orderId can differ,
            // unlike setups that share a single result.
            string insertId = GetResultStrinFormSQL(insertSql, sqlCmd);
            string updateId = GetResultStrinFormSQL(updateSql, sqlCmd);

            // An empty query result becomes 1 instead of an empty id.
            if (insertId.Equals(""))
            {
                insertId = "1";
            }
            if (updateId.Equals(""))
            {
                updateId = "1";
            }
            innerOrderId = insertId;
            orderId = updateId;
        }

        public override string getOfficialDbName()
        {
            // Opens a connection of its own to master on a fixed server address and port, separate
            // from the sqlConn used for orders.
            SqlConnection conn = new SqlConnection(string.Format("server={0};database={1};uid={2};pwd={3};Trusted_Connection=Yes", "127.0.0.1,8829", "master", "sa", ""));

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
                        // case-sensitive name.
                        if (dataBaseName == "master") continue;
                        if (dataBaseName == "model") continue;
                        if (dataBaseName == "msdb") continue;
                        if (dataBaseName == "Northwind") continue;
                        if (dataBaseName == "pubs") continue;
                        if (dataBaseName == "tempdb") continue;
                        // A database is a candidate only when exactly one user table named ls_fs
                        // exists; its name is bracketed with any ] doubled so it stays quoted.
                        string sql_uadb = string.Format("Select COUNT(*) from [{0}]..sysObjects Where xtype='U'and [name]<>'dtproperties' and name='ls_fs'", dataBaseName.Replace("]", "]]"));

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
                    // With several candidates, the only one with rows dated today is preferred.
                    // Otherwise names containing lx are dropped and the database with the most
                    // rows is taken.
                    if (arrayOfficialDb.Count > 1)
                    {//从arrayOfficialDb中除去旧版本的数据库  如需处理有多个又是当日产生的销售 则需要判断那一个当日产生的销售数更多
                        ArrayList arrayOfficialDb_todaySales_more_2 = new ArrayList();//存储当日有上传销售的正式运用数据库

                        foreach (string dataBaseName in arrayOfficialDb)
                        {
                            // Counts ls_fs rows whose 日期 column falls on the database server's
                            // current day.
                            string sql_uadb_todaySales = string.Format("select COUNT(*) from [{0}]..ls_fs where datediff(day,日期,getdate())=0", dataBaseName.Replace("]", "]]"));

                            DataTable table_uadb_todaySales = new DataTable();
                            SqlDataAdapter dataAdapter_uadb_todaySales = new SqlDataAdapter(sql_uadb_todaySales, conn);
                            lock (dataAdapter)
                            {
                                dataAdapter_uadb_todaySales.Fill(table_uadb_todaySales);
                            }
                            foreach (DataRow row in table_uadb_todaySales.Rows)
                            {
                                if (int.Parse(row[0] == null ? "0" : row[0].ToString()) > 0)
                                {
                                    arrayOfficialDb_todaySales_more_2.Add(dataBaseName);
                                }
                            }
                        }
                        // Exactly one database with rows today decides; zero or several go on to
                        // the name filter.
                        if (arrayOfficialDb_todaySales_more_2.Count == 1)
                        {//如果只有一个当日产生的销售 则以该数据库为正式数据库
                            officialDbName = arrayOfficialDb_todaySales_more_2[0].ToString();
                        }
                        else
                        {//否则遍历arrayOfficialDb  删除含有旧版本特征数据的数据库名 计算剩余数据库存储销售数 然后挑选销售数最多的数据库与程序对接 菜鸟程序
                            //至少能保证销售数最多的数据库是程序最后使用的数据库
                            for (int q = 0; q < arrayOfficialDb.Count; q++)
                            {
                                // The q-- rechecks the index the next name slid into after
                                // RemoveAt, so adjacent lx names are all removed; for [a_lx, b_lx,
                                // c] only c is kept.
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
                                // Starting at 0 with a strict > keeps the first of tied databases
                                // and picks index 0 when every count is 0. If the filter emptied
                                // the list, reading index 0 throws and the catch returns an empty
                                // string.
                                int maxSales = 0;
                                int maxNumberIndex = 0;
                                for (int i = 0; i < arrayOfficialDb.Count; i++)
                                {
                                    string dbName = arrayOfficialDb[i].ToString();
                                    string sql_today_sales = string.Format("select COUNT(*) from [{0}]..ls_fs", dbName.Replace("]", "]]"));
                                    DataTable table_today_sales = new DataTable();
                                    SqlDataAdapter dataAdapter_today_sales = new SqlDataAdapter(sql_today_sales, conn);
                                    lock (dataAdapter)
                                    {
                                        dataAdapter_today_sales.Fill(table_today_sales);
                                    }
                                    // Reads the single COUNT(*) cell from the first row of the
                                    // result.
                                    int saleNum = int.Parse(table_today_sales.Rows[0][0] == null ? "0" : table_today_sales.Rows[0][0].ToString());
                                    if (saleNum > maxSales)
                                    {
                                        maxSales = saleNum;
                                        maxNumberIndex = i;
                                    }
                                }
                                officialDbName = arrayOfficialDb[maxNumberIndex].ToString();
                            }
                        }
                    }
                    else
                    {
                        // Exactly one candidate is returned as is; with none, indexing the empty
                        // list throws and the catch returns an empty string.
                        officialDbName = arrayOfficialDb[0].ToString();
                    }
                    #endregion
                    return officialDbName;
                }
                catch (Exception ex)
                {
                    // Errors are reported through uploadStoreErrorLog and turned into an empty
                    // name, while finally still closes the connection.
                    SqlProcessor.uploadStoreErrorLog(ex.Message.ToString(), "getOfficialDbName");
                    return "";
                }
                finally
                {
                    conn.Close();
                }
            }
            return "";
        }
    }
}
