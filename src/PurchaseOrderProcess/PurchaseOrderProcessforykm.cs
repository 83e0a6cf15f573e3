/*
 * Supplies MySQL-specific numbering and database discovery for a purchase-order flow built on
 * PurchaseOrderProcessBase. GetNONObySql builds the next document number from three parts: a
 * configured prefix, today's yyyyMMdd and a four-digit daily serial. The Before* hooks call it for
 * plans, orders and receipts, then store the result both in inherited fields and in the order
 * JSON. BeforeCreateDrugInfo does the same for an approval number, using a connection it opens and
 * closes itself. getOfficialDbName scans a local MySQL server for the business database, and
 * getDefaultDBParam returns matching connection settings.
 */
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Data;
using System.Linq;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforykm : PurchaseOrderProcessBase
    {
        /// <summary>
        /// Returns the configured SqlStrForNewDrugCode unchanged as the new-drug-code query.
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }
        /// <summary>
        /// 在新建首营品种前做,返回false,则不继续新建首营品种操作
        /// </summary>
        public override bool BeforeCreateDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            // Only configured create-drug SQL that references VAL_SPOrderId needs a number; every
            // other case continues at once without touching the database.
            if (!SysConfigRequest.Instance.SqlStrForCreateDrugInfo.Contains("VAL_SPOrderId"))
            {
                return true;
            }
            else
            {
                // drugObj is the child token inside requstObj, so setting SPOrderId on it changes
                // the caller's request in place.
                JObject drugObj = (JObject)requstObj["data"];
                string drugg = "";
                IDbConnection sqlConn = null;
                IDbCommand sqlCmd = null;
                try
                {
                    SqlProcessor.getSqlConForOrderSync(ref sqlConn, ref sqlCmd);
                    // No order object is passed; GetNONObySql does not read it.
                    drugg = GetNONObySql("SP", sqlConn, sqlCmd, null, debugLog);
                    debugLog.displayLog("新建首营前处理获取SPOrderId单号为:" + drugg, "");
                }
                catch (Exception e)
                {
                    // A failure is logged and swallowed, leaving drugg empty, so SPOrderId becomes
                    // an empty string and creation still proceeds because the method returns true.
                    debugLog.displayLog("新建首营前处理获取SPOrderId单号异常:" + e.Message, "");
                }
                drugObj["SPOrderId"] = drugg;
                // Closing happens after the try/catch, so the connection is closed whether
                // numbering succeeded or failed.
                if (sqlConn != null)
                {
                    sqlConn.Close();
                }
            }
            return true;
        }
        /// <summary>
        /// JH, JD and JR read the latest number from the plan, order or receiving table unless a
        /// configured query replaces it; SP reads the approval table. The found number is cut into
        /// prefix (its length from the settings query), 8 date characters and 4 serial characters,
        /// so it must be at least prefix length + 12 long or Substring throws. Example: prefix
        /// length 2 and latest AB+today+0007 gives AB+today+0008; if nothing is found or the date
        /// differs, the serial restarts at 0001.
        /// </summary>
        protected string GetNONObySql(string type, IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            string sqlnoo = "";
            string sqlfor16 = "";
            if (type == "JH")
            {
                // Each type reads its prefix from its own settings row; the length is always used,
                // the value only when no existing number is found.
                sqlfor16 = "select settingValue from t_sys_setting where id='19f261a7-6425-4088-b6e7-7e3b694e582f'";

                // A non-blank SqlStrForUpdatePchShtDetail replaces the built-in JH lookup.
                if (string.IsNullOrWhiteSpace(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail))
                {
                    // Matches numbers starting with prefix plus today's date and takes the highest
                    // by string order, which equals numeric order because the serial is
                    // zero-padded to four digits.
                    sqlnoo = "SELECT  BillNo From t_purchase_plan Where BillNo like concat((select settingValue from t_sys_setting where id='19f261a7-6425-4088-b6e7-7e3b694e582f'),date_format(now(),'%Y%m%d'),'%' )  Order by BillNo desc  limit 1";
                }
                else
                {
                    sqlnoo = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
                }

            }
            else if (type == "JD")
            {
                sqlfor16 = "select settingValue from t_sys_setting where id='3f8a629f-909f-4528-8cbd-b8e14ae882b8'";
                if (string.IsNullOrWhiteSpace(SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem))
                {
                    sqlnoo = "SELECT  BillNo From t_purchase_order Where BillNo like concat((select settingValue from t_sys_setting where id='3f8a629f-909f-4528-8cbd-b8e14ae882b8'),date_format(now(),'%Y%m%d'),'%' )  Order by BillNo desc  limit 1";
                }
                else
                {
                    sqlnoo = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
                }

            }
            else if (type == "JR")
            {
                sqlfor16 = "select settingValue from t_sys_setting where id='38110af3-2ae7-463e-80e9-28bc6c83d644'";
                if (string.IsNullOrWhiteSpace(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem))
                {
                    sqlnoo = "SELECT  BillNo From t_purchase_receiving Where BillNo like concat((select settingValue from t_sys_setting where id='38110af3-2ae7-463e-80e9-28bc6c83d644'),date_format(now(),'%Y%m%d'),'%' )  Order by BillNo desc  limit 1";
                }
                else
                {
                    sqlnoo = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;
                }
            }
            else if (type == "SP")
            {
                // SP finds its prefix by settingCode rather than by row id, and has no
                // configurable override.
                sqlfor16 = "select settingValue from t_sys_setting where settingCode='Goods_Approval_Number'";
                sqlnoo = "SELECT  ApprovalNo From t_bas_approval Where ApprovalNo like concat((select settingValue from t_sys_setting where settingCode='Goods_Approval_Number'),date_format(now(),'%Y%m%d'),'%' )  Order by ApprovalNo desc  limit 1";
            }
            else
            {
                // Any other type leaves both queries empty.
                sqlnoo = "";
            }
            string nooOry = GetResultStrinFormSQL(sqlnoo, sqlCmd);
            string sjdd = "";
            string xlhResult = "";
            string date = "";
            // Today's date comes from the database server clock, so it agrees with the now() used
            // in the lookup queries.
            string nowTimeOry = GetResultStrinFormSQL("select DATE_FORMAT(NOW(),'%Y%m%d')", sqlCmd);
            sjdd = GetResultStrinFormSQL(sqlfor16, sqlCmd);
            // The configured prefix length decides where the date and serial start inside the
            // found number.
            int zm = sjdd.Length;
            if (nooOry.Equals(""))
            {
                debugLog.displayLog("查询结果为空，执行sql语句：" + sqlnoo, "");
            }
            else
            {
                // From here on the prefix is taken from the found number itself, not from the
                // settings value.
                sjdd = nooOry.Substring(0, zm);
                date = nooOry.Substring(zm, 8);
                xlhResult = nooOry.Substring(zm + 8, 4);
            }

            // An empty lookup leaves date empty, so it also lands in the restart branch.
            if (nowTimeOry == date)
            {
                //如果是当天订货则加1
                int xlhN = int.Parse(xlhResult);
                xlhN++;
                // Padding keeps four digits up to 9999; a serial of 9999 becomes 10000, making the
                // result one character longer.
                xlhResult = xlhN.ToString().PadLeft(4, '0');
            }
            else
            {
                xlhResult = "0001";
            }
            return sjdd + nowTimeOry + xlhResult;
        }
        /// <summary>
        /// 根据表名查询单据编号
        /// </summary>
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            // Numbering errors are logged and rethrown with the message, and an empty number is
            // also an error, so a plan never continues without JHOrderId.
            try
            {
                pchPlanSheetId = GetNONObySql("JH", sqlConn, sqlCmd, jOrder, debugLog);
                debugLog.displayLog("取到的采购计划新单号：" + pchPlanSheetId);
                au += "取到的采购计划新单号：" + pchPlanSheetId;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取采购计划新单号出现异常：" + ex.Message);
                throw new Exception("取采购计划新单号出现异常:" + ex.Message);
            }
            if (pchPlanSheetId.Equals(""))
            {
                debugLog.displayLog("采购计划生成的新单号为空。。。");
                throw new Exception("采购计划生成的新单号为空。。。");
            }
            // The number stays in pchPlanSheetId and is also copied into the order JSON.
            jOrder["JHOrderId"] = pchPlanSheetId;
        }

        /// <summary>
        /// 根据表名查询单据编号
        /// </summary>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // Same pattern as BeforePchPlan for type JD: the number goes to jdOrderId, into au
                // and into DDOrderId.
                jdOrderId = GetNONObySql("JD", sqlConn, sqlCmd, jOrder, debugLog);
                debugLog.displayLog("取到的采购订单新单号：" + jdOrderId);
                au += "取到的采购订单新单号：" + jdOrderId;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取采购订单新单号出现异常：" + ex.Message);
                throw new Exception("取采购订单新单号出现异常:" + ex.Message);
            }
            if (jdOrderId.Equals(""))
            {
                debugLog.displayLog("采购订单生成的新单号为空。。。");
                throw new Exception("采购订单生成的新单号为空。。。");
            }
            jOrder["DDOrderId"] = jdOrderId;
        }
        /// <summary>
        /// 根据表名查询单据编号
        /// </summary>
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // Same pattern for type JR, storing the receipt number in jrOrderId and SHOrderId.
                jrOrderId = GetNONObySql("JR", sqlConn, sqlCmd,jOrder, debugLog);
                debugLog.displayLog("取到的收货管理新单号：" + jrOrderId);
                au += "取到的收货管理新单号：" + jrOrderId;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取收货管理新单号出现异常：" + ex.Message);
                throw new Exception("取收货管理新单号出现异常:" + ex.Message);
            }
            if (jrOrderId.Equals(""))
            {
                debugLog.displayLog("收货管理生成的新单号为空。。。");
                throw new Exception("收货管理生成的新单号为空。。。");
            }
            jOrder["SHOrderId"] = jrOrderId;
        }

        /// <summary>
        /// Candidates are non-system databases on the local server that contain a base table
        /// t_retail_order. With several, a database with orders checked out today wins if it is the
        /// only one. Otherwise names containing lx are dropped, and if more than one remains the
        /// one with the most t_retail_order rows wins; the earliest wins on ties, including when
        /// all are empty. Any exception goes to uploadStoreErrorLog and yields an empty string.
        /// </summary>
        public override string getOfficialDbName()
        {
            string connectionString = string.Format("server={0};port={1};database={2};user id={3}; password={4};CharSet=utf8; ", "127.0.0.1", "13306", "mysql", "root", "<DB_PASSWORD>");
            MySqlConnection conn = new MySqlConnection(connectionString);
            string dbName = "";
            // A newly constructed connection is closed, so this branch runs and the final return
            // null is not reached.
            if (conn.State == System.Data.ConnectionState.Closed)
            {
                try
                {
                    conn.Open();
                    ArrayList dbNames = new ArrayList();//全部数据库集合
                    ArrayList officalDbNames = new ArrayList();//正式库集合
                    ArrayList officalDbNamesDtl = new ArrayList();//正式库含当天零售数据集合
                    DataTable res1 = new DataTable();
                    // show databases returns one row per database, in a column named Database.
                    MySqlCommand mcom1 = new MySqlCommand("show databases;", conn);
                    MySqlDataAdapter mda1 = new MySqlDataAdapter(mcom1);
                    lock (mda1)
                    {
                        mda1.Fill(res1);
                    }
                    foreach (DataRow dr in res1.Rows)
                    {
                        dbNames.Add(dr["Database"]);
                    }
                    foreach (string dbName1 in dbNames)
                    {
                        string sqlt;
                        if (dbName1== "information_schema" || dbName1== "mysql" || dbName1== "performance_schema") continue;
                        // The schema name can be bound as a parameter here because it is compared
                        // as a value; the later queries use it as an identifier and must build it
                        // into the SQL text.
                        sqlt = "select count(*) from information_schema.tables where table_schema=@schema and table_type='base table' and table_name='t_retail_order';";
                        DataTable dss = new DataTable();
                        MySqlCommand mcoms = new MySqlCommand(sqlt, conn);
                        mcoms.Parameters.AddWithValue("@schema", dbName1);
                        MySqlDataAdapter mdas = new MySqlDataAdapter(mcoms);
                        lock (mda1)
                        {
                            mdas.Fill(dss);
                        }
                        foreach (DataRow dr in dss.Rows)
                        {
                            // A count of 1 means the table exists in that schema.
                            if (dr[0].ToString().Equals("1"))
                            {
                                officalDbNames.Add(dbName1);
                            }
                        }

                    }

                    // With zero or one candidate the else branch takes index 0; with zero it
                    // throws and the catch returns an empty string.
                    if (officalDbNames.Count > 1 )
                    {
                        foreach (string officalDbName in officalDbNames)
                        {
                            // Backticks in the name are doubled so it stays one quoted identifier;
                            // datediff(checkoutdate, now()) = 0 counts orders checked out today.
                            string sqlt = string.Format("select COUNT(*) from `{0}`.t_retail_order  where datediff(checkoutdate,now())=0", officalDbName.Replace("`", "``"));
                            DataTable dt = new DataTable();
                            MySqlCommand mcom2 = new MySqlCommand(sqlt, conn);
                            MySqlDataAdapter mda11 = new MySqlDataAdapter(mcom2);
                            lock (mda1)
                            {
                                mda11.Fill(dt);
                            }
                            foreach (DataRow dr in dt.Rows)
                            {
                                if (int.Parse(dr[0] == null ? "0" : dr[0].ToString()) > 0)
                                    officalDbNamesDtl.Add(officalDbName);
                            }
                        }
                        // Exactly one database with activity today is the answer; none or several
                        // fall through to the remaining rules.
                        if (officalDbNamesDtl.Count == 1)
                            dbName = officalDbNamesDtl[0].ToString();
                        else
                        {
                            // Stepping i back after RemoveAt keeps the next element from being
                            // skipped as the list shifts left.
                            for (int i = 0; i < officalDbNames.Count; i++)
                            {
                                if (officalDbNames[i].ToString().Contains("lx"))
                                {
                                    officalDbNames.RemoveAt(i);
                                    i--;
                                }
                            }
                            // If every candidate contained lx the list is now empty, and indexing
                            // below throws, giving an empty result.
                            if (officalDbNames.Count == 1)
                                dbName = officalDbNames[0].ToString();
                            else
                            {
                                int recordCount = 0;
                                int recordIndex = 0;
                                for (int i = 0; i < officalDbNames.Count; i++)
                                {
                                    string officalDbName = officalDbNames[i].ToString();
                                    string sqlt = string.Format("select COUNT(*) from `{0}`.t_retail_order", officalDbName.Replace("`", "``"));
                                    DataTable dt = new DataTable();
                                    MySqlCommand mcom2 = new MySqlCommand(sqlt, conn);
                                    MySqlDataAdapter mda11 = new MySqlDataAdapter(mcom2);
                                    lock (mda1)
                                    {
                                        mda11.Fill(dt);
                                    }
                                    // Only a strictly larger count moves recordIndex, so ties keep
                                    // the earlier database.
                                    int tempnum = int.Parse(dt.Rows[0][0] == null ? "0" : dt.Rows[0][0].ToString());
                                    if (tempnum > recordCount)
                                    {
                                        recordCount = tempnum;
                                        recordIndex = i;
                                    }
                                }
                                dbName = officalDbNames[recordIndex].ToString();
                            }
                        }
                    }
                    else
                    {
                        // Only this single-candidate path also calls Global.setPW.
                        dbName = officalDbNames[0].ToString();
                        Global.setPW("<DB_PASSWORD>");
                    }
                    return dbName;
                }
                catch (Exception ex)
                {
                    SqlProcessor.uploadStoreErrorLog(ex.Message.ToString(), "getOfficialDbNameByMysql");
                    return "";
                }
                finally
                {
                    // Runs on every path, including after the returns inside try and catch.
                    conn.Close();
                }
            }
            return null;
        }

        public override JObject getDefaultDBParam()
        {
            
            // Host and port match those used in getOfficialDbName, joined with a comma into one
            // host value.
            return new JObject() { { "host", "127.0.0.1,13306" }, { "user", "root" }, { "pw", "<DB_PASSWORD>" } };
        }
    }
}
