/*
 * MySQL-backed purchase variant that fetches new document numbers, finds the store's database on a
 * local MySQL server and supplies matching default connection parameters. BeforeOrdTmp and
 * BeforePchTrans each run configured SQL, or a built-in default, through the caller's command.
 * They store the resulting purchase order number in jOrder["cgOrderId"] and the receipt number in
 * jOrder["shOrderId"]. Both turn an empty result or any error into an exception with a Chinese
 * message. getOfficialDbName repeats the candidate-narrowing search, using jxc_trd_salemain and
 * its OperTime column. getDefaultDBParam returns the same host, port and user as that connection
 * string.
 */
using MySql.Data;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Data;
using System.Windows.Forms;

namespace StoreManager.PurchaseOrderProcess
{
    /// <summary>
    /// 采购处理
    /// </summary>
    internal class PurchaseOrderProcessforyjl : PurchaseOrderProcessBase
    {
        /// <summary>
        /// The SQL has its placeholders filled from jOrder by JsonProcess.replaceStr before it
        /// runs, so configured SQL can refer to order fields.
        /// </summary>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                string orderSQL = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;
                if (string.IsNullOrWhiteSpace(orderSQL))
                {
                    // The default number is "GC", then SYSDATE()+0 (the current date-time as
                    // digits), then CEILING(RAND()*90000+10000), a number from 10000 up to 100000.
                    orderSQL = "select CONCAT('GC',SYSDATE() + 0,CEILING(RAND() * 90000 + 10000))";
                }
                //根据解析入库入库单
                orderSQL = JsonProcess.replaceStr(orderSQL, jOrder, null, "获取采购计划NO");
                // The query goes through the caller's sqlCmd rather than a connection opened here.
                string jdOrderId = GetResultStrinFormSQL(orderSQL, sqlCmd);
                if (!string.IsNullOrEmpty(jdOrderId))
                {
                    debugLog.displayLog("取到采购订单No为:" + jdOrderId, "");
                    jOrder["cgOrderId"] = jdOrderId;
                }
                else
                {
                    throw new Exception("取到采购订单No为空");
                }

            }
            catch (Exception ex)
            {
                // This also wraps the "empty" exception thrown above, so callers see one message
                // prefix for both an empty result and a SQL error.
                throw new Exception("取采购订单No出错,错误为: " + ex.Message.ToString());
            }
        }
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                string orderSQL = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
                if (string.IsNullOrWhiteSpace(orderSQL))
                {
                    // The default number is "GJ01" + today as yyyyMMdd + a six-digit sequence.
                    // substr(InStkNo,5,8) selects today's rows by the date after the
                    // four-character prefix. The sequence is one more than the largest last-six
                    // digits among those rows, or 000001 if there are none; for example, a
                    // previous maximum ending 000041 gives ...000042.
                    orderSQL = "select CONCAT('GJ01',DATE_FORMAT(SYSDATE(), '%Y%m%d'),LPAD(IFNULL(max(cast(RIGHT(InStkNo, 6) as SIGNED)) + 1, 1), 6, '0')) from jxc_trd_buymain where substr(InStkNo, 5, 8) = DATE_FORMAT(SYSDATE(), '%Y%m%d')";
                }
                //根据解析出库单
                orderSQL = JsonProcess.replaceStr(orderSQL, jOrder, null, "获取收货NO");
                string shOrderId = GetResultStrinFormSQL(orderSQL, sqlCmd);
                if (!string.IsNullOrEmpty(shOrderId))
                {
                    debugLog.displayLog("取到收货No为:" + shOrderId, "");
                    jOrder["shOrderId"] = shOrderId;
                }
                else
                {
                    throw new Exception("取到收货No为空");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("取收货No出错,错误为: " + ex.Message.ToString());
            }
        }
        public override string getOfficialDbName()
        {

            MySqlConnection conn = new MySqlConnection(String.Format("server={0};port={1};database={2};user id={3}; password={4};CharSet=utf8; ", "127.0.0.1", "3366", "mysql", "root", "YOUR_MYSQL_PASSWORD"));
            if (conn.State == ConnectionState.Closed)
            {
                string dbResult = "";
                try
                {
                    conn.Open();

                    ArrayList dbList = new ArrayList();
                    ArrayList retailDbList = new ArrayList();
                    ArrayList retailHaveDateDbList = new ArrayList();

                    DataTable schemaTable = new DataTable();
                    // show databases returns one column named "Database", which the loop below
                    // reads.
                    MySqlCommand sqlCmd = new MySqlCommand("show databases;", conn);
                    MySqlDataAdapter adapter = new MySqlDataAdapter(sqlCmd);
                    lock (adapter)
                    {
                        adapter.Fill(schemaTable);
                    }
                    foreach (DataRow dr in schemaTable.Rows)
                    {
                        dbList.Add(dr["Database"]);
                    }

                    foreach (string db in dbList)
                    {
                        //过滤无关库
                        if (!db.Equals("information_schema") && !db.Equals("mysql") && !db.Equals("performance_schema"))
                        {
                            // The schema name is bound as @schema. A count of 1 means the database
                            // has a base table named jxc_trd_salemain.
                            String availablesql = "select count(*) from information_schema.tables where table_schema=@schema and table_type='base table' and table_name='jxc_trd_salemain';";
                            DataTable availabletable = new DataTable();
                            MySqlCommand availableCmd = new MySqlCommand(availablesql, conn);
                            availableCmd.Parameters.AddWithValue("@schema", db);
                            MySqlDataAdapter availableadapter = new MySqlDataAdapter(availableCmd);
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
                    // One candidate goes straight to the else branch. With none, reading index 0
                    // there throws, and the catch returns "".
                    if (retailDbList.Count > 1)
                    {
                        foreach (string db1 in retailDbList)
                        {
                            // Doubling backticks keeps the name quoted. datediff(OperTime, now())
                            // = 0 counts the rows whose OperTime falls on today's date.
                            string datesql = String.Format("select COUNT(*) from `{0}`.jxc_trd_salemain  where datediff(OperTime,now())=0", db1.Replace("`", "``"));
                            DataTable datetable = new DataTable();
                            MySqlDataAdapter dateadapter = new MySqlDataAdapter(new MySqlCommand(datesql, conn));
                            lock (adapter)
                            {
                                dateadapter.Fill(datetable);
                            }
                            foreach (DataRow dataRow in datetable.Rows)
                            {
                                if (Int32.Parse(dataRow[0] == null ? "0" : dataRow[0].ToString()) > 0)
                                {
                                    retailHaveDateDbList.Add(db1);
                                }
                            }
                        }
                        // Same narrowing order as before: a unique database with today's sales,
                        // then names without "lx", then the largest table.
                        if (retailHaveDateDbList.Count == 1)
                        {
                            dbResult = retailHaveDateDbList[0].ToString();
                        }
                        else
                        {
                            // Decrementing i after RemoveAt re-checks the element that moved into
                            // the freed slot.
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
                                // A strictly larger count is needed to replace the best, so ties
                                // keep the earlier database.
                                int maxCount = 0;
                                int maxCountIndex = 0;
                                for (int i = 0; i < retailDbList.Count; i++)
                                {
                                    string db = retailDbList[i].ToString();
                                    string dateFromsql = String.Format("select COUNT(*) from `{0}`.jxc_trd_salemain", db.Replace("`", "``"));
                                    DataTable sqldatetable = new DataTable();
                                    MySqlDataAdapter sqldateadapter = new MySqlDataAdapter(new MySqlCommand(dateFromsql, conn));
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
                        // Only this single-candidate branch calls Global.setPW; the
                        // multi-candidate paths return without it.
                        dbResult = retailDbList[0].ToString();

                        Global.setPW("YOUR_MYSQL_PASSWORD");
                    }
                    return dbResult;
                }
                catch (Exception ex)
                {
                    SqlProcessor.uploadStoreErrorLog(ex.Message.ToString(), "getOfficialDbNameByMysql");
                    return "";
                }
                finally
                {
                    conn.Close();
                }

            }
            else
            {
                // Returns null here, whereas a failure inside the try returns an empty string.
                return null;
            }
        }
        
        /// <summary>
        /// The host holds the address and port joined by a comma, matching the server and port used
        /// in getOfficialDbName.
        /// </summary>
        public override JObject getDefaultDBParam()
        {
            JObject returnDBparam = new JObject
            {
                ["host"] = "127.0.0.1,3366",
                ["user"] = "root",
                ["pw"] = "YOUR_MYSQL_PASSWORD"
            };
            return returnDBparam;
        }
    }
}
