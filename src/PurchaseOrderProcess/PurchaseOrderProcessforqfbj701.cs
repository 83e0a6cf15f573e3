/*
 * Fills the inbound purchase-sheet steps of the base order processor and creates new drug records
 * for one store database. IsEnterPchSht gates the sheet flow on the configured insert templates.
 * BeforePchSht gets a new sheet number, either from the GP_CreateBillCode procedure or, if that
 * fails, from the highest JH code in BillIndex, and writes it into the order.
 * proOrderInsertForPchSht then runs the configured SQL templates, filled from the order and each
 * detail, on the caller's command. proCreatDrugInfo derives category, code and row fields with the
 * SQL builders at the end of the class, checks for a duplicate code, and then inserts the drug
 * inside its own transaction.
 */
#region using

using System;
using System.Windows.Forms;
using System.Data;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Runtime.Remoting.Messaging;
using System.Data.SqlClient;

#endregion

namespace StoreManager.PurchaseOrderProcess
{
    /// <summary>
    /// 采购订单处理类：其中的订单为进货订单
    /// </summary>
    class PurchaseOrderProcessforqfbj701 : PurchaseOrderProcessBase
    {
        /// <summary>
        /// 是否录入进货单或调拨入库单（判断配置项和后台订单标记）
        /// </summary>
        /// <returns></returns>
        public override bool IsEnterPchSht(JObject jOrder, Log debugLog)
        {
            // Only the two configured templates decide the result; jOrder and debugLog are not
            // read. If either the header or the detail insert template is empty, the
            // purchase-sheet flow is skipped.
            if (SysConfigRequest.Instance.SqlStrForInsertPchShtOrder.Equals("")
                || SysConfigRequest.Instance.SqlStrForInsertPchShtDetail.Equals(""))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 进货前处理
        /// </summary>
        public override void BeforePchSht(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // jOrder["opId"] must be present. Any failure here, including a missing opId, is
                // logged and rethrown as a new Exception that keeps only the original message.
                pchShtSheetId = getNewSheetIdByProcedureForQFBJ(jOrder["opId"].ToString(), debugLog);
                debugLog.displayLog("取到的进货新单号：" + pchShtSheetId);
                au = au + "  取到的进货新单号：" + pchShtSheetId;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取进货新单号出现异常：" + ex.Message, "");
                throw new Exception("取进货新单号出现异常:" + ex.Message);
            }

            // An empty sheet number is rejected. Otherwise the number is stored both in the
            // inherited pchShtSheetId and in jOrder["shtSheetId"], and jOrder is passed by ref, so
            // later steps that read the order can use it.
            if (pchShtSheetId.Equals(""))
            {
                throw new Exception("取到的进货新单号为空");
            }
            else
            {
                jOrder["shtSheetId"] = pchShtSheetId;
            }
        }

