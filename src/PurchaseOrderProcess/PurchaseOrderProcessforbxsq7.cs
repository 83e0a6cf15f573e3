/*
 * Prepares and writes purchase sheets and first-time drug records for one store database, using
 * SQL templates from SysConfigRequest and falling back to built-in defaults when a template is
 * blank. BeforePchSht obtains a date-based number and turns it into jOrder["billID"].
 * proOrderInsertForPchSht later reads that billID to choose between inserting or updating the
 * extra item row, after it has inserted the detail lines and the order header carrying a summed
 * xsje. InitDrugInfo flattens the incoming sorts list into named fields on the request's data
 * object. When no drugCode was supplied, it fills one using the GetSqlforNewDrugCode query, and it
 * reports the failures it checks for by logging and returning false.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforbxsq7 : PurchaseOrderProcessBase
    {
        /// <summary>
        /// Returns the trimmed result of the configured query if that result is non-empty.
        /// Otherwise it returns today's date as yyyyMMdd followed by a sequence read from the
        /// danhao table and left-padded to four digits. Any failure is logged and rethrown, wrapped
        /// with the same message.
        /// </summary>
        public string getNewSheetIdByProcedureForBX5_3(IDbCommand sqlCmd, Log debugLog)
        {
            try
            {
                // The configured query is tried first; a blank setting falls back to reading the
                // first cgdh value from cg1.
                string sqlStr = SysConfigRequest.Instance.SqlStrForUpdatePchRejectedOrder;
                if (string.IsNullOrWhiteSpace(sqlStr)) {
                    sqlStr = "Select top 1 cgdh from [cg1]";
                }
                string newBillId = "";
                newBillId = GetResultStrinFormSQL(sqlStr, sqlCmd).Trim();

                // An empty answer means there is no ready-made number, so one is built from the
                // date and the danhao counter.
                if (string.IsNullOrEmpty(newBillId))
                {
                    string today = DateTime.Now.ToString("yyyyMMdd");
                    string str = today;
                    // Reads today's cgdh plus one from danhao; a result of the literal text NULL
                    // is treated the same as an empty one.
                    string tt = GetResultStrinFormSQL(@"Select cgdh+1 from danhao  where sdate = '" + today + "'", sqlCmd);
                    if (tt == "NULL")
                    {
                        tt = "";
                    }
                    if (!string.IsNullOrEmpty(tt))
                    {
                        // Pads the counter to four digits: tt = "7" gives i = 3, so the number
                        // becomes yyyyMMdd0007. A counter longer than four characters makes i
                        // negative, and it is appended unpadded.
                        int i = 4 - tt.Length;
                        for (int j = 0; j < i; j++)
                        {
                            newBillId = newBillId + "0";
                        }
                        newBillId = newBillId + tt;
                        newBillId = str + newBillId;
                    }
                    else
                    {
                        // With no counter for today the sequence starts at 0001, the suffix that
                        // proOrderInsertForPchSht checks on billID.
                        newBillId = str + "0001";
                    }

                }

                debugLog.displayLog(newBillId, "");
                return newBillId;
            }
            catch (Exception ex)
            {
                debugLog.displayLog(ex.Message, "");
                throw (new Exception(ex.Message, ex));
            }
        }

        /// <summary>
        /// Returns the configured drug-code query, or a default that yields one more than the
        /// largest yaoid, or 1 when the yaoid table has no rows.
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            if (string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForNewDrugCode))
            {
                return "SELECT  CASE when COUNT(*)>0 THEN MAX(yaoid)+1 ELSE 1 end  FROM  yaoid ";

            }
            return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }

        /// <summary>
        /// Stores the sheet number as jOrder["billIDNum"], then fills and runs a second template to
        /// derive jOrder["billID"]; an empty result throws, so no empty billID is stored.
        /// </summary>
        public override void BeforePchSht(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {

            string billIDNum = getNewSheetIdByProcedureForBX5_3(sqlCmd, debugLog);


            // Must be set before the template is filled, because the default template refers to it
            // as VAL_billIDNum.
            jOrder["billIDNum"] = billIDNum;

            string sqlStrForUpdatePchRejectedDetail = SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail;
            if (string.IsNullOrWhiteSpace(sqlStrForUpdatePchRejectedDetail)) {
                sqlStrForUpdatePchRejectedDetail = "select 'RK'+'VAL_billIDNum'";
            }
            string sqlStr = JsonProcess.replaceStr(sqlStrForUpdatePchRejectedDetail , jOrder, null, "获取单号");
            string resultStr = GetResultStrinFormSQL(sqlStr, sqlCmd);
            if (!string.IsNullOrEmpty(resultStr))
            {
                debugLog.displayLog("取到单号为:" + resultStr, "");
                jOrder["billID"] = resultStr;
            }
            else
            {
                throw (new Exception("取到单号为空"));
            }

        }
        /// <summary>
        /// Validates requstObj["data"], copies sort names into fixed fields and sortId_/sortName_
        /// fields, then ensures data carries a non-empty drugCode. The failures it checks for are
        /// logged, uploaded through SqlProcessor.uploadStoreErrorLog and returned as false.
        /// dicInfoData is the object held inside requstObj, so the caller sees every added field.
        /// </summary>
        public override bool InitDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            // 1、解析获得的数据，生成参数值
            bool bResult = false;
            if (requstObj == null || requstObj["data"] == null || !(requstObj["data"] is JObject))
            {
                // 收到的数据异常了
                bResult = false;
                debugLog.displayLog("socket收到的药品首营资料信息为空", "");
                Dictionary<string, object> dicParam = new Dictionary<string, object>() { { "drugCode", "" } };
                SqlProcessor.uploadStoreErrorLog("socket收到的药品首营资料信息为空", "proRemoteOrder");
                return bResult;
            }
            JObject dicInfoData = (JObject)requstObj["data"];
            debugLog.displayLog("开始进行商品属性类别列表的处理", "");
            // 把属性列表展开处理
            try
            {
                // A missing or non-array sorts value makes this cast or the foreach throw, and the
                // catch below turns that into a false return.
                JArray typeList = (JArray)dicInfoData["sorts"];
                // 单独抽出我们需要的字段
                foreach (JObject aType in typeList)
                {
                    // sortListId 1, 2 and 3 map to type1, type2 and jx; other ids are kept only by
                    // the loop below. An entry lacking sortListId fails here with a null reference
                    // before the loop's own checks run.
                    if (aType["sortListId"].ToString().Trim() == "1")
                    {
                        dicInfoData["type1"] = aType["sortName"].ToString();
                    }
                    else if (aType["sortListId"].ToString().Trim() == "2")
                    {
                        dicInfoData["type2"] = aType["sortName"].ToString();
                    }
                    else if (aType["sortListId"].ToString().Trim() == "3")
                    {
                        dicInfoData["jx"] = aType["sortName"].ToString();
                    }
                }
                // 继续读取其它关联类型
                if (dicInfoData["sorts"] != null || !(dicInfoData["sorts"] is JArray)) {
                    JArray typeList2 = dicInfoData["sorts"] as JArray;
                    // Every entry must have sortListId, sortId and sortName, and each adds keys
                    // named after its sortListId. For example, {sortListId:2, sortId:15,
                    // sortName:X} yields sortId_2 = 15 and sortName_2 = X, and a repeated
                    // sortListId overwrites the earlier values.
                    for (int i = 0, j = typeList2.Count; i < j; i++)
                    {
                        if (typeList2[i] == null)
                        {
                            throw (new Exception(string.Format("sorts[{0}]为空", i)));
                        }
                        if (typeList2[i]["sortListId"] == null)
                        {
                            throw (new Exception(string.Format("sorts[{0}][sortListId]为空", i)));
                        }
                        if (typeList2[i]["sortId"] == null)
                        {
                            throw (new Exception(string.Format("sorts[{0}][sortId]为空", i)));
                        }
                        if (typeList2[i]["sortName"] == null)
                        {
                            throw (new Exception(string.Format("sorts[{0}][sortName]为空", i)));
                        }
                        dicInfoData["sortId_" + dicInfoData["sorts"][i]["sortListId"]] = dicInfoData["sorts"][i]["sortId"].ToString();
                        dicInfoData["sortName_" + dicInfoData["sorts"][i]["sortListId"]] = dicInfoData["sorts"][i]["sortName"].ToString();
                    }
                }
            }
            catch (Exception E)
            {
                bResult = false;
                string msg = string.Format("新建首营属性类别列表的处理失败 错误为:{0}", E.Message.ToString());
                debugLog.displayLog(msg, "");
                Dictionary<string, object> dicParam = new Dictionary<string, object>() { { "drugCode", "" } };
                SqlProcessor.uploadStoreErrorLog(msg, "proRemoteOrder");
                return bResult;
            }
            debugLog.displayLog("商品属性类别列表的处理完成,开始生成新的drugCode", "");
            try
            {
                // The query is checked first, so a blank one fails even when drugCode is already
                // present; generation itself runs only when drugCode is missing or empty.
                string tempSqlstr = GetSqlforNewDrugCode();
                if (string.IsNullOrWhiteSpace(tempSqlstr))
                {
                    bResult = false;
                    string msg = string.Format("新建首营获取的商品编码sql为空");
                    debugLog.displayLog(msg, "");
                    Dictionary<string, object> dicParam = new Dictionary<string, object>() { { "drugCode", "" } };
                    SqlProcessor.uploadStoreErrorLog(msg, "proRemoteOrder");
                    return bResult;
                }
                if (dicInfoData["drugCode"] == null || dicInfoData["drugCode"].ToString().Equals(""))
                {
                    string sqlResultStr = "";
                    tempSqlstr = JsonProcess.replaceStr(tempSqlstr, dicInfoData, null, "药品首营新增首营药品编码");
                    debugLog.displayLog("准备生成新的drugCode, 运行的sql为: " + tempSqlstr, "");
                    sqlResultStr = GetResultStrinFormSQL(tempSqlstr);
                    dicInfoData["drugCode"] = sqlResultStr;
                }
                // Checked again so that an empty generated code returns false instead of true.
                if (dicInfoData["drugCode"] == null || dicInfoData["drugCode"].ToString().Equals(""))
                {
                    bResult = false;
                    string msg = string.Format("新建首营获取的商品编码为空");
                    debugLog.displayLog(msg, "");
                    Dictionary<string, object> dicParam = new Dictionary<string, object>() { { "drugCode", "" } };
                    SqlProcessor.uploadStoreErrorLog(msg, "proRemoteOrder");
                    return bResult;
                }
                else
                {
                    bResult = true;
                }
                debugLog.displayLog("药品首营新增首营药品编码为: " + dicInfoData["drugCode"].ToString(), "");
            }
            catch (Exception E)
            {
                bResult = false;
                string msg = string.Format("新建首营获取的商品编码出错 错误为:{0}", E.Message.ToString());
                debugLog.displayLog(msg, "");
                Dictionary<string, object> dicParam = new Dictionary<string, object>() { { "drugCode", "" } };
                SqlProcessor.uploadStoreErrorLog(msg, "proRemoteOrder");
                return bResult;
            }
            return bResult;
        }

        public override bool IsEnterPchRejected(JObject jOrder, bool isRejectedCheck, bool isCheck, Log debugLog)
        {
            return false;
        }

    /// <summary>
    /// Inserts each detail line, then the order header, then the extra item row; any failed
    /// statement is logged with orderId and rethrown. It reads jOrder["orderId"] as an int and
    /// jOrder["billID"], so BeforePchSht's billID must already be present. doFlag starts at 0, so
    /// the block always runs and the method returns 1.
    /// </summary>
    public override int proOrderInsertForPchSht(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog) {

      string sqlStrForInsertPchShtOrder = SysConfigRequest.Instance.SqlStrForInsertPchShtOrder;
      string sqlStrForInsertPchShtDetail = SysConfigRequest.Instance.SqlStrForInsertPchShtDetail;
      string sqlStrForInsertPchShtOtherItem = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;

      string sqlStrForUpdatePchShtOrder = SysConfigRequest.Instance.SqlStrForUpdatePchShtOrder;
      string sqlStrForUpdatePchShtDetail = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
      string sqlStrForUpdatePchShtOtherItem = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;

      string tempOrderStr = sqlStrForInsertPchShtOrder;
      string tempDetailStr = sqlStrForInsertPchShtDetail;
      string tempOtherStr = sqlStrForInsertPchShtOtherItem;
      string tempUpdateOtherStr = sqlStrForUpdatePchShtOtherItem;

      int orderId = (int)jOrder["orderId"];
      string newk3id = jOrder["billID"].ToString();

      int doFlag = 0;
      #region /*开始插入订单表和明细表*/
      /*开始插入订单表和明细表*/
            decimal xsje = 0;
      if (doFlag == 0) {
        foreach (JObject detailItem in (JArray)jOrder["details"]) {
          string drugCode = detailItem["drugCode"].ToString();
          // With a blank detail template, no detail is inserted and no price is added, so xsje
          // stays 0 and the header falls back to cost.
          if (!sqlStrForInsertPchShtDetail.Equals("")) {
                        string sqlStrForInsertPchRejectedDetail = SysConfigRequest.Instance.SqlStrForInsertPchRejectedDetail;
                        if (string.IsNullOrWhiteSpace(sqlStrForInsertPchRejectedDetail)) {
                            sqlStrForInsertPchRejectedDetail = "select xsdj1 from  yaoid where yaoid = VAL_drugCode";
                        }
                        // Looks up one value per line from the configured template or from the
                        // default xsdj1 query keyed by VAL_drugCode. An empty answer counts as 0,
                        // while non-numeric text makes decimal.Parse throw.
                        string sqlStr = JsonProcess.replaceStr(sqlStrForInsertPchRejectedDetail, jOrder, detailItem, "获取药品价格");
                        string resultStr = GetResultStrinFormSQL(sqlStr, sqlCmd);
                        if (string.IsNullOrEmpty(resultStr))
                        {
                            resultStr = "0";
                        }


                        // Adds the looked-up value once per line: results 12.5 and empty give xsje
                        // = 12.5.
                        xsje = xsje + decimal.Parse(resultStr);



            tempDetailStr = JsonProcess.replaceStr(tempDetailStr, jOrder, detailItem, "采购管理 明细插入");
            debugLog.displayLog(tempDetailStr, "");
            sqlCmd.CommandText = tempDetailStr;
            try {
              sqlCmd.ExecuteNonQuery();
            } catch (Exception ex) {
              debugLog.displayLog("插入采购明细表时出现异常", "");
              debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "");
              throw ex;
            }
            // tempDetailStr holds the filled statement after use, so it is reset to the raw
            // template before the next line is filled.
            tempDetailStr = sqlStrForInsertPchShtDetail;
          }
        }
        if (!sqlStrForInsertPchShtOrder.Equals("")) {
                    // A zero total, from no details or all results empty or zero, is replaced by
                    // jOrder["cost"], which must parse as a decimal.
                    if (xsje == 0) {
                        xsje = decimal.Parse(jOrder["cost"].ToString());
                    }
                    jOrder["xsje"] = xsje;
                    tempOrderStr = JsonProcess.replaceStr(tempOrderStr, jOrder, null, "采购订单 汇总插入");
          debugLog.displayLog(tempOrderStr, "");
          sqlCmd.CommandText = tempOrderStr;
          try {
            sqlCmd.ExecuteNonQuery();
          } catch (Exception ex) {
            debugLog.displayLog("插入采购汇总表时出现异常", "");
            debugLog.displayLog("异常订单号为：" + orderId.ToString(), "");
            throw ex;
          }
        }

                // A billID ending in 0001 runs the insert template for the extra item row, and any
                // other billID runs the update template. If the billID ends in 0001 but the insert
                // template is blank, neither runs.
                if (newk3id.EndsWith(@"0001")) {
                    if (!sqlStrForInsertPchShtOtherItem.Equals(""))
                    {
                        tempOtherStr = JsonProcess.replaceStr(tempOtherStr, jOrder, null, "采购管理 其他明细插入");
                        debugLog.displayLog(tempOtherStr, "");
                        sqlCmd.CommandText = tempOtherStr;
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
                        tempOtherStr = sqlStrForInsertPchShtOtherItem;
                    }
                }else if (!sqlStrForUpdatePchShtOtherItem.Equals(""))
                {
                    tempUpdateOtherStr = JsonProcess.replaceStr(tempUpdateOtherStr, jOrder, null, "采购管理 其他明细更新");
                    debugLog.displayLog(tempUpdateOtherStr, "");
                    sqlCmd.CommandText = tempUpdateOtherStr;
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
                    tempOtherStr = sqlStrForUpdatePchShtOtherItem;
                }

        doFlag++;
      }
      #endregion
      /*结束插入订单表和明细表*/
      tempOrderStr = sqlStrForInsertPchShtOrder;
      return doFlag;
    }

    /// <summary>
    /// A new JObject is built on every call, so a caller that changes it does not affect later
    /// calls.
    /// </summary>
    protected override JObject getUsingTable() {
      return new JObject() { { "UsingTableName", "xsjie" }, { "TimeColumnName", "xsrq" } };
    }
  }
}
