/*
 * Store-specific purchase-order hooks. Before the OrdTmp stage, a configured query supplies the
 * purchase order number, which is stored in the order as invid. Blank new-drug-code SQL is
 * normalized to an empty string, and the using-table description and default connection parameters
 * are fixed values.
 */
using System.Data;
using Newtonsoft.Json.Linq;
using System;

namespace StoreManager.PurchaseOrderProcess
{
    /// <summary>
    /// 定制化操作类
    /// </summary>
    class PurchaseOrderProcessforbgj : PurchaseOrderProcessBase
    {

        /// <summary>
        /// 配送验收
        /// </summary>
        /// <param name="sqlConn"></param>
        /// <param name="sqlCmd"></param>
        /// <param name="jOrder"></param>
        /// <param name="debugLog"></param>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                //配送验收单中没有采购计划号  先获取采购计划号  再执行操作
                string source = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem, jOrder, null, "获取采购计划NO");
                // The configured SQL is filled from the order first, and the single result read
                // from it is taken as the purchase order number.
                string NewSaleId = GetResultStrinFormSQL(source, sqlCmd);
                if (!string.IsNullOrEmpty(NewSaleId))
                {
                    debugLog.displayLog("取到采购订单No为:"+NewSaleId,"");
                    jOrder["invid"] = NewSaleId;
                }
                else
                {
                    // An empty result counts as an error. It is caught just below and rethrown
                    // with a prefix, so the final message contains both texts.
                    throw new Exception("取到采购订单No为空");
                }
            }
            catch (Exception e)
            {
                throw new Exception("取采购订单No出错,错误为: " + e.Message.ToString());
            }
        }

        /// <summary>
        /// 获取新药品编码的SQL语句（需要各门店配置相应属性）
        /// </summary>
        /// <returns></returns>
        protected override string GetSqlforNewDrugCode()
        {
            String sql = SysConfigRequest.Instance.SqlStrForNewDrugCode;

            // Null, empty or whitespace-only configuration all become an empty string, so callers
            // never receive null here.
            if (string.IsNullOrWhiteSpace(sql))
            {
                sql = "";
            }
            return sql;
        }

        /// <summary>
        /// 更改为使用先更新再使用的方式
        /// </summary>
        /// <returns></returns>
        protected override JObject getUsingTable()
        {
            // Names the inventory table and its [inv_today] column; the brackets are part of the
            // column text.
            JObject UsingTablePara = new JObject();
            UsingTablePara["UsingTableName"] = "inventory";
            UsingTablePara["TimeColumnName"] = "[inv_today]";
            return UsingTablePara;
        }

        /// <summary>
        /// 得到默认数据库连接所需的参数，如: host, userid, password
        /// </summary>
        /// <returns></returns>
        public override JObject getDefaultDBParam()
        {
            JObject dbresult = new JObject();
            dbresult["host"] = ".";
            dbresult["user"] = "sa";
            dbresult["pw"] = "";
            return dbresult;
        }
    }
}
