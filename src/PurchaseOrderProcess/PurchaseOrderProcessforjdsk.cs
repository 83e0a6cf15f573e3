/*
 * Serves the variant whose store may hold several databases. getOfficialDbName scans the local SQL
 * Server for databases that contain a pos_mast table and picks one of them. BeforeOrdTmp fetches a
 * purchase-order number into jOrder before the record stage. GetSqlforNewDrugCode reloads the
 * system configuration when no new-code query is set and has no built-in query of its own.
 * getNewBiLLNoNo picks a number query by sheet type.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforjdsk : PurchaseOrderProcessBase
    {
        #region 工作方法

        /// <summary>
        /// When the setting is an empty string, asks SysConfigRequest to load the configuration
        /// again. It then returns whatever the setting holds afterwards, which may still be empty.
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            if (SysConfigRequest.Instance.SqlStrForNewDrugCode.Equals(""))
            {
                SysConfigRequest.Instance.RequestSysConfig(null, null);
            }
            return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }

        //验收前获取订单
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // Same lookup as PurchaseOrderProcessforhk.BeforeOrdTmp: fill the
                // SqlStrForUpdatePchShtDetail template from jOrder, store the result under
                // "jOrder", and treat an empty result as failure.
                string sqlStr = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail, jOrder, null, "获取采购订单NO");

                string tmpStr = GetResultStrinFormSQL(sqlStr, sqlCmd);
                if (!string.IsNullOrEmpty(tmpStr))
                {
                    debugLog.displayLog("取到采购订单No为:" + tmpStr, "");
                    jOrder["jOrder"] = tmpStr;
                }
                else
                {
                    throw new Exception("取到采购订单No为空");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("取采购订单No出错,错误为: " + ex.Message.ToString());
            }
        }

        /// <summary>
        /// Picks the query by sheet type: "JD" uses SqlStrForInsertPchShtOtherItem, "JR" uses
        /// SqlStrForUpdatePchShtOtherItem, and anything else uses SqlStrForUpdatePchShtDetail. The
        /// chosen template is run as it is, without being filled from an order.
        /// </summary>
        private void getNewBiLLNoNo(string sheetType, ref string innerOrderId, ref string orderId, IDbConnection sqlConn, IDbCommand sqlCmd)
        {
            string sqlStr = "";
            if (sheetType == "JD")
            {
                sqlStr = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;

            }
            else if (sheetType == "JR")
            {
                sqlStr = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;

            }
            else
            {
                sqlStr = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;

            }
            innerOrderId = GetResultStrinFormSQL(sqlStr, sqlCmd);
            // A second, separate run of the same query. The two outputs are equal only if the
            // query returns the same value both times.
            orderId = GetResultStrinFormSQL(sqlStr, sqlCmd);
        }

        #endregion

        /// <summary>
        /// Connects to master on the local server, lists its databases, and returns the name of the
        /// one it picks as the store's working database. On any error it returns an empty string.
        /// </summary>
        public override string getOfficialDbName()
        {

            //处理一个门店有多个数据库问题 调入库单时处理
            SqlConnection conn = new SqlConnection(string.Format("server={0};database={1};uid={2};pwd={3};Trusted_Connection=Yes",
                                ".", "master", "sa", ""));
            // Stays empty unless a database is chosen.
            string dbName = "";
            // A newly created SqlConnection starts Closed, so this block runs on every call.
            if (conn.State == ConnectionState.Closed)
            {
                try
                {
                    conn.Open();
                    ArrayList databases = new ArrayList();
                    ArrayList lishiLs = new ArrayList();
                    ArrayList todayLs = new ArrayList();
                    DataTable dtbls = new DataTable();
                    SqlDataAdapter sqlAdapter = new SqlDataAdapter("select name from master..sysdatabases where status>=0", conn);
                    lock (sqlAdapter) { sqlAdapter.Fill(dtbls); }
                    foreach (DataRow dbRow in dtbls.Rows)
                    {
                        databases.Add(dbRow["name"]);
                    }
                    foreach (string schemaName in databases)
                    {
                        // Skips the system databases and the Northwind and pubs sample databases.
                        // For each remaining database it counts user tables named pos_mast, and a
                        // count of exactly 1 makes the database a candidate.
                        if (schemaName != "master" && schemaName != "model" && schemaName != "msdb" && schemaName != "Northwind" && schemaName != "pubs" && schemaName != "tempdb")
                        {
                            string sqlStr = string.Format("Select COUNT(*) from [{0}]..sysObjects Where xtype='U'and [name]<>'dtproperties' and name='pos_mast'", schemaName);
                            DataTable dt = new DataTable();
                            SqlDataAdapter sqlA = new SqlDataAdapter(sqlStr, conn);
                            lock (sqlAdapter) { sqlA.Fill(dt); }
                            foreach (DataRow row in dt.Rows)
                            {
                                if (row[0].ToString().Equals("1"))
                                {
                                    lishiLs.Add(schemaName);

                                }
                            }
                        }
                    }
                    //两个旧空库则选一个新库作为真正的库
                    if (lishiLs.Count > 1)
                    {
                        // With several candidates, first collect those that have a pos_mast row
                        // dated today, meaning datediff by day between rq and getdate() is 0.
                        foreach (string dbn in lishiLs)
                        {
                            string sqlStr = string.Format("select COUNT(*) from [{0}]..pos_mast where datediff(day,rq,getdate())=0", dbn);
                            DataTable dt = new DataTable();
                            SqlDataAdapter sqlA = new SqlDataAdapter(sqlStr, conn);
                            lock (sqlAdapter) { sqlA.Fill(dt); }
                            foreach (DataRow row in dt.Rows)
                            {
                                if (int.Parse(row[0] == null ? "0" : row[0].ToString()) > 0)
                                {
                                    todayLs.Add(dbn);
                                }
                            }
                        }
                        // If exactly one candidate has sales today, it is chosen. With zero or
                        // several, the name filter below runs over all candidates, not only those
                        // with sales today.
                        if (todayLs.Count == 1)
                        {
                            dbName = todayLs[0].ToString();
                        }
                        else //两个都没有销售记录就去掉lx开头的
                        {

                            // Removes every candidate whose name contains "lx" anywhere.
                            // Decrementing i after RemoveAt re-checks the entry that moved into
                            // the freed slot. Example: for [a, lxb, c], lxb is removed at i=1, i
                            // goes back to 0, and c is then checked at i=1.
                            for (int i = 0; i < lishiLs.Count; i++)
                            {
                                if (lishiLs[i].ToString().Contains("lx"))
                                {
                                    lishiLs.RemoveAt(i);
                                    i--;
                                }
                            }

                            // If one name is left after filtering, it is taken directly.
                            if (lishiLs.Count == 1)
                            {
                                dbName = lishiLs[0].ToString();
                            }
                            else //两个都没有销售记录则选一个销售记录多的
                            {
                                // Otherwise the candidate with the most pos_mast rows wins. On a
                                // tie the earlier one is kept, because only a strictly larger
                                // count replaces it, and if every count is 0 the first remaining
                                // name is chosen. If the filter removed every candidate,
                                // lishiLs[0] throws and the catch returns an empty string.
                                int biggerNum = 0, numindex = 0;
                                for (int i = 0; i < lishiLs.Count; i++)
                                {
                                    string dName = lishiLs[i].ToString();
                                    string sqlStr = string.Format("select COUNT(*) from [{0}]..pos_mast", dName);
                                    DataTable dt = new DataTable();
                                    SqlDataAdapter sqlA = new SqlDataAdapter(sqlStr, conn);
                                    lock (sqlAdapter) { sqlA.Fill(dt); }
                                    int Tatolnum = int.Parse(dt.Rows[0][0] == null ? "0" : dt.Rows[0][0].ToString());
                                    if (Tatolnum > biggerNum)
                                    {
                                        biggerNum = Tatolnum;
                                        numindex = i;
                                    }

                                }
                                dbName = lishiLs[numindex].ToString();
                            }

                        }


                    }
                    else
                    {

                        // A single candidate is taken as it is. With no candidates at all, this
                        // index throws and the catch below turns it into an empty result.
                        dbName = lishiLs[0].ToString();
                    }
                    return dbName;

                }
                catch (Exception ex)
                {
                    // The error goes to the store error log under this method's name, and the
                    // caller only sees an empty string.
                    SqlProcessor.uploadStoreErrorLog(ex.Message.ToString(), "getOfficialDbName");
                    return "";
                }
                finally
                {
                    // Closes the connection on every exit from the try block, including both
                    // returns.
                    conn.Close();
                }
            }
            return "";

        }

    }

}
