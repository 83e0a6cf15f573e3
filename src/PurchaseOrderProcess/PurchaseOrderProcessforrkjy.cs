/*
 * Customer-specific hooks for purchase records and for the receiving ("收货") flow grouped under
 * split records. BeforeOrdTmp and BeforePchTrans fill configuration templates from the order, run
 * them as queries for a new number and store it in jOrder under "jOrder" or "jrOrder".
 * proOrderInsertForPchOrdTmp runs header insert, per-detail insert and update, then header update
 * through SqlProcessor. proOrderInsertForPchTrans follows the same order but splits each filled
 * template on ';' and runs each piece directly on the command. getUsingTable and
 * GetSqlforNewDrugCode supply table metadata and a fallback drug-code query.
 */
using Newtonsoft.Json.Linq;
using StoreManager.PurchaseOrderProcess;
using System;
using System.Data;

namespace StoreManager.PurchaseOrderProcess
{
    /// <summary>
    /// 客户专用方法片段
    /// 采购记录  拆零记录
    /// </summary>
    class PurchaseOrderProcessforrkjy : PurchaseOrderProcessBase
    {
        #region 采购记录文件生成
        /// <summary>
        /// 采购记录处理的第一步操作：获取采购记录订单号
        /// </summary>
        /// <param name="sqlConn">数据库链接</param>
        /// <param name="sqlCmd">数据库命令</param>
        /// <param name="jOrder">订单</param>
        /// <param name="debugLog">日志</param>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // The configuration value named for receiving-detail updates is used here as the
                // number query, filled with order values only (null item).
                string sql = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail, jOrder, null, "获取采购计划NO");
                string newOrder = GetResultStrinFormSQL(sql, sqlCmd);
                // An empty or missing result is treated as failure, so the order never goes on
                // without a number.
                if (!string.IsNullOrEmpty(newOrder))
                {
                    debugLog.displayLog("取到的采购计划新单号:"+newOrder, "");
                    // The number is stored under the key "jOrder" inside the order object.
                    jOrder["jOrder"] = newOrder;
                }
                else
                {
                    // Raised inside the try, so the catch below wraps it again: the final message
                    // is the outer prefix followed by this text.
                    throw new Exception("取到采购订单No为空");
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one from GetResultStrinFormSQL, is rethrown as a plain
                // Exception with only the message kept.
                throw new Exception("取采购计划新单号出现异常,错误为: " + ex.Message.ToString());
            }
        }
        /// <summary>
        /// 采购记录订单插入
        /// </summary>
        /// <param name="sqlConn">数据库链接</param>
        /// <param name="sqlCmd">数据库命令</param>
        /// <param name="jOrder">订单</param>
        /// <param name="debugLog">日志</param>
        /// <returns></returns>
        public override int proOrderInsertForPchOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
        {

            string strForInsertPchOrdTmpOrder = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpOrder;
            string strForInsertPchOrdTmpDetail = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpDetail;
            string strForUpdatePchOrdTmpOrder = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpOrder;
            string strForUpdatePchOrdTmpDetail = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpDetail;

            string tmpPchOrdTmpOrderinsertsql = strForInsertPchOrdTmpOrder;
            string tmpPchOrdTmpDetailinsertsql = strForInsertPchOrdTmpDetail;
            string tmpPchOrdTmpOrderupdatesql = strForUpdatePchOrdTmpOrder;
            string tmpPchOrdTmpDetailsupdatesql = strForUpdatePchOrdTmpDetail;

            int intOrderId = (int)jOrder["orderId"];
            int intReturn = 0;//插入后返回的影响行数
            // Holds the returned value, which lags one statement behind intReturn: the header
            // insert sets it, and each detail insert first copies in the count of the statement
            // before it.
            int intReturnFinal = 0;

            if (!string.IsNullOrEmpty(strForInsertPchOrdTmpOrder))//写了采购记录 采购记录订单  汇总表的 插入语句
            {
                tmpPchOrdTmpOrderinsertsql = JsonProcess.replaceStr(tmpPchOrdTmpOrderinsertsql, jOrder, null, "采购记录 汇总插入");

                try
                {
                    intReturn = SqlProcessor.ExecuteCommd(tmpPchOrdTmpOrderinsertsql, sqlCmd);
                    intReturnFinal = intReturn;
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + intOrderId.ToString(), "[异常]");
                    throw new Exception("插入采购记录汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + tmpPchOrdTmpOrderinsertsql);
                }
                tmpPchOrdTmpOrderinsertsql = strForInsertPchOrdTmpOrder;

            }
            //明细插入
            foreach (JObject item in (JArray)jOrder["details"])
            {
                string tmpdrugcode = item["drugCode"].ToString();
                if (!string.IsNullOrEmpty(strForInsertPchOrdTmpDetail))
                {
                    tmpPchOrdTmpDetailinsertsql = JsonProcess.replaceStr(tmpPchOrdTmpDetailinsertsql, jOrder, item, "采购记录 明细插入");
                    // Example: header insert 1 row, then two items each insert 1 row and update 2
                    // rows. The first item copies 1 and the second copies 2, so 2 is returned. The
                    // last detail insert's own count is never copied.
                    intReturnFinal = intReturn;
                    try
                    {
                        intReturn = SqlProcessor.ExecuteCommd(tmpPchOrdTmpDetailinsertsql, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + intOrderId.ToString() + "及药品编码=" + tmpdrugcode + "处", "[异常]");
                        throw new Exception("插入采购记录明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + tmpPchOrdTmpDetailinsertsql);
                    }
                    tmpPchOrdTmpDetailinsertsql = strForInsertPchOrdTmpDetail;

                }
                if (!string.IsNullOrEmpty(strForUpdatePchOrdTmpDetail))
                {
                    tmpPchOrdTmpDetailsupdatesql = JsonProcess.replaceStr(tmpPchOrdTmpDetailsupdatesql, jOrder, item, "采购记录 明细更新");
                    try
                    {
                        // Writes intReturn only, so this count reaches the result only through the
                        // next item's copy at the detail insert.
                        intReturn = SqlProcessor.ExecuteCommd(tmpPchOrdTmpDetailsupdatesql, sqlCmd);
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + intOrderId.ToString() + "及药品编码=" + tmpdrugcode + "处", "[异常]");
                        throw new Exception("更新采购记录明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + tmpPchOrdTmpDetailsupdatesql);
                    }
                    tmpPchOrdTmpDetailsupdatesql = strForUpdatePchOrdTmpDetail;

                }
            }//明细插入结束
            if (!string.IsNullOrEmpty(strForUpdatePchOrdTmpOrder))//更新 采购记录  采购记录订单  汇总表的 更新语句
            {
                tmpPchOrdTmpOrderupdatesql = JsonProcess.replaceStr(tmpPchOrdTmpOrderupdatesql, jOrder, null, "采购记录 汇总更新");
                try
                {
                    // The header update count lands in intReturn after the loop and is not copied
                    // into intReturnFinal.
                    intReturn = SqlProcessor.ExecuteCommd(tmpPchOrdTmpOrderupdatesql, sqlCmd);
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + intOrderId.ToString(), "[异常]");
                    throw new Exception("更新采购记录汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + tmpPchOrdTmpOrderupdatesql);
                }
                tmpPchOrdTmpOrderupdatesql = strForUpdatePchOrdTmpOrder;

            }

            // With no detail insert template, this is the header insert count, or 0 if that
            // template is empty too.
            return intReturnFinal;
        }
        #endregion 采购记录文件生成
        #region 拆零记录

        #region 获取收货单号
        /// <summary>
        /// 收货里面的【收货单号】
        /// </summary>
        /// <param name="sqlConn"></param>
        /// <param name="sqlCmd"></param>
        /// <param name="jOrder"></param>
        /// <param name="debugLog"></param>
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // The configuration value named for other-item updates serves as the receiving
                // number query, filled with order values only.
                string sql = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem, jOrder, null, "获取采购计划NO");
                string newOrder = GetResultStrinFormSQL(sql, sqlCmd);
                if (!string.IsNullOrEmpty(newOrder))
                {
                    debugLog.displayLog("取到的采购记录新单号:" + newOrder, "");
                    // Stored under "jrOrder", a different key from the one BeforeOrdTmp uses.
                    jOrder["jrOrder"] = newOrder;
                }
                else
                {
                    // An empty result is raised inside the try and wrapped again by the catch
                    // below.
                    throw new Exception("取到的采购记录新单号");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("取到的采购记录新单号,错误为: " + ex.Message.ToString());
            }
        }
        #endregion



        #region 新增 orderType=firsttms
        /// <summary>
        /// 新增 orderType=firsttms  order 明细插入
        /// </summary>
        /// <param name="sqlConn"></param>
        /// <param name="sqlCmd"></param>
        /// <param name="jOrder"></param>
        /// <param name="isRejectedCheck"></param>
        /// <param name="debugLog"></param>
        /// <returns></returns>
        public override int proOrderInsertForPchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, bool isRejectedCheck, Log debugLog)
        {
            // isRejectedCheck is accepted but not read by this override.
            string strForInsertPchTransOrder = SysConfigRequest.Instance.SqlStrForInsertPchTransOrder;
            string strForInsertPchTransDetail = SysConfigRequest.Instance.SqlStrForInsertPchTransDetail;
            string strForUpdatePchTransOrder = SysConfigRequest.Instance.SqlStrForUpdatePchTransOrder;
            string strForUpdatePchTransDetail = SysConfigRequest.Instance.SqlStrForUpdatePchTransDetail;

            string tmpPchTransOrderinsertsql = strForInsertPchTransOrder;
            string tmpPchTransDetailinsertsql = strForInsertPchTransDetail;
            string tmpPchTransOrderupdatesql = strForUpdatePchTransOrder;
            string tmpPchTransDetailsupdatesql = strForUpdatePchTransDetail;

            int intOrderId = (int)jOrder["orderId"];
            int intReturn = 0;//插入后返回的影响行数
            int intReturnFinal = 0;
            if (!string.IsNullOrEmpty(strForInsertPchTransOrder))//写了采购记录 采购记录订单  汇总表的 插入语句
            {
                tmpPchTransOrderinsertsql = JsonProcess.replaceStr(tmpPchTransOrderinsertsql, jOrder, null, "收货管理 汇总插入");//替换对应的标签
                // Statements here run directly through ExecuteNonQuery on the caller's command
                // rather than through SqlProcessor.
                sqlCmd.CommandText = tmpPchTransOrderinsertsql;
                try
                {
                    // A template holding several statements is split on every ';' and each piece
                    // runs in turn. Example: "A; B;" gives three pieces; the blank last one is
                    // skipped, so A and B run and intReturn keeps B's count. A ';' inside a
                    // literal in the template would split there too.
                    if (tmpPchTransOrderinsertsql.Contains(";"))
                    {
                        string[] temp = tmpPchTransOrderinsertsql.Split(';');

                        intReturn = 0;

                        for (int i = 0; i < temp.Length; i++)
                        {
                            if (string.IsNullOrWhiteSpace(temp[i]))
                                continue;
                            sqlCmd.CommandText = temp[i];

                            intReturn = 0;
                            try
                            {
                                intReturn = sqlCmd.ExecuteNonQuery();
                            }
                            catch (Exception ex)
                            {
                                debugLog.displayLog("插入收货汇总表 异常信息是：" + ex.Message, "");
                                // The inner catch logs the failing piece, then the outer catch
                                // adds the order id and the whole filled template.
                                throw ex;
                            }
                        }

                    }
                    else
                    {
                        intReturn = sqlCmd.ExecuteNonQuery();
                    }
                    // The header insert count, taken from the last piece that ran, becomes the
                    // starting return value.
                    intReturnFinal = intReturn;
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("插入收货汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + intOrderId.ToString(), "");
                    throw new Exception("插入收货汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + tmpPchTransOrderinsertsql);
                }
                tmpPchTransOrderinsertsql = strForInsertPchTransOrder;

            }
            //明细插入
            foreach (JObject item in (JArray)jOrder["details"])
            {
                string tmpdrugcode = item["drugCode"].ToString();
                if (!string.IsNullOrEmpty(strForInsertPchTransDetail))
                {
                    tmpPchTransDetailinsertsql = JsonProcess.replaceStr(tmpPchTransDetailinsertsql, jOrder, item, "收货管理 明细插入");
                    sqlCmd.CommandText = tmpPchTransDetailinsertsql;
                    try
                    {
                        if (tmpPchTransDetailinsertsql.Contains(";"))
                        {
                            string[] temp = tmpPchTransDetailinsertsql.Split(';');

                            // Detail inserts write intReturnFinal directly. The result is the
                            // count of the last piece of the last item's detail insert, replacing
                            // the header count once any item exists.
                            intReturnFinal = 0;

                            for (int i = 0; i < temp.Length; i++)
                            {
                                if (string.IsNullOrWhiteSpace(temp[i]))
                                    continue;
                                sqlCmd.CommandText = temp[i];

                                intReturnFinal = 0;
                                try
                                {
                                    intReturnFinal = sqlCmd.ExecuteNonQuery();
                                }
                                catch (Exception ex)
                                {
                                    debugLog.displayLog("插入收货明细表 异常信息是：" + ex.Message, "");
                                    throw ex;
                                }
                            }

                        }
                        else
                        {
                            intReturnFinal = sqlCmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("插入收货明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + intOrderId.ToString() + "及药品编码=" + tmpdrugcode + "处", "");
                        throw new Exception("插入收货明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + tmpPchTransDetailinsertsql);
                    }
                    tmpPchTransDetailinsertsql = strForInsertPchTransDetail;

                }
                if (!string.IsNullOrEmpty(strForUpdatePchTransDetail))
                {
                    tmpPchTransDetailsupdatesql = JsonProcess.replaceStr(tmpPchTransDetailsupdatesql, jOrder, item, "收货管理 明细更新");
                    sqlCmd.CommandText = tmpPchTransDetailsupdatesql;
                    try
                    {
                        if (tmpPchTransDetailsupdatesql.Contains(";"))
                        {
                            string[] temp = tmpPchTransDetailsupdatesql.Split(';');

                            // Detail and header updates write only intReturn, so their counts
                            // never reach the return value.
                            intReturn = 0;

                            for (int i = 0; i < temp.Length; i++)
                            {
                                if (string.IsNullOrWhiteSpace(temp[i]))
                                    continue;
                                sqlCmd.CommandText = temp[i];

                                intReturn = 0;
                                try
                                {
                                    intReturn = sqlCmd.ExecuteNonQuery();
                                }
                                catch (Exception ex)
                                {
                                    debugLog.displayLog("更新收货明细表 异常信息是：" + ex.Message, "");
                                    throw ex;
                                }
                            }

                        }
                        else
                        {
                            intReturn = sqlCmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception ex)
                    {
                        debugLog.displayLog("更新收货明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + intOrderId.ToString() + "及药品编码=" + tmpdrugcode + "处", "");
                        throw new Exception("更新收货明细表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + tmpPchTransDetailsupdatesql);
                    }
                    tmpPchTransDetailsupdatesql = strForUpdatePchTransDetail;
                }
            }//明细插入结束
            // Runs once after all details, filled with a null item and split on ';' like the other
            // templates.
            if (!string.IsNullOrEmpty(strForUpdatePchTransOrder))//收货管理  汇总表的 更新语句
            {
                tmpPchTransOrderupdatesql = JsonProcess.replaceStr(tmpPchTransOrderupdatesql, jOrder, null, "收货管理 汇总更新");
                sqlCmd.CommandText = tmpPchTransOrderupdatesql;
                try
                {
                    if (tmpPchTransOrderupdatesql.Contains(";"))
                    {
                        string[] temp = tmpPchTransOrderupdatesql.Split(';');

                        intReturn = 0;

                        for (int i = 0; i < temp.Length; i++)
                        {
                            if (string.IsNullOrWhiteSpace(temp[i]))
                                continue;
                            sqlCmd.CommandText = temp[i];

                            intReturn = 0;
                            try
                            {
                                intReturn = sqlCmd.ExecuteNonQuery();
                            }
                            catch (Exception ex)
                            {
                                debugLog.displayLog("更新收货汇总表 异常信息是：" + ex.Message, "");
                                throw ex;
                            }
                        }
                    }
                    else
                    {
                        intReturn = sqlCmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    debugLog.displayLog("更新收货汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + intOrderId.ToString(), "");
                    throw new Exception("更新收货汇总表时出现异常 具体是：" + ex.Message + "当前执行的sql是：" + tmpPchTransOrderupdatesql);
                }
                tmpPchTransOrderupdatesql = strForUpdatePchTransOrder;

            }
            return intReturnFinal;
        }
        /// <summary>
        /// Gives the base class the table name and time-column name as a JObject with the keys
        /// UsingTableName and TimeColumnName.
        /// </summary>
        protected override JObject getUsingTable()
        {
            return new JObject
            {
                { "UsingTableName", "sell_yp_hj" },
                { "TimeColumnName", "p1" },
                
            };
        }
        #endregion
        #region 仓库drugCode后台生成
        /// <summary>
        /// The configured query wins when present. Otherwise the code uses the next p9 value after
        /// the largest in product: for example, a largest p9 of 1005 gives 1006.
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            //如果新药品编码没有配置 那么本地取药品表
            string newdrugcode = SysConfigRequest.Instance.SqlStrForNewDrugCode;

            // A whitespace-only configuration counts as unset, so the fallback query is used.
            if (string.IsNullOrWhiteSpace(newdrugcode))
                newdrugcode = @"select max(p9)+1 from product";
            return newdrugcode;
        }
        #endregion
        #endregion
    }
}
