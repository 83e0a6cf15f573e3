/*
 * Builds purchase receipt sheets and prepares new drug records for one store database variant,
 * using SQL templates from SysConfigRequest that JsonProcess.replaceStr fills from JSON order and
 * drug objects. For a new drug, InitDrugInfo flattens the sort list into plain fields and obtains
 * a drug code, and CheckDrugInfo then queries whether that code already exists; failures are
 * logged, reported back with msgId through debugLog.SendData and uploaded as store errors. For a
 * purchase sheet, BeforePchSht puts a daily sheet number into jOrder["billID"], which
 * proOrderInsertForPchSht reads when it writes the detail rows, the header and the other-item row
 * through the caller's command.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

namespace StoreManager.PurchaseOrderProcess
{
    /// <summary>
    /// 门店专用采购单完成单
    /// </summary>
    internal class PurchaseOrderProcessforbxac : PurchaseOrderProcessBase
    {
        /// <summary>
        /// Builds a sheet number from "RK", the local date as yyyyMMdd and the counter in the
        /// danhao row for that date, padded to at least four digits. A query result of "7" gives
        /// RK, the date and "0007", while "12345" is appended whole. When no row matches the day
        /// the counter is "0001", and proOrderInsertForPchSht tests for that suffix.
        /// </summary>
        public string getNewSheetIdByProcedureForBX5_3(IDbCommand sqlCmd)
        {
            try
            {
                string newSheetId = "";
                if (string.IsNullOrEmpty(newSheetId))
                {
                    string tt = DateTime.Now.ToString("yyyyMMdd");
                    string Pchhead = "RK" + tt;
                    // The date is quoted into the query in the same yyyyMMdd form as the prefix,
                    // so the counter lookup and the prefix both follow this machine's clock.
                    string billNumberSql = "Select cgdh+1 from danhao  where sdate = " +
                        "'" + tt + "'";

                    string billNumber = GetResultStrinFormSQL(billNumberSql);

                    if (!string.IsNullOrEmpty(billNumber))
                    {
                        // Adds 4 minus the counter's length in zeros; with four or more digits m
                        // is zero or negative and the loop adds nothing.
                        for (int m = 4 - billNumber.Length, i = 0; i < m; i++)
                        {
                            newSheetId += "0";
                        }
                        newSheetId += billNumber;
                        newSheetId = Pchhead + newSheetId;
                    }
                    else
                    {
                        newSheetId = Pchhead + "0001";
                    }
                }

                return newSheetId;

            }
            catch (Exception ex)
            {
                // Rewraps any failure with the same message and keeps the original as the inner
                // exception.
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// 直接获取新的药品编码
        /// </summary>
        /// <returns></returns>
        protected override string GetSqlforNewDrugCode()
        {
            // A blank setting falls back to the built-in query, which returns MAX(yaoid)+1 from
            // the yaoid table, or 1 when the table has no rows, e.g. a highest code of 1050 gives
            // 1051. A configured query is returned unchanged and InitDrugInfo fills its
            // placeholders from the drug record.
            if (string.IsNullOrWhiteSpace(SysConfigRequest.Instance.SqlStrForNewDrugCode))
            {
                return "select iif(count(*)>0,MAX(yaoid)+1,1)  FROM  yaoid";
            }
            else
            {
                return SysConfigRequest.Instance.SqlStrForNewDrugCode;
            }
        }

        /// <summary>
        /// Prepares the incoming drug record in requstObj["data"] in place: it blanks the two order
        /// ids, turns the sorts array into plain fields and fills drugCode when it is absent.
        /// Returns true only when data ends up with a non-empty drugCode. Each failure path logs,
        /// sends a CommonException reply for rev_YWBACK_AppendDrugInfoResult with msgId and an
        /// empty drugCode, uploads the message under proRemoteOrder, and returns false.
        /// </summary>
        public override bool InitDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            bool ret = false;
            /***********************  ***********添加商品属性类别列表的处理***********  ***********************/
            if (requstObj == null || requstObj["data"] == null || !(requstObj["data"] is JObject))
            {
                ret = false;
                // Rejects a missing request, a missing data member, or data that is not a JSON
                // object before the cast below.
                debugLog.displayLog("socket收到的药品首营资料信息为空", "");
                Dictionary<string, object> readValue1 = new Dictionary<string, object>();
                readValue1.Add("drugCode", "");
                debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, //int commandId, 
                                            msgId,    //string data,
                                             "socket收到的药品首营资料信息为空",    //string message, 
                                             readValue1,//value,
                                             ResponseCode.CommonException));//retcode
                SqlProcessor.uploadStoreErrorLog("socket收到的药品首营资料信息为空", "proRemoteOrder");
                return ret;
            }
            // The indexer returns the child object itself, so every field set below is written
            // into the caller's request.
            JObject data = (JObject)requstObj["data"];
            debugLog.displayLog("开始进行商品属性类别列表的处理", "");
            try
            {
                // Both order ids are blanked on every run, overwriting any values sent in the
                // request.
                data["goInnerOrderId"] = "";
                data["goOrderId"] = "";

                // Copies the sort names of lists 1, 2 and 3 into type1, type2 and jx, and ignores
                // other list ids here. A missing or non-array sorts member, a non-object element,
                // or a sort without sortListId or sortName throws inside this loop and ends in the
                // catch below. If a list id appears twice, the last sort with that id wins.
                foreach (JObject sort in (JArray)data["sorts"])
                {

                    if (sort["sortListId"].ToString().Trim() == "1")
                    {
                        data["type1"] = sort["sortName"].ToString();
                    }
                    else if (sort["sortListId"].ToString().Trim() == "2")
                    {
                        data["type2"] = sort["sortName"].ToString();
                    }
                    else if (sort["sortListId"].ToString().Trim() == "3")
                    {
                        data["jx"] = sort["sortName"].ToString();
                    }
                }


                // Adds sortId_<sortListId> and sortName_<sortListId> for each sort. For example,
                // {sortListId:2, sortId:"A5", sortName:"Tablet"} adds sortId_2 = "A5" and
                // sortName_2 = "Tablet", next to type2 = "Tablet".
                if (data["sorts"] != null || data["sorts"] is JArray)
                {
                    JArray sorts = data["sorts"] as JArray;
                    for (int i = 0, c = sorts.Count; i < c; i++)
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
                        //sortId_sortListId
                        data["sortId_" + data["sorts"][i]["sortListId"]] = data["sorts"][i]["sortId"].ToString();
                        //sortName_sortListId
                        data["sortName_" + data["sorts"][i]["sortListId"]] = data["sorts"][i]["sortName"].ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                ret = false;
                string errmsg = string.Format("新建首营属性类别列表的处理失败 错误为:{0}", ex.Message.ToString());
                debugLog.displayLog(errmsg, "");
                Dictionary<string, object> readValue1 = new Dictionary<string, object>();
                readValue1.Add("drugCode", "");
                debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, //int commandId, 
                                            msgId,    //string data,
                                             errmsg,    //string message, 
                                             readValue1,//value,
                                             ResponseCode.CommonException));//retcode
                SqlProcessor.uploadStoreErrorLog(errmsg, "proRemoteOrder");
                return ret;
            }
            debugLog.displayLog("商品属性类别列表的处理完成,开始生成新的drugCode", "");
            /***********************  ***********完成商品属性类别列表的处理***********  ***********************/

            /***********************  ***********添加生成新的drugCode的处理***********  ***********************/
            try
            {
                // The query comes from this class's GetSqlforNewDrugCode, which substitutes the
                // built-in query when the setting is blank.
                string sqlstr = GetSqlforNewDrugCode();
                if (string.IsNullOrWhiteSpace(sqlstr))
                {
                    ret = false;
                    string errmsg = string.Format("新建首营获取的商品编码sql为空", new object[0]);
                    debugLog.displayLog(errmsg, "");
                    Dictionary<string, object> readValue1 = new Dictionary<string, object>();
                    readValue1.Add("drugCode", "");
                    debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, //int commandId, 
                                                msgId,    //string data,
                                                 errmsg,    //string message, 
                                                 readValue1,//value,
                                                 ResponseCode.CommonException));
                    SqlProcessor.uploadStoreErrorLog(errmsg, "proRemoteOrder");
                    return ret;
                }
                // A code sent by the caller is kept as it is. Only a missing or empty code runs
                // the query, after its placeholders have been filled from data, and the query's
                // result string becomes the code.
                if (data["drugCode"] == null || data["drugCode"].ToString().Equals(""))
                {
                    string drugCode = "";
                    sqlstr = JsonProcess.replaceStr(sqlstr, data, null, "药品首营新增首营药品编码");
                    debugLog.displayLog("准备生成新的drugCode, 运行的sql为: " + sqlstr, "");

                    drugCode = GetResultStrinFormSQL(sqlstr);
                    data["drugCode"] = drugCode;
                }
                if (data["drugCode"] == null || data["drugCode"].ToString().Equals(""))
                {
                    ret = false;
                    string errmsg = string.Format("新建首营获取的商品编码为空", new object[0]);
                    debugLog.displayLog(errmsg, "");
                    Dictionary<string, object> readValue1 = new Dictionary<string, object>();
                    readValue1.Add("drugCode", "");
                    debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, //int commandId, 
                                                msgId,    //string data,
                                                 errmsg,    //string message, 
                                                 readValue1,//value,
                                                 ResponseCode.CommonException));
                    SqlProcessor.uploadStoreErrorLog(errmsg, "proRemoteOrder");
                    return ret;
                }
                else
                {
                    // This is the only path that leaves ret true.
                    ret = true;
                    debugLog.displayLog("药品首营新增首营药品编码为: " + data["drugCode"].ToString(), "");
                }
            }
            catch (Exception ex)
            {
                ret = false;
                string errmsg = string.Format("新建首营获取的商品编码出错 错误为:{0}", ex.Message.ToString());
                debugLog.displayLog(errmsg, "");
                Dictionary<string, object> readValue1 = new Dictionary<string, object>();
                readValue1.Add("drugCode", "");
                debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, //int commandId, 
                                            msgId,    //string data,
                                             errmsg,    //string message, 
                                             readValue1,//value,
                                             ResponseCode.CommonException));
                SqlProcessor.uploadStoreErrorLog(errmsg, "proRemoteOrder");
                return ret;
            }
            /***********************  ***********完成生成新的drugCode的处理***********  ***********************/
            return ret;
        }     

        /// <summary>
        /// Checks whether data.drugCode, which InitDrugInfo fills when the sender omits it, is
        /// already in use. It fills SqlStrForDrugInfoCode from the drug record and runs it, and any
        /// non-empty result counts as a duplicate. Returns true only when the query returns
        /// nothing. A duplicate returns false without a reply, while a query error sends a reply
        /// with code 4003 and uploads the error under proCreatDrugInfo.
        /// </summary>
        public override bool CheckDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            bool b = false;

            debugLog.displayLog("药品首营开始查重", "");
            JObject drugInfo = (JObject)requstObj["data"];

            Dictionary<string, object> readValue1 = new Dictionary<string, object>();
            // data and its drugCode must be present: they are read before the try block, so a
            // record without them throws to the caller instead of producing a reply.
            readValue1.Add("drugCode", drugInfo["drugCode"].ToString());

            //验证药品编码是否重复
            try
            {
                string sqlstr = SysConfigRequest.Instance.SqlStrForDrugInfoCode;
                sqlstr = JsonProcess.replaceStr(sqlstr, drugInfo, null, "药品编码查询");
                debugLog.displayLog("药品首营查重sql语句" + sqlstr, "");
                if (!string.IsNullOrEmpty(GetResultStrinFormSQL(sqlstr)))
                {
                    b = false;
                }
                else
                {
                    debugLog.displayLog("药品首营查重通过,没有该重复编码", "");
                    b = true;
                }
            }
            catch (Exception ex)
            {
                b = false;
                debugLog.displayLog("查询药品编码是否存在发现异常 异常信息是：" + ex.Message, "");
                debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, //int commandId, 
                                            msgId,    //string data,
                                             "创建药品首营资料失败",    //string message, 
                                             readValue1,//value,
                                             4003));

                SqlProcessor.uploadStoreErrorLog("查询药品编码出现异常：" + ex.Message, "proCreatDrugInfo");
            }

            return b;
        }

        /// <summary>
        /// Numbers the sheet before any rows are written and stores the number both in the base
        /// field pchShtSheetId and in jOrder["billID"], where proOrderInsertForPchSht reads it.
        /// </summary>
        public override void BeforePchSht(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            this.pchShtSheetId = getNewSheetIdByProcedureForBX5_3(sqlCmd);
            jOrder["billID"] = this.pchShtSheetId;
        }


        /// <summary>
        /// Writes one purchase sheet through sqlCmd in a fixed order: one detail statement for each
        /// entry in jOrder["details"], then the header, then either an insert or an update of the
        /// other-item row. Each statement is built from a configured template and logged before it
        /// runs. A failing statement logs the order id and rethrows, so the statements after it are
        /// not run, and a normal return yields 1.
        /// </summary>
        public override int proOrderInsertForPchSht(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            string sqlPchSht = SysConfigRequest.Instance.SqlStrForInsertPchShtOrder;
            string sqlPchShtDetails = SysConfigRequest.Instance.SqlStrForInsertPchShtDetail;
            string sqlPchShtOthersItem = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
            string sqlUpdatePchSht = SysConfigRequest.Instance.SqlStrForUpdatePchShtOrder;
            string sqlUpdatePchShtDetails = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
            string sqlUpdatePchShtOthersItem = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;

            string sqlstrPchSht = sqlPchSht;
            string sqlstrPchShtDetails = sqlPchShtDetails;
            string sqlstrPchShtOthersItem = sqlPchShtOthersItem;
            string sqlstrUpdatePchSht = sqlUpdatePchShtOthersItem;

            // jOrder must carry orderId and billID; BeforePchSht sets billID.
            int orderId = (int)jOrder["orderId"];
            string billId = jOrder["billID"].ToString();

            int getrowNum = 0;
            int writeNum = 0;//写出数量计数器

            // Accumulates the retail price lsj of each detail line's drug, one price per line with
            // no quantity factor. Lines priced 12.5 and 3 give 15.5, which becomes the header's
            // xsje.
            decimal Pchsum = 0;
            // 获取得到一条订单
            if (getrowNum == 0)
            {
                foreach (JObject jitem in (JArray)jOrder["details"])
                {
                    // The price lookup parses this code as a decimal and writes it back in
                    // invariant form, so yaoid is matched as a number. A code that is not a number
                    // throws a FormatException and aborts the sheet, and a drug with no price adds
                    // 0.
                    string drugCode = jitem["drugCode"].ToString();
                    // 插入采购管理表订单明细
                    if (!sqlPchShtDetails.Equals(""))
                    {
                        //零售价为空时按0计
                        string QuerySalePrice = string.Format("select lsj from  yaoid where yaoid = {0}", decimal.Parse(drugCode, NumberStyles.Number, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
                        string sSalePrice = GetResultStrinFormSQL(QuerySalePrice, sqlCmd);
                        if (string.IsNullOrEmpty(sSalePrice))
                        {
                            sSalePrice = "0";
                        }
                        Pchsum += decimal.Parse(sSalePrice);

                        sqlstrPchShtDetails = JsonProcess.replaceStr(sqlstrPchShtDetails, jOrder, jitem, "采购管理 明细插入");
                        debugLog.displayLog(sqlstrPchShtDetails, "");
                        sqlCmd.CommandText = sqlstrPchShtDetails;
                        try
                        {
                            sqlCmd.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            debugLog.displayLog("插入采购明细表时出现异常", "");
                            debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "");
                            throw ex;
                        }
                        // Restores the raw template, because the variable now holds the filled
                        // statement and the next line needs the placeholders again.
                        sqlstrPchShtDetails = sqlPchShtDetails;
                    }
                }


                //插入采购单汇总
                if (!sqlstrPchSht.Equals(""))
                {
                    // Falls back to the order's cost when nothing was added. That happens when the
                    // detail template is empty, the order has no details, or every looked-up price
                    // is 0 or missing. xsje is set on jOrder before the header template is filled
                    // from it.
                    if (Pchsum == 0)
                    {
                        Pchsum = decimal.Parse(jOrder["cost"].ToString());
                    }

                    jOrder["xsje"] = Pchsum;

                    sqlstrPchSht = JsonProcess.replaceStr(sqlstrPchSht, jOrder, null, "采购订单 汇总插入");
                    debugLog.displayLog(sqlstrPchSht, "");
                    sqlCmd.CommandText = sqlstrPchSht;
                    try
                    {
                        sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入采购汇总表时出现异常", "");
                        debugLog.displayLog("异常订单号为：" + orderId.ToString(), "");
                        throw ex;
                    }
                }

                // The day's first sheet, with counter 0001 (including the fallback when there is
                // no danhao row), inserts the other-item row. Any later sheet that day updates the
                // row instead.
                if (billId.EndsWith("0001", StringComparison.Ordinal))
                {
                    //插入采购其他明细
                    if (!sqlPchShtOthersItem.Equals(""))
                    {
                        sqlstrPchShtOthersItem = JsonProcess.replaceStr(sqlstrPchShtOthersItem, jOrder, null, "采购管理 其他明细插入");
                        debugLog.displayLog(sqlstrPchShtOthersItem, "");
                        sqlCmd.CommandText = sqlstrPchShtOthersItem;
                        try
                        {
                            sqlCmd.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            debugLog.displayLog("插入采购其他明细表时出现异常", "");
                            debugLog.displayLog("异常发生在 订单号=" + orderId.ToString(), "");
                            throw ex;
                        }
                        sqlstrPchShtOthersItem = sqlPchShtOthersItem;
                    }
                }
                else
                {
                    // Both the gate and the statement text come from
                    // SqlStrForUpdatePchShtOtherItem, which was copied into sqlstrUpdatePchSht at
                    // the top.
                    if (!sqlUpdatePchShtOthersItem.Equals(""))
                    {
                        sqlstrUpdatePchSht = JsonProcess.replaceStr(sqlstrUpdatePchSht, jOrder, null, "采购管理 其他明细更新");
                        debugLog.displayLog(sqlstrUpdatePchSht, "");
                        sqlCmd.CommandText = sqlstrUpdatePchSht;
                        try
                        {
                            sqlCmd.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            debugLog.displayLog("更新采购其他明细表时出现异常", "");
                            debugLog.displayLog("异常发生在 订单号=" + orderId.ToString(), "");
                            throw ex;
                        }
                        sqlstrPchShtOthersItem = sqlUpdatePchShtOthersItem;
                    }
                }




                writeNum++;
            }
            sqlstrPchSht = sqlPchSht;
            return writeNum;
        }
        /// <summary>
        /// 获取源表的sql说明
        /// </summary>
        /// <returns></returns>
        protected override JObject getUsingTable()
        {
            // Names xsdh as the source table and xsrq as its time column.
            return new JObject { { "UsingTableName", "xsdh" }, { "TimeColumnName", "xsrq" } };
        }
    }
}
