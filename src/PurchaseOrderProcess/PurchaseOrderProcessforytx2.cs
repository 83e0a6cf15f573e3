/*
 * Fetches pre-assigned purchase numbers and supplies a category-based drug code template for
 * another store database layout. BeforePchPlan and BeforeOrdTmp each fill a different configured
 * SQL template from jOrder and run it on the caller's command. They copy the single result onto
 * jOrder under the keys jOrder and jrOrder, and throw when the result is empty.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Data;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforytx2 : PurchaseOrderProcessBase
    {
        // 采购的单号帮他回写一下
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd,
              ref JObject jOrder, Log debugLog)
        {
            try
            {
                string sql = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail, jOrder, null, "获取采购计划NO");
                string queryResult = GetResultStrinFormSQL(sql, sqlCmd);
                // An empty result is thrown inside the try and rewrapped by the catch below, so
                // the caller sees one exception whose message carries both texts.
                if (!string.IsNullOrEmpty(queryResult))
                {
                    debugLog.displayLog("取到的采购计划新单号:" + queryResult, "");
                    jOrder["jOrder"] = queryResult;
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

        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd,
             ref JObject jOrder, Log debugLog)
        {
            try
            {
                string sql = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem, jOrder, null, "获取采购计划NO");
                string queryResult = GetResultStrinFormSQL(sql, sqlCmd);
                if (!string.IsNullOrEmpty(queryResult))
                {
                    debugLog.displayLog("取到的采购记录新单号:" + queryResult, "");
                    jOrder["jrOrder"] = queryResult;
                }
                else
                {
                    throw new Exception("取到的采购记录新单号");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("取到的采购记录新单号,错误为: " + ex.Message.ToString());
            }
        }

        protected override JObject getUsingTable()
        {
            return new JObject() { { "UsingTableName", "bill_outwarehouseDetail" }, { "TimeColumnName", "zhidansj" } };

        }

        protected override string GetSqlforNewDrugCode()
        {
            if (string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForNewDrugCode))
            {
                // The default takes the highest six-character code in the VAL_sortId_1 category
                // and adds one to the digits from the fourth character on. It re-pads that number
                // to four digits behind the category token. Descending string order finds the
                // highest code because only codes of one length are considered.
                return "select top 1  'VAL_sortId_1' + right('0000'+ cast(substring(code,4,4)+1 as  varchar),4)   from base_goods where  code like 'VAL_sortId_1%' and leibie='VAL_sortId_1' and len(code)=6  order by code desc";
            }
            return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }
    }

}
