/*
 * Store-specific purchase-order handling that writes each incoming order into one or more business
 * databases using SQL templates read from configuration. proOrderBeforeInsert first makes sure a
 * default database name is present. Each proOrderInsertFor* method then loops over
 * Global.getBDDbName(), turns each name into a business-database name for $dbname$, and fills the
 * other placeholders from the order and its detail rows through JsonProcess.replaceStr. The
 * IsEnter* methods decide whether a stage runs by checking its flag and its templates. The class
 * also handles database discovery, default connection parameters, and drug first-registration
 * (lookup, then creation in its own transaction).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Newtonsoft.Json.Linq;

namespace StoreManager.PurchaseOrderProcess
{
    /// <summary>
    /// 定制化操作类
    /// </summary>
    class PurchaseOrderProcessforbaoda : PurchaseOrderProcessBase
    {
        /// <summary>
        /// 插入采购计划订单之前的操作，确定入库的数据库
        /// </summary>
        /// <param name="sqlConn"></param>
        /// <param name="sqlCmd"></param>
        /// <param name="jOrder"></param>
        /// <param name="tempData"></param>
        /// <param name="debugLog"></param>
        /// <returns></returns>
        public override void proOrderBeforeInsert(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, ref JToken tempData, Log debugLog)
        {
            // When no target database names are reported, the default POS_Ypgl_V8 is added to the
            // list returned by Global.getBDDbName(), which the proOrderInsertFor* methods loop
            // over.
            if (Global.getBDDbName().Count == 0)
            {
                Global.getBDDbName().Add("POS_Ypgl_V8");
            }
            // Each target name goes to both the debug log and the uploaded store log. No error has
            // occurred at this point, so the upload only records the chosen databases.
            foreach (string str in Global.getBDDbName())
            {
                debugLog.displayLog("入库的数据库有:" + str, "");
                SqlProcessor.uploadStoreErrorLog("入库的数据库有:" + str, "proOrderBeforeInsert");
            }
        }

        /// <summary>
        /// 是否采购计划数据库进出
        /// </summary>
        /// <returns></returns>
        public override bool IsEnterPcnPlan(JObject jOrder, bool isPlanCheck, Log debugLog)
        {
            // True only when the plan flag is set and at least one of the four plan order or
            // detail insert or update templates is non-empty. The two total-item templates are not
            // part of this check, so configuring only those leaves the result false.
            return (isPlanCheck && (!SysConfigRequest.Instance.SqlStrForInsertPchPlanOrder.Equals("") ||
                                    !SysConfigRequest.Instance.SqlStrForInsertPchPlanDetail.Equals("") ||
                                    !SysConfigRequest.Instance.SqlStrForUpdatePchPlanOrder.Equals("") ||
                                    !SysConfigRequest.Instance.SqlStrForUpdatePchPlanDetail.Equals("")));
        }

        /// <summary>
        /// 采购计划
        /// </summary>
        /// <returns></returns>
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
        }

        /// <summary>
        /// Writes the purchase-plan form of the order into every business database in a fixed
        /// order. For each database it runs the head insert, then for each detail row the detail
        /// insert, detail-total insert, detail update and detail-total update, and finally the head
        /// update. Any step whose template is empty is skipped. A failing statement is logged and
        /// rethrown with its SQL text, which stops all remaining rows and databases. The return
        /// value sums only the head-insert row counts; for example, two databases inserting one
        /// head row each give 2.
        /// </summary>
        public override int proOrderInsertForPchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            int workcount = 0;//操作成功的sql语句条数均值
            foreach (string dbName in Global.getBDDbName())
            {
                // Maps the configured name to the business database by upper-casing it and
                // replacing POS with BD; for example, POS_Ypgl_V8 becomes BD_YPGL_V8.
                string businessDBName = dbName.ToUpper().Replace("POS", "BD");

                //从配置表内读取出sql语句
                string sqlForInsertOrder = SysConfigRequest.Instance.SqlStrForInsertPchPlanOrder.Replace("$dbname$", businessDBName);

                // Only $dbname$ is substituted here. The order and row placeholders stay in the
                // text until replaceStr fills them just before each execution.
                string sqlForInsertOrderDetail = SysConfigRequest.Instance.SqlStrForInsertPchPlanDetail.Replace("$dbname$", businessDBName);

                string sqlForInsertOrderDetailTotal = SysConfigRequest.Instance.SqlStrForInsertPchPlanTotalItem.Replace("$dbname$", businessDBName);

                string sqlForUpdateOrder = SysConfigRequest.Instance.SqlStrForUpdatePchPlanOrder.Replace("$dbname$", businessDBName);
                string sqlForUpdateOrderDetail = SysConfigRequest.Instance.SqlStrForUpdatePchPlanDetail.Replace("$dbname$", businessDBName);

                string sqlForUpdateOrderDetailTotal = SysConfigRequest.Instance.SqlStrForUpdatePchPlanTotalItem.Replace("$dbname$", businessDBName);

                // These copies keep the templates with their placeholders unfilled. After each
                // use, the filled statement is reset to its copy, so every detail row starts from
                // the template rather than from the text already filled for the previous row.
                string psqlForInsertOrder = sqlForInsertOrder;
                string psqlForInsertOrderDetail = sqlForInsertOrderDetail;
                string psqlForInsertOrderDetailTotal = sqlForInsertOrderDetailTotal;
                string psqlForUpdateOrder = sqlForUpdateOrder;
                string psqlForUpdateOrderDetail = sqlForUpdateOrderDetail;
                string psqlForUpdateOrderDetailTotal = sqlForUpdateOrderDetailTotal;

                // The order id is only used in log and error messages. A missing orderId makes
                // this cast throw before any statement runs for this database.
                int orderId = (int)jOrder["orderId"];
                // It receives the value ExecuteCommd returns for the head insert, which is not
                // limited to 0 or 1. It stays 0 when the head-insert template is empty.
                int insertHead = 0; //插入头表成功标志，0：未成功 1：已成功
                if (!string.IsNullOrEmpty(sqlForInsertOrder))
                {
                    // The head statement is filled from the order alone; null is passed for the
                    // row.
                    sqlForInsertOrder = JsonProcess.replaceStr(sqlForInsertOrder, jOrder, null, "采购计划 汇总插入");
                    try
                    {
                        insertHead = SqlProcessor.ExecuteCommd(sqlForInsertOrder, sqlCmd);
                    }
                    catch (Exception e)
                    {
                        debugLog.displayLog("插入采购计划汇总表时出现异常", "");
                        debugLog.displayLog("异常订单号为：" + orderId, "");
                        debugLog.displayLog("异常语句为：" + sqlForInsertOrder, "");
                        // The rethrown exception carries both the database message and the filled
                        // SQL, so the caller can see which statement failed.
                        throw new Exception("插入采购计划汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sqlForInsertOrder);
                    }
                    sqlForInsertOrder = psqlForInsertOrder;
                }

                // Detail statements run once per entry of the order's details array, each filled
                // from both the order and that row. An empty array goes straight to the head
                // update.
                foreach (JObject orderRow in (JArray)jOrder["details"])
                {
                    // drugCode is read only for the error messages. A row without it throws here
                    // before any of its statements run.
                    string drugCode = orderRow["drugCode"].ToString();
                    if (!string.IsNullOrEmpty(sqlForInsertOrderDetail))
                    {
                        #region 采购计划明细插入
                        // The filled text replaces the template variable and is restored from
                        // psqlForInsertOrderDetail after execution, ready for the next row.
                        sqlForInsertOrderDetail = JsonProcess.replaceStr(sqlForInsertOrderDetail, jOrder, orderRow, "采购计划 明细插入");
                        try
                        {
                            SqlProcessor.ExecuteCommd(sqlForInsertOrderDetail, sqlCmd);
                        }
                        catch (Exception e)
                        {
                            debugLog.displayLog("插入采购计划明细表时出现异常", "");
                            debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "");
                            debugLog.displayLog("异常语句为：" + sqlForInsertOrderDetail, "");
                            throw new Exception("插入采购计划明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sqlForInsertOrderDetail);
                        }
                        sqlForInsertOrderDetail = psqlForInsertOrderDetail;
                        #endregion
                    }
                    if (!string.IsNullOrEmpty(sqlForInsertOrderDetailTotal))
                    {
                        #region 采购计划明细汇总插入
                        // Runs after the row's detail insert and before its updates. Per row the
                        // sequence is insert, total insert, update, total update, and reordering
                        // it changes what each later statement finds in the database.
                        sqlForInsertOrderDetailTotal = JsonProcess.replaceStr(sqlForInsertOrderDetailTotal, jOrder, orderRow, "采购计划 明细汇总插入");
                        try
                        {
                            SqlProcessor.ExecuteCommd(sqlForInsertOrderDetailTotal, sqlCmd);
                        }
                        catch (Exception e)
                        {
                            debugLog.displayLog("插入采购计划明细汇总表时出现异常", "");
                            debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "");
                            debugLog.displayLog("异常语句为：" + sqlForInsertOrderDetailTotal, "");
                            throw new Exception("插入采购计划明细汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sqlForInsertOrderDetailTotal);
                        }
                        sqlForInsertOrderDetailTotal = psqlForInsertOrderDetailTotal;
                        #endregion
                    }
                    // Row-level updates come after both row-level inserts for the same row, on the
                    // same command.
                    if (!string.IsNullOrEmpty(sqlForUpdateOrderDetail))
                    {
                        #region 采购计划明细更新
                        sqlForUpdateOrderDetail = JsonProcess.replaceStr(sqlForUpdateOrderDetail, jOrder, orderRow, "采购计划 明细更新");
                        try
                        {
                            SqlProcessor.ExecuteCommd(sqlForUpdateOrderDetail, sqlCmd);
                        }
                        catch (Exception e)
                        {
                            debugLog.displayLog("更新采购计划明细表时出现异常", "");
                            debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "");
                            debugLog.displayLog("异常语句为：" + sqlForUpdateOrderDetail, "");
                            throw new Exception("更新采购计划明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sqlForUpdateOrderDetail);
                        }
                        sqlForUpdateOrderDetail = psqlForUpdateOrderDetail;
                        #endregion
                    }
                    // This is the last statement for the current row; the next row starts again
                    // with the detail insert.
                    if (!string.IsNullOrEmpty(sqlForUpdateOrderDetailTotal))
                    {
                        #region 采购计划明细汇总更新
                        sqlForUpdateOrderDetailTotal = JsonProcess.replaceStr(sqlForUpdateOrderDetailTotal, jOrder, orderRow, "采购计划 明细汇总更新");
                        try
                        {
                            SqlProcessor.ExecuteCommd(sqlForUpdateOrderDetailTotal, sqlCmd);
                        }
                        catch (Exception e)
                        {
                            debugLog.displayLog("更新采购计划明细汇总表时出现异常", "");
                            debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "");
                            debugLog.displayLog("异常语句为：" + sqlForUpdateOrderDetailTotal, "");
                            throw new Exception("更新采购计划明细汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sqlForUpdateOrderDetailTotal);
                        }
                        sqlForUpdateOrderDetailTotal = psqlForUpdateOrderDetailTotal;
                        #endregion
                    }
                }
                // The head update runs only after every detail row has been processed, so it
                // follows all detail changes made for this database.
                if (!string.IsNullOrEmpty(sqlForUpdateOrder))
                {
                    sqlForUpdateOrder = JsonProcess.replaceStr(sqlForUpdateOrder, jOrder, null, "采购计划 汇总更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(sqlForUpdateOrder, sqlCmd);
                    }
                    catch (Exception e)
                    {
                        debugLog.displayLog("更新采购计划汇总表时出现异常", "");
                        debugLog.displayLog("异常订单号为：" + orderId, "");
                        debugLog.displayLog("异常语句为：" + sqlForUpdateOrder, "");
                        throw new Exception("更新采购计划汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sqlForUpdateOrder);
                    }
                    sqlForUpdateOrder = psqlForUpdateOrder;
                }

                // Only the head-insert count is added. Detail and update statements do not
                // contribute to the returned total.
                workcount += insertHead;
            }
            return workcount;
        }
        /// <summary>
        /// 是否验收单数据库进出
        /// </summary>
        /// <returns></returns>
        public override bool IsEnterOrdTmp(JObject jOrder, bool isOrdTmpCheck, Log debugLog)
        {
            // Same rule as the plan check, applied to the OrdTmp stage. The flag must be set and
            // at least one of its four OrdTmp templates must be non-empty.
            return (isOrdTmpCheck && (!SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpOrder.Equals("") ||
                                    !SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpDetail.Equals("") ||
                                    !SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpOrder.Equals("") ||
                                    !SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpDetail.Equals("")));
        }
        /// <summary>
        /// 新采购到货
        /// </summary>
        /// <returns></returns>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
        }
        /// <summary>
        /// 新订单处理
        /// </summary>
        /// <param name="jOrder"></param>
        /// <returns></returns>
        public override int proOrderInsertForPchOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            // Same per-database flow as proOrderInsertForPchPlan, but with the OrdTmp templates
            // and without total-item steps. It runs the head insert, then a detail insert and
            // detail update per row, then the head update. The result again sums only head-insert
            // counts across databases.
            int workcount = 0;//操作成功的sql语句条数均值
            foreach (string dbName in Global.getBDDbName())
            {
                // Same POS-to-BD mapping as in the plan method; for example, POS_Ypgl_V8 becomes
                // BD_YPGL_V8.
                string businessDBName = dbName.ToUpper().Replace("POS", "BD");

                //从配置表内读取出sql语句
                string sqlForInsertOrder = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpOrder.Replace("$dbname$", businessDBName);
                string sqlForInsertOrderDetail = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpDetail.Replace("$dbname$", businessDBName);
                string sqlForUpdateOrder = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpOrder.Replace("$dbname$", businessDBName);
                string sqlForUpdateOrderDetail = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpDetail.Replace("$dbname$", businessDBName);

                // The unfilled templates are kept so each filled statement can be reset before the
                // next detail row is filled.
                string psqlForInsertOrder = sqlForInsertOrder;
                string psqlForInsertOrderDetail = sqlForInsertOrderDetail;
                string psqlForUpdateOrder = sqlForUpdateOrder;
                string psqlForUpdateOrderDetail = sqlForUpdateOrderDetail;

                int orderId = (int)jOrder["orderId"];
                // Holds the head-insert row count for this database; it stays 0 when no
                // head-insert template is configured.
                int insertHead = 0;
                if (!string.IsNullOrEmpty(sqlForInsertOrder))
                {
                    sqlForInsertOrder = JsonProcess.replaceStr(sqlForInsertOrder, jOrder, null, "采购记录 汇总插入");
                    try
                    {
                        insertHead = SqlProcessor.ExecuteCommd(sqlForInsertOrder, sqlCmd);
                    }
                    catch (Exception e)
                    {
                        debugLog.displayLog("插入采购记录汇总表时出现异常", "");
                        debugLog.displayLog("异常订单号为：" + orderId, "");
                        // Unlike the plan method, the failing SQL appears only in the exception
                        // message, not in the debug log.
                        throw new Exception("插入采购记录汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sqlForInsertOrder);
                    }
                    sqlForInsertOrder = psqlForInsertOrder;
                }

                // Each row's statements are filled from the order and that row, then reset to the
                // template. A missing drugCode in a row throws when it is read.
                foreach (JObject orderRow in (JArray)jOrder["details"])
                {
                    string drugCode = orderRow["drugCode"].ToString();
                    if (!string.IsNullOrEmpty(sqlForInsertOrderDetail))
                    {
                        #region 采购记录明细插入
                        sqlForInsertOrderDetail = JsonProcess.replaceStr(sqlForInsertOrderDetail, jOrder, orderRow, "采购记录 明细插入");
                        try
                        {
                            SqlProcessor.ExecuteCommd(sqlForInsertOrderDetail, sqlCmd);
                        }
                        catch (Exception e)
                        {
                            debugLog.displayLog("插入采购记录明细表时出现异常", "");
                            debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "");
                            throw new Exception("插入采购记录明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sqlForInsertOrderDetail);
                        }
                        sqlForInsertOrderDetail = psqlForInsertOrderDetail;
                        #endregion
                    }
                    if (!string.IsNullOrEmpty(sqlForUpdateOrderDetail))
                    {
                        #region 采购记录明细更新
                        sqlForUpdateOrderDetail = JsonProcess.replaceStr(sqlForUpdateOrderDetail, jOrder, orderRow, "采购记录 明细更新");
                        try
                        {
                            SqlProcessor.ExecuteCommd(sqlForUpdateOrderDetail, sqlCmd);
                        }
                        catch (Exception e)
                        {
                            debugLog.displayLog("更新采购记录明细表时出现异常", "");
                            debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "");
                            throw new Exception("更新采购记录明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sqlForUpdateOrderDetail);
                        }
                        sqlForUpdateOrderDetail = psqlForUpdateOrderDetail;
                        #endregion
                    }
                }
                // The head update follows all detail rows of this database.
                if (!string.IsNullOrEmpty(sqlForUpdateOrder))
                {
                    sqlForUpdateOrder = JsonProcess.replaceStr(sqlForUpdateOrder, jOrder, null, "采购记录 汇总更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(sqlForUpdateOrder, sqlCmd);
                    }
                    catch (Exception e)
                    {
                        debugLog.displayLog("更新采购记录汇总表时出现异常", "");
                        debugLog.displayLog("异常订单号为：" + orderId, "");
                        throw new Exception("更新采购记录汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sqlForUpdateOrder);
                    }
                    sqlForUpdateOrder = psqlForUpdateOrder;
                }
                // Only the head-insert count reaches the returned total.
                workcount += insertHead;
            }
            return workcount;
        }
        /// <summary>
        /// 是否验货单数据库进出
        /// </summary>
        /// <returns></returns>
        public override bool IsEnterPchTrans(JObject jOrder, bool isTransCheck, Log debugLog)
        {
            // True only when the receiving flag is set and at least one of the four PchTrans
            // templates is non-empty.
            return (isTransCheck && (!SysConfigRequest.Instance.SqlStrForInsertPchTransOrder.Equals("") ||
                                    !SysConfigRequest.Instance.SqlStrForInsertPchTransDetail.Equals("") ||
                                    !SysConfigRequest.Instance.SqlStrForUpdatePchTransOrder.Equals("") ||
                                    !SysConfigRequest.Instance.SqlStrForUpdatePchTransDetail.Equals("")));
        }
        /// <summary>
        /// 收货处理
        /// </summary>
        /// <returns></returns>
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
        }


        /// <summary>
        /// 新订单处理
        /// </summary>
        /// <param name="jOrder"></param>
        /// <returns></returns>
        public override int proOrderInsertForPchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, bool isRejectedCheck, Log debugLog)
        {
            // Same per-database flow as the OrdTmp method, using the PchTrans templates. It runs
            // the head insert, a detail insert and update per row, then the head update. The
            // return value sums head-insert counts across all databases.
            int workcount = 0;//操作成功的sql语句条数均值
            foreach (string dbName in Global.getBDDbName())
            {
                // Business-database name for $dbname$, formed by upper-casing and replacing POS
                // with BD.
                string businessDBName = dbName.ToUpper().Replace("POS", "BD");

                //从配置表内读取出sql语句
                string sqlForInsertOrder = SysConfigRequest.Instance.SqlStrForInsertPchTransOrder.Replace("$dbname$", businessDBName);
                string sqlForInsertOrderDetail = SysConfigRequest.Instance.SqlStrForInsertPchTransDetail.Replace("$dbname$", businessDBName);
                string sqlForUpdateOrder = SysConfigRequest.Instance.SqlStrForUpdatePchTransOrder.Replace("$dbname$", businessDBName);
                string sqlForUpdateOrderDetail = SysConfigRequest.Instance.SqlStrForUpdatePchTransDetail.Replace("$dbname$", businessDBName);

                // Unfilled templates, used to reset each statement after it runs so later rows are
                // filled from scratch.
                string psqlForInsertOrder = sqlForInsertOrder;
                string psqlForInsertOrderDetail = sqlForInsertOrderDetail;
                string psqlForUpdateOrder = sqlForUpdateOrder;
                string psqlForUpdateOrderDetail = sqlForUpdateOrderDetail;

                int orderId = (int)jOrder["orderId"];
                // Receives the head-insert row count; it is 0 when the head-insert template is
                // empty.
                int insertHead = 0;
                if (!string.IsNullOrEmpty(sqlForInsertOrder))
                {
                    sqlForInsertOrder = JsonProcess.replaceStr(sqlForInsertOrder, jOrder, null, "收货管理 汇总插入");
                    try
                    {
                        insertHead = SqlProcessor.ExecuteCommd(sqlForInsertOrder, sqlCmd);
                    }
                    catch (Exception e)
                    {
                        debugLog.displayLog("插入收货汇总表时出现异常", "");
                        debugLog.displayLog("异常订单号为：" + orderId, "");
                        throw new Exception("插入收货汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sqlForInsertOrder);
                    }
                    sqlForInsertOrder = psqlForInsertOrder;
                }

                // Detail statements run per row in the order insert then update. An empty details
                // array runs none of them.
                foreach (JObject orderRow in (JArray)jOrder["details"])
                {
                    string drugCode = orderRow["drugCode"].ToString();
                    if (!string.IsNullOrEmpty(sqlForInsertOrderDetail))
                    {
                        #region 收货管理明细插入
                        sqlForInsertOrderDetail = JsonProcess.replaceStr(sqlForInsertOrderDetail, jOrder, orderRow, "收货管理 明细插入");
                        try
                        {
                            SqlProcessor.ExecuteCommd(sqlForInsertOrderDetail, sqlCmd);
                        }
                        catch (Exception e)
                        {
                            debugLog.displayLog("插入收货明细表时出现异常", "");
                            debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "");
                            throw new Exception("插入收货明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sqlForInsertOrderDetail);
                        }
                        sqlForInsertOrderDetail = psqlForInsertOrderDetail;
                        #endregion
                    }
                    if (!string.IsNullOrEmpty(sqlForUpdateOrderDetail))
                    {
                        #region 收货管理明细更新
                        sqlForUpdateOrderDetail = JsonProcess.replaceStr(sqlForUpdateOrderDetail, jOrder, orderRow, "收货管理 明细更新");
                        try
                        {
                            SqlProcessor.ExecuteCommd(sqlForUpdateOrderDetail, sqlCmd);
                        }
                        catch (Exception e)
                        {
                            debugLog.displayLog("更新收货明细表时出现异常", "");
                            debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "");
                            throw new Exception("更新收货明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sqlForUpdateOrderDetail);
                        }
                        sqlForUpdateOrderDetail = psqlForUpdateOrderDetail;
                        #endregion
                    }
                }
                // The head update runs after all rows of this database have been written.
                if (!string.IsNullOrEmpty(sqlForUpdateOrder))
                {
                    sqlForUpdateOrder = JsonProcess.replaceStr(sqlForUpdateOrder, jOrder, null, "收货管理 汇总更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(sqlForUpdateOrder, sqlCmd);
                    }
                    catch (Exception e)
                    {
                        debugLog.displayLog("更新收货汇总表时出现异常", "");
                        debugLog.displayLog("异常订单号为：" + orderId, "");
                        throw new Exception("更新收货汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sqlForUpdateOrder);
                    }
                    sqlForUpdateOrder = psqlForUpdateOrder;
                }
                // Detail and update counts are ignored; only head inserts are summed.
                workcount += insertHead;
            }

            return workcount;
        }


        /// <summary>
        /// 是否验收单数据库进出
        /// </summary>
        /// <returns></returns>
        public override bool IsEnterPchRejected(JObject jOrder, bool isRejectedCheck, bool isCheck, Log debugLog)
        {
            // Requires both isCheck and isRejectedCheck to be true (comparing with false is the
            // same as testing the flag), plus at least one non-empty Rejected template among the
            // four checked.
            return (isCheck && isRejectedCheck != false && (!SysConfigRequest.Instance.SqlStrForInsertPchRejectedOrder.Equals("") ||
                                    !SysConfigRequest.Instance.SqlStrForInsertPchRejectedDetail.Equals("") ||
                                    !SysConfigRequest.Instance.SqlStrForUpdatePchRejectedOrder.Equals("") ||
                                    !SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail.Equals("")));
        }
        /// <summary>
        /// 验收处理
        /// </summary>
        /// <returns></returns>
        public override void BeforePchRejected(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
        }
        /// <summary>
        /// 新订单处理
        /// </summary>
        /// <param name="jOrder"></param>
        /// <returns></returns>
        public override int proOrderInsertForPchRejected(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {
            // Same per-database flow as the other stage writers, using the Rejected templates. It
            // runs the head insert, a detail insert and update for each row, then the head update.
            // The result sums the head-insert counts.
            int workcount = 0;//操作成功的sql语句条数均值
            foreach (string dbName in Global.getBDDbName())
            {
                // Upper-cases the name and replaces POS with BD to get the value for $dbname$.
                string businessDBName = dbName.ToUpper().Replace("POS", "BD");

                //从配置表内读取出sql语句
                string sqlForInsertOrder = SysConfigRequest.Instance.SqlStrForInsertPchRejectedOrder.Replace("$dbname$", businessDBName);
                string sqlForInsertOrderDetail = SysConfigRequest.Instance.SqlStrForInsertPchRejectedDetail.Replace("$dbname$", businessDBName);
                string sqlForUpdateOrder = SysConfigRequest.Instance.SqlStrForUpdatePchRejectedOrder.Replace("$dbname$", businessDBName);
                string sqlForUpdateOrderDetail = SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail.Replace("$dbname$", businessDBName);

                // Copies of the unfilled templates, restored after each execution.
                string psqlForInsertOrder = sqlForInsertOrder;
                string psqlForInsertOrderDetail = sqlForInsertOrderDetail;
                string psqlForUpdateOrder = sqlForUpdateOrder;
                string psqlForUpdateOrderDetail = sqlForUpdateOrderDetail;

                int orderId = (int)jOrder["orderId"];
                // Holds the head-insert row count; it is 0 if that template is empty.
                int insertHead = 0;
                if (!string.IsNullOrEmpty(sqlForInsertOrder))
                {
                    sqlForInsertOrder = JsonProcess.replaceStr(sqlForInsertOrder, jOrder, null, "验收管理 汇总插入");
                    try
                    {
                        insertHead = SqlProcessor.ExecuteCommd(sqlForInsertOrder, sqlCmd);
                    }
                    catch (Exception e)
                    {
                        debugLog.displayLog("插入验收汇总表时出现异常", "");
                        debugLog.displayLog("异常订单号为：" + orderId, "");
                        throw new Exception("插入验收汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sqlForInsertOrder);
                    }
                    sqlForInsertOrder = psqlForInsertOrder;
                }

                // Per row the detail insert runs before the detail update. Any failure is logged
                // with the order id and drugCode, then rethrown.
                foreach (JObject orderRow in (JArray)jOrder["details"])
                {
                    string drugCode = orderRow["drugCode"].ToString();
                    if (!string.IsNullOrEmpty(sqlForInsertOrderDetail))
                    {
                        #region 验收管理明细插入
                        sqlForInsertOrderDetail = JsonProcess.replaceStr(sqlForInsertOrderDetail, jOrder, orderRow, "验收管理 明细插入");
                        try
                        {
                            SqlProcessor.ExecuteCommd(sqlForInsertOrderDetail, sqlCmd);
                        }
                        catch (Exception e)
                        {
                            debugLog.displayLog("插入验收明细表时出现异常", "");
                            debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "");
                            throw new Exception("插入验收明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sqlForInsertOrderDetail);
                        }
                        sqlForInsertOrderDetail = psqlForInsertOrderDetail;
                        #endregion
                    }
                    if (!string.IsNullOrEmpty(sqlForUpdateOrderDetail))
                    {
                        #region 验收管理明细更新
                        sqlForUpdateOrderDetail = JsonProcess.replaceStr(sqlForUpdateOrderDetail, jOrder, orderRow, "验收管理 明细更新");
                        try
                        {
                            SqlProcessor.ExecuteCommd(sqlForUpdateOrderDetail, sqlCmd);
                        }
                        catch (Exception e)
                        {
                            debugLog.displayLog("更新验收明细表时出现异常", "");
                            debugLog.displayLog("异常发生在 订单号=" + orderId + "及药品编码=" + drugCode + "处", "");
                            throw new Exception("更新验收明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sqlForUpdateOrderDetail);
                        }
                        sqlForUpdateOrderDetail = psqlForUpdateOrderDetail;
                        #endregion
                    }
                }
                // The head update comes last for each database, after every detail row.
                if (!string.IsNullOrEmpty(sqlForUpdateOrder))
                {
                    sqlForUpdateOrder = JsonProcess.replaceStr(sqlForUpdateOrder, jOrder, null, "验收管理 汇总更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(sqlForUpdateOrder, sqlCmd);
                    }
                    catch (Exception e)
                    {
                        debugLog.displayLog("更新验收汇总表时出现异常", "");
                        debugLog.displayLog("异常订单号为：" + orderId, "");
                        throw new Exception("更新验收汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sqlForUpdateOrder);
                    }
                    sqlForUpdateOrder = psqlForUpdateOrder;
                }
                // Each database contributes only its head-insert count to the total.
                workcount += insertHead;
            }
            return workcount;
        }


        #region 获取官方数据库名，默认数据库名，用户名，密码，默认实例名
        /// <summary>
        /// 获取官方订单对应的数据库名称
        /// </summary>
        /// <returns></returns>
        public override string getOfficialDbName()
        {
            //根据master..sysdatabases表中存储的数据库名自动找到业务数据库

            SqlConnection sqlConn = new SqlConnection(string.Format("server={0};database={1};uid={2};pwd={3};Trusted_Connection=Yes",
                 new string[] { ".", "master", "sa", "" }));
            // Result text. It holds one name, or two names joined by a comma.
            string str = "";
            // A newly created connection starts Closed, so this branch is the one that runs. The
            // null return at the end is reached only if the state were different.
            if (sqlConn.State == ConnectionState.Closed)
            {
                try
                {
                    sqlConn.Open();
                    ArrayList dbname = new ArrayList();
                    DataTable data = new DataTable();
                    // Lists the databases on the local server whose names contain BD, sorted by
                    // name.
                    SqlDataAdapter da = new SqlDataAdapter("select name from master..sysdatabases where status>=0 and name like '%BD%' order by name",
                    sqlConn);
                    lock (da) { da.Fill(data); }
                    foreach (DataRow dr in data.Rows)
                    {
                        dbname.Add(dr["name"]);
                    }
                    // Exactly two matches are joined with a comma; for example, BD_A and BD_B give
                    // "BD_A,BD_B". One match, or three or more, gives only the first name in sort
                    // order. No match makes dbname[0] throw, which the catch below turns into an
                    // empty string.
                    if (dbname.Count == 2)
                    {
                        str = dbname[0].ToString() + "," + dbname[1].ToString();
                    }
                    else
                    {
                        str = dbname[0].ToString();
                    }
                    return str;
                }
                catch (Exception ex)
                {
                    // Errors are uploaded to the store log and reported to the caller as an empty
                    // string instead of being thrown.
                    SqlProcessor.uploadStoreErrorLog(ex.Message.ToString(), "getBDOfficialDbName");
                    return "";
                }
                finally
                {
                    // Runs after both the return in the try and the return in the catch, so the
                    // connection is closed either way.
                    sqlConn.Close();
                }
            }

            return null;
        }


        /// <summary>
        /// 得到默认数据库连接所需的参数，如: host, userid, password
        /// </summary>
        /// <returns></returns>
        public override JObject getDefaultDBParam()
        {
            // Returns the host, user and pw keys used for the default connection; "." means the
            // local server.
            JObject dbresult = new JObject();
            dbresult["host"] = ".";
            dbresult["user"] = "sa";
            dbresult["pw"] = "";
            return dbresult;
        }

        #endregion

       
        /// <summary>
        /// 获取新药品编码的SQL语句（需要各门店配置相应属性）
        /// </summary>
        /// <returns></returns>
        protected override string GetSqlforNewDrugCode()
        {
            // Returns the configured new-drug-code SQL as it is, with no check for blank values.
            return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }

        /// <summary>
        /// 创建药品首营之前的操作
        /// </summary>
        /// <param name="requstObj"></param>
        /// <returns></returns>
        public override bool BeforeCreateDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            // Always allows creation and leaves requstObj untouched.
            return true;
        }

        /// <summary>
        /// 创建药品首营之前的检查,是否需要创建背景是 门店已存在的药品不响应药品首营创建,减少服务器负担
        /// </summary>
        /// <param name="requstObj"></param>
        /// <returns></returns>
        public override bool CheckDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            // The result is true only when the lookup runs and returns no row. A found row or any
            // exception sets it to false, so a failing query gives the same result as an existing
            // drug.
            Boolean isHaveDrugInfo = true;
            // The request parameters sit under the data key. Reads from paraJson happen before the
            // try, so a missing data entry or drugCode throws out of this method.
            JObject paraJson = (JObject)requstObj["data"];//新增药品首营参数

            Dictionary<string, object> exData = new Dictionary<string, object>();
            exData["drugCode"] = "";
            exData["drugCode"] = paraJson["barCode"];
            // paraJson must contain drugCode; without it this call throws before the connection is
            // opened.
            string temp = paraJson["drugCode"].ToString();
            if (!paraJson["drugCode"].ToString().Equals(""))
            {
                exData["drugCode"] = paraJson["drugCode"];
            }

            IDbConnection sqlConn = null;
            IDbCommand sqlCmd = null;
            // The lookup template is filled below from the request data, not from an order.
            string checkDrugInfoSql = SysConfigRequest.Instance.SqlStrForDrugInfoCode;

            //获取数据库连接
            SqlProcessor.getSqlConForOrderSync(ref sqlConn, ref sqlCmd);
            #region 利用sql语句判断数据库中是否已经存在存在商品编码和药品名称相同的数据
            try
            {
                #region 替换sql语句
                // Placeholders are filled from paraJson, so the query looks up the drug described
                // in this request.
                checkDrugInfoSql = JsonProcess.replaceStr(checkDrugInfoSql, paraJson, null, "药品编码查询");
                sqlCmd.CommandText = checkDrugInfoSql;
                IDataReader da = sqlCmd.ExecuteReader();
                // Any returned row is enough to treat the drug as already present.
                if (da.Read())
                {
                    isHaveDrugInfo = false;
                }
                da.Close();
                #endregion
            }
            catch (Exception e)
            {
                #region 找不到相应属性的话执行报错
                isHaveDrugInfo = false;
                debugLog.displayLog("查询药品编码是否存在发现异常 异常信息是：" + e.Message, "");
                SqlProcessor.uploadStoreErrorLog("查询药品编码出现异常：" + e.Message, "proCreatDrugInfo");
                #endregion
            }
            // The connection is closed after both the normal and the exception path of the lookup.
            if (sqlConn != null)
            {
                sqlConn.Close();
            }
            #endregion
            return isHaveDrugInfo;
        }


        /// <summary>
        /// 创建药品首营
        /// </summary>
        /// <param name="requstObj"></param>
        /// <returns></returns>
        public override bool proCreatDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            // Becomes true only when the insert affects at least one row and the transaction
            // commits.
            bool insertState = false;//是否创建成功
            debugLog.displayLog("开始创建药品首营", "");
            JObject paraJson = (JObject)requstObj["data"];//药品创建请求参数
            string sql = SysConfigRequest.Instance.SqlStrForCreateDrugInfo;//创建药品首营sql语句

            IDbConnection sqlConn = null;
            IDbCommand sqlCmd = null;
            int workcount = 0;//操作成功的sql语句条数均值

            //获取数据库连接
            SqlProcessor.getSqlConForOrderSync(ref sqlConn, ref sqlCmd);
            // The insert runs in its own transaction on the connection from getSqlConForOrderSync.
            // The command must be enlisted through its Transaction property before it executes.
            IDbTransaction tran = sqlConn.BeginTransaction();
            sqlCmd.Transaction = tran;
            try
            {
                //替换sql语句
                sql = JsonProcess.replaceStr(sql, paraJson, null, "药品首营资料创建");
                debugLog.displayLog("新建首营执行sql: " + sql, "");
                try
                {
                    workcount = SqlProcessor.ExecuteCommd(sql, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("创建药品首营资料异常 异常信息是：" + paraJson.ToString(), "");
                    throw ex; 
                }

                // A zero or negative row count is only logged: the transaction still commits and
                // the method returns false rather than throwing.
                if (workcount <= 0)
                {
                    debugLog.displayLog("创建药品首营资料未创建成功 药品信息是：" + paraJson.ToString(), "");
                }
                else
                {
                    debugLog.displayLog("新建首营创建成功", "");
                    insertState = true;
                }
                tran.Commit();
            }
            catch (Exception ex)
            {
                // Any failure, including the insert error rethrown above, is logged, rolled back
                // and rethrown as a new Exception carrying only the message, so the original
                // exception type is not passed on.
                System.Console.WriteLine("Commit Exception Type: {0}", ex.GetType());
                System.Console.WriteLine("  Message: {0}", ex.Message);
                debugLog.displayLog(ex.Message, "");
                SqlProcessor.uploadStoreErrorLog("创建药品首营资料出现异常 开始回滚：" + ex.Message, "proCreatDrugInfo");
                // A failed rollback is logged, but the exception thrown below still carries the
                // original failure's message.
                try
                {
                    tran.Rollback();
                }
                catch (Exception ex2)
                {
                    System.Console.WriteLine("Rollback Exception Type: {0}", ex2.GetType());
                    System.Console.WriteLine("  Message: {0}", ex2.Message);
                    debugLog.displayLog(ex.Message, "");
                    SqlProcessor.uploadStoreErrorLog("创建药品首营资料回滚出现异常：" + ex.Message, "proCreatDrugInfo");
                }
                insertState = false;
                throw new Exception(ex.Message);
            }
            finally
            {
                // Closes the connection after a commit, a rollback or a rethrow.
                if (sqlConn != null)
                {
                    sqlConn.Close();
                }
            }
            return insertState;
        }
    }
}
