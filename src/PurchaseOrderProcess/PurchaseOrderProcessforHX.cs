/*
 * Generates purchase-order and receipt numbers and finds the sales database for a store whose data
 * sits in MySQL. getNewBiLLNoNoForHX reads the latest existing number, from a configured query or
 * a default one. It increments the 6-digit serial when the number's yyyyMMdd part is today and
 * otherwise restarts it at 000001. BeforeOrdTmp and BeforePchTrans call it for "JD" and "JR", keep
 * the result in inherited fields, append it to au and copy it into the order JSON, throwing when
 * nothing was produced. IsEnterPcnPlan answers false, and getOfficialDbName scans the local
 * server's schemas for one holding jxc_trd_salemain.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Runtime.InteropServices;
using MySql.Data.MySqlClient;
using System.Collections;


namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforhx : PurchaseOrderProcessBase
    {
        #region 弘秀并发控制相关函数

        /// <summary>
        /// 根据单据类型获取一个新单据号,弘秀的并发会话使用的单号都不一样
        /// </summary>
        /// <param name="sheetType">PP-计划,JD-采购（药店只有这两张）,JR-采购记录,GO-验收入库</param>
        /// <returns></returns>
        private string getNewBiLLNoNoForHX(string sheetType, ref string innerOrderId, ref string orderId, Log debugLog)
        {

            // The sheet type picks the query that fetches the latest existing number; "GO" and any
            // other type leave it empty, and no default query is built for them.
            string sqlStr = "";
            if (sheetType == "JD")
            {
                    // A configured query replaces the default only when it is non-empty; a null
                    // setting makes Equals throw, which BeforeOrdTmp catches and rethrows with its
                    // own message.
                    if(SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem.Equals(""))
                    {
                        sqlStr = "select PurNo from JXC_Trd_PurchaseMain  ORDER BY purtime desc LIMIT 1 ";
                    }
                    else{
                        sqlStr = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
                    }
            }
            else if (sheetType == "JR")
            {
                  // The same override rule applies for "JR", where the default takes InStkNo from
                  // the row with the latest MakeTime.
                  if(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem.Equals(""))
                    {
                        sqlStr = "select InStkNo from JXC_Trd_BuyMain  ORDER BY MakeTime desc LIMIT 1";
                    }
                  else
                  {
                      sqlStr = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;
                  }
            }
            else if (sheetType == "GO")
            {
                sqlStr = "";
            }
            else
            {
                sqlStr = "";
            }

            // A null DataSet gives an empty number, which both callers turn into an exception.
            DataSet ds = SqlProcessor.readDataSetDataFromDB(sqlStr, 30);
            if (ds == null)
            {
                return "";
            }

            //读取采购记录的订单号
            string orderIdTemp = "";
            // Takes the first column of each row, so with several rows the last one read wins; the
            // LIMIT 1 defaults return one row. The cast throws InvalidCastException for DBNull or
            // non-string values.
            foreach (DataTable dt in ds.Tables)
            {
                foreach (DataRow row in dt.Rows)
                {
                    foreach (DataColumn column in dt.Columns)
                    {
                        orderIdTemp = (string)row[column];
                        break;
                    }

                }
            }

            string prestr = "";
            string poststr = "";
            string datestr = "";
            string currtime = DateTime.Now.ToString("yyyyMMdd");
            // No row, or an empty value, logs the query and returns empty without assigning the
            // ref arguments.
            if(orderIdTemp.Equals(""))
            {
                debugLog.displayLog("查询结果为空，执行sql语句：" + sqlStr, "");
                return "";
            }
            else
            {
                // The stored number must be at least 18 characters: a 4-character prefix, an
                // 8-digit yyyyMMdd date at index 4 and a 6-digit serial at index 12; anything
                // shorter throws ArgumentOutOfRangeException.
                prestr = orderIdTemp.Substring(0, 4);
                datestr = orderIdTemp.Substring(4, 8);
                //取前缀，日期，后缀
                poststr = orderIdTemp.Substring(12, 6);
            }
          
            // Example: if the latest number is "XXXX" + today's yyyyMMdd + "000042", the result is
            // "XXXX" + today + "000043". The serial is parsed as an int, so "999999" becomes
            // "1000000" and the number grows by one character.
            if (currtime == datestr)
            {
                int ordAdd = int.Parse(poststr);
                ordAdd++;
                poststr = ordAdd.ToString().PadLeft(6, '0');
            }
            else
            {
                // A number from another day restarts the serial under today's date and keeps the
                // old prefix.
                poststr = "000001";
            }
            // Both ref outputs and the return value receive the same string; both callers use the
            // ref outputs and ignore the return value.
            string newOrderIdTemp = prestr + currtime + poststr;
            innerOrderId = prestr + currtime + poststr;
            orderId = prestr + currtime + poststr;
            return newOrderIdTemp;
        }

        #endregion

        #region override父类方法


        /// <summary>
        /// 金山不需要计划，所以弘秀也不需要计划,采购记录没有计划号，需要封装新单号，同计划保持一致
        /// </summary>
        /// <param name="jOrder"></param>
        /// <returns></returns>
        public override bool IsEnterPcnPlan(JObject jOrder, bool isPlanCheck, Log debugLog)
        {
            // Returns false for every order and for both flag values.
            return false;
        }

 
        /// <summary>
        /// 弘秀的采购记录传过来的没有update_id(唯一性标识)，只有单号，同订单进行绑定..处理方案：将采购订单的看做采购记录
        /// </summary>
        /// <param name="sqlConn"></param>
        /// <param name="sqlCmd"></param>
        /// <param name="jOrder"></param>
        /// <param name="debugLog"></param>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // Fills the inherited jdInnerOrderId and jdOrderId through ref, then logs the
                // number and appends it to the au text.
                getNewBiLLNoNoForHX("JD", ref jdInnerOrderId, ref jdOrderId, debugLog);
                debugLog.displayLog("取到的采购记录新单号：" + jdInnerOrderId, "");
                au = au + "  取到的采购记录新单号：" + jdInnerOrderId;
            }
            catch (Exception e)
            {
                debugLog.displayLog("取采购记录新单号出现异常：" + e.Message, "");
                throw new Exception("取采购记录新单号出现异常:" + e.Message);
            }
            // The generator returns empty instead of throwing when it finds no usable number, so
            // this check is what stops the flow in that case.
            if (jdInnerOrderId.Equals("") || jdOrderId.Equals(""))
            {
                debugLog.displayLog("采购记录生成的新单号为空。。。", "");
                throw new Exception("采购记录生成的新单号为空。。。");
            }

            // jOrder is passed by ref, so the caller sees both numbers under the keys
            // jdInnerOrderId and jdOrderId.
            jOrder["jdInnerOrderId"] = jdInnerOrderId;
            jOrder["jdOrderId"] = jdOrderId;
        }
       

        /// <summary>
        /// 弘秀的并发会话使用的单号不一致
        /// </summary>
        /// <param name="sqlConn"></param>
        /// <param name="sqlCmd"></param>
        /// <param name="jOrder"></param>
        /// <param name="debugLog"></param>
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // Follows the same pattern as BeforeOrdTmp for "JR", filling jrInnerOrderId and
                // jrOrderId from the receipt table or its configured query.
                getNewBiLLNoNoForHX("JR", ref jrInnerOrderId, ref jrOrderId, debugLog);
                debugLog.displayLog("取到的收货管理新单号：" + jrInnerOrderId, "");
                au = au + "  取到的收货管理新单号：" + jrInnerOrderId;
            }
            catch (Exception e)
            {
                debugLog.displayLog("取收货管理新单号出现异常：" + e.Message, "");
                throw new Exception("取收货管理新单号出现异常:" + e.Message);
            }
            if (jrInnerOrderId.Equals("") || jrOrderId.Equals(""))
            {
                debugLog.displayLog("收货管理生成的新单号为空。。。", "");
                throw new Exception("采购管理生成的新单号为空。。。");
            }

            jOrder["jrInnerOrderId"] = jrInnerOrderId;
            jOrder["jrOrderId"] = jrOrderId;
        }

       
      


        /// <summary>
        /// 获取官方数据库名
        /// </summary>
        /// <returns></returns>
        public override string getOfficialDbName()
        {
       
            // Connects to the local MySQL server on port 6706, system database mysql, as root with
            // the same credentials that getDefaultDBParam returns.
            MySqlConnection sqlConn = new MySqlConnection( string .Format(@"server={0};port={1};database={2};user id={3}; password={4};CharSet=utf8; ", 
              "127.0.0.1",
         "6706",
         "mysql",
        "root",

        "<MYSQL_PASSWORD>"));

            string result = "";
            // A newly created connection is Closed, so this branch is the normal path, and any
            // error inside it yields an empty name.
            if (sqlConn.State == ConnectionState.Closed)
            {
                try
                {
                    sqlConn.Open();
                    ArrayList allDB = new ArrayList();
                    ArrayList useDB = new ArrayList();
                    
                    //存放最近24小时销售记录大于0数据库的数组
                    ArrayList markDB = new ArrayList();

                    DataTable dt = new DataTable();
                    // SHOW DATABASES returns one column, named Database, listing the schemas
                    // visible to this user.
                    MySqlDataAdapter da = new MySqlDataAdapter("show databases;", sqlConn);
                    lock (da)
                    {
                        da.Fill(dt);
                    }

                    foreach (DataRow dr in dt.Rows)
                    {
                        allDB.Add(dr["Database"]);
                    }
                    foreach (string dbName in allDB)
                    {
                        // Skips MySQL's own schemas and keeps a database only when
                        // information_schema reports exactly one base table named jxc_trd_salemain
                        // in it.
                        if ((dbName != "information_schema") && (dbName != "mysql") && (dbName != "performance_schema"))
                        {
                            string querystr = string.Format("select count(*) from information_schema.tables where table_schema='{0}' and table_type='base table' and table_name='jxc_trd_salemain';", dbName);
                            DataTable ndt = new DataTable();
                            MySqlDataAdapter nda = new MySqlDataAdapter(querystr, sqlConn);

                            lock (da)
                            {
                                nda.Fill(ndt);
                            }
                            foreach (DataRow ndr in ndt.Rows)
                            {
                                if (ndr[0].ToString().Equals("1"))
                                {
                                    useDB.Add(dbName);
                                }
                            }
                        }


                    }


                    if (useDB.Count > 1)
                    {
                        foreach (string dataBase in useDB)
                        {
                            // DATEDIFF compares dates only, so this counts rows whose OperTime
                            // falls on the current server date.
                            string querystr = string.Format("select COUNT(*) from {0}.jxc_trd_salemain  where datediff(OperTime,now())=0", dataBase);
                            DataTable dt1 = new DataTable();
                            MySqlDataAdapter da1 = new MySqlDataAdapter(querystr, sqlConn);

                            lock (da)
                            {
                                da1.Fill(dt1);
                            }

                            foreach (DataRow dr in dt1.Rows)
                            {
                                if (int.Parse(dr[0] == null ? "0" : dr[0].ToString()) > 0)//根据前一天销售单记录数量添加到数组中
                                {
                                    markDB.Add(dataBase);
                                }
                            }
                        }

                        // Only a unique match decides here; zero or several databases with sales
                        // today fall through to the name and size rules.
                        if (markDB.Count == 1)
                        {
                            result = markDB[0].ToString();
                      
                        }
                        else
                        {
                            // Drops names containing "lx"; i-- re-examines the index that RemoveAt
                            // just shifted the next element into. Example: [a, lxa, lxb, c] ends
                            // as [a, c].
                            for (int i = 0; i < useDB.Count; i++)
                            {
                                if (useDB[i].ToString().Contains("lx"))
                                {
                                    useDB.RemoveAt(i);
                                    i--;
                                }
                            }

                            if (useDB.Count == 1)
                            {
                                result = useDB[0].ToString();
                            }
                            else
                            {
                                // Picks the database with the most jxc_trd_salemain rows. The
                                // strict > keeps the earlier one on ties, and index 0 when all
                                // counts are zero. If every candidate was removed above,
                                // useDB[flag] throws and the catch returns empty.
                                int maxnum = 0;
                                int flag = 0;
                                for (int i = 0; i < useDB.Count; i++)
                                {
                                    string dataBase = useDB[i].ToString();
                                    string querystr = string.Format("select COUNT(*) from {0}.jxc_trd_salemain", dataBase);
                                    DataTable dt1 = new DataTable();
                                    MySqlDataAdapter da1 = new MySqlDataAdapter(querystr, sqlConn);

                                    lock (da)
                                    {
                                        da1.Fill(dt1);
                                    }

                                    int dbnum = int.Parse(dt1.Rows[0][0] == null ? "0" : dt1.Rows[0][0].ToString());

                                    //销售数据库
                                    if (dbnum > maxnum)
                                    {
                                        maxnum = dbnum;
                                        flag = i;
                                    }
                                  
                                }
                                result = useDB[flag].ToString();
                            }

                        }
                    }
                    else
                    {
                        // Covers zero or one candidate. With none, useDB[0] throws and the method
                        // returns empty. With one, that database is chosen and Global.setPW
                        // receives the password used for this connection.
                        result = useDB[0].ToString();
                        Global.setPW("<MYSQL_PASSWORD>");
                    }
                    return result;

                }
                catch (Exception e)
                {
                    // Every failure is reported through uploadStoreErrorLog and returns empty, and
                    // the finally block closes the connection on both paths.
                    SqlProcessor.uploadStoreErrorLog(e.Message.ToString(), "getOfficialDbNameByMysql");
                    return "";
                }
                finally
                {
                    
                    sqlConn.Close();
                }
            }
            return null;

        }




        /// <summary>
        /// 临时后门修改服务器链接的，这个是需要管理员修改配置文件后才能用的
        /// </summary>
        /// <returns></returns>
        public override JObject getDefaultDBParam()
        {
            JObject host = new JObject();
            host["host"] = "127.0.0.1,6706";
            host["user"] = "root";
            host["pw"] = "<MYSQL_PASSWORD>";

            return host;
        }

        #endregion


        /// <summary>
        /// 获取获取商品编号的检索条件 sql语句.弘秀需要同时更改几个sql语句并更新到数据库中
        /// </summary>
        /// <returns>返回获取商品编号的条件 sql语句</returns>
        protected override string GetSqlforNewDrugCode()
        {
            string sqlStr = "";
            // Unlike the bill-number queries, a null setting is handled here and also falls back
            // to the default.
            if (SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail == null || SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail.Equals(""))
            {
                // The default query looks only at all-digit goodcode values. It adds one to the
                // largest numeric value, adds 10 to the power of the longest code length and keeps
                // that many right-hand digits, which zero-pads to that length. Example: codes
                // "00012" and "0345" give 345+1=346, then 100000+346=100346, and the right 5
                // digits are "00346". A maximum of 99999 would give 200000 and so "00000".
                sqlStr = "select right(pow(10,max(length(goodcode)))+ MAX( CAST(goodcode AS SIGNED))+1,max(length(goodcode))) as newDrugCode from JXC_Good_BaseInfo where goodcode REGEXP '[^0-9]' =0";
            }
            else
            {
                sqlStr = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
            }           
           
            return sqlStr;
        }

    }
}
