/*
 * Supplies the hooks that give an order its new sheet numbers before two processing steps, plus
 * fixed table and connection defaults. BeforeOrdTmp and BeforePchTrans each call getNewBillNoNo
 * with a sheet type. getNewBillNoNo runs a configured SQL statement through the inherited
 * GetResultStrinFormSQL and copies the single result into both inherited ref fields. Each hook
 * logs the number, appends it to the inherited au text, rejects an empty result and then writes
 * both numbers into the order JSON. getUsingTable and getDefaultDBParam only build fresh JObjects
 * with constant values.
 */
using System;
using System.Data;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.SqlClient;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforjc : PurchaseOrderProcessBase
    {
        protected override string GetSqlforNewDrugCode()
        {
            return SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
        }
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // The JD type makes getNewBillNoNo use the configured insert-other-item statement.
                this.getNewBillNoNo("JD", ref jdInnerOrderId, ref jdOrderId, sqlConn, sqlCmd, debugLog);

                debugLog.displayLog("取到的采购记录新单号：" + jdInnerOrderId, "");
                au += "  取到的采购记录新单号：" + jdInnerOrderId;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取采购记录新单号出现异常：" + ex.Message, "");
                // Only the message is carried into the new exception, so the original exception
                // object is not attached as its inner exception.
                throw new Exception("取采购记录新单号出现异常:" + ex.Message);
            }

            // Both fields receive the same query result, so an empty result fails here before
            // jOrder is touched.
            if (jdInnerOrderId.Equals("") || jdOrderId.Equals(""))
            {
                debugLog.displayLog("采购记录生成的新单号为空。。。", "");
                throw new Exception("采购记录生成的新单号为空。。。");
            }
            // jOrder is the shared order object, so later steps read these values under these
            // keys.
            jOrder["jdInnerOrderId"] = jdInnerOrderId;
            jOrder["jdOrderId"] = jdOrderId;
        }
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // JR makes getNewBillNoNo use the configured update-other-item statement instead.
                this.getNewBillNoNo("JR", ref jrInnerOrderId, ref jrOrderId, sqlConn, sqlCmd, debugLog);

                debugLog.displayLog("取到的收货管理新单号：" + jrInnerOrderId, "");
                au += "  取到的收货管理新单号：" + jrInnerOrderId;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取收货管理新单号出现异常：" + ex.Message, "");
                throw new Exception("取收货管理新单号出现异常:" + ex.Message);
            }

            if (jrInnerOrderId.Equals("") || jrOrderId.Equals(""))
            {
                debugLog.displayLog("收货管理生成的新单号为空。。。", "");
                throw new Exception("采购管理生成的新单号为空。。。");
            }
            jOrder["jrInnerOrderId"] = jrInnerOrderId;
            jOrder["jrOrderId"] = jrOrderId;
        }
        private void getNewBillNoNo(string sheetType, ref string innerOrderId, ref string orderId, IDbConnection sqlConn, IDbCommand sqlCmd, Log debugLog)
        {
            String sqlString = "";
            // Types other than JD and JR fall back to the detail-update statement, the same one
            // GetSqlforNewDrugCode returns.
            if (sheetType == "JD")
            {
                sqlString = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
            }
            else if (sheetType == "JR")
            {
                sqlString = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;
            }
            else
            {
                sqlString = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
            }

            string retValue = GetResultStrinFormSQL(sqlString, sqlCmd);

            // Inner and outer numbers are always identical here, because one query result serves
            // both.
            innerOrderId = retValue;
            orderId = retValue;
        }
        protected override JObject getUsingTable()
        {
            JObject ProcessOrderSynRemodelUsingTable = new JObject();

            ProcessOrderSynRemodelUsingTable["UsingTableName"] = "xsd_zb";
            ProcessOrderSynRemodelUsingTable["TimeColumnName"] = "rq";

            return ProcessOrderSynRemodelUsingTable;
        }

        public override JObject getDefaultDBParam()
        {
            JObject jo = new JObject();
            jo["host"] = ".";
            jo["user"] = "admin";
            jo["pw"] = "YOUR_DB_PASSWORD";
            return jo;
        }
    }
}
