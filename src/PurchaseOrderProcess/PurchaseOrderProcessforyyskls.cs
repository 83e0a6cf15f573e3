/*
 * Assigns a purchase-record (JH) bill number, writes the purchase sheet, and picks one database on
 * the local SQL Server instance. BeforePchSht fills the inherited jdInnerOrderId and jdOrderId
 * fields through getNewBillNoNo and stores them in jOrder under jh keys. proOrderInsertForPchSht
 * then fills each configured template from jOrder, plus the current detail, and runs it on the
 * shared sqlCmd. The order is a header insert, then an insert, an other-item insert and an
 * other-item update per detail, then a header update. getOfficialDbName keeps databases holding a
 * user table pos_mast, narrows them to one, and returns an empty string on error.
 */
using Newtonsoft.Json.Linq;
using StoreManager.PurchaseOrderProcess;
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforyyskls : PurchaseOrderProcessBase
    {

        /// <summary>
        /// The new-drug-code query is the SqlStrForUpdatePchShtDetail setting, returned unchanged.
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            return SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
        }

        public override void BeforePchSht(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // The ref arguments write straight into the inherited jd fields, which keep the
                // number after this call.
                getNewBillNoNo("JH", ref jdInnerOrderId, ref jdOrderId, sqlConn, sqlCmd);
                debugLog.displayLog("取到的进货记录新单号：" + jdInnerOrderId, "");
                au += "  取到的进货记录新单号：" + jdInnerOrderId;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取进货记录新单号出现异常：" + ex.Message, "");
                throw new Exception("取进货记录新单号出现异常:" + ex.Message);
            }
            // An empty result from numbering is rejected before jOrder is touched.
            if (jdInnerOrderId.Equals("") || jdOrderId.Equals(""))
            {
                debugLog.displayLog("进货记录生成的新单号为空。。。", "");
                throw new Exception("进货记录生成的新单号为空。。。");
            }
            // Templates that need the new number must refer to the jh keys, not to the jd field
            // names.
            jOrder["jhInnerOrderId"] = jdInnerOrderId;
            jOrder["jhOrderId"] = jdOrderId;
        }

        /// <summary>
        /// Returns what SqlProcessor.ExecuteCommd reported for the last insert that ran, either the
        /// header insert or the final detail insert. Other-item and update results are discarded,
        /// and 0 comes back when neither insert template is configured.
        /// </summary>
        public override int proOrderInsertForPchSht(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            string sqlStrForPchSht = SysConfigRequest.Instance.SqlStrForInsertPchShtOrder;
            string sqlStrForPchShtD = SysConfigRequest.Instance.SqlStrForInsertPchShtDetail;
            string sqlStrForPchShtOI = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
            string sqlStrForPchShtUpd = SysConfigRequest.Instance.SqlStrForUpdatePchShtOrder;
            string sqlStrForPchShtUpdD = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
            string sqlStrForPchShtUpdOI = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;

            // Each working copy is replaced by its filled text for one statement and then reset to
            // the raw template. Every detail is therefore filled from fresh placeholders instead
            // of the previous detail's finished SQL.
            string insertPchShtSqlStr = sqlStrForPchSht;
            string insertPchShtDetailSqlStr = sqlStrForPchShtD;
            string insertPchShtOIStr = sqlStrForPchShtOI;
            string updatePchShtSqlStr = sqlStrForPchShtUpd;
            string updatePchShtDetailSqlStr = sqlStrForPchShtUpdD;
            string updatePchShtOInsertStr = sqlStrForPchShtUpdOI;

            int resultTemp = 0;
            // orderId must convert to int, or the cast throws before any SQL runs; the value is
            // used only in log and error text.
            int oInnerId = (int)jOrder["orderId"];

            #region  插入进货单

            // An empty header template skips the insert; the header is filled from jOrder alone,
            // with no detail.
            if (!string.IsNullOrEmpty(sqlStrForPchSht))
            {
                insertPchShtSqlStr = JsonProcess.replaceStr(insertPchShtSqlStr, jOrder, null, "进货管理 汇总插入");

                try
                {
                    resultTemp = SqlProcessor.ExecuteCommd(insertPchShtSqlStr, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入进货汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + oInnerId.ToString(), "");
                    throw new Exception("插入进货汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + insertPchShtSqlStr);
                }
                insertPchShtSqlStr = sqlStrForPchSht;
            }
            #endregion

            #region  插入采购订单明细
            // details must be an array of objects; an empty array leaves only the header insert
            // and update.
            foreach (JObject detail in jOrder["details"])
            {
                // drugCode is read only for the log messages, but it is read for every detail even
                // when no per-detail template is set, and a missing drugCode throws here.
                string drugCode = detail["drugCode"].ToString();

                if (!string.IsNullOrEmpty(sqlStrForPchShtD))
                {
                    insertPchShtDetailSqlStr = JsonProcess.replaceStr(insertPchShtDetailSqlStr, jOrder, detail, "进货管理 明细插入");

                    try
                    {
                        resultTemp = SqlProcessor.ExecuteCommd(insertPchShtDetailSqlStr, sqlCmd);
                    }
                    catch (Exception ex3)
                    {
                        debugLog.displayLog("插入进货明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + oInnerId.ToString() + "及药品编码=" + drugCode + "处", "");
                        throw new Exception("插入进货明细表时出现异常 具体是：" + ex3.Message + "当前执行的sql是：" + insertPchShtDetailSqlStr);
                    }
                    // Resetting here is what lets the next detail substitute its own values.
                    insertPchShtDetailSqlStr = sqlStrForPchShtD;
                }

                #region  插入采购订单的其他明细
                // The other-item template is the same SqlStrForInsertPchShtOtherItem setting that
                // getNewBillNoNo runs as its numbering query; here it is filled with the current
                // detail.
                if (!string.IsNullOrEmpty(sqlStrForPchShtOI))
                {
                    insertPchShtOIStr = JsonProcess.replaceStr(insertPchShtOIStr, jOrder, detail, "进货管理 其它明细插入");
                    try
                    {
                        SqlProcessor.ExecuteCommd(insertPchShtOIStr, sqlCmd);
                    }
                    catch (Exception ex4)
                    {
                        debugLog.displayLog("插入进货其它明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + oInnerId.ToString() + "及药品编码=" + drugCode + "处", "");
                        throw new Exception("插入进货其它明细表时出现异常 具体是：" + ex4.Message + "当前执行的sql是：" + insertPchShtOIStr);
                    }
                    insertPchShtOIStr = sqlStrForPchShtOI;
                }
                #endregion

                #region  更新采购订单明细 
                // Within each detail the order is insert, other-item insert, then other-item
                // update, so the update can act on rows written just before it. This block updates
                // other items, not the detail row.
                if (!string.IsNullOrEmpty(sqlStrForPchShtUpdOI))
                {
                    updatePchShtOInsertStr = JsonProcess.replaceStr(updatePchShtOInsertStr, jOrder, detail, "进货管理 其它明细更新");
                    try
                    {
                        // The update's result is ignored and does not change the returned value.
                        SqlProcessor.ExecuteCommd(updatePchShtOInsertStr, sqlCmd);
                    }
                    catch (Exception ex5)
                    {
                        debugLog.displayLog("更新进货其它明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + oInnerId.ToString() + "及药品编码=" + drugCode + "处", "");
                        throw new Exception("更新进货其它明细表时出现异常 具体是：" + ex5.Message + "当前执行的sql是：" + updatePchShtOInsertStr);
                    }
                    updatePchShtOInsertStr = sqlStrForPchShtUpdOI;
                }
                #endregion

            }

            #endregion

            #region 更新采购订单

            // The header update runs once, after every detail has been processed.
            if (!string.IsNullOrEmpty(sqlStrForPchShtUpd))
            {
                updatePchShtSqlStr = JsonProcess.replaceStr(updatePchShtSqlStr, jOrder, null, "进货管理 汇总更新");
                sqlCmd.CommandText = updatePchShtSqlStr;
                try
                {
                    SqlProcessor.ExecuteCommd(updatePchShtSqlStr, sqlCmd);
                }
                catch (Exception ex6)
                {
                    debugLog.displayLog("更新进货汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + oInnerId.ToString(), "");
                    throw new Exception("更新进货汇总表时出现异常 具体是：" + ex6.Message + "当前执行的sql是：" + updatePchShtSqlStr);
                }
                updatePchShtSqlStr = sqlStrForPchShtUpd;
            }

            #endregion

            return resultTemp;
        }
        /// <summary>
        /// For JH, runs the SqlStrForInsertPchShtOtherItem setting; any other type gets an empty
        /// query. The query runs twice, once per id, so the ids match only if it returns the same
        /// value both times.
        /// </summary>
        private void getNewBillNoNo(string sheetType, ref string innerOrderId, ref string orderId, IDbConnection sqlConn, IDbCommand sqlCmd)
        {
            string sqlStr = "";
            if (sheetType == "JH")
            { // 采购单的最大单号
                sqlStr = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
            }
            else
            {
                sqlStr = "";
            }

            innerOrderId = GetResultStrinFormSQL(sqlStr, sqlCmd);
            orderId = GetResultStrinFormSQL(sqlStr, sqlCmd);

        }

        public override string getOfficialDbName()
        {
            // Opens its own connection to master on the local default instance, independent of the
            // sqlConn used for orders.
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
                    // Lists databases from master..sysdatabases with a non-negative status.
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
                        // A database becomes a candidate only when exactly one user table named
                        // pos_mast exists; the bracketed name has any ] doubled so it stays
                        // quoted.
                        string sql_uadb = string.Format("Select COUNT(*) from [{0}]..sysObjects Where xtype='U'and [name]<>'dtproperties' and name='pos_mast'", dataBaseName.Replace("]", "]]"));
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
                    // With several candidates, one with rows dated today wins if it is the only
                    // such one. Otherwise names containing lx are dropped and the remaining
                    // database with the most rows is taken.
                    if (arrayOfficialDb.Count > 1)
                    {//从arrayOfficialDb中除去旧版本的数据库  如需处理有多个又是当日产生的销售 则需要判断那一个当日产生的销售数更多
                        ArrayList arrayOfficialDb_todaySales_more_2 = new ArrayList();//存储当日有上传销售的正式运用数据库
                        foreach (string dataBaseName in arrayOfficialDb)
                        {
                            // Counts pos_mast rows whose rq column falls on the database server's
                            // current day.
                            string sql_today_sales = string.Format("select COUNT(*) from [{0}]..pos_mast where datediff(day,rq,getdate())=0", dataBaseName.Replace("]", "]]"));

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
                        // Zero or several databases with rows today fall through to the name
                        // filter.
                        if (arrayOfficialDb_todaySales_more_2.Count == 1)
                        {//如果只有一个当日产生的销售 则以该数据库为正式数据库
                            officialDbName = arrayOfficialDb_todaySales_more_2[0].ToString();
                        }
                        else
                        {//否则遍历arrayOfficialDb  删除含有旧版本特征数据的数据库名 计算剩余数据库存储销售数 然后挑选销售数最多的数据库与程序对接 菜鸟程序
                            //至少能保证销售数最多的数据库是程序最后使用的数据库
                            for (int q = 0; q < arrayOfficialDb.Count; q++)
                            {
                                // After RemoveAt, q-- rechecks the same index, so in [a_lx, b_lx,
                                // c] both lx names are removed and c is kept.
                                if (arrayOfficialDb[q].ToString().Contains("lx"))
                                {
                                    arrayOfficialDb.RemoveAt(q);
                                    q--;
                                }
                            }
                            // One name left after filtering is returned without counting rows.
                            if (arrayOfficialDb.Count == 1)
                            {
                                officialDbName = arrayOfficialDb[0].ToString();
                            }
                            else
                            {
                                // Starting at 0 with a strict > keeps the earliest of tied
                                // databases and picks index 0 when all counts are 0. If the filter
                                // removed every name, reading index 0 throws and the catch returns
                                // an empty string.
                                int maxSales = 0;
                                int maxNumberIndex = 0;
                                for (int i = 0; i < arrayOfficialDb.Count; i++)
                                {
                                    string dbName = arrayOfficialDb[i].ToString();
                                    string sql_today_sales = string.Format("select COUNT(*) from [{0}]..pos_mast", dbName.Replace("]", "]]"));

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
                        // A single candidate is returned directly; with none, indexing the empty
                        // list throws and the catch returns an empty string.
                        officialDbName = arrayOfficialDb[0].ToString();
                    }
                    #endregion
                    return officialDbName;
                }
                catch (Exception ex)
                {
                    // All errors are reported through uploadStoreErrorLog and give an empty name,
                    // while finally still closes the connection.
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
