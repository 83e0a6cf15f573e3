/*
 * Adapts the base purchase-order process to a store database queried with T-SQL. It resolves or
 * creates unit and manufacturer codes, builds default queries for new drug codes and document
 * numbers, prepares incoming drug data and creates the drug record. InitDrugInfo flattens the
 * category list into sortId_ and sortName_ fields and fills drugCode; every failure is both logged
 * and reported back to the sender through debugLog.SendData. proCreatDrugInfo then opens its own
 * connection and transaction, looks up or inserts the unit and factory rows, runs the configured
 * create statement and commits. BeforePchPlan fills three document numbers through the caller's
 * command.
 */
using System;
using System.Collections.Generic;

using System.Data;
using System.Data.Common;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

using MySql.Data.MySqlClient;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforxy : PurchaseOrderProcessBase
    {
        /// <summary>
        /// Returns the unit code for the unit name and inserts a new xt_jldw row when the name is
        /// not yet known. It runs on the given command, so it takes part in any transaction
        /// attached to that command.
        /// </summary>
        public string getUnitId(IDbCommand sqlCmd, JObject jdrugInfo)
        {
            // The insert computes the next code as MAX(jldw)+1, left-padded with zeros to four
            // digits; a highest code of 0041 gives 0042. With no rows, MAX is NULL, the whole
            // expression becomes NULL and ISNULL supplies 0001. After the insert, the new code is
            // read back as MAX(jldw).
            string strSlq = "IF EXISTS(SELECT jldw FROM xt_jldw WHERE jldwmc = 'VAL_unit') \n"
                 + " SELECT jldw FROM xt_jldw WHERE jldwmc = 'VAL_unit' \n"
                 + " ELSE \n"
                 + " BEGIN \n"
                 + " INSERT xt_jldw(jldw,jldwmc) \n"
                 + " SELECT ISNULL(CASE WHEN LEN(CONVERT(INT,MAX(jldw))+1) = 4 THEN '' WHEN LEN(CONVERT(INT,MAX(jldw))+1) = 3 THEN '0' WHEN LEN(CONVERT(INT,MAX(jldw))+1) = 2 THEN '00' WHEN LEN(CONVERT(INT,MAX(jldw))+1) = 1 THEN '000' END + CONVERT(VARCHAR(10),CONVERT(INT,MAX(jldw))+1),'0001'),'VAL_unit'"
                 + "  FROM xt_jldw \n"
                 + " SELECT MAX(jldw) FROM xt_jldw \n"
                 + " END";
            // Placeholders such as VAL_unit are filled from jdrugInfo by JsonProcess.replaceStr
            // before the batch runs.
            strSlq = JsonProcess.replaceStr(strSlq, jdrugInfo, null, "获取计量单位id");
            // The result is trimmed of surrounding spaces before the caller stores it as unitId.
            return GetResultStrinFormSQL(strSlq,sqlCmd).Trim();
        }
        /// <summary>
        /// Returns the manufacturer code for the factory name and inserts a row into xt_dqzl when
        /// the name is new, on the same command as the unit lookup.
        /// </summary>
        public string getFactoryId(IDbCommand sqlCmd, JObject jdrugInfo)
        {
            // A new code is 'ys' plus one more than the highest numeric suffix among existing ys
            // codes: ys7 and ys12 give ys13. With no qualifying ys rows the CASE yields ys1. Codes
            // whose suffix is not numeric are left out of the maximum. The code is then read back
            // by name, not by maximum.
            string strSlq = "IF EXISTS(SELECT dqbh FROM xt_dqzl WHERE dqmc = 'VAL_factory') \n"
                 + " SELECT dqbh FROM xt_dqzl WHERE dqmc = 'VAL_factory' \n"
                 + " ELSE \n"
                 + " BEGIN \n"
                 + " INSERT xt_dqzl(dqbh,dqmc) \n"
                 + " SELECT  CASE  WHEN COUNT(*)>0 THEN  'ys'+ CONVERT(VARCHAR,MAX(CONVERT(INT,REPLACE(dqbh, 'ys','')))+1)  ELSE 'ys1' end ,'VAL_factory'"
                 + "  FROM  xt_dqzl  WHERE  dqbh LIKE 'ys%' AND  ISNUMERIC(REPLACE(dqbh,'ys','')) = 1\n"
                 + " SELECT dqbh FROM xt_dqzl WHERE dqmc = 'VAL_factory' \n"
                 + " END";
            strSlq = JsonProcess.replaceStr(strSlq, jdrugInfo, null, "获取计量单位id");
            return GetResultStrinFormSQL(strSlq, sqlCmd).Trim();
        }

        protected override string GetSqlforNewDrugCode()
        {
            // The configured SQL is used unless it equals the empty string.
            if (SysConfigRequest.Instance.SqlStrForNewDrugCode.Equals(""))
            {
                // The default query appends a serial to the level-1 category id. The serial is
                // characters 3 to 7 of the highest 7-character numeric spbm in that category, plus
                // one, zero-padded to five digits; a maximum serial of 00042 gives the category id
                // followed by 00043. With no matching rows, ISNULL gives 0001. VAL_sortId_1 is
                // filled from the sortId_1 field that InitDrugInfo writes before it calls this
                // method.
                return "SELECT 'VAL_sortId_1' + ISNULL(CASE WHEN LEN(CONVERT(INT,MAX(SUBSTRING(spbm,3,5)))+1) = 5 THEN '' WHEN LEN(CONVERT(INT,MAX(SUBSTRING(spbm,3,5)))+1) = 4 THEN '0' WHEN LEN(CONVERT(INT,MAX(SUBSTRING(spbm,3,5)))+1) = 3 THEN '00' WHEN LEN(CONVERT(INT,MAX(SUBSTRING(spbm,3,5)))+1) = 2 THEN '000' WHEN LEN(CONVERT(INT,MAX(SUBSTRING(spbm,3,5)))+1) = 1 THEN '0000' END + CONVERT(VARCHAR(10),CONVERT(INT,MAX(SUBSTRING(spbm,3,5)))+1),'0001')"
                 + " FROM kc_spzl WHERE  splb = 'VAL_sortId_1'  and len(spbm)=7 and isnumeric(spbm)=1";
            }
            else
            {
                return SysConfigRequest.Instance.SqlStrForNewDrugCode;
            }
        }
        /// <summary>
        /// Builds, without running it, a T-SQL query that yields the next document number for the
        /// xt_jbcs system row whose dmbh equals type. CONVERT style 12 gives yymmdd, so LEFT(...,4)
        /// is the current yymm.
        /// </summary>
        public string getOrderId(string type)
        {
            // Three cases. An empty dmz gives the last four characters of type (XT_CGDJ
            // contributes CGDJ), then '00', the current yymm and 0001. A dmz whose characters 7 to
            // 10 match the current yymm keeps its first 10 characters and increments the 4-digit
            // counter at 11 to 14, so 0017 becomes 0018. Any other dmz keeps its first 6
            // characters and restarts with the current yymm and 0001. The query only reads
            // xt_jbcs.
            return string.Format("IF EXISTS(SELECT dmz  FROM xt_jbcs WHERE dmlb ='系统' AND dmbh ='{0}' and ( dmz ='' or dmz is null) ) \n SELECT RIGHT('{0}',4)+'00' + +LEFT(CONVERT(varchar(100), GETDATE(), 12),4) +'0001'  " + 
  "\n else IF EXISTS(SELECT dmz  FROM xt_jbcs WHERE dmlb ='系统' AND dmbh ='{0}' AND SUBSTRING(dmz,7,4) =  LEFT(CONVERT(varchar(100), GETDATE(), 12),4) ) \n SELECT LEFT(dmz,10)+ CASE WHEN LEN(CONVERT(INT,SUBSTRING(dmz,11,4))+1)=4 THEN '' WHEN LEN(CONVERT(INT,SUBSTRING(dmz,11,4))+1)=3 THEN '0' WHEN LEN(CONVERT(INT,SUBSTRING(dmz,11,4))+1)=2 THEN '00' WHEN LEN(CONVERT(INT,SUBSTRING(dmz,11,4))+1)=1 THEN '000' END +CONVERT(VARCHAR,CONVERT(INT,SUBSTRING(dmz,11,4))+1)    FROM xt_jbcs WHERE dmlb ='系统' AND dmbh ='{0}' \n ELSE \n SELECT LEFT(dmz,6) +LEFT(CONVERT(varchar(100), GETDATE(), 12),4) +'0001'  FROM xt_jbcs WHERE dmlb ='系统' AND dmbh ='{0}' ",type);
        }

        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        { 
            // Each number query runs on sqlCmd and so sees any transaction the caller opened on
            // it; the results are stored without an emptiness check.
            jOrder["CGId"]=GetResultStrinFormSQL(getOrderId("XT_CGDJ"),sqlCmd);
            jOrder["SHId"]=GetResultStrinFormSQL(getOrderId("XT_SHDJ"),sqlCmd);
            jOrder["JHId"]=GetResultStrinFormSQL(getOrderId("XT_JHDJ"),sqlCmd);
        }

        /// <summary>
        /// 验证并接受药品信息 , josn转为对象 , 并且做一些必要的数据取得
        /// </summary>
        /// <param name="msgId"></param>
        /// <param name="requstObj"></param>
        /// <param name="debugLog"></param>
        /// <returns></returns>
        public override bool InitDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            bool resumeTrans = false;
            // Only a JObject under "data" is accepted; anything else ends processing with false
            // after a reply is sent.
            if (requstObj == null || requstObj["data"] == null || (!(requstObj["data"] is JObject)))
            {
                resumeTrans = false;
                debugLog.displayLog("socket收到的药品首营资料信息为空", "");

                Dictionary<string, object> resualtData = new Dictionary<string, object>();
                resualtData["drugCode"] = "";

                // Every failure path in this method sends the same kind of reply: command
                // rev_YWBACK_AppendDrugInfoResult, the request's msgId, the error text, an empty
                // drugCode and ResponseCode.CommonException.
                debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, "socket收到的药品首营资料信息为空", resualtData, ResponseCode.CommonException));
                SqlProcessor.uploadStoreErrorLog("socket收到的药品首营资料信息为空", "proRemoteOrder");
                return resumeTrans;
            }

            JObject jdrugInfo = (JObject)requstObj["data"];

            debugLog.displayLog("开始进行商品属性类别列表的处理", "");
            try
            {
                jdrugInfo["goInnerOrderId"] = "";
                jdrugInfo["goOrderId"] = "";
                if(jdrugInfo["sorts"]!=null)
                {
                    int i = 0;
                    foreach (JToken t in jdrugInfo["sorts"])//"sorts":[{"sortListId":"1","sortId":"xy000031", "sortName" :"抗菌药"}]
                    {
                        // Ids and names are trimmed before they are stored. A missing sortId or
                        // sortName throws and is reported through the catch below.
                        jdrugInfo["sortId_" + jdrugInfo["sorts"][i]["sortListId"]?.ToString()] = jdrugInfo["sorts"][i]["sortId"].ToString().Trim();
                            jdrugInfo["sortName_" + jdrugInfo["sorts"][i]["sortListId"]?.ToString()] = jdrugInfo["sorts"][i]["sortName"].ToString().Trim();
                        i++;
                    }
                }
            }
            catch (Exception ec)
            {
                resumeTrans = false;
                string logStr = string.Format("新建首营属性类别列表的处理失败 错误为:{0}", ec.Message.ToString());
                debugLog.displayLog(logStr, "");
                Dictionary<string, object> resualtData = new Dictionary<string, object>();
                resualtData["drugCode"] = "";

                debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, logStr, resualtData, ResponseCode.CommonException));
                SqlProcessor.uploadStoreErrorLog(logStr, "proRemoteOrder");
                return resumeTrans;
            }
            debugLog.displayLog("商品属性类别列表的处理完成,开始生成新的drugCode", "");
            try
            {
                // Called after the sorts are flattened, so the default query can draw on sortId_1.
                string strSql = GetSqlforNewDrugCode();
                if (string.IsNullOrWhiteSpace(strSql))
                {
                    resumeTrans = false;
                    string logStr2 = string.Format("新建首营获取的商品编码sql为空");
                    debugLog.displayLog(logStr2, "");
                    Dictionary<string, object> resualtData = new Dictionary<string, object>();
                    resualtData["drugCode"] = "";

                    debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, logStr2, resualtData, ResponseCode.CommonException));
                    SqlProcessor.uploadStoreErrorLog(logStr2, "proRemoteOrder");
                    return resumeTrans;
                }

                // An existing drugCode is kept; otherwise the query result becomes the code.
                if (jdrugInfo["drugCode"] == null || jdrugInfo["drugCode"].ToString().Equals(""))
                {
                    string drugIndex = "";
                    strSql = JsonProcess.replaceStr(strSql, jdrugInfo, null, "药品首营新增首营药品编码");
                    debugLog.displayLog("准备生成新的drugCode, 运行的sql为: " + strSql, "");
                    drugIndex = GetResultStrinFormSQL(strSql);
                    jdrugInfo["drugCode"] = drugIndex;
                }

                // An empty query result is treated as a failure and reported like the other
                // errors.
                if (jdrugInfo["drugCode"] == null || jdrugInfo["drugCode"].ToString().Equals(""))
                {
                    resumeTrans = false;
                    string logStr2 = string.Format("新建首营获取的商品编码为空");
                    debugLog.displayLog(logStr2, "");
                    Dictionary<string, object> resualtData = new Dictionary<string, object>();
                    resualtData["drugCode"] = "";

                    debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, logStr2, resualtData, ResponseCode.CommonException));
                    SqlProcessor.uploadStoreErrorLog(logStr2, "proRemoteOrder");
                    return resumeTrans;
                }
                resumeTrans = true;
                debugLog.displayLog("药品首营新增首营药品编码为: " + jdrugInfo["drugCode"].ToString(), "");
            }
            catch (Exception e)
            {
                resumeTrans = false;
                string logStr2 = string.Format("新建首营获取的商品编码出错 错误为:{0}", e.Message.ToString());
                debugLog.displayLog(logStr2, "");
                Dictionary<string, object> resualtData = new Dictionary<string, object>();
                resualtData["drugCode"] = "";

                debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, logStr2, resualtData, ResponseCode.CommonException));
                SqlProcessor.uploadStoreErrorLog(logStr2, "proRemoteOrder");
                return resumeTrans;
            }



            return resumeTrans;
        }

        /// <summary>
        /// Creates the drug record in a single transaction on a connection from
        /// getSqlConForOrderSync. The unit and factory lookups may insert rows; then the configured
        /// SqlStrForCreateDrugInfo is filled from jdrugInfo and executed. requstObj["data"] is
        /// expected to hold the drug object that InitDrugInfo prepared.
        /// </summary>
        public override bool proCreatDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            bool resumeTrans = false;
            debugLog.displayLog("开始创建药品首营", "");

            JObject jdrugInfo = (JObject)requstObj["data"];
            string strSql = SysConfigRequest.Instance.SqlStrForCreateDrugInfo;
            IDbConnection sqlConn = null;
            IDbCommand sqlCmd = null;
            SqlProcessor.getSqlConForOrderSync(ref sqlConn, ref sqlCmd);
            // The transaction is attached to sqlCmd, so the lookups and the create statement
            // commit or roll back together.
            IDbTransaction tran = (IDbTransaction)sqlConn.BeginTransaction();
            sqlCmd.Transaction = tran;
            try
            {

                // unitId and factoryId are set before the create template is filled, so its
                // placeholders can take these values.
                jdrugInfo["unitId"] = getUnitId(sqlCmd, jdrugInfo);

                jdrugInfo["factoryId"] = getFactoryId(sqlCmd, jdrugInfo);


                strSql = JsonProcess.replaceStr(strSql, jdrugInfo, null, "药品首营资料创建");
                debugLog.displayLog("新建首营执行sql: " + strSql, "");
                Int32 ret = 0;
                try
                {
                    ret = SqlProcessor.ExecuteCommd(strSql, sqlCmd);
                }
                catch (Exception insertExcepton)
                {
                    debugLog.displayLog("创建药品首营资料异常 异常信息是：" + jdrugInfo.ToString(), "");
                    throw insertExcepton;
                }
                // A zero affected-row count is only logged. The transaction is still committed,
                // which keeps any unit or factory rows inserted above, and the method returns
                // false.
                if (ret <= 0)
                {
                    debugLog.displayLog("创建药品首营资料未创建成功 药品信息是：" + jdrugInfo.ToString(), "");
                }
                else
                {
                    debugLog.displayLog("新建首营创建成功", "");
                    resumeTrans = true;
                }

                tran.Commit();
            }
            catch (Exception e)
            {
                System.Console.WriteLine("Commit Exception Type: {0}", e.GetType());
                System.Console.WriteLine("  Message: {0}", e.Message);
                debugLog.displayLog(e.Message, "");

                SqlProcessor.uploadStoreErrorLog("创建药品首营资料出现异常 开始回滚：" + e.Message, "proCreatDrugInfo");
                try
                {
                    // Any error, including a failed commit, rolls back the lookups and the insert.
                    // A rollback failure is logged and does not replace the original error.
                    tran.Rollback();
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine("Rollback Exception Type: {0}", ex.GetType());
                    System.Console.WriteLine("  Message: {0}", ex.Message);
                    debugLog.displayLog(e.Message, "");

                    SqlProcessor.uploadStoreErrorLog("创建药品首营资料回滚出现异常：" + e.Message, "proCreatDrugInfo");
                }
                // The error is then rethrown as a new Exception that carries only the message, so
                // the caller's catch sees it without the original stack trace.
                resumeTrans = false;

                // 主要是为了 触发外部的catch
                throw new Exception(e.Message);
            }
            finally
            {
                // The connection is closed on both the success path and the failure path.
                if (sqlConn != null)
                {
                    sqlConn.Close();
                }
            }
            if (sqlConn != null)
            {
                sqlConn.Close();
            }
            return resumeTrans;

        }


        //历史记录查询使用的表
        protected override JObject getUsingTable()
        {
            // History queries for this store use table o_xs_xsdj with xsrq as the time column.
            return new JObject()
                                {
                                        { "UsingTableName" , "o_xs_xsdj" },
                                        { "TimeColumnName" , "xsrq"}
                        };
        }
    }

}
