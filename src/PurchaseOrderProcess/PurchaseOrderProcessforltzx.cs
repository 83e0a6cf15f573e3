/*
 * Store-specific overrides of the purchase order process base class. GetSqlforNewDrugCode and the
 * private bill-number helper both read SQL text held by the SysConfigRequest singleton.
 * BeforePchTrans runs that helper on the caller's command to fetch a receipt number, stores it in
 * two inherited fields and copies it into the order JSON. getOfficialDbName opens its own SQL
 * Server connection to master, finds the user databases that contain an ls_daymast table, and
 * narrows them to one name through a chain of tie-breaks, returning an empty string when anything
 * fails.
 */
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforltzx : PurchaseOrderProcessBase
    {
        //重写获取采购计划单Sql
        protected override string GetSqlforNewDrugCode()
        {
            // An empty configured string triggers a reload of the system configuration before the
            // value is read; whatever the reload leaves is returned, which may still be empty.
            if (SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail.Equals(""))
            {
                SysConfigRequest.Instance.RequestSysConfig(null, null);
            }
            return SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
        }
        //重写获取新单号方法
        private void getNewBiLLNoNo(string sheetType, ref string innerOrderId, ref string orderId, IDbConnection sqlConn, IDbCommand sqlCmd)
        {
            // The sheet type only chooses which configured SQL string runs: JD uses the
            // insert-other-item text, JR the update-other-item text, and anything else the
            // update-detail text. The single result is written to both outputs, so innerOrderId
            // and orderId always end up equal; sqlConn is not used.
            string sql = "";
            if (sheetType == "JD")
            {
              sql = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
            }
            else if (sheetType == "JR")
            {
              sql = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;
            }
            else
            {
                sql = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
            }
            // The caller's sqlCmd is passed to the base helper rather than letting it open its own
            // command.
            innerOrderId = base.GetResultStrinFormSQL(sql, sqlCmd);
            orderId = innerOrderId;
        }
        /// <summary>
        /// Fetches a JR number into jrInnerOrderId and jrOrderId, logs it, and converts any failure
        /// into a new Exception whose message carries a description prefix. An empty number is
        /// rejected before jOrder is touched.
        /// </summary>
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            
            //采购入库单执行前对orderId进行生成
            try
            {
                getNewBiLLNoNo("JR", ref this.jrInnerOrderId, ref this.jrOrderId, sqlConn, sqlCmd);
                debugLog.displayLog("取到的草稿单新单号：" + this.jrInnerOrderId, "");
                // au is an inherited running text; each call appends the new number after two
                // spaces.
                base.au = base.au + "  取到的草稿单新单号：" + this.jrInnerOrderId;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取草稿单新单号出现异常：" + ex.Message, "");
                throw new Exception("取草稿单新单号出现异常:" + ex.Message);
            }
            // An empty result aborts the step as well, so an empty configured SQL cannot produce
            // an order with no number.
            if (jrInnerOrderId.Equals("") || jrOrderId.Equals(""))
            {
                debugLog.displayLog("草稿单生成的新单号为空。。。", "");
                throw new Exception("草稿单生成的新单号为空。。。");                    
            }
            // Only COrderId is written; the inner id stays in the instance field.
            jOrder["COrderId"] = jrOrderId;
        }
        /// <summary>
        /// Chooses one database among several candidates. Worked case: A, B_lx and C all hold
        /// ls_daymast. If only B_lx has a row dated today, it wins. If none or two do, B_lx is
        /// dropped because it contains 'lx', and of A and C the one whose ls_daymast has more rows
        /// is returned, with ties going to the earlier one in the list.
        /// </summary>
        public override string getOfficialDbName()
        {
            // A fresh connection to the local default instance's master database is built on each
            // call and closed in the finally block.
            SqlConnection conn = new SqlConnection(String.Format("server={0};database={1};uid={2};pwd={3};Trusted_Connection=Yes", ".", "master", "sa", ""));
            string OfficialDBName = "";

            // A new SqlConnection starts in the Closed state, so this branch is the one taken on
            // each call.
            if (conn.State == ConnectionState.Closed)
            {
                try
                {
                    conn.Open();
                    ArrayList databaseNameList = new ArrayList();
                    ArrayList finalOfficialDBList = new ArrayList();
                    ArrayList finallastInOfficialDBList = new ArrayList();

                    DataTable dataTableOfDatabaseName = new DataTable();
                    // Reads every database name from the legacy sysdatabases view whose status is
                    // non-negative.
                    SqlDataAdapter sqlAdapterOfDataNameListCommand = new SqlDataAdapter($"select name from master..sysdatabases where status>=0", conn);
                    // Every Fill in this method locks this same first adapter object. It is
                    // created per call, so no other call shares the lock.
                    lock (sqlAdapterOfDataNameListCommand)
                    {
                        sqlAdapterOfDataNameListCommand.Fill(dataTableOfDatabaseName);
                    }
                    foreach (DataRow row in dataTableOfDatabaseName.Rows)
                    {
                        databaseNameList.Add(row["name"]);
                    }

                    //循环数据库名称列表，获取ls_daymast的表存在数据库名称列表
                    foreach (string name in databaseNameList)
                    {
                        //系统库跳过
                        if (name == "master" || name == "model" || name == "msdb" || name == "Northwind" || name == "pubs" || name == "tempdb")
                        {
                            continue;
                        }
                        // Counts user tables named ls_daymast in the candidate database. Any ']'
                        // in the name is doubled so the bracketed identifier stays intact. A count
                        // of exactly 1 makes the database a candidate; the six built-in and sample
                        // names above are skipped by exact match.
                        string databaseNameColumnLevel = $"Select COUNT(*) from [{name.Replace("]", "]]")}]..sysObjects Where xtype='U'and [name]<>'dtproperties' and name='ls_daymast'";

                        DataTable dataTableofDatabaseNameColumnLevel = new DataTable();
                        SqlDataAdapter sqlAdapterOffDatabaseNameListColumnLevelCommand = new SqlDataAdapter(databaseNameColumnLevel, conn);
                        lock (sqlAdapterOfDataNameListCommand)
                        {
                            sqlAdapterOffDatabaseNameListColumnLevelCommand.Fill(dataTableofDatabaseNameColumnLevel);
                        }
                        foreach (DataRow row in dataTableofDatabaseNameColumnLevel.Rows)
                        {
                            if (row[0].ToString().Equals("1"))
                            {
                                finalOfficialDBList.Add(name);
                            }
                        }
                    }


                    // With more than one candidate, the first test keeps those whose ls_daymast
                    // has at least one row dated today.
                    if (finalOfficialDBList.Count > 1)
                    {

                        //ls_daymast日结成功后，会生成打单记录表，因此可以认定当前的数据库是正式库，测试库无法生成。
                        foreach (string name in finalOfficialDBList)
                        {
                            // datediff(day, rq, getdate())=0 matches rows on the same calendar day
                            // as the server clock, whatever their time of day.
                            string DayMastSql = $"select COUNT(*) from [{name.Replace("]", "]]")}]..ls_daymast where datediff(day,rq,getdate())=0";
                            DataTable DayMastDataTable = new DataTable();
                            SqlDataAdapter DayMastSqlAdapterCommand = new SqlDataAdapter(DayMastSql, conn);
                            lock (sqlAdapterOfDataNameListCommand)
                            {
                                DayMastSqlAdapterCommand.Fill(DayMastDataTable);
                            }
                            foreach (DataRow row in DayMastDataTable.Rows)
                            {
                                if (Int32.Parse(row[0] == null? "0" : row[0].ToString()) > 0)
                                {
                                    finallastInOfficialDBList.Add(name);
                                }
                            }
                        }


                        //数组中只有一个，代表这个库是正式库
                        if (finallastInOfficialDBList.Count == 1)
                        {
                            // Exactly one database with today's rows decides the result. Zero or
                            // several fall through to the name and size tie-breaks.
                            OfficialDBName = finallastInOfficialDBList[0].ToString();

                        }
                        else
                        {
                            //把带lx的给去掉
                            for(int x=0;x< finalOfficialDBList.Count;x++)
                            {
                                // Removes candidates whose name contains lowercase 'lx'
                                // (case-sensitive) until only one remains; x-- re-checks the index
                                // that the removal shifted down. Example: [a_lx, b_lx, c] becomes
                                // [c], while [a_lx, b_lx] becomes [b_lx].
                                if (finalOfficialDBList[x].ToString().Contains("lx") && finalOfficialDBList.Count > 1)
                                {
                                    finalOfficialDBList.RemoveAt(x);
                                    x--;
                                }
                            }
                            if (finalOfficialDBList.Count == 1)
                            {
                                OfficialDBName = finalOfficialDBList[0].ToString();
                            }
                            else
                            {
                                // Falls back to the candidate whose ls_daymast holds the most
                                // rows. The strict > keeps the earliest candidate on ties, and if
                                // every count is 0, index 0 is returned.
                                int maxRowCount = 0;
                                int tempindex = 0;
                                for (int i = 0; i < finalOfficialDBList.Count; i++)
                                {
                                    string tempname = finalOfficialDBList[i].ToString();
                                    string Temp_ls_daymast_Sql = $"select COUNT(*) from [{tempname.Replace("]", "]]")}]..ls_daymast";
                                    DataTable tempdataTable = new DataTable();
                                    SqlDataAdapter sqlAdaptterofTemp_ls_daymast = new SqlDataAdapter(Temp_ls_daymast_Sql, conn);
                                    lock (sqlAdapterOfDataNameListCommand)
                                    {
                                        sqlAdaptterofTemp_ls_daymast.Fill(tempdataTable);
                                    }
                                    // Rows[0][0] is the single COUNT(*) value of the query.
                                    int tempRowCount = Int32.Parse(tempdataTable.Rows[0][0] == null ? "0" : tempdataTable.Rows[0][0].ToString());
                                    if (tempRowCount > maxRowCount)
                                    {
                                        maxRowCount = tempRowCount;
                                        tempindex = i;
                                    }
                                }
                                OfficialDBName = finalOfficialDBList[tempindex].ToString();

                            }
                            
                        }

                    }
                    else
                    {
                        // With one candidate it is taken directly. With zero candidates, index 0
                        // throws, and the catch below turns that into an empty string.
                        OfficialDBName = finalOfficialDBList[0].ToString();
                    }
                    return OfficialDBName;
                }
                catch (Exception ex)
                {
                    // Any failure is reported through uploadStoreErrorLog and returned as an empty
                    // string; the finally block still closes the connection.
                    SqlProcessor.uploadStoreErrorLog(ex.Message.ToString(), "getOfficialDbName");
                    return "";
                    
                }
                finally
                {
                    conn.Close();
                    
                }
            }
            else
            {
                return "";
            }
                      
        }
    }
}
