/*
 * Runs the configured plan-number query against the order and stores the result on jOrder,
 * throwing when the query returns nothing. It also names js_dj_ls, with sh_date as its time
 * column, as the table in use, and returns the SQL that yields a new drug code.
 */
using System;
using System.Linq;
using System.Data;
using Newtonsoft.Json.Linq;
namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforzb : PurchaseOrderProcessBase
    {
        public override void BeforePchPlan(System.Data.IDbConnection sqlConn, System.Data.IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                string sqlStr = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail, jOrder, null, "获取采购计划NO");
                //获得计划NO
                string ChildOrder = GetResultStrinFormSQL(sqlStr, sqlCmd);
                // An empty result also lands in the catch below, so the caller sees both messages,
                // the inner one wrapped by the outer one.
                if (!string.IsNullOrEmpty(ChildOrder))
                {
                    debugLog.displayLog("取到的采购计划新单号:" + ChildOrder, "");
                    // The number is stored on the order object under the key "jOrder".
                    jOrder["jOrder"] = ChildOrder;
                }
                else
                {
                    throw new Exception("取到采购订单No为空");
                }

            }
            catch (Exception ex)
            {
                throw new Exception("取采购计划新单号出现异常,错误为: " + ex.Message.ToString());
            }
        }
        protected override JObject getUsingTable()
        {
            JObject jUsingTable = new JObject();
            jUsingTable["UsingTableName"] = "js_dj_ls";
            jUsingTable["TimeColumnName"] = "sh_date";
            return jUsingTable;

        }
        protected override string GetSqlforNewDrugCode()
        {
            // Null or empty config selects the built-in query. For a numeric sort id it takes the
            // highest seven-character sp_id in that class and adds one to characters 4–7, so
            // ...0041 becomes ...0042, or it falls back to suffix 0001. Otherwise it does the same
            // with five-character ids that start with 0.
            if (string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForNewDrugCode))
            {
                return @"select case when isnumeric(VAL_sortId_1)=1 then  isnull((select top 1 'VAL_sortId_1'+ right('0000' +cast(substring(sp_id,4,4)+1 as varchar),4)  from sp_xx where sp_id like 'VAL_sortId_1%' and sp_lb='VAL_sortId_1' and len(sp_id)=7 order by sp_id desc ),'VAL_sortId_1'+'0001') else isnull((select top 1 '0'+ right('0000' +cast(substring(sp_id,2,4)+1 as varchar),4)  from sp_xx where sp_id like '0%'  and len(sp_id)=5 order by sp_id desc ),'0'+'0001') end ";
            }
            else
            {
                return SysConfigRequest.Instance.SqlStrForNewDrugCode;
            }
        }
    }
}