        /// <summary>
        /// 专用于生产进货单的函数
        /// </summary>
        public override int proOrderInsertForPchSht(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            // Six templates come from configuration. The header insert and detail insert are
            // checked as non-empty by IsEnterPchSht; each of the other four is skipped when it is
            // empty.
            String sqlStrForInPchShtOrder = SysConfigRequest.Instance.SqlStrForInsertPchShtOrder;
            String sqlStrForInPchShtDetail = SysConfigRequest.Instance.SqlStrForInsertPchShtDetail;
            String sqlStrForInPchShtOtherItem = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
            String sqlStrForUpdatePchShtOrder = SysConfigRequest.Instance.SqlStrForUpdatePchShtOrder;
            String sqlStrForUpdatePchShtDetail = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
            String sqlStrForUpdatePchShtOtherItem = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;


            // The Bak strings are the working copies that receive the substituted values. Each one
            // is reset to its raw template after it runs, so the next detail is filled from fresh
            // placeholders and not from the previous detail's values.
            String sqlStrForInPchShtOrderBak = sqlStrForInPchShtOrder;
            String sqlStrForInPchShtDetailBak = sqlStrForInPchShtDetail;
            String sqlStrForInPchShtOtherItemBak = sqlStrForInPchShtOtherItem;
            String sqlStrForUpdatePchShtOrderBak = sqlStrForUpdatePchShtOrder;
            String sqlStrForUpdatePchShtDetailBak = sqlStrForUpdatePchShtDetail;
            String sqlStrForUpdatePchShtOtherItemBak = sqlStrForUpdatePchShtOtherItem;

            // The cast throws if orderId is missing or is not numeric. The value is used only in
            // log messages.
            int orderId = (int)jOrder["orderId"];

            sqlStrForInPchShtOrderBak = JsonProcess.replaceStr(sqlStrForInPchShtOrderBak, jOrder, null, "进货管理 汇总插入");
            debugLog.displayLog(sqlStrForInPchShtOrderBak);
            sqlCmd.CommandText = sqlStrForInPchShtOrderBak;
            int inspect = 0;
            int flag = 0;
            try
            {
                // flag keeps the row count of the header insert alone, and that count is the
                // method's return value. For example, if the header insert affects 1 row and three
                // details are inserted, the method still returns 1.
                inspect = sqlCmd.ExecuteNonQuery();
                flag = inspect;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("插入进货汇总表时出现异常");
                debugLog.displayLog("异常订单号为：" + orderId.ToString());
                throw ex;
            }
            // The details run only if the header insert affected at least one row. When it affects
            // 0 rows, the details are skipped, but the header update below still runs and the
            // method returns 0.
            if (inspect > 0)
            {
                // jOrder["details"] must be an array of objects, because each element is cast to
                // JObject. For each detail the steps run in a fixed order: existence check, detail
                // insert, other-item insert, detail update, other-item update.
                foreach (JObject jDetail in jOrder["details"])
                {
                    String drugCode = jDetail["drugCode"].ToString();

                    // This existence check runs only when a lookup template is configured. An
                    // empty or null result adds the trimmed code to errDrugCodeList and throws,
                    // which stops the remaining details. Statements already run on sqlCmd are kept
                    // or undone only by whatever the caller does with its connection.
                    if (!SysConfigRequest.Instance.SqlStrForDrugInfoCode.Equals(""))
                    {
                        String sqlStrForDrugInfoCode = SysConfigRequest.Instance.SqlStrForDrugInfoCode;
                        sqlStrForDrugInfoCode = JsonProcess.replaceStr(sqlStrForDrugInfoCode, jOrder, jDetail, "查询是否存在此药品编码");
                        debugLog.displayLog(sqlStrForDrugInfoCode);
                        String obj = GetResultStrinFormSQL(sqlStrForDrugInfoCode, sqlCmd);
                        if (string.IsNullOrEmpty(obj))
                        {
                            Dictionary<String, Object> msgValue = new Dictionary<String, Object>();
                            msgValue["drugCode"] = jDetail["drugCode"].ToString().Trim();
                            errDrugCodeList.Add(jDetail["drugCode"].ToString().Trim());
                            throw new Exception(drugCode + "药品编码不存在,请勿输入条形码");
                        }

                    }
                    // The test is made on the raw template, not the working copy. This is why the
                    // reset after execution works: the raw text stays unchanged for every pass.
                    if (!sqlStrForInPchShtDetail.Equals(""))
                    {
                        sqlStrForInPchShtDetailBak =
                            JsonProcess.replaceStr(sqlStrForInPchShtDetailBak, jOrder, jDetail, "进货管理 明细插入");
                        debugLog.displayLog(sqlStrForInPchShtDetailBak);
                        sqlCmd.CommandText = sqlStrForInPchShtDetailBak;

                        try
                        {
                            inspect = sqlCmd.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            debugLog.displayLog("插入进货明细表时出现异常");
                            debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处");
                            throw ex;
                        }
                        // The reset is what lets the next detail's values be substituted. Without
                        // it, the second pass would receive a string that has already been filled
                        // in.
                        sqlStrForInPchShtDetailBak = sqlStrForInPchShtDetail;
                    }

                    if (!sqlStrForInPchShtOtherItem.Equals(""))
                    {
                        sqlStrForInPchShtOtherItemBak =
                            JsonProcess.replaceStr(sqlStrForInPchShtOtherItemBak, jOrder, jDetail, "进货管理 其它明细插入");
                        debugLog.displayLog(sqlStrForInPchShtOtherItemBak);
                        sqlCmd.CommandText = sqlStrForInPchShtOtherItemBak;
                        try
                        {
                            inspect = sqlCmd.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            debugLog.displayLog("插入进货其它明细表时出现异常");
                            debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处");
                            throw ex;
                        }
                        sqlStrForInPchShtOtherItemBak = sqlStrForInPchShtOtherItem;
                    }

                    if (!sqlStrForUpdatePchShtDetail.Equals(""))
                    {
                        sqlStrForUpdatePchShtDetailBak =
                            JsonProcess.replaceStr(sqlStrForUpdatePchShtDetailBak, jOrder, jDetail, "进货管理 明细更新");
                        debugLog.displayLog(sqlStrForUpdatePchShtDetailBak);
                        sqlCmd.CommandText = sqlStrForUpdatePchShtDetailBak;

                        try
                        {
                            inspect = sqlCmd.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            debugLog.displayLog("更新进货明细表时出现异常");
                            debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处");
                            throw ex;
                        }
                        sqlStrForUpdatePchShtDetailBak = sqlStrForUpdatePchShtDetail;
                    }

                    if (!sqlStrForUpdatePchShtOtherItem.Equals(""))
                    {
                        sqlStrForUpdatePchShtOtherItemBak = JsonProcess.replaceStr(sqlStrForUpdatePchShtOtherItemBak, jOrder, jDetail, "进货管理 其它明细更新");
                        debugLog.displayLog(sqlStrForUpdatePchShtOtherItemBak);
                        sqlCmd.CommandText = sqlStrForUpdatePchShtOtherItemBak;
                        try
                        {
                            inspect = sqlCmd.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            debugLog.displayLog("更新进货明细表时出现异常");
                            debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处");
                            throw ex;
                        }
                        sqlStrForUpdatePchShtOtherItemBak = sqlStrForUpdatePchShtOtherItem;
                    }
                }
            }
            // The header update runs after all details, and it runs even when the header insert
            // affected no rows. It is skipped only when its template is empty.
            if (!sqlStrForUpdatePchShtOrder.Equals(""))
            {
                sqlStrForUpdatePchShtOrderBak = JsonProcess.replaceStr(sqlStrForUpdatePchShtOrderBak, jOrder, null, "进货管理 汇总更新");
                debugLog.displayLog(sqlStrForUpdatePchShtOrderBak);
                sqlCmd.CommandText = sqlStrForUpdatePchShtOrderBak;
                try
                {
                    inspect = sqlCmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新进货汇总表时出现异常");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString());
                    throw ex;
                }
                sqlStrForUpdatePchShtOrderBak = sqlStrForUpdatePchShtOrder;
            }
            sqlStrForInPchShtOrderBak = sqlStrForInPchShtOrder;
            // The return value is the header insert count captured earlier. Row counts from the
            // detail and update statements do not affect it.
            return flag;
        }

