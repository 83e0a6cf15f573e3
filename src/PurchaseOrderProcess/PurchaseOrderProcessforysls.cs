/*
 * For one backend, BeforePchTrans builds a new goods-receipt number for the warehouse id in
 * jOrder['inStockId_1'] and stores it as jOrder['jrInnerOrderId']. GetSqlforNewDrugCode returns
 * max(com_id)+1. getOfficialDbName opens its own connection to the local server and lists the user
 * databases that hold a SALES table. It picks the only candidate, else the only one with sales
 * today, else (after dropping names containing 'lx') the sole remainder or the one with the most
 * SALES rows. Errors there are uploaded through SqlProcessor, and an empty name is returned.
 */
using System;
using Newtonsoft.Json.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Net.Security;
using System.Collections;
using System.Management;
using System.Windows.Forms;
using Newtonsoft.Json;
using MySql.Data.MySqlClient;

namespace StoreManager.PurchaseOrderProcess
{
    /// <summary>
    /// 医院定制接口
    /// </summary>
    class PurchaseOrderProcessforysls : PurchaseOrderProcessBase
    {
        /// <summary>
        /// 生成自定商品id格式<方便定制一定前缀>
        /// </summary>
        /// <returns></returns>
        protected override string GetSqlforNewDrugCode()
        {
            // The next product id is the highest com_id plus one, e.g. 500 gives 501.
            return "select max(com_id)+1 from COMMODITY_INFO";
        }

        /// <summary>
        /// 取收货管理新单号
        /// </summary>
        /// <param name="sqlConn"></param>
        /// <param name="sqlCmd"></param>
        /// <param name="jOrder"></param>
        /// <param name="debugLog"></param>
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // jOrder must carry inStockId_1; if the key is missing, ToString throws and the
                // catch reports it as the receipt-number error.
                getNewBillNoNo(jOrder["inStockId_1"].ToString(), ref jrInnerOrderId, ref jrOrderId, sqlConn, sqlCmd, debugLog);
                debugLog.displayLog("取到的收货管理新单号："+jrInnerOrderId, "");
                // The number is appended to au, which this method never resets.
                au = au + "  取到的收货管理新单号：" + jrInnerOrderId;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取收货管理新单号出现异常："+ex.Message, "");
                throw new Exception("取收货管理新单号出现异常:"+ex.Message);
            }
            // The empty check sits outside the try, so its exception is thrown without the extra
            // wrapping.
            if(jrInnerOrderId.Equals(""))
            {
                debugLog.displayLog("收货管理生成的新单号为空。。。", "");
                throw new Exception("采购管理生成的新单号为空。。。");
            }

