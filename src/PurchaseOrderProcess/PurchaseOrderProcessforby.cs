/*
 * Prepares new-drug master data and writes purchase-related sheets to SQL Server, as a subclass of
 * PurchaseOrderProcessBase. For a new drug, InitDrugInfo checks the request's "data" object,
 * copies its "sorts" list into flat fields and fills drugCode from a generated query;
 * CheckDrugInfo then runs a duplicate lookup on the same object. For orders, proOrderBeforeInsert
 * stores a machine number on the order, and the Before* hooks read it to get a sheet number and a
 * dated sheet id for their sheet type. The proOrderInsert* methods then run configured header and
 * detail SQL templates. SQL text mostly comes from SysConfigRequest.Instance, where an empty
 * insert or update template skips that statement.
 */
using System;
using Newtonsoft.Json;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.Data;
using System.Security.Cryptography;
using System.Data.SqlClient;
using System.Net.Sockets;
using System.Linq;
using System.Windows.Forms;
using System.Management;

namespace StoreManager.PurchaseOrderProcess
{
    /// <summary>
    /// Overrides the base-class hooks for this store. The sheet-id fields it assigns
    /// (pchRejectedSheetId, pchPlanSheetId, pchOrdTmpSheetId, pchTransSheetId) are inherited, and
    /// each Before* hook overwrites one of them twice, so the field ends up holding the dated id.
    /// </summary>
    class PurchaseOrderProcessforby : PurchaseOrderProcessBase
    {


        /// <summary>
        /// 获取新建首营药品编号SQL语句
        /// </summary>
        /// <param name="LB"></param>
        /// <returns></returns>
        protected string GetSqlforNewDrugCode(string LB)
        {
            // Doubles each single quote so LB can sit inside the quoted literals of the built-in
            // query or a configured one.
            LB = LB.Replace("'", "''");
            // An empty configured query selects the built-in one. Otherwise the configured text is
            // used as a string.Format pattern, with {0} replaced by the escaped LB.
            if (SysConfigRequest.Instance.SqlStrForNewDrugCode.Equals(""))
            {
                // Takes the highest sx# whose leading digits equal LB read as an integer, skipping
                // codes that start with 10005, and adds 1. Example: LB "05" becomes the prefix
                // "5", so codes starting with 5 are matched; if the highest is 50012 the result is
                // 50013. When no row matches, MAX is NULL and ISNULL falls back to LB followed by
                // 0001, for example 050001.
                return string.Format("SELECT ISNULL(MAX(sx#)+1, '{0}'+'0001')   FROM  t_item_info  WHERE   LEFT(sx#,LEN(CONVERT(INT,'{0}'))) =  CONVERT(VARCHAR,CONVERT(INT,'{0}')) and sx# not like '10005%'", LB);
            }
            else
            {
                // The configured pattern must use {0} wherever LB belongs.
                return string.Format(SysConfigRequest.Instance.SqlStrForNewDrugCode, LB);
            }
        }



         