        /// <summary>
        /// 是否录入进货计划单
        /// </summary>
        /// <returns></returns>
        public override bool IsEnterPcnPlan(JObject jOrder, bool isPlanCheck, Log debugLog)
        {
            // Always returns false, whatever the arguments, so this processor never enters
            // purchase plans.
            return false;
        }

        /// <summary>
        /// 是否录入临时调拨单
        /// </summary>
        public override bool IsEnterOrdTmp(JObject jOrder, bool isOrdTmpCheck, Log debugLog)
        {
            // Always false, so temporary transfer sheets are never entered through this processor.
            return false;
        }

        /// <summary>
        /// 是否录入批发调配单
        /// </summary>
        public override bool IsEnterPchTrans(JObject jOrder, bool isTransCheck, Log debugLog)
        {
            // Always false, so the wholesale transfer step is never taken.
            return false;
        }

        /// <summary>
        /// 是否录入批发拒收单
        /// </summary>
        public override bool IsEnterPchRejected(JObject jOrder, bool isRejectedCheck, bool isCheck, Log debugLog)
        {
            // Always false, whatever the two check flags are, so rejection sheets are never
            // entered.
            return false;
        }

        /// <summary>
        /// 获取使用的单据表名及时间列名
        /// </summary>
        /// <returns></returns>
        protected override JObject getUsingTable()
        {
            // Returns a fixed pair: table RetailBillIndex with time column BillDate, under the
            // keys UsingTableName and TimeColumnName.
            JObject returnObj = new JObject();
            returnObj["UsingTableName"] = "RetailBillIndex";
            returnObj["TimeColumnName"] = "BillDate";
            return returnObj;
        }

