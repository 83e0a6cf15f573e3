/*
 * Adapts the base purchase-order process to one store database. It supplies the default query for
 * new drug codes, prepares incoming drug data, names the sales history table and writes received
 * purchase orders. InitDrugInfo first flattens the request's category list into top-level fields.
 * It then fills drugCode through GetSqlforNewDrugCode and GetResultStrinFormSQL, so the flattened
 * fields already exist when the code query is filled. BeforePchTrans blanks a placeholder
 * warehouse name. proOrderInsertForPchTrans then runs the configured insert and update templates
 * on the caller's command and throws on any failed statement.
 */
using System;

using System.Data;
using System.Data.Common;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

using MySql.Data.MySqlClient;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforts : PurchaseOrderProcessBase
    {
        /// <summary>
        /// Uses the configured SQL when it is set. Otherwise the default returns MAX(ypid)+1 from
        /// ypzdk, or 1 when the table has no rows; for example, a highest ypid of 41 yields 42.
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            if (string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForNewDrugCode))
            {
                return "SELECT  iif(COUNT(*)>0,MAX(ypid)+1,1)  FROM  ypzdk  ";
            }
            else
            {
                return SysConfigRequest.Instance.SqlStrForNewDrugCode;
            }
        }

        /// <summary>
        /// 验证并接受药品信息 , josn转为对象 , 并且做一些必要的数据取得
        /// </summary>
        /// <param name="msgId"></param>
        /// <param name="requstObj"></param>
        /// <param name="debugLog"></param>
        /// <returns></returns>
        public override bool InitDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            bool resumeTrans = false;
            // Only a JObject under "data" is accepted. A null request, a missing data field, or an
            // array or scalar there is logged locally and uploaded, and the method returns false.
            if (requstObj == null || requstObj["data"] == null || (!(requstObj["data"] is JObject)))
            {
                resumeTrans = false;
                debugLog.displayLog("socket收到的药品首营资料信息为空", "[异常]");

                SqlProcessor.uploadStoreErrorLog("socket收到的药品首营资料信息为空", "proRemoteOrder");
                return resumeTrans;
            }

            // jdrugInfo is the same object held by requstObj, so every field written below is
            // visible to the caller through requstObj.
            JObject jdrugInfo = (JObject)requstObj["data"];

            debugLog.displayLog("开始进行商品属性类别列表的处理", "");
            try
            {
                // Both order ids are reset to empty strings on every call, so values sent in the
                // request are not carried forward.
                jdrugInfo["goInnerOrderId"] = "";
                jdrugInfo["goOrderId"] = "";
                if (jdrugInfo["sorts"] != null)
                {
                    // Entries are read by the counter i, which advances in step with the foreach,
                    // rather than through t. Each entry becomes two fields keyed by its
                    // sortListId: {sortListId:"1", sortId:"a", sortName:"b"} gives sortId_1 = "a"
                    // and sortName_1 = "b". A missing sortId or sortName throws, and the catch
                    // below turns that into a false return. A missing sortListId produces the keys
                    // "sortId_" and "sortName_".
                    int i = 0;
                    foreach (JToken t in jdrugInfo["sorts"])
                    {
                        jdrugInfo["sortId_" + jdrugInfo["sorts"][i]["sortListId"]?.ToString()] = jdrugInfo["sorts"][i]["sortId"].ToString();
                        jdrugInfo["sortName_" + jdrugInfo["sorts"][i]["sortListId"]?.ToString()] = jdrugInfo["sorts"][i]["sortName"].ToString();
                        i++;
                    }
                }
                // A level-1 category name of "不填" is stored as an empty string, so later templates
                // receive a blank value instead.
                if (jdrugInfo["sortName_1"]?.ToString() == "不填")
                {
                    jdrugInfo["sortName_1"] = "";
                }
            }
            catch (Exception ec)
            {
                resumeTrans = false;
                string logStr = string.Format("新建首营属性类别列表的处理失败 错误为:{0}", ec.Message.ToString());
                debugLog.displayLog(logStr, "[异常]");

                SqlProcessor.uploadStoreErrorLog(logStr, "proRemoteOrder");
                return resumeTrans;
            }
            debugLog.displayLog("商品属性类别列表的处理完成,开始生成新的drugCode", "");
            try
            {
                string strSql = GetSqlforNewDrugCode();
                if (string.IsNullOrWhiteSpace(strSql))
                {
                    resumeTrans = false;
                    string logStr2 = string.Format("新建首营获取的商品编码sql为空");
                    debugLog.displayLog(logStr2, "[异常]");

                    SqlProcessor.uploadStoreErrorLog(logStr2, "proRemoteOrder");
                    return resumeTrans;
                }

                // A drugCode already present in the request is kept. Only an absent or empty code
                // triggers the query, which is first filled from jdrugInfo, including the sortId_
                // and sortName_ fields written above.
                if (jdrugInfo["drugCode"] == null || jdrugInfo["drugCode"].ToString().Equals(""))
                {
                    string drugIndex = "";
                    strSql = JsonProcess.replaceStr(strSql, jdrugInfo, null, "药品首营新增首营药品编码");
                    debugLog.displayLog("准备生成新的drugCode, 运行的sql为: " + strSql, "");
                    drugIndex = GetResultStrinFormSQL(strSql);
                    jdrugInfo["drugCode"] = drugIndex;
                }

                // Checked again because the query can return an empty result; an empty code stops
                // processing with false.
                if (jdrugInfo["drugCode"] == null || jdrugInfo["drugCode"].ToString().Equals(""))
                {
                    resumeTrans = false;
                    string logStr2 = string.Format("新建首营获取的商品编码为空");
                    debugLog.displayLog(logStr2, "");

                    SqlProcessor.uploadStoreErrorLog(logStr2, "proRemoteOrder");
                    return resumeTrans;
                }
                resumeTrans = true;
                debugLog.displayLog("药品首营新增首营药品编码为: " + jdrugInfo["drugCode"].ToString(), "");
            }
            catch (Exception e)
            {
                resumeTrans = false;
                string logStr2 = string.Format("新建首营获取的商品编码出错 错误为:{0}", e.Message.ToString());
                debugLog.displayLog(logStr2, "");

                SqlProcessor.uploadStoreErrorLog(logStr2, "proRemoteOrder");
                return resumeTrans;
            }
            return resumeTrans;
        }

        //历史记录查询使用的表
        protected override JObject getUsingTable()
        {
            return new JObject()
                                {
                                        { "UsingTableName" , "lsb" },
                                        { "TimeColumnName" , "销售日期"}
                        };
        }

        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            // The value is trimmed before comparing, so " 不填 " is blanked too. wareName must be
            // present, since ToString is called on it directly.
            if(jOrder["wareName"].ToString().Trim() == "不填")
            {
                jOrder["wareName"] = "";
            }
        }

        /// <summary>
        /// Writes one received order in a fixed sequence: the header insert, then an insert and an
        /// update for each detail, then the header update. Each step runs only when its configured
        /// template is non-empty, and all steps share the caller's sqlCmd. A failing statement is
        /// logged with the order id and rethrown with its SQL text, which stops the remaining
        /// steps.
        /// </summary>
        public override int proOrderInsertForPchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, bool isRejectedCheck, Log debugLog)
        {
            string strPchTransOrderSql = SysConfigRequest.Instance.SqlStrForInsertPchTransOrder;
            string strPchTransDetailSql = SysConfigRequest.Instance.SqlStrForInsertPchTransDetail;

            string strPchTransOrderSql2 = SysConfigRequest.Instance.SqlStrForUpdatePchTransOrder;
            string strPchTransDetailSql2 = SysConfigRequest.Instance.SqlStrForUpdatePchTransDetail;

            string strSql = strPchTransOrderSql;
            string strSql2 = strPchTransDetailSql;

            string strSql3 = strPchTransOrderSql2;
            string strSql4 = strPchTransDetailSql2;



            // orderId must convert to Int32; it is used only in log messages.
            Int32 orderid = (Int32)jOrder["orderId"];
            // ret holds the affected-row count of the most recently executed statement, and doRet
            // holds the header insert count.
            Int32 ret = 0, doRet = 0;
            if (!string.IsNullOrEmpty(strPchTransOrderSql))
            {
                strSql = JsonProcess.replaceStr(strSql, jOrder, null, "收货管理 汇总插入");
                try
                {
                    ret = SqlProcessor.ExecuteCommd(strSql, sqlCmd);
                    doRet = ret;
                }
                catch (Exception oilException)
                {
                    debugLog.displayLog("插入收货汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + orderid.ToString(), "");
                    throw new Exception("插入收货汇总表时出现异常 具体是：" + oilException.Message + "当前执行的sql是：" + strSql);
                }
                strSql = strPchTransOrderSql;
            }
            // details must be an array of objects. Each element is passed to replaceStr as the row
            // source alongside the order header.
            foreach (JObject dt in jOrder["details"])
            {
                string drugCode = dt["drugCode"].ToString();
                if (!string.IsNullOrEmpty(strPchTransDetailSql))
                {
                    strSql2 = JsonProcess.replaceStr(strSql2, jOrder, dt, "收货管理 明细插入");
                    try
                    {
                        ret = SqlProcessor.ExecuteCommd(strSql2, sqlCmd);
                    }
                    catch (Exception oilException)
                    {
                        debugLog.displayLog("插入收货明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderid.ToString() + "及药品编码=" + drugCode + "处", "");
                        throw new Exception("插入收货明细表时出现异常 具体是：" + oilException.Message + "当前执行的sql是：" + strSql2);
                    }
                    // Resets strSql2 to the unfilled template, so the next detail is filled from
                    // the placeholders and not from this detail's already substituted SQL.
                    strSql2 = strPchTransDetailSql;
                }

                if (!string.IsNullOrEmpty(strPchTransDetailSql2))
                {
                    strSql4 = JsonProcess.replaceStr(strSql4, jOrder, dt, "收货管理 明细更新");
                    try
                    {
                        ret = SqlProcessor.ExecuteCommd(strSql4, sqlCmd);
                    }
                    catch (Exception oilException)
                    {
                        debugLog.displayLog("更新收货明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + orderid.ToString() + "及药品编码=" + drugCode + "处", "");
                        throw new Exception("更新收货明细表时出现异常 具体是：" + oilException.Message + "当前执行的sql是：" + strSql4);
                    }
                    // Same reset for the detail update template.
                    strSql4 = strPchTransDetailSql2;
                }

            }

            if (!string.IsNullOrEmpty(strPchTransOrderSql2))
            {
                strSql3 = JsonProcess.replaceStr(strSql3, jOrder, null, "收货管理 汇总更新");
                try
                {
                    ret = SqlProcessor.ExecuteCommd(strSql3, sqlCmd);
                }
                catch (Exception oilException)
                {
                    debugLog.displayLog("更新收货汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + orderid.ToString(), "");
                    throw new Exception("更新收货汇总表时出现异常 具体是：" + oilException.Message + "当前执行的sql是：" + strSql3);
                }
                strSql3 = strPchTransOrderSql2;
            }
            // Returns 1 when the last executed statement affected rows, otherwise the header
            // insert count. For example: header insert 1 with header update 0 returns 1; header
            // insert 3 with header update 0 returns 3; header insert 0 with a final detail update
            // of 2 returns 1; no configured templates returns 0.
            if (ret > 0)
            {
                doRet = 1;
            }
            return doRet;
        }
    }

}
