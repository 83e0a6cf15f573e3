/*
 * BeforePchSht draws a monthly PI number through getNewBillNoNo and writes it onto jOrder.
 * proOrderInsertForPchSht fills six configured SQL templates from jOrder, and from each detail
 * item where relevant, and runs them in order on the shared command: header insert, four
 * statements per item, then header update. GetSqlforNewDrugCode prefers the configured
 * new-drug-code SQL. getOfficialDbName finds the local database that holds pos_t_saleflow.
 */
using System;
using System.Collections;
using System.Linq;
using System.Data;
using Newtonsoft.Json.Linq;
using System.Data.SqlClient;
namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforzbwh : PurchaseOrderProcessBase
    {
        protected override string GetSqlforNewDrugCode()
        {
            string sql = SysConfigRequest.Instance.SqlStrForNewDrugCode;
            // A null, empty or whitespace-only config value falls back to the built-in query.
            if (string.IsNullOrWhiteSpace(sql))
            {
                // Increments the highest item_subno in the class from its third character and pads
                // to four digits; 'xx0099' gives '0100'. Subnos matching either LIKE pattern and
                // the two listed item_no values are ignored. When nothing matches, the NULL max
                // makes the whole expression NULL, and isnull returns the 0001 fallback.
                sql = @"select isnull((select  'VAL_sortId_1'+ right('0000'+cast((substring(max(item_subno),3,10)+1) as varchar),4) from  bi_t_item_info (nolock) where item_clsno='VAL_sortId_1' and (item_subno not like '%[a-z]%' and item_subno not like '%[吖-座]%') and item_no not in ('0','cf00000000001')),'VAL_sortId_1'+'0001')";
            }
            return sql;
        }
        //进货管理 - 以 进货为准
        public override void BeforePchSht(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // PI numbers count per month, as PI00yyMM00 plus a three-digit counter. Both out
                // parameters receive the same string.
                getNewBillNoNo("PI", ref pchShtSheetDateId, ref pchShtSheetId, sqlConn, sqlCmd, debugLog);
                debugLog.displayLog("取到的进货新单号：" + pchShtSheetId, "");
                debugLog.displayLog("取到的进货新开单号：" + pchShtSheetDateId, "");
                au = au + "  取到的进货新单号：" + pchShtSheetId;
            }
            catch (Exception e)
            {
                debugLog.displayLog("取进货新单号出现异常：" + e.Message, "");
                throw new Exception("取进货新单号出现异常:" + e.Message);
            }

            // Unlike the other hooks, no empty check is made here; the PI prefix alone already
            // makes the number non-empty.
            jOrder["shtSheetId"] = pchShtSheetId;
            jOrder["shtSheetDateId"] = pchShtSheetDateId;
        }
        //进货管理 - 以 进货为准
        public override int proOrderInsertForPchSht(System.Data.IDbConnection sqlConn, System.Data.IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            #region 清空字段
            // Each blank template skips its own step only, so any subset of the six statements can
            // be configured.
            string insertPchShtOrder = SysConfigRequest.Instance.SqlStrForInsertPchShtOrder;
            string insertPchShtDetail = SysConfigRequest.Instance.SqlStrForInsertPchShtDetail;
            string insertPchShtOtherItem = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
            string updatePchShtOrder = SysConfigRequest.Instance.SqlStrForUpdatePchShtOrder;
            string updatePchShtDetail = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
            string updatePchShtOtherItem = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;

            string shtOrder = insertPchShtOrder; string shtDetail = insertPchShtDetail; string shtOtherItem = insertPchShtOtherItem;
            string shtOrderUpdate = updatePchShtOrder; string shtDetailUpdate = updatePchShtDetail; string shtOtherItemUpdate = updatePchShtOtherItem;

            // jOrder must hold an integer orderId; a missing or non-numeric value throws before
            // any SQL runs. The value is used only in log messages.
            int iRtn = 0; int orderId = (int)jOrder["orderId"];
            #endregion

            // The header insert runs once per order. Its affected-row count is the only value this
            // method returns.
            if (!string.IsNullOrEmpty(insertPchShtOrder)) //插入 进货管理 汇总
            {
                shtOrder = StoreManager.JsonProcess.replaceStr(shtOrder, jOrder, null, "进货管理 汇总插入");
                try
                {
                    iRtn = SqlProcessor.ExecuteCommd(shtOrder, sqlCmd);
                }
                catch (Exception er)
                {
                    debugLog.displayLog("插入进货汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "[异常]");
                    throw new Exception("插入进货汇总表时出现异常 具体是：" + er.Message + "当前执行的sql是：" + shtOrder);
                }
                // The variable goes back to the raw template after each use, so a later fill
                // starts from the unfilled text.
                shtOrder = insertPchShtOrder;
            }

            // details must be an array of objects. An empty array leaves only the two header
            // statements to run.
            foreach (JObject item in jOrder["details"])
            {
                // drugCode appears only in error logs, to locate the failing line.
                string drugCode = item["drugCode"].ToString();

                // Per item the order is: detail insert, other-item insert, detail update,
                // other-item update. Any failure throws at once, so later statements and items do
                // not run.
                if (!string.IsNullOrEmpty(insertPchShtDetail))//插入 进货管理 明细
                {
                    shtDetail = JsonProcess.replaceStr(shtDetail, jOrder, item, "进货管理 明细插入");
                    try
                    {
                        SqlProcessor.ExecuteCommd(shtDetail, sqlCmd);

                    }
                    catch (Exception er)
                    {
                        debugLog.displayLog("插入进货明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("插入进货明细表时出现异常 具体是：" + er.Message + "当前执行的sql是：" + shtDetail);
                    }
                    // Resetting here lets the next item be filled from the raw template rather
                    // than the text already filled for this item.
                    shtDetail = insertPchShtDetail;
                }

                if (!string.IsNullOrEmpty(insertPchShtOtherItem))//插入 进货管理 其它项 目
                {
                    shtOtherItem = JsonProcess.replaceStr(shtOtherItem, jOrder, item, "进货管理 其它明细插入");
                    try
                    {
                        SqlProcessor.ExecuteCommd(shtOtherItem, sqlCmd);

                    }
                    catch (Exception er)
                    {
                        debugLog.displayLog("插入进货其它明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("插入进货其它明细表时出现异常 具体是：" + er.Message + "当前执行的sql是：" + shtOtherItem);
                    }
                    shtOtherItem = insertPchShtOtherItem;
                }

                // The updates run after both inserts for the same item, so they can act on rows
                // those inserts just wrote.
                if (!string.IsNullOrEmpty(updatePchShtDetail))//更新 进货管理 明细
                {
                    shtDetailUpdate = StoreManager.JsonProcess.replaceStr(shtDetailUpdate, jOrder, item, "进货管理 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(shtDetailUpdate, sqlCmd);
                    }
                    catch (Exception er)
                    {
                        debugLog.displayLog("更新进货明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("更新进货明细表时出现异常 具体是：" + er.Message + "当前执行的sql是：" + shtDetailUpdate);
                    }
                    shtDetailUpdate = updatePchShtDetail;
                }

                if (!string.IsNullOrEmpty(updatePchShtOtherItem))//更新 进货管理 其它项 目
                {
                    shtOtherItemUpdate = StoreManager.JsonProcess.replaceStr(shtOtherItemUpdate, jOrder, item, "进货管理 其它明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(shtOtherItemUpdate, sqlCmd);
                    }
                    catch (Exception er)
                    {
                        debugLog.displayLog("更新进货其它明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("更新进货其它明细表时出现异常 具体是：" + er.Message + "当前执行的sql是：" + shtOtherItemUpdate);
                    }
                    shtOtherItemUpdate = updatePchShtOtherItem;
                }
            }

            // The header update runs last, after every item has been processed.
            if (!string.IsNullOrEmpty(updatePchShtOrder))//更新 进货管理 汇总
            {
                shtOrderUpdate = StoreManager.JsonProcess.replaceStr(shtOrderUpdate, jOrder, null, "进货管理 汇总更新");
                sqlCmd.CommandText = shtOrderUpdate;
                try
                {
                    SqlProcessor.ExecuteCommd(shtOrderUpdate, sqlCmd);
                }
                catch (Exception er)
                {
                    debugLog.displayLog("更新进货汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "[异常]");
                    throw new Exception("更新进货汇总表时出现异常 具体是：" + er.Message + "当前执行的sql是：" + shtOrderUpdate);
                }
                shtOrderUpdate = updatePchShtOrder;
            }

            // Returns 0 when no header insert template is configured.
            return iRtn;
        }

        /// <summary>
        /// Same numbering routine as the other variants. It reads the period's counter for the
        /// prefix, builds prefix + eight-character date + counter, then inserts or increments the
        /// counter row through sqlCmd.
        /// </summary>
        private void getNewBillNoNo(string sheetType, ref string innerOrderId, ref string orderId, IDbConnection sqlConn, IDbCommand sqlCmd, Log debugLog)
        {
            string sqltype = "";
            string sqlstr = "";
            string sqlstr1 = "";
            if (sheetType == "JD")//进货单
            {
                sqlstr = "select cast(sheet_value as int) from sys_t_sheet_flow where sheet_date =convert(varchar(6),GETDATE(),12) and sheet_id ='PO'";
                sqltype = "PO";
            }
            else if (sheetType == "JR")
            {
                sqlstr = "select cast(sheet_value as int) from sys_t_sheet_flow where sheet_date =convert(varchar(6),GETDATE(),12) and sheet_id ='DH'";
                sqltype = "DH";

            }
            else if (sheetType == "GO")//价格调整单
            {
                sqlstr = "";
            }
            else if (sheetType == "PI")//进货
            {
                // Style 12 yields yymmdd; varchar(4) cuts it to yymm, so the PI counter row is
                // keyed by month.
                sqlstr = "select cast(sheet_value as int) from sys_t_sheet_flow where sheet_date =convert(varchar(4),GETDATE(),12) and sheet_id ='PI'";
                sqltype = "PI";

            }
            else//进货管理
            {
                sqlstr = "select cast(sheet_value as int) from sys_t_sheet_flow where sheet_date =convert(varchar(6),GETDATE(),12) and sheet_id ='JH'";
                sqltype = "JH";
            }

            // An empty string means no counter row exists for this prefix and period yet.
            string sheetValue = GetResultStrinFormSQL(sqlstr, sqlCmd);
            string date = "";
            string zdate = "";
            if (sqltype == "PI")
            {
                date = DateTime.Now.ToString("yyMM");
                // yyMM padded to six characters plus "00" gives 00yyMM00, the same width as the
                // daily 00yyMMdd.
                zdate = date.ToString().PadLeft(6, '0') + "00";
            }
            else
            {
                date = DateTime.Now.ToString("yyMMdd");
                zdate = date.ToString().PadLeft(8, '0');
            }

            // The first number in a period gets suffix 001, and a row holding 1 is inserted.
            if (sheetValue.Equals(""))
            {
                sheetValue = "001";
                sqlstr1 = string.Format("INSERT INTO sys_t_sheet_flow ( sheet_id , sheet_date , sheet_value ) VALUES ( '{0}' , '{1}' , {2} )   ", sqltype, date, 1);

            }
            else
            {
                // A stored 41 becomes 42 and suffix 042. Values of 1000 or more are not truncated
                // and lengthen the number.
                int x = int.Parse(sheetValue);
                x = x + 1;
                sheetValue = x.ToString().PadLeft(3, '0');
                sqlstr1 = string.Format("update sys_t_sheet_flow SET sheet_value ={0} WHERE sheet_id ='{1}' AND sheet_date ='{2}'  ", x, sqltype, date);
            }
            // Example: PI with a stored counter of 5 yields PI00yyMM00006.
            innerOrderId = sqltype + zdate + sheetValue;
            orderId = sqltype + zdate + sheetValue;
            int y = 0;

            try
            {
                debugLog.displayLog("生成单号：" + orderId, "");
                y = SqlProcessor.ExecuteCommd(sqlstr1, sqlCmd);
                debugLog.displayLog("单号表更新影响条数：" + y.ToString(), "");
                // No affected row means the counter was not saved. The exception is caught just
                // below and rethrown together with the SQL text.
                if (y <= 0)
                {
                    debugLog.displayLog("单号表更新未成功 sql是：" + sqlstr1, "");
                    SqlProcessor.uploadStoreErrorLog("单号表更新未成功,当前执行sql为：" + sqlstr1, "getNewBiLLNoNo");
                    throw new Exception("单号表更新异常，影响条数为：" + y.ToString());
                }
            }
            catch (Exception er)
            {
                debugLog.displayLog("异常新单号为：" + orderId, "");
                throw new Exception("单号表更新出现异常 具体是：" + er.Message + "当前执行的sql是：" + sqlstr1);
            }
        }

        public override string getOfficialDbName()
        {

            // Connects to the local default instance at master. The finally closes the connection
            // on every exit, and failures are logged and return "".
            SqlConnection conn = new SqlConnection(string.Format("server={0};database={1};uid={2};pwd={3};Trusted_Connection=Yes", new object[] { ".", "master", "sa", "" }));
            string dbName = "";
            if (conn.State == System.Data.ConnectionState.Closed)
            {
                try
                {
                    conn.Open();
                    ArrayList allDbNameList = new ArrayList();
                    ArrayList currentDbNameList = new ArrayList();
                    ArrayList existPosTablelist = new ArrayList();
                    DataTable databaseNamesTable = new DataTable();
                    SqlDataAdapter dataAdapter = new SqlDataAdapter("select name from master..sysdatabases where status>=0", conn);
                    lock (dataAdapter) { dataAdapter.Fill(databaseNamesTable); }
                    foreach (DataRow dr in databaseNamesTable.Rows) { allDbNameList.Add(dr["name"]); }
                    foreach (string dbname in allDbNameList)
                    {
                        // System and sample databases are skipped. Doubling ']' keeps each name
                        // valid inside [..] quoting.
                        if (dbname != "master" && dbname != "model" && dbname != "msdb" && dbname != "Northwind" && dbname != "pubs" && dbname != "tempdb")
                        {
                            string cmdstr = string.Format("Select COUNT(*) from [{0}]..sysObjects Where xtype='U'and [name]<>'dtproperties' and name='pos_t_saleflow'", dbname.Replace("]", "]]"));
                            DataTable dt = new DataTable();
                            SqlDataAdapter sda = new SqlDataAdapter(cmdstr, conn);
                            lock (dataAdapter) { sda.Fill(dt); }
                            foreach (DataRow dr in dt.Rows)
                            {
                                // A count of 1 means pos_t_saleflow exists there as a user table.
                                if (dr[0].ToString().Equals("1")) { currentDbNameList.Add(dbname); }
                            }
                        }
                    }
                    // Several candidates: first prefer the only one with sales dated today or
                    // yesterday.
                    if (currentDbNameList.Count > 1)
                    {
                        foreach (string dbname in currentDbNameList)
                        {
                            string cmdstr = string.Format("select COUNT(*) from [{0}]..pos_t_saleflow where datediff(day,oper_date,getdate())=0 or datediff(day,oper_date,getdate())=1", dbname.Replace("]", "]]"));
                            DataTable dt = new DataTable();
                            SqlDataAdapter sda = new SqlDataAdapter(cmdstr, conn);
                            lock (dataAdapter) { sda.Fill(dt); }
                            foreach (DataRow dr in dt.Rows)
                            {
                                if (int.Parse(dr[0] == null ? "0" : dr[0].ToString()) > 0) { existPosTablelist.Add(dbname); }
                            }
                        }

                        // If zero or several have recent sales, go back to all candidates, drop
                        // names containing "lx", and take the one left or else the one with the
                        // most rows.
                        if (existPosTablelist.Count == 1)
                        {
                            dbName = existPosTablelist[0].ToString();
                        }
                        else
                        {
                            for (int i = 0; i < currentDbNameList.Count; i++)
                            {
                                string dbname = currentDbNameList[i].ToString();
                                // Decrementing i re-checks the element that moved into the removed
                                // position.
                                if (dbname.Contains("lx")) { currentDbNameList.RemoveAt(i); i--; }
                            }
                            if (currentDbNameList.Count == 1)
                            {
                                dbName = currentDbNameList[0].ToString();
                            }
                            else
                            {
                                int flag1 = 0;
                                int flag2 = 0;
                                for (int i = 0; i < currentDbNameList.Count; i++)
                                {
                                    string dbname = currentDbNameList[i].ToString();
                                    string cmdstr = string.Format("select COUNT(*) from [{0}]..pos_t_saleflow", dbname.Replace("]", "]]"));
                                    DataTable dt = new DataTable();
                                    SqlDataAdapter sda = new SqlDataAdapter(cmdstr, conn);
                                    lock (dataAdapter) { sda.Fill(dt); }
                                    int totalrow = int.Parse(dt.Rows[0][0] == null ? "0" : dt.Rows[0][0].ToString());
                                    // Strict comparison keeps the earliest on ties; if every count
                                    // is 0, index 0 is chosen.
                                    if (totalrow > flag1)
                                    {
                                        flag1 = totalrow;
                                        flag2 = i;
                                    }
                                }
                                dbName = currentDbNameList[flag2].ToString();
                            }
                        }

                    }
                    else
                    {
                        // One candidate is returned as is. With none, the index throws, and the
                        // catch returns "".
                        dbName = currentDbNameList[0].ToString();
                    }
                    return dbName;
                }
                catch (Exception e1)
                {
                    SqlProcessor.uploadStoreErrorLog(e1.Message.ToString(), "getOfficialDbName");
                    return "";
                }
                finally
                {
                    conn.Close();
                }
            }
            return "";
        }
    }
}
