/*
 * Produces new bill numbers for each purchase step and picks which local database holds the sales
 * data. Each Before* hook calls getNewSheetIdByProcedureForYiChuang with a type code. That method
 * builds a T-SQL batch around the pro_bill_code procedure and returns its output through
 * GetResultStrinFormSQL. The hook stores the number in an inherited field, appends it to au,
 * rejects an empty value and writes it into the order JSON under a type-prefixed key.
 * BeforeCreateDrugInfo opens and closes its own connection for the same call. getOfficialDbName
 * scans databases on the local server for an ls_sale_m table and narrows the candidates by today's
 * sales, by name and by row count.
 */
using System;
using System.Data;
using MySql.Data.MySqlClient;
using System.Collections;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.SqlClient;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforyc:PurchaseOrderProcessBase
    {
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // The PLN batch result goes to pchPlanSheetId, a field that BeforeCreateDrugInfo
                // also overwrites.
                this.pchPlanSheetId = this.getNewSheetIdByProcedureForYiChuang("PLN", sqlCmd, jOrder, debugLog);

                debugLog.displayLog("取到的采购入库单号：" + this.pchPlanSheetId, "");
                au += "  取到的采购入库单号：" + this.pchPlanSheetId;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取采购入库单号出现异常：" + ex.Message, "");
                throw new Exception("取采购入库单号出现异常:" + ex.Message);
            }

            if (pchPlanSheetId.Equals(""))
            {
                // The message carries the au text accumulated by earlier steps of this order.
                throw new Exception("取采购入库单号出现异常,采购入库单号为空," + au);
            }
            jOrder["PLNSheetId"] = pchPlanSheetId;
        }
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // The INE batch result is stored in pchOrdTmpSheetId.
                this.pchOrdTmpSheetId = this.getNewSheetIdByProcedureForYiChuang("INE", sqlCmd, jOrder, debugLog);

                debugLog.displayLog("取到的采购入库单号：" + this.pchOrdTmpSheetId, "");
                au += "  取到的采购入库单号：" + this.pchOrdTmpSheetId;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取采购入库单号出现异常：" + ex.Message, "");
                throw new Exception("取采购入库单号出现异常:" + ex.Message);
            }

            if (pchOrdTmpSheetId.Equals(""))
            {
                throw new Exception("取采购入库单号出现异常,采购入库单号为空," + au);
            }
            jOrder["INESheetId"] = pchOrdTmpSheetId;
        }
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                this.pchTransSheetId = this.getNewSheetIdByProcedureForYiChuang("ACC", sqlCmd, jOrder, debugLog);

                debugLog.displayLog("取到的收货单号：" + this.pchTransSheetId, "");
                au += "  取到的收货单号：" + this.pchTransSheetId;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取采购入库单号出现异常：" + ex.Message, "");
                throw new Exception("取采购入库单号出现异常:" + ex.Message);
            }

            if (pchTransSheetId.Equals(""))
            {
                throw new Exception("取采购入库单号出现异常,采购入库单号为空," + au);
            }
            jOrder["ACCSheetId"] = pchTransSheetId;
        }
        public override void BeforePchRejected(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // The SUL number goes into pchTransSheetId, the same field BeforePchTrans fills,
                // so whichever hook runs later leaves its value there. The JSON keys ACCSheetId
                // and SULSheetId keep the two numbers apart in the order.
                this.pchTransSheetId = this.getNewSheetIdByProcedureForYiChuang("SUL", sqlCmd, jOrder, debugLog);

                debugLog.displayLog("取到的收货单号：" + this.pchTransSheetId, "");
                au += "  取到的收货单号：" + this.pchTransSheetId;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取采购入库单号出现异常：" + ex.Message, "");
                throw new Exception("取采购入库单号出现异常:" + ex.Message);
            }

            if (pchTransSheetId.Equals(""))
            {
                throw new Exception("取采购入库单号出现异常,采购入库单号为空," + au);
            }
            jOrder["SULSheetId"] = pchTransSheetId;
        }

        /// <summary>
        /// Ignores all its arguments: the rejected step is entered when at least one of the four
        /// rejected-order SQL settings is non-empty. A null setting throws NullReferenceException
        /// from Equals rather than counting as empty.
        /// </summary>
        public override bool IsEnterPchRejected(JObject jOrder, bool isRejectedCheck, bool isCheck, Log debugLog)
        {
            return !SysConfigRequest.Instance.SqlStrForInsertPchRejectedOrder.Equals("") ||
            !SysConfigRequest.Instance.SqlStrForInsertPchRejectedDetail.Equals("") ||
            !SysConfigRequest.Instance.SqlStrForUpdatePchRejectedOrder.Equals("") ||
            !SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail.Equals("");
        }
        public override bool BeforeCreateDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            IDbConnection sqlConn = null;
            IDbCommand sqlCmd = null;
            // The connection comes from SqlProcessor because this hook receives none from its
            // caller. The finally block closes it on success and on failure alike.
            try
            {
                SqlProcessor.getSqlConForOrderSync(ref sqlConn, ref sqlCmd);
                this.pchPlanSheetId = this.getNewSheetIdByProcedureForYiChuang("GGS", sqlCmd, requstObj, debugLog);

                debugLog.displayLog("取到的首营入库单号：" + this.pchPlanSheetId, "");
                au += "  取到的首营入库单号：" + this.pchPlanSheetId;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取首营单号出现异常：" + ex.Message, "");
                throw new Exception("取首营单号出现异常:" + ex.Message);
            }
            finally
            {
                if (sqlConn != null)
                {
                    sqlConn.Close();
                }
            }
            // This check runs after finally, so the connection is already closed when it throws.
            if (pchPlanSheetId.Equals(""))
            {
                throw new Exception("取首营单号出现异常,首营单号为空," + au);
            }

            // The GGS number becomes the goods number in the request payload. requstObj must
            // already contain a data object; if that key is missing, the indexer returns null and
            // this assignment throws.
            requstObj["data"]["GoodsNo"] = pchPlanSheetId;

            debugLog.displayLog("requstObj：" + requstObj?.ToString(), "");
            // Returns true whenever no exception was thrown.
            return true;
        }
        protected override string GetSqlforNewDrugCode()
        {
            // Requests a code from pro_bill_code with every argument empty except the first and
            // reads back the nvarchar(50) output parameter. The GGS branch below uses the same
            // pattern with a different first argument.
            return "declare @P1 nvarchar(50) set @P1='' exec pro_bill_code '02','','','','','','',@P1 out select @P1";
        }
        /// <summary>
        /// Builds one T-SQL batch per type code and returns its single scalar result. The PLN, INE,
        /// ACC and SUL batches differ only in the first pro_bill_code argument. Each of them passes
        /// an organisation code from dbo.fun_get_ini and a six-character date.
        /// </summary>
        private string getNewSheetIdByProcedureForYiChuang(string type, IDbCommand dbc, JObject jObj, Log debugLog)
        {
            string sqlString = "";

            try
            {
                if (type == "PLN")
                {
                    sqlString = "declare @organno varchar(10)  declare @bill_date varchar(6)  declare @incomeno varchar(30)";
                    sqlString += " set @organno = dbo.fun_get_ini('1001')";
                    // Style 112 gives the current date as eight characters, yyyymmdd. Taking six
                    // characters from position 3 drops the century, leaving yymmdd.
                    sqlString += "  select @bill_date = substring(aa,3,6)";
                    sqlString += "  from (select convert(char(8),getdate(),112) as aa) tab";
                    sqlString += "  exec pro_bill_code '71',@organno,@bill_date,'','','','',@incomeno OUT";
                    sqlString += "  SELECT @incomeno";
                }
                else if (type == "INE")
                {
                    sqlString = "declare @organno varchar(10)  declare @bill_date varchar(6)  declare @incomeno varchar(30)";
                    sqlString += " set @organno = dbo.fun_get_ini('1001')";
                    sqlString += "  select @bill_date = substring(aa,3,6)";
                    sqlString += "  from (select convert(char(8),getdate(),112) as aa) tab";
                    sqlString += "  exec pro_bill_code '03',@organno,@bill_date,'','','','',@incomeno OUT";
                    sqlString += "  SELECT @incomeno";
                }
                else if (type == "ACC")
                {
                    sqlString = "declare @organno varchar(10)  declare @bill_date varchar(6)  declare @incomeno varchar(30)";
                    sqlString += " set @organno = dbo.fun_get_ini('1001')";
                    sqlString += "  select @bill_date = substring(aa,3,6)";
                    sqlString += "  from (select convert(char(8),getdate(),112) as aa) tab";
                    sqlString += "  exec pro_bill_code '04',@organno,@bill_date,'','','','',@incomeno OUT";
                    sqlString += "  SELECT @incomeno";
                }
                else if (type == "SUL")
                {
                    sqlString = "declare @organno varchar(10)  declare @bill_date varchar(6)  declare @incomeno varchar(30)";
                    sqlString += " set @organno = dbo.fun_get_ini('1001')";
                    sqlString += "  select @bill_date = substring(aa,3,6)";
                    sqlString += "  from (select convert(char(8),getdate(),112) as aa) tab";
                    sqlString += "  exec pro_bill_code '05',@organno,@bill_date,'','','','',@incomeno OUT";
                    sqlString += "  SELECT @incomeno";
                }
                else if (type == "GGS")
                {
                    sqlString = "declare @P1 nvarchar(50) set @P1='' exec pro_bill_code '52','','','','','','',@P1 out select @P1";
                }

                // For a type not listed above, sqlString stays empty and is still passed on.
                string incomeno = this.GetResultStrinFormSQL(sqlString, dbc);
                debugLog.displayLog(incomeno, "");
                return incomeno;
            }
            catch (Exception ex)
            {
                debugLog.displayLog(ex.Message, "");
                // Unlike the hooks, this rethrow keeps the original exception as the inner
                // exception.
                throw new Exception(ex.Message, ex);
            }
        }
        public override String getOfficialDbName()
        {
            // Trusted_Connection=Yes makes SqlClient log in with the process's Windows account, so
            // the uid and pwd values in the string are not used.
            SqlConnection sqlConn = new SqlConnection(string.Format("server={0};database={1};uid={2};pwd={3};Trusted_Connection=Yes", ".", "master", "sa", ""));
            string bskdb = "";
            if (sqlConn.State == ConnectionState.Closed)
            {
                try
                {
                    sqlConn.Open();
                    ArrayList Array_dantanlist = new ArrayList();
                    ArrayList tmpArray = new ArrayList();
                    ArrayList tmpArray_date = new ArrayList();
                    DataTable objTable = new DataTable();
                    // Lists every database with status>=0. The names are copied into
                    // Array_dantanlist before any per-database query runs on the same connection.
                    System.Data.SqlClient.SqlDataAdapter dataAdapter = new System.Data.SqlClient.SqlDataAdapter("select name from master..sysdatabases where status>=0", sqlConn);
                    lock (dataAdapter) { dataAdapter.Fill(objTable); }
                    foreach (DataRow row in objTable.Rows)
                    {
                        Array_dantanlist.Add(row["name"]);
                    }
                    foreach (string tmpdb in (ArrayList)Array_dantanlist)
                    {
                        // System and sample databases are skipped.
                        if (!(tmpdb == "master") && !(tmpdb == "model") && !(tmpdb == "msdb") && !(tmpdb == "Northwind") && !(tmpdb == "pubs") && !(tmpdb == "tempdb"))
                        {
                            // Counts user tables named ls_sale_m in the database; a count of 1
                            // marks it as a candidate.
                            String schecked = string.Format("Select COUNT(*) from [{0}]..sysObjects Where xtype='U'and [name]<>'dtproperties' and name='ls_sale_m'", (object)tmpdb);
                            DataTable tmpTable_check = new DataTable();
                            System.Data.SqlClient.SqlDataAdapter dataAdapter_check = new System.Data.SqlClient.SqlDataAdapter(schecked, sqlConn);
                            lock (dataAdapter) { dataAdapter_check.Fill(tmpTable_check); }
                            foreach (DataRow row in tmpTable_check.Rows)
                            {
                                if (row[0].ToString().Equals("1"))//存在则为true
                                {
                                    tmpArray.Add((object)tmpdb);
                                }
                            }
                        }
                    }
                    // With exactly one candidate, that database is used directly. With none,
                    // tmpArray[0] in the else branch throws and the catch returns an empty string.
                    if (tmpArray.Count > 1)
                    {
                        foreach (String tmptablename in tmpArray)
                        {
                            // Counts the rows whose created_date falls on the server's current
                            // day.
                            String ssaletoday = string.Format("select COUNT(*) from [{0}]..ls_sale_m  where datediff(day,created_date,getdate())=0", tmptablename);
                            DataTable tmpTable_saletoday = new DataTable();
                            System.Data.SqlClient.SqlDataAdapter dataAdapter_saletoday = new System.Data.SqlClient.SqlDataAdapter(ssaletoday, sqlConn);
                            lock (dataAdapter) { dataAdapter_saletoday.Fill(tmpTable_saletoday); }
                            foreach (DataRow row in tmpTable_saletoday.Rows)
                            {
                                if (Int32.Parse(row[0].ToString()) > 0) tmpArray_date.Add(tmptablename);
                            }
                        }
                        // Exactly one database with sales today wins outright; zero or several
                        // fall through to the name and size rules.
                        if (tmpArray_date.Count == 1)
                        {
                            bskdb = tmpArray_date[0].ToString();
                        }
                        else
                        {
                            // Drops candidates whose name contains lx. The i-- re-examines the
                            // slot that RemoveAt just shifted the next item into.
                            for (int i = 0; i < tmpArray.Count; i++)
                            {
                                if (tmpArray[i].ToString().Contains("lx"))
                                {
                                    tmpArray.RemoveAt(i);
                                    i--;
                                }
                            }
                            if (tmpArray.Count == 1)
                            {
                                bskdb = tmpArray[0].ToString();
                            }
                            else
                            {
                                // Picks the candidate with the most rows in ls_sale_m. The strict
                                // > keeps the earlier database on ties, and index stays 0 if every
                                // count is zero. Example: A with 10 rows, B with 25 and C with 25
                                // gives B. If the lx filter removed every candidate,
                                // tmpArray[index] throws and the catch returns an empty string.
                                Int32 tmpsalenumber = 0;
                                Int32 index = 0;
                                for (int i = 0; i < tmpArray.Count; i++)
                                {
                                    String tmptablename = tmpArray[i].ToString();
                                    String ssaletoday = string.Format("select COUNT(*) from [{0}]..ls_sale_m", tmptablename);
                                    DataTable tmpTable_saletoday = new DataTable();
                                    System.Data.SqlClient.SqlDataAdapter dataAdapter_saletoday = new System.Data.SqlClient.SqlDataAdapter(ssaletoday, sqlConn);
                                    lock (dataAdapter) { dataAdapter_saletoday.Fill(tmpTable_saletoday); }
                                    if (Int32.Parse(tmpTable_saletoday.Rows[0][0].ToString()) > tmpsalenumber)
                                    {
                                        tmpsalenumber = Int32.Parse(tmpTable_saletoday.Rows[0][0].ToString());
                                        index = i;
                                    }
                                }
                                bskdb = tmpArray[index].ToString();
                            }
                        }
                    }
                    else
                    {
                        bskdb = tmpArray[0].ToString();
                    }
                    return bskdb;
                }
                catch (Exception err)
                {
                    // Any failure, including parse or index errors above, is reported through
                    // SqlProcessor with the method name and yields an empty string. The finally
                    // block still closes the connection.
                    SqlProcessor.uploadStoreErrorLog(err.Message.ToString(), "getOfficialDbName");
                    return "";
                }
                finally
                {
                    sqlConn.Close();
                }
            }
            else { return ""; }
        }
    }
}
