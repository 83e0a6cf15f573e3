/*
 * Handles purchase receipt steps for a schema whose configured SQL templates may hold several
 * statements separated by semicolons. proOrderBeforeInsert guards the receipt: it refuses when
 * temp_rklist still holds rows for another supplier or when the selected entries mix suppliers,
 * and in both cases it shows a message box before throwing. proOrderInsertForPchTrans then fills
 * and runs the header insert, per-detail insert and update, and header update templates in that
 * order on the caller's command, splitting each on ';'. BeforePchTrans only logs. The remaining
 * overrides supply the table, the time column and the new-code query.
 */
using System;
using System.Linq;
using System.Data;

using System.Windows.Forms;
using System.Data.SqlClient;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessfordh : PurchaseOrderProcessBase
    {
        public override void proOrderBeforeInsert(System.Data.IDbConnection sqlConn, System.Data.IDbCommand sqlCmd, ref JObject jOrder,ref JToken tempData, Log debugLog)
        {
            String supplyCode = "";

            // Counts temp_rklist rows whose hhid differs from this order's providerCode, with
            // quotes doubled. Any such row stops processing with a notice to review the pending
            // inbound sheet first. The query result must parse as an integer.
            if (Int32.Parse(GetResultStrinFormSQL("Select count(*) from temp_rklist where hhid<>'" + jOrder["providerCode"].ToString().Replace("'", "''")+"'")) > 0)
            {
                MessageBox.Show("系统存在还没审核的入库单，请先审核！", "系统提示", MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification); throw new Exception("系统存在还没审核的入库单，请先审核！");
            }

            // Every entry must carry the same providerCode as the first non-empty one; for
            // example, A, A, B throws at B. Empty codes seen before the first non-empty code are
            // accepted, because the baseline is only set while supplyCode is still empty.
            foreach (JObject jObtemp in tempData)
            {
                if (supplyCode == "")
                {
                    supplyCode = jObtemp["providerCode"].ToString();
                }
                if (jObtemp["providerCode"].ToString() != supplyCode)
                {
                    MessageBox.Show("请选择同一个供应商,多选的供应商编号为：" + jObtemp["providerCode"]?.ToString(), "系统提示", MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
                    throw new Exception("一次入库不能选择不同供应商");
                }
            }
        }
        /// <summary>
        /// Only logs; no receipt number is fetched or written to jOrder.
        /// </summary>
        public override void BeforePchTrans(System.Data.IDbConnection sqlConn, System.Data.IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            debugLog.displayLog("执行收货管理","");
        }
        /// <summary>
        /// Follows the same statement order as the other receipt flows but has no drug code
        /// existence check. Each filled template containing ';' is split, and its pieces run one at
        /// a time on the same command with blank pieces skipped. For example, 'INSERT ...; UPDATE
        /// ...;' runs two statements and ignores the empty tail. Every ';' in the filled text
        /// counts as a separator, including one inside a substituted value.
        /// </summary>
        public override int proOrderInsertForPchTrans(System.Data.IDbConnection sqlConn, System.Data.IDbCommand sqlCmd, Newtonsoft.Json.Linq.JObject jOrder, Boolean isRejectedCheck, Log debugLog)
        {
            String sql = SysConfigRequest.Instance.SqlStrForInsertPchTransOrder;
            String sql_b = SysConfigRequest.Instance.SqlStrForInsertPchTransDetail;
            String sql_u = SysConfigRequest.Instance.SqlStrForUpdatePchTransOrder;
            String sql_u_b = SysConfigRequest.Instance.SqlStrForUpdatePchTransDetail;
            String C_SQL = sql;
            String C_SQL_B = sql_b;
            String C_SQL_U = sql_u;
            String C_SQL_U_B = sql_u_b;
            int rePchNo = (int)jOrder["orderId"]; //取此值用以定位异常收货单号
            int rows = 0;
            // Holds the value returned. The header insert's last statement count goes here first,
            // and each detail insert then replaces it with its own last statement count. It stays
            // 0 when neither insert template is configured.
            int did1 = 0;
            if (!string.IsNullOrEmpty(sql))
            {
                C_SQL = JsonProcess.replaceStr(C_SQL, jOrder, null, "收货管理 汇总插入");
                sqlCmd.CommandText = C_SQL;
                try
                {
                    if (C_SQL.Contains(";"))
                    {
                        // A failing piece is logged with its own message and rethrown. The outer
                        // catch then wraps it with the whole filled template, not just the failing
                        // piece.
                        string[] arrSQL = C_SQL.Split(';');
                        rows = 0;
                        for (int i = 0; i < arrSQL.Length; i++)
                        {
                            if (string.IsNullOrWhiteSpace(arrSQL[i])) continue;
                            sqlCmd.CommandText = arrSQL[i];
                            // Reset before each piece, so after the loop rows holds only the count
                            // from the last non-blank piece.
                            rows = 0;
                            try
                            {
                                rows = sqlCmd.ExecuteNonQuery();
                            }
                            catch (Exception txcommitEx)
                            {
                                debugLog.displayLog("插入收货汇总表 异常信息是：" + txcommitEx.Message, "");
                                throw txcommitEx;
                            }

                        }
                    }
                    else
                    {
                        rows = sqlCmd.ExecuteNonQuery();
                    }
                    did1 = rows;
                }
                catch (Exception eX)
                {
                    debugLog.displayLog("插入收货汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + rePchNo.ToString(), "");
                    throw new Exception("插入收货汇总表时出现异常 具体是：" + eX.Message + "当前执行的sql是：" + C_SQL);
                }
                C_SQL = sql;
            }
            //历遍生成sql语句向数据库插入
            foreach (JObject jObj in jOrder["details"])
            {
                String drugCode = jObj["drugCode"].ToString();
                if (!string.IsNullOrEmpty(sql_b))
                {
                    C_SQL_B = JsonProcess.replaceStr(C_SQL_B, jOrder, jObj, "收货管理 明细插入");
                    sqlCmd.CommandText = C_SQL_B;
                    try
                    {
                        if (C_SQL_B.Contains(";"))
                        {
                            string[] arrSQL = C_SQL_B.Split(';');
                            did1 = 0;
                            for (int i = 0; i < arrSQL.Length; i++)
                            {
                                if (string.IsNullOrWhiteSpace(arrSQL[i])) continue;
                                sqlCmd.CommandText = arrSQL[i];
                                did1 = 0;
                                try
                                {
                                    did1 = sqlCmd.ExecuteNonQuery();
                                }
                                catch (Exception txcommitEx)
                                {
                                    debugLog.displayLog("插入收货明细表 异常信息是：" + txcommitEx.Message, "");
                                    throw txcommitEx;
                                }

                            }
                        }
                        else
                        {
                            did1 = sqlCmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception eX)
                    {
                        debugLog.displayLog("插入收货明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + rePchNo.ToString() + "及药品编码=" + drugCode + "处", "");
                        throw new Exception("插入收货明细表时出现异常 具体是：" + eX.Message + "当前执行的sql是：" + C_SQL_B);
                    }
                    // Restoring the unfilled template lets the next detail be filled fresh, since
                    // replaceStr's result overwrote the working copy.
                    C_SQL_B = sql_b;
                }
                if (!string.IsNullOrEmpty(sql_u_b))
                {
                    C_SQL_U_B = JsonProcess.replaceStr(C_SQL_U_B, jOrder, jObj, "收货管理 明细更新");
                    sqlCmd.CommandText = C_SQL_U_B;
                    try
                    {
                        if (C_SQL_U_B.Contains(";"))
                        {
                            string[] arrSQL = C_SQL_U_B.Split(';');
                            rows = 0;
                            for (int i = 0; i < arrSQL.Length; i++)
                            {
                                if (string.IsNullOrWhiteSpace(arrSQL[i])) continue;
                                sqlCmd.CommandText = arrSQL[i];
                                rows = 0;
                                try
                                {
                                    rows = sqlCmd.ExecuteNonQuery();
                                }
                                catch (Exception txcommitEx)
                                {
                                    debugLog.displayLog("更新收货明细表 异常信息是：" + txcommitEx.Message, "");
                                    throw txcommitEx;
                                }

                            }
                        }
                        else
                        {
                            rows = sqlCmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception eX)
                    {
                        debugLog.displayLog("更新收货明细表时出现异常", "");
                        debugLog.displayLog("异常发生在 订单号=" + rePchNo.ToString() + "及药品编码=" + drugCode + "处", "");
                        throw new Exception("更新收货明细表时出现异常 具体是：" + eX.Message + "当前执行的sql是：" + C_SQL_U_B);
                    }
                    C_SQL_U_B = sql_u_b;
                }
            }
            if (!string.IsNullOrEmpty(sql_u))
            {
                C_SQL_U = JsonProcess.replaceStr(C_SQL_U, jOrder, null, "收货管理 汇总更新");
                sqlCmd.CommandText = C_SQL_U;
                try
                {
                    if (C_SQL_U.Contains(";"))
                    {
                        string[] arrSQL = C_SQL_U.Split(';');
                        rows = 0;
                        for (int i = 0; i < arrSQL.Length; i++)
                        {
                            if (string.IsNullOrWhiteSpace(arrSQL[i])) continue;
                            sqlCmd.CommandText = arrSQL[i];
                            rows = 0;
                            try
                            {
                                rows = sqlCmd.ExecuteNonQuery();
                            }
                            catch (Exception txcommitEx)
                            {
                                debugLog.displayLog("更新收货汇总表 异常信息是：" + txcommitEx.Message, "");
                                throw txcommitEx;
                            }
                        }
                    }
                    else
                    {
                        rows = sqlCmd.ExecuteNonQuery();
                    }
                }
                catch (Exception eX)
                {
                    debugLog.displayLog("更新收货汇总表时出现异常", "");
                    debugLog.displayLog("异常订单号为：" + rePchNo.ToString(), "");
                    throw new Exception("更新收货汇总表时出现异常 具体是：" + eX.Message + "当前执行的sql是：" + C_SQL_U);
                }
                C_SQL_U = sql_u;
            }
            // The update counts kept in rows do not affect the result; only the insert count in
            // did1 is returned.
            return did1;
        }
        /// <summary>
        /// Supplies this schema's table xfsp and its time column 下单日期 for the base class.
        /// </summary>
        protected override JObject getUsingTable()
        {
            return new JObject()
                {
                    {"UsingTableName","xfsp" },
                    {"TimeColumnName","下单日期" }
                };

        }
        /// <summary>
        /// Falls back to one more than the highest SPID in SP when no query is configured; for
        /// example, a highest value of 1200 gives 1201.
        /// </summary>
        protected override String GetSqlforNewDrugCode()
        {
            String sqlstr = SysConfigRequest.Instance.SqlStrForNewDrugCode;
            if (string.IsNullOrWhiteSpace(sqlstr))
            {
                sqlstr = @"select max(SPID)+1 from SP";
            }
            return sqlstr;
        }
    }
}