        /// <summary>
        /// 检查药品资料
        /// </summary>
        /// <param name="msgId"></param>
        /// <param name="requstObj"></param>
        /// <param name="debugLog"></param>
        /// <returns></returns>
        public override bool CheckDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {

            // Accepts every request without reading it.
            return true;
        }

        protected string GetSqlforNewDrugCode(JObject jo)
        {
            // If no template is configured, the built-in query produces the next "ys" code. It
            // takes the highest numeric suffix among ptype UserCode values that start with "ys"
            // and adds one. For example, existing ys7 and ys12 give ys13, and no match gives ys1.
            // A configured template is instead filled from jo.
            if (SysConfigRequest.Instance.SqlStrForNewDrugCode.Equals(""))
            {
                return "SELECT  CASE  WHEN COUNT(*)>0 THEN  'ys'+ CONVERT(VARCHAR,MAX(CONVERT(INT,REPLACE(UserCode, 'ys','')))+1)  ELSE 'ys1' end   FROM  ptype WHERE  UserCode LIKE 'ys%' AND  ISNUMERIC(REPLACE(UserCode,'ys','')) = 1";
            }

            return JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForNewDrugCode, jo, null, "药品编码新建");
        }

        /// <summary>
        /// 初始化药品资料
        /// </summary>
        /// <param name="msgId"></param>
        /// <param name="requstObj"></param>
        /// <param name="debugLog"></param>
        /// <returns></returns>
        public override bool InitDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {

            // Performs no initialisation and always reports success.
            return true;
        }

        /// <summary>
        /// 创建药品资料
        /// </summary>
        /// <param name="msgId"></param>
        /// <param name="requstObj"></param>
        /// <param name="debugLog"></param>
        /// <returns></returns>
        public override bool proCreatDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            // success stays false unless the final insert affects at least one row and is
            // committed.
            bool success = false;

            // requstObj["data"] must be a JObject. All derived fields are written into it, and the
            // same object is later used to fill the SQL templates.
            JObject data = (JObject)requstObj["data"];

            String sqlStrForCreateDrugInfo = SysConfigRequest.Instance.SqlStrForCreateDrugInfo;

            // These two keys are set to empty strings, so any template placeholders for them are
            // filled with empty values.
            data["goInnerOrderId"] = "";
            data["goOrderId"] = "";

            IDbConnection dbConn = null;
            IDbCommand dbCmd = null;

