/*
 * Writes purchase receipt sheets and prepares new drug records for a store database queried in
 * T-SQL, with its own sheet numbering, default drug-code query and price lookup. BeforePchSht sets
 * jOrder["billID"] from getNewSheetIdByProcedureForBX5_3, and proOrderInsertForPchSht then writes
 * the detail rows, the header and the other-item row from SysConfigRequest templates filled by
 * JsonProcess.replaceStr. InitDrugInfo flattens the sort list and fills drugCode; on failure it
 * only logs and uploads the error and returns false.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;

namespace StoreManager.PurchaseOrderProcess
{
    /// <summary>
    /// 门店专用采购单完成单
    /// </summary>
    internal class PurchaseOrderProcessforbxsq : PurchaseOrderProcessBase
    {
        /// <summary>
        /// Reuses a cgdh value from cg0 (TOP 1 with no ORDER BY) when that table yields one. Only
        /// when the value is empty does it build "RK", the local yyyyMMdd and the zero-padded
        /// danhao counter, falling back to counter 0001. A counter of 42 gives RK, the date and
        /// "0042". The result is logged before it is returned.
        /// </summary>
        public string getNewSheetIdByProcedureForBX5_3(IDbCommand sqlCmd, Log debugLog)
        {
            try
            {
                string newSheetId = "";

                string sqlstr = "Select top 1 cgdh from [cg0]";
                newSheetId = GetResultStrinFormSQL(sqlstr, sqlCmd).Trim();
                if (string.IsNullOrEmpty(newSheetId))
                {
                    string tt = DateTime.Now.ToString("yyyyMMdd");
                    string Pchhead = "RK" + tt;
                    // The counter row is chosen by the server's GETDATE in CONVERT style 112
                    // (yyyymmdd), while the prefix above uses the local clock.
                    string billNumberSql = "Select cgdh+1 from danhao  where sdate = CONVERT(varchar,GETDATE(),112)";

                    string billNumber = GetResultStrinFormSQL(billNumberSql, sqlCmd);
                    // A literal "NULL" result is treated like an empty one, so it leads to counter
                    // 0001.
                    if (billNumber == "NULL")
                        billNumber = "";
                    if (!string.IsNullOrEmpty(billNumber))
                    {
                        // Pads to four digits, so "7" becomes "0007"; counters of four or more
                        // digits are appended unchanged.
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

                debugLog.displayLog(newSheetId, "");
                return newSheetId;

            }
            catch (System.Exception ex)
            {
                debugLog.displayLog(ex.Message, "");
                // Logs the message, then rethrows it wrapped around the original exception.
                throw new System.Exception(ex.Message, ex);
            }
        }

        protected override string GetSqlforNewDrugCode()
        {
            // Built-in query written with CASE; it returns MAX(yaoid)+1, or 1 for an empty yaoid
            // table.
            if (string.IsNullOrWhiteSpace(SysConfigRequest.Instance.SqlStrForNewDrugCode))
            {
                return "SELECT  CASE when COUNT(*)>0 THEN MAX(yaoid)+1 ELSE 1 end  FROM  yaoid ";
            }
            else
            {
                return SysConfigRequest.Instance.SqlStrForNewDrugCode;
            }
        }


        /// <summary>
        /// The result goes only into jOrder["billID"]; the base-class field pchShtSheetId is not
        /// assigned here.
        /// </summary>
        public override void BeforePchSht(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            string pchShtSheetId = getNewSheetIdByProcedureForBX5_3(sqlCmd, debugLog);
            jOrder["billID"] = pchShtSheetId;
        }

        /// <summary>
        /// Does the same preparation as the other store variant, except that it leaves
        /// goInnerOrderId and goOrderId untouched. Its failure paths log locally and upload the
        /// message under proRemoteOrder without sending a reply, so the caller learns of a failure
        /// only through the false result.
        /// </summary>
        public override bool InitDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            bool ret = false;
            /***********************  ***********添加商品属性类别列表的处理***********  ***********************/
            if (requstObj == null || requstObj["data"] == null || !(requstObj["data"] is JObject))
            {
                ret = false;
                debugLog.displayLog("socket收到的药品首营资料信息为空", "");
                Dictionary<string, object> readValue1 = new Dictionary<string, object>();
                readValue1.Add("drugCode", "");
                SqlProcessor.uploadStoreErrorLog("socket收到的药品首营资料信息为空", "proRemoteOrder");
                return ret;
            }
            JObject data = (JObject)requstObj["data"];
            debugLog.displayLog("开始进行商品属性类别列表的处理", "");
            try
            {
                // Maps sort lists 1, 2 and 3 to type1, type2 and jx. A missing sorts array, a
                // non-object element, or a sort without sortListId or sortName throws here and
                // ends in the catch below.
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
                // sortListId 3 with sortId "J1" and sortName "Capsule" adds sortId_3 = "J1" and
                // sortName_3 = "Capsule". A later sort with the same list id overwrites both.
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
                SqlProcessor.uploadStoreErrorLog(errmsg, "proRemoteOrder");
                return ret;
            }
            debugLog.displayLog("商品属性类别列表的处理完成,开始生成新的drugCode", "");
            /***********************  ***********完成商品属性类别列表的处理***********  ***********************/

            /***********************  ***********添加生成新的drugCode的处理***********  ***********************/
            try
            {
                string sqlstr = GetSqlforNewDrugCode();
                if (string.IsNullOrWhiteSpace(sqlstr))
                {
                    ret = false;
                    string errmsg = string.Format("新建首营获取的商品编码sql为空", new object[0]);
                    debugLog.displayLog(errmsg, "");
                    Dictionary<string, object> readValue1 = new Dictionary<string, object>();
                    readValue1.Add("drugCode", "");
                    SqlProcessor.uploadStoreErrorLog(errmsg, "proRemoteOrder");
                    return ret;
                }
                // Only a missing or empty drugCode runs the query, after its placeholders are
                // filled from data. The query's result string becomes the code, and an empty
                // result fails in the check below.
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
                    SqlProcessor.uploadStoreErrorLog(errmsg, "proRemoteOrder");
                    return ret;
                }
                else
                {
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
                SqlProcessor.uploadStoreErrorLog(errmsg, "proRemoteOrder");
                return ret;
            }
            /***********************  ***********完成生成新的drugCode的处理***********  ***********************/
            return ret;
        }
        /// <summary>
        /// Writes the sheet through sqlCmd in a fixed order: each detail line, the header with
        /// xsje, then the other-item insert or update chosen by the sheet number's suffix. A
        /// failing statement logs the order id and rethrows, which skips the rest; a normal return
        /// yields 1.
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

            int orderId = (int)jOrder["orderId"];
            string billId = jOrder["billID"].ToString();

            int getrowNum = 0;
            int writeNum = 0;//写出数量计数器
            // Sums each line's xsdj price from yaoid, one price per line regardless of quantity,
            // e.g. 8 and 4.5 give 12.5; a line without a price adds 0.
            decimal Pchsum = 0;
            // 获取得到一条订单
            if (getrowNum == 0)
            {
                foreach (JObject jitem in (JArray)jOrder["details"])
                {
                    // The price lookup puts this code into a quoted literal with single quotes
                    // doubled, so a code such as O'1 stays one literal.
                    string drugCode = jitem["drugCode"].ToString();
                    // 插入采购管理表订单明细
                    if (!sqlPchShtDetails.Equals(""))
                    {
                        //零售价为空时按0计
                        string QuerySalePrice = string.Format("select xsdj from  yaoid where yaoid = '{0}'", drugCode.Replace("'", "''"));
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
                        // Resets to the raw template, because the variable held the filled
                        // statement.
                        sqlstrPchShtDetails = sqlPchShtDetails;
                    }
                }


                //插入采购单汇总
                if (!sqlstrPchSht.Equals(""))
                {
                    // Uses the order's cost when the sum is 0, e.g. when the detail template is
                    // empty or no line has a price.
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

                // A sheet number ending in 0001 inserts the other-item row, and any other number
                // updates it. This includes a number reused from cg0.
                if (billId.EndsWith("0001"))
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
            // Source table xsjie with time column xsrq.
            return new JObject { { "UsingTableName", "xsjie" }, { "TimeColumnName", "xsrq" } };
        }
    }
}
