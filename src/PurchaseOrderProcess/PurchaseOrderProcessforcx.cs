/*
 * Handles purchase receipts and first-time drug record creation for one store database schema,
 * overriding steps of PurchaseOrderProcessBase. BeforePchTrans reads a receipt sheet id from the
 * maxbh table and writes it into the caller's order object as caogaoId. proOrderInsertForPchTrans
 * then fills configured SQL templates with JsonProcess.replaceStr and runs them on the caller's
 * command in a fixed order: header insert, a per-detail existence check, insert and update, then
 * the header update. proCreatDrugInfo opens its own connection, derives category fields, a new
 * spid and a new drug code from this class's query builders, and runs the configured creation
 * template inside a transaction.
 */
using System;
using System.Data;
using System.Security.Cryptography;

using System.Windows.Forms;
using System.Data.SqlClient;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforcx : PurchaseOrderProcessBase
    {
        /// <summary>
        /// Only ever appended to in this class, so it accumulates a note of every receipt id this
        /// instance has fetched; that text is attached to the empty-id exception.
        /// </summary>
        String strForSerialOrder = "";

        public override void BeforePchTrans(System.Data.IDbConnection sqlConn, System.Data.IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {                 
            try
            {
                // Any failure while reading the id is logged and rethrown as a new Exception that
                // carries the message text.
                pchTransSheetId = getNewSheetIdByProcedureForBellaNia( sqlCmd,debugLog);
                debugLog.displayLog("取到的收货单号：" + pchTransSheetId,"");
                strForSerialOrder = strForSerialOrder + "  取到的收货单号：" + pchTransSheetId ;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取采购入库单号出现异常："+ ex.Message,"");
                throw new Exception("取采购入库单号出现异常:" + ex.Message);
            }
            // An empty id stops the receipt here, with an exception that includes every id noted
            // so far.
            if (pchTransSheetId.Equals(""))
            {
                throw new Exception("取采购入库单号出现异常,采购入库单号为空," + strForSerialOrder);
            }
            // Written into the caller's order object, which is passed by ref, under the key
            // caogaoId.
            jOrder["caogaoId"] = pchTransSheetId;
        }




        /// <summary>
        /// Builds the query for a new spid. A non-empty configured SqlStrForUpdatePchRejectedDetail
        /// replaces the built-in query. The default prefixes 'SPH' to recnum+1, left-padded to
        /// eight digits; for example, recnum 41 gives RIGHT('0000000042',8), which yields
        /// 'SPH00000042'.
        /// </summary>
        protected String GetSqlforNewSpid()
        {
            if (!string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail))
            {
                return SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail;
            }
            return "SELECT  'SPH'+ CASE WHEN COUNT(*)=0 THEN '00000001'"
                        + " ELSE RIGHT('00000000'+CONVERT(VARCHAR,recnum+1),8) END "
                        + " FROM  maxbh "
                        + "WHERE biaoshi = 'SPH' GROUP BY recnum";
        }

        /// <summary>
        /// Returns a composite-format string whose {0} is the category prefix; proCreatDrugInfo
        /// fills it with string.Format. A configured replacement must therefore use {0} the same
        /// way and double any literal braces. The default takes the highest last four characters of
        /// matching spbh values, adds one and zero-pads the result to four digits. For example,
        /// prefix 'A' with highest 'A0041' gives 42, whose LEN is 2, so the result is 'A' + '00' +
        /// '42' = 'A0042'. No match gives 'A0001'.
        /// </summary>
        protected override String GetSqlforNewDrugCode()
        {
            if (string.IsNullOrWhiteSpace(SysConfigRequest.Instance.SqlStrForNewDrugCode))
            {
                return "SELECT '{0}'+ CASE WHEN COUNT(*)=0 THEN '0001'"
                  + " ELSE "
                   + " CASE "
                   + " WHEN LEN(MAX(RIGHT(spbh,4))+1)=4 THEN ''"
                           + "WHEN LEN(MAX(RIGHT(spbh,4))+1)=3 THEN '0'"
                           + "WHEN LEN(MAX(RIGHT(spbh,4))+1)=2 THEN '00' "
                           + "WHEN LEN(MAX(RIGHT(spbh,4))+1)=1 THEN '000' " 
                           + " END"
                           + " + CONVERT(VARCHAR,MAX(RIGHT(spbh,4))+1) end "
                      + " FROM  spkfk " 
                      + " WHERE  spbh LIKE '{0}%'";
            }            
            return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }

        /// <summary>
        /// Builds an exact-match lookup of spbh and doubles single quotes so the code stays inside
        /// the SQL string literal; O'B becomes 'O''B'. A null code concatenates as an empty
        /// literal.
        /// </summary>
        protected String CheckDurgCode(String drugCode)
        {
            String safeCode = drugCode == null ? null : drugCode.Replace("'", "''");
            return "SELECT spbh FROM spkfk WHERE spbh = '" + safeCode + "'";
        }
      

        
        /// <summary>
        /// Runs up to four configured templates on the caller's command and skips any whose config
        /// string is empty. The order is: header insert; then, for each detail, a spbh existence
        /// check, the detail insert and the detail update; then the header update. Each failure is
        /// logged with the order id and rethrown with the filled SQL text. The return value is the
        /// header insert's row count, or 0 when no header insert template is configured.
        /// </summary>
        public override int proOrderInsertForPchTrans(System.Data.IDbConnection sqlConn, System.Data.IDbCommand sqlCmd, Newtonsoft.Json.Linq.JObject jOrder, Boolean isRejectedCheck, Log debugLog)
        {
            String sql = SysConfigRequest.Instance.SqlStrForInsertPchTransOrder;
            String sql_b = SysConfigRequest.Instance.SqlStrForInsertPchTransDetail;
            String sql_u = SysConfigRequest.Instance.SqlStrForUpdatePchTransOrder;
            String sql_u_b = SysConfigRequest.Instance.SqlStrForUpdatePchTransDetail;
            String C_SQL = sql;
            String C_SQL_B = sql_b;
            String C_SQL_U = sql_u;
            String C_SQL_U_B = sql_u_b;
            // Read before any SQL runs so that every error path can log the order id; the JSON
            // value must convert to int.
            int rePchNo = (int)jOrder["orderId"]; //取此值用以定位异常收货单号
            int rows = 0;
            if (!string.IsNullOrEmpty(sql))
            {
                C_SQL = JsonProcess.replaceStr(C_SQL, jOrder, null, "收货管理 汇总插入");
         
                sqlCmd.CommandText = C_SQL;
                try { 
                      rows= sqlCmd.ExecuteNonQuery();
                }
                catch (Exception eX){
                    debugLog.displayLog("插入收货汇总表时出现异常","");
                    debugLog.displayLog("异常订单号为：" + rePchNo.ToString(),"");                    
                    throw new Exception("插入收货汇总表时出现异常 具体是：" + eX.Message + "当前执行的sql是："+C_SQL);
                }
                C_SQL = sql;
            }
            //历遍生成sql语句向数据库插入
            foreach (JObject jObj in jOrder["details"])
            {
                String drugCode = jObj["drugCode"].ToString();
                // Each detail's drugCode must already exist in spkfk. The first missing code
                // throws before its own insert runs, and this method does not undo statements
                // already executed for earlier details.
                String hasDrug =  GetResultStrinFormSQL(CheckDurgCode(drugCode), sqlCmd);
                if (String.IsNullOrEmpty(hasDrug))
                {
                    throw new Exception(drugCode + "药品编码不存在,请勿输入条形码");
                }
                if (!string.IsNullOrEmpty(sql_b))
                {
                    C_SQL_B = JsonProcess.replaceStr(C_SQL_B, jOrder, jObj, "收货管理 明细插入");
                    sqlCmd.CommandText = C_SQL_B;
                    try { 
                        sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception eX){
                        debugLog.displayLog("插入收货明细表时出现异常","");
                        debugLog.displayLog("异常发生在 订单号=" + rePchNo.ToString() + "及药品编码=" + drugCode + "处", "");                        
                        throw new Exception("插入收货明细表时出现异常 具体是：" + eX.Message + "当前执行的sql是：" + C_SQL_B);
                    }
                    // replaceStr's output overwrote the working copy, so without this reset the
                    // next detail would be filled from text that already carries this detail's
                    // values.
                    C_SQL_B = sql_b;
                }
                if (!string.IsNullOrEmpty(sql_u_b))
                {
                    C_SQL_U_B = JsonProcess.replaceStr(C_SQL_U_B, jOrder, jObj, "收货管理 明细更新");
             
                    sqlCmd.CommandText = C_SQL_U_B;
                    try { 
                        sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception eX) {
                        debugLog.displayLog("更新收货明细表时出现异常","");
                        debugLog.displayLog("异常发生在 订单号=" + rePchNo.ToString() + "及药品编码=" + drugCode + "处", "");                        
                        throw new Exception("更新收货明细表时出现异常 具体是：" + eX.Message + "当前执行的sql是：" + C_SQL_U_B);
                    }
                    C_SQL_U_B = sql_u_b;
                }
            }
            // Runs once, after every detail has been inserted and updated.
            if (!string.IsNullOrEmpty(sql_u))
            {
                C_SQL_U = JsonProcess.replaceStr(C_SQL_U, jOrder, null, "收货管理 汇总更新");
           
                sqlCmd.CommandText = C_SQL_U;
                try { 
                    sqlCmd.ExecuteNonQuery();                   
                }
                catch (Exception eX) {
                    debugLog.displayLog("更新收货汇总表时出现异常","");
                    debugLog.displayLog("异常订单号为：" + rePchNo.ToString(),"");                    
                    throw new Exception("更新收货汇总表时出现异常 具体是：" + eX.Message + "当前执行的sql是：" + C_SQL_U);
                }
                C_SQL_U = sql_u;
            }
            return rows;
        }




        /// <summary>
        /// Creates a drug master record from requstObj["data"]. That object is modified in place,
        /// so afterwards the caller sees the derived JX, LB, businessscope, chflx, spid and
        /// drugCode values in it. Returns true only when the creation statement affects at least
        /// one row; errors roll back and are rethrown.
        /// </summary>
        public override bool proCreatDrugInfo(string msgId,ref JObject requstObj, Log debugLog)
        {
            bool result = false;
            JObject ParamObj = (JObject)requstObj["data"] ;
            String sql = SysConfigRequest.Instance.SqlStrForCreateDrugInfo;

            ParamObj["goInnerOrderId"] = "";
            ParamObj["goOrderId"] = "";

            System.Data.IDbConnection sqlConn = null;
            System.Data.IDbCommand sqlCmd = null;

            //方案一直接创建新连接
            SqlProcessor.getSqlConForOrderSync(ref sqlConn, ref sqlCmd);
            // Maps each sort entry by sortListId: 1 sets JX, 3 sets businessscope and 4 sets chflx
            // from sortName, while 2 sets LB from sortId. Other ids are ignored, and a repeated id
            // keeps the last entry's value.
            foreach(JObject so in (JArray) ParamObj["sorts"])
            {
                if(so["sortListId"].ToString().Trim()=="1")//剂型
                {
                    ParamObj["JX"] = so["sortName"].ToString();
                }
                else if (so["sortListId"].ToString().Trim() == "2")//类别
                {
                    ParamObj["LB"] = so["sortId"].ToString();
                }
                else if (so["sortListId"].ToString().Trim() == "3")//经营范围
                {
                    ParamObj["businessscope"] = so["sortName"].ToString();
                }
                else if (so["sortListId"].ToString().Trim() == "4")//产品类型
                {
                    ParamObj["chflx"] = so["sortName"].ToString();
                }              
            }

            // The spid and drug code queries run before the transaction begins, so a rollback does
            // not cover them.
            String sid = GetResultStrinFormSQL(GetSqlforNewSpid(), sqlCmd);
            ParamObj["spid"] = sid;


            // LB is quote-doubled and substituted for {0}. When no category sort was supplied, the
            // argument is null and string.Format inserts an empty prefix.
            String sql2 = string.Format(GetSqlforNewDrugCode(), ParamObj["LB"] == null ? null : ParamObj["LB"].ToString().Replace("'", "''"));
            String result2 = GetResultStrinFormSQL(sql2, sqlCmd);

            ParamObj["drugCode"] = result2;
            // The transaction covers only the creation statement. A zero-row result still commits
            // and returns false.
            System.Data.IDbTransaction trans = sqlConn.BeginTransaction();
            sqlCmd.Transaction = trans;
            try
            {
                //采集参数应该有值
                sql = JsonProcess.replaceStr(sql, ParamObj, null, "药品首营资料创建");
                debugLog.displayLog(sql,"");
                sqlCmd.CommandText = sql;
                int rows = 0;
                try
                {
                    rows = sqlCmd.ExecuteNonQuery();
                }
                catch (Exception eX)
                {                    
                    debugLog.displayLog("创建药品首营资料异常 异常信息是："+ParamObj.ToString(),"");                                  
                    throw eX;
                }
                if (rows <= 0)
                {                    
                    debugLog.displayLog("创建药品首营资料未创建成功 药品信息是："+ParamObj.ToString(),"");
                    result = false;
                }
                else
                {
                    result = true;
                }
     
                trans.Commit();
            }
            catch (Exception trans_Exc)
            {
                Console.WriteLine("Commit Exception Type: {0}", trans_Exc.GetType());
                Console.WriteLine("  Message: {0}", trans_Exc.Message);
                debugLog.displayLog(trans_Exc.Message,"");
                // The error is uploaded to the store error log before the rollback. A rollback
                // failure is logged and swallowed, so the exception rethrown afterwards carries
                // the original message.
                SqlProcessor.uploadStoreErrorLog("创建药品首营资料出现异常 开始回滚：" + trans_Exc.Message, "proCreatDrugInfo");
                try
                {
                    trans.Rollback();
                }
                catch (Exception trans_Rollback_Exc)
                {
                    Console.WriteLine("Rollback Exception Type: {0}", trans_Rollback_Exc.GetType());
                    Console.WriteLine("  Message: {0}", trans_Rollback_Exc.Message);
                    debugLog.displayLog(trans_Rollback_Exc.Message,"");
                    SqlProcessor.uploadStoreErrorLog("创建药品首营资料回滚出现异常：" + trans_Rollback_Exc.Message, "proCreatDrugInfo");
                }
                result = false;
                throw new Exception(trans_Exc.Message);
            }
            finally
            {
                // Closes the connection opened above on both the success path and the failure
                // path.
                if (sqlConn != null)
                {
                    sqlConn.Close();
                }
            }

            if (sqlConn != null)
            {
                sqlConn.Close();
            }
            //参数中值完成,首营创建


            return result;
        }


        /// <summary>
        /// This schema has no initialisation step; the method always reports success.
        /// </summary>
        public override bool InitDrugInfo(string msgId,ref JObject requstObj, Log debugLog)
        {
            return true;
        }




        /// <summary>
        /// Reads the current receipt number from the maxbh row whose biaoshi is 'CAO', keeping the
        /// front of maxbh and replacing its tail with recnum. SUBSTRING starting at 0 returns one
        /// character fewer than its length argument, and the +1 offsets that. For example, maxbh
        /// 'CAO0000000' (length 10) with recnum 57 (LEN 2) gives a length argument of 9, which
        /// returns the 8 characters 'CAO00000', so the result is 'CAO0000057'.
        /// </summary>
        public String getNewSheetIdByProcedureForBellaNia(System.Data.IDbCommand sqlCmd, Log debugLog)
        {
            try
            {
                String sql = @"SELECT  SUBSTRING(maxbh,0,LEN(maxbh)-LEN(recnum)+1)+ CONVERT(VARCHAR,recnum)    FROM dbo.maxbh WHERE biaoshi ='CAO'";
                String orderStartStr = GetResultStrinFormSQL(sql, sqlCmd);
                debugLog.displayLog(orderStartStr,"");

                return orderStartStr;
            }
            catch (Exception eX)
            {
                debugLog.displayLog(eX.Message,"");
                // The original exception is kept as the inner exception.
                throw new Exception(eX.Message, eX);
            }
        }



        /// <summary>
        /// Supplies this schema's table name, retmxls, and time column, rq, as a JObject for the
        /// base class.
        /// </summary>
        protected override JObject getUsingTable()
        {
            return new JObject()
                {
                    {"UsingTableName","retmxls" },
                    {"TimeColumnName","rq" }
                };
        }



    }
}
