/*
 * Supplies bill numbers and the sales database name for a store whose data sits in SQL Server.
 * GetNONObyProcedure gets plan, purchase-order and receipt numbers from the sp_GetBillCode
 * procedure. Each of the three Before* overrides calls it on the caller's command, stores the
 * result in an inherited field and in the order JSON, and throws when the result is empty.
 * GetSqlforNewDrugCode returns the configured new-code query, requesting the configuration once
 * when that query is empty. getOfficialDbName searches the local server's databases for one with a
 * t_sellout table and chooses among several by today's sales, name and size.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Data.SqlClient;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessfordys : PurchaseOrderProcessBase
    {
        #region override父类方法

        /// <summary>
        /// 获取商品编号的检索条件sql语句
        /// </summary>
        /// <returns>返回获取商品编号的条件</returns>
        protected override string GetSqlforNewDrugCode()
        {
            // An empty setting triggers RequestSysConfig(null, null), and the property is then
            // read again. The returned string is whatever the property holds afterwards and may
            // still be empty. A null setting makes Equals throw.
            if(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail.Equals(""))
                SysConfigRequest.Instance.RequestSysConfig(null, null);
            return SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
        }

        /// <summary>
        /// Builds an exec of sp_GetBillCode with the bill kind, table and F_BillID column for "PP",
        /// "JD" or "JR", passing the order's opId; other types get an empty statement. Quotes in
        /// opId are doubled so it stays inside its T-SQL literal, so a'b becomes a''b. A missing
        /// opId becomes empty through Convert.ToString.
        /// </summary>
        protected string GetNONObyProcedure(string type,IDbConnection sqlConn,IDbCommand sqlCmd,JObject jOrder)
        {
            string sqlStr = "";
            string opId = Convert.ToString(jOrder["opId"]).Replace("'", "''");
            //PP-计划,JD-采购（药店只有这两张）,JR-采购记录,GO-验收入库
            if (type == "PP")
            {
                sqlStr = string.Format("exec sp_GetBillCode '采购计划单','t_StockPlan','F_BillID','{0}'", opId);
            }
            else if (type == "JD")
            {
                sqlStr = string.Format("exec sp_GetBillCode '采购订单','t_StockOrder','F_BillID','{0}'", opId);
            }
            else if (type == "JR")
            {
                sqlStr = string.Format("exec sp_GetBillCode '采购入库','t_StockIn','F_BillID','{0}'", opId);
            }
            else
            {
                sqlStr = "";
            }
            // Runs on the caller's sqlCmd; sqlConn is passed in but not used here.
            return GetResultStrinFormSQL(sqlStr, sqlCmd);
        }

        /// <summary>
        /// Stores the "PP" number in the inherited pchPlanSheetId, logs it and appends it to au;
        /// exceptions from the call are rethrown with a prefixed message.
        /// </summary>
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                pchPlanSheetId = GetNONObyProcedure("PP",  sqlConn,  sqlCmd,  jOrder);
                debugLog.displayLog("取到的采购计划新单号：" + pchPlanSheetId, "");
                au = au+"取到的采购计划新单号：" + pchPlanSheetId;
            }
            catch (Exception e)
            {
                debugLog.displayLog("取采购计划新单号出现异常：" + e.Message, "");
                throw new Exception("取采购计划新单号出现异常:" + e.Message);
            }
            // An empty result from the procedure also aborts, so an empty plan number never
            // reaches the order JSON.
            if (pchPlanSheetId.Equals(""))
            {
                debugLog.displayLog("采购计划生成的新单号为空。。。", "");
                throw new Exception("采购计划生成的新单号为空。。。");
            }

            // jOrder is passed by ref, so the caller reads the number under planSheetId.
            jOrder["planSheetId"] = pchPlanSheetId;
        }
        
        /// <summary>
        /// 处理采购订单销售数据，生成一个采购订单号
        /// </summary>
        /// <param name="sqlConn"></param>
        /// <param name="sqlCmd"></param>
        /// <param name="jOrder"></param>
        /// <param name="debugLog"></param>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // Follows the same steps for "JD" but sets only jdOrderId; this variant produces
                // no inner id.
                jdOrderId = GetNONObyProcedure("JD",  sqlConn,  sqlCmd,  jOrder);
                debugLog.displayLog("取到的采购订单新单号：" + jdOrderId, "");
                au=au+"取到的采购订单新单号：" + jdOrderId;
            }
            catch (Exception e)
            {
                debugLog.displayLog("取采购订单新单号出现异常：" + e.Message, "");
                throw new Exception("取采购订单新单号出现异常:" + e.Message);
            }
            if (jdOrderId.Equals(""))
            {
                debugLog.displayLog("采购订单生成的新单号为空。。。", "");
                throw new Exception("采购订单生成的新单号为空。。。");
            }

            jOrder["jdOrderId"] = jdOrderId;
        }

        /// <summary>
        /// 处理采购入库
        /// </summary>
        /// <param name="sqlConn"></param>
        /// <param name="sqlCmd"></param>
        /// <param name="jOrder"></param>
        /// <param name="debugLog"></param>
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // Follows the same steps for "JR" and sets only jrOrderId.
                jrOrderId = GetNONObyProcedure("JR",  sqlConn,  sqlCmd,  jOrder);
                debugLog.displayLog("取到的收货管理新单号：" + jrOrderId, "");
                au=au+"取到的收货管理新单号：" + jrOrderId;
            }
            catch (Exception e)
            {
                debugLog.displayLog("取收货管理新单号出现异常：" + e.Message, "");
                throw new Exception("取收货管理新单号出现异常:" + e.Message);
            }
            if (jrOrderId.Equals(""))
            {
                debugLog.displayLog("收货管理生成的新单号为空。。。", "");
                throw new Exception("收货管理生成的新单号为空。。。");
            }

            jOrder["jrOrderId"] = jrOrderId;
        }

        #endregion

        #region 私有函数

        /// <summary>
        /// 获取官方数据库名
        /// </summary>
        /// <returns></returns>
        public override string getOfficialDbName()
        {
            // Connects to the default local instance, database master. With
            // Trusted_Connection=Yes, SqlClient uses Windows integrated authentication, so the uid
            // and pwd values play no part in the login.
            string connStr = string.Format(@"server={0};database={1};uid={2};pwd={3};Trusted_Connection=Yes", ".",
                "master", "sa",
                "");
            SqlConnection sqlConn = new SqlConnection(connStr);

            string result = "";
            if (sqlConn.State == ConnectionState.Closed)
            {
                try
                {
                    sqlConn.Open();
                    ArrayList allDB = new ArrayList();
                    ArrayList useDB = new ArrayList();

                    //存放最近24小时销售记录大于0数据库的数组
                    ArrayList markDB = new ArrayList();

                    // Reads every database name with status>=0 from master..sysdatabases.
                    string querystr = "select name from master..sysdatabases where status>=0";
                    DataTable dt = new DataTable();
                    SqlDataAdapter da = new SqlDataAdapter(querystr, sqlConn);
                    lock (da)
                    {
                        da.Fill(dt);
                    }
                    foreach (DataRow dr in dt.Rows)
                    {
                        allDB.Add(dr["name"]);
                    }
                    foreach (string dbName in allDB)
                    {
                        //排除SQL默认数据库
                        if ((dbName != "master") && (dbName != "model") && (dbName != "msdb") && (dbName != "Northwind") &&
                            (dbName != "pubs") && (dbName != "tempdb"))
                        {
                            // A database qualifies when its sysObjects holds exactly one user
                            // table (xtype 'U') named t_sellout.
                            querystr = string.Format(
                                "Select COUNT(*) from [{0}]..sysObjects Where xtype='U'and [name]<>'dtproperties' and name='t_sellout'",
                                dbName);
                            DataTable ndt = new DataTable();
                            SqlDataAdapter nda = new SqlDataAdapter(querystr, sqlConn);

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

                    // With several candidates, the same three rules as the MySQL variant apply: a
                    // unique database with sales today, then names without "lx", then the most
                    // t_sellout rows.
                    if (useDB.Count > 1)
                    {
                        foreach (string dataBase in useDB)
                        {
                            // DATEDIFF(day, f_date, getdate()) = 0 counts rows whose f_date is on
                            // the current server day.
                            querystr = string.Format(
                                "select COUNT(*) from [{0}]..t_sellout where datediff(day,f_date,getdate())=0", dataBase);
                            DataTable dt1 = new DataTable();
                            SqlDataAdapter da1 = new SqlDataAdapter(querystr, sqlConn);

                            lock (da)
                            {
                                da1.Fill(dt1);
                            }

                            foreach (DataRow dr in dt1.Rows)
                            {
                                if (int.Parse(dr[0] == null ? "0" : dr[0].ToString()) > 0)
                                //根据前一天销售单记录数量添加到数组中
                                {
                                    markDB.Add(dataBase);
                                }
                            }
                        }

                        // Only one database with sales today decides; none or several move on to
                        // the name filter.
                        if (markDB.Count == 1)
                        {
                            result = markDB[0].ToString();
                        }
                        else
                        {
                            for (int i = 0; i < useDB.Count; i++)
                            {
                                // Removes names containing "lx"; i-- rechecks the slot the next
                                // element shifted into.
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
                                // The largest total row count wins, the earlier database on ties.
                                // If the filter left nothing, useDB[flag] throws and the method
                                // returns empty.
                                int maxnum = 0;
                                int flag = 0;
                                for (int i = 0; i < useDB.Count; i++)
                                {
                                    string dataBase = useDB[i].ToString();
                                    querystr = string.Format("select COUNT(*) from [{0}]..t_sellout", dataBase);
                                    DataTable dt1 = new DataTable();
                                    SqlDataAdapter da1 = new SqlDataAdapter(querystr, sqlConn);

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
                        // A single candidate is returned directly; none makes useDB[0] throw,
                        // which the catch below turns into an empty result.
                        result = useDB[0].ToString();
                    }
                    return result;
                }
                catch (Exception ex)
                {
                    // Errors are uploaded under the tag getOfficialDbName and turned into an empty
                    // name, and the finally block closes the connection.
                    SqlProcessor.uploadStoreErrorLog(ex.Message.ToString(), "getOfficialDbName");

                    return "";
                }
                finally
                {
                    sqlConn.Close();
                }
            }
            return "";
        }

        #endregion
    }
}
