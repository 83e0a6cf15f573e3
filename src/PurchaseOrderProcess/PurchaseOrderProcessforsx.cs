/*
 * Store-specific purchase processing for first-time drug intake and purchase orders. InitDrugInfo
 * validates the socket request, flattens its sorts array into flat fields and makes sure a
 * drugCode exists. CheckDrugInfo then looks for an existing item with the same code. BeforeOrdTmp
 * and BeforePchTrans read "PO" and "PI" sheet numbers, keep them in base fields and put them into
 * the order JSON. The two insert methods then run configured SQL templates against the caller's
 * command, with placeholders filled from that JSON.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforsx : PurchaseOrderProcessBase
    {
        /// <summary>
        /// The fallback query only considers item numbers that begin with "ys" and whose remainder
        /// is numeric. For example, if the largest is ys12 it returns "ys13", and if there are none
        /// it returns "ys1". Configured SQL replaces this whenever it is non-empty.
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            if (string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForNewDrugCode))
            {

                return "SELECT  CASE  WHEN COUNT(*)>0 THEN  'ys'+ CONVERT(VARCHAR,MAX(CONVERT(INT,REPLACE(item_no, 'ys','')))+1)  ELSE 'ys1' end   FROM  t_bd_item_info WHERE  item_no LIKE 'ys%' AND   ISNUMERIC(REPLACE(item_no,'ys','')) =1";
            }
            else
            {
                return SysConfigRequest.Instance.SqlStrForNewDrugCode;
            }
        }


        /// <summary>
        /// 药品首营之初始化药品
        /// </summary>
        /// <param name="msgId"></param>
        /// <param name="requstObj"></param>
        /// <param name="debugLog"></param>
        /// <returns></returns>
        public override bool InitDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            bool returnState = false;
            // Rejects a null request, a missing "data" entry, or a "data" entry that is not a JSON
            // object. Each failure below follows the same pattern: a local log line, a failure
            // reply with an empty drugCode, an uploaded error log and a false return.
            if (requstObj == null || requstObj["data"] == null || !(requstObj["data"] is JObject))
            {
                returnState = false;
                debugLog.displayLog("socket收到的药品首营资料信息为空", "");
                debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, "socket收到的药品首营资料信息为空", new Dictionary<string, object>()
                     { {"drugCode",""}
                     }, ResponseCode.CommonException));
                SqlProcessor.uploadStoreErrorLog("socket收到的药品首营资料信息为空", "proRemoteOrder");
                return returnState;
            }
            JObject requestData = (JObject)requstObj["data"];

            debugLog.displayLog("开始进行商品属性类别列表的处理", "");
            try
            {
                // Blanks the two order id fields on the request data so that later placeholder
                // substitution finds them as empty strings.
                requestData["goInnerOrderId"] = "";
                requestData["goOrderId"] = "";
                // Copies selected sort entries into named fields: list 1 sets LB, 2 sets JX and 3
                // sets range (each from sortId), and 4 sets sortName_4. A missing sorts array or a
                // missing sortListId throws, and the catch below turns that into a failure reply.
                foreach (JObject sortObj in (JArray)requestData["sorts"])
                {
                    if (sortObj["sortListId"].ToString().Trim() == "1")
                    {
                        requestData["LB"] = sortObj["sortId"].ToString();
                    }
                    else if (sortObj["sortListId"].ToString().Trim() == "2")
                    {
                        requestData["JX"] = sortObj["sortId"].ToString();
                    }
                    else if (sortObj["sortListId"].ToString().Trim() == "3")
                    {
                        requestData["range"] = sortObj["sortId"].ToString();
                    }
                    else if (sortObj["sortListId"].ToString().Trim() == "4")
                    {
                        requestData["sortName_4"] = sortObj["sortName"].ToString();
                    }
                }
                int sortlistIndex = 0;
                foreach (JToken sortObj in (JArray)requestData["sorts"])
                {
                    // Writes a sortId_N and sortName_N field for every entry, keyed by its
                    // sortListId. For example, an entry with sortListId 2 and sortId "A" produces
                    // sortId_2 = "A". A later entry with the same list id overwrites an earlier
                    // one.
                    requestData["sortId_" + requestData["sorts"][sortlistIndex]["sortListId"]] = requestData["sorts"][sortlistIndex]["sortId"].ToString();
                    requestData["sortName_" + requestData["sorts"][sortlistIndex]["sortListId"]] = requestData["sorts"][sortlistIndex]["sortName"].ToString();
                    sortlistIndex++;
                }
            }

            catch (Exception ex)
            {
                returnState = false;
                string errorMsg = string.Format("新建首营属性类别列表的处理失败 错误为:{0}", ex.Message.ToString());
                debugLog.displayLog(errorMsg, "");
                debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, errorMsg, new Dictionary<string, object>()
                     { {"drugCode",""}
                     }, ResponseCode.CommonException));
                SqlProcessor.uploadStoreErrorLog(errorMsg, "proRemoteOrder");
                return returnState;
            }
            debugLog.displayLog("商品属性类别列表的处理完成,开始生成新的drugCode", "");
            //获得药品的编码

            try
            {
                // Uses the override above, so a blank result only happens when the configured SQL
                // is whitespace.
                string strSql = GetSqlforNewDrugCode();
                if (string.IsNullOrWhiteSpace(strSql))
                {
                    returnState = false;
                    string errorMsg = string.Format("新建首营获取的商品编码sql为空");
                    debugLog.displayLog(errorMsg, "");
                    debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, errorMsg, new Dictionary<string, object>()
                     { { "drugCode","" }
                     }, ResponseCode.CommonException));
                    SqlProcessor.uploadStoreErrorLog(errorMsg, "proRemoteOrder");
                    return returnState;
                }

                // A drugCode supplied by the caller is kept. A new code is generated only when the
                // field is missing or empty.
                if (requestData["drugCode"] == null || requestData["drugCode"].ToString().Equals(""))
                {
                    string drugCode = "";
                    strSql = JsonProcess.replaceStr(strSql, requestData, null, "药品首营新增首营药品编码");
                    debugLog.displayLog("准备生成新的drugCode, 运行的sql为: " + strSql, "");


                    drugCode = GetResultStrinFormSQL(strSql);
                    requestData["drugCode"] = drugCode;
                }
                // Checked again after generation because the query can return an empty result, for
                // example when its placeholders did not match the data.
                if (requestData["drugCode"] == null || requestData["drugCode"].ToString().Equals(""))
                {
                    returnState = false;
                    string errorMsg = string.Format("新建首营获取的商品编码为空");
                    debugLog.displayLog(errorMsg, "");
                    debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, errorMsg, new Dictionary<string, object>()
                     { {"drugCode",""}
                     }, ResponseCode.CommonException));
                    SqlProcessor.uploadStoreErrorLog(errorMsg, "proRemoteOrder");
                    return returnState;
                }
                // This is the only path that returns true. The request data now holds a non-empty
                // drugCode, which CheckDrugInfo reads.
                returnState = true;
                debugLog.displayLog("药品首营新增首营药品编码为: " + requestData["drugCode"].ToString(), "");

            }
            catch (Exception ex)
            {
                returnState = false;
                string errorMsg = string.Format("新建首营获取的商品编码出错 错误为:{0}", ex.Message.ToString());
                debugLog.displayLog(errorMsg, "");
                debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, errorMsg, new Dictionary<string, object>()
                     { {"drugCode",""}
                     }, ResponseCode.CommonException));
                SqlProcessor.uploadStoreErrorLog(errorMsg, "proRemoteOrder");
                return returnState;
            }
            return returnState;

        }

        /// <summary>
        /// 药品首营之查重
        /// </summary>
        /// <param name="msgId"></param>
        /// <param name="requstObj"></param>
        /// <param name="debugLog"></param>
        /// <returns></returns>
        public override bool CheckDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {

            bool returnState = false;
            debugLog.displayLog("药品首营开始查重", "");
            // Expects "data" to be an object that already holds drugCode, as a successful
            // InitDrugInfo leaves it. The reply dictionary reads drugCode before the try block.
            JObject requestData = (JObject)requstObj["data"];
            Dictionary<string, object> dicForDrugCodeBack = new Dictionary<string, object>()
                     {
                        {"drugCode",requestData["drugCode"].ToString()},
                     };
            //查重
            try
            {
                //判断一下药品编码是否存在

                string strSql = SysConfigRequest.Instance.SqlStrForDrugInfoCode;
                // When the configured query is exactly the lookup by drugCode, or empty, it is
                // replaced by a lookup on barcode and pack size. In that case a duplicate means an
                // existing item with the same barcode and pack.
                if (strSql.Trim() == "SELECT * FROM  t_bd_item_info WHERE item_no = 'VAL_drugCode'" || string.IsNullOrEmpty(strSql))
                {
                    strSql = strSql = "SELECT item_no FROM t_bd_item_info WHERE item_subno = 'VAL_barCode' AND item_size = 'VAL_pack'";
                }
                strSql = JsonProcess.replaceStr(strSql, requestData, null, "药品编码查询");

                debugLog.displayLog("药品首营查重sql语句" + strSql, "");
                // Any non-empty result counts as a duplicate and returns false without sending a
                // reply. Only the exception path below reports failure to the remote side, with
                // code 4003.
                if (!string.IsNullOrEmpty(base.GetResultStrinFormSQL(strSql)))
                {
                    returnState = false;
                }
                else
                {

                    debugLog.displayLog("药品首营查重通过,没有该重复编码", "");
                    returnState = true;
                }
            }
            catch (Exception ex)
            {
                returnState = false;
                debugLog.displayLog("查询药品编码是否存在发现异常 异常信息是：" + ex.Message, "");
                debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, "创建药品首营资料失败", dicForDrugCodeBack, 4003));
                SqlProcessor.uploadStoreErrorLog("查询药品编码出现异常：" + ex.Message, "proCreatDrugInfo");


            }
            return returnState;
        }

       /// <summary>
       /// 获取新单据号
       /// </summary>
       /// <param name="type"></param>
       /// <param name="sqlCmd"></param>
       /// <returns></returns>
        public string getNewSheetIdByProcedureForSiXun(string type, IDbCommand sqlCmd)
        {
            try
            {
                // Single quotes are doubled so the type stays inside the SQL string literal it is
                // formatted into.
                string safeType = (type ?? "").Replace("'", "''");
                // Builds the sheet number as type + "00" + the last six digits of today's
                // style-112 date + the next counter value left-padded to four digits. For example,
                // a sheet_value of 41 gives a counter part of "0042", and a null sheet_value gives
                // "0001". The query only reads t_sys_sheet_no; it does not update the counter.
                string strSql = string.Format("SELECT '{0}' + '00' + RIGHT(CONVERT(VARCHAR, GETDATE(), 112), 6) + CASE when LEN(ISNULL(sheet_value + 1, 1)) = 1 THEN '000' " +
                "when LEN(ISNULL(sheet_value + 1, 1)) = 2 THEN '00' " +
                "when LEN(ISNULL(sheet_value + 1, 1)) = 3 THEN '0' " +
                "when LEN(ISNULL(sheet_value + 1, 1)) = 4 THEN '' " +
                "END + CONVERT(VARCHAR, ISNULL(sheet_value + 1, 1)) " +
                "FROM t_sys_sheet_no WHERE sheet_id = '{0}'", safeType);

                return GetResultStrinFormSQL(strSql, sqlCmd);
            }
            catch (Exception e)
            {
                // Rethrows with the same message and keeps the original exception as the inner
                // exception.
                throw new Exception(e.Message, e);
            }
        }

        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            // The "PO" sheet number is kept in the base field and also written to jOrder. This
            // lets later template substitution on jOrder fill in shtSheetId.
            pchOrdTmpSheetId = getNewSheetIdByProcedureForSiXun("PO", sqlCmd);
            jOrder["shtSheetId"] = pchOrdTmpSheetId;
        }


        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            // Same as BeforeOrdTmp but for the receiving sheet: uses the "PI" type and stores the
            // number under PIshtSheetId.
            pchTransSheetId = getNewSheetIdByProcedureForSiXun("PI", sqlCmd);
            jOrder["PIshtSheetId"] = pchTransSheetId;
        }

        /// <summary>
        /// 采购订单的写入
        /// </summary>
        /// <param name="sqlConn"></param>
        /// <param name="sqlCmd"></param>
        /// <param name="jOrder"></param>
        /// <param name="debugLog"></param>
        /// <returns></returns>
        public override int proOrderInsertForPchOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            //获取订单插入订单表主头的SQL   这边要用透传的sql，里面决定了传到业务表里的值
            #region 获取插入订单的sql
            string strSqlForInsertOrdTmpOrder = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpOrder;
            //获取订单详情表插入的SQL
            string strSqlForInsertOrdTmpDetail = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpDetail;
            //获取订单汇总更新的SQL
            string strSqlForUpdatePchshtOrder = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpOrder;
            //获取订单明细更新的SQL
            string strSqlForUpdatePchshtDetail = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpDetail;
            string StrSql = strSqlForInsertOrdTmpOrder;
            string StrSql2 = strSqlForInsertOrdTmpDetail;
            string StrSql3 = strSqlForUpdatePchshtOrder;
            string StrSql4 = strSqlForUpdatePchshtDetail;
            #endregion
            // Casting orderId requires a value convertible to int. A missing or invalid value
            // throws here, before any SQL runs.
            int orderId = (int)jOrder["orderId"];
            // Fills the header-insert template from jOrder and runs it on the caller's command
            // object, so it joins whatever connection or transaction that command carries.
            StrSql = JsonProcess.replaceStr(StrSql, jOrder, null, "采购记录 汇总插入");
            sqlCmd.CommandText = StrSql;
            int execResult = 0;
            try
            {
                execResult = sqlCmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                debugLog.displayLog("插入采购记录汇总表时出现异常", "");
                debugLog.displayLog("异常订单号为：" + orderId.ToString(), "");
                throw new Exception("插入采购记录汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + StrSql);
            }

            // Detail rows and updates run only when the header insert affected at least one row.
            // Otherwise the header's count, normally 0, is returned.
            if (execResult > 0)
            {
                //遍历明细
                foreach (JObject detail in (JArray)jOrder["details"])
                {
                    string drugcode = detail["drugCode"].ToString();
                    // Each detail row is substituted from both the order and its own detail
                    // object.
                    StrSql2 = JsonProcess.replaceStr(StrSql2, jOrder, detail, "采购记录 明细插入");
                    //执行插入明细的sql
                    sqlCmd.CommandText = StrSql2;
                    try
                    {
                        execResult = sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入采购记录明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugcode + "处", "");
                        throw new Exception("插入采购记录明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + StrSql2);
                    }

                    // The substituted text replaced StrSql2, so the raw template is restored
                    // before the next detail row. Without this, the next row would reuse the
                    // already-filled SQL.
                    StrSql2 = strSqlForInsertOrdTmpDetail;//并将StrSql2这个参数置回原位，以免造成多行明细的逻辑错误
                }


                // An empty update template skips the step. These templates are compared with ""
                // directly, so they are expected to be non-null strings.
                if (!strSqlForUpdatePchshtDetail.Equals(""))
                {
                    StrSql4 = JsonProcess.replaceStr(StrSql4, jOrder, null, "采购记录 明细更新");
                    sqlCmd.CommandText = StrSql4;
                    try
                    {
                        execResult = sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新采购记录明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "处", "");
                        throw new Exception("更新采购记录明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + StrSql4);
                    }
                    StrSql4 = strSqlForUpdatePchshtDetail;
                    // Here the header update is nested inside the detail-update branch, so it runs
                    // only when a detail-update template is also configured. In
                    // proOrderInsertForPchTrans the two updates are independent.
                    if (!strSqlForUpdatePchshtOrder.Equals(""))
                    {
                        StrSql3 = JsonProcess.replaceStr(StrSql3, jOrder, null, "采购记录 汇总更新");
                        //执行汇总更新的sql
                        sqlCmd.CommandText = StrSql3;
                        try
                        {
                            execResult = sqlCmd.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            debugLog.displayLog("更新采购记录汇总表时出现异常", "");
                            debugLog.displayLog("异常订单号为：" + orderId.ToString(), "");
                            throw new Exception("更新采购记录汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + StrSql3);
                        }
                        StrSql3 = strSqlForUpdatePchshtOrder;
                    }
                }

            }
            // Returns the row count of the last statement executed: the last update if one ran,
            // otherwise the last detail insert, or the header insert when there were no details.
            return execResult;
        }


        /// <summary>
        /// 配送中心收货的函数重载
        /// </summary>
        /// <param name="sqlConn"></param>
        /// <param name="sqlCmd"></param>
        /// <param name="jOrder"></param>
        /// <param name="isRejectedCheck"></param>
        /// <param name="debugLog"></param>
        /// <returns></returns>
        public override int proOrderInsertForPchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, bool isRejectedCheck, Log debugLog)
        {
            //获取订单插入订单表主头的SQL   这边要用透传的sql，里面决定了传到业务表里的值
            #region 获取插入订单的sql
            string strSqlForInsertOrdTmpOrder = SysConfigRequest.Instance.SqlStrForInsertPchTransOrder;
            //获取订单详情表插入的SQL
            string strSqlForInsertOrdTmpDetail = SysConfigRequest.Instance.SqlStrForInsertPchTransDetail;
            //获取订单汇总更新的SQL
            string strSqlForUpdatePchshtOrder = SysConfigRequest.Instance.SqlStrForUpdatePchTransOrder;
            //获取订单明细更新的SQL
            string strSqlForUpdatePchshtDetail = SysConfigRequest.Instance.SqlStrForUpdatePchTransDetail;
            string StrSql = strSqlForInsertOrdTmpOrder;
            string StrSql2 = strSqlForInsertOrdTmpDetail;
            string StrSql3 = strSqlForUpdatePchshtOrder;
            string StrSql4 = strSqlForUpdatePchshtDetail;
            #endregion
            // Same template pipeline as proOrderInsertForPchOrdTmp, but using the receiving
            // (PchTrans) SQL templates from configuration.
            int orderId = (int)jOrder["orderId"];
            StrSql = JsonProcess.replaceStr(StrSql, jOrder, null, "收货管理 汇总插入");
            sqlCmd.CommandText = StrSql;
            int execResult = 0;
            int rejectedCheck = 0;
            try
            {
                execResult = sqlCmd.ExecuteNonQuery();
                // Keeps the header-insert row count separately, because execResult is overwritten
                // by each later statement and this method returns the header count.
                rejectedCheck = execResult;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("插入收货汇总表时出现异常", "");
                debugLog.displayLog("异常订单号为：" + orderId.ToString(), "");
                throw new Exception("插入收货汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + StrSql);
            }

            if (execResult > 0)
            {
                //遍历明细
                foreach (JObject detail in (JArray)jOrder["details"])
                {
                    string drugcode = detail["drugCode"].ToString();
                    StrSql2 = JsonProcess.replaceStr(StrSql2, jOrder, detail, "收货管理 明细插入");
                    //执行插入明细的sql
                    sqlCmd.CommandText = StrSql2;
                    try
                    {
                        execResult = sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入收货明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugcode + "处", "");
                        throw new Exception("插入收货明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + StrSql2);
                    }

                    // Restores the raw detail template after substitution so that each detail row
                    // starts from the unfilled SQL.
                    StrSql2 = strSqlForInsertOrdTmpDetail;//并将StrSql2这个参数置回原位，以免造成多行明细的逻辑错误
                }


                if (!strSqlForUpdatePchshtDetail.Equals(""))
                {
                    StrSql4 = JsonProcess.replaceStr(StrSql4, jOrder, null, "收货管理 明细更新");
                    sqlCmd.CommandText = StrSql4;
                    try
                    {
                        execResult = sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新收货明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "处", "");
                        throw new Exception("更新收货明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + StrSql4);
                    }
                    StrSql4 = strSqlForUpdatePchshtDetail;

                }
                // Unlike the purchase-order version, the header update runs whenever its own
                // template is non-empty, whether or not a detail update was configured.
                if (!strSqlForUpdatePchshtOrder.Equals(""))
                {
                    StrSql3 = JsonProcess.replaceStr(StrSql3, jOrder, null, "收货管理 汇总更新");
                    //执行汇总更新的sql
                    sqlCmd.CommandText = StrSql3;
                    try
                    {
                        execResult = sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新收货汇总表时出现异常", "");
                        debugLog.displayLog("异常订单号为：" + orderId.ToString(), "");
                        throw new Exception("更新收货汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + StrSql3);
                    }
                    StrSql3 = strSqlForUpdatePchshtOrder;
                }

            }
            StrSql = strSqlForInsertOrdTmpOrder;
            // Returns the header insert's affected row count, not the result of the last detail or
            // update statement.
            return rejectedCheck;
        }
        protected override JObject getUsingTable()
        {
            // Names the sales flow table and its oper_date column, which the base processing uses
            // for this store type.
            return new JObject { { "UsingTableName", "t_rm_saleflow" }, { "TimeColumnName", "oper_date" } };
        }
    }
}
