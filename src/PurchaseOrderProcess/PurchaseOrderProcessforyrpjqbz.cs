/*
 * Fetches the plan, order and receipt numbers for a purchase order from configurable SQL and
 * supplies a default drug code query. Each Before* hook reads its statement from SysConfigRequest
 * and falls back to select NewID() when the setting is blank. It passes the statement with the
 * order JSON through JsonProcess.replaceStr, runs it and stores the result under its own key in
 * jOrder. An empty result throws inside the hook's own try, so it reaches the caller wrapped once
 * more with the hook's message.
 */
using System;
using System.Data;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.SqlClient;
using System.Linq;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforyrpjqbz : PurchaseOrderProcessBase
    {
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            //获取采购计划单ID
            try
            {
                string strsqltmp = SysConfigRequest.Instance.SqlStrForInsertPchShtOrder;
                if (string.IsNullOrWhiteSpace(strsqltmp))
                {
                    // In SQL Server, NewID() returns a new GUID, giving a unique value when no
                    // statement is configured.
                    strsqltmp = "select NewID()";
                }
                // The replaceStr pass happens after the fallback, so the default statement goes
                // through it as well.
                string strsql = JsonProcess.replaceStr(strsqltmp, jOrder, null, "获取采购计划NO");
                string SheetId = GetResultStrinFormSQL(strsql, sqlCmd);

                if (!string.IsNullOrEmpty(SheetId))
                {
                    debugLog.displayLog("取到计划订单No为:" + SheetId, "");
                    jOrder["jhOrderId"] = SheetId;
                }
                else
                {
                    // The catch below takes this exception and rethrows it with a prefixed
                    // message.
                    throw new Exception("取到计划订单No为空");
                }

            }
            catch (Exception e)
            {
                throw new Exception("取计划订单No出错,错误为: " + e.Message.ToString());
            }
        }
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            //获取采购订单ID
            try
            {
                string strsqltmp = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;
                if (string.IsNullOrWhiteSpace(strsqltmp))
                {
                    strsqltmp = "select NewID()";
                }
                string strsql = JsonProcess.replaceStr(strsqltmp, jOrder, null, "获取采购计划NO");
                string SheetId = GetResultStrinFormSQL(strsql, sqlCmd);
                if (!string.IsNullOrEmpty(SheetId))
                {
                    debugLog.displayLog("取到采购订单No为:" + SheetId, "");
                    jOrder["cgOrderId"] = SheetId;
                }
                else
                {
                    throw new Exception("取到采购订单No为空");
                }

            }
            catch (Exception e)
            {
                throw new Exception("取采购订单No出错,错误为: " + e.Message.ToString());
            }
        }
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            //获取收货单ID
            try
            {
                // The receipt number comes from the update-order setting, while the plan number
                // used the insert-order one.
                string strsqltmp = SysConfigRequest.Instance.SqlStrForUpdatePchShtOrder;
                if (string.IsNullOrWhiteSpace(strsqltmp))
                {
                    strsqltmp = "select NewID()";
                }
                string strsql = JsonProcess.replaceStr(strsqltmp, jOrder, null, "获取收货NO");
                string SheetId = GetResultStrinFormSQL(strsql, sqlCmd);
                if (!string.IsNullOrEmpty(SheetId))
                {
                    debugLog.displayLog("取到收货No为:" + SheetId, "");
                    jOrder["transOrderId"] = SheetId;
                }
                else
                {
                    throw new Exception("取到收货No为空");
                }

            }
            catch (Exception e)
            {
                throw new Exception("取收货订单No出错,错误为: " + e.Message.ToString());
            }
        }
        protected override JObject getUsingTable()
        {
            JObject ProcessOrderSynRemodelUsingTable = new JObject();

            ProcessOrderSynRemodelUsingTable["UsingTableName"] = "POSSellOut";
            ProcessOrderSynRemodelUsingTable["TimeColumnName"] = "CHALKDATE";

            return ProcessOrderSynRemodelUsingTable;
        }
        protected override string GetSqlforNewDrugCode()
        {
            string str = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
            if (string.IsNullOrWhiteSpace(str))
            {
                // The default builds VAL_sortId_1 plus a five-digit sequence from the YW_KCK rows
                // with that LB. The sequence is 00001 when no such rows exist; otherwise it is the
                // highest last-five-characters value of HH plus one, zero-padded. Example: a
                // highest HH ending in 00041 gives 41+1=42, then '00000'+'42' taken right 5 gives
                // 00042.
                str = "select 'VAL_sortId_1'+ case when not EXISTS(select HH from YW_KCK where LB='VAL_sortId_1') then '00001' else right('00000'+cast(max(RIGHT(HH, 5))+1 as VARCHAR),5) end from YW_KCK where LB='VAL_sortId_1'";
            }
            return str;
        }
    }
}
