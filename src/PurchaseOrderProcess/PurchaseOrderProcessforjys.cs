/*
 * Handles one store's variant of remote purchase-order processing on top of
 * PurchaseOrderProcessBase. InitDrugInfo checks an incoming drug record, copies its category sorts
 * into flat fields and gives it a drug code when it has none. On any failure it reports back over
 * the socket and returns false. The plan and temporary-order hooks number new forms as one more
 * than the largest numeric form number of their form type in T_F_Form. They store that number in
 * inherited sheet-id fields and write it onto the order JSON.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforjys : PurchaseOrderProcessBase
    {
        /// <summary>
        /// A non-empty configured query takes priority. The default takes the largest numeric
        /// drugid among ids shorter than five characters, plus one, or '1001' if there are none.
        /// For example, ids 1001 and 1002 give 1003.
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            if (SysConfigRequest.Instance.SqlStrForNewDrugCode.Equals(""))
            {
                return "SELECT iif(ISNULL(MAX(Cint(drugid))),'1001',MAX(Cint(drugid) )+1) FROM T_Sys_DrugDetail where  len(drugid)<5";
            }
            else
            {
                return SysConfigRequest.Instance.SqlStrForNewDrugCode;
            }
        }
        /// <summary>
        /// po is the same JObject as requstObj["data"], so every field set below changes the
        /// caller's request. Each failure path logs the message and sends
        /// rev_YWBACK_AppendDrugInfoResult with an empty drugCode and CommonException. It then
        /// uploads the error and returns false. The method returns true only once a non-empty
        /// drugCode is in place.
        /// </summary>
        public override bool InitDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            bool returnResult = false;
            //数据层判断是否存在该json对象
            if (requstObj == null || requstObj["data"] == null || !(requstObj["data"] is JObject))
            {
                returnResult = false;
                debugLog.displayLog("socket收到的药品首营资料信息为空", "");
                Dictionary<string, object> data = new Dictionary<string, object>()
                {
                    {"drugCode","" }
                };
                debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, "socket收到的药品首营资料信息为空",data, ResponseCode.CommonException));
                SqlProcessor.uploadStoreErrorLog("socket收到的药品首营资料信息为空", "proRemoteOrder");
                return returnResult;
            }
            JObject po = (JObject)requstObj["data"];

            debugLog.displayLog("开始进行商品属性类别列表的处理", "");
            //处理sorts,if(sortListId=1) drugstyle=sortId;处理另外sorts中的fenlei index->fenlei;jx sortName->jx
            try
            {

                // Both order-id fields are reset to empty strings before the rest of the record is
                // processed.
                po["goInnerOrderId"] = "";
                po["goOrderId"] = "";
                // If sorts is missing or is not an array of objects, the cast or loop throws and
                // the catch below reports it. sortListId 1 sets drugstyle and 2 sets FenLei, both
                // from sortId. 3 sets jx from sortName. Other ids are ignored, and a later sort
                // with the same id overwrites an earlier one.
                foreach (JObject tempSort in (JArray)po["sorts"])
                {
                    if (tempSort["sortListId"].ToString().Trim() == "1")
                    {
                        po["drugstyle"] = tempSort["sortId"].ToString();
                    }
                    else if (tempSort["sortListId"].ToString().Trim() == "2")
                    {
                        po["FenLei"] = tempSort["sortId"].ToString();
                    }
                    else if (tempSort["sortListId"].ToString().Trim() == "3")
                    {
                        po["jx"] = tempSort["sortName"].ToString();
                    }
                }

            }
            catch (Exception ex)
            {
                returnResult = false;
                string str = string.Format("新建首营属性类别列表的处理失败 错误为:{0}",ex.Message.ToString());
                debugLog.displayLog(str, "");
                Dictionary<string, object> data = new Dictionary<string, object>()
                {
                    {"drugCode","" }
                };
                debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, str,data, ResponseCode.CommonException));
                SqlProcessor.uploadStoreErrorLog(str, "proRemoteOrder");
                return returnResult;
            }
            debugLog.displayLog("商品属性类别列表的处理完成,开始生成新的drugCode", "");
            try
            {
                // The query is fetched first, so an empty configured or default SQL is reported
                // even when the request already has a drugCode.
                string sql = GetSqlforNewDrugCode();
                if (string.IsNullOrWhiteSpace(sql))
                {
                    returnResult = false;
                    string str = string.Format("新建首营获取的商品编码sql为空");
                    debugLog.displayLog(str, "");
                    Dictionary<string, object> data = new Dictionary<string, object>()
                {
                    {"drugCode","" }
                };
                    debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, str, data, ResponseCode.CommonException));
                    SqlProcessor.uploadStoreErrorLog(str, "proRemoteOrder");
                    return returnResult;
                }
                // A drugCode supplied by the sender is kept; a code is generated only when the
                // field is absent or empty.
                if (po["drugCode"] == null || po["drugCode"].ToString().Equals(""))
                {
                    string newPchNo = "";
                    // The query is passed through JsonProcess.replaceStr with po before it runs,
                    // and the logged text is the one executed.
                    sql = JsonProcess.replaceStr(sql, po, null, "药品首营新增首营药品编码");
                    debugLog.displayLog("准备生成新的drugCode, 运行的sql为: " + sql, "");
                    newPchNo = GetResultStrinFormSQL(sql);
                    if (string.IsNullOrEmpty(newPchNo))
                    {
                        // An empty query result falls back to 1001, the same starting code the
                        // default query uses.
                        newPchNo = "1001";
                    }
                    po["drugCode"] = newPchNo;
                }
                if (po["drugCode"] == null || po["drugCode"].ToString().Equals(""))
                {
                    returnResult = false;
                    string str = string.Format("新建首营获取的商品编码为空");
                    debugLog.displayLog(str, "");
                    Dictionary<string, object> data = new Dictionary<string, object>()
                {
                    {"drugCode","" }
                };
                    debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, str, data, ResponseCode.CommonException));
                    SqlProcessor.uploadStoreErrorLog(str, "proRemoteOrder");
                    return returnResult;
                }
                returnResult = true;
                debugLog.displayLog("药品首营新增首营药品编码为: " + po["drugCode"].ToString(), "");
            }
            catch (Exception ex)
            {
                returnResult = false;
                string str = string.Format("新建首营获取的商品编码出错 错误为:{0}", ex.Message.ToString());
                debugLog.displayLog(str, "");
                Dictionary<string, object> data = new Dictionary<string, object>()
                {
                    {"drugCode","" }
                };
                debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, str, data, ResponseCode.CommonException));
                SqlProcessor.uploadStoreErrorLog(str, "proRemoteOrder");               
                return returnResult;
            }

            return returnResult;
        }
        /// <summary>
        /// No extra checks are made here, so the record is always accepted.
        /// </summary>
        public override bool CheckDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            return true;
        }
        /// <summary>
        /// The type value is placed into the SQL text as formtypeID, and the query runs on the
        /// caller's command. If type 0 forms are numbered 1 to 7, this returns "8". With no forms
        /// of that type, it returns "1". Errors are logged and rethrown with the same message,
        /// wrapping the original.
        /// </summary>
        public string getNewSheetIdByProcedureForJYS(string type, IDbCommand sqlCmd, Log debuglog)
        {
            try
            {
                string sql = string.Format("Select iif(isnull(max(Cint(formnumber))),1,max(Cint(formnumber))+1) from [T_F_Form] where formtypeID={0}",type);
                string returnStr = GetResultStrinFormSQL(sql, sqlCmd);
                if (string.IsNullOrEmpty(returnStr))
                {
                    returnStr = "1";
                }
                debuglog.displayLog(returnStr, "");
                return returnStr;
            }
            catch (Exception ex)
            {
                debuglog.displayLog(ex.Message, "");
                throw new Exception(ex.Message, ex);
            }
        }
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            // Plan orders use form type 0. The new number becomes FNum, and the remark is a fixed
            // prefix followed by orderId, which must be present or ToString throws.
            pchPlanSheetId = getNewSheetIdByProcedureForJYS("0", sqlCmd, debugLog);
            jOrder["FNum"] = pchPlanSheetId;
            jOrder["remark"] = "YSB订单" + jOrder["orderId"].ToString();
        }
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            // Temporary orders use form type 1, and the number is written to FNumGet.
            pchOrdTmpSheetId = getNewSheetIdByProcedureForJYS("1", sqlCmd, debugLog);
            jOrder["FNumGet"] = pchOrdTmpSheetId;
        }

        protected override JObject getUsingTable()
        {
            // Gives the base class T_F_Form as its table, with systemtime as that table's time
            // column.
            return new JObject { { "UsingTableName", "T_F_Form" }, { "TimeColumnName", "systemtime" } };
        }
    }
}
