/*
 * Handles first-time drug record creation and sheet numbering for one store setup. InitDrugInfo
 * validates the incoming data object and flattens its sorts array into plain keys. It then fills
 * drugCode from the SQL given by GetSqlforNewDrugCode; each failure sends an error-code 40002
 * result through debugLog.SendData, logs it, and returns false. CheckDrugInfo runs a duplicate
 * lookup against the same data object and returns true only when nothing is found. BeforePchPlan
 * takes three sheet numbers from t_sys_sheet_no through getNewSheetIdByProcedureForSiXun, storing
 * each in an inherited field and in the order JSON.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;

namespace StoreManager.PurchaseOrderProcess
{
    /// <summary>
    /// 私信药品在总库新增，门店从总库下载
    /// </summary>
    class PurchaseOrderProcessforsx6 : PurchaseOrderProcessBase
    {
        //重写获取生成新商品编码的sql语句得方法
        protected override string GetSqlforNewDrugCode()
        {
            //需要进行编码适配
            if (String.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForNewDrugCode))
            {
                // Fallback when no code SQL is configured. It takes the highest numeric suffix
                // among item_no values starting with 'ys' and adds one, so ys7 and ys12 give ys13;
                // with no such items it yields ys1. ISNUMERIC drops codes whose remainder is not a
                // number.
                return "SELECT  CASE  WHEN COUNT(*)>0 THEN  'ys'+ CONVERT(VARCHAR,MAX(CONVERT(INT,REPLACE(item_no, 'ys','')))+1)  ELSE 'ys1' end   FROM  t_bd_item_info WHERE  item_no LIKE 'ys%' AND   ISNUMERIC(REPLACE(item_no,'ys','')) =1";
            }
            return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }
        /// <summary>
        /// 药品首营资料新增，超时，药品重复，药品新增失败的错误码从通用错误码修改为特定错误码
        /// </summary>
        /// <param name="msgId">消息识别码</param>
        /// <param name="requstObj">药品信息对象</param>
        /// <param name="debugLog">日志对象</param>
        /// <returns></returns>
        public override bool InitDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            // The result stays false until a drug code is confirmed non-empty. Every early return
            // first reports the failure to the server with an empty drugCode and error 40002.
            bool isCacheSuccess = false;

            //没有接受到从GF药品资料的关键词
            if (null == requstObj || null == requstObj["data"] || !(requstObj["data"] is JObject))
            {
                isCacheSuccess = false;

                debugLog.displayLog("socket收到的药品首营资料信息为空", "");
                
                //向服务器返回药品首营资料新增状态通知 isSuccess=false,message=",errorcode=40002"

                //准备发往服务器的药品首营资料对象 20210713修改初始化drugCode为空
                Dictionary<String, Object> drugCodeParams = new Dictionary<string, object>();
                drugCodeParams["drugCode"] = "";

                //增加药品首营资料新增状态的回传流程,返回未获取到药品首营资料信息
                debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, "socket收到的药品首营资料信息为空", drugCodeParams, 40002));//增加error code
                SqlProcessor.uploadStoreErrorLog("socket收到的药品首营资料信息为空", "proRemoteOrder");

                return isCacheSuccess;
            }

            // casheOrder is the same JObject as requstObj["data"], so every key written below
            // lands in the caller's object.
            JObject casheOrder = (JObject)requstObj["data"];

            //开始处理sorts
            debugLog.displayLog("开始进行商品属性类别列表的处理", "");
            try
            {
                // Both go ids are reset to empty on the shared object before the sorts are mapped.
                casheOrder["goInnerOrderId"] = "";
                casheOrder["goOrderId"] = "";
                //处理类别
                foreach (JObject jItem in (JArray)casheOrder["sorts"])
                {
                    // sortListId 1, 2 and 3 copy their sortId into LB, JX and range, and 4 copies
                    // its sortName into sortName_4. A missing sorts array or a missing sortListId
                    // throws and lands in the catch below.
                    if (jItem["sortListId"].ToString().Trim() == "1")
                    {
                        casheOrder["LB"] = jItem["sortId"].ToString();
                    }
                    else if (jItem["sortListId"].ToString().Trim() == "2")
                    {
                        casheOrder["JX"] = jItem["sortId"].ToString();
                    }
                    else if (jItem["sortListId"].ToString().Trim() == "3")
                    {
                        casheOrder["range"] = jItem["sortId"].ToString();
                    }
                    else if (jItem["sortListId"].ToString().Trim() == "4")
                    {
                        casheOrder["sortName_4"] = jItem["sortName"].ToString();
                    }
                }
                //通用处理
                int jIndex = 0;
                foreach (JToken jItem in (JArray)casheOrder["sorts"])
                {
                    // The second pass writes sortId_N and sortName_N for every entry, keyed by its
                    // sortListId. For example, {sortListId:2, sortId:"05", sortName:"x"} adds
                    // sortId_2="05" and sortName_2="x". jIndex walks the array in step with the
                    // foreach, and a later entry with the same sortListId overwrites an earlier
                    // one.
                    casheOrder["sortId_" + casheOrder["sorts"][jIndex]["sortListId"]?.ToString()] = casheOrder["sorts"][jIndex]["sortId"].ToString();
                    casheOrder["sortName_" + casheOrder["sorts"][jIndex]["sortListId"]?.ToString()] = casheOrder["sorts"][jIndex]["sortName"].ToString();
                    jIndex++;
                }           
            }
            catch (Exception x)
            {
                isCacheSuccess = false;
                String msg = String.Format("新建首营属性类别列表的处理失败 错误为:{0}", x.Message.ToString());
                debugLog.displayLog(msg, "");
                //向服务器返回药品首营资料新增状态通知 isSuccess=false,message=",errorcode=40002，服务器通知药品新增失败"
                Dictionary<String, Object> drugCodeParams = new Dictionary<string, object>();
                drugCodeParams["drugCode"] = "";

                debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, msg, drugCodeParams, 40002));//增加error code
                SqlProcessor.uploadStoreErrorLog(msg, "proRemoteOrder");
                return isCacheSuccess;
            }
            //开始生成新的drugCode
            debugLog.displayLog("商品属性类别列表的处理完成,开始生成新的drugCode", "");
            try
            {
                // The virtual GetSqlforNewDrugCode returns either the configured text or the ys
                // fallback above.
                String getNewDrugCodeSql = GetSqlforNewDrugCode();
                if (String.IsNullOrWhiteSpace(getNewDrugCodeSql))
                {
                    isCacheSuccess = false;
                    String msg = String.Format("新建首营获取的商品编码sql为空", new object[] { });
                    debugLog.displayLog(msg, "");
                    //向服务器返回药品首营资料新增状态通知 isSuccess=false,message=",errorcode=40002，服务器通知药品新增失败"
                    Dictionary<String, Object> drugCodeParams = new Dictionary<string, object>();
                    drugCodeParams["drugCode"] = "";

                    debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, msg, drugCodeParams,40002));//增加error code
                    SqlProcessor.uploadStoreErrorLog(msg, "proRemoteOrder");
                    return isCacheSuccess;
                }
                // A drugCode already present in the request is kept, and only a missing or empty
                // one is generated. replaceStr is given casheOrder to fill the SQL text before it
                // runs.
                if (null == casheOrder["drugCode"] || casheOrder["drugCode"].ToString().Equals(""))
                {
                    String innerOrderId = "";
                    getNewDrugCodeSql = JsonProcess.replaceStr(getNewDrugCodeSql, casheOrder, null, "药品首营新增首营药品编码");
                    debugLog.displayLog("准备生成新的drugCode, 运行的sql为: " + getNewDrugCodeSql, "");
                    innerOrderId = GetResultStrinFormSQL(getNewDrugCodeSql);
                    casheOrder["drugCode"] = innerOrderId;
                }
                // Checked again because the generating query can return an empty string.
                if (null == casheOrder["drugCode"] || casheOrder["drugCode"].ToString().Equals(""))
                {
                    isCacheSuccess = false;
                    String msg = String.Format("新建首营获取的商品编码为空", new object[] { });
                    debugLog.displayLog(msg, "");
                    //向服务器返回药品首营资料新增状态通知 isSuccess=false,message=",errorcode=40002，服务器通知药品新增失败"
                    Dictionary<String, Object> drugCodeParams = new Dictionary<string, object>();
                    drugCodeParams["drugCode"] = "";

                    debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, msg, drugCodeParams,40002));//增加error code
                    SqlProcessor.uploadStoreErrorLog(msg, "proRemoteOrder");
                    return isCacheSuccess;
                }
                // Success sends nothing to the server here; only the failure paths report.
                isCacheSuccess = true;
                debugLog.displayLog("药品首营新增首营药品编码为: " + casheOrder["drugCode"].ToString(), "");
            }
            catch (Exception x)
            {
                isCacheSuccess = false;
                String msg = String.Format("新建首营获取的商品编码出错 错误为:{0}", x.Message.ToString());
                debugLog.displayLog(msg, "");
                //向服务器返回药品首营资料新增状态通知 isSuccess=false,message=",errorcode=40002，通知服务器药品新增超时"
                Dictionary<String, Object> drugCodeParams = new Dictionary<string, object>();
                drugCodeParams["drugCode"] = "";
                debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, msg, drugCodeParams,40002));//增加error code
                SqlProcessor.uploadStoreErrorLog(msg, "proRemoteOrder");
                return isCacheSuccess;
            }
            return isCacheSuccess;
        }
        //重写该方法，新建首营和上传首营查重条件应该一致
        public override bool CheckDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            // Returns true only when the lookup finds nothing. A found row returns false with no
            // server notice, while an exception sends error 40003 along with the request's
            // drugCode.
            bool result = false;
            debugLog.displayLog("药品首营开始查重", "");
            //20231103根据前端传过来的条码和规格进行总库查重
            JObject jCasheOrder = (JObject)requstObj["data"];
            Dictionary<string, object> drugCodeBack = new Dictionary<string, object>();
            // Read before the try, so a missing data object or drugCode throws to the caller
            // instead of reaching the 40003 report.
            drugCodeBack["drugCode"] = jCasheOrder["drugCode"].ToString();
            try
            {
                //20231103根据前端传过来的条码和规格进行总库查重
                String strSQL = SysConfigRequest.Instance.SqlStrForDrugInfoCode;
                // The stock lookup by drugCode is replaced with a barcode-and-pack lookup, so
                // duplicates are judged on item_subno and item_size. Any other configured query is
                // used as is.
                if (strSQL.Trim() == "SELECT * FROM  t_bd_item_info WHERE item_no = 'VAL_drugCode'" 
                    || String.IsNullOrEmpty(strSQL))
                {
                    strSQL = strSQL = "SELECT item_no FROM t_bd_item_info WHERE item_subno = 'VAL_barCode' AND item_size = 'VAL_pack'";
                }
                strSQL = JsonProcess.replaceStr(strSQL, jCasheOrder, null, "药品编码查询");
                debugLog.displayLog("药品首营查重sql语句" + strSQL, "");
                // Any non-empty first value from the query counts as a duplicate.
                if (!String.IsNullOrEmpty(base.GetResultStrinFormSQL(strSQL)))
                {
                    result = false;
                }
                else
                {
                    debugLog.displayLog("药品首营查重通过,没有该重复编码", "");
                    result = true;
                }
            }
            catch (Exception ex1)
            {
                result = false;
                debugLog.displayLog("查询药品编码是否存在发现异常 异常信息是：" + ex1.Message, "");
                debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, "创建药品首营资料失败", drugCodeBack, 40003));//增加error code
                SqlProcessor.uploadStoreErrorLog("查询药品编码出现异常：" + ex1.Message, "proCreatDrugInfo");
            }
            return result;
        }
        /// <summary>
        /// 生成新的订货计划单id
        /// </summary>
        /// <param name="type"></param>
        /// <param name="sqlCmd"></param>
        /// <returns></returns>
        public string getNewSheetIdByProcedureForSiXun(string type, IDbCommand sqlCmd)
        {
            try
            {
                // Builds type + '00' + yyMMdd (the last six characters of style 112) + the next
                // sequence value, padded to four digits. The sheet_value for this type is read
                // from t_sys_sheet_no without being updated. Example: type PO with sheet_value 41
                // gives PO00, then the day's yyMMdd, then 0042. A NULL sheet_value counts as 0, so
                // the first number ends in 0001. Single quotes in type are doubled before
                // formatting.
                String sql = String.Format("SELECT '{0}' + '00' + RIGHT(CONVERT(VARCHAR, GETDATE(), 112), 6) + CASE when LEN(ISNULL(sheet_value + 1, 1)) = 1 THEN '000' when LEN(ISNULL(sheet_value + 1, 1)) = 2 THEN '00' when LEN(ISNULL(sheet_value + 1, 1)) = 3 THEN '0' when LEN(ISNULL(sheet_value + 1, 1)) = 4 THEN '' END + CONVERT(VARCHAR, ISNULL(sheet_value + 1, 1)) FROM t_sys_sheet_no WHERE sheet_id = '{0}'", (type ?? "").Replace("'", "''"));
                String pchSeed = base.GetResultStrinFormSQL(sql, sqlCmd);
                return pchSeed;
            }
            catch(Exception ex)
            {
                // Rethrows with the same message and keeps the original as the inner exception.
                throw new Exception(ex.Message, ex);
            }
        }
        //订货在门店计划订货内生成单号的构造方式与总部计划订货不同
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            // PO, DT and GF each read their own sheet_value row on the caller's sqlCmd. Each
            // number is stored both in an inherited field and in jOrder under shtSheetId,
            // DTSheetID or GFSheetID.
            this.pchPlanSheetId = getNewSheetIdByProcedureForSiXun("PO", sqlCmd);
            jOrder["shtSheetId"] = this.pchPlanSheetId;

            this.pchOrdTmpSheetId = getNewSheetIdByProcedureForSiXun("DT", sqlCmd);
            jOrder["DTSheetID"] = this.pchOrdTmpSheetId;

            this.pchTransSheetId = getNewSheetIdByProcedureForSiXun("GF", sqlCmd);
            jOrder["GFSheetID"] = this.pchTransSheetId;
            
        }
        /// <summary>
        /// 不检查库存表结构
        /// </summary>
        /// <returns></returns>
        protected override JObject getUsingTable()
        {
            // Returns the table name t_rm_saleflow and its time column oper_date as a JObject.
            return new JObject
            {
                {"UsingTableName","t_rm_saleflow"},
                {"TimeColumnName","oper_date"}
            };
        }
    }
}
