/*
 * Supplies one store variant's purchase-order steps by overriding PurchaseOrderProcessBase hooks.
 * BeforeOrdTmp runs a configured SQL template to get a new sheet number and writes it into the
 * order JSON. proOrderInsertForPchOrdTmp then writes the order through up to four configured
 * templates: a header insert, an insert and an update for each detail, and a header update. Both
 * methods run on the caller's command object, so they share its connection and any transaction set
 * on it. GetSqlforNewDrugCode falls back to a built-in query when no template is configured.
 */
using System;
using System.Linq;
using System.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;
using StoreManager;
using MySql.Data.MySqlClient;
using System.Security.Cryptography;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforzd : PurchaseOrderProcessBase
    {
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // The template comes from SqlStrForUpdatePchShtDetail and is filled from jOrder
                // alone, with no detail row.
                string scriptStr = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail, jOrder, null, "获取采购计划NO");

                string sheetId =  GetResultStrinFormSQL( scriptStr, sqlCmd);
                // An empty result throws, and the catch below catches that throw too, so the final
                // message carries both the outer and the inner text.
                if (!String.IsNullOrEmpty(sheetId))
                {
                    debugLog.displayLog("取到的采购计划新单号:" + sheetId,"");
                    // The number is written into the order object under the key "jOrder", so it
                    // travels with the order to later steps.
                    jOrder["jOrder"] = sheetId;
                }
                else
                {
                    throw new Exception("取到采购订单No为空");
                }
            }
            catch (Exception e)
            {
                throw new Exception("取采购计划新单号出现异常,错误为: " + e.Message.ToString());
            }
        }
        public override int proOrderInsertForPchOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            string scriptStrForPchOrdTmpOrder = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpOrder;
            string scriptStrForPchOrdTmpDetail = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpDetail;
            string scriptStrForupdatePchOrdTmpOrder = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpOrder;
            string scriptStrForupdatePchOrdTmpDetail = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpDetail;

            // Each working copy is filled for one use and then reset to the raw template, so every
            // fill starts from unfilled text. Without the reset, the second detail would be filled
            // from SQL that already holds the first detail's values.
            string tempStrForPchOrdTmpOrder = scriptStrForPchOrdTmpOrder;
            string tempStrForPchOrdTmpDetail = scriptStrForPchOrdTmpDetail;
            string tempStrForupdatePchOrdTmpOrder = scriptStrForupdatePchOrdTmpOrder;
            string tempStrForupdatePchOrdTmpDetail = scriptStrForupdatePchOrdTmpDetail;

            // orderId must be present and convertible to int; it is used only in log and error
            // text.
            int orderId = (int)jOrder["orderId"];

            // effectRow ends as the affected-row count of the last insert that ran, header or
            // detail, and the updates never change it. Example: a 1-row header insert followed by
            // three 1-row detail inserts returns 1; with both insert templates empty it returns 0.
            int effectRow = 0;
            // Each of the four steps is skipped when its template is null or empty, so
            // configuration alone decides which ones run.
            if (!String.IsNullOrEmpty(scriptStrForPchOrdTmpOrder))
            {//采购记录插入汇总表
                tempStrForPchOrdTmpOrder = JsonProcess.replaceStr(tempStrForPchOrdTmpOrder, jOrder, null, "采购记录 汇总插入");
                try
                {
                    effectRow = SqlProcessor.ExecuteCommd(tempStrForPchOrdTmpOrder, sqlCmd);
                }
                catch (Exception ie)
                {
                    debugLog.displayLog("插入采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId, "[异常]");
                    // Nothing is rolled back here; the exception carries the filled SQL up to the
                    // caller.
                    throw new Exception("插入采购记录汇总表时出现异常 具体是：" + ie.Message + "当前执行的sql是：" + tempStrForPchOrdTmpOrder);
                }
                tempStrForPchOrdTmpOrder = scriptStrForPchOrdTmpOrder;
            }

            // details must be an array of objects that each have a drugCode; for each detail the
            // insert runs before the update.
            foreach (JObject pchDetail in jOrder["details"])
            {
                string drugCode = pchDetail["drugCode"].ToString();
                if (!String.IsNullOrEmpty(scriptStrForPchOrdTmpDetail))
                {//采购记录插入明细表
                    tempStrForPchOrdTmpDetail = JsonProcess.replaceStr(tempStrForPchOrdTmpDetail, jOrder, pchDetail, "采购记录 明细插入");
                    try
                    {
                        effectRow = SqlProcessor.ExecuteCommd(tempStrForPchOrdTmpDetail, sqlCmd);
                    }
                    catch (Exception ie)
                    {
                        debugLog.displayLog("插入采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("插入采购记录明细表时出现异常 具体是：" + ie.Message + "当前执行的sql是：" + tempStrForPchOrdTmpDetail);
                    }
                    tempStrForPchOrdTmpDetail = scriptStrForPchOrdTmpDetail;
                }

                if (!String.IsNullOrEmpty(scriptStrForupdatePchOrdTmpDetail))
                {//采购记录更新明细表
                    tempStrForupdatePchOrdTmpDetail = JsonProcess.replaceStr(tempStrForupdatePchOrdTmpDetail, jOrder, pchDetail, "采购记录 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(tempStrForupdatePchOrdTmpDetail, sqlCmd);
                    }
                    catch (Exception ie)
                    {
                        debugLog.displayLog("更新采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("更新采购记录明细表时出现异常 具体是：" + ie.Message + "当前执行的sql是：" + tempStrForupdatePchOrdTmpDetail);
                    }
                    tempStrForupdatePchOrdTmpDetail = scriptStrForupdatePchOrdTmpDetail;
                }
            }
            if (!String.IsNullOrEmpty(scriptStrForupdatePchOrdTmpOrder))
            {//采购记录更新汇总表
                tempStrForupdatePchOrdTmpOrder = JsonProcess.replaceStr(tempStrForupdatePchOrdTmpOrder, jOrder, null, "采购记录 汇总更新");
                try
                {
                    SqlProcessor.ExecuteCommd(tempStrForupdatePchOrdTmpOrder, sqlCmd);
                }
                catch (Exception ie)
                {
                    debugLog.displayLog("更新采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId, "[异常]");
                    throw new Exception("更新采购记录汇总表时出现异常 具体是：" + ie.Message + "当前执行的sql是：" + tempStrForupdatePchOrdTmpOrder);
                }
                tempStrForupdatePchOrdTmpOrder = scriptStrForupdatePchOrdTmpOrder;
            }
            return effectRow;
        }

        protected override JObject getUsingTable()
        {
            return new JObject() {
                {"UsingTableName",""}
                ,{"TimeColumnName",""}
            };
        }
        protected override string GetSqlforNewDrugCode()
        {
            string sqlString = SysConfigRequest.Instance.SqlStrForNewDrugCode;
            // Whitespace-only configuration counts as missing here, while the checks in
            // proOrderInsertForPchOrdTmp only test for null or empty.
            if (string.IsNullOrWhiteSpace(sqlString))
            {
                // The fallback adds one to the largest five-character p_id in partbasic whose
                // p_specifications matches the VAL_sortId_1 text, or returns '90001' when none
                // matches; for example, a top p_id of 90012 yields 90013.
                sqlString = "select isnull((select max(p_id)+1 from partbasic where p_specifications ='VAL_sortId_1' and len(p_id)=5),'90001')";
            }
            return sqlString;
        }
    }
}
