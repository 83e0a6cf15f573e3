/*
 * Assigns a purchase-record (JH) bill number to an order and then writes its purchase sheet from
 * SQL templates read from SysConfigRequest. BeforePchSht fills the inherited jdInnerOrderId and
 * jdOrderId fields through getNewBillNoNo and copies them into jOrder under the jh keys.
 * proOrderInsertForPchSht then fills every template from jOrder via JsonProcess.replaceStr, adding
 * the current detail where there is one. It runs them in a fixed order on the shared sqlCmd:
 * header insert, then an insert and an update for each detail, then a header update. A template
 * left empty in configuration skips its step, and any failure is logged and rethrown with the SQL
 * text.
 */
using Newtonsoft.Json.Linq;
using StoreManager.PurchaseOrderProcess;
using System;
using System.Data;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforyjlls : PurchaseOrderProcessBase
    {

        /// <summary>
        /// Returns the configured new-drug-code query as it stands, with no fallback when it is
        /// empty.
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }


        public override void BeforePchSht(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // The ref arguments write straight into the inherited fields, so they keep the new
                // number after this method returns.
                getNewBillNoNo("JH", ref jdInnerOrderId, ref jdOrderId, sqlConn, sqlCmd);
                debugLog.displayLog("取到的进货记录新单号：" + jdInnerOrderId, "");
                au += "  取到的进货记录新单号：" + jdInnerOrderId;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取进货记录新单号出现异常：" + ex.Message, "");
                // The rethrow stops processing before jOrder is touched, so the order never
                // receives a partial number.
                throw new Exception("取进货记录新单号出现异常:" + ex.Message);
            }
            // An empty result from the numbering query is rejected here instead of being passed on
            // into jOrder.
            if (jdInnerOrderId.Equals("") || jdOrderId.Equals(""))
            {
                debugLog.displayLog("进货记录生成的新单号为空。。。", "");
                throw new Exception("进货记录生成的新单号为空。。。");
            }
            // Templates that want the new number must refer to these jh keys, not to the jd field
            // names.
            jOrder["jhInnerOrderId"] = jdInnerOrderId;
            jOrder["jhOrderId"] = jdOrderId;
        }

        /// <summary>
        /// Returns what SqlProcessor.ExecuteCommd reported for the last insert that ran, either the
        /// header insert or the final detail insert. Update results are discarded, and 0 comes back
        /// when no insert template is configured.
        /// </summary>
        public override int proOrderInsertForPchSht(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            string sqlStrForPchSht = SysConfigRequest.Instance.SqlStrForInsertPchShtOrder;
            string sqlStrForPchShtD = SysConfigRequest.Instance.SqlStrForInsertPchShtDetail;
            string sqlStrForPchShtOI = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
            string sqlStrForPchShtUpd = SysConfigRequest.Instance.SqlStrForUpdatePchShtOrder;
            string sqlStrForPchShtUpdD = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
            string sqlStrForPchShtUpdOI = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;

            // Working copies: each step overwrites its copy with the filled text and then restores
            // the raw template. The next detail is therefore filled from placeholders again, not
            // from the previous detail's finished SQL.
            string insertPchShtSqlStr = sqlStrForPchSht;
            string insertPchShtDetailSqlStr = sqlStrForPchShtD;
            string insertPchShtOIStr = sqlStrForPchShtOI;
            string updatePchShtSqlStr = sqlStrForPchShtUpd;
            string updatePchShtDetailSqlStr = sqlStrForPchShtUpdD;
            string updatePchShtOInsertStr = sqlStrForPchShtUpdOI;

            int resultTemp = 0; 
            // orderId must hold an integer, or the cast throws before any SQL runs; the value
            // feeds only the log and error messages.
            int oInnerId = (int)jOrder["orderId"];

            #region  插入进货单

            if (!string.IsNullOrEmpty(sqlStrForPchSht))
            {
                insertPchShtSqlStr = JsonProcess.replaceStr(insertPchShtSqlStr, jOrder, null, "进货管理 汇总插入");
                try
                {
                    resultTemp = SqlProcessor.ExecuteCommd(insertPchShtSqlStr, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入进货汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + oInnerId.ToString(), "");
                    throw new Exception("插入进货汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + insertPchShtSqlStr);
                }
                insertPchShtSqlStr = sqlStrForPchSht;
            }
            #endregion

            #region  插入采购订单明细
            // details must be an array of objects; with an empty array only the header steps run.
            foreach (JObject detail in jOrder["details"])
            {
                string drugCode = detail["drugCode"].ToString();

                if (!string.IsNullOrEmpty(sqlStrForPchShtD))
                {
                    insertPchShtDetailSqlStr = JsonProcess.replaceStr(insertPchShtDetailSqlStr, jOrder, detail, "进货管理 明细插入");
                    try
                    {
                        resultTemp = SqlProcessor.ExecuteCommd(insertPchShtDetailSqlStr, sqlCmd);
                    }
                    catch (Exception ex3)
                    {
                        debugLog.displayLog("插入进货明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + oInnerId.ToString() + "及药品编码=" + drugCode + "处", "");
                        throw new Exception("插入进货明细表时出现异常 具体是：" + ex3.Message + "当前执行的sql是：" + insertPchShtDetailSqlStr);
                    }
                    insertPchShtDetailSqlStr = sqlStrForPchShtD;
                }

                #region  更新采购订单明细 
                // The detail update runs right after the insert for the same detail, so it can act
                // on the row just written.
                if (!string.IsNullOrEmpty(sqlStrForPchShtUpdD))
                {
                    updatePchShtDetailSqlStr = JsonProcess.replaceStr(updatePchShtDetailSqlStr, jOrder, detail, "进货管理 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(updatePchShtDetailSqlStr, sqlCmd);
                    }
                    catch (Exception ex4)
                    {
                        debugLog.displayLog("更新进货明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + oInnerId.ToString() + "及药品编码=" + drugCode + "处", "");
                        throw new Exception("更新进货明细表时出现异常 具体是：" + ex4.Message + "当前执行的sql是：" + updatePchShtDetailSqlStr);
                    }
                    updatePchShtDetailSqlStr = sqlStrForPchShtUpdD;
                }
                #endregion

            }

            #endregion

            #region 更新采购订单

            // The header update runs once, after every detail has been inserted and updated.
            if (!string.IsNullOrEmpty(sqlStrForPchShtUpd))
            {
                updatePchShtSqlStr = JsonProcess.replaceStr(updatePchShtSqlStr, jOrder, null, "进货管理 汇总更新");
                sqlCmd.CommandText = updatePchShtSqlStr;
                try
                {
                    SqlProcessor.ExecuteCommd(updatePchShtSqlStr, sqlCmd);
                }
                catch (Exception ex5)
                {
                    debugLog.displayLog("更新进货汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + oInnerId.ToString(), "");
                    throw new Exception("更新进货汇总表时出现异常 具体是：" + ex5.Message + "当前执行的sql是：" + updatePchShtSqlStr);
                }
                updatePchShtSqlStr = sqlStrForPchShtUpd;
            }

            #endregion

            return resultTemp;
        }
        /// <summary>
        /// For JH, runs the query configured as SqlStrForInsertPchShtOtherItem through
        /// GetResultStrinFormSQL; any other sheet type gets an empty query string.
        /// </summary>
        private void getNewBillNoNo(string sheetType, ref string innerOrderId, ref string orderId, IDbConnection sqlConn, IDbCommand sqlCmd)
        {
            string sqlStr = "";
            if (sheetType == "JH")
            { // 采购单的最大单号
                sqlStr = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
            }
            else
            {
                sqlStr = "";
            }
            innerOrderId = GetResultStrinFormSQL(sqlStr, sqlCmd);
            // Both ids receive the same single query result.
            orderId = innerOrderId;
        }
    }
}