        /// <summary>
        /// 药品首营前的 数据合法性验证
        /// </summary>
        /// <param name="requstObj"></param>
        /// <param name="debugLog"></param>
        /// <returns>
        /// 返回true表示验证成功
        /// 返回false表示验证失败
        /// </returns>
        public override bool InitDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            // ret stays false until every step has passed. Each failure path below logs, sends a
            // rev_YWBACK_AppendDrugInfoResult reply with an empty drugCode and CommonException,
            // uploads an error log and returns false.
            bool ret = false;
            // A null request, a missing "data" key, or "data" that is not an object all stop
            // processing before anything is written.
            if (requstObj == null || requstObj["data"] == null || !(requstObj["data"] is JObject))
            {
                ret = false;
                debugLog.displayLog("socket收到的药品首营资料信息为空", "");
                Dictionary<string, object> temp = new Dictionary<string, object> { { "drugCode", "" } };
                debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, "socket收到的药品首营资料信息为空", temp, ResponseCode.CommonException));
                SqlProcessor.uploadStoreErrorLog("socket收到的药品首营资料信息为空", "proRemoteOrder");
                return ret;
            }
            // tempData refers to the JObject held inside requstObj, so every field written below
            // shows up in the caller's request.
            JObject tempData = (JObject)requstObj["data"];
            debugLog.displayLog("开始进行商品属性类别列表的处理", "");
            try
            {
                // Clears these two order ids on the drug data before the sort fields are added.
                tempData["goInnerOrderId"] = "";
                tempData["goOrderId"] = "";
                // Maps sortListId 1 to LB (from sortId), 2 to HS (from sortId) and 3 to JX (from
                // sortName). If two entries share a sortListId, the later one wins. A missing
                // "sorts" array, or an entry without sortListId, throws here and is reported by
                // the catch below.
                foreach (JObject temp in (JArray)tempData["sorts"])
                {
                    if (temp["sortListId"].ToString().Trim() == "1")
                    {
                        tempData["LB"] = temp["sortId"].ToString(); //商品属性类别编码
                    }
                    else if (temp["sortListId"].ToString().Trim() == "2")
                    {
                        tempData["HS"] = temp["sortId"].ToString();//是否含税
                    }
                    else if (temp["sortListId"].ToString().Trim() == "3")
                    {
                        tempData["JX"] = temp["sortName"].ToString();//商品属性类型
                    }
                }

                // The second pass checks that every entry has sortListId, sortId and sortName, and
                // throws with the entry's index if one is missing. It then copies each entry into
                // flat keys named after its list id.
                if (tempData["sorts"] != null && tempData["sorts"] is JArray)
                {
                    JArray arData = tempData["sorts"] as JArray;
                    for (int i = 0, j = arData.Count; i < j; i++)
                    {
                        if (arData[i] == null)
                        {
                            throw new Exception(string.Format("sorts[{0}]为空", i));
                        }

                        if (arData[i]["sortListId"] == null)
                        {
                            throw new Exception(string.Format("sorts[{0}][sortListId]为空", i));
                        }

                        if (arData[i]["sortId"] == null)
                        {
                            throw new Exception(string.Format("sorts[{0}][sortId]为空", i));
                        }

                        if (arData[i]["sortName"] == null)
                        {
                            throw new Exception(string.Format("sorts[{0}][sortName]为空", i));
                        }

                        // Example: {sortListId:"2", sortId:"7", sortName:"x"} adds sortId_2 = "7"
                        // and sortName_2 = "x" to the drug data.
                        tempData["sortId_" + tempData[("sorts")][i]["sortListId"]?.ToString()] = tempData["sorts"][i]["sortId"].ToString();
                        tempData["sortName_" + tempData[("sorts")][i]["sortListId"]?.ToString()] = tempData["sorts"][i]["sortName"].ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while reading the sorts becomes a reply that carries the exception
                // message, and the method returns false.
                ret = false;
                string msg = string.Format("新建首营属性类别列表的处理失败 错误为:{0}", ex.Message.ToString());
                debugLog.displayLog(msg, "");
                Dictionary<string, object> temp1 = new Dictionary<string, object> { { "drugCode", "" } };
                debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, msg, temp1, ResponseCode.CommonException));
                SqlProcessor.uploadStoreErrorLog(msg, "proRemoteOrder");
                return ret;
            }
            debugLog.displayLog("商品属性类别列表的处理完成,开始生成新的drugCode", "");
            // LB is only set when some sort had sortListId 1. Without it, the LB lookup just below
            // throws, and the catch at the end reports that as a drug-code error.
            try
            {
                //生成新的商品编码
                string strSql = GetSqlforNewDrugCode(tempData["LB"].ToString());
                // Guards against a configured pattern that formats to blank text.
                if (string.IsNullOrWhiteSpace(strSql))
                {
                    ret = false;
                    string msg = string.Format("新建首营获取的商品编码sql为空", new object[0]);
                    debugLog.displayLog(msg, "");
                    Dictionary<string, object> temp = new Dictionary<string, object> { { "drugCode", "" } };
                    debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, msg, temp, ResponseCode.CommonException));
                    SqlProcessor.uploadStoreErrorLog(msg, "proRemoteOrder");
                    return ret;
                }

                // A new code is generated only when the request brings no drugCode or an empty
                // one; a code that is already supplied is kept unchanged.
                if (tempData["drugCode"] == null || tempData["drugCode"].ToString().Equals(""))
                {
                    string drugCode = "";
                    // Passes the query through the same JsonProcess.replaceStr substitution used
                    // for every template in this class, here with the drug data as source.
                    strSql = JsonProcess.replaceStr(strSql, tempData, null, "药品首营新增首营药品编码");
                    debugLog.displayLog("准备生成新的drugCode, 运行的sql为: " + strSql, "");
                    // Uses the first result of the query as the new code. An empty result is
                    // caught by the check that follows.
                    drugCode = GetResultStrinFormSQL(strSql);
                    tempData["drugCode"] = drugCode;
                }

                // Runs after generation as well, so both a missing code and a query that returned
                // nothing end in the same error reply.
                if (tempData["drugCode"] == null || tempData["drugCode"].ToString().Equals(""))
                {
                    ret = false;
                    string msg = string.Format("新建首营获取的商品编码为空", new object[0]);
                    debugLog.displayLog(msg, "");
                    Dictionary<string, object> temp = new Dictionary<string, object> { { "drugCode", "" } };
                    debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, msg, temp, ResponseCode.CommonException));
                    SqlProcessor.uploadStoreErrorLog(msg, "proRemoteOrder");
                    return ret;
                }
                // On success, requstObj's data now carries drugCode, LB, HS, JX and the
                // sortId_/sortName_ keys for the steps that follow.
                ret = true;
                debugLog.displayLog("药品首营新增首营药品编码为: " + tempData["drugCode"].ToString(), "");
            }
            catch (Exception ex)
            {
                ret = false;
                string msg = string.Format("新建首营获取的商品编码出错 错误为:{0}", ex.Message.ToString());
                debugLog.displayLog(msg, "");
                Dictionary<string, object> temp = new Dictionary<string, object> { { "drugCode", "" } };
                debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, msg, temp, ResponseCode.CommonException));
                SqlProcessor.uploadStoreErrorLog(msg, "proRemoteOrder");
                return ret;
            }
            return ret;
        }

        /// <summary>
        /// 药品新建首营前的药品资料验证
        /// </summary>
        /// <param name="requstObj"></param>
        /// <param name="debugLog"></param>
        /// <returns>
        /// 返回true表示验证成功
        /// 返回false表示验证失败
        /// </returns>
        public override bool CheckDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            bool ret = false;
            debugLog.displayLog("药品首营开始查重", "");
            // Reads data and drugCode outside the try, so it relies on InitDrugInfo having filled
            // them. A missing key throws to the caller instead of producing a reply.
            JObject tempData = (JObject)requstObj["data"];
            // The reply payload carries the request's drugCode, so an error reply still identifies
            // the drug.
            Dictionary<string, object> temp = new Dictionary<string, object> { { "drugCode", tempData["drugCode"].ToString() } };
            try
            {
                // A configured duplicate query takes priority. The built-in one matches
                // t_item_info rows on tm and gg through the VAL_barCode and VAL_pack placeholders.
                string strSql = SysConfigRequest.Instance.SqlStrForDrugInfoCode;
                if (string.IsNullOrEmpty(strSql))
                {
                    strSql = "SELECT *  FROM  t_item_info WHERE  tm = 'VAL_barCode' AND gg='VAL_pack'";
                }
                strSql = JsonProcess.replaceStr(strSql, tempData, null, "药品编码查询");
                debugLog.displayLog("药品首营查重sql语句" + strSql, "");
                // Any non-empty first value counts as a duplicate. That result returns false
                // without sending a reply or error log here; only the exception path below sends
                // one.
                if (!string.IsNullOrEmpty(GetResultStrinFormSQL(strSql)))
                {
                    ret = false;
                }
                else
                {
                    debugLog.displayLog("药品首营查重通过,没有该重复编码", "");
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                ret = false;
                debugLog.displayLog("查询药品编码是否存在发现异常 异常信息是：" + ex.Message, "");
                // Unlike the InitDrugInfo replies, this one uses response code 4003 and the text
                // 创建药品首营资料失败.
                debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, "创建药品首营资料失败", temp, 4003));
                SqlProcessor.uploadStoreErrorLog("查询药品编码出现异常：" + ex.Message, "proCreatDrugInfo");
                return ret;
            }
            return ret;
        }

        /// <summary>
        /// 判断是否需要处理验收单
        /// </summary>
        /// <param name="jOrder"></param>
        /// <returns></returns>
        public override bool IsEnterPchRejected(JObject jOrder, bool isRejectedCheck, bool isCheck, Log debugLog)
        {
            // Acceptance sheets are handled whenever at least one of the four acceptance templates
            // is non-empty, no matter what order is passed in.
            return (!SysConfigRequest.Instance.SqlStrForInsertPchRejectedOrder.Equals("")
                     || !SysConfigRequest.Instance.SqlStrForInsertPchRejectedDetail.Equals("")
                     || !SysConfigRequest.Instance.SqlStrForUpdatePchRejectedOrder.Equals("")
                     || !SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail.Equals(""));
        }

        /// <summary>
        /// Reads jOrder["machineNum"], so proOrderBeforeInsert must already have run on this order.
        /// </summary>
        public override void BeforePchRejected(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            // SHD uses the sb = 6 counter row in t_sys_bill for the sheet number, and the SHD001
            // prefix in t_xsd_master for the dated id.
            pchRejectedSheetId = getNewSheetIdByProcedureForDorreLia("SHD", jOrder["machineNum"].ToString(), sqlCmd, debugLog);
            jOrder["SHDSheetId"] = pchRejectedSheetId;
            pchRejectedSheetId = getNewIdByProcedureForDorreLia("SHD", sqlCmd, debugLog);
            jOrder["SHDId"] = pchRejectedSheetId;
            debugLog.displayLog(jOrder["SHDId"].ToString(),"");
        }

        /// <summary>
        /// Runs the steps in a fixed order: header insert, then YSD number generation, then header
        /// update, then an insert and an update for each detail line. Because of this order, the
        /// header insert cannot refer to YSDSheetId or YSDId, while the update and detail templates
        /// can. Each failure is logged and rethrown with the SQL that failed.
        /// </summary>
        public override int proOrderInsertForPchRejected(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            string strSqlForInsertHz = SysConfigRequest.Instance.SqlStrForInsertPchRejectedOrder;
            string strSqlForInsertMx = SysConfigRequest.Instance.SqlStrForInsertPchRejectedDetail;
            string strSqlForUpdateHz = SysConfigRequest.Instance.SqlStrForUpdatePchRejectedOrder;
            string strSqlForUpdateMx = SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail;
            string tempStrForInsertHz = strSqlForInsertHz;
            string tempStrForInsertMx = strSqlForInsertMx;
            string tempStrForUpdateHz = strSqlForUpdateHz;
            string tempStrForUpdateMx = strSqlForUpdateMx;
            // The explicit cast throws if orderId is missing or is not an integer, before any SQL
            // runs.
            int thisOrderId = (int)jOrder["orderId"];
            int i = 0;

            if (!string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForInsertPchRejectedOrder))
            {
                // replaceStr gets only the order here; the detail statements below also get the
                // current line.
                tempStrForInsertHz = JsonProcess.replaceStr(tempStrForInsertHz, jOrder, null, "验收管理 汇总插入");
                try
                {
                    i = SqlProcessor.ExecuteCommd(tempStrForInsertHz, sqlCmd);
                }
                catch (Exception e)
                {
                    debugLog.displayLog("插入验收汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + thisOrderId.ToString(), "[异常]");
                    throw new Exception("插入验收汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + tempStrForInsertHz);
                }
                // Resets the variable to the raw template once it has run, so a later substitution
                // starts again from the placeholders.
                tempStrForInsertHz = SysConfigRequest.Instance.SqlStrForInsertPchRejectedOrder;
            }

            //生成验收单单号
            pchRejectedSheetId = getNewSheetIdByProcedureForDorreLia("YSD", jOrder["machineNum"].ToString(), sqlCmd, debugLog);
            // YSD shares the sb = 6 counter row with SHD but reads js# + 1, so after
            // BeforePchRejected the YSD number is one above the SHD number.
            jOrder["YSDSheetId"] = pchRejectedSheetId;
            pchRejectedSheetId = getNewIdByProcedureForDorreLia("YSD", sqlCmd, debugLog);
            jOrder["YSDId"] = pchRejectedSheetId;
            debugLog.displayLog(jOrder["YSDId"].ToString(),"");

            if (!string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForUpdatePchRejectedOrder))
            {
                tempStrForUpdateHz = JsonProcess.replaceStr(tempStrForUpdateHz, jOrder, null, "验收管理 汇总更新");
                try
                {
                    SqlProcessor.ExecuteCommd(tempStrForUpdateHz, sqlCmd);
                }
                catch (Exception e)
                {
                    debugLog.displayLog("更新验收汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + thisOrderId.ToString(), "[异常]");
                    throw new Exception("更新验收汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + tempStrForUpdateHz);
                }
                tempStrForUpdateHz = SysConfigRequest.Instance.SqlStrForUpdatePchRejectedOrder;
            }

            // Each detail runs its insert before its update. A failure on any line stops the rest
            // and names that line's drugCode in the log.
            foreach (JObject temp in jOrder["details"])
            {
                string drugCode = temp["drugCode"].ToString();
                if (!string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForInsertPchRejectedDetail))
                {
                    // The template variable must hold the raw text again when this line runs. The
                    // reset below ensures that; without it, the second detail would reuse the
                    // first detail's filled-in SQL.
                    tempStrForInsertMx = JsonProcess.replaceStr(tempStrForInsertMx, jOrder, temp, "验收管理 明细插入");
                    try
                    {
                        SqlProcessor.ExecuteCommd(tempStrForInsertMx, sqlCmd);
                    }
                    catch (Exception e)
                    {
                        debugLog.displayLog("插入验收明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + thisOrderId.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("插入验收明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + tempStrForInsertMx);
                    }
                    tempStrForInsertMx = SysConfigRequest.Instance.SqlStrForInsertPchRejectedDetail;
                }

                if (!string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail))
                {
                    tempStrForUpdateMx = JsonProcess.replaceStr(tempStrForUpdateMx, jOrder, temp, "验收管理 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(tempStrForUpdateMx, sqlCmd);
                    }
                    catch (Exception e)
                    {
                        debugLog.displayLog("更新验收明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + thisOrderId.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("更新验收明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + tempStrForUpdateMx);
                    }
                    tempStrForUpdateMx = SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail;
                }
            }

            // Returns the header insert's ExecuteCommd result, but never less than 1. This also
            // holds when the header insert is disabled and i stays 0.
            i = (i == 0) ? 1 : i;

            return i;
        }

        /// <summary>
        /// Returns the current counter for a sheet type and machine from t_sys_bill. The sb codes
        /// are BHS 7, CGD 1, SHD 6, YSD 6 (read as js# + 1) and any other type 2. The row is chosen
        /// by js# / 10000000 equal to machineNum. When a row exists it is only read, never advanced
        /// here. When none exists, one is seeded and the seed is returned.
        /// </summary>
        public string getNewSheetIdByProcedureForDorreLia(string type, string machineNum, IDbCommand dbc, Log debuglog)
        {
            string tempCodeStr;//拼接代号
            string strSqlTemp = "";
            string newSheetId = "";
            try
            {
                if (type == "BHS")
                {
                    // machineNum is placed straight into the SQL text, so it must be a plain
                    // number for the query to run.
                    strSqlTemp = string.Format("select js# from t_sys_bill where sb =7 and js# / 10000000 ={0} ", machineNum);
                    tempCodeStr = GetResultStrinFormSQL(strSqlTemp,dbc);
                    if (string.IsNullOrEmpty(tempCodeStr))
                    {
                        // Seeds the counter from the machine number. Example: machineNum 101 gives
                        // 1010000000; that value is returned, while 1010000001 is stored.
                        // int.Parse only fits a seed up to 2147483647, so machineNum must be 214
                        // or less.
                        tempCodeStr = machineNum + "0000000";
                        strSqlTemp = string.Format("INSERT dbo.t_sys_bill( sb, js# )VALUES  ( 7, {0} )", int.Parse(tempCodeStr) + 1);
                        // The insert reuses the caller's command object and overwrites its
                        // CommandText, so it runs within whatever connection or transaction that
                        // command has.
                        dbc.CommandText = strSqlTemp;
                        dbc.ExecuteNonQuery();
                    }
                    debuglog.displayLog(tempCodeStr, "");
                    newSheetId = tempCodeStr;
                }
                else if (type == "CGD")
                {
                    strSqlTemp = string.Format("select js# from t_sys_bill where sb =1 and js# / 10000000 ={0} ", machineNum);
                    tempCodeStr = GetResultStrinFormSQL(strSqlTemp,dbc);
                    if (string.IsNullOrEmpty(tempCodeStr))
                    {
                        tempCodeStr = machineNum + "0000000";
                        strSqlTemp = string.Format("INSERT dbo.t_sys_bill( sb, js# )VALUES  ( 1, {0} )", int.Parse(tempCodeStr) + 1);
                        dbc.CommandText = strSqlTemp;
                        dbc.ExecuteNonQuery();
                    }
                    debuglog.displayLog(tempCodeStr, "");
                    newSheetId = tempCodeStr;
                }
                else if (type == "SHD")
                {

                    strSqlTemp = string.Format("select js# from t_sys_bill where sb =6 and js# / 10000000 ={0} ", machineNum);
                    tempCodeStr = GetResultStrinFormSQL(strSqlTemp,dbc);
                    if (string.IsNullOrEmpty(tempCodeStr))
                    {
                        tempCodeStr = machineNum + "0000000";
                        strSqlTemp = string.Format("INSERT dbo.t_sys_bill( sb, js# )VALUES  ( 6, {0} )", int.Parse(tempCodeStr) + 1);
                        dbc.CommandText = strSqlTemp;
                        dbc.ExecuteNonQuery();
                    }
                    debuglog.displayLog(tempCodeStr, "");
                    newSheetId = tempCodeStr;
                }
                else if (type == "YSD")
                {
                    // Reads one past the stored counter. If no row exists, the seeding below
                    // inserts an sb = 6 row and returns the unincremented seed, the same value SHD
                    // would return.
                    strSqlTemp = string.Format("select js#+1 from t_sys_bill where sb =6 and js# / 10000000 ={0} ", machineNum);
                    tempCodeStr = GetResultStrinFormSQL(strSqlTemp,dbc);
                    if (string.IsNullOrEmpty(tempCodeStr))
                    {
                        tempCodeStr = machineNum + "0000000";
                        strSqlTemp = string.Format("INSERT dbo.t_sys_bill( sb, js# )VALUES  ( 6, {0} )", int.Parse(tempCodeStr) + 1);
                        dbc.CommandText = strSqlTemp;
                        dbc.ExecuteNonQuery();
                    }
                    debuglog.displayLog(tempCodeStr, "");
                    newSheetId = tempCodeStr;
                }
                else
                {
                    // RKD and any unrecognised type share the sb = 2 counter.
                    strSqlTemp = string.Format("select js# from t_sys_bill where sb =2 and js# / 10000000 ={0} ", machineNum);
                    tempCodeStr = GetResultStrinFormSQL(strSqlTemp,dbc);
                    if (string.IsNullOrEmpty(tempCodeStr))
                    {
                        tempCodeStr = machineNum + "0000000";
                        strSqlTemp = string.Format("INSERT dbo.t_sys_bill( sb, js# )VALUES  ( 2, {0} )", int.Parse(tempCodeStr) + 1);
                        dbc.CommandText = strSqlTemp;
                        dbc.ExecuteNonQuery();
                    }
                    debuglog.displayLog(tempCodeStr, "");
                    newSheetId = tempCodeStr;
                }
            }
            catch (Exception err)
            {
                debuglog.displayLog(err.Message, "");
                // Wraps the original exception and keeps its message, so callers see the same text
                // as the log.
                throw new Exception(err.Message, err);
            }
            return newSheetId;

        }
        /// <summary>
        /// Builds the next id as prefix + yymmdd + a 4-digit sequence. The date part is the last
        /// six characters of GETDATE in style 112. The sequence is the highest last-four-digit
        /// value among ids with the same 12-character prefix, plus 1, or 0001 when there is none.
        /// Nothing is written here, so the sequence only advances once a row carrying this id is
        /// saved in that table.
        /// </summary>
        public string getNewIdByProcedureForDorreLia(string type, IDbCommand dbc, Log debuglog)
        {
            string tempCodeStr;//拼接代号
            string newId = "";
            try
            {
                if (type == "BHS")
                {
                    // Zero-padding uses the length of the next number: 1 digit gets 000, 2 get 00,
                    // 3 get 0, 4 or more get nothing. So 41 gives 0042, and after 9999 the
                    // sequence grows to 10000.
                    tempCodeStr = "SELECT 'BHS001'+ RIGHT(CONVERT(VARCHAR,GETDATE(),112),6) + CASE WHEN  max ( substring ( bhno , Len ( bhno ) - 3 , 4 ) ) IS NULL THEN '0001' ELSE  CASE WHEN LEN(CONVERT(INT,MAX( substring ( bhno , Len ( bhno ) - 3 , 4)))+1)=1 THEN '000' WHEN LEN(CONVERT(INT,MAX( substring ( bhno , Len ( bhno ) - 3 , 4)))+1)=2 THEN '00' WHEN LEN(CONVERT(INT,MAX( substring ( bhno , Len ( bhno ) - 3 , 4)))+1)=3 THEN '0' ELSE '' END +  CONVERT(VARCHAR,CONVERT(INT,MAX( substring ( bhno , Len ( bhno ) - 3 , 4 )))+1)     end  from t_bhd_master where Substring (bhno,1, 12 ) ='BHS001'+ RIGHT(CONVERT(VARCHAR,GETDATE(),112),6) ";
                    tempCodeStr = GetResultStrinFormSQL(tempCodeStr,dbc);
                    debuglog.displayLog(tempCodeStr, "");
                    newId = tempCodeStr;
                }
                else if (type == "CGD")
                {
                    tempCodeStr = "SELECT 'CGD001'+ RIGHT(CONVERT(VARCHAR,GETDATE(),112),6) + CASE WHEN  max ( substring ( dhno , Len ( dhno ) - 3 , 4 ) ) IS NULL THEN '0001' ELSE  CASE WHEN LEN(CONVERT(INT,MAX( substring ( dhno , Len ( dhno ) - 3 , 4)))+1)=1 THEN '000' WHEN LEN(CONVERT(INT,MAX( substring ( dhno , Len ( dhno ) - 3 , 4)))+1)=2 THEN '00' WHEN LEN(CONVERT(INT,MAX( substring ( dhno , Len ( dhno ) - 3 , 4)))+1)=3 THEN '0' ELSE '' END +  CONVERT(VARCHAR,CONVERT(INT,MAX( substring ( dhno , Len ( dhno ) - 3 , 4 )))+1)     end  from t_dhd_master where Substring (dhno,1, 12 ) ='CGD001'+ RIGHT(CONVERT(VARCHAR,GETDATE(),112),6) ";
                    tempCodeStr = GetResultStrinFormSQL(tempCodeStr,dbc);
                    debuglog.displayLog(tempCodeStr, "");
                    newId = tempCodeStr;
                }
                else if (type == "SHD")
                {
                    // SHD and YSD ids both come from xsno in t_xsd_master and differ only in their
                    // prefixes.
                    tempCodeStr = "SELECT 'SHD001'+ RIGHT(CONVERT(VARCHAR,GETDATE(),112),6) + CASE WHEN  max ( substring ( xsno , Len ( xsno ) - 3 , 4 ) ) IS NULL THEN '0001' ELSE  CASE WHEN LEN(CONVERT(INT,MAX( substring ( xsno , Len ( xsno ) - 3 , 4)))+1)=1 THEN '000' WHEN LEN(CONVERT(INT,MAX( substring ( xsno , Len ( xsno ) - 3 , 4)))+1)=2 THEN '00' WHEN LEN(CONVERT(INT,MAX( substring ( xsno , Len ( xsno ) - 3 , 4)))+1)=3 THEN '0' ELSE '' END +  CONVERT(VARCHAR,CONVERT(INT,MAX( substring ( xsno , Len ( xsno ) - 3 , 4 )))+1)     end  from t_xsd_master where Substring (xsno,1, 12 ) ='SHD001'+ RIGHT(CONVERT(VARCHAR,GETDATE(),112),6) ";
                    tempCodeStr = GetResultStrinFormSQL(tempCodeStr,dbc);
                    debuglog.displayLog(tempCodeStr, "");
                    newId = tempCodeStr;
                }
                else if (type == "YSD")
                {
                    tempCodeStr = "SELECT 'YSD001'+ RIGHT(CONVERT(VARCHAR,GETDATE(),112),6) + CASE WHEN  max ( substring ( xsno , Len ( xsno ) - 3 , 4 ) ) IS NULL THEN '0001' ELSE  CASE WHEN LEN(CONVERT(INT,MAX( substring ( xsno , Len ( xsno ) - 3 , 4)))+1)=1 THEN '000' WHEN LEN(CONVERT(INT,MAX( substring ( xsno , Len ( xsno ) - 3 , 4)))+1)=2 THEN '00' WHEN LEN(CONVERT(INT,MAX( substring ( xsno , Len ( xsno ) - 3 , 4)))+1)=3 THEN '0' ELSE '' END +  CONVERT(VARCHAR,CONVERT(INT,MAX( substring ( xsno , Len ( xsno ) - 3 , 4 )))+1)     end  from t_xsd_master where Substring (xsno,1, 12 ) ='YSD001'+ RIGHT(CONVERT(VARCHAR,GETDATE(),112),6) ";
                    tempCodeStr = GetResultStrinFormSQL(tempCodeStr,dbc);
                    debuglog.displayLog(tempCodeStr, "");
                    newId = tempCodeStr;
                }
                else
                {
                    // Every type not matched above, including RKD, gets an RKD001 id from rkno in
                    // t_rkd_master.
                    tempCodeStr = "SELECT 'RKD001'+ RIGHT(CONVERT(VARCHAR,GETDATE(),112),6) + CASE WHEN  max ( substring ( rkno , Len ( rkno ) - 3 , 4 ) ) IS NULL THEN '0001' ELSE  CASE WHEN LEN(CONVERT(INT,MAX( substring ( rkno , Len ( rkno ) - 3 , 4)))+1)=1 THEN '000' WHEN LEN(CONVERT(INT,MAX( substring ( rkno , Len ( rkno ) - 3 , 4)))+1)=2 THEN '00' WHEN LEN(CONVERT(INT,MAX( substring ( rkno , Len ( rkno ) - 3 , 4)))+1)=3 THEN '0' ELSE '' END +  CONVERT(VARCHAR,CONVERT(INT,MAX( substring ( rkno , Len ( rkno ) - 3 , 4 )))+1)     end  from t_rkd_master where Substring (rkno,1, 12 ) ='RKD001'+ RIGHT(CONVERT(VARCHAR,GETDATE(),112),6) ";
                    tempCodeStr = GetResultStrinFormSQL(tempCodeStr,dbc);
                    debuglog.displayLog(tempCodeStr, "");
                    newId = tempCodeStr;
                }
            }
            catch (Exception err)
            {
                debuglog.displayLog(err.Message, "");
                throw new Exception(err.Message, err);
            }
            return newId;
        }
        /// <summary>
        /// Resolves the machine number in three steps, stopping at the first non-empty result: the
        /// t_sys_zd row for this PC's MAC address, then the first t_sys_zd row, then the fixed
        /// value "101".
        /// </summary>
        public string getMachineNum(Log debuglog,IDbCommand dbc)
        {
            string machineNum;
            // The MAC address from SqlProcessor.GetMacAdress is reformatted with dashes instead of
            // colons before it is compared with sMacAddress.
            machineNum = GetResultStrinFormSQL($"SELECT j# FROM t_sys_zd WHERE  sMacAddress ='{SqlProcessor.GetMacAdress().Replace(":", "-")}'",dbc);  //根据物理网卡号获取机器号
            if (string.IsNullOrEmpty(machineNum))
            {
                // This fallback calls GetResultStrinFormSQL without dbc, unlike the MAC lookup
                // above.
                machineNum = GetResultStrinFormSQL("SELECT TOP 1 j# FROM t_sys_zd ");
                if (string.IsNullOrEmpty(machineNum))
                {
                    debuglog.displayLog("获取机器号出错,随机生成机器号", "");
                    machineNum = "101";
                }
            }

            return machineNum;
        }
        /// <summary>
        /// Stores the machine number on the order. Every Before* hook in this class reads
        /// jOrder["machineNum"], so this hook has to run before them.
        /// </summary>
        public override void proOrderBeforeInsert(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, ref JToken tempData, Log debugLog)
        {
            jOrder["machineNum"] = getMachineNum(debugLog, sqlCmd);
        }
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            // Purchase plans (BHS) use the sb = 7 counter and BHS001 ids from t_bhd_master.
            pchPlanSheetId = getNewSheetIdByProcedureForDorreLia("BHS", jOrder["machineNum"].ToString(), sqlCmd, debugLog);
            jOrder["BHSSheetId"] = pchPlanSheetId;
            int temp = int.Parse(pchPlanSheetId.Trim());
            pchPlanSheetId = getNewIdByProcedureForDorreLia("BHS", sqlCmd, debugLog);
            jOrder["BHSId"] = pchPlanSheetId;
        }
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            // CGD uses the sb = 1 counter and CGD001 ids from dhno in t_dhd_master.
            pchOrdTmpSheetId = getNewSheetIdByProcedureForDorreLia("CGD", jOrder["machineNum"].ToString(), sqlCmd, debugLog);
            jOrder["CGDSheetId"] = pchOrdTmpSheetId;
            pchOrdTmpSheetId = getNewIdByProcedureForDorreLia("CGD", sqlCmd, debugLog);
            jOrder["CGDId"] = pchOrdTmpSheetId;
        }
        /// <summary>
        /// The step order differs from the acceptance version: header insert, then all detail
        /// inserts, then the header update, then one detail update for the whole order. Templates
        /// are reset to their raw text after each use for the same reason. The result is the header
        /// insert's ExecuteCommd value as returned, and stays 0 when no header insert is
        /// configured.
        /// </summary>
        public override int proOrderInsertForPchOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            string strSqlForInsertHz = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpOrder;
            string strSqlForInsertMx = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpDetail;
            string strSqlForUpdateHz = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpOrder;
            string strSqlForUpdateMx = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpDetail;
            string tempStrForInsertHz = strSqlForInsertHz;
            string tempStrForInsertMx = strSqlForInsertMx;
            string tempStrForUpdateHz = strSqlForUpdateHz;
            string tempStrForUpdateMx = strSqlForUpdateMx;
            int thisOrderId = (int)jOrder["orderId"];
            int i = 0;
            if (!string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpOrder))
            {
                tempStrForInsertHz = JsonProcess.replaceStr(tempStrForInsertHz, jOrder, null, "采购记录 汇总插入");
                try
                {
                    i = SqlProcessor.ExecuteCommd(tempStrForInsertHz, sqlCmd);
                }
                catch (Exception e)
                {
                    debugLog.displayLog("插入采购记录汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + thisOrderId.ToString(), "");
                    throw new Exception("插入采购记录汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + tempStrForInsertHz);
                }
                tempStrForInsertHz = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpOrder;
            }

            foreach (JObject temp in jOrder["details"])
            {
                string drugCode = temp["drugCode"].ToString();
                if (!string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpDetail))
                {
                    tempStrForInsertMx = JsonProcess.replaceStr(tempStrForInsertMx,jOrder, temp, "采购记录 明细插入");
                    try
                    {
                        SqlProcessor.ExecuteCommd(tempStrForInsertMx, sqlCmd);
                    }
                    catch (Exception e)
                    {
                        debugLog.displayLog("插入采购记录明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + thisOrderId.ToString() + "及药品编码=" + drugCode + "处", "");
                        throw new Exception("插入采购记录明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + tempStrForInsertMx);
                    }

                    tempStrForInsertMx = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpDetail;
                }
            }

            if (!string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpOrder))
            {
                tempStrForUpdateHz = JsonProcess.replaceStr(tempStrForUpdateHz, jOrder, null, "采购记录 汇总更新");
                try
                {
                    SqlProcessor.ExecuteCommd(tempStrForUpdateHz, sqlCmd);
                }
                catch (Exception e)
                {
                    debugLog.displayLog("更新采购记录汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + thisOrderId.ToString(), "");
                    throw new Exception("更新采购记录汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + tempStrForUpdateHz);
                }
                tempStrForUpdateHz = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpOrder;
            }

            if (!string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpDetail))
            {
                // The detail update runs once, after the loop, and gets no detail line, so its
                // placeholders can only take values from the order.
                tempStrForUpdateMx = JsonProcess.replaceStr(tempStrForUpdateMx, jOrder, null, "采购记录 明细更新");
                try
                {
                    SqlProcessor.ExecuteCommd(tempStrForUpdateMx, sqlCmd);
                }
                catch (Exception e)
                {
                    debugLog.displayLog("更新采购记录明细表时出现异常", "");
                    debugLog.displayLog("异常发生在 订单号=" + thisOrderId.ToString() + "处", "");
                    throw new Exception("更新采购记录明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + tempStrForUpdateMx);
                }
                tempStrForUpdateMx = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpDetail;
            }

            return i;
        }
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            // "RKD" has no branch of its own in either generator, so it gets the sb = 2 counter
            // and the RKD001 id through their default branches.
            pchTransSheetId = getNewSheetIdByProcedureForDorreLia("RKD", jOrder["machineNum"].ToString(), sqlCmd, debugLog);
            jOrder["RKDSheetId"] = pchTransSheetId;
            
            pchTransSheetId = getNewIdByProcedureForDorreLia("RKD", sqlCmd, debugLog);
            jOrder["RKDId"] = pchTransSheetId;

        }


    


        /// <summary>
        /// Returns t_pos_syd as the table name and ct as its time column, in the JObject shape that
        /// this override supplies to the base class.
        /// </summary>
        protected override JObject getUsingTable()
        {
            return new JObject() { { "UsingTableName", "t_pos_syd" }, { "TimeColumnName", "ct" } };
        }


    }
}
