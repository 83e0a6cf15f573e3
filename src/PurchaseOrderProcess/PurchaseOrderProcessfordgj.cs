/*
 * Customizes the purchase-order base class for one store database. Before the temporary order is
 * written, it fetches a new order number into jOrder["invid"]. It then derives two order totals:
 * the money total from cost and the package count summed from the detail quantities. It also
 * supplies table settings and default connection parameters.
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
using StoreManager.PurchaseOrderProcess;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessfordgj : PurchaseOrderProcessBase
    {
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder,Log debugLog)
        {
            try
            {
                string sql = "";
                // This variant uses the SqlStrForUpdatePchShtOtherItem template, and the scalar it
                // returns is stored as invid.
                sql = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem, jOrder, null,"获取采购订单NO");
                string newOrderNO = GetResultStrinFormSQL(sql, sqlCmd);
                if (!string.IsNullOrEmpty(newOrderNO))
                {
                    debugLog.displayLog("取到采购订单No为:" + newOrderNO, "");
                    jOrder["invid"] = newOrderNO;
                }else
                {
                    throw new Exception("取到采购订单No为空");
                }
               
            }
            catch (Exception e)
            {
                throw new Exception("取采购订单No出错,错误为: " + e.Message.ToString());
            }
            // The totals are computed only after a number was obtained. Parse failures here are
            // not wrapped by the catch above.
            JToken details = jOrder["details"];
            int TotalPackageNum = 0;
            decimal totalMoney=0;
            totalMoney=decimal.Parse(jOrder["cost"].ToString());
            foreach (JObject item in details)
            {
                // Each qty must parse as an int. For example, quantities "2" and "3" give SumCount
                // 5.
                TotalPackageNum += int.Parse(item["qty"].ToString());
            }
            // totalmoney is the order's cost, copied as a decimal rather than recomputed from the
            // details.
            jOrder["totalmoney"] = totalMoney;
            jOrder["SumCount"] = TotalPackageNum;
        }
        protected override string GetSqlforNewDrugCode()
        {
            string sql = SysConfigRequest.Instance.SqlStrForNewDrugCode;
            if(string.IsNullOrWhiteSpace(sql))
            {
                sql=@"";
            }
            return sql;
        }
        protected override JObject getUsingTable()
        {
            return new JObject
            {
                {"UsingTableName","inventory" },
                {"TimeColumnName","[inv_today]" },
            };
        }
        public override JObject getDefaultDBParam()
        {
            return new JObject {
                {"host","."},
                {"user","sa"},
                {"pw","<db-password>"}

           };
        }
    }
}
