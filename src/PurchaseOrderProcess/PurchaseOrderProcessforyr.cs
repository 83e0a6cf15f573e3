/*
 * Gives an order a new purchase-plan number before its temporary records are written, and stores
 * it in jOrder["jdOrderId"]. Purchase-return handling is entered only when at least one return SQL
 * is configured. The class also returns POSSellOut/CHALKDATE as the table and time column, plus a
 * drug-code query numbered per category. BeforeOrdTmp tries configured or default SQL first and
 * falls back to a locally built timestamp number when the query returns nothing.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Windows.Forms;

namespace StoreManager.PurchaseOrderProcess
{
    /// <summary>
    /// 采购处理
    /// </summary>
    internal class PurchaseOrderProcessforyr : PurchaseOrderProcessBase
    {
        /// <summary>
        /// Accumulates text across calls on the same instance; it is only appended to, never
        /// cleared.
        /// </summary>
        private string ErrorInfo = "";

        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            //查询是否传入采购单新单号的SQL
            //服务器分配的主键
            try
            {
                string orderSQL = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;
                if (string.IsNullOrWhiteSpace(orderSQL))
                {
                    // The default is "M" followed by GETDATE() in style 120 with '-', ' ' and ':'
                    // stripped, giving M plus 14 digits in yyyyMMddHHmmss order.
                    orderSQL = "Select 'M'+replace(replace(REPLACE(CONVERT(varchar(100), GETDATE(), 120), '-', ''),' ',''),':','')";

                }

                orderSQL = JsonProcess.replaceStr(orderSQL, jOrder, null, "获取采购计划NO");

                jdOrderId = GetResultStrinFormSQL(orderSQL, sqlCmd);

                if (string.IsNullOrEmpty(jdOrderId))
                {

                    // The fallback format has no zero padding, so it can be shorter than the 14
                    // digits of the SQL default.
                    jdOrderId = "M" + DateTime.Now.ToString("yyyyMdHms");
                }

                debugLog.displayLog("取到的采购计划新单号：" + jdOrderId, "");
                ErrorInfo += "  取到的采购计划新单号：" + jdOrderId;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取采购计划新单号出现异常：" + ex.Message, "");
                throw new Exception("取采购计划新单号出现异常:" + ex.Message);

            }
            if (jdOrderId.Equals(""))
            {
                debugLog.displayLog("采购记录生成的新单号为空。。。", "");
                throw new Exception("采购记录生成的新单号为空。。。");
            }
            //记录新生成的单号，根据新的单号生成主和子单
            jOrder["jdOrderId"] = jdOrderId;
        }
        /// <summary>
        /// 进入采购退货验证 也就是是否验证采购退货单
        /// </summary>
        /// <returns></returns>
        public override bool IsEnterPchRejected(JObject jOrder, bool isRejectedCheck, bool isCheck, Log debugLog)
        {
            // True when any one of the four purchase-return SQL settings is non-empty.
            return (!SysConfigRequest.Instance.SqlStrForInsertPchRejectedOrder.Equals("")
                || !SysConfigRequest.Instance.SqlStrForInsertPchRejectedDetail.Equals("")
                || !SysConfigRequest.Instance.SqlStrForUpdatePchRejectedOrder.Equals("")
                || !SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail.Equals(""));
        }

        protected override JObject getUsingTable()
        {
            //返回表名和时间字段
            return new JObject
            {
                ["UsingTableName"] = "POSSellOut",
                ["TimeColumnName"] = "CHALKDATE"
            };
        }

        protected override string GetSqlforNewDrugCode()
        {
            string sql = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
            if (string.IsNullOrWhiteSpace(sql))
            {
                // The code is the VAL_sortId_1 value, filled in by placeholder replacement,
                // followed by five digits. The digits are 00001 when no YW_KCK row has that LB;
                // otherwise they are the largest last-five digits of HH plus one, left-padded with
                // zeros; for example, 00041 gives 00042.
                sql = "select " + 
                    "'VAL_sortId_1'+ case when not EXISTS(select HH from YW_KCK where LB='VAL_sortId_1') then '00001' " +
	                "else right('00000'+cast(max(RIGHT(HH, 5))+1 as VARCHAR),5) end " +
                    "from YW_KCK where LB='VAL_sortId_1'";
            }
            return sql;
        }
    }
}
