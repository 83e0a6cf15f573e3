/*
 * Adapts the shared purchase-order flow so an order's header and lines are written through up to
 * four SQL templates taken from SysConfigRequest. IsEnterPchSht answers true when any of those
 * four templates is non-empty. proOrderInsertForPchSht then runs them in a fixed order: header
 * insert, then an insert and an update for each entry in details, then the header update. Each
 * template is filled from the order JSON by JsonProcess.replaceStr and run on the one sqlCmd,
 * whose timeout proOrderBeforeInsert raises beforehand. IsEnterPchRejected applies the same
 * any-template-set test to the four rejection templates.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Data;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforhdqbz: PurchaseOrderProcessBase
    {

        public override void proOrderBeforeInsert(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, ref JToken tempData, Log debugLog)
        {
                // CommandTimeout is in seconds, so statements run later on this shared command may
                // take up to five minutes before timing out.
                sqlCmd.CommandTimeout = 300;
        }
        public override bool IsEnterPchSht(JObject jOrder, Log debugLog)
        {
            // The test is Equals(""), so a template holding only spaces still counts as configured
            // here.
            return !SysConfigRequest.Instance.SqlStrForInsertPchShtOrder.Equals("") ||
                   !SysConfigRequest.Instance.SqlStrForInsertPchShtDetail.Equals("") ||
                   !SysConfigRequest.Instance.SqlStrForUpdatePchShtOrder.Equals("") ||
                   !SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail.Equals("");
        }
        public override int proOrderInsertForPchSht(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            string sqlForInsertPchShtOrder = SysConfigRequest.Instance.SqlStrForInsertPchShtOrder;
            string sqlForInsertPchShtDetail = SysConfigRequest.Instance.SqlStrForInsertPchShtDetail;
            string sqlForUpdatePchShtOrder = SysConfigRequest.Instance.SqlStrForUpdatePchShtOrder;
            string sqlForUpdatePchShtDetail = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;

            // The working copies receive the substituted SQL, while the originals stay as
            // templates so that each step can start again from the unfilled text.
            string newSqlForInsertPchShtOrder = sqlForInsertPchShtOrder;
            string newSqlForInsertPchShtDetail = sqlForInsertPchShtDetail;
            string newSqlForUpdatePchShtOrder = sqlForUpdatePchShtOrder;
            string newSqlForUpdatePchShtDetail = sqlForUpdatePchShtDetail;

            // Only the header insert's affected-row count is stored here and the detail and update
            // results are discarded, so the method returns 0 when no header insert template is
            // set.
            int rtnPuchaseOrderDetailCount = 0;
            // Read once up front and used only in the error log lines below.
            int iOrderId = (int)jOrder["orderId"];
            if (!String.IsNullOrEmpty(sqlForInsertPchShtOrder))
            {
                newSqlForInsertPchShtOrder = JsonProcess.replaceStr(newSqlForInsertPchShtOrder, jOrder, null, "进货管理 汇总插入");
                try
                {
                    rtnPuchaseOrderDetailCount = SqlProcessor.ExecuteCommd(newSqlForInsertPchShtOrder, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入进货汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + iOrderId, "[异常]");
                    // Throwing ends the method, so no detail or update statement runs after a
                    // failed header insert; the message carries the filled SQL for diagnosis.
                    throw new Exception("插入进货汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + newSqlForInsertPchShtOrder);
                }
                newSqlForInsertPchShtOrder = sqlForInsertPchShtOrder;
            }

            // Each element of details must be a JSON object; for every line the insert template
            // runs before that line's update template.
            foreach (JObject jPchDetail in jOrder["details"])
            {
                // The drug code is used only to pinpoint the failing line in the log.
                String tempDrugCodeOrder = jPchDetail["drugCode"].ToString();
                if (!String.IsNullOrEmpty(sqlForInsertPchShtDetail))
                {
                    newSqlForInsertPchShtDetail = JsonProcess.replaceStr(newSqlForInsertPchShtDetail, jOrder, jPchDetail, "进货管理 明细插入");
                    try
                    {
                        
                        SqlProcessor.ExecuteCommd(newSqlForInsertPchShtDetail, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入进货明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + iOrderId + "及药品编码=" + tempDrugCodeOrder + "处", "[异常]");
                        throw new Exception("插入进货明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + newSqlForInsertPchShtDetail);
                    }
                    // Reset to the template; without this, the next line would be substituted into
                    // the SQL already filled for the previous line.
                    newSqlForInsertPchShtDetail = sqlForInsertPchShtDetail;
                }
                if (!String.IsNullOrEmpty(sqlForUpdatePchShtDetail))
                {
                    newSqlForUpdatePchShtDetail = JsonProcess.replaceStr(newSqlForUpdatePchShtDetail, jOrder, jPchDetail, "进货管理 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(newSqlForUpdatePchShtDetail, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新进货明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + iOrderId + "及药品编码=" + tempDrugCodeOrder + "处", "[异常]");
                        throw new Exception("更新进货明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + newSqlForUpdatePchShtDetail);
                    }
                    newSqlForUpdatePchShtDetail = sqlForUpdatePchShtDetail;
                }
            }
            // The header update runs last, after every line has been processed.
            if (!String.IsNullOrEmpty(sqlForUpdatePchShtOrder))
            {
                newSqlForUpdatePchShtOrder = JsonProcess.replaceStr(newSqlForUpdatePchShtOrder, jOrder, null, "进货管理 汇总更新");
                sqlCmd.CommandText = newSqlForUpdatePchShtOrder;
                try
                {
                    SqlProcessor.ExecuteCommd(newSqlForUpdatePchShtOrder, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新进货汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + iOrderId, "[异常]");
                    throw new Exception("更新进货汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + newSqlForUpdatePchShtOrder);
                }
                newSqlForUpdatePchShtOrder = sqlForUpdatePchShtOrder;
            }

            return rtnPuchaseOrderDetailCount;

        }
        /// <summary>
        /// isRejectedCheck and isCheck play no part; only whether any rejection template is set
        /// decides the result.
        /// </summary>
        public override bool IsEnterPchRejected(JObject jOrder, bool isRejectedCheck, bool isCheck, Log debugLog)
        {
            return !SysConfigRequest.Instance.SqlStrForInsertPchRejectedOrder.Equals("") ||
                   !SysConfigRequest.Instance.SqlStrForInsertPchRejectedDetail.Equals("") ||
                   !SysConfigRequest.Instance.SqlStrForUpdatePchRejectedOrder.Equals("") ||
                   !SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail.Equals("");
        }

    }
}
