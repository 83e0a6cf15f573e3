/*
 * Supplies sheet numbers, a new-item-code query and working-database discovery for a SQL Server
 * purchase-order variant. BeforeOrdTmp and BeforePchTrans each call getNewBillNoNo, keep the
 * result in inherited id fields, append it to au, copy it into jOrder and throw when it is empty.
 * getNewBillNoNo builds a date-stamped daily sequence query over ic_t_order_master and runs it
 * through the inherited GetResultStrinFormSQL. getOfficialDbName opens its own connection to the
 * local server's master database and narrows the user databases down to one that holds
 * pos_t_saleflow.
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
    class PurchaseOrderProcessforhw : PurchaseOrderProcessBase
    {
        /// <summary>
        /// Returns the configured SqlStrForUpdatePchShtDetail text unless it is empty. Otherwise a
        /// built-in query yields a two-digit class prefix and a three-digit sequence: the highest
        /// item_subno without letters, read from its third character on, plus one. With 5 in place
        /// of VAL_sortId_1 and a highest item_subno of 05017, the suffix 017 becomes 18, so the
        /// result is 05018. With no matching items, isnull gives 05001. Because right keeps three
        /// digits, a sequence of 1000 comes out as 000.
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            string sqlStr = "";
            if (SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail.ToString().Equals(""))
            {
                sqlStr = "select  isnull(right('00'+'VAL_sortId_1',2)+ right('000'+cast((substring(max(item_subno),3,10)+1) as varchar),3) ,right('00'+'VAL_sortId_1',2)+'001') from  pub_t_item_info (nolock) where item_clsno='VAL_sortId_1' and item_subno not like '%[a-z]%' ";

            }
            else
            {
                sqlStr = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;

            }
            return sqlStr;
        }



        /// <summary>
        /// Purchase-record hook. It draws a JD number, which getNewBillNoNo makes PO-prefixed, into
        /// the inherited jdInnerOrderId and jdOrderId fields. A lookup failure is logged and
        /// rethrown with the original message appended.
        /// </summary>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                getNewBillNoNo("JD", ref jdInnerOrderId, ref jdOrderId, sqlConn, sqlCmd);
                debugLog.displayLog("取到的采购记录新单号：" + jdInnerOrderId, "");
                au = au + "  取到的采购记录新单号：" + jdInnerOrderId;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取采购记录新单号出现异常：" + ex.Message, "");
                throw new Exception("取采购记录新单号出现异常:" + ex.Message);

            }

            // Both ids receive the same string, so this test catches an empty result. It sits
            // outside the try, so its exception is not wrapped again.
            if (jdInnerOrderId.Equals("") || jdOrderId.Equals(""))
            {
                debugLog.displayLog("采购记录生成的新单号为空。。。", "");
                throw new Exception("采购记录生成的新单号为空。。。");
            }

            jOrder["jdInnerOrderId"] = jdInnerOrderId;
            jOrder["jdOrderId"] = jdOrderId;
        }

        /// <summary>
        /// Draft-sheet hook with the same pattern, using JR and so a YI prefix. Only jrOrderId is
        /// copied into jOrder; jrInnerOrderId stays on the instance and in au.
        /// </summary>
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                getNewBillNoNo("JR", ref jrInnerOrderId, ref jrOrderId, sqlConn, sqlCmd);
                debugLog.displayLog("取到的草稿单新单号：" + jrInnerOrderId, "");
                au = au + "  取到的草稿单新单号：" + jrInnerOrderId;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取草稿单新单号出现异常：" + ex.Message, "");
                throw new Exception("取草稿单新单号出现异常:" + ex.Message);

            }

            if (jrInnerOrderId.Equals("") || jrOrderId.Equals(""))
            {
                debugLog.displayLog("草稿单生成的新单号为空。。。", "");
                throw new Exception("草稿单生成的新单号为空。。。");
            }

            jOrder["jrOrderId"] = jrOrderId;
        }


        /// <summary>
        /// JD selects PO, JR selects YI, GO leaves the query and prefix empty, and any other type
        /// selects PI. Each query pads the server date in style 12 (yymmdd) to 00yymmdd and matches
        /// today's sheets on prefix plus that stamp. It then adds one to the largest four-digit
        /// suffix at position 11. After PO00yymmdd0041 comes PO00yymmdd0042. With no sheets today,
        /// isnull supplies 1, giving suffix 0001. A suffix past 9999 comes out as 0000.
        /// </summary>
        private void getNewBillNoNo(string sheetType, ref string innerOrderId, ref string orderId, IDbConnection sqlConn, IDbCommand sqlCmd)
        {
            string sqlStr = "";
            string head = "";
            if (sheetType.Equals("JD")) //进店入库
            {
                sqlStr = "select 'PO' + right('00000000' + CONVERT(varchar(6), GETDATE(), 12), 8)+right('0000' +cast(isnull(max(convert(int, substring(sheet_no, 11, 4))) + 1, 1) as varchar) ,4) from  (select sheet_no from  ic_t_order_master(nolock) where substring(sheet_no, 1, 10) = 'PO' + right('00000000' + CONVERT(varchar(6), GETDATE(), 12), 8))a";
                head = "PO";
            }
            else if (sheetType.Equals("JR")) //进店验收
            {
                sqlStr = "select 'YI' + right('00000000' + CONVERT(varchar(6), GETDATE(), 12), 8)+right('0000' +cast(isnull(max(convert(int, substring(sheet_no, 11, 4))) + 1, 1) as varchar) ,4) from  (select sheet_no from  ic_t_order_master(nolock) where substring(sheet_no, 1, 10) = 'YI' + right('00000000' + CONVERT(varchar(6), GETDATE(), 12), 8))a";
                head = "YI";
            }
            else if (sheetType.Equals("GO"))
            {
                sqlStr = "";
            }
            else
            {
                sqlStr = "select 'PI' + right('00000000' + CONVERT(varchar(6), GETDATE(), 12), 8)+right('0000' +cast(isnull(max(convert(int, substring(sheet_no, 11, 4))) + 1, 1) as varchar) ,4) from  (select sheet_no from  ic_t_order_master(nolock) where substring(sheet_no, 1, 10) = 'PI' + right('00000000' + CONVERT(varchar(6), GETDATE(), 12), 8))a";
                head = "PI";

            }

            var resultStr = GetResultStrinFormSQL(sqlStr, sqlCmd);

            // Builds the same 00yymmdd stamp from the local clock, so an empty result still has
            // the query's shape, for example PO00yymmdd0001.
            string timestr = System.DateTime.Now.ToString("yyMMdd").ToString().PadLeft(8, '0');
            if (resultStr.Equals(""))
            {
                resultStr = head + timestr + "0001";
            }

            innerOrderId = resultStr;
            orderId = resultStr;
        }

        /// <summary>
        /// Picks the working database through a master connection that this method opens and closes
        /// itself. Candidates are narrowed by today's sales rows, then by dropping names containing
        /// lx, then by the largest pos_t_saleflow. Any exception is reported through
        /// SqlProcessor.uploadStoreErrorLog and gives an empty string.
        /// </summary>
        public override string getOfficialDbName()
        {
            SqlConnection connstr = new SqlConnection(string.Format("server={0};database={1};uid={2};pwd={3};Trusted_Connection=Yes", ".", "master", "sa", ""));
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
                    SqlDataAdapter da = new SqlDataAdapter("select name from master..sysdatabases where status>=0", connstr);
                    lock (da) { da.Fill(rt); }
                    foreach (DataRow temp in rt.Rows)
                    {
                        array.Add(temp["name"]);
                    }

                    //遍历查询正式库
                    foreach (string item in array)
                    {
                        // System and sample databases are skipped by exact name. Each name is
                        // bracket-quoted with ] doubled so that it stays one identifier.
                        if (item != "master" && item != "model" && item != "msdb" && item != "Northwind" && item != "pubs" && item != "tempdb")
                        {
                            string str = string.Format("Select COUNT(*) from [{0}]..sysObjects Where xtype='U'and [name]<>'dtproperties' and name='pos_t_saleflow'", item.Replace("]", "]]"));
                            DataTable query = new DataTable();
                            SqlDataAdapter queryDA = new SqlDataAdapter(str, connstr);
                            lock (queryDA) { queryDA.Fill(query); }
                            foreach (DataRow row in query.Rows)
                            {
                                // A database is kept only when exactly one user table named
                                // pos_t_saleflow is counted.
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
                        // With two or more candidates, it collects those having pos_t_saleflow
                        // rows whose oper_date falls on the server's current day.
                        foreach (string item in actualDB)
                        {
                            string str = string.Format("select COUNT(*) from [{0}]..pos_t_saleflow where datediff(day,oper_date,getdate())=0", item.Replace("]", "]]"));

                            DataTable query = new DataTable();
                            SqlDataAdapter queryDA = new SqlDataAdapter(str, connstr);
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

                        // Exactly one database active today wins. Zero or several fall through to
                        // rules that work on the full candidate list, not on todayDB.
                        if (todayDB.Count == 1)
                        {
                            result = todayDB[0].ToString();
                        }
                        else
                        {
                            // Names containing lx are removed only while more than one candidate
                            // remains, and i steps back because RemoveAt shifts items left. For
                            // [a_lx, b_lx, c] only c is left; for [a_lx, b_lx] only a_lx is
                            // removed.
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
                                // Keeps the first database with the strictly largest row count. If
                                // every count is 0, index stays 0.
                                int temp = 0;
                                int index = 0;
                                for (int i = 0; i < actualDB.Count; i++)
                                {
                                    string currentDB = actualDB[i].ToString();
                                    string str = string.Format("select COUNT(*) from [{0}]..pos_t_saleflow", currentDB.Replace("]", "]]"));

                                    DataTable query = new DataTable();
                                    SqlDataAdapter queryDA = new SqlDataAdapter(str, connstr);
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
                        // Reached with zero or one candidate. With zero, actualDB[0] throws and
                        // the catch returns an empty string.
                        result = actualDB[0].ToString();
                    }

                    return result;
                }
                catch (Exception ex)
                {
                    SqlProcessor.uploadStoreErrorLog(ex.Message.ToString(), "getOfficialDbName");
                    return "";
                }
                finally { connstr.Close(); }
            return "";
        }
    }
}