            // The lookups below use this connection with no transaction. The surrounding try
            // closes the connection and rethrows if any of them fails.
            SqlProcessor.getSqlConForOrderSync(ref dbConn, ref dbCmd);
            try
            {

            // data["sorts"] is cast to JArray, so a missing sorts key throws here. List 1 gives
            // the category LB and its derived ids; list 2 sets JX from sortName; list 3 sets GSP
            // from sortId; list 4 sets yxq from sortName. Entries with any other list id are
            // ignored by this loop.
            foreach (JObject jsort in (JArray)data["sorts"])
            {
                if (jsort["sortListId"].ToString().Trim() == "1")
                {
                    data["LB"] = jsort["sortId"].ToString();

                    // FenLeiId is LB followed by the next five-digit child suffix, built by
                    // GetTypeId. LBId ends up equal to FenLeiId on either branch.
                    string FenLeiId = GetResultStrinFormSQL(GetTypeId(data["LB"].ToString()), dbCmd);
                    string LBId;
                    if (!string.IsNullOrEmpty(FenLeiId))
                        LBId = FenLeiId;
                    else
                        LBId = FenLeiId;

                    data["FenLeiId"] = FenLeiId;
                    data["LBId"] = LBId;
                    data["rowindex"] = GetResultStrinFormSQL(GetRowIndex(data["LB"].ToString()), dbCmd);
                }
                else if (jsort["sortListId"].ToString().Trim() == "2")
                    data["JX"] = jsort["sortName"].ToString();
                else if (jsort["sortListId"].ToString().Trim() == "3")
                    data["GSP"] = jsort["sortId"].ToString();
                else if (jsort["sortListId"].ToString().Trim() == "4")
                    data["yxq"] = jsort["sortName"].ToString();
            }

            // This validation runs after the loop above has already read the same entries. It
            // requires sortListId, sortId and sortName in every entry. It also flattens each entry
            // into keys named by list id; for example, list id 2 with sortId "a" and sortName "b"
            // gives sortId_2 = "a" and sortName_2 = "b".
            if (data["sorts"] != null && (data["sorts"] is JArray))
            {
                JArray sorts = (data["sorts"] as JArray);
                for (int i = 0, size = sorts.Count; i < size; i++)
                {
                    if (sorts[i] == null)
                    {
                        throw new Exception(string.Format("sorts[{0}]为空", i));
                    }
                    if (sorts[i]["sortListId"] == null)
                    {
                        throw new Exception(string.Format("sorts[{0}][sortListId]为空", i));
                    }
                    if (sorts[i]["sortId"] == null)
                    {
                        throw new Exception(string.Format("sorts[{0}][sortId]为空", i));
                    }
                    if (sorts[i]["sortName"] == null)
                    {
                        throw new Exception(string.Format("sorts[{0}][sortName]为空", i));
                    }

                    data["sortId_" + data["sorts"][i]["sortListId"]?.ToString()] = data["sorts"][i]["sortId"].ToString();
                    data["sortName_" + data["sorts"][i]["sortListId"]?.ToString()] = data["sorts"][i]["sortName"].ToString();

                }
            }

            // If no entry with list id 1 was found, the category defaults to "00000". FenLeiId,
            // LBId and rowindex are then derived exactly as for a real category.
            if (data["LB"] == null)
            {
                data["LB"] = "00000";
                string FenLeiId = GetResultStrinFormSQL(GetTypeId(data["LB"].ToString()), dbCmd);
                string LBId;
                if (!string.IsNullOrEmpty(FenLeiId))
                    LBId = FenLeiId;
                else
                    LBId = FenLeiId;

                data["FenLeiId"] = FenLeiId;
                data["LBId"] = LBId;
                data["rowindex"] = GetResultStrinFormSQL(GetRowIndex(data["LB"].ToString()), dbCmd);
            }

            // The generated code is written to data["drugCode"] before the duplicate check, so the
            // check template and the insert template can both read it.
            string sqlNewDrugCode = GetSqlforNewDrugCode(data);
            string newDrugCode = GetResultStrinFormSQL(sqlNewDrugCode, dbCmd);
            data["drugCode"] = newDrugCode;
            debugLog.displayLog(newDrugCode);

            // Rec is the highest ptype Rec plus one, or 0 when the table is empty.
            data["Rec"] = GetResultStrinFormSQL(GetRecId(), dbCmd);



            #region 验证药品编码是否已存在
            // The duplicate check runs without the command from this method. Any non-empty result
            // means the code already exists. The catch below wraps every failure, including this
            // duplicate case, so the final message always starts with the "query drug code"
            // exception text.
            try
            {

                String sqlStrForDrugInfoCode = SysConfigRequest.Instance.SqlStrForDrugInfoCode;
                sqlStrForDrugInfoCode = JsonProcess.replaceStr(sqlStrForDrugInfoCode, data, null, "药品编码查询");
                debugLog.displayLog("药品首营查重sql语句" + sqlStrForDrugInfoCode);
                if (!string.IsNullOrEmpty(GetResultStrinFormSQL(sqlStrForDrugInfoCode)))
                {
                    debugLog.displayLog("查询药品编码是否存在 返回信息是：" + data["drugCode"].ToString() + "编码已存在", "[异常]");
                    SqlProcessor.uploadStoreErrorLog("创建药品首营资料失败 返回系统已存在drugCode： " + data["drugCode"].ToString(), "proCreatDrugInfo");
                    throw new Exception("查询药品编码是否存在");
                }
                else
                {
                    debugLog.displayLog("药品首营查重通过,没有该重复编码", "[成功]");
                }
            }
            catch (Exception ex)
            {

                debugLog.displayLog("查询药品编码是否存在发现异常 异常信息是：" + ex.Message, "[异常]");
                SqlProcessor.uploadStoreErrorLog("查询药品编码出现异常：" + ex.Message, "proCreatDrugInfo");
                throw new Exception("查询药品编码出现异常：" + ex.Message);
            }
            #endregion
            }
            catch
            {
                dbConn?.Close();
                throw;
            }
            // The transaction covers only the insert. All the code and number lookups above have
            // already run outside it.
            IDbTransaction idt = dbConn.BeginTransaction();
            dbCmd.Transaction = idt;
            try
            {
                // The result is discarded, but the call needs data["factory"] to be present;
                // without it this line throws and the rollback path runs.
                data["factory"].ToString().Trim();
                // CS is set to empty so its placeholder fills with an empty value.
                data["CS"] = "";


                debugLog.displayLog(data.ToString());
                sqlStrForCreateDrugInfo = JsonProcess.replaceStr(sqlStrForCreateDrugInfo, data, null, "药品首营资料创建");
                debugLog.displayLog(sqlStrForCreateDrugInfo);

                dbCmd.CommandText = sqlStrForCreateDrugInfo;
                int inspect = 0;

                try
                {
                    inspect = dbCmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("创建药品首营资料异常 异常信息是：" + data.ToString(), "");
                    throw ex;
                }

                // An insert that affects no rows is rolled back, and the method returns false
                // instead of throwing.
                if (inspect <= 0)
                {
                    debugLog.displayLog("创建药品首营资料未创建成功 药品信息是：" + data.ToString(), "");
                    success = false;
                    idt.Rollback();
                }
                else
                {
                    success = true;
                    idt.Commit();

                }

            }
            catch (Exception e)
            {
                // On any failure inside the transaction block, the error is logged, a rollback is
                // attempted, and a new Exception carrying only the message is thrown.
                Console.WriteLine("Commit Exception Type: {0}", e.GetType());
                Console.WriteLine("  Message: {0}", e.Message);
                debugLog.displayLog(e.Message, "");
                SqlProcessor.uploadStoreErrorLog("创建药品首营资料出现异常 开始回滚：" + e.Message, "proCreatDrugInfo");
                // Attempt to roll back the transaction. 
                try
                {
                    // If the rollback itself fails, that failure is logged and then swallowed, so
                    // the original error is still the one thrown.
                    idt.Rollback();
                }
                catch (Exception ex2)
                {
                    // This catch block will handle any errors that may have occurred  
                    // on the server that would cause the rollback to fail, such as  
                    // a closed connection. 
                    Console.WriteLine("Rollback Exception Type: {0}", ex2.GetType());
                    Console.WriteLine("  Message: {0}", ex2.Message);
                    debugLog.displayLog(e.Message, "");
                    SqlProcessor.uploadStoreErrorLog("创建药品首营资料回滚出现异常：" + e.Message, "proCreatDrugInfo");
                }
                success = false;
                throw (new Exception(e.Message));

            }
            finally
            {
                // The finally block closes the connection on both the commit path and the throw
                // path.
                dbConn?.Close();
            }
            dbConn?.Close();


