/*
 * Implements the purchase-order hooks for a variant whose database keeps per-machine bill counters
 * in t_sys_bill and date-stamped sheet numbers in the master tables. proOrderBeforeInsert resolves
 * the machine number from the local MAC address. BeforePchPlan, BeforeOrdTmp and BeforePchTrans
 * then each fetch two numbers for their sheet kind (BHS, CGD, RKD) through the two private helpers
 * and write both into the order JSON. The machine number and a running text of the fetched numbers
 * live in instance fields; until proOrderBeforeInsert runs, the machine number is "101".
 * proCreatDrugInfo separately creates a drug record on its own connection inside a transaction,
 * deriving the new code from the category sort.
 */
using System;
using System.Linq;
using System.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;
using StoreManager;
using MySql.Data.MySqlClient;
using System.Data.OracleClient;
using System.Data.SqlClient;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforzlc : PurchaseOrderProcessBase
    {
        /// <summary>
        /// Holds the BHS counter value, parsed to int by BeforePchPlan.
        /// </summary>
        private int bshid;
        /// <summary>
        /// Replaced by proOrderBeforeInsert; the counter helper matches it against t_sys_bill rows
        /// and uses it to seed new ones.
        /// </summary>
        string machineNum = "101";
        /// <summary>
        /// Accumulates every sheet number fetched on this instance and is appended to the error
        /// text when a fetched number comes back empty.
        /// </summary>
        string strForSerialOrder = "";
        public override void proOrderBeforeInsert(System.Data.IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, ref JToken tempData ,Log debugLog)
        {//在插入前做的工作

            // Looks up j# for this machine's MAC address, with colons turned into dashes to match
            // the stored form.
            machineNum = GetResultStrinFormSQL(string.Format("SELECT j# FROM t_sys_zd WHERE  sMacAddress ='{0}'", SqlProcessor.GetMacAdress().Replace(":", "-")), sqlCmd);

            if (String.IsNullOrEmpty(machineNum))
            {
                // With no match, the j# of the first t_sys_zd row is used; if that is empty as
                // well, "101" is used.
                machineNum = GetResultStrinFormSQL("SELECT TOP 1 j# FROM t_sys_zd ", sqlCmd);
                if (String.IsNullOrEmpty(machineNum))
                {
                    debugLog.displayLog("获取机器号出错,随机生成机器号", "");
                    machineNum = "101";
                }
            }
        }
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            
            try
            {
                // The counter number (bill type 7) is stored as BHSSheetId; the date-stamped
                // number fetched next is stored as BHSId.
                pchPlanSheetId = getNewSheetIdByProcedureForDorreLia("BHS", machineNum, sqlCmd,debugLog);
                debugLog.displayLog("取到的采购入库单号：" + pchPlanSheetId,"");
                strForSerialOrder += "  取到的采购入库单号：" + pchPlanSheetId;
            }
            catch (Exception e)
            {
                debugLog.displayLog("取采购入库单号出现异常：" + e.Message, "");
                throw new Exception("取采购入库单号出现异常:" + e.Message);
            }
            if (pchPlanSheetId.Equals(""))
            {
                throw new Exception("取采购入库单号出现异常,采购入库单号为空," + strForSerialOrder);
            }
            jOrder["BHSSheetId"] = pchPlanSheetId;
            // The counter must parse as an int after trimming, or int.Parse throws.
            bshid = int.Parse(pchPlanSheetId.Trim());
            // pchPlanSheetId is overwritten here, so after this method the field holds the BHSId
            // value, not BHSSheetId.
            pchPlanSheetId = getNewIdByProcedureForDorreLia("BHS", sqlCmd,debugLog);
            jOrder["BHSId"] = pchPlanSheetId;
        }
        /// <summary>
        /// 取采购订单号
        /// </summary>
        /// <param name="sqlConn"></param>
        /// <param name="sqlCmd"></param>
        /// <param name="jOrder"></param>
        /// <param name="debugLog"></param>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // Same two-number pattern as BeforePchPlan, with bill type 1 and prefix CGD and no
                // int parse.
                pchOrdTmpSheetId = getNewSheetIdByProcedureForDorreLia("CGD", machineNum, sqlCmd, debugLog);
                debugLog.displayLog("取到的采购入库单号：" + pchOrdTmpSheetId,"");
                strForSerialOrder += "  取到的采购入库单号：" + pchOrdTmpSheetId;
            }
            catch (Exception e)
            {
                debugLog.displayLog("取采购入库单号出现异常：" + e.Message, "");
                throw new Exception("取采购入库单号出现异常:" + e.Message);
            }
            if (pchOrdTmpSheetId.Equals(""))
            {
                throw new Exception("取采购入库单号出现异常,采购入库单号为空," + strForSerialOrder);
            }
            jOrder["CGDSheetId"] = pchOrdTmpSheetId;
            pchOrdTmpSheetId = getNewIdByProcedureForDorreLia("CGD", sqlCmd, debugLog);
            jOrder["CGDId"] = pchOrdTmpSheetId;
        }
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // Passes "RKD", which the helpers treat through their fallback branch: bill type 2
                // and table t_rkd_master.
                pchTransSheetId = getNewSheetIdByProcedureForDorreLia("RKD", machineNum, sqlCmd, debugLog);
                debugLog.displayLog("取到的收货单号：" + pchTransSheetId,"");
                strForSerialOrder += "  取到的收货单号：" + pchTransSheetId;
            }
            catch (Exception e)
            {
                debugLog.displayLog("取采购入库单号出现异常：" + e.Message, "");
                throw new Exception("取采购入库单号出现异常:" + e.Message);
            }
            if (pchTransSheetId.Equals(""))
            {
                throw new Exception("取采购入库单号出现异常,采购入库单号为空," + strForSerialOrder);
            }
            jOrder["RKDSheetId"] = pchTransSheetId;
            pchTransSheetId = getNewIdByProcedureForDorreLia("RKD", sqlCmd, debugLog);
            jOrder["RKDId"] = pchTransSheetId;
        }
        protected override JObject getUsingTable()
        {
            // Names t_pos_syd and its ct column as this variant's table and time column.
            return new JObject()
            {
                {"UsingTableName","t_pos_syd"}
                ,{"TimeColumnName","ct"}
            };
        }
        protected override string GetSqlforNewDrugCode()
        {
            string sqlString = SysConfigRequest.Instance.SqlStrForNewDrugCode;
            if (string.IsNullOrWhiteSpace(sqlString))
            {
                // {0} is filled with LB by proCreatDrugInfo. The query takes the next
                // eight-character sx# whose leading digits equal LB read as an integer, or else LB
                // followed by 0001. Example: LB "1234" with no match gives 12340001, and with a
                // top sx# of 12340007 it gives 12340008.
                sqlString = "SELECT ISNULL(MAX(sx#)+1, '{0}'+'0001')   FROM  t_item_info  WHERE   LEFT(sx#,LEN(CONVERT(INT,'{0}'))) =  CONVERT(VARCHAR,CONVERT(INT,'{0}')) AND LEN(sx#)=8 ";
            }
            return sqlString;
        }

        /// <summary>
        /// Accepts every request without checking it.
        /// </summary>
        public override bool InitDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            return true;
        }

        /// <summary>
        /// Also accepts every request without checking it.
        /// </summary>
        public override bool CheckDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            return true;
        }

        public override bool proCreatDrugInfo(string msgId, ref Newtonsoft.Json.Linq.JObject requstObj, Log debugLog)
        {
            bool returnBool = false;
            // requstObj must hold a data object with a sorts array; the method adds keys to that
            // object in place.
            Newtonsoft.Json.Linq.JObject tempsData = (JObject)requstObj["data"];

            string SqlStrForInsertPharBasic = SysConfigRequest.Instance.SqlStrForCreateDrugInfo;//药品首营资料入库的sql

            tempsData["goInnerOrderId"] = "";
            tempsData["goOrderId"] = "";

            System.Data.IDbConnection bsqlCon = null;
            System.Data.IDbCommand bsqlCmd = null;
            // Opens a separate connection through SqlProcessor instead of using a caller's
            // command, so this insert has a transaction of its own.
            SqlProcessor.getSqlConForOrderSync(ref bsqlCon, ref bsqlCmd);

            // sortListId 1 sets LB from sortId, 2 sets HS from sortId and 3 sets JX from sortName.
            // Other ids are ignored, and a later entry with the same id overwrites an earlier one.
            foreach (JObject tempInfor in (JArray)tempsData["sorts"])
            {
                if (tempInfor["sortListId"].ToString().Trim() == "1")
                {
                    tempsData["LB"] = tempInfor["sortId"].ToString();
                }
                else if (tempInfor["sortListId"].ToString().Trim() == "2")
                {
                    tempsData["HS"] = tempInfor["sortId"].ToString();
                }
                else if (tempInfor["sortListId"].ToString().Trim() == "3")
                {
                    tempsData["JX"] = tempInfor["sortName"].ToString();
                }
            }

            // Single quotes in LB are doubled before it goes into the template; a missing LB
            // becomes an empty string through Convert.ToString.
            string Sql = String.Format(GetSqlforNewDrugCode(), Convert.ToString(tempsData["LB"]).Replace("'", "''"));

            // The new code is read before the transaction begins, so the read and the insert are
            // not in the same transaction.
            string drugCodeForCHS = GetResultStrinFormSQL(Sql, bsqlCmd);
            tempsData["drugCode"] = (drugCodeForCHS);

            System.Data.IDbTransaction bIDbTransaction = bsqlCon.BeginTransaction();
            // The command is bound to the new transaction so the insert runs inside it.
            bsqlCmd.Transaction = bIDbTransaction;
            try
            {
                SqlStrForInsertPharBasic = JsonProcess.replaceStr(SqlStrForInsertPharBasic, tempsData, null, "药品首营资料创建");
                bsqlCmd.CommandText = SqlStrForInsertPharBasic;
                int effectedNum = 0;
                try
                {
                    effectedNum = bsqlCmd.ExecuteNonQuery();
                }
                catch (Exception ie)
                {
                    debugLog.displayLog("创建药品首营资料异常 异常信息是：" + tempsData.ToString() , "");
                    throw ie;
                }

                // Zero affected rows makes the method return false, but the transaction is still
                // committed.
                if (effectedNum <= 0)
                {
                    debugLog.displayLog("创建药品首营资料未创建成功 药品信息是：" + tempsData.ToString(), "");
                    returnBool = false;
                }
                else
                {
                    returnBool = true;
                }
                bIDbTransaction.Commit();
            }
            catch (Exception e)
            {
                Console.WriteLine("Commit Exception Type: {0}", e.GetType());
                Console.WriteLine("  Message: {0}", e.Message);
                debugLog.displayLog(e.Message, "");
                // On failure the error is logged locally and uploaded, the transaction is rolled
                // back, and the method rethrows a plain Exception that carries only the message.
                SqlProcessor.uploadStoreErrorLog("创建药品首营资料出现异常 开始回滚：" + e.Message, "proCreatDrugInfo");
                try
                {
                    bIDbTransaction.Rollback();
                }
                catch (Exception e2)
                {
                    Console.WriteLine("Rollback Exception Type: {0}", e2.GetType());
                    Console.WriteLine("  Message: {0}", e2.Message);
                    debugLog.displayLog(e.Message, "");
                    SqlProcessor.uploadStoreErrorLog("创建药品首营资料回滚出现异常：" + e.Message, "proCreatDrugInfo");
                }
                returnBool = false;
                throw new Exception(e.Message);
            }
            finally
            {
                // The connection is closed in finally on both paths; on success the check after
                // the block closes it again.
                if (bsqlCon != null)
                {
                    bsqlCon.Close();
                }
            }
            if (bsqlCon != null)
            {
                bsqlCon.Close();
            }
            return returnBool;
        }

        /// <summary>
        /// 	获取新采购单或收货单的id
        /// </summary>
        ///  <param name="type">BHS:采购入库单;CGD:采购单,其他的是收货单</param>
        /// <param name="dbc">sqlcommand，传一个连接进来就可以了</param>
        /// <returns></returns>
        private string getNewSheetIdByProcedureForDorreLia(string type, string machineNum, IDbCommand dbc, Log debugLog)
        {
            string returnString = "";
            try
            {
                // Bill types are 7 for BHS, 1 for CGD and 2 otherwise. Integer division picks the
                // machine's row: with machine 101, js# 1010000005 / 10000000 = 101 matches.
                if (type == "BHS")
                {
                    string sql = string.Format("select js# from t_sys_bill where sb =7 and js# / 10000000 ={0} ", machineNum);
                    string count = GetResultStrinFormSQL(sql, dbc);
                    if (String.IsNullOrEmpty(count))
                    {
                        // With no row, the base is the machine number followed by seven zeros,
                        // e.g. 1010000000. A row seeded with base+1 (1010000001) is inserted and
                        // the base is returned. An existing row's js# is returned as stored, and
                        // nothing here increments it.
                        count = machineNum + "0000000";

                        string sql2 = string.Format("INSERT dbo.t_sys_bill( sb, js# )VALUES  ( 7, {0} )", int.Parse(count) + 1);
                        // The caller's command is reused, so its CommandText is overwritten.
                        dbc.CommandText = sql2;
                        dbc.ExecuteNonQuery();
                    }
                    debugLog.displayLog(count, "");
                    returnString = count;
                }
                else if (type == "CGD")
                {
                    string sql = string.Format("select js# from t_sys_bill where sb =1 and js# / 10000000 ={0} ", machineNum);
                    string count = GetResultStrinFormSQL(sql, dbc);
                    if (String.IsNullOrEmpty(count))
                    {
                        count = machineNum + "0000000";

                        string sql2 = string.Format("INSERT dbo.t_sys_bill( sb, js# )VALUES  ( 1, {0} )", int.Parse(count) + 1);
                        dbc.CommandText = sql2;
                        dbc.ExecuteNonQuery();
                    }
                    debugLog.displayLog(count, "");
                    returnString = count;
                }
                else
                {
                    string sql = string.Format("select js# from t_sys_bill where sb =2 and js# / 10000000 ={0} ", machineNum);
                    string count = GetResultStrinFormSQL(sql, dbc);
                    if (String.IsNullOrEmpty(count))
                    {
                        count = machineNum + "0000000";

                        string sql2 = string.Format("INSERT dbo.t_sys_bill( sb, js# )VALUES  ( 2, {0} )", int.Parse(count) + 1);
                        dbc.CommandText = sql2;
                        dbc.ExecuteNonQuery();
                    }
                    debugLog.displayLog(count, "");
                    returnString = count;
                }
            }
            catch (Exception e)
            {
                debugLog.displayLog(e.Message, "");
                // The rethrow keeps the original exception as the inner exception.
                throw new Exception(e.Message, e);
            }
            return returnString;
        }

        /// <summary>
        /// 	获取新采购单或收货单的id
        /// </summary>
        /// <param name="type">BHS:采购入库单;CGD:采购单,其他的是收货单</param>
        /// <param name="dbc">sqlcommand，传一个连接进来就可以了</param>
        /// <returns></returns>
        public string getNewIdByProcedureForDorreLia(string type, IDbCommand dbc, Log debugLog)
        {
            string returnString = "";
            try
            {
                if (type == "BHS")
                {
                    // Builds BHS, then the date as yyyymmdd (style 112), then a four-digit suffix:
                    // the highest last-four digits among today's bhno values plus one,
                    // zero-padded, or 0001 if there are none today. Example: top suffix 0009 gives
                    // 10, whose length of 2 adds '00', giving 0010. A suffix past 9999 gets no
                    // padding and yields five digits. The first 11 characters (prefix plus date)
                    // select today's rows.
                    string sql = "SELECT 'BHS'+ CONVERT(VARCHAR,GETDATE(),112) + CASE WHEN  max ( substring ( bhno , Len ( bhno ) - 3 , 4 ) ) IS NULL THEN '0001' ELSE  CASE WHEN LEN(CONVERT(INT,MAX( substring ( bhno , Len ( bhno ) - 3 , 4)))+1)=1 THEN '000' WHEN LEN(CONVERT(INT,MAX( substring ( bhno , Len ( bhno ) - 3 , 4)))+1)=2 THEN '00' WHEN LEN(CONVERT(INT,MAX( substring ( bhno , Len ( bhno ) - 3 , 4)))+1)=3 THEN '0' ELSE '' END +  CONVERT(VARCHAR,CONVERT(INT,MAX( substring ( bhno , Len ( bhno ) - 3 , 4 )))+1)     end  from t_bhd_master where Substring (bhno,1, 11 ) ='BHS'+ CONVERT(VARCHAR,GETDATE(),112) ";
                    string count = GetResultStrinFormSQL(sql, dbc);
                    debugLog.displayLog(count, "");
                    returnString = count;
                }
                else if (type == "CGD")
                {
                    // Same construction over t_dhd_master.dhno with prefix CGD.
                    string sql = "SELECT 'CGD'+ CONVERT(VARCHAR,GETDATE(),112) + CASE WHEN  max ( substring ( dhno , Len ( dhno ) - 3 , 4 ) ) IS NULL THEN '0001' ELSE  CASE WHEN LEN(CONVERT(INT,MAX( substring ( dhno , Len ( dhno ) - 3 , 4)))+1)=1 THEN '000' WHEN LEN(CONVERT(INT,MAX( substring ( dhno , Len ( dhno ) - 3 , 4)))+1)=2 THEN '00' WHEN LEN(CONVERT(INT,MAX( substring ( dhno , Len ( dhno ) - 3 , 4)))+1)=3 THEN '0' ELSE '' END +  CONVERT(VARCHAR,CONVERT(INT,MAX( substring ( dhno , Len ( dhno ) - 3 , 4 )))+1)     end  from t_dhd_master where Substring (dhno,1, 11 ) ='CGD'+ CONVERT(VARCHAR,GETDATE(),112) ";
                    string count = GetResultStrinFormSQL(sql, dbc);
                    debugLog.displayLog(count, "");
                    returnString = count;
                }
                else
                {
                    // Same construction over t_rkd_master.rkno with prefix RKD; every type other
                    // than BHS or CGD lands here.
                    string sql = "SELECT 'RKD'+ CONVERT(VARCHAR,GETDATE(),112) + CASE WHEN  max ( substring ( rkno , Len ( rkno ) - 3 , 4 ) ) IS NULL THEN '0001' ELSE  CASE WHEN LEN(CONVERT(INT,MAX( substring ( rkno , Len ( rkno ) - 3 , 4)))+1)=1 THEN '000' WHEN LEN(CONVERT(INT,MAX( substring ( rkno , Len ( rkno ) - 3 , 4)))+1)=2 THEN '00' WHEN LEN(CONVERT(INT,MAX( substring ( rkno , Len ( rkno ) - 3 , 4)))+1)=3 THEN '0' ELSE '' END +  CONVERT(VARCHAR,CONVERT(INT,MAX( substring ( rkno , Len ( rkno ) - 3 , 4 )))+1)     end  from t_rkd_master where Substring (rkno,1, 11 ) ='RKD'+ CONVERT(VARCHAR,GETDATE(),112) ";
                    string count = GetResultStrinFormSQL(sql, dbc);
                    debugLog.displayLog(count, "");
                    returnString = count;
                }
            }
            catch (Exception e)
            {
                debugLog.displayLog(e.Message, "");
                throw new Exception(e.Message, e);
            }
            return returnString;
        }
    }
}
