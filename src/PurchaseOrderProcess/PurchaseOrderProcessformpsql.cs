/*
 * Reserves bill numbers before an order is inserted: proOrderBeforeInsert calls getNewBillNoNo.
 * That method checks which tables the configured transfer and rejected-order templates mention and
 * queries the next number for each. It writes all of them into jOrder for later templates.
 * Rejected-order handling turns on whenever any rejected-order template is configured. The class
 * also names posxsd with its xsrq column as the table in use and supplies default local connection
 * parameters.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;


namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessformpsql : PurchaseOrderProcessBase
    {
        /// <summary>
        /// Each proOrderBeforeInsert call appends the new number text; nothing on this instance
        /// clears it.
        /// </summary>
        private string logMessage = "";
        /// <summary>
        /// Returns the configured SQL as is, with no built-in fallback.
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }

        /// <summary>
        /// Any failure while numbering is logged and rethrown with a prefix, so the error reaches
        /// the caller before any insert in this call.
        /// </summary>
        public override void proOrderBeforeInsert(System.Data.IDbConnection sqlConn, System.Data.IDbCommand sqlCmd, ref JObject jOrder, ref JToken tempData, Log debugLog)
        {

            try
            {
                //获取新单号
                getNewBillNoNo(ref jOrder, sqlConn, sqlCmd,debugLog);
                debugLog.displayLog("取到的新单号：" + jOrder["CJOrderId"]?.ToString(), "");
                logMessage = logMessage + "  取到的新单号：" + jOrder["CJOrderId"]?.ToString();
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取新单号出现异常：" + ex.Message, "");
                throw new Exception("取新单号出现异常:" + ex.Message);
            }
        }

        /// <summary>
        /// Overridden with an empty body, so nothing is done at this step.
        /// </summary>
        public override void BeforePchTrans(System.Data.IDbConnection sqlConn, System.Data.IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {

        }

        /// <summary>
        /// Ignores all its arguments; returns true when any of the four rejected-order templates is
        /// non-empty.
        /// </summary>
        public override bool IsEnterPchRejected(JObject jOrder, bool isRejectedCheck, bool isCheck, Log debugLog)
        {
            return (!SysConfigRequest.Instance.SqlStrForInsertPchRejectedOrder.Equals("")) ||
               (!SysConfigRequest.Instance.SqlStrForInsertPchRejectedDetail.Equals("")) ||
               (!SysConfigRequest.Instance.SqlStrForUpdatePchRejectedOrder.Equals("")) ||
               (!SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail.Equals(""))
                   ;
        }

        /// <summary>
        /// Each number starts as an empty string and is queried only when some template names its
        /// table, so jOrder gets an empty value for any number not needed.
        /// </summary>
        private void getNewBillNoNo(ref JObject jOrder, System.Data.IDbConnection sqlConn, System.Data.IDbCommand sqlCmd, Log debugLog)
        {
            string newTransOrderNo = "";
            string newGJJHOrderNo = "";
            string newGJHTOrderNo = "";
            string newGJDHTZOrderNo = "";
            string newGJDHQYDOrderNo = "";
            string newGJYSTZDOrderNo = "";
            string newGJJLTZOrderNo = "";
            string newGJSHJLOrderNo = "";

            // The eight transfer and rejected templates are lowercased and joined, so one
            // substring test per table name decides which numbers are needed, whatever case the
            // templates use.
            string allSql = SysConfigRequest.Instance.SqlStrForInsertPchTransOrder.ToLower() + SysConfigRequest.Instance.SqlStrForInsertPchTransDetail.ToLower() + SysConfigRequest.Instance.SqlStrForUpdatePchTransOrder.ToLower() + SysConfigRequest.Instance.SqlStrForUpdatePchTransDetail.ToLower() + SysConfigRequest.Instance.SqlStrForUpdatePchRejectedOrder.ToLower() + SysConfigRequest.Instance.SqlStrForUpdatePchRejectedDetail.ToLower() + SysConfigRequest.Instance.SqlStrForInsertPchRejectedOrder.ToLower() + SysConfigRequest.Instance.SqlStrForInsertPchRejectedDetail.ToLower();
            // If any template mentions shdj, the next id is computed over ids from both shdj and
            // jhd, so neither table reuses a number. Otherwise only jhd is used. The id is 'CJ',
            // the last six digits of the yyyymmdd date, the VAL_opId text, and a four-digit
            // sequence. That sequence is the last four characters of the highest matching id plus
            // 1: an id ending 0041 gives 0042, and none gives 0001.
            if (allSql.Contains("shdj"))
            {
                newTransOrderNo = "select 'CJ'+ right(CONVERT(varchar(100),GETDATE(), 112),6)+'VAL_opId'+right('0000'+cast((right(isnull(max(id),0),4)+1) as varchar),4) from  (select id from shdj union select id from jhd)a  where id like 'CJ'+right(CONVERT(varchar(100),GETDATE(), 112),6)+'VAL_opId'+'%'";
            }
            else
            {
                newTransOrderNo = "select 'CJ'+ right(CONVERT(varchar(100),GETDATE(), 112),6)+'VAL_opId'+right('0000'+cast((right(isnull(max(id),0),4)+1) as varchar),4) from  (select id from jhd)a  where id like 'CJ'+ right(CONVERT(varchar(100),GETDATE(), 112),6)+'VAL_opId'+'%'";
            }

            // A non-blank SqlStrForInsertPchShtOtherItem replaces the built-in query entirely.
            if (!string.IsNullOrWhiteSpace(SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem))
            {
                newTransOrderNo = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
            }

            // The query text goes through replaceStr with jOrder before it runs.
            string valueresult = GetResultStrinFormSQL(JsonProcess.replaceStr(newTransOrderNo, jOrder, null, "生成单号"), sqlCmd);
            
            // Each GSP table has its own prefix and a ten-digit sequence taken from the last ten
            // characters of its highest RecNo. The highest CJJH0000000009 gives CJJH0000000010,
            // and an empty table gives CJJH0000000001.
            if (allSql.Contains("gsp_jhjh"))
            {
                //生成新的经销进货单号
                string getNextNewJHNoTest = "select 'CJJH'+ right('0000000000'+cast((right(isnull(max(RecNo),0),10)+1) as varchar),10) from GSP_jhjh  where RecNo like 'CJJH%'";
                newGJJHOrderNo = GetResultStrinFormSQL(JsonProcess.replaceStr(getNextNewJHNoTest, jOrder, null, "生成进货计划单号"), sqlCmd);
            }

            if (allSql.Contains("gsp_jhht"))
            {
                //生成新的经销合同单号
                string getNextNewHTNoTest = "select 'CJHT'+right('0000000000'+cast((right(isnull(max(RecNo),0),10)+1) as varchar),10) from GSP_jhht  where RecNo like 'CJHT%'";
                newGJHTOrderNo = GetResultStrinFormSQL(JsonProcess.replaceStr(getNextNewHTNoTest, jOrder, null, "生成进货合同单号"), sqlCmd);
            }

            if (allSql.Contains("gsp_jhdhtz"))
            {
                //生成新的经销到货通知单单号
                string getNextNewDHTZNoTest = "select 'CJDHTZ'+ right('0000000000'+cast((right(isnull(max(RecNo),0),10)+1) as varchar),10) from GSP_jhdhtz  where RecNo like 'CJDHTZ%'";
                newGJDHTZOrderNo = GetResultStrinFormSQL(JsonProcess.replaceStr(getNextNewDHTZNoTest, jOrder, null, "生成到货通知单号"), sqlCmd);
            }

            if (allSql.Contains("gsp_jhdhqyd"))
            {
                //生成新的经销到货请验单单号
                string getNextNewDHQYDNoTest = "select 'CJDHQYD'+ right('0000000000'+cast((right(isnull(max(RecNo),0),10)+1) as varchar),10) from GSP_jhdhqyd  where RecNo like 'CJDHQYD%'";
                newGJDHQYDOrderNo = GetResultStrinFormSQL(JsonProcess.replaceStr(getNextNewDHQYDNoTest, jOrder, null, "生成到货请验单号"), sqlCmd);
            }

            if (allSql.Contains("gsp_jhysrktzd"))
            {
                //生成新的经销验收入库通知单单号
                string getNextNewYSRKTZDNoTest = "select 'CJYSTZD'+ right('0000000000'+cast((right(isnull(max(RecNo),0),10)+1) as varchar),10) from GSP_jhysrktzd  where RecNo like 'CJYSTZD%'";
                newGJYSTZDOrderNo = GetResultStrinFormSQL(JsonProcess.replaceStr(getNextNewYSRKTZDNoTest, jOrder, null, "生成验收通知单号"), sqlCmd);
            }

            // This number uses the prefix GJJLTZ, and its result goes to the GJJLTZOrderId key.
            if (allSql.Contains("gsp_gjjltz"))
            {
                //生成新的经销质量管理记录台账单号
                string getNextNewJLTZNoTest = "select 'GJJLTZ'+ right('0000000000'+cast((right(isnull(max(RecNo),0),10)+1) as varchar),10) from GSP_gjjltz  where RecNo like 'GJJLTZ%'";
                newGJJLTZOrderNo = GetResultStrinFormSQL(JsonProcess.replaceStr(getNextNewJLTZNoTest, jOrder, null, "生成记录台账单号"), sqlCmd);
            }

            if (allSql.Contains("gsp_jhshjlb"))
            {
                //生成新的经销质量收货记录单号
                string getNextNewSHJLNoTest = "select 'CJSHJL'+ right('0000000000'+cast((right(isnull(max(RecNo),0),10)+1) as varchar),10) from GSP_jhshjlb  where RecNo like 'CJSHJL%'";
                newGJSHJLOrderNo = GetResultStrinFormSQL(JsonProcess.replaceStr(getNextNewSHJLNoTest, jOrder, null, "生成收货记录单号"), sqlCmd);
            }

            // All eight keys are written on every call, overwriting any values already in jOrder.
            jOrder["CJOrderId"] = valueresult;
            jOrder["CJJHOrderId"] = newGJJHOrderNo;
            jOrder["CJHTOrderId"] = newGJHTOrderNo;
            jOrder["CJDHTZOrderId"] = newGJDHTZOrderNo;
            jOrder["CJDHQYDOrderId"] = newGJDHQYDOrderNo;
            jOrder["CJYSTZDOrderId"] = newGJYSTZDOrderNo;
            jOrder["GJJLTZOrderId"] = newGJJLTZOrderNo;
            jOrder["CJSHJLOrderId"] = newGJSHJLOrderNo;
        }

        protected override JObject getUsingTable()
        {
            return new JObject
            {
                {"UsingTableName","posxsd" },
                {"TimeColumnName", "xsrq"}
            };
        }

        /// <summary>
        /// Defaults to the local host "." with the admin user.
        /// </summary>
        public override JObject getDefaultDBParam()
        {
            return new JObject() { { "host", "." }, { "user", "admin" }, { "pw", "" } };
        }
    }
}
