/*
 * Handles new-drug setup and document numbering for a SQL Server schema built around t_item_info
 * and t_cg_* tables. InitDrugInfo copies the sort categories into flat fields, assigns a new item
 * number and, when none was supplied, generates a drugCode; every failure sends an error reply and
 * logs it. CheckDrugInfo passes only when the duplicate query finds nothing. BeforeOrdTmp and
 * BeforePchTrans fetch daily "PO"/"PI" sheet numbers through getNewSheetIdByProcedureForSiTuo.
 * They store these numbers in inherited fields and in jOrder.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;

namespace StoreManager.PurchaseOrderProcess
{
    /// <summary>
    /// 采购处理
    /// </summary>
    internal class PurchaseOrderProcessforyt : PurchaseOrderProcessBase
    {
        /// <summary>
        /// Returns one more than the largest numeric item_no, or 1 when no numeric item_no exists;
        /// for example, numeric values 5 and 12 give 13.
        /// </summary>
        public string GetNewDrugCode()
        {
            string sql = "SELECT ISNULL(MAX(convert(int,item_no))+1,1)  FROM t_item_info where ISNUMERIC(item_no)=1 ";
            return GetResultStrinFormSQL(sql);
        }


        /// <summary>
        /// The default gives 'ys' plus one more than the largest number after 'ys' in item_subno,
        /// or 'ys1' when there is none; for example, ys7 and ys12 give ys13. A whitespace-only
        /// configured value is returned unchanged.
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            if (string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForNewDrugCode))
            {
                return "SELECT  CASE  WHEN COUNT(*)>0 THEN  'ys'+ CONVERT(VARCHAR,MAX(CONVERT(INT,REPLACE(item_subno, 'ys','')))+1)  ELSE 'ys1' end   FROM  t_item_info WHERE  item_subno LIKE 'ys%'";
            }
            return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }



        /// <summary>
        /// //药品首营，来自医药工业，根据企业端需求生成药品编码规则
        /// </summary>
        /// <returns></returns>
        public override bool InitDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            bool runStaus = false;
            // On a missing or non-object data node, sends a rev_YWBACK_AppendDrugInfoResult reply
            // with an empty drugCode, logs the error and returns false.
            if (requstObj == null || requstObj["data"] == null || !(requstObj["data"] is JObject))
            {
                runStaus = false;
                debugLog.displayLog("socket收到的药品首营资料信息为空", "");
                Dictionary<string, object> argument = new Dictionary<string, object>();
                argument["drugCode"] = "";
                debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, "socket收到的药品首营资料信息为空", argument, ResponseCode.CommonException));
                SqlProcessor.uploadStoreErrorLog("socket收到的药品首营资料信息为空", "proRemoteOrder");
                return runStaus;
            }

            JObject objOrderId = (JObject)requstObj["data"];

            debugLog.displayLog("开始进行商品属性类别列表的处理", "");

            //将商品属性类别列表里的内容复制到对应的具体字段
            try
            {
                // Both order-id fields are reset to empty strings before any other step.
                objOrderId["goInnerOrderId"] = "";
                objOrderId["goOrderId"] = "";

                // This first pass maps sortListId 1, 2 and 3 to LB, SX and supNo. A missing sorts
                // array or key throws here, and the catch below turns that into a failure reply.
                foreach (JObject sortobj in (JArray)objOrderId["sorts"])
                {
                    if (sortobj["sortListId"].ToString().Trim() == "1")
                    {
                        objOrderId["LB"] = sortobj["sortId"].ToString();
                    }
                    else if (sortobj["sortListId"].ToString().Trim() == "2")
                    {
                        objOrderId["SX"] = sortobj["sortId"].ToString();
                    }
                    else if (sortobj["sortListId"].ToString().Trim() == "3")
                    {
                        objOrderId["supNo"] = sortobj["sortId"].ToString();
                    }
                }

                if (objOrderId["sorts"] is JArray)
                {
                    JArray sortObjArray = objOrderId["sorts"] as JArray;
                    for (int i = 0, len = sortObjArray.Count; i < len; i++)
                    {
                        if (sortObjArray[i] == null)
                        {
                            throw new Exception(string.Format("sorts[{0}]为空", i));
                        }
                        if (sortObjArray[i]["sortListId"] == null)
                        {
                            throw new Exception(string.Format("sorts[{0}][sortListId]为空", i));
                        }
                        if (sortObjArray[i]["sortId"] == null)
                        {
                            throw new Exception(string.Format("sorts[{0}][sortId]为空", i));
                        }
                        if (sortObjArray[i]["sortName"] == null)
                        {
                            throw new Exception(string.Format("sorts[{0}][sortName]为空", i));
                        }
                        // Adds sortId_<listId> and sortName_<listId>; for example, sortListId 2
                        // with sortId "B" sets sortId_2 to "B", so later SQL placeholders can use
                        // it.
                        objOrderId["sortId_" + objOrderId["sorts"][i]["sortListId"]] = objOrderId["sorts"][i]["sortId"].ToString();
                        objOrderId["sortName_" + objOrderId["sorts"][i]["sortListId"]] = objOrderId["sorts"][i]["sortName"].ToString();
                    }
                }
                else
                {
                    throw new Exception("药品新建首营数据中sorts为空或不能转换为数组");
                }
            }
            catch (Exception ex)
            {
                runStaus = false;
                string logMess = string.Format("新建首营属性类别列表的处理失败 错误为:{0}", ex.Message.ToString());
                debugLog.displayLog(logMess, "");
                Dictionary<string, object> argument = new Dictionary<string, object>();
                argument["drugCode"] = "";
                debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, logMess, argument, ResponseCode.CommonException));
                SqlProcessor.uploadStoreErrorLog(logMess, "proRemoteOrder");
                return runStaus;
            }

            debugLog.displayLog("商品属性类别列表的处理完成,开始生成新的drugCode", "");

            try
            {
                //生成新的商品编码             
                objOrderId["itemNo"] = GetNewDrugCode();
                string sql = GetSqlforNewDrugCode();

                // A configured value of only whitespace passes GetSqlforNewDrugCode's check but is
                // stopped here.
                if (string.IsNullOrWhiteSpace(sql))
                {
                    runStaus = false;
                    string logMess = string.Format("新建首营获取的商品编码sql为空");
                    debugLog.displayLog(logMess, "");
                    Dictionary<string, object> argument = new Dictionary<string, object>();
                    argument["drugCode"] = "";
                    debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, logMess, argument, ResponseCode.CommonException));
                    SqlProcessor.uploadStoreErrorLog(logMess, "proRemoteOrder");
                    return runStaus;
                }

                // A code is generated only when the caller left drugCode missing or empty; a
                // supplied code is kept as it is.
                if (objOrderId["drugCode"] == null || objOrderId["drugCode"].ToString().Equals(""))
                {
                    string newCode = "";
                    sql = JsonProcess.replaceStr(sql, objOrderId, null, "药品首营新增首营药品编码");
                    debugLog.displayLog("准备生成新的drugCode, 运行的sql为: " + sql, "");
                    newCode = GetResultStrinFormSQL(sql);
                    objOrderId["drugCode"] = newCode;
                }

                // This catches a generated code that came back empty; it sends the same failure
                // reply as the other steps.
                if (objOrderId["drugCode"] == null || objOrderId["drugCode"].ToString().Equals(""))
                {
                    runStaus = false;
                    string logMess = string.Format("新建首营获取的商品编码为空");
                    debugLog.displayLog(logMess, "");
                    Dictionary<string, object> argument = new Dictionary<string, object>();
                    argument["drugCode"] = "";
                    debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, logMess, argument, ResponseCode.CommonException));
                    SqlProcessor.uploadStoreErrorLog(logMess, "proRemoteOrder");
                    return runStaus;
                }

                // The success path sends no reply here; only the failure paths answer with
                // rev_YWBACK_AppendDrugInfoResult.
                runStaus = true;
                debugLog.displayLog("药品首营新增首营药品编码为: " + objOrderId["drugCode"].ToString(), "");

            }
            catch (Exception ex)
            {
                runStaus = false;
                string logMess = string.Format("新建首营获取的商品编码出错 错误为:{0}", ex.Message.ToString());
                debugLog.displayLog(logMess, "");
                Dictionary<string, object> argument = new Dictionary<string, object>();
                argument["drugCode"] = "";
                debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, logMess, argument, ResponseCode.CommonException));
                SqlProcessor.uploadStoreErrorLog(logMess, "proRemoteOrder");
                return runStaus;
            }
            return runStaus;
        }


        /// <summary>
        /// 查询是否允许更新数据
        /// </summary>
        /// <returns></returns>
        public override bool CheckDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            bool runStaus = false;
            debugLog.displayLog("药品首营开始查重", "");
            // These reads sit outside the try, so a missing data or drugCode ends the call with an
            // exception instead of a reply.
            JObject orderObj = (JObject)requstObj["data"];
            Dictionary<string, object> argument = new Dictionary<string, object>();
            argument["drugCode"] = orderObj["drugCode"].ToString();

            try
            {
                string selSpec = SysConfigRequest.Instance.SqlStrForDrugInfoCode;
                
                // An empty setting, or one equal to the item_subno lookup text, is replaced by a
                // lookup on barcode and pack size.
                if(string.IsNullOrEmpty(selSpec) || selSpec.Trim()== "SELECT *  FROM  t_item_info WHERE  item_subno ='VAL_drugCode'")
                {
                    selSpec = "SELECT item_barcode  FROM  t_item_info WHERE  item_barcode ='VAL_barCode' and item_size = 'VAL_pack'";
                }

                //根据前端上传的药品编码规格在数据库里查询
                selSpec = JsonProcess.replaceStr(selSpec, orderObj, null, "药品编码查询");
                debugLog.displayLog("药品首营查重sql语句" + selSpec, "");

                // Any non-empty result counts as a duplicate and returns false without sending a
                // reply. Only exceptions send a reply, with code 4003.
                if (!string.IsNullOrEmpty(GetResultStrinFormSQL(selSpec)))
                {
                    runStaus = false;
                }
                else
                {
                    debugLog.displayLog("药品首营查重通过,没有该重复编码", "");
                    runStaus = true;
                }
            }
            catch (Exception ex)
            {
                runStaus = false;
                debugLog.displayLog("查询药品编码是否存在发现异常 异常信息是：" + ex.Message, "");
                debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, "创建药品首营资料失败", argument, 4003));
                SqlProcessor.uploadStoreErrorLog("查询药品编码出现异常：" + ex.Message, "proCreatDrugInfo");
            }
            return runStaus;

        }

        /// <summary>
        /// "PO" reads t_cg_order_master, and any other type reads t_cg_in_master. The number is the
        /// prefix, then "000", then yyMMdd (the last six digits of style 112), then a four-digit
        /// sequence. That sequence is one more than the largest last-four digits among sheet_no
        /// values containing today's yyMMdd, padded by its length, or 0001 when there are none; for
        /// example, 0041 becomes 0042.
        /// </summary>
        public string getNewSheetIdByProcedureForSiTuo(string type, IDbCommand dbc, Log debuglog)
        {
            String result;
            string returnValue;
            try
            {

                if (type == "PO")
                {
                    result = "SELECT 'PO' + '000' + RIGHT(CONVERT(VARCHAR, GETDATE(), 112), 6) + CASE WHEN COUNT(*)>0 THEN   CASE when LEN(CONVERT(INT,MAX(RIGHT(sheet_no,4)))+1) = 1 THEN '000' when LEN(CONVERT(INT,MAX(RIGHT(sheet_no,4)))+1) = 2 THEN '00' when LEN(CONVERT(INT,MAX(RIGHT(sheet_no,4)))+1) = 3 THEN '0' when LEN(CONVERT(INT,MAX(RIGHT(sheet_no,4)))+1) = 4 THEN '' END  +CONVERT(VARCHAR,MAX(RIGHT(sheet_no,4))+1)  ELSE '0001' END   FROM  t_cg_order_master WHERE  sheet_no  LIKE '%' +RIGHT(CONVERT(VARCHAR, GETDATE(), 112), 6)+'%'";
                    returnValue = GetResultStrinFormSQL(result, dbc);
                    debuglog.displayLog(returnValue, "");
                    return returnValue;
                }
                else
                {
                    result = "SELECT 'PI' + '000' + RIGHT(CONVERT(VARCHAR, GETDATE(), 112), 6) + CASE WHEN COUNT(*)>0 THEN   CASE when LEN(CONVERT(INT,MAX(RIGHT(sheet_no,4)))+1) = 1 THEN '000' when LEN(CONVERT(INT,MAX(RIGHT(sheet_no,4)))+1) = 2 THEN '00' when LEN(CONVERT(INT,MAX(RIGHT(sheet_no,4)))+1) = 3 THEN '0' when LEN(CONVERT(INT,MAX(RIGHT(sheet_no,4)))+1) = 4 THEN '' END  +CONVERT(VARCHAR,MAX(RIGHT(sheet_no,4))+1)  ELSE '0001' END   FROM  t_cg_in_master WHERE  sheet_no  LIKE '%' +RIGHT(CONVERT(VARCHAR, GETDATE(), 112), 6)+'%'";
                    returnValue = GetResultStrinFormSQL(result, dbc);
                    debuglog.displayLog(returnValue, "");
                    return returnValue;
                }
            }
            catch (Exception ex)
            {

                debuglog.displayLog(ex.Message, "");
                // Rethrows with the same message and keeps the original exception as the inner
                // exception.
                throw new Exception(ex.Message, ex);
            }

        }

        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            // The number is kept in the inherited pchOrdTmpSheetId and also in jOrder["POId"].
            pchOrdTmpSheetId = getNewSheetIdByProcedureForSiTuo("PO", sqlCmd, debugLog);
            jOrder["POId"] = pchOrdTmpSheetId;
        }
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            // The number is kept in the inherited pchTransSheetId and also in jOrder["PIId"].
            pchTransSheetId = getNewSheetIdByProcedureForSiTuo("PI", sqlCmd, debugLog);
            jOrder["PIId"] = pchTransSheetId;
        }

        /// <summary>
        /// Names t_pos_sale_master with sale_time as the table and time column returned by
        /// getUsingTable.
        /// </summary>
        protected override JObject getUsingTable()
        {
            //返回表名和时间字段
            return new JObject
            {
                ["UsingTableName"] = "t_pos_sale_master",
                ["TimeColumnName"] = "sale_time"
            };
        }
        
    }
}
