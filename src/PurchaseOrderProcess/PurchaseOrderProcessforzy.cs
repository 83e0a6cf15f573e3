/*
 * Specializes the base purchase-order workflow for a schema that issues two numbers for each sheet
 * type. One is a per-machine counter kept in t_sys_bill, and the other is a dated sequence read
 * from t_bhd_master, t_dhd_master or t_rkd_master. proOrderBeforeInsert resolves machineNum from
 * t_sys_zd. BeforePchPlan, BeforeOrdTmp and BeforePchTrans use it to write BHS, CGD and RKD ids
 * onto the order, and if they run first they fall back to the default "101". proCreatDrugInfo
 * turns sort entries into LB, HS, JX and sortId_/sortName_ keys, derives a new drug code from LB,
 * and inserts the drug in its own transaction.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.Management;
using System.Net.Sockets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforzy:PurchaseOrderProcessBase
    {
        /// <summary>
        /// Set by BeforePchPlan to the BHS counter parsed as an int.
        /// </summary>
        private int bshid;
        /// <summary>
        /// Forms the leading digits of every t_sys_bill counter that this object reads or creates.
        /// </summary>
        private string machineNum = "101";
        private string strForSerialOrder = "";
        public override void proOrderBeforeInsert(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, ref JToken tempData, Log debugLog)
        {
            // The colons in the MAC address are replaced with dashes to match the format that
            // sMacAddress is compared against.
            machineNum = GetResultStrinFormSQL(
                    string.Format("SELECT j# FROM t_sys_zd WHERE  sMacAddress ='{0}'", SqlProcessor.GetMacAdress().Replace(":", "-")), sqlCmd);
            if (string.IsNullOrEmpty(machineNum))
            {
                // Falls back first to any machine row in t_sys_zd (TOP 1 has no ordering), and
                // then to the fixed value "101".
                machineNum = GetResultStrinFormSQL("SELECT TOP 1 j# FROM t_sys_zd ", sqlCmd);
                if (string.IsNullOrEmpty(machineNum))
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
                // sheetId is the machine counter, and the dated BHS number is fetched separately
                // below.
                pchPlanSheetId = getNewSheetIdByProcedureForBoYou("BHS", machineNum, sqlCmd, debugLog);
                debugLog.displayLog("取到的采购入库单号：" + pchPlanSheetId, "");
                strForSerialOrder += "  取到的采购入库单号：" + pchPlanSheetId;
            }
            catch (Exception se)
            {
                debugLog.displayLog("取采购入库单号出现异常：" + se.Message, "");
                throw new Exception("取采购入库单号出现异常:" + se.Message);
            }
            if (pchPlanSheetId.Equals(""))
            {
                throw new Exception("取采购入库单号出现异常,采购入库单号为空," + strForSerialOrder);
            }
            jOrder["BHSSheetId"] = pchPlanSheetId;
            // int.Parse throws if the counter text is not a plain integer.
            this.bshid = int.Parse(pchPlanSheetId.Trim());
            // Replaces the field with the dated BHS number, so afterwards pchPlanSheetId holds
            // BHSId rather than the counter.
            pchPlanSheetId = getNewIdByProcedureForBoYou("BHS", sqlCmd, debugLog);
            jOrder["BHSId"] = pchPlanSheetId;
        }
        /// <summary>
        /// 订单写入临时表 BeginTransaction之前执行
        /// </summary>
        /// <param name="sqlConn"></param>
        /// <param name="jOrder"></param>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // Follows the same two-step pattern as BeforePchPlan, using sb = 1 and
                // t_dhd_master for CGD sheets.
                pchOrdTmpSheetId = getNewSheetIdByProcedureForBoYou("CGD", machineNum, sqlCmd, debugLog);
                debugLog.displayLog("取到的采购入库单号：" + pchOrdTmpSheetId,"");
                strForSerialOrder += "  取到的采购入库单号：" + pchOrdTmpSheetId;
            }
            catch (Exception se)
            {
                debugLog.displayLog("取采购入库单号出现异常：" + se.Message,"");
                throw new Exception("取采购入库单号出现异常:" + se.Message);
            }
            if (pchOrdTmpSheetId.Equals(""))
            {
                throw new Exception("取采购入库单号出现异常,采购入库单号为空," + strForSerialOrder);
            }
            jOrder["CGDSheetId"] = pchOrdTmpSheetId;
            pchOrdTmpSheetId = getNewIdByProcedureForBoYou("CGD", sqlCmd, debugLog);
            jOrder["CGDId"] = pchOrdTmpSheetId;
        }
        /// <summary>
        /// 获取采购入库机器号和流水号
        /// </summary>
        /// <param name="sqlConn"></param>
        /// <param name="jOrder"></param>
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // Follows the same two-step pattern, using sb = 2 and t_rkd_master for RKD sheets.
                // pchTransSheetId ends up holding RKDId.
                pchTransSheetId = getNewSheetIdByProcedureForBoYou("RKD", machineNum, sqlCmd, debugLog);
                debugLog.displayLog("取到的收货单号：" + pchTransSheetId, "");
                strForSerialOrder += "  取到的收货单号：" + pchTransSheetId;
            }
            catch (Exception se)
            {
                debugLog.displayLog("取采购入库单号出现异常：" + se.Message, "");
                throw new Exception("取采购入库单号出现异常:" + se.Message);
            }
            if (pchTransSheetId.Equals(""))
            {
                throw new Exception("取采购入库单号出现异常,采购入库单号为空," + strForSerialOrder);
            }
            jOrder["RKDSheetId"] = pchTransSheetId;
            pchTransSheetId = getNewIdByProcedureForBoYou("RKD", sqlCmd, debugLog);
            jOrder["RKDId"] = pchTransSheetId;
        }
        /// <summary>
        /// Supplies t_xsd_master and its js_Date column under the keys UsingTableName and
        /// TimeColumnName.
        /// </summary>
        protected override JObject getUsingTable()
        {
            return new JObject { { "UsingTableName", "t_xsd_master" }, { "TimeColumnName", "js_Date" } };
        }
        /// <summary>
        /// Performs no initialization for this schema and reports success.
        /// </summary>
        public override bool InitDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            return true;
        }
        protected override string GetSqlforNewDrugCode()
        {
            if (SysConfigRequest.Instance.SqlStrForNewDrugCode.Equals(""))
            {
                // The default query when none is configured. {0} is the LB category text. It finds
                // the largest sx# whose leading digits equal the category as an integer and adds
                // 1. For example, LB "05" matches sx# values starting with "5", so 5123 gives
                // 5124. With no match it falls back to the category followed by 0001.
                return @"SELECT ISNULL(MAX(sx#)+1, '{0}'+'0001')   FROM  t_item_info  WHERE   LEFT(sx#,LEN(CONVERT(INT,'{0}'))) =  CONVERT(VARCHAR,CONVERT(INT,'{0}')) ";
            }
            return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }

        /// <summary>
        /// 新增药品
        /// </summary>
        /// <param name="msgId"></param>
        /// <param name="requstObj"></param>
        /// <param name="debugLog"></param>
        /// <returns></returns>
        public override bool proCreatDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            bool ok = false;
            // Edits to jDInfo land inside requstObj itself, so they are visible to the caller.
            JObject jDInfo = (JObject)requstObj["data"];
            string SqlStrForCreateDrugInfo = SysConfigRequest.Instance.SqlStrForCreateDrugInfo;
            jDInfo["goInnerOrderId"] = "";
            jDInfo["goOrderId"] = "";
            IDbConnection connection = null;
            IDbCommand dbc = null;
            SqlProcessor.getSqlConForOrderSync(ref connection, ref dbc);

            // Maps the fixed sort lists onto template keys. List 1 gives LB from sortId, list 2
            // gives HS from sortId, and list 3 gives JX from sortName. A repeated list id keeps
            // the last entry.
            foreach (JObject jsorts in (JArray)jDInfo["sorts"])
            {                
                if (jsorts["sortListId"].ToString().Trim() == "1")
                {
                    jDInfo["LB"] = jsorts["sortId"].ToString();
                }
                else if (jsorts["sortListId"].ToString().Trim() == "2")
                {
                    jDInfo["HS"] = jsorts["sortId"].ToString();
                }
                else if (jsorts["sortListId"].ToString().Trim() == "3")
                {
                    jDInfo["JX"] = jsorts["sortName"].ToString();
                }
            }
            // Every entry must carry sortListId, sortId and sortName. A missing one throws with
            // its index, for example "sorts[2][sortId]为空".
            if (jDInfo["sorts"] != null || jDInfo["sorts"] is JArray)
            {
                JArray dataList = jDInfo["sorts"] as JArray;
                for (int idx = 0, length = dataList.Count; idx < length; idx++)
                {
                    if (dataList[idx] == null)
                    {
                        throw new Exception(string.Format("sorts[{0}]为空", idx));
                    }
                    if (dataList[idx]["sortListId"] == null)
                    {
                        throw new Exception(string.Format("sorts[{0}][sortListId]为空", idx));
                    }
                    if (dataList[idx]["sortId"] == null)
                    {
                        throw new Exception(string.Format("sorts[{0}][sortId]为空", idx));
                    }
                    if (dataList[idx]["sortName"] == null)
                    {
                        throw new Exception(string.Format("sorts[{0}][sortName]为空", idx));
                    }
                    jDInfo["sortId_" + jDInfo["sorts"][idx]["sortListId"]?.ToString()] = jDInfo["sorts"][idx]["sortId"].ToString();
                    jDInfo["sortName_" + jDInfo["sorts"][idx]["sortListId"]?.ToString()] = jDInfo["sorts"][idx]["sortName"].ToString();
                }
            }
            // Single quotes in LB are doubled because it is pasted into a SQL literal. When no
            // list-1 sort exists, LB is absent and {0} becomes an empty string.
            string getNewDrugCode = string.Format(GetSqlforNewDrugCode(), jDInfo["LB"]?.ToString().Replace("'", "''"));
            string newDrugCode = GetResultStrinFormSQL(getNewDrugCode, dbc);
            // Unlike the other store variant, this always overwrites any incoming drugCode with
            // the generated one.
            jDInfo["drugCode"] = newDrugCode;
            debugLog.displayLog("newDrugCode", "");
            
            IDbTransaction tran = connection.BeginTransaction();
            dbc.Transaction = tran;
            try
            {
                SqlStrForCreateDrugInfo = JsonProcess.replaceStr(SqlStrForCreateDrugInfo, jDInfo, null, "药品首营资料创建");
                dbc.CommandText = SqlStrForCreateDrugInfo;
                int tmp = 0;
                try
                {
                    tmp = dbc.ExecuteNonQuery();
                }
                catch (Exception sqlex)
                {
                    debugLog.displayLog("创建药品首营资料异常 异常信息是：" + jDInfo.ToString(), "");
                    throw sqlex;
                }
                // Zero affected rows makes the method return false, but the transaction is still
                // committed.
                if (tmp <= 0)
                {
                    debugLog.displayLog("创建药品首营资料未创建成功 药品信息是：" + jDInfo.ToString(), "");
                    ok = false;
                }
                else
                {
                    ok = true;
                }
                tran.Commit();
            }
            catch (Exception ex1)
            {
                Console.WriteLine("Commit Exception Type: {0}", ex1.GetType());
                Console.WriteLine("  Message: {0}", ex1.Message);
                debugLog.displayLog(ex1.Message, "");
                SqlProcessor.uploadStoreErrorLog("创建药品首营资料出现异常 开始回滚：" + ex1.Message, "proCreatDrugInfo");
                try
                {
                    // Attempt to roll back the transaction.
                    tran.Rollback();
                }
                catch (Exception ex2)
                {
                    // This catch block will handle any errors that may have occurred
                    // on the server that would cause the rollback to fail, such as
                    // a closed connection.
                    Console.WriteLine("Rollback Exception Type: {0}", ex2.GetType());
                    Console.WriteLine("  Message: {0}", ex2.Message);
                    debugLog.displayLog(ex1.Message, "");
                    SqlProcessor.uploadStoreErrorLog("创建药品首营资料回滚出现异常：" + ex1.Message, "proCreatDrugInfo");
                }
                ok = false;
                throw new Exception(ex1.Message);
            }
            finally
            {
                if (connection != null)
                {
                    connection.Close();
                }
            }
            if (connection != null)
            {
                connection.Close();
            }
                return ok;
        }
        /// <summary>
        /// 获取采购入库单号
        /// </summary>
        /// <param name="type"></param>
        /// <param name="machineNum"></param>
        /// <param name="dbc"></param>
        /// <param name="debugLog"></param>
        /// <returns></returns>
        private string getNewSheetIdByProcedureForBoYou(string type, string machineNum, IDbCommand dbc, Log debugLog)
        {
            // The type chooses the t_sys_bill row kind: BHS uses sb 7, CGD uses sb 1, and anything
            // else uses sb 2. Integer division by 10000000 matches counters whose leading digits
            // are the machine number, so machine 101 covers 1010000000 through 1019999999.
            string newId = "";
            try
            {
                if (type == "BHS")
                {
                    string sqlstr = "select js# from t_sys_bill where sb =7 and js# / 10000000 =" + machineNum + " ";
                    // Returns the stored counter as it is, and nothing here advances it.
                    string countstr = GetResultStrinFormSQL(sqlstr, dbc);
                    if (string.IsNullOrEmpty(countstr))
                    {
                        // With no counter row yet, it returns machineNum followed by seven zeros
                        // (for example 1010000000) and stores that value plus 1. int.Parse
                        // succeeds only while this stays within the int range, which means machine
                        // numbers up to 214.
                        countstr = machineNum + "0000000";
                        string sqlstr1 = "INSERT dbo.t_sys_bill( sb, js# )VALUES  ( 7, " + (int.Parse(countstr) + 1) + " )";
                        dbc.CommandText = sqlstr1;
                        dbc.ExecuteNonQuery();
                    }
                    debugLog.displayLog(countstr, "");
                    newId = countstr;
                }
                else if (type == "CGD")
                {
                    string sqlstr = "select js# from t_sys_bill where sb =1 and js# / 10000000 =" + machineNum + " ";
                    string countstr = GetResultStrinFormSQL(sqlstr, dbc);
                    if (string.IsNullOrEmpty(countstr))
                    {
                        countstr = machineNum + "0000000";
                        string sqlstr1 = "INSERT dbo.t_sys_bill( sb, js# )VALUES  ( 1, " + (int.Parse(countstr) + 1) + " )";
                        dbc.CommandText = sqlstr1;
                        dbc.ExecuteNonQuery();
                    }
                    debugLog.displayLog(countstr, "");
                    newId = countstr;
                }
                else
                {
                    string sqlstr = "select js# from t_sys_bill where sb =2 and js# / 10000000 =" + machineNum + " ";
                    string countstr = GetResultStrinFormSQL(sqlstr, dbc);
                    if (string.IsNullOrEmpty(countstr))
                    {
                        countstr = machineNum + "0000000";
                        string sqlstr1 = "INSERT dbo.t_sys_bill( sb, js# )VALUES  ( 2, " + (int.Parse(countstr) + 1) + " )";
                        dbc.CommandText = sqlstr1;
                        dbc.ExecuteNonQuery();
                    }
                    debugLog.displayLog(countstr, "");
                    newId = countstr;
                }
            }
            catch (Exception ex)
            {
                debugLog.displayLog(ex.Message, "");
                throw new Exception(ex.Message, ex);
            }
            return newId;
        }
        public string getNewIdByProcedureForBoYou(string type, IDbCommand dbc, Log debugLog)
        {
            // Builds the prefix (BHS001, CGD001 or RKD001), then the date as yyMMdd, then a
            // four-digit sequence. The sequence is the last four characters of the largest number
            // today plus 1, zero-padded. For example, ...0041 becomes ...0042, and no row for
            // today gives 0001.
            string newId = "";
            try
            {
                if (type == "BHS")
                {
                    string sqlstr = "SELECT 'BHS001'+ RIGHT(CONVERT(VARCHAR,GETDATE(),112),6) + CASE WHEN " +
                        " max ( substring ( bhno , Len ( bhno ) - 3 , 4 ) ) IS NULL THEN '0001' ELSE " +
                        " CASE WHEN LEN(CONVERT(INT,MAX( substring ( bhno , Len ( bhno ) - 3 , 4)))+1)=1 THEN '000' WHEN LEN(CONVERT(INT,MAX( substring ( bhno , Len ( bhno ) - 3 , 4)))+1)=2 THEN '00' WHEN LEN(CONVERT(INT,MAX( substring ( bhno , Len ( bhno ) - 3 , 4)))+1)=3 THEN '0' ELSE '' END +  CONVERT(VARCHAR,CONVERT(INT,MAX( substring ( bhno , " +
                        "Len ( bhno ) - 3 , 4 )))+1)     end" +
                        "  from t_bhd_master where Substring (bhno,1, 12 ) ='BHS001'+ RIGHT(CONVERT(VARCHAR,GETDATE(),112),6) ";
                    string countstr = GetResultStrinFormSQL(sqlstr, dbc);
                    debugLog.displayLog(countstr, "");
                    newId = countstr;
                }
                else if (type == "CGD")
                {
                    string sqlstr = "SELECT 'CGD001'+ RIGHT(CONVERT(VARCHAR,GETDATE(),112),6) + CASE WHEN " +
                        " max ( substring ( dhno , Len ( dhno ) - 3 , 4 ) ) IS NULL THEN '0001' ELSE " +
                        " CASE WHEN LEN(CONVERT(INT,MAX( substring ( dhno , Len ( dhno ) - 3 , 4)))+1)=1 THEN '000' WHEN LEN(CONVERT(INT,MAX( substring ( dhno , Len ( dhno ) - 3 , 4)))+1)=2 THEN '00' WHEN LEN(CONVERT(INT,MAX( substring ( dhno , Len ( dhno ) - 3 , 4)))+1)=3 THEN '0' ELSE '' END +  CONVERT(VARCHAR,CONVERT(INT,MAX( substring ( dhno , " +
                        "Len ( dhno ) - 3 , 4 )))+1)     end" +
                        "  from t_dhd_master where Substring (dhno,1, 12 ) ='CGD001'+ RIGHT(CONVERT(VARCHAR,GETDATE(),112),6) ";
                    string countstr = GetResultStrinFormSQL(sqlstr, dbc);
                    debugLog.displayLog(countstr, "");
                    newId = countstr;
                }
                else
                {
                    // Any type other than BHS or CGD, including RKD, reads t_rkd_master.rkno. Once
                    // the sequence reaches 9999, the next value has five digits, because the ELSE
                    // branch adds no padding.
                    string sqlstr = "SELECT 'RKD001'+ RIGHT(CONVERT(VARCHAR,GETDATE(),112),6) + CASE WHEN " +
                        " max ( substring ( rkno , Len ( rkno ) - 3 , 4 ) ) IS NULL THEN '0001' ELSE " +
                        " CASE WHEN LEN(CONVERT(INT,MAX( substring ( rkno , Len ( rkno ) - 3 , 4)))+1)=1 THEN '000' WHEN LEN(CONVERT(INT,MAX( substring ( rkno , Len ( rkno ) - 3 , 4)))+1)=2 THEN '00' WHEN LEN(CONVERT(INT,MAX( substring ( rkno , Len ( rkno ) - 3 , 4)))+1)=3 THEN '0' ELSE '' END +  CONVERT(VARCHAR,CONVERT(INT,MAX( substring ( rkno , " +
                        "Len ( rkno ) - 3 , 4 )))+1)     end" +
                        "  from t_rkd_master where Substring (rkno,1, 12 ) ='RKD001'+ RIGHT(CONVERT(VARCHAR,GETDATE(),112),6) ";
                    string countstr = GetResultStrinFormSQL(sqlstr, dbc);
                    debugLog.displayLog(countstr, "");
                    newId = countstr;
                }
            }
            catch (Exception ex)
            {
                debugLog.displayLog(ex.Message, "");
                throw new Exception(ex.Message, ex);
            }
            return newId;
        }
    }
}