            return success;
        }

        #region 修改药品资料


        /// <summary>
        /// 修改药品资料
        /// </summary>
        /// <param name="msgId"></param>
        /// <param name="requstObj"></param>
        /// <param name="debugLog"></param>
        /// <returns></returns>
        public override bool proModifyDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            return true;
        }

        #endregion


        /// <summary>
        /// Gets a new purchase-sheet number. It looks up the operator's employee typeId by rec
        /// equal to opId and the first PosId, then calls GP_CreateBillCode and reads the number
        /// from the output parameter.
        /// </summary>
        private string getNewSheetIdByProcedureForQFBJ(string opId, Log debugLog)
        {
            SqlConnection sqlCon = null;

            try
            {
                // If no employee matches, the lookup result can be null, and calling ToString on
                // it throws. That failure sends control to the fallback numbering in the catch.
                string opType = GetResultStrinFormSQL(string.Format("SELECT typeId from employee  where rec='{0}'", EscapeSql(opId))).ToString();
                string machineId = GetResultStrinFormSQL("SELECT Top 1 PosId from posinfo");


                // The provider keyword is removed because SqlConnection does not accept the OLE DB
                // "Provider" setting that may be in the shared connection string.
                sqlCon = new SqlConnection(Global.getSqlConnString().Replace("Provider=SQLOLEDB;", ""));
                SqlCommand cmd = new SqlCommand()
                {
                    CommandText = "[GP_CreateBillCode]",
                    Connection = sqlCon,
                    CommandType = CommandType.StoredProcedure
                };

                cmd.Parameters.Add("@nBillId", SqlDbType.Int).Value = 0;
                // The bill type is 34, the same value the fallback query filters BillIndex on.
                cmd.Parameters.Add("@nBillType", SqlDbType.Int).Value = 34;
                cmd.Parameters.Add("@machineId", SqlDbType.Int).Value = 0;
                cmd.Parameters.Add("@userid", SqlDbType.VarChar, 25).Value = opType;
                cmd.Parameters.Add("@PosId", SqlDbType.VarChar, 10).Value = machineId;

                cmd.Parameters.Add("@szBillCode", SqlDbType.VarChar, 50).Direction = ParameterDirection.Output;

                sqlCon.Open();

                cmd.ExecuteNonQuery();
                // The output parameter can be read only after ExecuteNonQuery returns.
                return cmd.Parameters["@szBillCode"].Value.ToString();
            }
            catch (Exception)
            {
                // If any step of the procedure path fails, the number is computed from BillIndex
                // instead. The MODETYPE counter for head JH is then set to the last ten characters
                // plus one. For example, JH0000000123 sets CurNo to 124, so the counter moves in
                // step with the computed code.
                try
                {
                    IDbConnection sqlCon3 = null;
                    IDbCommand cmd3 = null;
                    string newSheetStr = getNewSheetIdByProcedureForQFBJNew(opId, debugLog);
                    string changeMode = " UPDATE  dbo.MODETYPE SET  CurNo= RIGHT('" + newSheetStr + "',10) +1   WHERE   HeadDefault ='JH'";

                    SqlProcessor.getSqlConForOrderSync(ref sqlCon3, ref cmd3);
                    cmd3.CommandText = changeMode;
                    cmd3.ExecuteNonQuery();
                    sqlCon3.Close();
                    return newSheetStr;
                }
                catch (Exception ex2)
                {
                    debugLog.displayLog(ex2.Message, "");
                    throw new Exception(ex2.Message, ex2);
                }
            }
            finally
            {
                // Closes the procedure connection on the success path and on the fallback path; it
                // stays null if the lookups failed before it was created.
                sqlCon?.Close();
            }
        }

        public string getNewSheetIdByProcedureForQFBJNew(string opId, Log debugLog)
        {
            try
            {
                // The query strips the leading "JH" from each type-34 BillCode, converts the
                // remaining digits to a number and takes the highest value plus one. The result is
                // returned as text.
                string maxRec = GetResultStrinFormSQL("SELECT MAX(CONVERT(INT,SUBSTRING(BillCode,3,LEN(BillCode)-2)+1))  from   BillIndex  where   billtype = 34  AND BillCode LIKE 'JH%'").ToString();
                debugLog.displayLog(maxRec, "");

                if (!string.IsNullOrEmpty(maxRec))
                {
                    // Zeros are inserted so the code is 12 characters long. For example, maxRec
                    // "42" gives 12 - 2 - 2 = 8 zeros and JH0000000042. If maxRec has more than
                    // ten digits, Count is negative, the loop does not run, and the code is longer
                    // than 12 characters.
                    int Count = 12 - maxRec.Length - 2;
                    string numString = "JH";
                    for (int i = 0; i < Count; i++)
                    {
                        numString = numString + "0";
                    }
                    numString = numString + maxRec;
                    debugLog.displayLog(numString, "");
                    return numString;
                }
                else
                {
                    // An empty result, meaning no JH bills of type 34 were found, starts the
                    // numbering at JH0000000001.
                    return "JH0000000001";
                }
            }
            catch (Exception ex)
            {
                debugLog.displayLog(ex.Message, "");
                throw new Exception(ex.Message, ex);
            }
        }

        protected string GetTypeId(string LB)
        {
            // Returns SQL that produces LB followed by the next five-digit suffix among ptype rows
            // whose ParId is LB. For example, LB "00003" with a highest suffix of "00007" gives
            // "0000300008". With no rows, it gives LB followed by "00001".
            return string.Format("SELECT '{0}'+ CASE WHEN COUNT(*)=0 THEN '00001' ELSE CASE when  LEN(MAX(SUBSTRING(typeId,LEN(typeId)-4,5))+1)=5 THEN '' when LEN(MAX(SUBSTRING(typeId,LEN(typeId)-4,5))+1)=4 THEN '0' when LEN(MAX(SUBSTRING(typeId,LEN(typeId)-4,5))+1)=3 THEN '00'when LEN(MAX(SUBSTRING(typeId,LEN(typeId)-4,5))+1)=2 THEN '000'when LEN(MAX(SUBSTRING(typeId,LEN(typeId)-4,5))+1)=1 THEN '0000' END + CONVERT(VARCHAR,MAX(SUBSTRING(typeId,LEN(typeId)-4,5))+1) END   FROM  dbo.ptype WHERE ParId = '{0}'", EscapeSql(LB));
        }

        protected string GetRowIndex(string LB)
        {
            // Returns SQL for the next RowIndex under LB, zero-padded to five digits. For example,
            // a highest RowIndex of 41 gives "00042", and no rows gives "00000".
            return string.Format("SELECT  CASE WHEN COUNT(*)=0 THEN '00000' ELSE CASE when LEN(MAX(RowIndex)+1)=5 THEN '' when LEN(MAX(RowIndex)+1)=4 THEN '0' when LEN(MAX(RowIndex)+1)=3 THEN '00'when LEN(MAX(RowIndex)+1)=2 THEN '000'when LEN(MAX(RowIndex)+1)=1 THEN '0000' END + CONVERT(VARCHAR,MAX(RowIndex)+1) END    FROM  dbo.ptype WHERE ParId = '{0}'", EscapeSql(LB));
        }

        protected string GetRecId()
        {
            // ISNULL turns the MAX over an empty table into 0 instead of NULL.
            return "SELECT  ISNULL(MAX(Rec)+1,0)  FROM dbo.ptype";
        }

        protected string CheckSameDrugCode(string barcode, string pack)
        {
            // Returns the query that finds the UserCode of a ptype row matching both the barcode
            // and the Standard column, with both values escaped.
            return string.Format("SELECT usercode  FROM dbo.ptype WHERE  BarCode = '{0}'  AND Standard = '{1}'", EscapeSql(barcode), EscapeSql(pack));
        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        private static string EscapeSql(string value)
        {
            // Doubling each single quote lets the value sit inside a quoted SQL literal. A null
            // value is returned as null, and string.Format then writes it as empty text.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Collects the codes that failed the existence check in proOrderInsertForPchSht. Nothing
        /// in this class clears the list, so entries build up across calls on the same instance.
        /// </summary>
        public List<string> errDrugCodeList = new List<string>();
    }
}
