/*
 * Supplies one variant of the purchase-order pipeline. Before the plan, order and receiving steps,
 * it runs configured SQL to fetch a new document number and stores it in jOrder. It also writes
 * acceptance records for rejected goods. Each hook reads a SQL template from
 * SysConfigRequest.Instance, fills it from jOrder with JsonProcess.replaceStr and runs it on the
 * caller's sqlCmd, so the numbers are in jOrder before later steps read it. IsEnterPchRejected
 * decides from configuration alone whether proOrderInsertForPchRejected has anything to run.
 */
using System;
using System.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforbs : PurchaseOrderProcessBase
    {


        /// <summary>
        /// The number comes from the SqlStrForUpdatePchShtDetail setting rather than a fixed query,
        /// and the result is stored under the key "jOrder".
        /// </summary>
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                string sqlStrForGetBillNo = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail, jOrder, null, "获取采购计划NO");
                string NewBillNo = GetResultStrinFormSQL(sqlStrForGetBillNo, sqlCmd);

                // An empty result is thrown inside the try. The catch below wraps it, so the
                // caller sees the outer message with the inner one appended.
                if (!string.IsNullOrEmpty(NewBillNo))
                {
                    debugLog.displayLog("取到的采购计划新单号:" + NewBillNo, "");
                    jOrder["jOrder"] = NewBillNo;
                }
                else
                    throw new Exception("取到采购订单No为空");
            }
            catch (Exception ex)
            {
                throw new Exception("取采购计划新单号出现异常,错误为: " + ex.Message.ToString());
            }
        }




        /// <summary>
        /// This follows the same pattern as BeforePchPlan, but the SQL comes from
        /// SqlStrForUpdatePchShtOtherItem and the result goes to the key "jrOrder".
        /// </summary>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                string sqlStrForGetBillNo = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem, jOrder, null, "获取采购计划NO");
                string NewBillNo = GetResultStrinFormSQL(sqlStrForGetBillNo, sqlCmd);

                if (!string.IsNullOrEmpty(NewBillNo))
                {
                    debugLog.displayLog("取到的采购记录新单号:" + NewBillNo, "");
                    jOrder["jrOrder"] = NewBillNo;
                }
                else
                    throw new Exception("取到的采购记录新单号");
            }
            catch (Exception ex)
            {
                throw new Exception("取到的采购记录新单号,错误为: " + ex.Message.ToString());
            }
        }



        /// <summary>
        /// This follows the same pattern with SqlStrForInsertPchShtOtherItem and stores the
        /// receiving number under "jdOrder". Every failure, including an empty result, surfaces as
        /// one wrapped Exception.
        /// </summary>
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                string sqlStrForGetBillNo = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem, jOrder, null, "获取采购计划NO");
                string NewBillNo = GetResultStrinFormSQL(sqlStrForGetBillNo, sqlCmd);

                if (!string.IsNullOrEmpty(NewBillNo))
                {
                    debugLog.displayLog("取到的收货管理新单号:" + NewBillNo, "");
                    jOrder["jdOrder"] = NewBillNo;
                }
                else
                    throw new Exception("取到的收货管理新单号");
            }
            catch (Exception ex)
            {
                throw new Exception("取到的收货管理新单号,错误为: " + ex.Message.ToString());
            }
        }




        /// <summary>
        /// The arguments are ignored. It returns true when at least one of the four rejected-goods
        /// templates is non-empty, which is exactly when proOrderInsertForPchRejected would execute
        /// something.
        /// </summary>
        public override bool IsEnterPchRejected(JObject jOrder, bool isRejectedCheck, bool isCheck, Log debugLog)
        {
            return !SysConfigRequest.Instance.SqlStrForInsertPchRejectedOrder.Equals("")
                || !SysConfigRequest.Instance.SqlStrForInsertPchRejectedDetail.Equals("")
                || !SysConfigRequest.Instance.SqlStrForUpdatePchRejectedOrder.Equals("")
                || !SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail.Equals("");
        }



        protected override Newtonsoft.Json.Linq.JObject getUsingTable()
        {
            return new JObject { { "UsingTableName", "" }, { "TimeColumnName", "" } };
        }

        /// <summary>
        /// jOrder must carry an integer "orderId" and a "details" array of objects, each with a
        /// "drugCode". Any step whose template is empty is skipped. The order is: summary insert,
        /// then an insert and an update per detail, then the summary update. The return value is
        /// the row count of the last detail insert, or 0 when there are no details or no detail
        /// template.
        /// </summary>
        public override int proOrderInsertForPchRejected(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            string tempPchOrder = SysConfigRequest.Instance.SqlStrForInsertPchRejectedOrder;
            string tempPchDetail = SysConfigRequest.Instance.SqlStrForInsertPchRejectedDetail;
            string tempUpdatePchOrder = SysConfigRequest.Instance.SqlStrForUpdatePchRejectedOrder;
            string tempUpdatePchDetail = SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail;
            string execSql = tempPchOrder;
            string execInsertSql = tempPchDetail;
            string execUpdateSql = tempUpdatePchOrder;
            string execupdateSql = tempUpdatePchDetail;
            // The cast throws if orderId is missing or not numeric, before any SQL has run.
            int OrderId = (int)jOrder["orderId"];
            int tempCount = 0;
            if (!string.IsNullOrEmpty(tempPchOrder))
            {
                execSql = JsonProcess.replaceStr(execSql, jOrder, null, "验收管理 汇总插入");
                try
                {
                    SqlProcessor.ExecuteCommd(execSql, sqlCmd);
                }
                catch (Exception ex)
                {
                    //批量订单日志记录
                    debugLog.displayLog("插入验收汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + OrderId.ToString(), "[异常]");
                    throw new Exception("插入验收汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + execSql);
                }
                // The filled SQL overwrote execSql, so it is reset to the raw template here. Any
                // later substitution must start from the placeholders, not from text already
                // filled with this order's values.
                execSql = tempPchOrder;
            }

            // Both detail templates are filled from the order plus the current detail, and the
            // insert always runs before the update for the same detail.
            foreach (JObject tempDetail in jOrder["details"])
            {
                string tempDrugCode = tempDetail["drugCode"].ToString();
                if (!string.IsNullOrEmpty(tempPchDetail))
                {
                    execInsertSql = JsonProcess.replaceStr(execInsertSql, jOrder, tempDetail, "验收管理 明细插入");
                    debugLog.displayLog(execInsertSql, "");
                    try
                    {
                        tempCount = SqlProcessor.ExecuteCommd(execInsertSql, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入验收明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + OrderId.ToString() + "及药品编码=" + tempDrugCode + "处", "[异常]");
                        throw new Exception("插入验收明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + execInsertSql);

                    }
                    // This reset is what lets the next detail get its own values. Without it, the
                    // next iteration would start from text already filled with this detail's
                    // values.
                    execInsertSql = tempPchDetail;
                }

                if (!string.IsNullOrEmpty(tempUpdatePchDetail))
                {
                    execupdateSql = JsonProcess.replaceStr(execupdateSql, jOrder, tempDetail, "验收管理 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(execupdateSql, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新验收明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + OrderId.ToString() + "及药品编码=" + tempDrugCode + "处", "[异常]");
                        throw new Exception("更新验收明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + execupdateSql);
                    }
                    execupdateSql = tempUpdatePchDetail;
                }
            }

            // This runs only after every detail has been inserted and updated. A failure in any
            // earlier step throws before this point is reached.
            if (!string.IsNullOrEmpty(tempUpdatePchOrder))
            {
                execUpdateSql = JsonProcess.replaceStr(execUpdateSql, jOrder, null, "验收管理 汇总更新");
                try
                {
                    SqlProcessor.ExecuteCommd(execUpdateSql, sqlCmd);
                }
                catch (Exception ex)
                {
                    //批量订单日志记录
                    debugLog.displayLog("更新验收汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + OrderId.ToString(), "[异常]");
                    throw new Exception("更新验收汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + execUpdateSql);
                }
                execUpdateSql = tempUpdatePchOrder;
            }

            return tempCount;


        }
    }
}
