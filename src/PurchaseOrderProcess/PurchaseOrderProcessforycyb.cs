/*
 * Gets this variant's sheet numbers from the pro_bill_code procedure through a private helper,
 * which picks a fixed SQL batch by document type and runs it on the supplied command. Before a
 * purchase return it obtains a "REC" number and stores it in the order as RECSheetId. Before drug
 * info is created, it opens its own order-sync connection, obtains a "GGS" number and writes it to
 * data.GoodsNo of the request. The return step is entered whenever any return SQL setting is
 * non-empty. The new-drug-code query falls back to a built-in procedure call when it is not
 * configured.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Management;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using MySql.Data.MySqlClient;

namespace StoreManager.PurchaseOrderProcess
{
    /*
     * 药房收银系统
     */
    class PurchaseOrderProcessforycyb : PurchaseOrderProcessBase
    {

        /// <summary>
        /// 退采购前动作
        /// </summary>
        /// <param name="sqlConn">数据库连接</param>
        /// <param name="sqlCmd">数据库操作指令</param>
        /// <param name="jOrder">采购订单数据</param>
        /// <param name="debugLog">日志文件</param>
        public override void BeforePchRejected(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // "REC" selects the batch with bill code '06'. The number is also appended to the
                // au trace, so it appears in later error messages.
                pchTransSheetId = getNewSheetIdByProcedureForYiChuang("REC", sqlCmd, jOrder, debugLog);
                debugLog.displayLog("取到的验收入库单号：" + pchTransSheetId, "");
                au = au + "  取到的验收入库单号：" + pchTransSheetId;
            }
            catch (Exception exep)
            {
                debugLog.displayLog("取采购入库单号出现异常：" + exep.Message, "");
                throw new Exception("取采购入库单号出现异常:" + exep.Message);
            }
            // This check sits outside the try, so an empty number raises its own message carrying
            // the whole au trace instead of the query-failure message.
            if (pchTransSheetId.Equals(""))
            {
                throw new Exception("取采购入库单号出现异常,采购入库单号为空," + au);
            }

            jOrder["RECSheetId"] = pchTransSheetId;
        }

        /// <summary>
        /// The result depends only on configuration; the order and both flags are ignored. For
        /// example, with only the return detail insert configured, the step is still entered.
        /// </summary>
        public override bool IsEnterPchRejected(JObject jOrder, bool isRejectedCheck, bool isCheck, Log debugLog)
        {
            return !SysConfigRequest.Instance.SqlStrForInsertPchRejectedOrder.Equals("") || !SysConfigRequest.Instance.SqlStrForInsertPchRejectedDetail.Equals("")
                ||!SysConfigRequest.Instance.SqlStrForUpdatePchRejectedOrder.Equals("") || !SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail.Equals("");
        }

        public override bool BeforeCreateDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            // No connection is passed into this hook, so it opens one itself and closes it in
            // finally, even when fetching the number fails.
            IDbConnection SuccesSqlConn = null;
            IDbCommand sqlCmd = null;
            try
            {
                SqlProcessor.getSqlConForOrderSync(ref SuccesSqlConn, ref sqlCmd);
                pchPlanSheetId = getNewSheetIdByProcedureForYiChuang("GGS", sqlCmd, requstObj, debugLog);
                debugLog.displayLog("取到的首营入库单号：" + pchPlanSheetId, "");
                au = au + "  取到的首营入库单号：" + pchPlanSheetId;
            }
            catch (Exception exep)
            {
                debugLog.displayLog("取首营单号出现异常：" + exep.Message, "");
                throw new Exception("取首营单号出现异常:" + exep.Message);
            }
            finally
            {
                // The connection stays null if opening it failed, so Close is called only on a
                // connection that was actually obtained.
                if (SuccesSqlConn != null)
                {
                    SuccesSqlConn.Close();
                }
            }
            // This runs after the connection is closed; from here on the number is only used in
            // memory.
            if (pchPlanSheetId.Equals(""))
            {
                throw new Exception("取首营单号出现异常,首营单号为空," + au);
            }

            // The request must already contain a data object. With Newtonsoft, a missing data key
            // yields null, and the nested assignment then throws.
            requstObj["data"]["GoodsNo"] = pchPlanSheetId;
            debugLog.displayLog("requstObj："+ requstObj?.ToString(),"");
            // Every path that completes returns true; failures surface as exceptions rather than
            // as false.
            return true;
        }

        //获取新药编码的SqlStrForNewDrugCode  存储过程
        protected override string GetSqlforNewDrugCode()
        {
            String drugcodesql = SysConfigRequest.Instance.SqlStrForNewDrugCode;
            // IsNullOrWhiteSpace means a blank or whitespace-only setting also uses the built-in
            // call.
            if (string.IsNullOrWhiteSpace(drugcodesql))
            {
                // Declares an output parameter, calls pro_bill_code with code '02' and selects the
                // output, so the query yields a single value.
                drugcodesql = @"declare @P1 nvarchar(50) set @P1='' exec pro_bill_code '02','','','','','','',@P1 out select @P1";
            }
            return drugcodesql;
        }
        
        private string getNewSheetIdByProcedureForYiChuang(string type, IDbCommand dbc, JObject jObj, Log debugLog)
        {
            string newSheetIDsql = "";
            
            try
            {
                // Type matching is exact and case-sensitive. A type outside the six listed leaves
                // the SQL as the empty string.
                if (type == "PLN")
                { 
                    // The dated batches share one template. The organ number comes from
                    // dbo.fun_get_ini('1001'). Convert style 112 gives an eight-character yyyymmdd
                    // string, from which substring(aa,3,6) keeps yymmdd. Only the first
                    // pro_bill_code argument differs between types.
                    newSheetIDsql = @"declare @organno varchar(10)  declare @bill_date varchar(6)  declare @incomeno varchar(30) set @organno = dbo.fun_get_ini('1001')  select @bill_date = substring(aa,3,6)  from (select convert(char(8),getdate(),112) as aa) tab  exec pro_bill_code '71',@organno,@bill_date,'','','','',@incomeno OUT  SELECT @incomeno";
                }
                else if (type == "INE")
                {
                    newSheetIDsql = @"declare @organno varchar(10)  declare @bill_date varchar(6)  declare @incomeno varchar(30) set @organno = dbo.fun_get_ini('1001')  select @bill_date = substring(aa,3,6)  from (select convert(char(8),getdate(),112) as aa) tab  exec pro_bill_code '03',@organno,@bill_date,'','','','',@incomeno OUT  SELECT @incomeno";
                }
                else if (type == "ACC")
                {
                    newSheetIDsql = @"declare @organno varchar(10)  declare @bill_date varchar(6)  declare @incomeno varchar(30) set @organno = dbo.fun_get_ini('1001')  select @bill_date = substring(aa,3,6)  from (select convert(char(8),getdate(),112) as aa) tab  exec pro_bill_code '04',@organno,@bill_date,'','','','',@incomeno OUT  SELECT @incomeno";
                }
                else if (type == "SUL") { 
                    newSheetIDsql = @"declare @organno varchar(10)  declare @bill_date varchar(6)  declare @incomeno varchar(30) set @organno = dbo.fun_get_ini('1001')  select @bill_date = substring(aa,3,6)  from (select convert(char(8),getdate(),112) as aa) tab  exec pro_bill_code '05',@organno,@bill_date,'','','','',@incomeno OUT  SELECT @incomeno";
                }
                else if (type == "GGS")
                {
                    // Unlike the dated batches, this call passes no organ number or date, only the
                    // code and empty strings.
                    newSheetIDsql = @"declare @P1 nvarchar(50) set @P1='' exec pro_bill_code '52','','','','','','',@P1 out select @P1";
                }
                else if (type == "REC")
                {
                    newSheetIDsql = newSheetIDsql = @"declare @organno varchar(10)  declare @bill_date varchar(6)  declare @incomeno varchar(30) set @organno = dbo.fun_get_ini('1001')  select @bill_date = substring(aa,3,6)  from (select convert(char(8),getdate(),112) as aa) tab  exec pro_bill_code '06',@organno,@bill_date,'','','','',@incomeno OUT  SELECT @incomeno";
                }

                string sheetId = GetResultStrinFormSQL(newSheetIDsql, dbc);

                debugLog.displayLog(sheetId, "");
                return sheetId;
            }
            catch (Exception exec)
            {
                debugLog.displayLog(exec.Message, "");
                // The original exception is kept as the inner exception, so its details survive
                // the rethrow.
                throw new Exception(exec.Message, exec);
            }
        }
        /// <summary>
        /// Names the default database, the table and its time column for this variant.
        /// </summary>
        protected override JObject getUsingTable()
        {
            return new JObject { { "DefaultDBName", "echa" }, { "UsingTableName", "ls_sale_m" }, { "TimeColumnName", "created_date" } };
        }
    }
}
