/*
 * Supplies sheet-number lookups, working-schema discovery and default connection settings for a
 * MySQL-backed purchase-order variant. BeforePchPlan and BeforeOrdTmp call getNewBiLLNoNo, which
 * runs a configured query chosen by sheet type through the inherited GetResultStrinFormSQL and
 * writes the result into inherited id fields. Each hook then checks that result for emptiness and
 * copies it into jOrder. getOfficialDbName opens its own connection to the local MySQL server and
 * narrows the schemas to one holding a clinich table. getDefaultDBParam returns settings matching
 * that connection, and new drug codes come only from configuration.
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
    class PurchaseOrderProcessforhys : PurchaseOrderProcessBase
    {
        /// <summary>
        /// JJ runs the SqlStrForInsertPchShtOtherItem setting, JD runs
        /// SqlStrForUpdatePchShtOtherItem, and GO or any other type gets an empty query. No
        /// fallback number is built, so an empty result reaches the caller's check unchanged, and
        /// both ids get the same string.
        /// </summary>
        private void getNewBiLLNoNo(string sheetType, ref string innerOrderId, ref string orderId, IDbConnection sqlConn, IDbCommand sqlCmd)
        {



            var sqlStr = "";

            if (sheetType.Equals("JJ"))
            {

                sqlStr = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
            }

            else if (sheetType.Equals("JD"))
            {
                sqlStr = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;
            }
            else if (sheetType.Equals("GO"))
            {
                sqlStr = "";

            }

            else
            {
                sqlStr = "";

            }

            var resultStr = GetResultStrinFormSQL(sqlStr, sqlCmd);

            innerOrderId = resultStr;
            orderId = resultStr;

        }

        /// <summary>
        /// Purchase-plan hook. It draws a JJ number into jjInnerOrderId and jjOrderId, logs it,
        /// appends it to au and copies both into jOrder.
        /// </summary>
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                getNewBiLLNoNo("JJ", ref jjInnerOrderId, ref jjOrderId, sqlConn, sqlCmd);
                debugLog.displayLog("取到的收货管理新单号：" + jjInnerOrderId, "");
                au = au + "  取到的收货管理新单号：" + jjInnerOrderId;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取收货管理新单号出现异常：" + ex.Message, "");
                throw new Exception("取收货管理新单号出现异常:" + ex.Message);

            }

            // This check sits outside the try, so its exception reaches the caller without the
            // catch's prefix.
            if (jjInnerOrderId.Equals("") || jjOrderId.Equals(""))
            {
                debugLog.displayLog("收货管理生成的新单号为空。。。", "");
                throw new Exception("采购管理生成的新单号为空。。。");
            }
            jOrder["jjInnerOrderId"] = jjInnerOrderId;
            jOrder["jjOrderId"] = jjOrderId;
        }

        /// <summary>
        /// Purchase-record hook with the same pattern, using JD and the jd fields.
        /// </summary>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                getNewBiLLNoNo("JD", ref jdInnerOrderId, ref jdOrderId, sqlConn, sqlCmd);
                debugLog.displayLog("取到的采购记录新单号：" + jdInnerOrderId, "");
                au = au + "  取到的采购记录新单号：" + jdInnerOrderId;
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

            jOrder["jdInnerOrderId"] = jdInnerOrderId;
            jOrder["jdOrderId"] = jdOrderId;
        }
        /// <summary>
        /// Uses the same selection rules as the SQL Server variant above, applied to schemas
        /// holding a base table named clinich, with edate as the day column. The connection is
        /// closed in finally. Exceptions are logged under getOfficialDbNameByMysql and give an
        /// empty string.
        /// </summary>
        public override string getOfficialDbName()
        {
            MySqlConnection connstr = new MySqlConnection(string.Format("server={0};port={1};database={2};user id={3}; password={4};CharSet=utf8; ", "127.0.0.1", "3306", "mysql", "root", "YOUR_DB_PASSWORD"));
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
                    MySqlDataAdapter da = new MySqlDataAdapter(new MySqlCommand("show databases;", connstr));
                    lock (da) { da.Fill(rt); }
                    foreach (DataRow temp in rt.Rows)
                    {
                        // show databases returns its names in a column called Database.
                        array.Add(temp["Database"]);
                    }

                    //遍历查询正式库
                    foreach (string item in array)
                    {
                        // MySQL's own schemas are skipped by exact name. The schema name goes in
                        // as a parameter, so this query needs no identifier quoting.
                        if (item != "information_schema" && item != "mysql" && item != "performance_schema")
                        {
                            string str = "select count(*) from information_schema.tables where table_schema=@schema and table_type='base table' and table_name='clinich';";
                            DataTable query = new DataTable();
                            MySqlCommand queryCmd = new MySqlCommand(str, connstr);
                            queryCmd.Parameters.AddWithValue("@schema", item);
                            MySqlDataAdapter queryDA = new MySqlDataAdapter(queryCmd);
                            lock (queryDA) { queryDA.Fill(query); }
                            foreach (DataRow row in query.Rows)
                            {
                                // A schema is kept only when the count of matching clinich base
                                // tables is exactly 1.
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
                            // datediff(edate, now()) is 0 when edate falls on the current server
                            // day. The schema name is backtick-quoted with backticks doubled.
                            string str = string.Format("select COUNT(*) from `{0}`.clinich  where datediff(edate,now())=0", item.Replace("`", "``"));

                            DataTable query = new DataTable();
                            MySqlDataAdapter queryDA = new MySqlDataAdapter(new MySqlCommand(str, connstr));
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
                            // Drops names containing lx while more than one candidate remains.
                            // Decrementing i offsets the left shift after RemoveAt.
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
                                // Keeps the first schema with the strictly largest clinich row
                                // count. Ties keep the earlier one, and all-zero counts leave
                                // index 0.
                                for (int i = 0; i < actualDB.Count; i++)
                                {
                                    string currentDB = actualDB[i].ToString();
                                    string str = string.Format("select COUNT(*) from `{0}`.clinich", currentDB.Replace("`", "``"));

                                    DataTable query = new DataTable();
                                    MySqlDataAdapter queryDA = new MySqlDataAdapter(new MySqlCommand(str, connstr));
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
                        // With one candidate, it is returned and Global.setPW receives the
                        // connection's password. With none, actualDB[0] throws first, so setPW is
                        // skipped and the catch returns an empty string.
                        result = actualDB[0].ToString();
                        Global.setPW("YOUR_DB_PASSWORD");
                    }

                    return result;
                }
                catch (Exception ex)
                {
                    SqlProcessor.uploadStoreErrorLog(ex.Message.ToString(), "getOfficialDbNameByMysql");
                    return "";
                }
                finally { connstr.Close(); }
            // Reached only if the new connection is not closed. Unlike the other exits, it returns
            // null rather than an empty string.
            return null;
        }

        /// <summary>
        /// Host and port are joined by a comma. The user and password match the connection opened
        /// in getOfficialDbName.
        /// </summary>
        public override JObject getDefaultDBParam()
        {
            JObject data = new JObject
            {
                { "host", "127.0.0.1,3306" },
                { "user", "root" },
                { "pw", "YOUR_DB_PASSWORD" }


            };
            return data;
        }

        /// <summary>
        /// Returns the configured text as is, with no built-in fallback query.
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            return SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
        }
    }


}
