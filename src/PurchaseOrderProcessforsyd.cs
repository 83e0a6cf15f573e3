/*
 * Customizes purchase-order handling for another store schema. It follows the same pattern as the
 * other store profiles. BeforeOrdTmp fetches a new plan number through a configured query and
 * writes it onto the order as "jOrder". proOrderInsertForPchOrdTmp runs the configured
 * header-insert, per-line insert and update, and header-update templates in that order. Each
 * template is filled by JsonProcess.replaceStr from the order and the current detail line. The
 * class also supplies the sales table jhysdcl with its rq time column, and a fallback query that
 * builds category-prefixed product codes.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Data;

namespace StoreManager
{
    namespace PurchaseOrderProcess
    {
        class PurchaseOrderProcessforsyd : PurchaseOrderProcessBase
        {
            public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
            {
                // An empty number throws inside the try and is rewrapped by the catch. The message
                // reaching the caller has the outer prefix followed by the inner one.
                try
                {
                    string strCommand = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail, jOrder, null, "获取采购计划NO");
                    string res = GetResultStrinFormSQL(strCommand, sqlCmd);
                    if (false == string.IsNullOrEmpty(res))
                    {
                        debugLog.displayLog("取到的采购计划新单号:" + res, "");
                        // The number is set on the ref order object, so templates filled from this
                        // order later can see it.
                        jOrder["jOrder"] = res;
                    }
                    else
                    {
                        throw new Exception("取到采购订单No为空");
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("取采购计划新单号出现异常,错误为: " + ex.Message.ToString());
                }
            }

            /// <summary>
            /// Returns the header insert's count, overwritten by each detail insert that runs;
            /// update counts are ignored. It returns 0 when neither insert template is set. Any
            /// failing statement throws with the filled SQL in the message.
            /// </summary>
            public override int proOrderInsertForPchOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
            {
                string oitcmd = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpOrder;
                string oidcmd = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpDetail;
                string ouocmd = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpOrder;
                string oudcmd = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpDetail;
                string real_oitcmd = oitcmd;
                string real_oidcmd = oidcmd;
                string real_ouocmd = ouocmd;
                string real_oudcmd = oudcmd;
                // Casting orderId to int happens before any SQL, so an order without a usable
                // orderId fails immediately. The value is used only in messages.
                int orderId = (int)jOrder["orderId"];
                int res = 0;
                // Each step runs only when its template is non-empty.
                if (false == string.IsNullOrEmpty(oitcmd))
                {
                    real_oitcmd = JsonProcess.replaceStr(real_oitcmd, jOrder, null, "采购记录 汇总插入");
                    try
                    {
                        res = SqlProcessor.ExecuteCommd(real_oitcmd, sqlCmd);

                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入采购记录汇总表时出现异常", "[异常]");
                        debugLog.displayLog("异常订单号为：" + orderId.ToString(), "[异常]");
                        throw new Exception("插入采购记录汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + real_oitcmd);
                    }
                    real_oitcmd = oitcmd;
                }
                // Lines are processed in array order, with insert then update for each line. Every
                // element must be a JObject with a drugCode.
                foreach (JObject orderDrug in jOrder["details"])
                {
                    string drugCode = orderDrug["drugCode"].ToString();
                    if (false == string.IsNullOrEmpty(oidcmd))
                    {
                        real_oidcmd = JsonProcess.replaceStr(real_oidcmd, jOrder, orderDrug, "采购记录 明细插入");
                        try
                        {
                            res = SqlProcessor.ExecuteCommd(real_oidcmd, sqlCmd);

                        }
                        catch (Exception ex)
                        {
                            debugLog.displayLog("插入采购记录明细表时出现异常", "[异常]");
                            debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                            throw new Exception("插入采购记录明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + real_oidcmd);
                        }
                        // The unfilled template is restored so the next line is substituted into
                        // fresh SQL. Without this, the next line would reuse text already filled
                        // with the previous line's values.
                        real_oidcmd = oidcmd;
                    }
                    if (false == string.IsNullOrEmpty(oudcmd))
                    {
                        real_oudcmd = JsonProcess.replaceStr(real_oudcmd, jOrder, orderDrug, "采购记录 明细更新");
                        try
                        {
                            SqlProcessor.ExecuteCommd(real_oudcmd, sqlCmd);

                        }
                        catch (Exception ex)
                        {
                            debugLog.displayLog("更新采购记录明细表时出现异常", "[异常]");
                            debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                            throw new Exception("更新采购记录明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + real_oudcmd);
                        }
                        // Resetting has the same purpose for the update template, which is filled
                        // anew for each line.
                        real_oudcmd = oudcmd;
                    }
                }
                // The header update comes after all detail work has finished.
                if (false == string.IsNullOrEmpty(ouocmd))
                {
                    real_ouocmd = JsonProcess.replaceStr(real_ouocmd, jOrder, null, "采购记录 汇总更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(real_ouocmd, sqlCmd);

                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新采购记录汇总表时出现异常", "[异常]");
                        debugLog.displayLog("异常订单号为：" + orderId.ToString(), "[异常]");
                        throw new Exception("更新采购记录汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + real_ouocmd);
                    }
                    real_ouocmd = ouocmd;
                }
                return res;
            }
            protected override JObject getUsingTable()
            {
                return new JObject
                {
                    ["UsingTableName"] = "jhysdcl",
                    ["TimeColumnName"] = "rq"
                };
            }

            /// <summary>
            /// A non-blank SqlStrForNewDrugCode setting overrides the built-in query.
            /// </summary>
            protected override string GetSqlforNewDrugCode()
            {
                string strCommand = SysConfigRequest.Instance.SqlStrForNewDrugCode;
                if (string.IsNullOrWhiteSpace(strCommand))
                {
                    // The fallback query pads the text in the VAL_sortId_1 slot with zeros to a
                    // 4-character prefix. It then finds the highest spbh starting with that
                    // prefix, adds one to characters 5–7, and left-pads the result to three
                    // digits. For example, with AB in that slot, the prefix is AB00; a top code of
                    // AB00041 yields AB00042. When no code matches, the inner result is NULL and
                    // isnull gives AB00001.
                    strCommand = "select isnull((select left('VAL_sortId_1'+'0000',4)+ right ('000'+cast(cast(substring((select top 1 spbh from spda where spbh like left('VAL_sortId_1'+'0000',4)+'%' order by spbh desc),5,3) as numeric)+1 as varchar),3)),left('VAL_sortId_1'+'0000',4)+'001')";
                }
                return strCommand;
            }
        }
    }
}
