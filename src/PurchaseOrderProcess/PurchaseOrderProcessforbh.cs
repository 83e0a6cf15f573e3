/*
 * Provides one deployment's variant of the purchase-order process: the SQL for a new drug code,
 * bill numbers for purchase receipts ("JD") and purchase returns ("JR"), and the table the base
 * process uses. Each Before hook calls getNewBillNoNo, which picks a configured SQL string or a
 * built-in default and runs it through GetResultStrinFormSQL. That value goes into both of the
 * hook's inherited id fields. The hook then rejects an empty number, appends it to the inherited
 * au text and stores it on the order JSON.
 */
using System;
using System.Linq;
using System.Data;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforbh : PurchaseOrderProcessBase
    {
        #region 重写父类
        protected override string GetSqlforNewDrugCode()
        {
            // A configured statement takes precedence; the default below is used only when the
            // setting is null, empty or whitespace.
            string sSQL = SysConfigRequest.Instance.SqlStrForNewDrugCode;
            if (String.IsNullOrWhiteSpace(sSQL))
            {
                // Takes the table's current identity value plus one; because of "from cp", an
                // empty cp table yields no row.
                sSQL = @"SELECT top 1 IDENT_CURRENT ( 'cp' ) + 1 as drugCode from cp";
            }
            return sSQL;
        }


        /// <summary>
        /// 采购入库，入库前备份信息
        /// </summary>
        /// <param name="sqlConn"></param>
        /// <param name="sqlCmd"></param>
        /// <param name="jOrder"></param>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            //采购的融合成业务的单据
            try
            {
                // The ref arguments make the generated number land in the inherited jd fields that
                // the emptiness check below reads.
                getNewBillNoNo("JD", ref jdInnerOrderId, ref jdOrderId, sqlConn, sqlCmd, debugLog);
                debugLog.displayLog("取到的采购记录新单号：" + jdOrderId, "");

                au = au + "  取到的采购记录新单号：" + jdInnerOrderId;
            }
            catch (Exception ex0)
            {
                debugLog.displayLog("取采购记录新单号出现异常：" + ex0.Message, "");
                // Rethrown as a new Exception carrying only the prefixed message, so callers see a
                // generic Exception type.
                throw new Exception("取采购记录新单号出现异常:" + ex0.Message);
            }
            if (jdInnerOrderId.Equals("") || jdOrderId.Equals(""))
            {
                debugLog.displayLog("采购记录生成的新单号为空。。。", "");
                throw new Exception("采购记录生成的新单号为空。。。");
            }
            // The order JSON carries the new receipt number to later steps under "CgOrderId".
            jOrder["CgOrderId"] = jdOrderId;


        }

        /// <summary>
        /// 采购退货处理前
        /// </summary>
        /// <param name="jOrder"></param>
        /// <param name="isRejectedCheck"></param>
        /// <param name="isCheck"></param>
        /// <param name="debugLog"></param>
        /// <returns></returns>
        public override bool IsEnterPchRejected(JObject jOrder, bool isRejectedCheck, bool isCheck, Log debugLog)
        {
            // True when any of the four configured statements is non-empty; whitespace-only text
            // counts as configured, and the three parameters are not consulted.
            return !SysConfigRequest.Instance.SqlStrForInsertPchRejectedOrder.Equals("")
                || !SysConfigRequest.Instance.SqlStrForInsertPchRejectedDetail.Equals("")
                || !SysConfigRequest.Instance.SqlStrForUpdatePchRejectedOrder.Equals("")
                || !SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail.Equals("");
        }

        public override void BeforePchRejected(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            //采购的融合成业务的单据
            try
            {
                getNewBillNoNo("JR", ref jrInnerOrderId, ref jrOrderId, sqlConn, sqlCmd, debugLog);
                debugLog.displayLog("取到的收货单新单号：" + jrInnerOrderId, "");

                au = au + "  取到的收货单新单号：" + jrInnerOrderId;


            }
            catch (Exception ex0)
            {
                debugLog.displayLog("取收货单新单号出现异常：" + ex0.Message, "");
                throw new Exception("取收货单新单号出现异常:" + ex0.Message);
            }
            if (jrInnerOrderId.Equals("") || jrOrderId.Equals(""))
            {
                debugLog.displayLog("收货单生成的新单号为空。。。", "");
                throw new Exception("收货单生成的新单号为空。。。");
            }
            // The return number is stored under "YsOrderId".
            jOrder["YsOrderId"] = jrOrderId;
        }

        private void getNewBillNoNo(string sheetType, ref string innerOrderId, ref string orderId, IDbConnection sqlConn, IDbCommand sqlCmd, Log debugLog)
        {
            string sSQL = "";
            if (sheetType == "JD")
            {
                sSQL = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
                if (String.IsNullOrWhiteSpace(sSQL))
                {
                    // Default number is a prefix, the date as yyyymmdd (style 112), then today's
                    // 序号 from PHGL1 padded to four digits, e.g. 序号 7 gives "0007"; with no row for
                    // today it falls back to "0001".
                    sSQL = "select  'AYSS'+convert(varchar(8),getdate(),112)+isnull((select  right('0000'+ cast(序号 as varchar),4) FROM PHGL1 WHERE 库名='SQRKA' and 标识='A01S' and 日期=convert(varchar(20),getdate(),23)),'0001')";
                }
            }
            else if (sheetType == "JR")
            {
                sSQL = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;
                if (String.IsNullOrWhiteSpace(sSQL))
                {
                    sSQL = "select  'AYSJ'+convert(varchar(8),getdate(),112)+isnull((select  right('0000'+ cast(序号 as varchar),4) FROM PHGL1 WHERE 库名='JYA' and 标识='A01J' and 日期=convert(varchar(20),getdate(),23)),'0001')";
                }
            }
            else
            {
                // Any other sheet type runs an empty SQL string.
                sSQL = "";
            }
            //获取内部单号，与单号相同
            string sResultSQ = GetResultStrinFormSQL(sSQL, sqlCmd);
            // Inner and outer ids always receive the same value.
            innerOrderId = sResultSQ;
            orderId = sResultSQ;

        }

        /// <summary>
        /// Names the default database, the table and its date column for the base process to use.
        /// </summary>
        protected override JObject getUsingTable()
        {
            return new JObject() {
                { "DefaultDBName","gsp" },
                { "UsingTableName","ysa" },
                { "TimeColumnName","日期" }
            };
        }


        #endregion
    }
}
