/*
 * Customizes the purchase-order flow for yysk. BeforeOrdTmp and BeforePchTrans each obtain a pair
 * of new bill numbers ("JD" or "JR"), keep them on the instance, log them and add them to the
 * order JSON. The numbers come from SQL strings held in system config, run on the caller's command
 * through the inherited query helper. getOfficialDbName separately scans the local SQL Server for
 * databases holding a pos_mast table and picks one. It prefers a database with rows dated today,
 * then names without "lx", then the database with the most pos_mast rows.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Windows.Forms;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforyysk : PurchaseOrderProcessBase
    {

        protected override String GetSqlforNewDrugCode()
        {
            // The SQL text is requested from system config only while it is still an empty string;
            // once it has been loaded, later calls return the stored value without another
            // request.
            if (SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail.Equals(""))
            {
                SysConfigRequest.Instance.RequestSysConfig(null, null);
            }
            return SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;

        }

        /// <summary>
        /// Obtains the "JD" pair of bill numbers, keeps them in the inherited jd fields and appends
        /// them to the au trace string, then copies both into jOrder; any failure or empty result
        /// throws, so jOrder is only extended when both numbers are non-empty.
        /// </summary>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                this.getNewBiLLNoNo("JD", ref this.jdInnerOrderId, ref this.jdOrderId, sqlConn, sqlCmd);
                debugLog.displayLog("取到的采购记录新单号：" + this.jdInnerOrderId, "");
                this.au = this.au + "  取到的采购记录新单号：" + this.jdInnerOrderId;
            }
            catch (Exception e)
            {
                debugLog.displayLog("取采购记录新单号出现异常：" + e.Message, "");
                // The original exception is replaced by a plain Exception that keeps only its
                // message, prefixed with this context text.
                throw new Exception("取采购记录新单号出现异常:" + e.Message);
            }

            // Checked after the try block so that an empty but non-failing SQL result is also
            // rejected before the numbers reach jOrder.
            if (this.jdInnerOrderId.Equals("") || this.jdOrderId.Equals(""))
            {
                debugLog.displayLog("采购记录生成的新单号为空。。。", "");
                throw new Exception("采购记录生成的新单号为空。。。");
            }
            //给采购记录追加单据号参数
            jOrder["jdInnerOrderId"] = this.jdInnerOrderId;
            jOrder["jdOrderId"] = this.jdOrderId;
        }

        /// <summary>
        /// Same sequence as BeforeOrdTmp, but with sheet type "JR", the jr fields and the
        /// receiving-management keys in jOrder.
        /// </summary>
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                this.getNewBiLLNoNo("JR", ref this.jrInnerOrderId, ref this.jrOrderId, sqlConn, sqlCmd);
                debugLog.displayLog("取到的收货管理新单号：" + this.jrInnerOrderId, "");
                this.au = this.au + "  取到的收货管理新单号：" + this.jrInnerOrderId;
            }
            catch (Exception e)
            {
                debugLog.displayLog("取收货管理新单号出现异常：" + e.Message, "");
                throw new Exception("取收货管理新单号出现异常:" + e.Message);
            }

            if (this.jrInnerOrderId.Equals("") || this.jrOrderId.Equals(""))
            {
                debugLog.displayLog("收货管理生成的新单号为空。。。", "");
                throw new Exception("收货管理生成的新单号为空。。。");
            }
            //给收货管理追加单据号参数
            jOrder["jrInnerOrderId"] = this.jrInnerOrderId;
            jOrder["jrOrderId"] = this.jrOrderId;
        }


        private void getNewBiLLNoNo(String sheetType, ref String innerOrderId, ref String orderId, IDbConnection sqlConn, IDbCommand sqlCmd)
        {
            string SqlStr = "";

            // "JD" selects the insert-other-item SQL, "JR" the update-other-item SQL, and any
            // other sheet type falls back to the update-detail SQL.
            if (sheetType == "JD")
            {
                SqlStr = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
            }
            else if (sheetType == "JR")
            {
                SqlStr = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;

            }
            else
            {
                SqlStr = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
            }

            // Both outputs come from running the same SQL text twice in a row on sqlCmd, so
            // innerOrderId and orderId are the results of two separate executions.
            innerOrderId = this.GetResultStrinFormSQL(SqlStr, sqlCmd);
            orderId = this.GetResultStrinFormSQL(SqlStr, sqlCmd);

        }




        /// <summary>
        /// Returns the name of the local business database to work with, or "" when anything fails.
        /// The choice narrows step by step: first, databases that contain pos_mast; if there are
        /// several, the single one with pos_mast rows dated today; otherwise, those whose names
        /// lack "lx"; if several still remain, the one with the most pos_mast rows.
        /// </summary>
        public override String getOfficialDbName()
        {
            SqlConnection con = new SqlConnection(String.Format("server={0};database={1};uid={2};pwd={3};Trusted_Connection=Yes", ".", "master", "sa", ""));//连接本机的sql        
            string SqlStr = "";
            string exceDBName = "";
          
            // A newly created connection starts Closed, so this branch is the normal path, and the
            // trailing return "" is reached only otherwise.
            if (con.State == ConnectionState.Closed)
            {
                try
                {
                    con.Open();
                    ArrayList dbList = new ArrayList();
                    ArrayList dbListh = new ArrayList();
                    ArrayList dbListToday = new ArrayList();




                    //* 取出sql server中所有数据库
                    
                    DataTable dbTable = new DataTable();
                    // Reads every database name registered on the server with status >= 0 from the
                    // master catalog.
                    SqlDataAdapter da = new SqlDataAdapter("select name from master..sysdatabases where status>=0", con);
                    lock (da)
                    {
                        da.Fill(dbTable);
                    }
                    foreach (DataRow row in dbTable.Rows)
                    {
                        dbList.Add(row["name"]);
                    }


                    //* 判断dbTable是否非主流Database

                    foreach (string datas in dbList)
                    {
                        //先遍历 所有数据库
                        if (datas == "master" || datas == "model" || datas == "msdb" || datas == "Northwind" || datas == "pubs" || datas == "tempdb")
                        {
                            // System and sample databases are never candidates.
                            continue;
                        }


                        
                        // Doubling any "]" keeps the name valid inside the square-bracket
                        // identifier; the query returns 1 when that database has a user table
                        // named pos_mast and 0 otherwise.
                        SqlStr = string.Format("Select COUNT(*) from [{0}]..sysObjects Where xtype='U'and [name]<>'dtproperties' and name='pos_mast'", datas.Replace("]", "]]"));
                        DataTable tableOfTable = new DataTable();
                        SqlDataAdapter adapter = new SqlDataAdapter(SqlStr, con);
                        lock (da)
                        {
                            adapter.Fill(tableOfTable);
                        }

                        //* 这里是将数据库创建有相应表的库压了进去 

                        foreach (var datasOfTable in tableOfTable.Rows)
                        {
                            if ((datasOfTable as DataRow)[0].ToString().Equals("1"))
                            {
                                dbListh.Add(datas);

                            }
                        }

                    }

                    // With exactly one pos_mast database, the else branch returns it directly;
                    // with none, dbListh[0] throws, the catch logs it and "" is returned.
                    if (dbListh.Count > 1)
                    {


                        foreach (string datas in dbListh)
                        {
                            //这个是当天的
                            SqlStr = string.Format("select COUNT(*) from [{0}]..pos_mast where datediff(day,rq,getdate())=0", datas.Replace("]", "]]"));
                            DataTable tableOfToday = new DataTable();
                            SqlDataAdapter adapter = new SqlDataAdapter(SqlStr, con);
                            lock (da)
                            {
                                adapter.Fill(tableOfToday);
                            }

                            foreach (var datasOfToday in tableOfToday.Rows)
                            {
                                // A database counts as active today if its pos_mast has at least
                                // one row whose rq falls on the server's current date; for
                                // example, counts of 3 and 0 across two databases leave only the
                                // first in dbListToday.
                                if (int.Parse((datasOfToday as DataRow)[0] == null ? "0" : (datasOfToday as DataRow)[0].ToString()) > 0)
                                {
                                    dbListToday.Add(datas);


                                }
                            }
                        }


                        // Only a single database with today's rows settles the choice; zero or
                        // several fall through to the name filter and the row-count comparison.
                        if (dbListToday.Count == 1)
                        {
                            //  将当天的数据压到exceDBName，这个就是要执行的库名

                            exceDBName = dbListToday[0].ToString();

                        }
                        else
                        {
                            // 找出数据List中含有lx是错误数据库名有，将其滤掉

                            for (int i = 0; i < dbListh.Count; i++)
                            {
                                if (dbListh[i].ToString().Contains("lx"))
                                {
                                    // Decrementing i after RemoveAt re-examines the slot the next
                                    // name has shifted into. For ["shop", "shoplx", "lxtest",
                                    // "main"], removing "shoplx" at index 1 moves "lxtest" to
                                    // index 1, where it is checked and removed too, leaving
                                    // ["shop", "main"].
                                    dbListh.RemoveAt(i);
                                    i--;
                                }
                            }

                            // If the filter removes every name, the else branch runs with an empty
                            // list, its loop is skipped and dbListh[0] throws, so the catch
                            // returns "".
                            if (dbListh.Count == 1)
                            {
                                exceDBName = dbListh[0].ToString();
                            }
                            else
                            {
                                //查找pos_mast数据条数最多的那一个

                                int count = 0;
                                int num = 0;//作为一个占位符

                                for (int i = 0; i < dbListh.Count; i++)
                                {
                                    string ss = dbListh[i].ToString();
                                    SqlStr = string.Format("select COUNT(*) from [{0}]..pos_mast", ss.Replace("]", "]]"));
                                    DataTable celTable = new DataTable();
                                    SqlDataAdapter adap = new SqlDataAdapter(SqlStr, con);
                                    lock (da)
                                    {
                                        adap.Fill(celTable);
                                    }

                                    // Only a strictly larger count replaces the current best, so
                                    // ties keep the earlier database and num stays 0 when every
                                    // count is 0; for example, counts of 40, 120 and 120 pick
                                    // index 1.
                                    if (int.Parse(celTable.Rows[0][0] == null ? "0" : celTable.Rows[0][0].ToString()) > count)
                                    {
                                        count = int.Parse(celTable.Rows[0][0] == null ? "0" : celTable.Rows[0][0].ToString());
                                        num = i;
                                    }
                                    //查出每个数据库中pos_mast中到原条数 选条数最多的

                                }
                               exceDBName = dbListh[num].ToString();
                            }

                        }


                    }
                    else
                    {
                        //当只有一个数据库有存在pos_mast存在，直接执行这条
                        exceDBName = dbListh[0].ToString();
                    }

                    return exceDBName;

                }
                catch (System.Exception ex)
                {
                    // Any exception, including an index error from an empty candidate list, is
                    // reported to the store error log under this method's name and "" is returned;
                    // the finally block closes the connection on both the success and failure
                    // paths.
                    SqlProcessor.uploadStoreErrorLog(ex.Message.ToString(), "getOfficialDbName");
                    return "";

                }
                finally
                {
                    con.Close();
                }


            }
            return "";

        }
    }
}
