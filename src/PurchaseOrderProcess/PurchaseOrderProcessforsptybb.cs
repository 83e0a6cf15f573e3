/*
 * Configures the sptybb variant, where each configuration string holds small SQL snippets wrapped
 * in 【tag】 markers instead of one statement. Each Before* hook uses getSelSqlStr to extract the
 * snippets for its own code and id tags, runs them on sqlCmd, and writes only non-blank results
 * into jOrder under the tag's name. getDefaultDBParam and getUsingTable read connection and table
 * settings the same way from SqlStrForUpdatePchShtOtherItem, requesting configuration once if that
 * setting is blank. OrderCode and OrderId are scratch fields shared by all the hooks.
 */
using System;
using System.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforsptybb : PurchaseOrderProcessBase
    {
        /// <summary>
        /// Each hook clears both fields first. Without that, a value fetched by an earlier hook
        /// would be written again under this hook's key when its own tag is absent.
        /// </summary>
        private string OrderCode = "";
        private string OrderId = "";

        /// <summary>
        /// The body is empty, so no work happens at this step for this variant.
        /// </summary>
        public override void proOrderBeforeInsert(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, ref JToken tempData, Log debugLog)
        {
        }

        /// <summary>
        /// Returns false regardless of the order.
        /// </summary>
        public override bool IsEnterPchSht(JObject jOrder, Log debugLog)
        {
            return false;
        }

        /// <summary>
        /// The snippets come from SqlStrForInsertPchShtOrder: the text between the 【PlanOrderCode】
        /// markers gives the plan code, and the text between the 【PlanOrderId】 markers gives the
        /// plan id. A blank setting leaves jOrder unchanged.
        /// </summary>
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            OrderCode = "";
            OrderId = "";
            try
            {
                string sqlStrForGetBillNo = SysConfigRequest.Instance.SqlStrForInsertPchShtOrder;
                if (!string.IsNullOrWhiteSpace(sqlStrForGetBillNo))
                {
                    if (sqlStrForGetBillNo.Contains("【PlanOrderCode】"))
                    {
                        string BillNoStr = getSelSqlStr(sqlStrForGetBillNo, "【PlanOrderCode】", jOrder);
                        OrderCode = GetResultStrinFormSQL(BillNoStr, sqlCmd);
                        debugLog.displayLog("取到的采购计划新单号：" + OrderCode, "");
                    }
                    if (sqlStrForGetBillNo.Contains("【PlanOrderId】"))
                    {
                        OrderId = GetResultStrinFormSQL(getSelSqlStr(sqlStrForGetBillNo, "【PlanOrderId】", jOrder), sqlCmd);
                        debugLog.displayLog("取到的采购计划新ID：" + OrderId, "");
                    }

                }
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取采购计划新单号出现异常：" + ex.Message, "");
                throw new Exception("取采购计划新单号出现异常:" + ex.Message);
            }

            // Only non-blank results are written, so a snippet that returns nothing leaves any
            // existing PlanOrderCode in jOrder as it was.
            if (!string.IsNullOrWhiteSpace(OrderCode))
            {
                jOrder["PlanOrderCode"] = OrderCode;
            }
            if (!string.IsNullOrWhiteSpace(OrderId))
            {
                jOrder["PlanOrderId"] = OrderId;
            }
        }

        /// <summary>
        /// This follows the same pattern on SqlStrForInsertPchShtDetail with the 【PchOrderCode】 and
        /// 【PchOrderId】 tags.
        /// </summary>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            OrderCode = "";
            OrderId = "";
            try
            {
                string sqlStrForGetBillNo = SysConfigRequest.Instance.SqlStrForInsertPchShtDetail;
                if (!string.IsNullOrWhiteSpace(sqlStrForGetBillNo))
                {
                    if (sqlStrForGetBillNo.Contains("【PchOrderCode】"))
                    {
                        string BillNoStr = getSelSqlStr(sqlStrForGetBillNo, "【PchOrderCode】", jOrder);
                        OrderCode = GetResultStrinFormSQL(BillNoStr, sqlCmd);
                        debugLog.displayLog("取到的采购订单新单号：" + OrderCode, "");
                    }
                    if (sqlStrForGetBillNo.Contains("【PchOrderId】"))
                    {
                        OrderId = GetResultStrinFormSQL(getSelSqlStr(sqlStrForGetBillNo, "【PchOrderId】", jOrder), sqlCmd);
                        debugLog.displayLog("取到的采购订单新ID：" + OrderId, "");
                    }
                }
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取采购订单新单号出现异常：" + ex.Message, "");
                throw new Exception("取采购订单新单号出现异常:" + ex.Message);
            }

            if (!string.IsNullOrWhiteSpace(OrderCode))
            {
                jOrder["PchOrderCode"] = OrderCode;
            }
            if (!string.IsNullOrWhiteSpace(OrderId))
            {
                jOrder["PchOrderId"] = OrderId;
            }
        }

        /// <summary>
        /// This follows the same pattern on SqlStrForUpdatePchShtOrder with the 【RecOrderCode】 and
        /// 【RecOrderId】 tags.
        /// </summary>
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            OrderCode = "";
            OrderId = "";
            try
            {
                string sqlStrForGetBillNo = SysConfigRequest.Instance.SqlStrForUpdatePchShtOrder;
                if (!string.IsNullOrWhiteSpace(sqlStrForGetBillNo))
                {
                    if (sqlStrForGetBillNo.Contains("【RecOrderCode】"))
                    {
                        string BillNoStr = getSelSqlStr(sqlStrForGetBillNo, "【RecOrderCode】", jOrder);
                        OrderCode = GetResultStrinFormSQL(BillNoStr, sqlCmd);
                        debugLog.displayLog("取到的收货管理新单号：" + OrderCode, "");
                    }
                    if (sqlStrForGetBillNo.Contains("【RecOrderId】"))
                    {
                        OrderId = GetResultStrinFormSQL(getSelSqlStr(sqlStrForGetBillNo, "【RecOrderId】", jOrder), sqlCmd);
                        debugLog.displayLog("取到的收货管理新ID：" + OrderId, "");
                    }
                }
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取收货管理新单号出现异常：" + ex.Message, "");
                throw new Exception("取收货管理新单号出现异常:" + ex.Message);
            }


            if (!string.IsNullOrWhiteSpace(OrderCode))
            {
                jOrder["RecOrderCode"] = OrderCode;
            }
            if (!string.IsNullOrWhiteSpace(OrderId))
            {
                jOrder["RecOrderId"] = OrderId;
            }
        }

        /// <summary>
        /// Returns true when any of the four rejected-goods templates is non-empty. The arguments
        /// are not consulted.
        /// </summary>
        public override bool IsEnterPchRejected(JObject jOrder, bool isRejectedCheck, bool isCheck, Log debugLog)
        {
            return !SysConfigRequest.Instance.SqlStrForInsertPchRejectedOrder.Equals("")
                  || !SysConfigRequest.Instance.SqlStrForInsertPchRejectedDetail.Equals("")
                  || !SysConfigRequest.Instance.SqlStrForUpdatePchRejectedOrder.Equals("")
                  || !SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail.Equals("");
        }

        /// <summary>
        /// This follows the same pattern on SqlStrForUpdatePchShtDetail with the 【ChkOrderCode】 and
        /// 【ChkOrderId】 tags, producing the acceptance numbers.
        /// </summary>
        public override void BeforePchRejected(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            OrderCode = "";
            OrderId = "";
            try
            {
                string sqlStrForGetBillNo = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
                if (!string.IsNullOrWhiteSpace(sqlStrForGetBillNo))
                {
                    if (sqlStrForGetBillNo.Contains("【ChkOrderCode】"))
                    {
                        string BillNoStr = getSelSqlStr(sqlStrForGetBillNo, "【ChkOrderCode】", jOrder);
                        OrderCode = GetResultStrinFormSQL(BillNoStr, sqlCmd);
                        debugLog.displayLog("取到的验收管理新单号：" + OrderCode, "");
                    }
                    if (sqlStrForGetBillNo.Contains("【ChkOrderId】"))
                    {
                        OrderId = GetResultStrinFormSQL(getSelSqlStr(sqlStrForGetBillNo, "【ChkOrderId】", jOrder), sqlCmd);
                        debugLog.displayLog("取到的验收管理新ID：" + OrderId, "");
                    }
                }
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取验收管理新单号出现异常：" + ex.Message, "");
                throw new Exception("取验收管理新单号出现异常:" + ex.Message);
            }

            if (!string.IsNullOrWhiteSpace(OrderCode))
            {
                jOrder["ChkOrderCode"] = OrderCode;
            }
            if (!string.IsNullOrWhiteSpace(OrderId))
            {
                jOrder["ChkOrderId"] = OrderId;
            }
        }

        /// <summary>
        /// There is no fallback: whatever SqlStrForNewDrugCode holds is returned, including a blank
        /// value.
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }


        /// <summary>
        /// Connection settings are snippets under 【host】, 【user】 and 【pw】. Blank values fall back
        /// to the local server ".", "sa" and an empty password. If the whole setting is blank,
        /// configuration is requested once more before reading.
        /// </summary>
        public override Newtonsoft.Json.Linq.JObject getDefaultDBParam()
        {
            string SqlForConn = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;
            if (string.IsNullOrWhiteSpace(SqlForConn))
            {
                SysConfigRequest.Instance.RequestSysConfig(null, null);
                SqlForConn = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;
            }

            // getSelSqlStr runs twice per key, once for the blank test and once for the value, and
            // both calls get the same input.
            string host = string.IsNullOrWhiteSpace(getSelSqlStr(SqlForConn, "【host】", null)) ? "." : getSelSqlStr(SqlForConn, "【host】", null);
            string user = string.IsNullOrWhiteSpace(getSelSqlStr(SqlForConn, "【user】", null)) ? "sa" : getSelSqlStr(SqlForConn, "【user】", null);
            string pw = string.IsNullOrWhiteSpace(getSelSqlStr(SqlForConn, "【pw】", null)) ? "" : getSelSqlStr(SqlForConn, "【pw】", null);
            return new JObject { { "host", host }, { "user", user }, { "pw", pw } };

        }

        /// <summary>
        /// Table settings come from the 【DefaultDBName】, 【UsingTableName】 and 【TimeColumnName】 tags
        /// in the same setting. Each one defaults to the empty string.
        /// </summary>
        protected override Newtonsoft.Json.Linq.JObject getUsingTable()
        {

            string SqlForGetTable = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;
            if (string.IsNullOrWhiteSpace(SqlForGetTable))
            {
                SysConfigRequest.Instance.RequestSysConfig(null, null);
                SqlForGetTable = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;
            }
            string defaultDBName = string.IsNullOrWhiteSpace(getSelSqlStr(SqlForGetTable, "【DefaultDBName】", null)) ? "" : getSelSqlStr(SqlForGetTable, "【DefaultDBName】", null);
            string usingTableName = string.IsNullOrWhiteSpace(getSelSqlStr(SqlForGetTable, "【UsingTableName】", null)) ? "" : getSelSqlStr(SqlForGetTable, "【UsingTableName】", null);
            string timeColumnName = string.IsNullOrWhiteSpace(getSelSqlStr(SqlForGetTable, "【TimeColumnName】", null)) ? "" : getSelSqlStr(SqlForGetTable, "【TimeColumnName】", null);

            return new JObject { { "DefaultDBName", defaultDBName }, { "UsingTableName", usingTableName }, { "TimeColumnName", timeColumnName } };
            
        }

        /// <summary>
        /// Returns the text between the first and last occurrence of strType, then fills it from
        /// jOrder. Example: for 【host】 in "【host】srv1【host】【user】u1【user】", the slice is
        /// "【host】srv1【host】", splitting on the tag leaves ["srv1"], and "srv1" is returned. A tag
        /// that appears once leaves nothing after the split, so the result is empty. With three
        /// occurrences, only the first piece is kept.
        /// </summary>
        public string getSelSqlStr(string sqlstr, string strType, JObject jOrder)
        {
            string rtn = "";
            sqlstr = sqlstr.Trim();

            if (sqlstr.Contains(strType))
            {
                string[] BillNoStrTemp = sqlstr.Substring(sqlstr.IndexOf(strType), sqlstr.LastIndexOf(strType) - sqlstr.IndexOf(strType) + strType.Length).Split(new string[] { strType, strType }, StringSplitOptions.RemoveEmptyEntries);
                if (BillNoStrTemp.Length > 0)
                {
                    rtn = BillNoStrTemp[0];

                }
            }
            rtn = JsonProcess.replaceStr(rtn, jOrder, "");
            return rtn;
        }


    }
}
