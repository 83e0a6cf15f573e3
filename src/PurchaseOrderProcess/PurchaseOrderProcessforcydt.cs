/*
 * Customizes the purchase-order base class for one store database. Before insertion it runs a
 * configured query for a new purchase number, keeps the result in jdOrderId and copies it into the
 * order JSON as JHOrderId. It also supplies default connection parameters and table settings, and
 * takes the drug-code SQL only from configuration.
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
    class PurchaseOrderProcessforcydt : PurchaseOrderProcessBase
    {
       
        public override void proOrderBeforeInsert(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, ref JToken tempData, Log debugLog)
        {
            try
            {
                string sql = "";
                // The configured SQL is run as-is, without filling in order fields.
                sql = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
                jdOrderId = GetResultStrinFormSQL(sql, sqlCmd);
                debugLog.displayLog("取到的采购记录新单号："+jdOrderId, "");
            }
            catch (Exception e)
            {
                debugLog.displayLog("取采购进货新单号出现异常：" + e.Message, "");
                throw new Exception("取采购进货新单号出现异常:"+  e.Message);
            }
            // This check sits outside the try, so an empty number is reported with its own message
            // rather than the wrapped one.
            if (jdOrderId.Equals(""))
            {
                debugLog.displayLog("采购进货的新单号为空。。。", "");
                throw new Exception("采购进货生成的新单号为空。。。");
            };
            jOrder["JHOrderId"] = jdOrderId;
        }


        protected override string GetSqlforNewDrugCode()
        {
          // There is no fallback here: whatever the configuration holds is returned unchanged.
          return SysConfigRequest.Instance.SqlStrForNewDrugCode;
           

        }
        public override JObject getDefaultDBParam()
        {
            return new JObject {
                {"host","."},
                {"user","sa"},
                {"pw",""}

           };
        }
        protected override JObject getUsingTable()
        {
            return new JObject
            {
                {"DefaultDBName",""},
                {"UsingTableName","History_Sales" },
                {"TimeColumnName","jzrq" },
            };
        }
    }
}
