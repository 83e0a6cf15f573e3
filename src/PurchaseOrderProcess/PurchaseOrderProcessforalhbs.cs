/*
 * Builds purchase-order SQL from configured templates filled with values from the order JSON, and
 * runs each statement on the caller's command. BeforeOrdTmp runs two lookup queries and stores
 * their results on the order as dOrder and jOrder. proOrderInsertForPchOrdTmp fills its own
 * templates from that same object, so those keys reach it only when BeforeOrdTmp ran first. Each
 * write step is skipped when its template is empty, and any failing statement ends the run with
 * the order id and SQL in the error.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Newtonsoft.Json.Linq;


namespace StoreManager.PurchaseOrderProcess {
    class PurchaseOrderProcessforalhbs : PurchaseOrderProcessBase {
        
        /// <summary>
        /// The call fails unless dOrder is non-empty; jOrder is stored as returned, even when
        /// empty. The outer catch also wraps the empty-result exception, so callers always get a
        /// single prefixed message. Keys already on the order are overwritten.
        /// </summary>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog) {

            try
            {
                string strForUpdatePchShtDetail = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail, jOrder, null, "获取采购1订单NO");
                string dOrder = GetResultStrinFormSQL(strForUpdatePchShtDetail, sqlCmd);

                string strForUpdatePchShtOtherItem = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem, jOrder, null, "获取采购2订单NO");
                string jOrderstr = GetResultStrinFormSQL(strForUpdatePchShtOtherItem, sqlCmd);

                if (!string.IsNullOrEmpty(dOrder))
                {
                    debugLog.displayLog("取到采购1订单No为:" + dOrder, "");
                    debugLog.displayLog("取到采购2订单No为:" + jOrderstr, "");
                    jOrder["dOrder"] = dOrder;
                    jOrder["jOrder"] = jOrderstr;
                }
                else {
                    throw new Exception("取到采购订单No为空");
                }
            }
            catch (Exception ex) {
                throw new Exception("取采购订单No出错,错误为: " + ex.Message.ToString());
            }

        }

        /// <summary>
        /// Runs the header insert, then each detail's insert and update as a pair, then the header
        /// update. The return value comes from the header insert alone, and is 1 when that template
        /// is empty.
        /// </summary>
        public override int proOrderInsertForPchOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            string strForInsertPchOrdTmpOrder = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpOrder;

            string strForInsertPchOrdTmpDetail = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpDetail;

            string strForUpdatePchOrdTmpOrder = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpOrder;

            string strForUpdatePchOrdTmpDetail = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpDetail;

            // The t_ copies are restored to the raw template after each use, so every detail is
            // filled from the template rather than from the SQL already filled for the detail
            // before it. If the restore were dropped, later details would repeat the first
            // detail's values.
            string t_strForInsertPchOrdTmpOrder = strForInsertPchOrdTmpOrder;
            string t_strForInsertPchOrdTmpDetail = strForInsertPchOrdTmpDetail;
            string t_strForUpdatePchOrdTmpOrder = strForUpdatePchOrdTmpOrder;
            string t_strForUpdatePchOrdTmpDetail = strForUpdatePchOrdTmpDetail;

            // Must be present and convertible to int; it is used only for log and error text.
            int orderId = (int)jOrder["orderId"];

            int returnflag = 1;

            if (!string.IsNullOrEmpty(strForInsertPchOrdTmpOrder))
            {
                t_strForInsertPchOrdTmpOrder = JsonProcess.replaceStr(t_strForInsertPchOrdTmpOrder, jOrder, null, "采购记录 汇总插入");
                try
                {
                    returnflag = SqlProcessor.ExecuteCommd(t_strForInsertPchOrdTmpOrder, sqlCmd);
                }
                catch (Exception ex)
                {
                    // An error stops all remaining statements without undoing earlier ones. The
                    // thrown message includes the exact SQL that failed.
                    debugLog.displayLog("插入采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "[异常]");
                    throw new Exception("插入采购记录汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + t_strForInsertPchOrdTmpOrder);

                }
                t_strForInsertPchOrdTmpOrder = strForInsertPchOrdTmpOrder;
            }

            // Each entry is cast to JObject and must carry drugCode. With no entries, only the
            // header statements run.
            foreach (JObject Order_drug in jOrder["details"]) //明细遍历
            {
                string drugId = Order_drug["drugCode"].ToString();

                if (!string.IsNullOrEmpty(strForInsertPchOrdTmpDetail))
                {
                    t_strForInsertPchOrdTmpDetail = JsonProcess.replaceStr(t_strForInsertPchOrdTmpDetail, jOrder, Order_drug, "采购记录 明细插入");
                    try
                    {
                        SqlProcessor.ExecuteCommd(t_strForInsertPchOrdTmpDetail, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugId.ToString() + "处", "[异常]");
                        throw new Exception("插入采购记录明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + t_strForInsertPchOrdTmpDetail);
                    }
                    t_strForInsertPchOrdTmpDetail = strForInsertPchOrdTmpDetail;
                }

                // A detail's update runs right after that same detail's insert.
                if (!string.IsNullOrEmpty(strForUpdatePchOrdTmpDetail))
                {
                    t_strForUpdatePchOrdTmpDetail = JsonProcess.replaceStr(t_strForUpdatePchOrdTmpDetail, jOrder, Order_drug, "采购记录 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(t_strForUpdatePchOrdTmpDetail, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugId.ToString() + "处", "[异常]");
                        throw new Exception("更新采购记录明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + t_strForUpdatePchOrdTmpDetail);
                    }
                    t_strForUpdatePchOrdTmpDetail = strForUpdatePchOrdTmpDetail;
                }

            }

            if (!string.IsNullOrEmpty(strForUpdatePchOrdTmpOrder))
            {
                t_strForUpdatePchOrdTmpOrder = JsonProcess.replaceStr(t_strForUpdatePchOrdTmpOrder, jOrder, null, "采购记录 汇总更新");
                try
                {
                    SqlProcessor.ExecuteCommd(t_strForUpdatePchOrdTmpOrder, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "[异常]");
                    throw new Exception("更新采购记录汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + t_strForUpdatePchOrdTmpOrder);
                }
                t_strForUpdatePchOrdTmpOrder = strForUpdatePchOrdTmpOrder;
            }


            return returnflag;
        }

        protected override string GetSqlforNewDrugCode()
        {
            
            string sqlSrt = SysConfigRequest.Instance.SqlStrForNewDrugCode;
            // Fallback trace: it takes the highest suffix after 'VAL_sortId_1' in HH, over
            // CSSPBMZD rows with that LB and a six-character a21, then adds 1 and zero-pads to
            // four characters. A maximum of '0041' yields '0042' after the prefix. When no row
            // matches, the NULL sum makes ISNULL give '0001'.
            if (string.IsNullOrWhiteSpace(sqlSrt))
                sqlSrt = @"select 'VAL_sortId_1'+RIGHT(REPLICATE('0',4)+isnull(CAST((select max(right(HH,(len(HH)-len('VAL_sortId_1'))))+1 from CSSPBMZD where LB='VAL_sortId_1' and len(a21)=6 ) " +
                         " as varchar(50)),'0001'),4)";
            return sqlSrt;
        }

        /// <summary>
        /// Table name and time column; [KDRQ] is bracket-quoted for SQL Server.
        /// </summary>
        protected override JObject getUsingTable()
        {
            return new JObject {
                {"UsingTableName","JZXSD"},
                {"TimeColumnName","[KDRQ]"}
            };
        }


        /// <summary>
        /// '.' means the local default SQL Server instance, and sa is the built-in administrator
        /// login.
        /// </summary>
        public override JObject getDefaultDBParam() {
            return new JObject { 
                {"host","."},
                {"user","sa"},
                {"pw",""},
            };
        }

    }

}
