/*
 * Customizes the purchase-order base class for one store database. Before the temporary order is
 * written, it fetches a new plan number into jOrder["jOrder"]. It then writes the temporary order
 * in four configured steps: the header insert, a per-detail insert and update, and the final
 * header update. It also names a table and time column, and gives a fallback drug-code query.
 */
using System;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Data.SqlClient;
using System.Data;
using System.Security.Cryptography;
using System.Data.OleDb;
using MySql.Data.MySqlClient;
using System.Data.OracleClient;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforhbt : PurchaseOrderProcessBase
    {
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder,Log debugLog)
        {
            try
            {
                string sql = "";
                // The template is filled from jOrder fields. An empty result is turned into an
                // exception inside the try, so it reaches callers with the outer prefix added.
                sql = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail, jOrder, null, "获取采购计划NO");
                string newOrderNO = GetResultStrinFormSQL(sql, sqlCmd);
                if (!string.IsNullOrEmpty(newOrderNO))
                {
                    debugLog.displayLog("取到的采购计划新单号:" + newOrderNO, "");
                    jOrder["jOrder"] = newOrderNO;
                }else{
                throw new Exception("取到采购订单No为空");
                }
               
            }
            catch (Exception e)
            {
                throw new Exception("取采购计划新单号出现异常,错误为: " + e.Message.ToString());
            }
        }




        public override int proOrderInsertForPchOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder,Log debugLog)
        {
            string sql1 = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpOrder;
            string sql2 = SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpDetail;
            string sql3 = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpOrder;
            string sql4 = SysConfigRequest.Instance.SqlStrForUpdatePchOrdTmpDetail;
            string sq1 = sql1;
            string sq2 = sql2;
            string sq3 = sql3;
            string sq4 = sql4;
            // The order id is used only in log and error text. It must convert to int, or the
            // method fails before any SQL runs.
            int orderId = (int)jOrder["orderId"];
            int ret = 0;
            // Each of the four statements is optional: an empty config string skips it.
            if (!string.IsNullOrEmpty(sql1))
            {
                sq1 = JsonProcess.replaceStr(sq1, jOrder, null, "采购记录 汇总插入");
                try
                {
                    ret = SqlProcessor.ExecuteCommd(sq1, sqlCmd);
                }
                catch (Exception e)
                {
                    debugLog.displayLog("插入采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "[异常]");
                    throw new Exception("插入采购记录汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sq1);
                }

                // Restoring the template matters because replaceStr is applied to the working
                // copy. Without the reset, a later fill would start from already-substituted SQL.
                sq1 = sql1;
            };
            // Details are processed in order. For each item its insert runs first, then its
            // update, both filled with the order and the item.
            foreach (JObject item in jOrder["details"])
            {
                string drugCode = item["drugCode"].ToString();
                if (!string.IsNullOrEmpty(sql2))
                {

                    sq2 = JsonProcess.replaceStr(sq2, jOrder, item, "采购记录 明细插入");
                    try
                    {
                        ret = SqlProcessor.ExecuteCommd(sq2, sqlCmd);
                    }
                    catch (Exception e)
                    {
                        // The log names both the order and the drug code, so the failing detail
                        // row can be found. The thrown message carries the exact SQL that was run.
                        debugLog.displayLog("插入采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode+"处", "[异常]");
                        throw new Exception("插入采购记录明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sq2);
                    }
                    sq2 = sql2;
                };
                if (!string.IsNullOrEmpty(sql4))
                {
                    sq4 = JsonProcess.replaceStr(sq4, jOrder, item, "采购记录 明细更新");
                    try
                    {
                        SqlProcessor.ExecuteCommd(sq4, sqlCmd);
                    }
                    catch (Exception e)
                    {
                        debugLog.displayLog("更新采购记录明细表时出现异常", "[异常]");
                        debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "[异常]");
                        throw new Exception("更新采购记录明细表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sq4);
                    }

                    sq4 = sql4;
                };


            };
            // The header update runs only after all details succeed, so header values computed by
            // it can reflect every detail row. A failure earlier leaves this step unrun, and
            // nothing here reverts the earlier statements.
            if (!string.IsNullOrEmpty(sql3))
            {
                sq3 = JsonProcess.replaceStr(sq3, jOrder, null, "采购记录 汇总更新");

                try
                {
                    SqlProcessor.ExecuteCommd(sq3, sqlCmd);
                }
                catch (Exception e)
                {

                    debugLog.displayLog("更新采购记录汇总表时出现异常", "[异常]");
                    debugLog.displayLog("异常订单号为：" + orderId.ToString(), "[异常]");
                    throw new Exception("更新采购记录汇总表时出现异常 具体是：" + e.Message + "当前执行的sql是：" + sq3);

                }

                sq3 = sql3;
            };
            // Returns the result of the last insert that ran, either the header insert or the
            // final detail insert. It is 0 if no insert ran. Update results are discarded.
            return ret;

        }
        protected override JObject getUsingTable()
        {
            return new JObject
            {
                {"UsingTableName","ywdn" },
                {"TimeColumnName","f15" },
            };
        }
        protected override string GetSqlforNewDrugCode()
        {
            string sql = SysConfigRequest.Instance.SqlStrForNewDrugCode;
            if (string.IsNullOrWhiteSpace(sql))
            {
                // Fallback when no SQL is configured. It takes the highest f11 in mm1 matching the
                // prefix, reads six characters from position 3, adds one, left-pads the result to
                // six digits and prepends the prefix.
                sql = @"select top 1 'VAL_sortId_1' + right('000000'+cast(substring(f11,3,6)+1 as varchar),6) from mm1 where f11 like'VAL_sortId_1%' order by f11 desc";
            }
            return sql;
        }
    }
}
