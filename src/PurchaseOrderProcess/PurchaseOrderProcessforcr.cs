/*
 * Customizes the purchase-order base class for one store database. Before the purchase plan is
 * written, it runs a configured query that returns a new plan number and stores it in the order
 * JSON. It also names a table and its time column, and supplies the SQL that generates the next
 * drug code.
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
    class PurchaseOrderProcessforcr : PurchaseOrderProcessBase
    {
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder,Log debugLog)
        {
            try
            {
                string sql = "";
                // The configured template is filled from jOrder's fields. The single scalar result
                // becomes the new number, stored under the key "jOrder".
                sql = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail, jOrder, null, "获取采购计划NO");
                string newOrderNO = GetResultStrinFormSQL(sql, sqlCmd);
                if (!string.IsNullOrEmpty(newOrderNO))
                {
                    debugLog.displayLog("取到的采购计划新单号:" + newOrderNO, "");
                    jOrder["jOrder"] = newOrderNO;
                }else
                {
                    // This throw sits inside the try, so the catch below wraps it. Callers see the
                    // outer prefix followed by this message.
                    throw new Exception("取到采购订单No为空");
                }
               
            }
            catch (Exception e)
            {
                throw new Exception("取采购计划新单号出现异常,错误为: " + e.Message.ToString());
            }

           
        }
        protected override JObject getUsingTable()
        {
            return new JObject
            {
                {"UsingTableName","gxywhz" },
                {"TimeColumnName","rq" },
            };
        }
      protected override string GetSqlforNewDrugCode()
      {
          if (string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForNewDrugCode))
          {
              // Fallback when no SQL is configured. It takes the highest spid that starts with
              // SPZ, adds one to the eight characters after the prefix and pads back to eight.
              // Example: SPZ00000123 gives 00000123+1=124, which becomes SPZ00000124.
              return "select top 1 'SPZ'+ right('00000000'+cast(substring(spid,4,8)+1 as varchar),8) FROM spzl where spid like 'SPZ%' order by spid desc";
          }
          else
          {
              return SysConfigRequest.Instance.SqlStrForNewDrugCode;
          }

      }
     
       
    }
}
