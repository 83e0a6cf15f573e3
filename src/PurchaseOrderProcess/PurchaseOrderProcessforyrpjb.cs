/*
 * Purchase variant that enters purchase-return handling only when one of the four return SQL
 * settings is non-empty. It names POSSellOut/CHALKDATE as the table and time column. Its new drug
 * code is, by default, the VAL_sortId_1 value plus the next five-digit number for that LB in
 * YW_KCK.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Windows.Forms;

namespace StoreManager.PurchaseOrderProcess
{
    /// <summary>
    /// 采购处理
    /// </summary>
    internal class PurchaseOrderProcessforyrpjb : PurchaseOrderProcessBase
    {

        /// <summary>
        /// 进入采购退货验证 也就是是否验证采购退货单
        /// </summary>
        /// <returns></returns>
        public override bool IsEnterPchRejected(JObject jOrder, bool isRejectedCheck, bool isCheck, Log debugLog)
        {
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
                // Same default as the other POSSellOut variant: a first code of 00001, or the
                // largest last-five digits of HH plus one, e.g. 00041 becomes 00042.
                sql = "select 'VAL_sortId_1'+ case when not EXISTS(select HH from YW_KCK where LB='VAL_sortId_1') then '00001' else right('00000'+cast(max(RIGHT(HH, 5))+1 as VARCHAR),5) end from YW_KCK where LB='VAL_sortId_1'";
            }
            return sql;
        }
    }
}
