/*
 * Builds sheet numbers, writes purchase receipt records and prepares new drug master data against
 * a database queried with iif, Mid, Clng and Format(date(),...). BeforePchSht stores freshly built
 * sheet ids in the order JSON. proOrderInsertForPchSht then reads shtSheetId back to derive Num,
 * while it fills configured SQL templates from the order and each detail through
 * JsonProcess.replaceStr and runs them on the caller's command in a fixed order. InitDrugInfo
 * fills category fields and a drugCode into the incoming data object, and CheckDrugInfo looks that
 * drugCode up for duplicates; both report failure by returning false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforst : PurchaseOrderProcessBase
    {
        /// <summary>
        /// Builds a sheet id as a 12-character header plus a four-digit sequence. For example,
        /// suppose the greatest ID in &lt;type&gt;_ZB has "05" at characters 11–12 and GG_LSH holds
        /// max LSH 6 for this type today. The id is then yyMMdd + "0000" + "05" + "0007", 16
        /// characters. The type goes into both the table name and the DJLX filter.
        /// </summary>
        public string getNewSheetIdByProcedureForST(string type, Log debuglog)
        {
            try
            {
                // Mid is 1-based, so this takes the 11th and 12th characters of the largest
                // existing ID. With an empty table the suffix is '01'.
                string lshsqlstr = "select  RIGHT( Format(date(),'yyyyMMdd'),6) +'0000'+  iif(COUNT(*)>0 ,Mid(MAX(ID),11,2) ,'01')as leftpart from " + type + "_ZB ";
                string _lshheader = GetResultStrinFormSQL(lshsqlstr);

                // Next sequence number for this type today: max(LSH)+1, or 1 when no row exists.
                string numsqlstr = "select  iif(COUNT(*)>0,max(LSH)+1,1)    as num from  GG_LSH where DJLX ='" + type + "' and  RQ = Format(date(),'yyyyMMdd')";
                string _lshnum = GetResultStrinFormSQL(numsqlstr);
                string _lsh = "";
                // Left-pads to four digits. A value of four or more characters makes fillzeronum
                // zero or negative, so the loop adds nothing; for example, "12345" yields a
                // 17-character id.
                if (!string.IsNullOrEmpty(_lshnum))
                {
                    int fillzeronum = 4 - _lshnum.Length;
                    for (int i = 0; i < fillzeronum; i++)
                    {
                        _lsh += "0";
                    }
                    _lsh += _lshnum;
                    _lsh = _lshheader + _lsh;
                }
                else
                {
                    // An empty query result falls back to sequence 0001.
                    _lsh = _lshheader + "0001";
                }
                debuglog.displayLog(_lsh, "");
                return _lsh;
            }
            catch (Exception ex)
            {
                debuglog.displayLog(ex.Message, "");
                // Logged, then rethrown with the original exception kept as the inner exception.
                throw new Exception(ex.Message, ex);
            }
        }
        /// <summary>
        /// Builds ids for four sheet types, each from its own &lt;type&gt;_ZB table and GG_LSH
        /// rows, and stores them under shtSheetId (RKD), SHDShtSheetId, DHDShtSheetId and
        /// YSDShtSheetId. pchShtSheetId is overwritten each time, so it ends holding the YSD id.
        /// </summary>
        public override void BeforePchSht(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            pchShtSheetId = getNewSheetIdByProcedureForST("RKD", debugLog);
            jOrder["shtSheetId"] = pchShtSheetId;
            pchShtSheetId = getNewSheetIdByProcedureForST("SHD", debugLog);
            jOrder["SHDShtSheetId"] = pchShtSheetId;
            pchShtSheetId = getNewSheetIdByProcedureForST("DHD", debugLog);
            jOrder["DHDShtSheetId"] = pchShtSheetId;
            pchShtSheetId = getNewSheetIdByProcedureForST("YSD", debugLog);
            jOrder["YSDShtSheetId"] = pchShtSheetId;
        }
        /// <summary>
        /// Writes one purchase order in this order: one detail insert per entry in details, the
        /// header insert with computed totals, the other-item insert, the detail update, then the
        /// other-item update. Each step runs only when its configured template is non-empty.
        /// Returns the row count of the final other-item update, or 0 when that template is empty.
        /// jOrder needs orderId as an int, shtSheetId, and details carrying drugCode, qty and
        /// price.
        /// </summary>
        public override int proOrderInsertForPchSht(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            //采购订单的插入程序
            string orderHsqlstr = SysConfigRequest.Instance.SqlStrForInsertPchShtOrder;
            string detailsqlstr = SysConfigRequest.Instance.SqlStrForInsertPchShtDetail;
            string otherdetailsqlstr = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
            string orderHupdatesqlstr = SysConfigRequest.Instance.SqlStrForUpdatePchShtOrder;
            string detailupdatesqlstr = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
            string otherdetailupdatesqlstr = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;
            // Unfilled copies of the templates. Each variable is overwritten by its filled text
            // and then reset from these copies, so the next use substitutes into the original
            // placeholders rather than into an already filled statement.
            string orderHsqlstrTemp = orderHsqlstr;
            string detailsqlstrTemp = detailsqlstr;
            string otherdetailsqlstrTemp = otherdetailsqlstr;
            string detailupdatesqlstrTemp = detailupdatesqlstr;
            string otherdetailupdatesqlstrTemp = otherdetailupdatesqlstr;
            
            int telInt = (int)jOrder["orderId"];
            string shtSheetId = ((JToken)jOrder["shtSheetId"]).ToString();
            int retInt = 0;
            int updateRetInt = 0;
            if(retInt >= 0)
            {
                // Base for row sequence numbers: the current largest XH in RKD_MX, or 1001 when
                // the table is empty. It must parse as an int below.
                string maxxh_str = GetResultStrinFormSQL("select IIF(COUNT(*)>0,max(XH),'1001')   from RKD_MX");  //Oracle数据库不支持LIMIT限制，所以改为此方法
                JToken detailtoken = ((JToken)jOrder["details"]);

                int detailsnum = 1;
                int xhqty_temp = 0;
                decimal xhprice_temp = 0;
                //插入交易药品清单
                foreach (JObject orderitemtoekn in detailtoken)
                {
                    
                    string xsmxId = orderitemtoekn["drugCode"].ToString();
                    // NB is the 1-based position within this order and XH continues from the table
                    // maximum. For example, max XH 1005 and three details give XH 1006, 1007 and
                    // 1008; an empty RKD_MX gives 1002 for the first. Both are written into the
                    // detail object before it is passed to replaceStr.
                    orderitemtoekn["NB"] = detailsnum;
                    orderitemtoekn["XH"] = int.Parse(maxxh_str.Trim()) + detailsnum;
                    detailsnum++;
                    // Running header totals. Details (qty 2, price 3.5) and (qty 1, price 4) give
                    // qtyHj 3 and priceHj 11.
                    xhqty_temp += (int)orderitemtoekn["qty"];
                    xhprice_temp += decimal.Parse(orderitemtoekn["price"].ToString())*(int)orderitemtoekn["qty"];
                    if (!detailsqlstr.Equals(""))
                    {
                        detailsqlstr = JsonProcess.replaceStr(detailsqlstr, jOrder, orderitemtoekn, "采购管理 明细插入");
                        debugLog.displayLog(detailsqlstr, "");
                        sqlCmd.CommandText = detailsqlstr;
                        try
                        {
                            retInt = sqlCmd.ExecuteNonQuery();
                          
                        }
                        catch (Exception ex)
                        {
                            debugLog.displayLog("插入采购明细表时出现异常", "");
                            debugLog.displayLog("异常发生在 订单号=" + telInt.ToString() + "及药品编码=" + xsmxId + "处", "");
                            throw ex;

                        }
                        //生成交易无特殊操作则重命名该语句
                        detailsqlstr = detailsqlstrTemp;
                    }

                }
                // The header is written after the details so that qtyHj and priceHj hold the
                // complete sums.
                if (!orderHsqlstr.Equals(""))
                {
                    jOrder["qtyHj"] = xhqty_temp;
                    jOrder["priceHj"] = xhprice_temp;
                    orderHsqlstr = JsonProcess.replaceStr(orderHsqlstr, jOrder, null, "采购订单 汇总插入");
                    debugLog.displayLog(orderHsqlstr, "");
                    sqlCmd.CommandText = orderHsqlstr;
                    try
                    {
                        retInt = sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入采购汇总表时出现异常", "");
                        debugLog.displayLog("异常订单号为：" + telInt.ToString(), "");
                        throw ex;

                    }
                }
                // retInt is the row count of the last statement run: the header insert when its
                // template exists, otherwise the last detail insert, or 0 if nothing ran. A zero
                // in any of these cases aborts with this exception.
                if (retInt == 0)
                {
                    debugLog.displayLog("插入采购汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + telInt.ToString(), "");
                    throw new Exception("插入汇总失败,可能选择了不存在的药品编码或供应商");
                }
                //插入其他交易信息 也采用消除数据库的不同语法方式 统一语法格式
                if (!otherdetailsqlstr.Equals(""))
                {
                    otherdetailsqlstr = JsonProcess.replaceStr(otherdetailsqlstr, jOrder, null, "采购管理 其它明细插入");
                    debugLog.displayLog(otherdetailsqlstr, "");
                    sqlCmd.CommandText = otherdetailsqlstr;
                    try
                    {
                        retInt = sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                       
                        debugLog.displayLog("插入采购其它明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + telInt.ToString() + "处", "");
                        throw ex;
                    }
                    otherdetailsqlstr = otherdetailsqlstrTemp;
                }
                if (!detailupdatesqlstr.Equals(""))
                {
                    detailupdatesqlstr = JsonProcess.replaceStr(detailupdatesqlstr, jOrder, null, "采购管理 明细更新");
                    debugLog.displayLog(detailupdatesqlstr, "");
                    sqlCmd.CommandText = detailupdatesqlstr;
                    try
                    {
                        retInt = sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新采购明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + telInt.ToString() + "处", "");
                        throw ex;
                    }
                    detailupdatesqlstr = detailupdatesqlstrTemp;
                }
                if (!otherdetailupdatesqlstr.Equals(""))
                {
                    // Num is the last four characters of shtSheetId, the padded sequence part; an
                    // id ending in 0007 gives "0007". shtSheetId must have at least four
                    // characters.
                    jOrder["Num"] = shtSheetId.Substring(shtSheetId.Length - 4, 4);
                    otherdetailupdatesqlstr = JsonProcess.replaceStr(otherdetailupdatesqlstr, jOrder, null, "采购管理 其它明细更新");
                    debugLog.displayLog(otherdetailupdatesqlstr, "");
                    sqlCmd.CommandText = otherdetailupdatesqlstr;
                    try
                    {
                        retInt = sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新采购其他明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + telInt.ToString() + "处", "");
                        throw ex;
                    }
                    // Only this update's row count becomes the return value.
                    updateRetInt = retInt;
                    otherdetailupdatesqlstr = otherdetailupdatesqlstrTemp;
                }
            }
            orderHsqlstr = orderHsqlstrTemp;
            return updateRetInt;
        }
        /// <summary>
        /// Builds the query proposing the next drug code for category LB. It uses the configured
        /// SqlStrForNewDrugCode with LB in place of {0}, or by default the largest numeric BM in
        /// BM_SP under that LB prefix plus one. The default ignores codes of ten or more characters
        /// or starting with 0. Single quotes in LB are doubled, so A'B becomes A''B.
        /// </summary>
        protected string GetSqlforNewDrugCode(string LB)
        {
           if (SysConfigRequest.Instance.SqlStrForNewDrugCode.Equals(""))
            {
                return string.Format("select max(Clng(BM))+1 from BM_SP where LB like '{0}%' and len(BM)<10 and BM not like '0%'", LB.Trim().Replace("'", "''"));
            }
            else
            {
                return string.Format(SysConfigRequest.Instance.SqlStrForNewDrugCode, LB.Trim().Replace("'", "''"));
            }
        }

        /// <summary>
        /// Completes requstObj["data"] in place: it derives category fields from sorts, then
        /// assigns a drugCode if none is given. Returns true only when a non-empty drugCode
        /// results. Each failure path logs, sends an AppendDrugInfoResult reply with an empty
        /// drugCode and CommonException, uploads an error log and returns false.
        /// </summary>
        public override bool InitDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            bool _mark = false;//返回值
            if (requstObj == null || requstObj["data"] == null || !(requstObj["data"] is JObject))
            {
                _mark = false;
                debugLog.displayLog("socket收到的药品首营资料信息为空", "");
                Dictionary<string, object> dict = new Dictionary<string, object>();
                dict["drugCode"] = "";               
                debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, "socket收到的药品首营资料信息为空", dict, ResponseCode.CommonException));
                SqlProcessor.uploadStoreErrorLog("socket收到的药品首营资料信息为空", "proRemoteOrder");
                return _mark;
            }
            JObject _drugobj = (JObject)requstObj["data"];

            debugLog.displayLog("开始进行商品属性类别列表的处理", "");
            try
            {
                _drugobj["goInnerOrderId"] = "";
                _drugobj["goOrderId"] = "";
                // sorts must be an array of objects; a missing array or key throws here and lands
                // in the catch below. Entries with sortListId 1, 2 and 3 set LB, JXMC and JLDW,
                // and a later entry with the same id overwrites an earlier one.
                foreach (JObject _sort_obj in (JArray)_drugobj["sorts"])
                {
                    if (_sort_obj["sortListId"].ToString().Trim() == "1") //类别
                    {
                        _drugobj["LB"] = _sort_obj["sortId"].ToString();
                    }
                    else if (_sort_obj["sortListId"].ToString().Trim() == "2") //剂型
                    {
                        _drugobj["JXMC"] = _sort_obj["sortName"].ToString();
                    }
                    else if (_sort_obj["sortListId"].ToString().Trim() == "3") //计量单位
                    {
                        _drugobj["JLDW"] = _sort_obj["sortName"].ToString();
                    }
                }
                {
                    if (_drugobj["sorts"] != null && _drugobj["sorts"] is JArray)
                    {
                        JArray _sorts = _drugobj["sorts"] as JArray;
                        // Adds flat keys per entry named by its list id. For example, sortListId 2
                        // with sortId "05" gives sortId_2 = "05" and sortName_2 set to its
                        // sortName.
                        for (int i = 0, isize = _sorts.Count; i < isize; ++i)
                        {
                            if (_sorts[i] == null)
                            {
                                throw new Exception(string.Format("sorts[{0}]为空", i));
                            }
                            if (_sorts[i]["sortListId"] == null)
                            {
                                throw new Exception(string.Format("sorts[{0}][sortListId]为空", i));
                            }
                            if (_sorts[i]["sortId"] == null)
                            {
                                throw new Exception(string.Format("sorts[{0}][sortId]为空", i));
                            }
                            if (_sorts[i]["sortName"] == null)
                            {
                                throw new Exception(string.Format("sorts[{0}][sortName]为空", i));
                            }
                            _drugobj["sortId_" + _drugobj["sorts"][i]["sortListId"]] = _drugobj["sorts"][i]["sortId"].ToString();
                            _drugobj["sortName_" + _drugobj["sorts"][i]["sortListId"]] = _drugobj["sorts"][i]["sortName"].ToString();

                        }

                    }
                }
                // Without a list-1 sort, LB is taken from whichever BM_SP row TOP 1 returns.
                if (_drugobj["LB"] == null)
                {
                    string _getLbSql = string.Format("select TOP 1 LB from BM_SP ", "");
                    string _LB = GetResultStrinFormSQL(_getLbSql);
                    _drugobj["LB"] = _LB;
                }
            }
            catch (Exception _e)
            {
                _mark = false;
                string _strinfo = string.Format("新建首营属性类别列表的处理失败 错误为:{0}", _e.Message.ToString());
                debugLog.displayLog(_strinfo, "");
                Dictionary<string, object> dict = new Dictionary<string, object>();
                dict["drugCode"] = "";                
                debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, _strinfo, dict, ResponseCode.CommonException));
                SqlProcessor.uploadStoreErrorLog(_strinfo, "proRemoteOrder");
                return _mark;
            }
            debugLog.displayLog("商品属性类别列表的处理完成,开始生成新的drugCode", "");
            try
            {
                string _getDrugSql = GetSqlforNewDrugCode(_drugobj["LB"].ToString());

                if (string.IsNullOrWhiteSpace(_getDrugSql))
                {
                    _mark = false;
                    string _strinfo = string.Format("新建首营获取的商品编码sql为空", "");
                    debugLog.displayLog(_strinfo, "");
                    Dictionary<string, object> dict = new Dictionary<string, object>();
                    dict["drugCode"] = "";
                    debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, _strinfo, dict, ResponseCode.CommonException));
                    SqlProcessor.uploadStoreErrorLog(_strinfo, "proRemoteOrder");
                    return _mark;
                }
                // A supplied drugCode is kept; only a missing or empty one is generated. The query
                // is first filled from the data object, and an empty result falls back to LB +
                // "001", so LB 12 gives 12001.
                if ((_drugobj["drugCode"] == null) || _drugobj["drugCode"].ToString().Equals(""))
                {
                    String _drugCode = "";
                    _getDrugSql = JsonProcess.replaceStr(_getDrugSql, _drugobj, null, "药品首营新增首营药品编码");
                    debugLog.displayLog("准备生成新的drugCode, 运行的sql为: " + _getDrugSql, "");
                    _drugCode = GetResultStrinFormSQL(_getDrugSql);
                    if (string.IsNullOrEmpty(_drugCode))
                    {
                        _drugCode = _drugobj["LB"].ToString().Trim() + "001";
                    }
                    _drugobj["drugCode"] = _drugCode;
                }
                // This check covers both kept and generated codes; only a non-empty code leads to
                // true.
                if ((_drugobj["drugCode"] == null) || _drugobj["drugCode"].ToString().Equals(""))
                {
                    _mark = false;
                    string _strinfo = string.Format("新建首营获取的商品编码为空", "");
                    debugLog.displayLog(_strinfo, "");
                    Dictionary<string, object> dict = new Dictionary<string, object>();
                    dict["drugCode"] = "";
                    debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, _strinfo, dict, ResponseCode.CommonException));
                    SqlProcessor.uploadStoreErrorLog(_strinfo, "proRemoteOrder");
                    return _mark;
                }
                else
                {
                    _mark = true;
                    debugLog.displayLog("药品首营新增首营药品编码为: " + _drugobj["drugCode"].ToString(), "");

                }
            }
            catch (Exception _e)
            {
                _mark = false;
                string _strinfo = string.Format("新建首营获取的商品编码出错 错误为:{0}", _e.Message.ToString());
                debugLog.displayLog(_strinfo, "");
                Dictionary<string, object> dict = new Dictionary<string, object>();
                dict["drugCode"] = "";               
                debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, _strinfo, dict, ResponseCode.CommonException));
                SqlProcessor.uploadStoreErrorLog(_strinfo, "proRemoteOrder");
                return _mark;
            }
           
            return _mark;
        }

        /// <summary>
        /// Duplicate check for data.drugCode using the configured SqlStrForDrugInfoCode filled from
        /// the data object. Any non-empty result means the code exists and returns false without a
        /// reply; an empty result returns true. A query error sends a reply with code 4003 and
        /// returns false. data and drugCode are read before the try, so their absence is not caught
        /// here.
        /// </summary>
        public override bool CheckDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            bool _mark = false;//返回值
            debugLog.displayLog("药品首营开始查重", "");
            JObject _drug = (JObject)requstObj["data"];
            Dictionary<string, object> dict = new Dictionary<string, object>();
            dict["drugCode"] = _drug["drugCode"].ToString();
            try
            {
                string _sql = SysConfigRequest.Instance.SqlStrForDrugInfoCode;
                _sql = JsonProcess.replaceStr(_sql, _drug, null, "药品编码查询");
                debugLog.displayLog("药品首营查重sql语句" + _sql, "");
                if (!string.IsNullOrEmpty(GetResultStrinFormSQL(_sql)))
                {
                    _mark = false;                  
                }
                else
                {
                    debugLog.displayLog("药品首营查重通过,没有该重复编码", "");
                    _mark = true;
                }
            }
            catch (Exception e)
            {
                _mark = false;
                debugLog.displayLog("查询药品编码是否存在发现异常 异常信息是：" + e.Message, "");

                debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, "创建药品首营资料失败", dict, 4003));
                SqlProcessor.uploadStoreErrorLog("查询药品编码出现异常：" + e.Message, "proCreatDrugInfo");
            }
            return _mark;

        }
        /// <summary>
        /// Reports XSD_ZB with time column cdate.
        /// </summary>
        protected override Newtonsoft.Json.Linq.JObject getUsingTable()
        {
            var returnObj = new Newtonsoft.Json.Linq.JObject();
            returnObj["UsingTableName"] = "XSD_ZB";
            returnObj["TimeColumnName"] = "cdate";
            return returnObj;
        }

    }
}
