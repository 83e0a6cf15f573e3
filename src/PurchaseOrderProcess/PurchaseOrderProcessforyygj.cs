/*
 * Fetches two order numbers in one step and supplies a category-based drug code template for a
 * further layout. BeforePchPlan fills both configured templates from jOrder and runs them on the
 * caller's command, then stores the results as jOrder and jrOrder. An empty result throws and is
 * rewrapped with a single outer message.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Data;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforyygj : PurchaseOrderProcessBase
    {
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd,
              ref JObject jOrder, Log debugLog)
        {
            try
            {
                string sql = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
                string anotherSql = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;

                string replacedSql = JsonProcess.replaceStr(sql, jOrder, null, "一件入库订单号");
                string replacedAnotherSql = JsonProcess.replaceStr(anotherSql, jOrder, null, "药师帮订单号");
                string queryResult1 = GetResultStrinFormSQL(replacedSql, sqlCmd);
                // Both queries run before either result is checked, so the second one still
                // executes when the first returns empty.
                string queryResult2 = GetResultStrinFormSQL(replacedAnotherSql, sqlCmd);

                if (!string.IsNullOrEmpty(queryResult1))
                {
                    debugLog.displayLog("一件入库订单号:" + queryResult1, "");
                    jOrder["jOrder"] = queryResult1;
                }
                else
                {
                    throw new Exception("一件入库订单号");
                }
                if (!string.IsNullOrEmpty(queryResult2))
                {
                    debugLog.displayLog("药师帮订单号:" + queryResult2, "");
                    jOrder["jrOrder"] = queryResult2;
                }
                else
                {
                    throw new Exception("取到药师帮订单号为空");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("取一件入库订单号出现异常,错误为: " + ex.Message.ToString());
            }
        }

        protected override JObject getUsingTable()
        {
            return new JObject() { { "UsingTableName", "o_xs_xsdj" }, { "TimeColumnName", "czrq" } };
        }

        protected override string GetSqlforNewDrugCode()
        {
            // The drug code template is read from the SqlStrForInsertPchShtOtherItem setting
            // rather than SqlStrForNewDrugCode.
            string sqlstr = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
            if (string.IsNullOrWhiteSpace(sqlstr))
            {
                // The default returns the VAL_sortId_2 category token followed by five digits.
                // With no rows in the category the digits are 00001. Otherwise they are the
                // largest five characters from the third position on, plus one and re-padded, so a
                // maximum of 00041 gives 00042.
                sqlstr = "select 'VAL_sortId_2'+ case when not EXISTS(select spbm from kc_spzl where splb='VAL_sortId_2') then '00001' else right('00000'+cast(max(substring(spbm,3,5))+1 as VARCHAR),5) end from kc_spzl where splb='VAL_sortId_2'";
            }
            return sqlstr;
        }



        public override string getOfficialDbName()
        {
            // Returns a fixed database name rather than one read from configuration.
            return "xingsagspsystem";
        }

        public override JObject getDefaultDBParam()
        {
            return new JObject() { { "host", "." }, { "user", "sa" }, { "pw", "" } };

        }
    }
}
