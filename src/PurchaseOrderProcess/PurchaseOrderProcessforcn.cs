/*
 * Customizes the shared purchase-order processing for one backend by overriding hooks of
 * PurchaseOrderProcessBase. Before drug info is created, it runs a configured query built from the
 * request and stores the non-empty result under data.jOrder. Any failure is rethrown as a single
 * wrapped exception. It also supplies the product-code query (with a built-in fallback when the
 * setting is blank), the sales-flow table with its time column, and default connection settings.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Security.Cryptography;

namespace StoreManager.PurchaseOrderProcess
{
    /// <summary>
    /// 畅能访问接口公共方法类
    /// </summary>
    class PurchaseOrderProcessforcn : PurchaseOrderProcessBase
    {
        /// <summary>
        /// 操作之前的自定义操作动作:采购回写需要取出单据编号
        /// </summary>
        /// <param name="msgId"></param>
        /// <param name="requstObj"></param>
        /// <param name="debugLog"></param>
        /// <returns></returns>
        public override bool BeforeCreateDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
        {
            //动态用语句获取单据编号,方便后面回写操作
            JObject data = (JObject)requstObj["data"];
            // An empty result and any other failure both reach the catch, so callers always get
            // one exception with the document-number prefix.
            try
            {
                // The query text comes from the SqlStrForUpdatePchShtOtherItem setting, combined
                // with values from requstObj through JsonProcess.replaceStr.
                string sqlStr = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem, requstObj, null, "单据编号");

                // The first result of the query, as a string, becomes the document number.
                string retDrugCode = this.GetResultStrinFormSQL(sqlStr);
                if (!string.IsNullOrEmpty(retDrugCode))
                {
                    // data is the JObject held inside requstObj, not a copy, so this write also
                    // shows up in requstObj; if requstObj has no data object, this line throws and
                    // the catch wraps the error.
                    data["jOrder"] = retDrugCode;
                    debugLog.displayLog("单据编号:" + retDrugCode, "");
                    debugLog.displayLog("jOrder" + requstObj?.ToString() ,"");
                }
                else
                {
                    // An empty or null number counts as failure; the catch below wraps this
                    // message a second time.
                    throw new Exception("单据编号");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("单据编号出现异常,错误为: " + ex.Message.ToString());
            }

            //重载执行，不需要引用父类的BeforeCreateDrugInfo方法不然会重复生成编号!

            return true;
        }
        /// <summary>
        /// 自定义iDrugCode
        /// </summary>
        /// <returns></returns>
        protected override string GetSqlforNewDrugCode()
        {
            // A blank setting falls through to the built-in query below.
            string strSql = SysConfigRequest.Instance.SqlStrForNewDrugCode;
            if (string.IsNullOrWhiteSpace(strSql))
            {
                // Yields the prefix text plus a four-digit counter: with no matching product rows
                // it gives prefix+'0001', otherwise the largest numeric suffix plus one,
                // left-padded, e.g. suffix 12 gives prefix+'0013'.
                strSql = "select 'VAL_sortId_3'+ case when not EXISTS(select 编号 from 基础_商品信息 where 剂型='片剂') then '0001' else right('0000'+cast(max(substring(编号,len('VAL_sortId_3')+1,20))+1 as VARCHAR),4) end from 基础_商品信息 where 编号 like replace('VAL_sortId_3 %',' ','') and ISNUMERIC(编号)=1";
            }

            return strSql;
        }

        /// <summary>
        /// 获取终端库表信息sales,retPurchasedIdsql
        /// </summary>
        /// <returns></returns>
        protected override JObject getUsingTable()
        {
            // The time column name is returned already bracketed for use in SQL.
            return new JObject() {
                { "UsingTableName", "款台_零售商品流水" },
                { "TimeColumnName", "[系统时间]" }
            };
        }
        /// <summary>
        /// 获取数据库链接，基本配置,与后台连接依据
        /// </summary>
        /// <returns></returns>
        public override JObject getDefaultDBParam()
        {
            // Default connection settings point at the local server '.' with user sa.
            return new JObject() {
                { "host", "." },
                { "user", "sa" },
                { "pw", "" }
            };
        }
    }
}
