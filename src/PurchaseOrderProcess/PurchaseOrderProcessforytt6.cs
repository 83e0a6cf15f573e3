/*
 * Prepares incoming first-time drug records and issues new sheet numbers for one store database
 * layout, overriding steps of PurchaseOrderProcessBase. InitDrugInfo maps the sort list onto flat
 * fields of the request's data object and assigns itemNo from GetNewDrugCode. When drugCode is
 * absent, it fills drugCode from the template that GetSqlforNewDrugCode supplies. CheckDrugInfo
 * then reads that drugCode and looks for an existing item with the same barcode and pack. Each
 * InitDrugInfo failure sends the same rev_YWBACK_AppendDrugInfoResult reply with an empty
 * drugCode, uploads an error log and returns false. BeforeOrdTmp and BeforePchTrans build PO and
 * PI numbers on the caller's command and store them both in the inherited fields and on jOrder.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforytt6 : PurchaseOrderProcessBase
    {
        /// <summary>
        /// Returns one more than the largest purely numeric item_no, or 1 when none is numeric,
        /// because MAX over no rows is NULL and ISNULL replaces it. With item_no values 7, 12 and
        /// A3, only 7 and 12 pass ISNUMERIC, so the result is 13.
        /// </summary>
        public string GetNewDrugCode()
        {
            string sql = "SELECT ISNULL(MAX(convert(int,item_no))+1,1)  FROM t_item_info where ISNUMERIC(item_no)=1 ";
            return GetResultStrinFormSQL(sql);
        }
        /// <summary>
        /// Uses the configured SQL when it is set. The default finds item_subno values starting
        /// with ys, strips ys, takes the largest integer and adds one, so ys9 and ys12 give ys13.
        /// When nothing matches, it gives ys1.
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            if (string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForNewDrugCode))
            {
                return "SELECT  CASE  WHEN COUNT(*)>0 THEN  'ys'+ CONVERT(VARCHAR,MAX(CONVERT(INT,REPLACE(item_subno, 'ys','')))+1)  ELSE 'ys1' end   FROM  t_item_info WHERE  item_subno LIKE 'ys%'";
            }
            return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }

        public override bool InitDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            bool ret = false;
            // Rejects a missing request, and a data member that is absent or not a JSON object,
            // because every later step reads and writes fields on that object.
            if (requstObj == null || requstObj["data"] == null || !(requstObj["data"] is JObject))
            {
                ret = false;
                debugLog.displayLog("socket收到的药品首营资料信息为空", "");
                Dictionary<string, object> orderinfo = new Dictionary<string, object>();
                orderinfo["drugCode"] =  "";
                debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, "socket收到的药品首营资料信息为空", orderinfo, ResponseCode.CommonException));
                SqlProcessor.uploadStoreErrorLog("socket收到的药品首营资料信息为空", "proRemoteOrder");
                return ret;
            }
            // jChild is the same object held inside requstObj, so every field written below is
            // visible to the caller through the ref argument.
            JObject jChild = (JObject)requstObj["data"];
            debugLog.displayLog("开始进行商品属性类别列表的处理", "");
            try
            {
                // Both order id fields are blanked on every call, whatever the request carried.
                jChild["goInnerOrderId"] = "";
                jChild["goOrderId"] = "";
                // Each entry's sortListId picks the target field: 1 goes to LB, 2 to SX and 3 to
                // supNo. Other ids are ignored, and a later entry with the same id overwrites an
                // earlier one. A missing sorts member makes the loop throw, and the catch below
                // reports that as a failure.
                foreach (JObject item in (JArray)jChild["sorts"])
                {
                    if (item["sortListId"].ToString().Trim() == "1")
                    {
                        jChild["LB"] = item["sortId"].ToString();
                    }
                    else if (item["sortListId"].ToString().Trim() == "2")
                    {
                        jChild["SX"] = item["sortId"].ToString();
                    }
                    else if (item["sortListId"].ToString().Trim() == "3")
                    {
                        jChild["supNo"] = item["sortId"].ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                ret = false;
                string exceptionstr = string.Format("新建首营属性类别列表的处理失败 错误为:{0}", ex.Message.ToString());
                debugLog.displayLog(exceptionstr, "");
                Dictionary<string, object> orderinfo = new Dictionary<string, object>();
                orderinfo["drugCode"] = "";
                debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, exceptionstr, orderinfo, ResponseCode.CommonException));
                SqlProcessor.uploadStoreErrorLog(exceptionstr, "proRemoteOrder");
                return ret;
            }
            debugLog.displayLog("商品属性类别列表的处理完成,开始生成新的drugCode", "");


            try
            {//商品编码
                // itemNo is regenerated from the numeric item_no sequence on every call, even when
                // the request already supplies a drugCode.
                jChild["itemNo"] = GetNewDrugCode();
                string sql = GetSqlforNewDrugCode();
                // A blank template fails the call even when drugCode is already present, because
                // this check runs before the drugCode test.
                if (string.IsNullOrWhiteSpace(sql))
                {
                    ret = false;
                    string exceptionstr = string.Format("新建首营获取的商品编码sql为空");
                    debugLog.displayLog(exceptionstr, "");
                    Dictionary<string, object> orderinfo = new Dictionary<string, object>();
                    orderinfo["drugCode"] = "";
                    debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, exceptionstr, orderinfo, ResponseCode.CommonException));
                    SqlProcessor.uploadStoreErrorLog(exceptionstr, "proRemoteOrder");
                    return ret;
                }
                if (jChild["drugCode"] == null || jChild["drugCode"].ToString().Equals(""))//药品编码
                {
                    string drugCode = "";
                    // Placeholders are filled from jChild after the sort mapping above, so LB, SX
                    // and supNo are already on the object when the template is filled.
                    sql = JsonProcess.replaceStr(sql, jChild, null, "药品首营新增首营药品编码");
                    debugLog.displayLog("准备生成新的drugCode, 运行的sql为: " + sql, "");
                    drugCode = GetResultStrinFormSQL(sql);
                    jChild["drugCode"] = drugCode;
                }
                // Checked again because the query can return an empty string. A drugCode supplied
                // by the caller passes here unchanged.
                if (jChild["drugCode"] == null || jChild["drugCode"].ToString().Equals(""))
                {
                    ret = false;
                    string exceptionstr = string.Format("新建首营获取的商品编码为空");
                    debugLog.displayLog(exceptionstr, "");
                    Dictionary<string, object> orderinfo = new Dictionary<string, object>();
                    orderinfo["drugCode"] = "";
                    debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, exceptionstr, orderinfo, ResponseCode.CommonException));
                    SqlProcessor.uploadStoreErrorLog(exceptionstr, "proRemoteOrder");
                    return ret;
                }
                ret = true;
                debugLog.displayLog("药品首营新增首营药品编码为: " + jChild["drugCode"].ToString(), "");
            }
            catch (Exception ex)
            {
                ret = false;
                string exceptionstr = string.Format("新建首营获取的商品编码出错 错误为:{0}", ex.Message.ToString());
                debugLog.displayLog(exceptionstr, "");
                Dictionary<string, object> orderinfo = new Dictionary<string, object>();
                orderinfo["drugCode"] = "";
                debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, exceptionstr, orderinfo, ResponseCode.CommonException));
                SqlProcessor.uploadStoreErrorLog(exceptionstr, "proRemoteOrder");
                return ret;
            }
            return ret;
        }

        public override bool CheckDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            bool ret = false;
            debugLog.displayLog("药品首营开始查重", "");
            // data and its drugCode are read before the try, so this step needs InitDrugInfo to
            // have filled them. If either is missing, the exception goes to the caller and no
            // reply is sent.
            JObject jChild = (JObject)requstObj["data"];

            Dictionary<string, object> orderinfo = new Dictionary<string, object>();
            orderinfo["drugCode"] = jChild["drugCode"].ToString();

            try
            {
                string qrydrugsql = SysConfigRequest.Instance.SqlStrForDrugInfoCode;
                // Falls back to a lookup by barcode plus pack when the setting is empty or equals
                // exactly the item_subno query text shown. Any other configured text is used as it
                // stands.
                if (string.IsNullOrEmpty(qrydrugsql) || (qrydrugsql.Trim() == "SELECT *  FROM  t_item_info WHERE  item_subno ='VAL_drugCode'"))
                {
                    qrydrugsql = "SELECT item_barcode  FROM  t_item_info WHERE  item_barcode ='VAL_barCode' and item_size = 'VAL_pack'";
                }
                qrydrugsql = JsonProcess.replaceStr(qrydrugsql, jChild, null, "药品编码查询");
                debugLog.displayLog("药品首营查重sql语句" + qrydrugsql, "");
                string queryResult = GetResultStrinFormSQL(qrydrugsql);


                // A non-empty first value means a matching item exists, so the method returns
                // false without sending a reply. Only an exception sends one, with code 4003 and
                // the current drugCode.
                if (!string.IsNullOrEmpty(queryResult))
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
                debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, "创建药品首营资料失败", orderinfo, 4003));
                SqlProcessor.uploadStoreErrorLog("查询药品编码出现异常：" + ex.Message, "proCreatDrugInfo");
            }
            return ret;

        }

        //获取新单号通过存储过程
        public string getNewSheetIdByProcedureForSiTuo(string type, IDbCommand dbc, Log debuglog)
        {
            //查询单号
            string sql;
            try
            {

                // PO reads the order master table, and any other type builds a PI number from the
                // inbound master. The number is the prefix, then 000, then the last six digits of
                // the style-112 date, then a four-digit sequence. The sequence is the largest last
                // four of the sheet_no values containing today's six digits, plus one and
                // left-padded: a maximum ending in 0041 gives 0042, and no match gives 0001. The
                // padding branches cover sequences of one to four digits.
                if (type == "PO")
                    sql = "SELECT 'PO' + '000' + RIGHT(CONVERT(VARCHAR, GETDATE(), 112), 6) + CASE WHEN COUNT(*)>0 THEN   CASE when LEN(CONVERT(INT,MAX(RIGHT(sheet_no,4)))+1) = 1 THEN '000' when LEN(CONVERT(INT,MAX(RIGHT(sheet_no,4)))+1) = 2 THEN '00' when LEN(CONVERT(INT,MAX(RIGHT(sheet_no,4)))+1) = 3 THEN '0' when LEN(CONVERT(INT,MAX(RIGHT(sheet_no,4)))+1) = 4 THEN '' END  +CONVERT(VARCHAR,MAX(RIGHT(sheet_no,4))+1)  ELSE '0001' END   FROM  t_cg_order_master WHERE  sheet_no  LIKE '%' +RIGHT(CONVERT(VARCHAR, GETDATE(), 112), 6)+'%'";
                else
                    sql = "SELECT 'PI' + '000' + RIGHT(CONVERT(VARCHAR, GETDATE(), 112), 6) + CASE WHEN COUNT(*)>0 THEN   CASE when LEN(CONVERT(INT,MAX(RIGHT(sheet_no,4)))+1) = 1 THEN '000' when LEN(CONVERT(INT,MAX(RIGHT(sheet_no,4)))+1) = 2 THEN '00' when LEN(CONVERT(INT,MAX(RIGHT(sheet_no,4)))+1) = 3 THEN '0' when LEN(CONVERT(INT,MAX(RIGHT(sheet_no,4)))+1) = 4 THEN '' END  +CONVERT(VARCHAR,MAX(RIGHT(sheet_no,4))+1)  ELSE '0001' END   FROM  t_cg_in_master WHERE  sheet_no  LIKE '%' +RIGHT(CONVERT(VARCHAR, GETDATE(), 112), 6)+'%'";
                // Runs on the command passed in rather than on a separate one.
                string queryResult = GetResultStrinFormSQL(sql, dbc);
                debuglog.displayLog(queryResult, "");


                return queryResult;


            }
            catch (Exception ex)
            {
                debuglog.displayLog(ex.Message, "");

                // Logged here, then rethrown with the same message and the original as the inner
                // exception, so the calling step stops.
                throw new Exception(ex.Message, ex);

            }
        }

        //sql前置脚本执行(生成单号之前)
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd,
            ref JObject jOrder, Log debugLog)
        {
            //取订单号
            pchOrdTmpSheetId = getNewSheetIdByProcedureForSiTuo("PO", sqlCmd, debugLog);
            jOrder["POId"] = pchOrdTmpSheetId;
        }

        //sql前置脚本执行(生成单号之前)
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd,
            ref JObject jOrder, Log debugLog)
        {
            //取订单号
            pchTransSheetId = getNewSheetIdByProcedureForSiTuo("PI", sqlCmd, debugLog);
            jOrder["PIId"] = pchTransSheetId;
        }

        /// <summary>
        /// Supplies the table and time column pair for this layout: the sales master and its
        /// sale_time.
        /// </summary>
        protected override JObject getUsingTable()
        {
            return new JObject() { { "UsingTableName", "t_pos_sale_master" }, { "TimeColumnName", "sale_time" } };
        }
    }
}
