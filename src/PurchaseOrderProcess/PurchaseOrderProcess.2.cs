/*
 * Supplies store-specific subclasses of PurchaseOrderProcessBase that override its hooks for bill
 * numbering, choosing the working database, creating drug records and inserting receipts.
 * PurchaseOrderProcessforbzl reads the latest bill number from a fixed table or a configured
 * query, derives the next one, and stores the inner and outer ids in inherited fields and in the
 * order JSON. That class and PurchaseOrderProcessforshhd scan the local SQL Server for databases
 * that hold a marker table, then narrow the candidates step by step. PurchaseOrderProcessforbz
 * checks provider codes before insert and builds receipts by running four configurable SQL
 * templates on the caller's command. The remaining overrides return configured SQL strings or
 * table names, or raise the command timeout.
 */
using System;
using System.Collections.Generic;

using System.Data.SqlClient;
using System.Data;
using System.Collections;
using System.Data.OleDb;

using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StoreManager.PurchaseOrderProcess
{
    /// <summary>
    /// For each sheet type, a Before* hook first runs a configured probe query through isZeroBill.
    /// If the probe returns a row, the sequential ten-digit scheme of getNewBiLLNoNoForbzl_other is
    /// used; otherwise the date-based scheme of getNewBiLLNoNoForbzl is used. For JJ, JD and JR,
    /// the query probed is the same setting that the _other helper then reads the latest number
    /// from.
    /// </summary>
    class PurchaseOrderProcessforbzl : PurchaseOrderProcessBase
    {
        /// <summary>
        /// Running text of every bill number obtained by the Before* hooks of this instance; it is
        /// only appended to here.
        /// </summary>
        private string sLog = "";
        /// <summary>
        /// Returns true as soon as the query yields a first row with a first column, and false when
        /// the DataSet is null or every table is empty. The first cell is cast to String, so a
        /// DBNull or non-string value throws rather than returning.
        /// </summary>
        bool isZeroBill(string sqlStr)
        {
            bool isZero = false;
            DataSet sqlDS = SqlProcessor.readDataSetDataFromDB(sqlStr, 30);
            if (sqlDS == null)
                return isZero;
            List<Object> DataList = new List<object>();
            foreach (DataTable dt in sqlDS.Tables)//查询返回的记录集
            {
                //循环遍历记录集里的每一行数据
                foreach (DataRow dr in dt.Rows)
                {
                    foreach (DataColumn dc in dt.Columns)
                    {
                        String tempValue = (String)dr[dc];
                        isZero = true;
                        break;
                    }
                    // Leaves the row loop after the first row; the table loop goes on, but isZero
                    // is already true.
                    break;
                }
            }
            return isZero;
        }
        /// <summary>
        /// Date-based scheme: a bill number is a two-character prefix, six yyMMdd digits and a
        /// four-digit counter, continued from the highest billnono in the table chosen by
        /// sheetType. Returns the new number and also writes it to innerOrderId; orderId gets the
        /// same text with sheetType inserted after the prefix.
        /// </summary>
        private string getNewBiLLNoNoForbzl(string sheetType, ref string innerOrderId, ref string orderId)
        {
            string BillNo = "";

            // JD reads jhdd_h, JR jhrk_h and GO good_h; any other value, such as JJ from the plan
            // hook, reads jhjh_h. Ordering by billnono desc finds the latest number only while the
            // text order matches the numeric order, as it does when all numbers share prefix and
            // length.
            if (sheetType == "JD")
                BillNo = "select top 1 billnono from jhdd_h order by billnono desc";
            else if (sheetType == "JR")
                BillNo = "select top 1 billnono from jhrk_h order by billnono desc";
            else if (sheetType == "GO")
                BillNo = "select top 1 billnono from good_h order by billnono desc";
            else BillNo = "select top 1 billnono from jhjh_h order by billnono desc";

            DataSet sqlDS = SqlProcessor.readDataSetDataFromDB(BillNo, 30);

            // On a null DataSet the ref arguments are not assigned, so callers keep their previous
            // values.
            if (sqlDS == null)
            {
                return "";
            }
            string billValue = "";
            List<Object> DataList = new List<object>();
            foreach (DataTable dt in sqlDS.Tables)//查询返回的记录集
            {
                //循环遍历记录集里的每一行数据
                foreach (DataRow dr in dt.Rows)
                {
                    // Only the first column of each row is read, which with the top 1 query is the
                    // single latest billnono.
                    foreach (DataColumn dc in dt.Columns)
                    {
                        billValue = (String)dr[dc];
                        break;
                    }

                }

            }

            // Example: a stored "YD" + today's yyMMdd + "0007" splits into prefix "YD", a date
            // part of Length-6 characters and counter "0007". With no previous bill, the prefix
            // defaults to YD and the counter to 0000. A stored value shorter than six characters
            // makes Substring throw.
            string sheetn = billValue.Equals("") ? "YD" : billValue.Substring(0, 2);
            string billDate = billValue.Equals("") ? "" : billValue.Substring(2, billValue.Length - 6);
            string number = billValue.Equals("") ? "0000" : billValue.Substring(billValue.Length - 4, 4);
            string _innerOrderId;
            string _OrderId;

            string _currentDate = DateTime.Now.ToString("yyMMdd");
            // On the same day the counter continues, so "0007" becomes "0008". PadLeft never
            // shortens, so after 9999 the counter grows to five digits. A different day, or no
            // previous bill, restarts the counter at 0001.
            if (_currentDate == billDate)
            {
                int t = int.Parse(number);
                t++;
                number = t.ToString().PadLeft(4, '0');
            }
            else
            {
                _currentDate = DateTime.Now.ToString("yyMMdd");
                number = "0001";
            }
            // innerOrderId equals the return value. orderId, for example "YD" + "JD" + date +
            // "0008", carries the sheet type between the prefix and the date.
            string curBill = sheetn + _currentDate + number;
            _innerOrderId = sheetn + _currentDate + number;
            _OrderId = sheetn + sheetType + _currentDate + number;
            innerOrderId = _innerOrderId;
            orderId = _OrderId;
            return curBill;
        }
        /// <summary>
        /// Sequential scheme: reads the latest number through the configured query for the sheet
        /// type (a fixed good_h query for GO). It treats that number as a two-character prefix plus
        /// a ten-digit counter with no date part.
        /// </summary>
        private string getNewBiLLNoNoForbzl_other(string sheetType, ref string innerOrderId, ref string orderId)
        {
            string BillNo = "";

            // These are the same settings the matching Before* hooks pass to isZeroBill, so the
            // probe and the number source agree for JD, JR and JJ.
            if (sheetType == "JD")
                BillNo = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
            else if (sheetType == "JR")
                BillNo = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;
            else if (sheetType == "GO")
                BillNo = "select top 1 billnono from good_h where billnono like '__00%' order by billnono desc";
            else BillNo = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;

            DataSet sqlDS = SqlProcessor.readDataSetDataFromDB(BillNo, 30);

            if (sqlDS == null)
            {
                return "";
            }
            string billValue = "";
            List<Object> DataList = new List<object>();
            foreach (DataTable dt in sqlDS.Tables)//查询返回的记录集
            {
                //循环遍历记录集里的每一行数据
                foreach (DataRow dr in dt.Rows)
                {
                    foreach (DataColumn dc in dt.Columns)
                    {
                        billValue = (String)dr[dc];
                        break;
                    }

                }

            }
            string sheetn = "";
            string number = "";
            // With no previous value, the prefix is YD and the counter is 1, which the increment
            // below turns into 0000000002.
            if (billValue.Equals(""))
            {
                sheetn = "YD";
                number = "1";
            }
            else
            {
                sheetn = billValue.Substring(0, 2);
                // Needs at least twelve characters. Characters after the twelfth are ignored, and
                // a shorter or non-numeric counter throws.
                number = billValue.Substring(2, 10);
            }
            // Example: "YD0000000041" gives 41, then 42, padded to "YD0000000042", and orderId
            // becomes "YD" + sheetType + "0000000042". A ten-digit counter above Int32.MaxValue
            // makes Int32.Parse throw.
            int numberValue = Int32.Parse(number);
            numberValue = numberValue + 1;
            number = numberValue.ToString().PadLeft(10, '0');
            string curBill = sheetn + number;
            var _innerOrderId= sheetn + number;
            var _OrderId = sheetn + sheetType + number;
            innerOrderId = _innerOrderId;
            orderId = _OrderId;
            return curBill;
        }
        //采购计划
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            //因为此时的jjInnerOrderId是string类型，如果作为参数传入.因为这个函数会修改参数值，所以必须加上ref,
            //那么jOrder["jjOrderId"]的类型是JToken，与jjInnerOrderId是不一样的，所以传参的时候不能把ref关键字放在参数前，否则会报错。
            try
            {
                // If the setting is empty, JJ numbers always come from the date-based scheme;
                // otherwise the setting is first probed by isZeroBill.
                if (!SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail.Equals(""))
                {
                    if (isZeroBill(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail))
                    {
                        // The helpers' return values are discarded; the new numbers arrive through
                        // the inherited fields passed by ref.
                        getNewBiLLNoNoForbzl_other("JJ", ref jjInnerOrderId, ref jjOrderId);
                    }
                    else
                    {
                        getNewBiLLNoNoForbzl("JJ", ref jjInnerOrderId, ref jjOrderId);
                    }
                }
                else
                {
                    getNewBiLLNoNoForbzl("JJ", ref jjInnerOrderId, ref jjOrderId);
                }
                debugLog.displayLog("取到的采购计划新单号：" + jjInnerOrderId, "");
                sLog = sLog + "  取到的采购计划新单号：" + jjInnerOrderId;
            }
            catch (Exception e)
            {
                debugLog.displayLog("取采购计划新单号出现异常：" + e.Message, "");
                // Only the message is carried into the new exception, so the original type and
                // stack trace are not kept.
                throw new Exception("取采购计划新单号出现异常:" + e.Message);
            }
            // Catches the case where a helper returned early on a null DataSet and the fields were
            // still empty.
            if (jjInnerOrderId.Equals("") || jjOrderId.Equals(""))
            {
                debugLog.displayLog("采购计划生成的新单号为空。。。", "");
                throw new Exception("采购计划生成的新单号为空。。。");
            }
            // The numbers reach jOrder only here, after both the exception handler and the empty
            // check have passed.
            jOrder["jjInnerOrderId"] = jjInnerOrderId;
            jOrder["jjOrderId"] = jjOrderId;
        }
        //采购记录
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // Same selection as the plan hook, for sheet type JD. The insert-other-item
                // setting is both the probe and, in the _other helper, the number source; the
                // date-based path reads jhdd_h.
                if (!SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem.Equals(""))
                {
                    if (isZeroBill(SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem))
                    {
                        getNewBiLLNoNoForbzl_other("JD", ref jdInnerOrderId, ref jdOrderId);
                    }
                    else
                    {
                        getNewBiLLNoNoForbzl("JD", ref jdInnerOrderId, ref jdOrderId);
                    }
                }
                else
                {
                    getNewBiLLNoNoForbzl("JD", ref jdInnerOrderId, ref jdOrderId);
                }
                debugLog.displayLog("取到的采购记录新单号：" + jdInnerOrderId, "");
                sLog = sLog + "  取到的采购记录新单号：" + jdInnerOrderId;
            }
            catch (Exception e)
            {
                debugLog.displayLog("取采购记录新单号出现异常：" + e.Message, "");
                throw new Exception("取采购记录新单号出现异常:" + e.Message);
            }
            if (jdInnerOrderId.Equals("") || jdOrderId.Equals(""))
            {
                debugLog.displayLog("采购记录生成的新单号为空。。。", "");
                throw new Exception("采购记录生成的新单号为空。。。");
            }
            jOrder["jdInnerOrderId"] = jdInnerOrderId;
            jOrder["jdOrderId"] = jdOrderId;
        }
        //收获管理
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // Receipt variant for JR: the update-other-item setting is the probe and the
                // source, and the date-based path reads jhrk_h.
                if (!SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem.Equals(""))
                {
                    if (isZeroBill(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem))
                    {
                        getNewBiLLNoNoForbzl_other("JR", ref jrInnerOrderId, ref jrOrderId);
                    }
                    else
                    {
                        getNewBiLLNoNoForbzl("JR", ref jrInnerOrderId, ref jrOrderId);
                    }
                }
                else
                {
                    getNewBiLLNoNoForbzl("JR", ref jrInnerOrderId, ref jrOrderId);
                }

                debugLog.displayLog("取到的收货管理新单号：" + jrInnerOrderId, "");
                sLog = sLog + "  取到的收货管理新单号：" + jrInnerOrderId;
            }
            catch (Exception e)
            {
                debugLog.displayLog("取收货管理新单号出现异常：" + e.Message, "");
                throw new Exception("取收货管理新单号出现异常:" + e.Message);
            }

            // Same empty-number guard as the other two hooks.
            if (jrInnerOrderId.Equals("") || jrOrderId.Equals(""))
            {
                debugLog.displayLog("收货管理生成的新单号为空。。。", "");
                throw new Exception("采购管理生成的新单号为空。。。");
            }
            jOrder["jrInnerOrderId"] = jrInnerOrderId;
            jOrder["jrOrderId"] = jrOrderId;
        }

        /// <summary>
        /// Picks the store's working database on the local default SQL Server instance. Candidates
        /// are user databases containing a table XSPS_H; they are narrowed by today's activity,
        /// then by dropping names that contain lx, then by total row count. Returns "" on any
        /// exception, including when there is no candidate.
        /// </summary>
        public override string getOfficialDbName()
        {
            // Trusted_Connection=Yes makes SqlClient use Windows authentication against master on
            // the local instance ".".
            SqlConnection conMaster = new SqlConnection(string.Format(
                "server={0};database={1};uid={2};pwd={3};Trusted_Connection=Yes",
                ".", "master", "sa", ""));
            string databaseName = "";
            if (conMaster.State == ConnectionState.Closed)
            {
                try
                {
                    conMaster.Open();
                    ArrayList dataBaseList = new ArrayList();
                    ArrayList databasenamelist = new ArrayList();
                    ArrayList databasenamelist2 = new ArrayList();
                    DataTable masterDbTB = new DataTable();
                    // Reads every database name through the sysdatabases compatibility view.
                    SqlDataAdapter DbAdapter = new SqlDataAdapter("select name from master..sysdatabases where status>=0", conMaster);
                    lock (DbAdapter)
                    {
                        DbAdapter.Fill(masterDbTB);
                    }
                    foreach (DataRow dr in masterDbTB.Rows)
                    {
                        dataBaseList.Add(dr["name"]);//把所有数据库存入Arraylist中
                    }
                    foreach (string sname in dataBaseList)
                    {
                        
                        // System databases and the SQL Server sample databases are never
                        // candidates.
                        if (sname == "master" || sname == "model" || sname == "msdb" || sname == "Northwind" || sname == "pubs" || sname == "tempdb")
                        {
                            continue;
                        }
                        else
                        {
                            // Doubling "]" keeps the name inside its bracket quotes. The count of
                            // user tables (xtype 'U') named XSPS_H is 1 only where that table
                            // exists.
                            string s1 = "Select COUNT(*) from [" + sname.Replace("]", "]]") + "]..sysObjects Where xtype='U'and [name]<>'dtproperties' and name='XSPS_H'";
                            DataTable Db = new DataTable();
                            SqlDataAdapter tableAdapter = new SqlDataAdapter(s1, conMaster);
                            lock (DbAdapter)
                            {
                                tableAdapter.Fill(Db);
                            }
                            foreach (DataRow db in Db.Rows)
                            {
                                if (db[0].ToString().Equals("1"))//只取得含有XSPS_H表的数据库，就是有表的数据库
                                {
                                    databasenamelist.Add(sname);
                                }
                            }
                        } 
                    }
                    // With exactly one candidate it is returned directly. With none,
                    // databasenamelist[0] throws ArgumentOutOfRangeException and the catch returns
                    // "".
                    if (databasenamelist.Count > 1)
                    {
                        foreach (string sdatabase in databasenamelist)
                        {
                            // datediff(day, BILL_HEDATE, getdate())=0 counts the rows dated today
                            // by the server clock.
                            string sqlCmdCommond = "select COUNT(*) from [" + sdatabase.Replace("]", "]]") + @"]..XSPS_H where datediff(day,BILL_HEDATE,getdate())=0"; 
                            DataTable Db = new DataTable();
                            SqlDataAdapter todayAdapter = new SqlDataAdapter(sqlCmdCommond, conMaster);
                            lock (DbAdapter)
                            {
                                todayAdapter.Fill(Db);
                            }
                            foreach (DataRow db in Db.Rows)
                            {
                                if (int.Parse(db[0] == null ? "0" : db[0].ToString()) > 0)
                                {
                                    databasenamelist2.Add(sdatabase);
                                }
                            }
                        }
                        // Exactly one database active today decides the result. Zero or several
                        // active databases fall through to the next filters, which work on the
                        // full candidate list, not only on the active ones.
                        if (databasenamelist2.Count == 1)
                        {
                            databaseName = databasenamelist2[0].ToString();
                        }
                        else
                        {
                            for (int i = 0; i < databasenamelist.Count; i++)
                            {
                                // Contains is case-sensitive, so only a lowercase lx is matched.
                                // The i-- makes up for RemoveAt shifting later items down, so no
                                // name is skipped.
                                if (databasenamelist[i].ToString().Contains("lx"))
                                {
                                    databasenamelist.RemoveAt(i);
                                    i--;
                                }
                            }
                            // If every candidate contained lx, the list is now empty. The loop
                            // below then does nothing, indexing [0] throws, and the catch returns
                            // "".
                            if (databasenamelist.Count == 1)
                            {
                                databaseName = databasenamelist[0].ToString();
                            }
                            else
                            {
                                // The largest total row count wins. The strict > keeps the
                                // earliest database on ties, and index 0 stays when all counts are
                                // zero. Example: counts 5, 12, 12 select the second database.
                                int TableRawCount = 0;
                                int DatabaseIndex = 0;
                                for (int i = 0; i < databasenamelist.Count; i++)
                                {
                                    string sdatabase = databasenamelist[i].ToString();
                                    string sqlCmdCommond = "select COUNT(*) from [" + sdatabase.Replace("]", "]]") + @"]..XSPS_H"; 
                                    DataTable Db = new DataTable();
                                    SqlDataAdapter countAdapter = new SqlDataAdapter(sqlCmdCommond, conMaster);
                                    lock (DbAdapter)
                                    {
                                        countAdapter.Fill(Db);
                                    }
                                    // COUNT(*) returns exactly one row, so Rows[0][0] holds the
                                    // count.
                                    int iTableRawCount = int.Parse(Db.Rows[0][0] == null ? "0" : Db.Rows[0][0].ToString());
                                    if (iTableRawCount > TableRawCount)
                                    {
                                        TableRawCount = iTableRawCount;
                                        DatabaseIndex = i;
                                    }
                                }
                                databaseName = databasenamelist[DatabaseIndex].ToString();
                            }
                        }

                    }
                    else
                    {
                        databaseName = databasenamelist[0].ToString();
                    }
                    return databaseName;
                }
                catch (Exception e)
                {
                    // Logs the message under the tag getBZLOfficialDbName. Callers get "" both for
                    // failures and for an empty candidate list.
                    SqlProcessor.uploadStoreErrorLog(e.Message.ToString(), "getBZLOfficialDbName");                   
                    return "";
                }
                finally
                {
                    conMaster.Close();
                }
            }
            return null;
        }
        /// <summary>
        /// Gives the base class this store's configured new-drug-code query.
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            return SysConfigRequest.Instance.SqlStrForNewDrugCode; 
        }
        //新药品处理
               //药品首营资料创建
        public override bool proCreatDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            // Creates a drug master record from requstObj["data"] with the configured SQL
            // template, in a transaction of its own. Returns true only if the statement reports
            // affected rows. Zero rows still commit and return false, while an exception rolls
            // back and is rethrown.
            bool isSuccess = false;
            // The cast yields the JObject held inside requstObj, so the GO keys written below are
            // also visible to the caller.
            JObject drugInfoNew = (JObject)requstObj["data"];
            string sqlforCreatDrug = SysConfigRequest.Instance.SqlStrForCreateDrugInfo;
            drugInfoNew["goInnerOrderId"] = "";
            drugInfoNew["goOrderId"] = "";


            string innerOrderId = "";
            string orderId = "";
            // ToLower makes the table-name check case-insensitive, while the VAL_goInnerOrderId
            // placeholder must match exactly. Without a match, both GO keys stay empty strings.
            if (sqlforCreatDrug.ToLower().Contains("good_h") && sqlforCreatDrug.Contains("VAL_goInnerOrderId"))
            {
                // The probe pattern here is '__0000%', while the GO query of
                // getNewBiLLNoNoForbzl_other uses '__00%'. Both calls run before the transaction
                // opens, so their exceptions propagate directly.
                if (isZeroBill("select top 1 billnono from good_h where billnono like '__0000%' order by billnono desc"))
                {
                    getNewBiLLNoNoForbzl_other("GO", ref innerOrderId, ref orderId);
                }
                else
                {
                    getNewBiLLNoNoForbzl("GO", ref innerOrderId, ref orderId);
                }
                drugInfoNew["goInnerOrderId"] = innerOrderId;

                drugInfoNew["goOrderId"] = orderId;
            }

            IDbConnection sqlConn=null;
            IDbCommand sqlCmd=null;
            // getSqlConForOrderSync fills both references, and BeginTransaction needs the returned
            // connection to be open already.
            SqlProcessor.getSqlConForOrderSync(ref sqlConn, ref sqlCmd);
            IDbTransaction idbTrans = sqlConn.BeginTransaction();
            sqlCmd.Transaction = idbTrans;
            try
            {
                //创建药品首营资料
                sqlforCreatDrug = JsonProcess.replaceStr(sqlforCreatDrug, drugInfoNew, null, "药品首营资料创建");

                // The text run here has had its placeholders filled from drugInfoNew, including
                // the GO numbers set above.
                sqlCmd.CommandText = sqlforCreatDrug;
                int drug_inifo_temp = 0;
                try { drug_inifo_temp = sqlCmd.ExecuteNonQuery(); }
                catch (Exception vce)
                {
                    debugLog.displayLog("创建药品首营资料异常 异常信息是：" + drugInfoNew.ToString(), "");
                    throw vce;
                }
                // ExecuteNonQuery returns the number of affected rows. Zero or less is only
                // logged, and the transaction is still committed.
                if (drug_inifo_temp <= 0)
                {
                    debugLog.displayLog("创建药品首营资料未创建成功 药品信息是：" + drugInfoNew.ToString(), "");
                }
                else
                {
                    isSuccess = true;
                }
                idbTrans.Commit();
            }
            catch (Exception te1)
            {
                Console.WriteLine("Commit Exception Type: {0}", te1.GetType());
                Console.WriteLine("  Message: {0}", te1.Message);
                debugLog.displayLog(te1.Message, "");
                SqlProcessor.uploadStoreErrorLog("创建药品首营资料出现异常 开始回滚：" + te1.Message, "proCreatDrugInfo");
                // Attempt to roll back the transaction. 
                try
                {
                    // A failed rollback is logged but not rethrown; the original error is thrown
                    // below in either case.
                    idbTrans.Rollback();
                }
                catch (Exception te2)
                {
                    Console.WriteLine("Rollback Exception Type: {0}", te2.GetType());
                    Console.WriteLine("  Message: {0}", te2.Message);
                    debugLog.displayLog(te1.Message, "");
                    SqlProcessor.uploadStoreErrorLog("创建药品首营资料回滚出现异常：" + te1.Message, "proCreatDrugInfo");
                }
                isSuccess = false;
                // Only the message of the first error survives in the rethrown exception.
                throw new Exception(te1.Message);
            }
            finally
            {
                // Closes the connection on both the success path and the failure path.
                if (sqlConn != null)
                {
                    sqlConn.Close();
                }
            }
            if (sqlConn != null)
            {
                sqlConn.Close();
            }
            return isSuccess;
        }
    }
    /// <summary>
    /// Store variant that refuses a receipt while t_gjrk holds rows for another provider or the
    /// items mix providers. It builds receipts from configured SQL templates instead of numbering
    /// them in BeforePchTrans.
    /// </summary>
    class PurchaseOrderProcessforbz : PurchaseOrderProcessBase
    {
        //********************diy采购插入前判断是否还有未审核的入库单或供应商编码不一样。。。。。
        public override void proOrderBeforeInsert(IDbConnection sqlConn, IDbCommand sqlCmd,
            ref JObject jOrder, ref JToken tempData, Log debugLog)
        {
            //防止还有未审核的入库单
            string providerCode = "";

            // Counts the t_gjrk rows whose bz differs from the order's provider code, and any such
            // row blocks the insert. Single quotes are doubled so the code stays inside the SQL
            // literal. int.Parse needs the helper to return a numeric string.
            if (int.Parse(GetResultStrinFormSQL("Select count(*) from t_gjrk where bz<>'" + jOrder["providerCode"].ToString().Replace("'", "''") + "'")) > 0)
            {
                // The message box blocks until the user dismisses it, and then the exception
                // aborts the insert.
                MessageBox.Show("系统存在还没审核的入库单，请先审核！", "系统提示", MessageBoxButtons.OK, MessageBoxIcon.None,
                MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
                throw new Exception("系统存在还没审核的入库单，请先审核！");
            }

            // Every item must share the provider code of the first item whose code is non-empty;
            // an empty code seen earlier does not set the reference. Example: codes A, A, B fail
            // on the third item.
            foreach (JObject orderItem in tempData)
            {
                if (providerCode == "")
                {
                    providerCode = orderItem["providerCode"].ToString();
                }
                if (orderItem["providerCode"].ToString() != providerCode)
                {
                    MessageBox.Show("请选择同一个供应商,多选的供应商编号为：" + orderItem["providerCode"]?.ToString(), "系统提示",
                        MessageBoxButtons.OK, MessageBoxIcon.None,
                      MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
                    throw new Exception("一次入库不能选择不同供应商");
                }
            }
            
        }
        /// <summary>
        /// Only logs, so this hook produces no receipt numbers for this store.
        /// </summary>
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            debugLog.displayLog("执行收货管理", "");
        }
        //diy插入 执行收货管理 重写插入方法。。。
        public override int proOrderInsertForPchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder,bool isRejectedCheck, Log debugLog)
        {
            // Runs up to four configured templates in order: a header insert once, then a detail
            // insert and a detail update for each item in details, then a header update once. An
            // empty template skips its step. Each failure is logged and rethrown with the SQL text
            // that was running.
            string pchTransOrderSQL = SysConfigRequest.Instance.SqlStrForInsertPchTransOrder;
            string pchTransDetailSQL = SysConfigRequest.Instance.SqlStrForInsertPchTransDetail;
            string updatePchTransOrderSQL = SysConfigRequest.Instance.SqlStrForUpdatePchTransOrder;
            string updatePchTransDetailSQL = SysConfigRequest.Instance.SqlStrForUpdatePchTransDetail;

            string pchTransOrderSQL_current = pchTransOrderSQL;
            string pchTransDetailSQL_current = pchTransDetailSQL;
            string updatePchTransOrderSQL_current = updatePchTransOrderSQL;
            string updatePchTransDetailSQL_current = updatePchTransDetailSQL;

            // orderId must convert to int, or the explicit cast throws; it appears only in log
            // messages.
            int iOrderId = (int)jOrder["orderId"];
            int updateRows1 = 0;
            int updateRows2 = 0;

            //处理收获管理汇总表的插入并更新进销存
            if (!string.IsNullOrEmpty(pchTransOrderSQL))
            {
                pchTransOrderSQL_current = JsonProcess.replaceStr(
                    pchTransOrderSQL_current, jOrder, null, "收货管理 汇总插入");
                sqlCmd.CommandText = pchTransOrderSQL_current;
                try
                {
                    // Splitting on ';' runs each statement on its own, and updateRows1 ends as the
                    // count of the last non-blank piece. Example: "INSERT ...; UPDATE ...;" splits
                    // into three pieces, and the empty last one is skipped.
                    if (pchTransOrderSQL_current.Contains(";"))
                    {
                        String[] strA = pchTransOrderSQL_current.Split(';');
                        updateRows1 = 0;
                        for (int j = 0; j < strA.Length; j++)
                        {
                            if (string.IsNullOrWhiteSpace(strA[j])) continue;
                            sqlCmd.CommandText = strA[j];
                            updateRows1 = 0;
                            try { updateRows1 = sqlCmd.ExecuteNonQuery(); }
                            catch (Exception vce)
                            {
                                debugLog.displayLog("插入收货汇总表 异常信息是：" + vce.Message, "");
                                throw vce;
                            }
                        }
                    }
                    else
                    {
                        updateRows1 = sqlCmd.ExecuteNonQuery();
                    }
                    // Seeds updateRows2 with the header-insert count, so that count is returned
                    // when no detail insert runs.
                    updateRows2 = updateRows1;
                }
                catch (Exception e)
                {
                    debugLog.displayLog("插入收货汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + iOrderId.ToString(), "");
                    throw new Exception("插入收货汇总表时出现异常 具体是：" + e.Message+ "当前执行的sql是："+pchTransOrderSQL_current);
                }
                pchTransOrderSQL_current = pchTransOrderSQL;
            }

            // details must be a JArray of objects. Each item is passed to replaceStr along with
            // jOrder, so a template can use values from both.
            foreach (JObject orderItem in (JArray)jOrder["details"])
            {
                string sdrugCode = orderItem["drugCode"].ToString();
                //diy定制的 开始插入收货管理明细信息及实时更新进销存信息
                if (!string.IsNullOrEmpty(pchTransDetailSQL))
                {
                    // Substitution starts from the *_current copy, which is reset to the raw
                    // template after every use. Each item therefore fills a fresh template, not
                    // text already filled for the previous item.
                    pchTransDetailSQL_current = JsonProcess.replaceStr(
                        pchTransDetailSQL_current, jOrder, orderItem, "收货管理 明细插入");
                    sqlCmd.CommandText = pchTransDetailSQL_current;
                    try
                    {
                        if (pchTransDetailSQL_current.Contains(";"))
                        {
                            String[] strA = pchTransDetailSQL_current.Split(';');
                            updateRows2 = 0;
                            for (int j = 0; j < strA.Length; j++)
                            {
                                if (string.IsNullOrWhiteSpace(strA[j])) continue;
                                sqlCmd.CommandText = strA[j];
                                updateRows2 = 0;
                                try { updateRows2 = sqlCmd.ExecuteNonQuery(); }
                                catch (Exception vce)
                                {
                                    debugLog.displayLog("插入收货明细表 异常信息是：" + vce.Message, "");
                                    throw vce;
                                }
                            }
                        }
                        else
                        {
                            updateRows2 = sqlCmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception e)
                    {
                        debugLog.displayLog("插入收货明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + iOrderId.ToString() + "及药品编码=" + sdrugCode + "处", "");
                        throw new Exception("插入收货明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + pchTransDetailSQL_current);
                    }
                    // Without this reset, the next item would start from text whose placeholders
                    // are already replaced.
                    pchTransDetailSQL_current = pchTransDetailSQL;
                }

                //diy定制的 开始更新收货管理明细信息及实时更新进销存信息
                if (!string.IsNullOrEmpty(updatePchTransDetailSQL))
                {
                    // Runs after the same item's detail insert, so the update can refer to the
                    // rows it just created.
                    updatePchTransDetailSQL_current = JsonProcess.replaceStr(
                        updatePchTransDetailSQL_current, jOrder, orderItem, "收货管理 明细更新");
                    sqlCmd.CommandText = updatePchTransDetailSQL_current;
                    try
                    {
                        if (updatePchTransDetailSQL_current.Contains(";"))
                        {
                            String[] strA = updatePchTransDetailSQL_current.Split(';');
                            updateRows1 = 0;
                            for (int j = 0; j < strA.Length; j++)
                            {
                                if (string.IsNullOrWhiteSpace(strA[j])) continue;
                                sqlCmd.CommandText = strA[j];
                                updateRows1 = 0;
                                try { updateRows1 = sqlCmd.ExecuteNonQuery(); }
                                catch (Exception vce)
                                {
                                    debugLog.displayLog("更新收货明细表 异常信息是：" + vce.Message, "");
                                    throw vce;
                                }
                            }
                        }
                        else
                        {
                            updateRows1 = sqlCmd.ExecuteNonQuery();
                        }
                        //尤其要注意updatePchTransDetailSQL_current与updatePchTransOrderSQL_current两语句 ，减与不减的
                        //diy定制的 更新收货管理明细信息及实时更新进销存信息 结束
                    }
                    catch (Exception e)
                    {
                        debugLog.displayLog("更新收货明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + iOrderId.ToString() + "及药品编码=" + sdrugCode + "处", "");
                        throw new Exception("更新收货明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + updatePchTransDetailSQL_current);
                    }
                    // Reset for the same reason as the detail insert template.
                    updatePchTransDetailSQL_current = updatePchTransDetailSQL;
                }
            }

            //处理收获管理汇总表的更新并更新进销存
            if (!string.IsNullOrEmpty(updatePchTransOrderSQL))
            {
                // Runs once, after every detail item has been inserted and updated.
                updatePchTransOrderSQL_current = JsonProcess.replaceStr(
                    updatePchTransOrderSQL_current, jOrder, null, "收货管理 汇总更新");
                sqlCmd.CommandText = updatePchTransOrderSQL_current;
                try
                {
                    if (updatePchTransOrderSQL_current.Contains(";"))
                    {
                        String[] strA = updatePchTransOrderSQL_current.Split(';');
                        updateRows1 = 0;
                        for (int j = 0; j < strA.Length; j++)
                        {
                            if (string.IsNullOrWhiteSpace(strA[j])) continue;
                            sqlCmd.CommandText = strA[j];
                            updateRows1 = 0;
                            try { updateRows1 = sqlCmd.ExecuteNonQuery(); }
                            catch (Exception vce)
                            {
                                debugLog.displayLog("更新收货汇总表 异常信息是：" + vce.Message, "");
                                throw vce;
                            }
                        }
                    }
                    else
                    {
                        updateRows1 = sqlCmd.ExecuteNonQuery();
                    }
                }
                catch (Exception e)
                {
                    debugLog.displayLog("更新收货汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + iOrderId.ToString(), "");
                    throw new Exception("更新收货汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + updatePchTransOrderSQL_current);
                }
                updatePchTransOrderSQL_current = updatePchTransOrderSQL;
            }
            // Returns the affected count of the last detail insert statement, else of the header
            // insert, else 0; the update steps never change it. Example: three items whose detail
            // insert each affects 1 row return 1.
            return updateRows2;
        }
        /// <summary>
        /// Gives the base class this store's table and date column as UsingTableName and
        /// TimeColumnName.
        /// </summary>
        protected override JObject getUsingTable() {
            return new JObject { { "UsingTableName", "t_header" }, { "TimeColumnName", "rkrq" } };
        }
        /// <summary>
        /// This store reuses the SqlStrForUpdatePchShtDetail setting as its new-drug-code query.
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            return SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
        }
    }
    /// <summary>
    /// Store variant that finds its working database through the u_sale_m table and reuses the
    /// update-detail setting as its new-drug-code query.
    /// </summary>
    class PurchaseOrderProcessforshhd : PurchaseOrderProcessBase
    {
        protected override string GetSqlforNewDrugCode()
        {
            return SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
        }
        /// <summary>
        /// Same selection as the first getOfficialDbName in this file, with u_sale_m as the marker
        /// table and finaltime as the date column for today's activity. Any exception, including an
        /// empty candidate list, is logged under getOfficialDbName and returns "".
        /// </summary>
        public override string getOfficialDbName()
        {
            SqlConnection conMaster = new SqlConnection(string.Format(
                "server={0};database={1};uid={2};pwd={3};Trusted_Connection=Yes",
                ".", "master", "sa", ""));
            string databaseName = "";
            if (conMaster.State == ConnectionState.Closed)
            {
                try
                {
                    conMaster.Open();
                    ArrayList dataBaseList = new ArrayList();
                    ArrayList databasenamelist = new ArrayList();
                    ArrayList databasenamelist2 = new ArrayList();
                    DataTable masterDbTB = new DataTable();
                    SqlDataAdapter DbAdapter = new SqlDataAdapter("select name from master..sysdatabases where status>=0", conMaster);
                    lock (DbAdapter)
                    {
                        DbAdapter.Fill(masterDbTB);
                    }
                    foreach (DataRow dr in masterDbTB.Rows)
                    {
                        dataBaseList.Add(dr["name"]);//把所有数据库存入Arraylist中
                    }
                    foreach (string sname in dataBaseList)
                    {

                        if (sname == "master" || sname == "model" || sname == "msdb" || sname == "Northwind" || sname == "pubs" || sname == "tempdb")
                        {
                            continue;
                        }
                        else
                        {
                            // The count of user tables named u_sale_m is 1 only in databases that
                            // have this store's table.
                            string s1 = "Select COUNT(*) from [" + sname.Replace("]", "]]") + "]..sysObjects Where xtype='U'and [name]<>'dtproperties' and name='u_sale_m'";
                            DataTable Db = new DataTable();
                            SqlDataAdapter tableAdapter = new SqlDataAdapter(s1, conMaster);
                            lock (DbAdapter)
                            {
                                tableAdapter.Fill(Db);
                            }
                            foreach (DataRow db in Db.Rows)
                            {
                                if (db[0].ToString().Equals("1"))//只取得含有u_sale_m表的数据库，就是有表的数据库
                                {
                                    databasenamelist.Add(sname);
                                }
                            }
                        }
                    }
                    if (databasenamelist.Count > 1)
                    {
                        foreach (string sdatabase in databasenamelist)
                        {
                            // A finaltime dated today by the server clock marks a database as
                            // active.
                            string sqlCmdCommond = "select COUNT(*) from [" + sdatabase.Replace("]", "]]") + @"]..u_sale_m  where datediff(day,finaltime,getdate())=0";
                            DataTable Db = new DataTable();
                            SqlDataAdapter todayAdapter = new SqlDataAdapter(sqlCmdCommond, conMaster);
                            lock (DbAdapter)
                            {
                                todayAdapter.Fill(Db);
                            }
                            foreach (DataRow db in Db.Rows)
                            {
                                if (int.Parse(db[0] == null ? "0" : db[0].ToString()) > 0)
                                {
                                    databasenamelist2.Add(sdatabase);
                                }
                            }
                        }
                        if (databasenamelist2.Count == 1)
                        {
                            databaseName = databasenamelist2[0].ToString();
                        }
                        else
                        {
                            // Same lowercase lx filter, again applied to all candidates and not
                            // only to those active today.
                            for (int i = 0; i < databasenamelist.Count; i++)
                            {
                                if (databasenamelist[i].ToString().Contains("lx"))
                                {
                                    databasenamelist.RemoveAt(i);
                                    i--;
                                }
                            }
                            if (databasenamelist.Count == 1)
                            {
                                databaseName = databasenamelist[0].ToString();
                            }
                            else
                            {
                                // Most rows in u_sale_m wins, and ties keep the earlier name.
                                int TableRawCount = 0;
                                int DatabaseIndex = 0;
                                for (int i = 0; i < databasenamelist.Count; i++)
                                {
                                    string sdatabase = databasenamelist[i].ToString();
                                    string sqlCmdCommond = "select COUNT(*) from [" + sdatabase.Replace("]", "]]") + @"]..u_sale_m"; 
                                    DataTable Db = new DataTable();
                                    SqlDataAdapter countAdapter = new SqlDataAdapter(sqlCmdCommond, conMaster);
                                    lock (DbAdapter)
                                    {
                                        countAdapter.Fill(Db);
                                    }
                                    int iTableRawCount = int.Parse(Db.Rows[0][0] == null ? "0" : Db.Rows[0][0].ToString());
                                    if (iTableRawCount > TableRawCount)
                                    {
                                        TableRawCount = iTableRawCount;
                                        DatabaseIndex = i;
                                    }
                                }
                                databaseName = databasenamelist[DatabaseIndex].ToString();
                            }
                        }

                    }
                    else
                    {
                        databaseName = databasenamelist[0].ToString();
                    }
                    return databaseName;
                }
                catch (Exception e)
                {
                    SqlProcessor.uploadStoreErrorLog(e.Message.ToString(), "getOfficialDbName");                   
                    return "";
                }
                finally
                {
                    conMaster.Close();
                }
            }
            return "";
        }
    }
    /// <summary>
    /// Store variant that only lengthens the command timeout before insert and points the base
    /// class at u_sale_m and finaltime.
    /// </summary>
    class PurchaseOrderProcessforhd : PurchaseOrderProcessBase
    {
        public override void proOrderBeforeInsert(IDbConnection sqlConn, IDbCommand sqlCmd,
            ref JObject jOrder, ref JToken tempData, Log debugLog)
        {
            // IDbCommand.CommandTimeout is measured in seconds, so later statements on this
            // command may run for up to five minutes; the value stays on the command object.
            sqlCmd.CommandTimeout = 300;
        }
        protected override string GetSqlforNewDrugCode()
        {
            // Reuses the SqlStrForUpdatePchShtOtherItem setting as the new-drug-code query.
            return SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;
        }
        protected override JObject getUsingTable() {
            // Names the table and date column the base class works with for this store.
            return new JObject { { "UsingTableName", "u_sale_m" }, { "TimeColumnName", "finaltime" } };
        }
    }
}
