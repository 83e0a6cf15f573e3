/*
 * Turns incoming purchase orders into stock-in sheets and creates new drug master records, using
 * SQL templates from SysConfigRequest.Instance whose placeholders JsonProcess.replaceStr fills
 * from the order JObject and, for detail statements, the current detail. A caller first asks
 * IsEnterPchSht, then calls BeforePchSht, which stores a new sheet number in jOrder["shtSheetId"].
 * It then calls proOrderInsertForPchSht, which fills its templates from that same jOrder and runs
 * them on the caller's command. Sheet numbers come from the GP_CreateBillCode stored procedure,
 * with a fallback that computes the next JH number from BillIndex. proCreatDrugInfo works on its
 * own connection and transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Data.SqlClient;
using System.Data;

namespace StoreManager.PurchaseOrderProcess
{
    /// <summary>
    /// Of the stock-in stages, only direct stock-in is enabled here, because the plan, acceptance,
    /// transfer and return checks all return false.
    /// </summary>
    class PurchaseOrderProcessforqfbj : PurchaseOrderProcessBase
    {
        /// <summary>
        /// Holds the trimmed drug codes that failed the drug-code lookup during detail insertion.
        /// Nothing in this class clears it, so codes build up across orders for as long as the
        /// instance lives.
        /// </summary>
        public List<String> errDrugCodeList = new List<string>();
        /// <summary>
        /// 进货管理
        /// 判断是否需要进货入库
        /// </summary>
        public override bool IsEnterPchSht(JObject jOrder, Log debugLog)
        {
            // Depends only on configuration, not on the order: stock-in runs only when both the
            // header and the detail insert templates are non-empty.
            return !SysConfigRequest.Instance.SqlStrForInsertPchShtOrder.Equals("") &&
                   !SysConfigRequest.Instance.SqlStrForInsertPchShtDetail.Equals("");
        }

        /// <summary>
        /// 进货管理
        /// 插入前的相关操作
        /// </summary>
        public override void BeforePchSht(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // jOrder must carry opId. A missing opId, or a failure in the numbering helper, is
                // logged here and rethrown as a new Exception carrying only the message.
                pchShtSheetId = getNewSheetIdByProcedureForQFBJ(jOrder["opId"].ToString(), debugLog);
                debugLog.displayLog("取到的进货新单号：" + pchShtSheetId, "");
                // Also appends the number to the inherited au text, next to the debug log entry.
                au += "  取到的进货新单号：" + pchShtSheetId;
            }
            catch (Exception e)
            {
                debugLog.displayLog("取进货新单号出现异常：" + e.Message, "");
                throw (new Exception("取进货新单号出现异常:" + e.Message));
            }

            // This check sits outside the try, so an empty number is reported with its own message
            // and is not wrapped by the catch above.
            if (pchShtSheetId.Equals(""))
            {
                throw new Exception("取到的进货新单号为空");
            }

            // jOrder is passed by ref, so the caller's order object now holds shtSheetId when
            // proOrderInsertForPchSht later fills its templates from it.
            jOrder["shtSheetId"] = pchShtSheetId;
        } 

        /// <summary>
        /// 插入进货入库的相关SQL
        /// </summary>
        public override Int32 proOrderInsertForPchSht(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {

            // Each template is read once. The temp copy receives the filled text and is reset to
            // the raw template after it runs, because replaceStr overwrites the placeholders and
            // the next detail needs them intact.
            String strSqlForInsertPchShtOrder = SysConfigRequest.Instance.SqlStrForInsertPchShtOrder;
            String strSqlForInsertPchShtDetail = SysConfigRequest.Instance.SqlStrForInsertPchShtDetail;
            String strSqlForInsertPchShtOtherItem = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
            String strSqlForUpdatePchShtOrder = SysConfigRequest.Instance.SqlStrForUpdatePchShtOrder;
            String strSqlForUpdatePchShtDetail = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
            String strSqlForUpdatePchShtOtherItem = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;
            String tempStrSqlForInsertPchShtOrder = strSqlForInsertPchShtOrder;
            String tempStrSqlForInsertPchShtDetail = strSqlForInsertPchShtDetail;
            String tempStrSqlForInsertPchShtOtherItem = strSqlForInsertPchShtOtherItem;
            String tempStrSqlForUpdatePchShtOrder = strSqlForUpdatePchShtOrder;
            String tempStrSqlForUpdatePchShtDetail = strSqlForUpdatePchShtDetail;
            String tempStrSqlForUpdatePchShtOtherItem = strSqlForUpdatePchShtOtherItem;
            // orderId is needed only for log messages. A missing or non-numeric value still fails
            // this cast before any SQL runs.
            int orderIdTemp = (int)jOrder["orderId"];

            //汇总插入操作
            tempStrSqlForInsertPchShtOrder = JsonProcess.replaceStr(tempStrSqlForInsertPchShtOrder, jOrder, null, "进货管理 汇总插入");
            debugLog.displayLog(tempStrSqlForInsertPchShtOrder, "");
            sqlCmd.CommandText = tempStrSqlForInsertPchShtOrder;
            int insR1 = 0, insR = 0;
            try
            {
                // insR keeps only the header insert's row count and becomes the return value.
                // Detail statements write to insR1 only, so a header of 1 row with 5 details
                // returns 1.
                insR1 = sqlCmd.ExecuteNonQuery();
                insR = insR1;

            }
            catch (Exception e)
            {
                debugLog.displayLog("插入进货汇总表时出现异常", "");
                debugLog.displayLog("异常订单号为：" + orderIdTemp.ToString(), "");
                // Logs which order failed and rethrows the same exception. Nothing in this method
                // undoes earlier statements.
                throw e;
            }


            //明细插入操作
            if (insR1 > 0)
            {
                // Each element of details must be a JObject, or the loop's cast fails.
                foreach (JObject jo in jOrder["details"])
                {
                    String drugCode = jo["drugCode"].ToString();
                    //检查药品编码是否存在
                    if (!SysConfigRequest.Instance.SqlStrForDrugInfoCode.Equals(""))
                    {
                        String tempSql = SysConfigRequest.Instance.SqlStrForDrugInfoCode;
                        tempSql = JsonProcess.replaceStr(tempSql, jOrder, jo, "查询是否存在此药品编码");
                        debugLog.displayLog(tempSql, "");
                        // The lookup is passed the caller's command, the same one used for the
                        // inserts.
                        if (String.IsNullOrEmpty(GetResultStrinFormSQL(tempSql, sqlCmd)))
                        {
                            Dictionary<String, Object> ErrDetailsList = new System.Collections.Generic.Dictionary<String, Object>();
                            ErrDetailsList["drugCode"] = jo["drugCode"].ToString().Trim();
                            errDrugCodeList.Add(jo["drugCode"].ToString().Trim());

                            throw new Exception(drugCode + "药品编码不存在,请勿输入条形码");
                        }
                    }


                    // Per detail, up to four statements run in a fixed order: detail insert,
                    // other-item insert, detail update, other-item update. Each is skipped when
                    // its template is empty, and their row counts are never checked.
                    if (!strSqlForInsertPchShtDetail.Equals(""))
                    {
                        tempStrSqlForInsertPchShtDetail = JsonProcess.replaceStr(tempStrSqlForInsertPchShtDetail, jOrder, jo, "进货管理 明细插入");
                        debugLog.displayLog(tempStrSqlForInsertPchShtDetail, "");
                        sqlCmd.CommandText = tempStrSqlForInsertPchShtDetail;

                        try
                        {
                            insR1 = sqlCmd.ExecuteNonQuery();
                        }
                        catch (Exception e)
                        {
                            // Detail failures log both the order id and the drug code before
                            // rethrowing.
                            debugLog.displayLog("插入进货明细表时出现异常", "");
                            debugLog.displayLog("异常发生在 订单号=" + orderIdTemp.ToString() + "及药品编码=" + drugCode + "处", "");
                            throw e;
                        }
                        tempStrSqlForInsertPchShtDetail = strSqlForInsertPchShtDetail;
                    }

                    //其它明细插入操作
                    if (!strSqlForInsertPchShtOtherItem.Equals(""))
                    {
                        tempStrSqlForInsertPchShtOtherItem = JsonProcess.replaceStr(tempStrSqlForInsertPchShtOtherItem, jOrder, jo, "进货管理 其它明细插入");
                        debugLog.displayLog(tempStrSqlForInsertPchShtOtherItem, "");
                        sqlCmd.CommandText = tempStrSqlForInsertPchShtOtherItem;
                        try
                        {
                            insR1 = sqlCmd.ExecuteNonQuery();
                        }
                        catch (Exception e)
                        {
                            debugLog.displayLog("插入进货其它明细表时出现异常", "");
                            debugLog.displayLog("异常发生在 订单号=" + orderIdTemp.ToString() + "及药品编码=" + drugCode + "处", "");
                            throw e;
                        }
                        tempStrSqlForInsertPchShtOtherItem = strSqlForInsertPchShtOtherItem;
                    }

                    //更新明细表相关操作
                    if (!strSqlForUpdatePchShtDetail.Equals(""))
                    {
                        // The update templates also get the current detail, so each runs once per
                        // detail line.
                        tempStrSqlForUpdatePchShtDetail = JsonProcess.replaceStr(tempStrSqlForUpdatePchShtDetail, jOrder, jo, "进货管理 明细更新");
                        debugLog.displayLog(tempStrSqlForUpdatePchShtDetail, "");
                        sqlCmd.CommandText = tempStrSqlForUpdatePchShtDetail;


                        try
                        {
                            insR1 = sqlCmd.ExecuteNonQuery();
                        }
                        catch (Exception e)
                        {
                            debugLog.displayLog("更新进货明细表时出现异常", "");
                            debugLog.displayLog("异常发生在 订单号=" + orderIdTemp.ToString() + "及药品编码=" + drugCode + "处", "");
                            throw e;
                        }
                        tempStrSqlForUpdatePchShtDetail = strSqlForUpdatePchShtDetail;
                    }


                    //其它明细更新
                    if (!strSqlForUpdatePchShtOtherItem.Equals(""))
                    {
                        tempStrSqlForUpdatePchShtOtherItem = JsonProcess.replaceStr(tempStrSqlForUpdatePchShtOtherItem, jOrder, jo, "进货管理 其它明细更新");
                        debugLog.displayLog(tempStrSqlForUpdatePchShtOtherItem, "");
                        sqlCmd.CommandText = tempStrSqlForUpdatePchShtOtherItem;


                        try
                        {
                            insR1 = sqlCmd.ExecuteNonQuery();
                        }
                        catch (Exception e)
                        {
                            debugLog.displayLog("更新进货明细表时出现异常", "");
                            debugLog.displayLog("异常发生在 订单号=" + orderIdTemp.ToString() + "及药品编码=" + drugCode + "处", "");
                            throw e;
                        }
                        tempStrSqlForUpdatePchShtOtherItem = strSqlForUpdatePchShtOtherItem;
                    }

                }
            }

            //汇总更新相关操作
            if (!strSqlForUpdatePchShtOrder.Equals(""))
            {
                tempStrSqlForUpdatePchShtOrder = JsonProcess.replaceStr(tempStrSqlForUpdatePchShtOrder, jOrder, null, "进货管理 汇总更新");
                debugLog.displayLog(tempStrSqlForUpdatePchShtOrder, "");
                sqlCmd.CommandText = tempStrSqlForUpdatePchShtOrder;

                try
                {
                    insR1 = sqlCmd.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    debugLog.displayLog("更新进货汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + orderIdTemp.ToString(), "");
                    throw e;
                }
                tempStrSqlForUpdatePchShtOrder = strSqlForUpdatePchShtOrder;
            }
            tempStrSqlForInsertPchShtOrder = strSqlForInsertPchShtOrder;
            // Returns the header insert count, or 0 if it affected no rows.
            return insR;
        }

        /// <summary>
        /// 进货管理
        /// 判断是否需要进货计划
        /// </summary>
        public override bool IsEnterPcnPlan(JObject jOrder, bool isPlanCheck, Log debugLog)
        {
            // Planning is off for this variant whatever isPlanCheck says.
            return false;
        }

        /// <summary>
        /// 进货管理
        /// 判断是否需要进货验收
        /// </summary>
        public override bool IsEnterOrdTmp(JObject jOrder, bool isOrdTmpCheck, Log debugLog)
        {
            // Acceptance is off whatever isOrdTmpCheck says.
            return false;
        }

        /// <summary>
        /// 进货管理
        /// 判断是否需要进货调剂
        /// </summary>
        public override bool IsEnterPchTrans(JObject jOrder, bool isTransCheck, Log debugLog)
        {
            // Transfer is off whatever isTransCheck says.
            return false;
        }

        /// <summary>
        /// 进货管理
        /// 判断是否需要进货退货
        /// </summary>
        public override bool IsEnterPchRejected(JObject jOrder, bool isRejectedCheck, bool isCheck, Log debugLog)
        {
            // Returns are off regardless of both flags.
            return false;
        }

        /// <summary>
        /// 获取根据此表来决定是否上传
        /// </summary>
        protected override JObject getUsingTable()
        {
            // Supplies the table name RetailBillIndex and its date column BillDate to the base
            // class.
            return new JObject()
            {
                ["UsingTableName"] = "RetailBillIndex",
                ["TimeColumnName"] = "BillDate"
            };
        }

        /// <summary>
        /// 药品信息检查
        /// </summary>
        public override bool CheckDrugInfo(String msgId, ref JObject requstObj, Log debugLog)
        {
            // Accepts every request without reading or changing requstObj.
            return true;
        }

        /// <summary>
        /// 药品信息初始化
        /// </summary>
        public override bool InitDrugInfo(String msgId, ref JObject requstObj, Log debugLog)
        {
            // Does no initialization and always reports success.
            return true;
        }

        /// <summary>
        /// 创建药品首营资料
        /// </summary>
        /// <param name="msgId"></param>
        /// <param name="requstObj"></param>
        /// <param name="debugLog"></param>
        /// <returns></returns>
        public override bool proCreatDrugInfo(String msgId, ref JObject requstObj, Log debugLog)
        {
            // Fills derived fields into requstObj["data"], generates a drug code and Rec, rejects
            // a code that already exists, then inserts the record inside a transaction. Returns
            // true only when the insert affected rows and was committed. Zero rows gives a
            // rollback and false; an exception gives a rollback and a rethrow.
            bool isCreateSuccess = false;
            JObject jo = (JObject)requstObj["data"];
            string tmpSql = SysConfigRequest.Instance.SqlStrForCreateDrugInfo;

            // These two fields are set to empty strings before any template is filled from jo.
            jo["goInnerOrderId"] = "";
            jo["goOrderId"] = "";

            IDbConnection conn = null;
            IDbCommand cmd = null;
            // Fills conn and cmd through their ref parameters; every later statement here uses
            // this pair, not a caller's connection.
            SqlProcessor.getSqlConForOrderSync(ref conn, ref cmd);

            // 分类标志
            foreach (JObject jo2 in (JArray)jo["sorts"])
            {
                // sortListId "1" sets LB from sortId and derives a new child typeId under it,
                // stored as both FenLeiId and LBId, plus the next rowindex. Lists 2, 3 and 4 copy
                // a name or id into JX, GSP and yxq. Other list ids are ignored.
                if (jo2["sortListId"].ToString().Trim().Equals("1"))
                {
                    jo["LB"] = jo2["sortId"].ToString();
                    string tempStr = GetResultStrinFormSQL(GetTypeId(jo["LB"].ToString()), cmd);
                    string.IsNullOrEmpty(tempStr);
                    jo["FenLeiId"] = tempStr;
                    jo["LBId"] = tempStr;
                    jo["rowindex"] = GetResultStrinFormSQL(GetRowIndex(jo["LB"].ToString()), cmd);
                }
                else if (jo2["sortListId"].ToString().Trim().Equals("2"))
                {
                    jo["JX"] = jo2["sortName"].ToString();
                }
                else if (jo2["sortListId"].ToString().Trim().Equals("3"))
                {
                    jo["GSP"] = jo2["sortId"].ToString();
                }
                else if (jo2["sortListId"].ToString().Trim().Equals("4"))
                {
                    jo["yxq"] = jo2["sortName"].ToString();
                }
            }

            // Each sorts entry must have sortListId, sortId and sortName. Each entry is also
            // flattened by list id, so an entry with sortListId 3 and sortId "A1" sets
            // jo["sortId_3"] = "A1"; a repeated list id keeps the last entry.
            if (jo["sorts"] != null && jo["sorts"] is JArray)
            {
                JArray tempJsa = jo["sorts"] as JArray;
                for (int i = 0, len = tempJsa.Count; i < len; i++)
                {
                    if (tempJsa[i] == null)
                    {
                        throw new Exception(String.Format("sorts[{0}]为空", i));
                    }
                    if (tempJsa[i]["sortListId"] == null)
                    {
                        throw new Exception(String.Format("sorts[{0}][sortListId]为空", i));
                    }
                    if (tempJsa[i]["sortId"] == null)
                    {
                        throw new Exception(String.Format("sorts[{0}][sortId]为空", i));
                    }
                    if (tempJsa[i]["sortName"] == null)
                    {
                        throw new Exception(String.Format("sorts[{0}][sortName]为空", i));
                    }
                    jo["sortId_" + jo["sorts"][i]["sortListId"]?.ToString()] = jo["sorts"][i]["sortId"].ToString();
                    jo["sortName_" + jo["sorts"][i]["sortListId"]?.ToString()] = jo["sorts"][i]["sortName"].ToString();
                }
            }

            // Without a list-1 sort, LB falls back to "00000" and the type id and rowindex are
            // computed under that parent instead.
            if (jo["LB"] == null)            {
                jo["LB"] = "00000";
                string tempStr = GetResultStrinFormSQL(GetTypeId(jo["LB"].ToString()), cmd);
                string.IsNullOrEmpty(tempStr);
                jo["FenLeiId"] = tempStr;
                jo["LBId"] = tempStr;
                jo["rowindex"] = GetResultStrinFormSQL(GetRowIndex(jo["LB"].ToString()), cmd);

            }

            // With no SqlStrForNewDrugCode configured, the default query continues the numeric
            // "ys" series. If the highest existing code is ys12, the new one is ys13; with no ys
            // codes at all it is ys1.
            String newDrugCodeSql = GetSqlforNewDrugCode(jo);

            String drugCode = GetResultStrinFormSQL(newDrugCodeSql, cmd);
            jo["drugCode"] = drugCode;
            debugLog.displayLog(drugCode, "");
            // Rec is the next id in ptype, computed before the insert. It is not reserved, so it
            // relies on no other insert happening in between.
            jo["Rec"] = GetResultStrinFormSQL(GetRecId(), cmd);
            try
            {
                // Runs after drugCode is set, so the lookup template sees the newly generated
                // code. A non-empty result means the code is already taken; the throw is caught
                // just below, logged, uploaded and rethrown with a prefixed message.
                String tmpStrSqlForDrugCode = SysConfigRequest.Instance.SqlStrForDrugInfoCode;
                tmpStrSqlForDrugCode = JsonProcess.replaceStr(tmpStrSqlForDrugCode, jo, null, "药品编码查询");
                debugLog.displayLog("药品首营查重sql语句"+ tmpStrSqlForDrugCode, "");
                if (!String.IsNullOrEmpty(GetResultStrinFormSQL(tmpStrSqlForDrugCode)))
                {
                    debugLog.displayLog("查询药品编码是否存在 返回信息是：" + jo["drugCode"].ToString() + "编码已存在", "[异常]");
                    SqlProcessor.uploadStoreErrorLog("创建药品首营资料失败 返回系统已存在drugCode： " + jo["drugCode"].ToString(), "proCreatDrugInfo");
                    throw new Exception("查询药品编码是否存在");
                }
                debugLog.displayLog("药品首营查重通过,没有该重复编码", "[成功]");
            }
            catch (Exception ex)
            {
                debugLog.displayLog("查询药品编码是否存在发现异常 异常信息是：" + ex.Message, "[异常]");
                SqlProcessor.uploadStoreErrorLog("查询药品编码出现异常：" + ex.Message, "proCreatDrugInfo");
                throw new Exception("查询药品编码出现异常：" + ex.Message);
            }

            // The transaction starts only after numbering and the duplicate check. Creating a
            // manufacturer and inserting the drug share it, so a rollback also removes a
            // manufacturer created here.
            IDbTransaction tran = conn.BeginTransaction();
            cmd.Transaction = tran;

            try
            {
                // Defaults so the insert template receives empty manufacturer values when the
                // manufacturer step is skipped or finds nothing.
                jo["CS"] = "";
                jo["CsUserCode"] = "";

                // The manufacturer step is gated by the SqlStrForUpdatePchRejectedDetail setting
                // and also gets its new manufacturer code from it.
                if (!String.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail))
                {
                    string factroy = jo["factory"].ToString().Trim();
                    // Looks up the manufacturer's rec by exact FullName match. factory must be
                    // present in jo, and single quotes are doubled before the name is embedded.
                    String tmpStr = "SELECT rec  FROM  dbo.cstype WHERE FullName = '" + factroy.Replace("'", "''") + "'";
                    tmpStr = JsonProcess.replaceStr(tmpStr, jo, null, "检查厂商");
                    String strForDrugFac = GetResultStrinFormSQL(tmpStr, cmd);

                    // 如果没有就新建一个
                    if (!String.IsNullOrEmpty(strForDrugFac))
                    {
                        jo["CS"] = strForDrugFac;
                    }
                    else
                    {
                        string tempSqlStr = SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail;  //厂商的代码
                        jo["CsUserCode"] = GetResultStrinFormSQL(tempSqlStr, cmd);

                        // Creating a manufacturer increments the counters on cstype row Rec 0,
                        // raises the 'S' update tag and captures the new value, then inserts a
                        // child of '00000' whose typeid and UserCode are CsUserCode and whose
                        // FullName is factory. The VAL_ tokens are placeholders named after jo
                        // fields.
                        tempSqlStr = @"DECLARE @updateTag INT  
                            UPDATE dbo.cstype SET Counter=Counter+1 ,soncount = soncount +1,sonnum = sonnum + 1 WHERE Rec = 0
                             UPDATE XW_BaseUpdateTag SET UpdateTag = UpdateTag+1,@UpdateTag =UpdateTag+1  WHERE BaseType = 'S'
                             INSERT dbo.cstype(typeid,parid,leveal,soncount,sonnum,UserCode,FullName,AddDate,isStop,DELETED,Updatetag,RowIndex,Counter)
                               VALUES('VAL_CsUserCode','00000',1,0,0,'VAL_CsUserCode','VAL_factory',GETDATE(),0,0,@UpdateTag,'00000',0)";
                        tempSqlStr = JsonProcess.replaceStr(tempSqlStr, jo, null, "新建厂商");
                        cmd.CommandText = tempSqlStr;
                        cmd.ExecuteNonQuery();

                        // Repeats the name lookup, now inside the transaction, to read the new
                        // row's rec into CS. If it is still not found, CS stays empty.
                        tmpStr = JsonProcess.replaceStr(tmpStr, jo, null, "检查厂商");
                        strForDrugFac = GetResultStrinFormSQL(tmpStr, cmd);

                        if (!String.IsNullOrEmpty(strForDrugFac))
                        {
                            jo["CS"] = strForDrugFac;
                        }
                        debugLog.displayLog(strForDrugFac, "");
                    }
                }

                debugLog.displayLog(jo.ToString(), "");
                // The insert template is filled last, after every derived field (category, code,
                // Rec, manufacturer) has been set on jo.
                tmpSql = JsonProcess.replaceStr(tmpSql, jo, null, "药品首营资料创建");
                debugLog.displayLog(tmpSql, "");
                cmd.CommandText = tmpSql;

                int insertCount = 0;
                try
                {
                    insertCount = cmd.ExecuteNonQuery();
                }
                catch (Exception insertEx)
                {
                    debugLog.displayLog("创建药品首营资料异常 异常信息是：" + jo.ToString(), "");
                    throw insertEx;
                }

                // Zero affected rows is not treated as an error: the transaction is rolled back
                // and false is returned without an exception.
                if (insertCount <= 0)
                {
                    debugLog.displayLog("创建药品首营资料未创建成功 药品信息是：" + jo.ToString(), "");
                    isCreateSuccess = false;
                    tran.Rollback();
                }
                else
                {
                    isCreateSuccess = true;
                    tran.Commit();
                }

            }
            catch (Exception ex)
            {
                // Any failure inside the transaction is logged to the console, the debug log and
                // the uploaded store error log before the rollback is attempted.
                Console.WriteLine("Commit Exception Type: {0}", ex.GetType());
                Console.WriteLine("  Message: {0}", ex.Message);
                debugLog.displayLog(ex.Message, "");
                SqlProcessor.uploadStoreErrorLog("创建药品首营资料出现异常 开始回滚："+ex.Message, "proCreatDrugInfo");

                // Attempt to roll back the transaction.
                try
                {
                    // If the rollback itself fails, that failure is logged and swallowed, and the
                    // original error is still rethrown below.
                    tran.Rollback();
                }
                catch (Exception ex2)
                {
                    // This catch block will handle any errors that may have occurred
                    // on the server that would cause the rollback to fail, such as
                    // a closed connection.
                    Console.WriteLine("Rollback Exception Type: {0}", ex2.GetType());
                    Console.WriteLine("  Message: {0}", ex2.Message);
                    debugLog.displayLog(ex.Message, "");
                    SqlProcessor.uploadStoreErrorLog("创建药品首营资料回滚出现异常："+ ex.Message, "proCreatDrugInfo");
                }
                isCreateSuccess = false;
                throw new Exception(ex.Message);
            }
            finally
            {
                // Closes this method's connection on every path once the transaction has started.
                if (conn != null)
                {
                    conn.Close();
                }
            }

            if (conn != null)
            {
                conn.Close();
            }

            return isCreateSuccess;
        }

        /// <summary>
        /// Looks up the operator's typeId and the first PosId, then asks GP_CreateBillCode for a
        /// code using bill type 34. Any failure, including an opId that does not convert to Int64,
        /// switches to the computed fallback.
        /// </summary>
        private String getNewSheetIdByProcedureForQFBJ(String opId, Log debugLog)
        {
            SqlConnection sqlConn = null;
            try
            {
                //获取opId对应的typeId 和 posId
                String typeId = GetResultStrinFormSQL(String.Format("SELECT typeId from employee  where rec={0}", Convert.ToInt64(opId))).ToString();
                String posId = GetResultStrinFormSQL("SELECT Top 1 PosId from posinfo");

                // The stored connection string is stripped of its Provider entry because
                // SqlConnection does not accept that keyword.
                sqlConn = new SqlConnection(Global.getSqlConnString().Replace("Provider=SQLOLEDB;", ""));
                //创建sqlcmd对象
                SqlCommand sqlCmd = new SqlCommand();
                sqlCmd.CommandText = "[GP_CreateBillCode]";
                sqlCmd.Connection = sqlConn;
                sqlCmd.CommandType = CommandType.StoredProcedure;
                sqlCmd.Parameters.Add("@nBillId", SqlDbType.Int).Value = 0;
                sqlCmd.Parameters.Add("@nBillType", SqlDbType.Int).Value = 34;
                sqlCmd.Parameters.Add("@machineId", SqlDbType.Int).Value = 0;
                sqlCmd.Parameters.Add("@userid", SqlDbType.VarChar, 25).Value = typeId;
                sqlCmd.Parameters.Add("@PosId", SqlDbType.VarChar, 10).Value = posId;
                // The new sheet number is read back from this output parameter, which allows up to
                // 50 characters.
                sqlCmd.Parameters.Add("@szBillCode", SqlDbType.VarChar, 50).Direction = ParameterDirection.Output;
                sqlConn.Open();
                sqlCmd.ExecuteNonQuery();

                return (sqlCmd.Parameters["@szBillCode"].Value).ToString();
            }
            catch (Exception)
            {
                try
                {
                    IDbConnection conn = null;
                    IDbCommand cmd = null;

                    // The fallback takes the next number from BillIndex, then sets the MODETYPE
                    // counter for JH to that number's last 10 digits plus one. For example,
                    // JH0000000042 sets CurNo to 43, so the stored procedure's counter stays in
                    // step with the number handed out.
                    String tempNewSheetIdOld = getNewSheetIdByProcedureForQFBJNew(opId, debugLog);

                    //保证两次sheetId相同
                    String TempSql = " UPDATE  dbo.MODETYPE SET  CurNo= RIGHT('" + tempNewSheetIdOld + "',10) +1   WHERE   HeadDefault ='JH'";
                    SqlProcessor.getSqlConForOrderSync(ref conn, ref cmd);
                    cmd.CommandText = TempSql;
                    cmd.ExecuteNonQuery();
                    conn.Close();

                    return tempNewSheetIdOld;
                }
                catch (Exception e)
                {
                    debugLog.displayLog(e.Message, "");
                    // Wraps the fallback failure and keeps it as the inner exception; the finally
                    // below still closes sqlConn.
                    throw new Exception(e.Message, e);
                }
            }
            finally
            {
                if (sqlConn != null)
                {
                    sqlConn.Close();
                }
            }
        }

        /// <summary>
        /// 获取进货新单号
        /// </summary>
        public string getNewSheetIdByProcedureForQFBJNew(String opId,Log debugLog)
        {
            try
            {
                // Takes the largest numeric part of bill type 34 codes of the form JH plus digits
                // below 10,000,000, plus one. For example, JH0000000042 gives "43".
                String strForRandChkNOld = GetResultStrinFormSQL("SELECT MAX(CONVERT(INT,SUBSTRING(BillCode,3,LEN(BillCode)-2)+1))  from   BillIndex  where   billtype = 34  AND BillCode LIKE 'JH%' and  ISNUMERIC(replace(BillCode,'JH',''))=1  and    convert(bigint,replace(BillCode,'JH',''))<10000000").ToString();
                debugLog.displayLog(strForRandChkNOld, "");
                if (!String.IsNullOrEmpty(strForRandChkNOld))
                {
                    // Pads to 12 characters in total: "43" gets 12 - 2 - 2 = 8 zeros, giving
                    // JH0000000043. The query's 10,000,000 limit keeps the number to at most 8
                    // digits, so the padding count stays positive.
                    var lenInt2 = 12 - strForRandChkNOld.Length - 2;
                    String formStr1 = "JH";
                    for (int i = 0; i < lenInt2; i++)
                    {
                        formStr1 = formStr1 + "0";
                    }
                    formStr1 = formStr1 + strForRandChkNOld;
                    debugLog.displayLog(formStr1, "");
                    return formStr1;
                }
                else
                {
                    // An empty lookup result starts the series at 1.
                    return "JH0000000001";
                }
            }
            catch (Exception e)
            {
                debugLog.displayLog(e.Message, "");
                throw new Exception(e.Message, e);
            }
        }

        /// <summary>
        /// 获取TypeId所需SQL
        /// </summary>
        protected string GetTypeId(string LB)
        {
            // Builds SQL that returns LB followed by the next five-digit suffix among ptype rows
            // whose ParId is LB. For example, with LB "01" and a highest child typeId of 0100007,
            // the suffix 00007 becomes 8, padded to 00008, giving 0100008. With no children the
            // result is 0100001.
            LB = LB?.Replace("'", "''");
            return String.Format("SELECT '{0}'+ CASE WHEN COUNT(*)=0 THEN '00001' ELSE CASE when  LEN(MAX(SUBSTRING(typeId,LEN(typeId)-4,5))+1)=5 THEN '' when LEN(MAX(SUBSTRING(typeId,LEN(typeId)-4,5))+1)=4 THEN '0' when LEN(MAX(SUBSTRING(typeId,LEN(typeId)-4,5))+1)=3 THEN '00'when LEN(MAX(SUBSTRING(typeId,LEN(typeId)-4,5))+1)=2 THEN '000'when LEN(MAX(SUBSTRING(typeId,LEN(typeId)-4,5))+1)=1 THEN '0000' END + CONVERT(VARCHAR,MAX(SUBSTRING(typeId,LEN(typeId)-4,5))+1) END   FROM  dbo.ptype WHERE ParId = '{0}'", LB);
        }

        /// <summary>
        /// 获取RowInde所需SQL
        /// </summary>
        protected string GetRowIndex(string LB)
        {
            // Same padding scheme applied to RowIndex under ParId LB: a highest RowIndex of 41
            // gives 00042, and no children gives 00000.
            LB = LB?.Replace("'", "''");
            return String.Format("SELECT  CASE WHEN COUNT(*)=0 THEN '00000' ELSE CASE when LEN(MAX(RowIndex)+1)=5 THEN '' when LEN(MAX(RowIndex)+1)=4 THEN '0' when LEN(MAX(RowIndex)+1)=3 THEN '00'when LEN(MAX(RowIndex)+1)=2 THEN '000'when LEN(MAX(RowIndex)+1)=1 THEN '0000' END + CONVERT(VARCHAR,MAX(RowIndex)+1) END    FROM  dbo.ptype WHERE ParId = '{0}'", LB);
        }

        /// <summary>
        /// 获取Rec的所需SQL
        /// </summary>
        /// <returns></returns>
        protected string GetRecId() //同时也代表了药品总数+1
        {
            // Empty ptype gives MAX(Rec)+1 as NULL, which ISNULL turns into 0; otherwise the
            // result is the highest Rec plus one.
            return "SELECT  ISNULL(MAX(Rec)+1,0)  FROM dbo.ptype";
        }

        /// <summary>
        /// 生成药品编码 最新药品编码创建
        /// </summary>
        /// <returns></returns>
        protected string GetSqlforNewDrugCode(JObject jo)
        {
            //生成药品编码
            if (SysConfigRequest.Instance.SqlStrForNewDrugCode.Equals(""))
            {
                //有些药店自编药品编码以 ys开头的
                return "SELECT  CASE  WHEN COUNT(*)>0 THEN  'ys'+ CONVERT(VARCHAR,MAX(CONVERT(INT,REPLACE(UserCode, 'ys','')))+1)  ELSE 'ys1' end   FROM  ptype WHERE  UserCode LIKE 'ys%' AND  ISNUMERIC(REPLACE(UserCode,'ys','')) = 1";
            }
            else
            {
                // A configured template is filled from jo, so it can use fields set before this
                // call, such as LB and the sortId_/sortName_ entries.
                return JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForNewDrugCode, jo, null, "药品编码新建");
            }
        }

        /// <summary>
        /// 判断药品编码是否存在
        /// </summary>
        protected string CheckSameDrugCode(string barcode, string pack)
        {
            barcode = barcode?.Replace("'", "''");
            pack = pack?.Replace("'", "''");
            // Returns the usercode of a ptype row matching both the barcode and the Standard
            // column. Quotes are doubled first, and a null argument formats as an empty string.
            return String.Format("SELECT usercode  FROM dbo.ptype WHERE  BarCode = '{0}'  AND Standard = '{1}'", barcode, pack);
        }
    }
}
