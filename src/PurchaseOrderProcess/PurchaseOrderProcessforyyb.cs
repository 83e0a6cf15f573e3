/*
 * Handles a layout that fetches three sheet numbers and writes receiving records line by line.
 * BeforePchPlan, BeforeOrdTmp and BeforePchRejected each fill a different configured template from
 * jOrder and run it on the caller's command. They store the result as CGJH, SHGL or JHRK, and
 * throw when it comes back empty. proOrderInsertForPchTrans runs the configured detail insert and
 * update for each item, then the order update once, all on the same command. IsEnterPchRejected
 * turns on the rejected step whenever any of its four templates is configured.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Data;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforyyb : PurchaseOrderProcessBase
    {
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd,
            ref JObject jOrder, Log debugLog)
        {
            try
            {
                string sql = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtOrder, jOrder, null, "获取采购计划NO");
                string queryResult = GetResultStrinFormSQL(sql, sqlCmd);
                if (!string.IsNullOrEmpty(queryResult))
                {
                    debugLog.displayLog("取到采购计划No为:" + queryResult, "");
                    jOrder["CGJH"] = queryResult;
                }
                else
                {
                    throw new Exception("取到采购计划No为空");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("取采购计划No出错,错误为: " + ex.Message.ToString());
            }
        }

        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd,
            ref JObject jOrder, Log debugLog)
        {
            try
            {
                string sql = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail, jOrder, null, "获取采购订单NO");
                string queryResult = GetResultStrinFormSQL(sql, sqlCmd);
                if (!string.IsNullOrEmpty(queryResult))
                {
                    debugLog.displayLog("取到采购订单No为:" + queryResult, "");
                    jOrder["SHGL"] = queryResult;
                }
                else
                {
                    throw new Exception("取到采购订单No为空");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("取采购订单No出错,错误为: " + ex.Message.ToString());
            }
        }

        override public int proOrderInsertForPchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, bool isRejectedCheck, Log debugLog)
        {
            string insOrdSql = SysConfigRequest.Instance.SqlStrForInsertPchTransOrder;
            string insDetSql = SysConfigRequest.Instance.SqlStrForInsertPchTransDetail;
            string updOrdSql = SysConfigRequest.Instance.SqlStrForUpdatePchTransOrder;
            string updDetSql = SysConfigRequest.Instance.SqlStrForUpdatePchTransDetail;

            string insDetSqlLeft = insDetSql;
            string updOrdSqlLeft = updOrdSql;
            string updDetSqlLeft = updDetSql;
            // orderId must be present and convertible to int, or the cast throws. It is used only
            // in log and error text.
            int orderId = (int)jOrder["orderId"];
            int effectColumn = 0;
            // For each detail the insert runs before the update. An empty details array skips
            // straight to the order update.
            foreach (JObject jChild in jOrder["details"])
            {
                string drugCode = jChild["drugCode"].ToString();

                if (!string.IsNullOrEmpty(insDetSql))
                {
                    // The filled text replaces the working copy. The reset after execution
                    // restores the raw template, so the next detail is filled fresh instead of
                    // reusing the previous item's values.
                    insDetSqlLeft = JsonProcess.replaceStr(insDetSqlLeft, jOrder, jChild, "收货管理 明细插入");
                    try
                    {
                        effectColumn = SqlProcessor.ExecuteCommd(insDetSqlLeft, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入收货明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                        // The exception carries the exact SQL that failed and stops the remaining
                        // details and the order update.
                        throw new Exception("插入收货明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + insDetSqlLeft);
                    }
                    insDetSqlLeft = insDetSql;
                }

                if (!string.IsNullOrEmpty(updDetSql))
                {
                    updDetSqlLeft = JsonProcess.replaceStr(updDetSqlLeft, jOrder, jChild, "收货管理 明细更新");
                    try
                    {
                        effectColumn = SqlProcessor.ExecuteCommd(updDetSqlLeft, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新收货明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("更新收货明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + updDetSqlLeft);
                    }
                    updDetSqlLeft = updDetSql;
                }
            }

            // The order-level update is filled from jOrder alone and runs once, after all details.
            if (!string.IsNullOrEmpty(updOrdSql))
            {
                updOrdSqlLeft = JsonProcess.replaceStr(updOrdSqlLeft, jOrder, null, "收货管理 汇总更新");
                try
                {
                    effectColumn = SqlProcessor.ExecuteCommd(updOrdSqlLeft, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新收货汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "[异常]");
                    throw new Exception("更新收货汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + updOrdSqlLeft);
                }
                updOrdSqlLeft = updOrdSql;
            }

            // Returns the value ExecuteCommd gave for the last statement run, not a total. It
            // stays 0 when no template is configured.
            return effectColumn;
        }

        public override bool IsEnterPchRejected(JObject jOrder, bool isRejectedCheck, bool isCheck, Log debugLog)
        {
            // Ignores its arguments: the rejected step is entered whenever any one of the four
            // rejected templates is non-empty.
            return (!(SysConfigRequest.Instance.SqlStrForInsertPchRejectedOrder.Equals("")))
                    ||
                    !(SysConfigRequest.Instance.SqlStrForInsertPchRejectedDetail.Equals(""))
                    ||
                    !(SysConfigRequest.Instance.SqlStrForUpdatePchRejectedOrder.Equals(""))
                    ||
                    !(SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail.Equals(""));
        }


        public override void BeforePchRejected(IDbConnection sqlConn, IDbCommand sqlCmd,
            ref JObject jOrder, Log debugLog)
        {
            try
            {
                string sql = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem, jOrder, null, "获取验收入库NO");
                string queryResult = GetResultStrinFormSQL(sql, sqlCmd);
                if (!string.IsNullOrEmpty(queryResult))
                {
                    debugLog.displayLog("取到验收入库No为:" + queryResult, "");
                    jOrder["JHRK"] = queryResult;
                }
                else
                {
                    throw new Exception("取到验收入库No为空");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("取验收入库No出错,错误为: " + ex.Message.ToString());
            }
        }


        protected override string GetSqlforNewDrugCode()
        {
            string PrefixCodeStr = SysConfigRequest.Instance.SqlStrForNewDrugCode;

            if (string.IsNullOrWhiteSpace(PrefixCodeStr))
            {
                // The default reads the next value from the MedID sequence row as prefix plus
                // MaxSeq plus one. Prefix M with MaxSeq 105 gives M106, and a null prefix gives
                // 106.
                PrefixCodeStr = "select isnull(PrefixCode,'') +cast(MaxSeq+1 as varchar) from SysSeq where TableName='MedInfo' and FieldName='MedID'";
            }
            return PrefixCodeStr;
        }


        protected override JObject getUsingTable()
        {
            // The time column name is passed with its square brackets.
            return new JObject() { { "UsingTableName", "BillMst" }, { "TimeColumnName", "[CreateDate]" } };
        }


        public override JObject getDefaultDBParam()
        {
            // Defaults point at the local server with the sa login and an empty password.
            return new JObject() { { "host", "." }, { "user", "sa" }, { "pw", "" } };

        }
    }
}
