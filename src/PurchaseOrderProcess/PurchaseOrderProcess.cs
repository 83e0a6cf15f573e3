/*
 * Supplies per-site variants of the purchase order process, each subclass of
 * PurchaseOrderProcessBase overriding only the hooks its database needs: numbering a new purchase
 * plan or temporary order before it is written, choosing the SQL that yields the next drug code,
 * naming a table and time column, and giving default connection values. Most numbering hooks take
 * a configured SQL template from SysConfigRequest.Instance, let JsonProcess.replaceStr fill it
 * from the order JSON, run it as a scalar query and write the result back into the same JObject so
 * later steps read it. The built-in drug-code queries share one shape: take the highest existing
 * code and add one. One subclass adds intake of drug master data from a socket message and a sheet
 * counter over T_F_Form. Another replaces the temporary-order write with a summary/detail sequence
 * of four configurable statements.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data;
using System.Data.SqlTypes;
using System.Data.SqlClient;
using System.Net.Sockets;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforjy : PurchaseOrderProcessBase
    {
        /// <summary>
        /// The configured SqlStrForUpdatePchShtDetail text, after replaceStr fills it from jOrder,
        /// runs on the caller's command, and its scalar result becomes jOrder["jOrder"]. An empty
        /// result throws inside the try, so the catch wraps that message as well. The caller then
        /// gets a single exception, and jOrder is left unchanged.
        /// </summary>
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                //计算新的采购计划numbel
                string strsql = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail, jOrder, null, "获取采购计划NO");
                string jOrderNo = GetResultStrinFormSQL(strsql, sqlCmd);
                if (!string.IsNullOrEmpty(jOrderNo))
                {
                    debugLog.displayLog("取到的采购计划新单号:" + jOrderNo, "");
                    jOrder["jOrder"] = jOrderNo;
                }
                else
                {
                    throw new Exception("取到采购订单No为空");
                }

            }
            catch (System.Exception exp)
            {
                throw new Exception("取采购计划新单号出现异常,错误为: " + exp.Message.ToString());
            }
        }        
        /// <summary>
        /// A new JObject is built on every call, so a caller may modify the returned object without
        /// affecting later calls.
        /// </summary>
        protected override JObject getUsingTable()
        {
            return new JObject()
            {
                ["UsingTableName"] = "v_dj_pos12_ex_way",
                ["TimeColumnName"] = "rq"
            };
        }
        protected override string GetSqlforNewDrugCode()
        {
            // A configured query is used whenever it is non-empty; the built-in query is only a
            // fallback.
            if (string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForNewDrugCode))
            {
                // Next code inside a category prefix. Example: if the token stands for '01' and
                // the highest numeric bm is '01007', substring(bm,3,3) is '007', plus one gives 8,
                // and padding to three digits yields '01008'.
                return @"select top 1 'VAL_sortId_1'+ right('000'+cast(substring(bm,3,3)+1 as varchar),3) FROM t_bm_sp where bm_spfl ='VAL_sortId_1' and bm like 'VAL_sortId_1%' and isnumeric(bm)=1 order by bm desc";
            }
            return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }
    }
    /// <summary>
    /// Numbers plan and temporary-order sheets from its own T_F_Form counter instead of configured
    /// SQL, and turns incoming drug master data into a record with a generated drug code.
    /// </summary>
    class PurchaseOrderProcessforjyssql : PurchaseOrderProcessBase
    {
        protected override string GetSqlforNewDrugCode()
        {
            // Only an exactly empty configured string selects the built-in query; a
            // whitespace-only value is returned as is.
            if (SysConfigRequest.Instance.SqlStrForNewDrugCode.Equals(""))
            {
                // Takes the largest drugid shorter than five characters, adds one and keeps the
                // last four digits. Example: max 1234 gives '1235'. Max 9999 gives 10000, which
                // becomes '0000'. With no matching rows, ISNULL returns '1001'.
                return @"SELECT ISNULL(right('0000'+cast(MAX(drugid)+1 as varchar),4),'1001') FROM T_Sys_DrugDetail where  len(drugid)<5";
            }
            return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }
        
        /// <summary>
        /// Returns true only after the category fields are mapped and requstObj["data"] holds a
        /// non-empty drugCode. Every failure path logs, sends a rev_YWBACK_AppendDrugInfoResult
        /// reply with CommonException and an empty drugCode, uploads an error log, and returns
        /// false instead of throwing.
        /// </summary>
        public override bool InitDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            bool blret = false;
            // The payload must be a JObject under "data"; a null request, a missing key or an
            // array or value there all take this path.
            if (requstObj == null || requstObj["data"] == null || !(requstObj["data"] is JObject))
            {
                blret = false;

                debugLog.displayLog("socket收到的药品首营资料信息为空", "");
                Dictionary<string, object> otherParams = new Dictionary<string, object>
                {
                    { "drugCode", "" }
                };
                debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, "socket收到的药品首营资料信息为空", otherParams, ResponseCode.CommonException));
                
                SqlProcessor.uploadStoreErrorLog("socket收到的药品首营资料信息为空", "proRemoteOrder");
                return blret;
            }
            // This is the same object that requstObj holds, so every field set below is visible to
            // the caller through the ref parameter.
            JObject jsonfromRemote = (JObject)requstObj["data"];
            debugLog.displayLog("开始进行商品属性类别列表的处理", "");
            //商品属性类别列表的处理
            try
            {
                // Both order ids are blanked so that later SQL templates reading them get empty
                // strings rather than missing tokens.
                jsonfromRemote["goInnerOrderId"] = "";
                jsonfromRemote["goOrderId"] = "";
                // A missing "sorts" key or a non-object entry throws here, which the catch below
                // reports as a failed category step.
                foreach (JObject json in jsonfromRemote["sorts"])
                {
                    // sortListId is compared as trimmed text. Ids other than 1, 2 and 3 are
                    // ignored, and a repeated id overwrites the earlier value.
                    if (json["sortListId"].ToString().Trim() == "1")
                    {                        
                        jsonfromRemote["drugstyle"] = json["sortId"].ToString();
                    }
                    else if(json["sortListId"].ToString().Trim() == "2")
                    {
                        jsonfromRemote["FenLei"] = json["sortId"].ToString();
                    }
                    else if (json["sortListId"].ToString().Trim() == "3")
                    {
                        // Unlike lists 1 and 2, list 3 stores the category name, not its id.
                        jsonfromRemote["jx"] = json["sortName"].ToString();
                    }
                }
            }
            catch (Exception exp)
            {
                blret = false;

                string logstr = string.Format("新建首营属性类别列表的处理失败 错误为:{0}", exp.Message.ToString());
                debugLog.displayLog(logstr, "");                
                Dictionary<string, object> otherParams = new Dictionary<string, object>
                {
                    { "drugCode", "" }
                };
                debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, logstr, otherParams, ResponseCode.CommonException));

                SqlProcessor.uploadStoreErrorLog(logstr, "proRemoteOrder");
                return blret;
            }
            
            debugLog.displayLog("商品属性类别列表的处理完成,开始生成新的drugCode", "");
            //生成新的商品编码
            string sqlstr,newdrugCodel;
            try
            {
                sqlstr = GetSqlforNewDrugCode();
                // A missing query stops the intake before anything is run, so no code is invented
                // without one.
                if (string.IsNullOrWhiteSpace(sqlstr))
                {
                    blret = false;

                    string logstr2 = string.Format("新建首营获取的商品编码sql为空");
                    debugLog.displayLog(logstr2, "");
                    Dictionary<string, object> otherParams = new Dictionary<string, object>
                    {
                        { "drugCode", "" }
                    };
                    debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, logstr2, otherParams, ResponseCode.CommonException));

                    SqlProcessor.uploadStoreErrorLog(logstr2, "proRemoteOrder");
                    return blret;
                }
                else
                {
                    // A drugCode supplied by the sender is kept as it is, and no query runs;
                    // generation happens only when the field is absent or empty.
                    if (jsonfromRemote["drugCode"] == null || jsonfromRemote["drugCode"].ToString().Equals(""))
                    {
                        newdrugCodel = "";
                        // Tokens in the query are filled from the drug JSON, including the
                        // category fields mapped above.
                        sqlstr = JsonProcess.replaceStr(sqlstr, jsonfromRemote, null, "药品首营新增首营药品编码");
                        debugLog.displayLog("准备生成新的drugCode, 运行的sql为: " + sqlstr, "");
                        // This overload takes no command object, unlike the order hooks, which
                        // pass the caller's sqlCmd.
                        newdrugCodel = GetResultStrinFormSQL(sqlstr);
                        if (string.IsNullOrEmpty(newdrugCodel))
                        {
                            // An empty query result falls back to '1001', the same start value the
                            // built-in query uses through ISNULL.
                            newdrugCodel = "1001";
                        }
                        jsonfromRemote["drugCode"] = newdrugCodel;
                    }
                    if (jsonfromRemote["drugCode"] == null || jsonfromRemote["drugCode"].ToString().Equals(""))
                    {
                        blret = false;

                        string logstr2 = string.Format("新建首营获取的商品编码为空");
                        debugLog.displayLog(logstr2, "");
                        Dictionary<string, object> otherParams = new Dictionary<string, object>
                        {
                            { "drugCode", "" }
                        };
                        debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, logstr2, otherParams, ResponseCode.CommonException));

                        SqlProcessor.uploadStoreErrorLog(logstr2, "proRemoteOrder");
                        return blret;
                    }
                    // Success is set only here, after a non-empty code is known to be in the
                    // payload.
                    blret = true;
                    debugLog.displayLog("药品首营新增首营药品编码为: " + jsonfromRemote["drugCode"].ToString(), "");
                }
            }
            catch(Exception exp)
            {
                blret = false;

                string logstr = string.Format("新建首营获取的商品编码出错 错误为:{0}", exp.Message.ToString());
                debugLog.displayLog(logstr, "");
                Dictionary<string, object> otherParams = new Dictionary<string, object>
                {
                    { "drugCode", "" }
                };
                debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, logstr, otherParams, ResponseCode.CommonException));

                SqlProcessor.uploadStoreErrorLog(logstr, "proRemoteOrder");
                return blret;
            }
            return blret;
        }
        public override bool CheckDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            // No checks apply for this variant, so every payload passes.
            return true;
        }
        /// <summary>
        /// Returns the next formnumber for the given formtypeID as text, read on the caller's
        /// command.
        /// </summary>
        public string getNewSheetIdByProcedureForJYS(string type, IDbCommand sqlCmd, Log debuglog)
        {
            try
            {
                // Example: if the largest formnumber for the type is 57, the query yields 58. With
                // no rows, isnull gives 1. A formnumber that cannot convert to int makes the query
                // fail.
                string sqlstr = string.Format("Select isnull(max(convert(int,formnumber))+1,1) from [T_F_Form] where formtypeID={0}", type);
                string retstr=GetResultStrinFormSQL(sqlstr, sqlCmd);
                if (string.IsNullOrEmpty(retstr))
                {
                    // An empty result is also treated as the first sheet.
                    retstr = "1";
                }
                debuglog.displayLog(retstr, "");
                
                
                return retstr;
            }
            catch (Exception e)
            {
                debuglog.displayLog(e.Message, "");
                // The message is logged and then rethrown, with the original exception kept as the
                // inner exception.
                throw new Exception(e.Message, e);
            }
        }
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            // Type "0" is the plan counter. The number is stored both in the pchPlanSheetId field
            // and in jOrder["FNum"].
            pchPlanSheetId=getNewSheetIdByProcedureForJYS("0", sqlCmd, debugLog);
            jOrder["FNum"] = pchPlanSheetId;
            // jOrder must contain orderId, or ToString on the null token throws.
            jOrder["remark"] = "YSB订单" + jOrder["orderId"].ToString();
        }
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            // Type "1" is a separate counter, so plan and temporary-order numbers advance
            // independently.
            pchOrdTmpSheetId=getNewSheetIdByProcedureForJYS("1", sqlCmd, debugLog);
            jOrder["FNumGet"] = pchOrdTmpSheetId;
        }
        protected override JObject getUsingTable()
        {
            return new JObject()
            {
                ["UsingTableName"] = "T_F_Form",
                ["TimeColumnName"] = "systemtime"
            };
        }
    }
    /// <summary>
    /// Numbers the temporary order instead of the plan, and defaults drug codes to the next IT_ID.
    /// </summary>
    class PurchaseOrderProcessforkbyy : PurchaseOrderProcessBase
    {
        /// <summary>
        /// This variant reads SqlStrForUpdatePchShtOtherItem and runs it before the temporary
        /// order, not the plan; the result still goes to jOrder["jOrder"], and an empty result
        /// throws.
        /// </summary>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                //计算新的采购计划numbel 
                string strsql = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem, jOrder, null, "获取采购计划NO");
                string jOrderNo = GetResultStrinFormSQL(strsql, sqlCmd);
                if (!string.IsNullOrEmpty(jOrderNo))
                {
                    debugLog.displayLog("取到采购订单No为:" + jOrderNo, "");
                    jOrder["jOrder"] = jOrderNo;

                }
                else
                {
                    throw new Exception("取到采购订单No为空");
                }

            }
            catch (System.Exception exp)
            {
                throw new Exception("取采购订单No出错,错误为: " + exp.Message.ToString());
            }
        }
        protected override string GetSqlforNewDrugCode()
        {
            string sqlstr = SysConfigRequest.Instance.SqlStrForNewDrugCode;
            if (string.IsNullOrWhiteSpace(sqlstr))
            {
                // Example: a largest IT_ID of 4520 gives 4521. An empty table gives NULL.
                sqlstr = "select max(IT_ID)+1 from bd_itemdoc ";
            }
            return sqlstr;
        }
        protected override JObject getUsingTable()
        {
            return new JObject()
            {
                ["UsingTableName"] = "IM_INOUTBILL",
                ["TimeColumnName"] = "[CT]"
            };
        }

        public override JObject getDefaultDBParam()
        {
            // A host of "." refers to the local default SQL Server instance.
            return new JObject()
            {
                ["host"] = ".",
                ["user"] = "sa",
                ["pw"] = ""
            };
        }
    }
    /// <summary>
    /// Only the plan numbering hook is overridden.
    /// </summary>
    class PurchaseOrderProcessforkf : PurchaseOrderProcessBase
    {
        /// <summary>
        /// Same numbering as PurchaseOrderProcessforjy.BeforePchPlan: the configured
        /// SqlStrForUpdatePchShtDetail result goes to jOrder["jOrder"], and an empty result throws.
        /// </summary>
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                //计算新的采购计划numbel
                string strsql = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail, jOrder, null, "获取采购计划NO");
                string jOrderNo = GetResultStrinFormSQL(strsql, sqlCmd);
                if (!string.IsNullOrEmpty(jOrderNo))
                {
                    debugLog.displayLog("取到的采购计划新单号:" + jOrderNo, "");
                    jOrder["jOrder"] = jOrderNo;

                }
                else
                {
                    throw new Exception("取到采购订单No为空");
                }

            }
            catch (System.Exception exp)
            {
                throw new Exception("取采购计划新单号出现异常,错误为: " + exp.Message.ToString());
            }
        }
        protected override JObject getUsingTable()
        {
            // Both names are empty strings for this variant.
            return new JObject()
            {
                ["UsingTableName"] = "",
                ["TimeColumnName"] = ""
            };
        }
    }
    class PurchaseOrderProcessforkwgy : PurchaseOrderProcessBase
    {
        /// <summary>
        /// Same flow as PurchaseOrderProcessforkbyy.BeforeOrdTmp, using
        /// SqlStrForUpdatePchShtOtherItem before the temporary order.
        /// </summary>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                //计算新的采购计划numbel
                string strsql = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem, jOrder, null, "获取采购计划NO");
                string jOrderNo = GetResultStrinFormSQL(strsql, sqlCmd);
                if (!string.IsNullOrEmpty(jOrderNo))
                {
                    debugLog.displayLog("取到采购订单No为:" + jOrderNo, "");
                    jOrder["jOrder"] = jOrderNo;

                }
                else
                {
                    throw new Exception("取到采购订单No为空");
                }

            }
            catch (System.Exception exp)
            {
                throw new Exception("取采购订单No出错,错误为: " + exp.Message.ToString());
            }
        }
        protected override string GetSqlforNewDrugCode()
        {
            string sqlstr = SysConfigRequest.Instance.SqlStrForNewDrugCode;
            // No built-in query exists here. An unset or blank setting comes back as an empty
            // string, never null, so the check in InitDrugInfo treats it as missing.
            if (string.IsNullOrWhiteSpace(sqlstr))
            {
                sqlstr = "";
            }
            return sqlstr;
        }
        protected override JObject getUsingTable()
        {
            return new JObject()
            {
                ["UsingTableName"] = "lsd2",
                ["TimeColumnName"] = "[操作日期]"
            };
        }

        public override JObject getDefaultDBParam()
        {
            return new JObject()
            {
                ["host"] = ".",
                ["user"] = "sa",
                ["pw"] = ""
            };
        }
    }
    class PurchaseOrderProcessforkyql : PurchaseOrderProcessBase
    {
        /// <summary>
        /// Same plan numbering as PurchaseOrderProcessforjy.BeforePchPlan.
        /// </summary>
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                //计算新的采购计划numbel
                string strsql = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail, jOrder, null, "获取采购计划NO");
                string jOrderNo = GetResultStrinFormSQL(strsql, sqlCmd);
                if (!string.IsNullOrEmpty(jOrderNo))
                {
                    debugLog.displayLog("取到的采购计划新单号:" + jOrderNo, "");
                    jOrder["jOrder"] = jOrderNo;

                }
                else
                {
                    throw new Exception("取到采购订单No为空");
                }

            }
            catch (System.Exception exp)
            {
                throw new Exception("取采购计划新单号出现异常,错误为: " + exp.Message.ToString());
            }
        }
        protected override JObject getUsingTable()
        {
            return new JObject()
            {
                ["UsingTableName"] = "ld.j_ckd",
                ["TimeColumnName"] = "ckrq"
            };
        }
        protected override string GetSqlforNewDrugCode()
        {
            if (string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForNewDrugCode))
            {
                // Joins the category's jxdm prefix to the next five-digit suffix after a
                // two-character prefix. Example: prefix 'AB' and top id 'AB00042' take '00042',
                // add one and pad to '00043', giving 'AB00043'.
                return @"select (select cast(jxdm  as varchar) from ld.t_code_yd  where cp_no='VAL_sortId_1')+(select top 1 right('00000'+cast(substring(id,3,5)+1 as varchar),5) from  ld.t_code_cp where cp_no='VAL_sortId_1' and id like (select jxdm from ld.t_code_yd  where cp_no='VAL_sortId_1')+'%' order by id desc)";
            }
            return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }
    }
    /// <summary>
    /// Numbers the temporary order from the plan-detail setting and writes it through four optional
    /// statements.
    /// </summary>
    class PurchaseOrderProcessforlj : PurchaseOrderProcessBase
    {
        
        /// <summary>
        /// Unlike the other temporary-order hooks, this one reads SqlStrForUpdatePchShtDetail; the
        /// result still goes to jOrder["jOrder"].
        /// </summary>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                //计算新的采购计划numbel
                string strsql = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail, jOrder, null, "获取采购计划NO");
                string jOrderNo = GetResultStrinFormSQL(strsql, sqlCmd);
                if (!string.IsNullOrEmpty(jOrderNo))
                {
                    debugLog.displayLog("取到的采购计划新单号:" + jOrderNo, "");
                    jOrder["jOrder"] = jOrderNo;

                }
                else
                {
                    throw new Exception("取到采购订单No为空");
                }

            }
            catch (System.Exception exp)
            {
                throw new Exception("取采购计划新单号出现异常,错误为: " + exp.Message.ToString());
            }
        }
        /// <summary>
        /// Runs, in order, the summary insert, then for each detail its insert and update, then the
        /// summary update. Any statement whose configured text is empty is skipped. The first
        /// failure throws with the SQL text attached, and statements already executed are not
        /// undone here.
        /// </summary>
        public override int proOrderInsertForPchOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            string sqlstrSumIn = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpOrder;
            string sqlstrdetailIn = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpDetail;
            string sqlstrSumUp = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpOrder;
            string sqlstrdetailUp = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpDetail;
            //替换
            string tempsqlstrSumIn = sqlstrSumIn;
            string tempsqldetailIn = sqlstrdetailIn;
            string tempsqldetailUp = sqlstrdetailUp;
            string tempsqlstrSumUp = sqlstrSumUp;

            // The explicit cast throws if orderId is missing or not numeric, before any statement
            // runs.
            int orderId = (int)jOrder["orderId"];

            // The return value is the affected-row count of the last insert executed: the summary
            // insert or the final detail insert. It is 0 when neither runs.
            int iret = 0;
            if (!string.IsNullOrEmpty(sqlstrSumIn))
            {
                tempsqlstrSumIn = JsonProcess.replaceStr(tempsqlstrSumIn, jOrder, null, "采购记录 汇总插入");
                try
                {
                    iret = SqlProcessor.ExecuteCommd(tempsqlstrSumIn, sqlCmd);
                }
                catch (System.Exception ex)
                {
                    debugLog.displayLog("插入采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "[异常]");
                    throw new Exception("插入采购记录汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" +
                                                       tempsqlstrSumIn);
                }
                // Restoring the raw template after each use lets the next replaceStr start from
                // the unfilled tokens rather than an already filled statement.
                tempsqlstrSumIn = sqlstrSumIn;
            }
            // Each detail is filled together with the order, so a template can mix order and line
            // values. A missing details key throws here.
            foreach (JObject jdetail in jOrder["details"])
            {
                // drugCode is used only in log and error text, but a detail without it throws on
                // ToString.
                string drugCode = jdetail["drugCode"].ToString();
                if (!string.IsNullOrEmpty(sqlstrdetailIn))
                {
                    tempsqldetailIn = JsonProcess.replaceStr(tempsqldetailIn, jOrder, jdetail, "采购记录 明细插入");
                    try
                    {
                        iret = SqlProcessor.ExecuteCommd(tempsqldetailIn, sqlCmd);
                    }
                    catch (System.Exception ex)
                    {
                        debugLog.displayLog("插入采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("插入采购记录明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" +
                                                           tempsqldetailIn);
                    }
                    // The detail template is reset for the next line; without this, the second
                    // detail would reuse the first one's values.
                    tempsqldetailIn = sqlstrdetailIn;
                }
                if (!string.IsNullOrEmpty(sqlstrdetailUp))
                {
                    tempsqldetailUp = JsonProcess.replaceStr(tempsqldetailUp, jOrder, jdetail, "采购记录 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(tempsqldetailUp, sqlCmd);
                    }
                    catch (System.Exception ex)
                    {
                        debugLog.displayLog("更新采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("更新采购记录明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + tempsqldetailUp);
                    }
                    tempsqldetailUp = sqlstrdetailUp;
                }
            }
            // The summary update runs once, after all details, so it can depend on the rows
            // inserted above.
            if (!string.IsNullOrEmpty(sqlstrSumUp))
            {
                tempsqlstrSumUp = JsonProcess.replaceStr(tempsqlstrSumUp, jOrder, null, "采购记录 汇总更新");
                try
                {
                    SqlProcessor.ExecuteCommd(tempsqlstrSumUp, sqlCmd);
                }
                catch (System.Exception ex)
                {
                    debugLog.displayLog("更新采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "[异常]");
                    throw new Exception("更新采购记录汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" +
                                                       tempsqlstrSumUp);
                }
                tempsqlstrSumUp = sqlstrSumUp;
            }
            return iret;
        }
        protected override JObject getUsingTable()
        {
            return new JObject()
            {
                ["UsingTableName"] = "",
                ["TimeColumnName"] = ""
            };
        }
        protected override string GetSqlforNewDrugCode()
        {
            string sqlstr = SysConfigRequest.Instance.SqlStrForNewDrugCode;
            if (string.IsNullOrWhiteSpace(sqlstr))
            {
                // Example: the highest six-character 货号 of '100235' yields 100236.
                sqlstr = "select top 1 货号 +1 from 商品清单  where len(货号)=6 order by 货号 desc";
            }
            return sqlstr;
        }
    }
    /// <summary>
    /// Numbers the plan from configured SQL and defaults drug codes to the next numeric 代码.
    /// </summary>
    class PurchaseOrderProcessforlqg : PurchaseOrderProcessBase
    {
        /// <summary>
        /// Same plan numbering as PurchaseOrderProcessforjy.BeforePchPlan.
        /// </summary>
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                //计算新的采购计划numbel 
                string strsql = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail, jOrder, null, "获取采购计划NO");
                string jOrderNo = GetResultStrinFormSQL(strsql, sqlCmd);
                if (!string.IsNullOrEmpty(jOrderNo))
                {
                    debugLog.displayLog("取到的采购计划新单号:" + jOrderNo, "");
                    jOrder["jOrder"] = jOrderNo;
                }
                else
                {
                    throw new Exception("取到采购订单No为空");
                }
            }
            catch (System.Exception exp)
            {
                throw new Exception("取采购计划新单号出现异常,错误为: " + exp.Message.ToString());
            }
        }
        protected override JObject getUsingTable()
        {
            return new JObject()
            {
                ["UsingTableName"] = "零售单",
                ["TimeColumnName"] = "时间"
            };
        }

        protected override string GetSqlforNewDrugCode()
        {
            if (string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForNewDrugCode))
            {
                // Only codes that isnumeric accepts are counted. Example: a largest code of 3007
                // gives 3008.
                return @"select max(代码)+1 from 存货 where isnumeric(代码)=1";
            }
            return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }
    }
}