            // Stored under jrInnerOrderId for use in the receipt steps.
            jOrder["jrInnerOrderId"] = jrInnerOrderId;
        }

        /// <summary>
        /// 根据仓库编号取收货新单号
        /// </summary>
        /// <param name="wareId"></param>
        /// <param name="innerOrderId"></param>
        /// <param name="orderId"></param>
        /// <param name="sqlConn"></param>
        /// <param name="sqlCmd"></param>
        private void getNewBillNoNo(string wareId, ref string innerOrderId, ref string orderId, IDbConnection sqlConn, IDbCommand sqlCmd, Log debugLog)
        {
            //进货单号查询sql
            string sqlStr = "";
            // Single quotes in the warehouse id are doubled before it goes into either query.
            string safeWareId = wareId.Replace("'", "''");
            // Only an exactly empty setting selects the built-in query; a configured query
            // receives the warehouse id as its {0} placeholder.
            if(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem.Equals(""))
            {
                // Takes the highest storein_code for the warehouse among codes that start with the
                // department abbreviation plus 'JP', keeps its first 11 characters, adds one to
                // characters 12–14 padded to three digits and appends 'A'; e.g. characters 12–14
                // of '007' give the first 11 characters + '008A'.
                sqlStr =  "select left(max(storein_code),11)+isnull(right(('000'+cast((substring(max(storein_code),12,3)+1)as varchar)),3),'001')+'A' from doc_storage where dept_code='" 
                    + safeWareId + "' and storein_code like (select dept_abbrev from DEPARTMENT where dept_code='" + safeWareId + "')+'JP%'";
            }
            else
            {
                sqlStr = string.Format(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem, safeWareId);
            }
            // Only innerOrderId is set here; orderId is left as passed.
            innerOrderId = GetResultStrinFormSQL(sqlStr, sqlCmd);



        }
        /// <summary>
        /// 重写数据库指向，用于定制化查询对应数据库所有关联的sql
        /// </summary>
        /// <returns></returns>
        public override string getOfficialDbName()
        {
            // Builds a separate connection to the local server's master database with
            // Trusted_Connection=Yes, so Windows authentication is used instead of the connection
            // passed to the other methods.
            string connStr = "server=" + "."
            + ";database=" + "master"
            + ";uid=" + "sa"
            + ";pwd=" + ""
            + ";Trusted_Connection=Yes";
            SqlConnection conn = new SqlConnection(connStr);
            string retDbName = "";
            // A newly created SqlConnection is Closed, so this branch runs every time the method
            // is called.
            if (conn.State == System.Data.ConnectionState.Closed)
            {
                try
                {
                    conn.Open();

                    ArrayList dbList = new ArrayList();
                    ArrayList dbListHasAnzhongTyyFight = new ArrayList();
                    ArrayList dbListToday = new ArrayList();

                    DataTable dtDatabase = new DataTable();
                    // Reads the name of every database on the server.
                    SqlDataAdapter cmdDatabase = new SqlDataAdapter("select name from master..sysdatabases where status>=0", conn);
                    lock (cmdDatabase)
                    {
                        cmdDatabase.Fill(dtDatabase);
                    }
                    foreach (DataRow row_name in dtDatabase.Rows)//查询当前服务器中所有数据库
                    {
                        dbList.Add(row_name["name"]);
                    }
                    // Skips the listed built-in database names.
                    foreach (string row_name in dbList)//检查有哪些库有想要的表
                    {
                        //跳过系统原有库
                        if (row_name == "master" || row_name == "model" || row_name == "msdb" || row_name == "Northwind" || row_name == "pubs"
                            || row_name == "tempdb")
                        {
                            continue;
                        }

                        // Counts user tables named SALES in each database; a count of exactly 1
                        // makes that database a candidate.
                        string strSqlHasAnzhongTyyFightTaburow_name = string.Format("Select COUNT(*) from [{0}]..sysObjects Where xtype='U'"
                            + "and [name]<>'dtproperties' and name='{1}'", row_name, "SALES");

                        DataTable dtHasAnzhongTyyFight = new DataTable();
                        SqlDataAdapter cmdHasAnzhongTyyFight = new SqlDataAdapter(strSqlHasAnzhongTyyFightTaburow_name, conn);

                        lock (cmdDatabase)
                        {
                            cmdHasAnzhongTyyFight.Fill(dtHasAnzhongTyyFight);
                        }

                        foreach (DataRow row in dtHasAnzhongTyyFight.Rows)
                        {
                            if (row[0].ToString().Equals("1"))
                            {
                                dbListHasAnzhongTyyFight.Add(row_name);
                            }
                        }
                    }

                    // With several candidates, prefers those that have SALES rows whose doctime
                    // falls on today's date.
                    if (dbListHasAnzhongTyyFight.Count > 1)//如果安中库多于1个，检查当天是否有销售记录，来确认真实要取的数据库
                    {
                        foreach (string row_name in dbListHasAnzhongTyyFight)
                        {
                            string st1 = string.Format("select COUNT(*) from [{0}]..SALES where datediff(day,doctime,getdate())=0", row_name);

                            DataTable dt1 = new DataTable();
                            SqlDataAdapter cmd1 = new SqlDataAdapter(st1, conn);

                            lock (cmdDatabase)
                            {
                                cmd1.Fill(dt1);
                            }

                            foreach (DataRow row in dt1.Rows)
                            {
                                if (int.Parse(row[0] == null ? "0" : row[0].ToString()) > 0)
                                {
                                    dbListToday.Add(row_name);
                                }

                            }
                        }

                        // Exactly one database with sales today decides the result.
                        if (dbListToday.Count == 1)
                        {
                            retDbName = dbListToday[0].ToString();
                        }
                        else//获取今天在用的安中库有0个或者大于2个，取销售记录最多的数据库
                        {
                            // Otherwise removes candidates whose name contains 'lx'; j-- keeps the
                            // index on the element that moved into the removed slot, e.g. removing
                            // index 1 of [a, blx, c] checks c next at index 1.
                            for (int j = 0; j < dbListHasAnzhongTyyFight.Count; j++)
                            {
                                if (dbListHasAnzhongTyyFight[j].ToString().Contains("lx"))
                                {
                                    dbListHasAnzhongTyyFight.RemoveAt(j);
                                    j--;
                                }
                            }

                            if (dbListHasAnzhongTyyFight.Count == 1)
                            {
                                retDbName = dbListHasAnzhongTyyFight[0].ToString();
                            }
                            else
                            {
                                // Picks the database with the most SALES rows; only a strictly
                                // larger count replaces the choice, so ties and all-zero counts
                                // keep the earlier entry, e.g. counts 50, 80, 80 choose the
                                // second; an emptied list makes the index access throw.
                                int maxCount = 0, i1 = 0;
                                for (int i = 0; i < dbListHasAnzhongTyyFight.Count; i++)
                                {

                                    string row_name = dbListHasAnzhongTyyFight[i].ToString();


                                    string st1 = string.Format("select COUNT(*) from [{0}]..SALES", row_name);

                                    DataTable dt1 = new DataTable();
                                    SqlDataAdapter cmd1 = new SqlDataAdapter(st1, conn);

                                    lock (cmdDatabase)
                                    {
                                        cmd1.Fill(dt1);
                                    }
                                    int count = int.Parse(dt1.Rows[0][0] == null ? "0" : dt1.Rows[0][0].ToString());

                                    if (count > maxCount)
                                    {
                                        maxCount = count;
                                        i1 = i;
                                    }
                                }
                                retDbName = dbListHasAnzhongTyyFight[i1].ToString();
                            }
                        }
                    }
                    else
                    {
                        // With zero or one candidate, index 0 is read; with none, this throws and
                        // the catch returns an empty name.
                        retDbName = dbListHasAnzhongTyyFight[0].ToString();
                    }


                    return retDbName;
                }
                catch (Exception ex1)
                {
                    // The error is uploaded with the method name, and callers get an empty string
                    // instead of an exception.
                    SqlProcessor.uploadStoreErrorLog(ex1.Message.ToString(), "getOfficialDbName");

                    return "";
                }
                finally
                {
                    // The connection is closed after both success and failure.
                    conn.Close();
                }
            }
            return "";
        }

    }
}
