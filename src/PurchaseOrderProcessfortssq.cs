/*
 * Customizes drug setup and goods receipt for one store schema. InitDrugInfo prepares an incoming
 * drug record in place by flattening its sort list into sortId_N and sortName_N keys. It then
 * creates a drugCode with the query from GetSqlforNewDrugCode when none was sent, and reports
 * success as a bool rather than by throwing. BeforePchTrans blanks a placeholder warehouse name.
 * proOrderInsertForPchTrans then runs the configured receipt templates in order: header insert,
 * then insert and update per line, then header update.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.Data;

namespace StoreManager
{
    namespace PurchaseOrderProcess
    {
          class PurchaseOrderProcessfortssq : PurchaseOrderProcessBase
        {
            /// <summary>
            /// Uses the configured SqlStrForNewDrugCode when it is non-empty. Otherwise the query
            /// returns MAX(ypid)+1, or 1 when ypzdk has no rows; for example, ypids up to 57 give
            /// 58.
            /// </summary>
            protected override string GetSqlforNewDrugCode()
            {
                if (string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForNewDrugCode))
                {
                    return "SELECT CASE WHEN COUNT(*)>0 THEN MAX(ypid)+1 ELSE 1 END  FROM  ypzdk  ";
                }

                return SysConfigRequest.Instance.SqlStrForNewDrugCode;
            }

            /// <summary>
            /// Returns true only when data is a JObject, the sort list was flattened without error,
            /// and a non-empty drugCode exists at the end. Each failure path logs the message,
            /// uploads it with SqlProcessor.uploadStoreErrorLog, and returns false instead of
            /// throwing.
            /// </summary>
            public override bool InitDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
            {
                bool bRet = false;

                if (requstObj == null || requstObj["data"] == null || !(requstObj["data"] is JObject))
                {
                    bRet = false;
                    debugLog.displayLog("socket收到的药品首营资料信息为空", "[异常]");
                    Dictionary<string, object> valDict = new Dictionary<string, object>()
                    {
                        ["drugCode"] = "",
                    };

                    SqlProcessor.uploadStoreErrorLog("socket收到的药品首营资料信息为空", "proRemoteOrder");
                    return bRet;
                }

                // This is the same object held inside requstObj, so every key set below is visible
                // to the caller through requstObj.
                JObject sourceObj = (JObject)requstObj["data"];
                //处理药品属性
                debugLog.displayLog("开始进行商品属性类别列表的处理");
                try
                {
                    // Both order ids are cleared to empty strings before any other processing.
                    sourceObj["goInnerOrderId"] = "";
                    sourceObj["goOrderId"] = "";

                    //登记药品属性值
                    if (sourceObj["sorts"] != null)
                    {
                        int i = 0;
                        // Each sort entry becomes two flat keys named after its sortListId. For
                        // example, {sortListId:1, sortId:"7", sortName:"A"} sets sortId_1="7" and
                        // sortName_1="A". A missing sortId or sortName throws and is handled by
                        // the catch below.
                        foreach (var sort in sourceObj["sorts"])
                        {
                            sourceObj["sortId_" + sourceObj["sorts"][i]["sortListId"]?.ToString()] = sourceObj["sorts"][i]["sortId"].ToString();
                            sourceObj["sortName_" + sourceObj["sorts"][i]["sortListId"]?.ToString()] = sourceObj["sorts"][i]["sortName"].ToString();
                            i++;
                        }
                    }
                    // Only sortName_1 is checked. If it holds this placeholder text, it is cleared
                    // to an empty string.
                    if (sourceObj["sortName_1"]?.ToString() == "不填")
                    {
                        sourceObj["sortName_1"] = "";
                    }

                }
                catch (Exception ex)
                {
                    bRet = false;
                    string strEx = string.Format("新建首营属性类别列表的处理失败 错误为:{0}", ex.Message.ToString());
                    debugLog.displayLog(strEx, "[异常]");
                    Dictionary<string, object> valDict = new Dictionary<string, object>()
                    {
                        ["drugCode"] = "",
                    };

                    SqlProcessor.uploadStoreErrorLog(strEx, "proRemoteOrder");
                    return bRet;
                }

                debugLog.displayLog("商品属性类别列表的处理完成,开始生成新的drugCode");
                //处理药品编码
                try
                {
                    string strCommand = GetSqlforNewDrugCode();

                    // Fails early when neither a configured nor a built-in query is available.
                    if (string.IsNullOrWhiteSpace(strCommand))
                    {
                        bRet = false;
                        string strEx = string.Format("新建首营获取的商品编码sql为空");
                        debugLog.displayLog(strEx, "[异常]");
                        Dictionary<string, object> valDict = new Dictionary<string, object>()
                        {
                            ["drugCode"] = "",
                        };

                        SqlProcessor.uploadStoreErrorLog(strEx, "proRemoteOrder");
                        return bRet;
                    }

                    // A drugCode already supplied in the request is kept. Only a missing or empty
                    // code triggers the query, which is filled from sourceObj, including the
                    // sortId_N keys set above.
                    if (sourceObj["drugCode"] == null || sourceObj["drugCode"].ToString().Equals(""))
                    {
                        string newDrugCode = "";
                        strCommand = JsonProcess.replaceStr(strCommand, sourceObj, null, "药品首营新增首营药品编码");
                        debugLog.displayLog("准备生成新的drugCode, 运行的sql为: " + strCommand, "");
                        // This call takes no sqlCmd, unlike the calls made inside order
                        // processing.
                        newDrugCode = GetResultStrinFormSQL(strCommand);
                        sourceObj["drugCode"] = newDrugCode;
                    }

                    // A second check is needed because the query itself can return an empty
                    // result.
                    if (sourceObj["drugCode"] == null || sourceObj["drugCode"].ToString().Equals(""))
                    {
                        bRet = false;
                        string strEx = string.Format("新建首营获取的商品编码为空");
                        debugLog.displayLog(strEx, "");
                        Dictionary<string, object> valDict = new Dictionary<string, object>()
                        {
                            ["drugCode"] = "",
                        };

                        SqlProcessor.uploadStoreErrorLog(strEx, "proRemoteOrder");
                        return bRet;
                    }

                    bRet = true;
                    debugLog.displayLog("药品首营新增首营药品编码为: " + sourceObj["drugCode"].ToString());
                }
                catch (Exception ex)
                {
                    bRet = false;
                    string strEx = string.Format("新建首营获取的商品编码出错 错误为:{0}", ex.Message.ToString());
                    debugLog.displayLog(strEx, "");
                    Dictionary<string, object> valDict = new Dictionary<string, object>()
                    {
                        ["drugCode"] = "",
                    };

                    SqlProcessor.uploadStoreErrorLog(strEx, "proRemoteOrder");
                    return bRet;
                }

                return bRet;
            }
            /// <summary>
            /// The order must contain wareName; a trimmed value equal to the placeholder text is
            /// replaced with an empty string.
            /// </summary>
            public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
            {
                if (jOrder["wareName"].ToString().Trim() == "不填")
                {
                    jOrder["wareName"] = "";
                }
            }
            /// <summary>
            /// Returns the header insert's count when nothing that follows returns a positive
            /// count. It returns 1 when the last executed statement affected rows, and 0 when no
            /// header insert ran and the last count was not positive. The isRejectedCheck argument
            /// is not read here.
            /// </summary>
            public override int proOrderInsertForPchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, bool isRejectedCheck, Log debugLog)
            {
                string oitcmd = SysConfigRequest.Instance.SqlStrForInsertPchTransOrder;
                string oidcmd = SysConfigRequest.Instance.SqlStrForInsertPchTransDetail;
                string ouocmd = SysConfigRequest.Instance.SqlStrForUpdatePchTransOrder;
                string oudcmd = SysConfigRequest.Instance.SqlStrForUpdatePchTransDetail;
                string real_oitcmd = oitcmd;
                string real_oidcmd = oidcmd;
                string real_ouocmd = ouocmd;
                string real_oudcmd = oudcmd;
                int orderId = (int)jOrder["orderId"];
                int res = 0;
                // resre holds the header insert's count separately, because res is overwritten by
                // every later statement.
                int resre = 0;
                if (false == string.IsNullOrEmpty(oitcmd))
                {
                    real_oitcmd = JsonProcess.replaceStr(real_oitcmd, jOrder, null, "收货管理 汇总插入");
                    try
                    {
                        res = SqlProcessor.ExecuteCommd(real_oitcmd, sqlCmd);
                        resre = res;
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入收货汇总表时出现异常");
                        debugLog.displayLog("异常订单号为：" + orderId.ToString());
                        throw new Exception("插入收货汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + real_oitcmd);
                    }
                    real_oitcmd = oitcmd;
                }
                // Every element of details must be a JObject with a drugCode, which is used only
                // in messages. Each line is inserted and then updated.
                foreach (JObject orderDrug in jOrder["details"])
                {
                    string drugCode = orderDrug["drugCode"].ToString();
                    if (false == string.IsNullOrEmpty(oidcmd))
                    {
                        real_oidcmd = JsonProcess.replaceStr(real_oidcmd, jOrder, orderDrug, "收货管理 明细插入");
                        try
                        {
                            res = SqlProcessor.ExecuteCommd(real_oidcmd, sqlCmd);

                        }
                        catch (Exception ex)
                        {
                            debugLog.displayLog("插入收货明细表时出现异常");
                            debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处");
                            throw new Exception("插入收货明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + real_oidcmd);
                        }
                        // The raw template is restored so the next line is substituted into fresh
                        // SQL rather than into the previous line's filled statement.
                        real_oidcmd = oidcmd;
                    }
                    if (false == string.IsNullOrEmpty(oudcmd))
                    {
                        real_oudcmd = JsonProcess.replaceStr(real_oudcmd, jOrder, orderDrug, "收货管理 明细更新");
                        try
                        {
                            // Unlike the other store profiles, update counts are also assigned to
                            // res here, so the last statement run decides the check below.
                            res = SqlProcessor.ExecuteCommd(real_oudcmd, sqlCmd);

                        }
                        catch (Exception ex)
                        {
                            debugLog.displayLog("更新收货明细表时出现异常");
                            debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处");
                            throw new Exception("更新收货明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + real_oudcmd);
                        }
                        real_oudcmd = oudcmd;
                    }
                }
                if (false == string.IsNullOrEmpty(ouocmd))
                {
                    real_ouocmd = JsonProcess.replaceStr(real_ouocmd, jOrder, null, "收货管理 汇总更新");
                    try
                    {
                        res = SqlProcessor.ExecuteCommd(real_ouocmd, sqlCmd);

                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新收货汇总表时出现异常");
                        debugLog.displayLog("异常订单号为：" + orderId.ToString());
                        throw new Exception("更新收货汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + real_ouocmd);
                    }
                    real_ouocmd = ouocmd;
                }
                // For example, a header insert of 1 followed by a last update of 0 returns 1. With
                // no header template and a last count of 3, the method returns 1.
                if (res > 0)
                {
                    resre = 1;
                }
                return resre;
            }
            protected override JObject getUsingTable()
            {
                return new JObject
                {
                    ["UsingTableName"] = "lsb",
                    ["TimeColumnName"] = "销售日期"
                };
            }
        }
    }
}
