/*
 * Prepares order numbers for a purchase-order variant before insertion. proOrderBeforeInsert calls
 * getNewBillNoNo, which builds and runs number queries and writes every result into the order JSON
 * for later templates. Which numbers get built depends on which table names appear in the
 * configured PchTrans and PchRejected templates. IsEnterPchRejected reports whether any rejection
 * template is set, and BeforePchTrans does nothing for this variant.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Linq;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessformp: PurchaseOrderProcessBase
    {
        #region protected method
        /// <summary>
        /// Returns the configured query as is; unlike the other variants there is no built-in
        /// fallback when it is empty.
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }
        #endregion protected method

        public override void proOrderBeforeInsert(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, ref JToken tempData, Log debugLog)
        {
            try
            {
                // getNewBillNoNo changes jOrder in place. Any failure is logged and rethrown
                // carrying only its message, so the original exception type and stack are not
                // kept.
                getNewBillNoNo(ref jOrder, sqlConn, sqlCmd, debugLog);
                debugLog.displayLog("取到的新单号：" + jOrder["CJOrderId"]?.ToString(), "");
                au += "  取到的新单号：" + jOrder["CJOrderId"]?.ToString();
            }
            catch (Exception e)
            {
                debugLog.displayLog("取新单号出现异常：" + e.Message, "");
                throw new Exception("取新单号出现异常:" + e.Message);
            }
        }

        /// <summary>
        /// Empty override: nothing runs in this step for this variant.
        /// </summary>
        public override  void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
        }
        public override bool IsEnterPchRejected(JObject jOrder, bool isRejectedCheck, bool isCheck, Log debugLog)
        {
            return !SysConfigRequest.Instance.SqlStrForInsertPchRejectedOrder.Equals("") ||
                   !SysConfigRequest.Instance.SqlStrForInsertPchRejectedDetail.Equals("") ||
                   !SysConfigRequest.Instance.SqlStrForUpdatePchRejectedOrder.Equals("") ||
                   !SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail.Equals("");
        }
        #region private method
        /// <summary>
        /// Runs up to eight number queries on sqlCmd and stores their results in jOrder; the main
        /// order number query runs on every call.
        /// </summary>
        private void getNewBillNoNo(ref JObject jOrder, IDbConnection sqlConn, IDbCommand sqlCmd, Log debugLog)
        {
            string sqlForOrder = "";
            string sqlForPchPlan = "";
            string sqlForPchContract = "";
            string sqlForPchArrivalNotice = "";
            string sqlForPchArrivalCheck = "";
            string sqlForPchCheckNotice = "";
            string sqlForNoteLedger = "";
            string sqlForCheckRecord = "";

            string tempResultPchPlan = "";
            string tempResultPchContract = "";
            string tempResultPchArrivalNotice = "";
            string tempResultPchArrivalCheck = "";
            string tempResultPchCheckNotice = "";
            string tempResultNoteLedger = "";
            string tempResultCheckRecord = "";

            // All eight templates are lowercased and joined, so a single Contains check per table
            // name finds it regardless of case or of which template uses it.
            string strSql = SysConfigRequest.Instance.SqlStrForInsertPchTransOrder.ToLower() +
           SysConfigRequest.Instance.SqlStrForInsertPchTransDetail.ToLower() +
            SysConfigRequest.Instance.SqlStrForUpdatePchTransOrder.ToLower() +
            SysConfigRequest.Instance.SqlStrForUpdatePchTransDetail.ToLower() +
            SysConfigRequest.Instance.SqlStrForUpdatePchRejectedOrder.ToLower() +
            SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail.ToLower()+
             SysConfigRequest.Instance.SqlStrForInsertPchRejectedOrder.ToLower()+
            SysConfigRequest.Instance.SqlStrForInsertPchRejectedDetail.ToLower();
            // When any template mentions shdj, the next number is taken over ids in both shdj and
            // jhd so it is unique across both; otherwise only jhd is scanned.
            if (strSql.Contains("shdj"))
            {
                // Number layout: CJ, the six-digit yymmdd date, the VAL_opId text, then a
                // four-digit counter. If the highest matching id ends in 0041, the next ends in
                // 0042; with no match, iif yields 0 and the counter becomes 0001.
                sqlForOrder = "select 'CJ'& format(date(),'yymmdd')&'VAL_opId'&right('0000'&(right(iif(isnull(max(id)),0,max(id)),4)+1),4) from  (select id from shdj union select id from jhd)a  where id like 'CJ'& format(date(),'yymmdd')&'VAL_opId'&'%'";
            }
            else
            {
                sqlForOrder = "select 'CJ'& format(date(),'yymmdd')&'VAL_opId'&right('0000'&(right(iif(isnull(max(id)),0,max(id)),4)+1),4) from  (select id from jhd)a  where id like 'CJ'& format(date(),'yymmdd')&'VAL_opId'&'%'";
            }
            // A non-blank SqlStrForInsertPchShtOtherItem replaces the built query, whichever table
            // branch was taken above.
            if (!String.IsNullOrWhiteSpace(SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem))//强制采用自定义的进货单号
            {
                sqlForOrder = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
            }
            // The query passes through JsonProcess.replaceStr with jOrder before it runs, and its
            // result becomes CJOrderId.
            string sqlResult = JsonProcess.replaceStr(sqlForOrder, jOrder, null, "生成单号");
            string tempResult = GetResultStrinFormSQL(sqlResult, sqlCmd);

            // Each further number is fetched only when its table appears in the templates. Each
            // one is a prefix plus a 10-digit counter; for example, CJJH0000000009 is followed by
            // CJJH0000000010.
            if (strSql.Contains("gsp_jhjh"))
            {
                sqlForPchPlan = "select 'CJJH'& right('0000000000'&(right(iif(isnull(max(RecNo)),0,max(RecNo)),10)+1),10) from GSP_jhjh  where RecNo like 'CJJH%'";
                string sqlResultPchPlan = JsonProcess.replaceStr(sqlForPchPlan, jOrder, null, "生成进货计划单号");
                tempResultPchPlan = GetResultStrinFormSQL(sqlResultPchPlan, sqlCmd);
            }

            if (strSql.Contains("gsp_jhht"))
            {
                sqlForPchContract = "select 'CJHT'& right('0000000000'&(right(iif(isnull(max(RecNo)),0,max(RecNo)),10)+1),10) from GSP_jhht  where RecNo like 'CJHT%'";
                string sqlResultPchContract = JsonProcess.replaceStr(sqlForPchContract, jOrder, null, "生成进货合同单号");
                tempResultPchContract = GetResultStrinFormSQL(sqlResultPchContract, sqlCmd);
            }
            if (strSql.Contains("gsp_jhdhtz"))
            {
                sqlForPchArrivalNotice = "select 'CJDHTZ'& right('0000000000'&(right(iif(isnull(max(RecNo)),0,max(RecNo)),10)+1),10) from GSP_jhdhtz  where RecNo like 'CJDHTZ%'";
                string sqlResultPchArrivalNotice = JsonProcess.replaceStr(sqlForPchArrivalNotice, jOrder, null, "生成到货通知单号");
                tempResultPchArrivalNotice = GetResultStrinFormSQL(sqlResultPchArrivalNotice, sqlCmd);
            }
            if (strSql.Contains("gsp_jhdhqyd"))
            {
                sqlForPchArrivalCheck = "select 'CJDHQYD'& right('0000000000'&(right(iif(isnull(max(RecNo)),0,max(RecNo)),10)+1),10) from GSP_jhdhqyd  where RecNo like 'CJDHQYD%'";
                string sqlResultPchArrivalCheck = JsonProcess.replaceStr(sqlForPchArrivalCheck, jOrder, null, "生成到货请验单号");
                tempResultPchArrivalCheck = GetResultStrinFormSQL(sqlResultPchArrivalCheck, sqlCmd);
            }
            if (strSql.Contains("gsp_jhysrktzd"))
            {
                sqlForPchCheckNotice = "select 'CJYSTZD'& right('0000000000'&(right(iif(isnull(max(RecNo)),0,max(RecNo)),10)+1),10) from GSP_jhysrktzd  where RecNo like 'CJYSTZD%'";
                string sqlResultPchCheckNotice = JsonProcess.replaceStr(sqlForPchCheckNotice, jOrder, null, "生成验收通知单号");
                tempResultPchCheckNotice = GetResultStrinFormSQL(sqlResultPchCheckNotice, sqlCmd);
            }
            if (strSql.Contains("gsp_gjjltz"))
            {
                // This prefix is GJJLTZ, without the leading CJ the other prefixes carry.
                sqlForNoteLedger = "select 'GJJLTZ'& right('0000000000'&(right(iif(isnull(max(RecNo)),0,max(RecNo)),10)+1),10) from GSP_gjjltz  where RecNo like 'GJJLTZ%'";
                string sqlResultNoteLedger = JsonProcess.replaceStr(sqlForNoteLedger, jOrder, null, "生成记录台账单号");
                tempResultNoteLedger = GetResultStrinFormSQL(sqlResultNoteLedger, sqlCmd);
            }
            if (strSql.Contains("gsp_jhshjlb"))
            {
                sqlForCheckRecord = "select 'CJSHJL'& right('0000000000'&(right(iif(isnull(max(RecNo)),0,max(RecNo)),10)+1),10) from GSP_jhshjlb  where RecNo like 'CJSHJL%'";
                string sqlResultCheckRecord = JsonProcess.replaceStr(sqlForCheckRecord, jOrder, null, "生成收货记录单号");
                tempResultCheckRecord = GetResultStrinFormSQL(sqlResultCheckRecord, sqlCmd);
            }


            // All eight keys are written on every call; numbers whose table was not referenced
            // stay empty strings.
            jOrder["CJOrderId"] = tempResult;
            jOrder["CJJHOrderId"] = tempResultPchPlan;
            jOrder["CJHTOrderId"] = tempResultPchContract;
            jOrder["CJDHTZOrderId"] = tempResultPchArrivalNotice;
            jOrder["CJDHQYDOrderId"] = tempResultPchArrivalCheck;
            jOrder["CJYSTZDOrderId"] = tempResultPchCheckNotice;
            jOrder["GJJLTZOrderId"] = tempResultNoteLedger;
            jOrder["CJSHJLOrderId"] = tempResultCheckRecord;

        


        }
        protected override JObject getUsingTable()//格式：{"UsingTableName":"zdmx","TimeColumnName":"xsrq"},忽略大小写
        {
            return new JObject(){{"UsingTableName","posxsd"},{"TimeColumnName","xsrq"}};
        }
        public override JObject getDefaultDBParam()
        {
            return new JObject(){{"host","."},{"user","admin"},{"pw","mp611"}};
        }
        #endregion private method
    }
}
