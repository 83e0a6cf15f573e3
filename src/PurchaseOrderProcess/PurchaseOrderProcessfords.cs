/*
 * Generates new bill numbers for purchase plans (JJ), purchase records (JR) and receipts (GO) by
 * reading the latest id from the matching table and incrementing it. Each Before* step stores the
 * resulting inner and external id pair in fields and in jOrder, and throws when either id is
 * empty. There are two numbering schemes: a date-based one with a daily four-digit counter, and a
 * plain ten-digit counter. The plan step uses the ten-digit counter only when its configured probe
 * query returns a row. A default new-code query for b_pxmx is also supplied.
 */
using System;
using System.Linq;
using System.Data;

using System.Windows.Forms;
using System.Data.SqlClient;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessfords : PurchaseOrderProcessBase
    {
        /// <summary>
        /// Accumulates a note of each id fetched by this instance; it is only ever appended to.
        /// </summary>
        private string strForSerialOrder = "";

        public override void BeforePchPlan(System.Data.IDbConnection sqlConn, System.Data.IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // When SqlStrForUpdatePchShtDetail is non-empty and its query returns at least one
                // row, the ten-digit counter scheme is used. Otherwise, including whenever the
                // setting is empty, the date-based scheme is used.
                if(!SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail.Equals(""))
                {
                    //取单号之前需要先判断是否为零售管理系统
                    if (isZeroBill(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail))
                    {
                        getNewBiLLNoNoForbzl_other("JJ", ref jjInnerOrderId, ref jjOrderId);
                    }
                    else {
                        getNewBiLLNoNoForbzl("JJ", ref jjInnerOrderId, ref jjOrderId);                                              
                    }
                }
                else{
                    getNewBiLLNoNoForbzl("JJ", ref jjInnerOrderId, ref jjOrderId);
                }
                debugLog.displayLog("取到的采购计划新单号：" + jjInnerOrderId,"");
                strForSerialOrder = strForSerialOrder + "  取到的采购计划新单号：" + jjInnerOrderId;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取采购计划新单号出现异常："+ex.Message,"");
                throw new Exception("取采购计划新单号出现异常:" + ex.Message);
            }
            // The numbering helpers return without assigning when the read yields no DataSet, so
            // the ids then keep their previous values; this check rejects either one being empty.
            if (jjInnerOrderId.Equals("")||jjOrderId.Equals(""))
            {
                debugLog.displayLog("采购计划生成的新单号为空。。。", "");
                throw new Exception("采购计划生成的新单号为空。。。");
            }
            jOrder["jjInnerOrderId"] = jjInnerOrderId;
            jOrder["jjOrderId"] = jjOrderId;
        }
        public override void BeforeOrdTmp(System.Data.IDbConnection sqlConn, System.Data.IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // Record numbers always use the date-based scheme, read from D_cgOrder.
                getNewBiLLNoNoForbzl("JR", ref jdInnerOrderId, ref jdOrderId);
                debugLog.displayLog("取到的采购记录新单号：" + jdInnerOrderId,"");
                strForSerialOrder = strForSerialOrder + "  取到的采购记录新单号：" + jdInnerOrderId;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取采购记录新单号出现异常："+ ex.Message,"");
                throw new Exception("取采购记录新单号出现异常:" + ex.Message);
            }
            if (jdInnerOrderId.Equals("") || jdOrderId.Equals(""))
            {
                debugLog.displayLog("采购记录生成的新单号为空。。。", "");
                throw new Exception("采购记录生成的新单号为空。。。");
            }
            jOrder["jdInnerOrderId"] = jdInnerOrderId;
            jOrder["jdOrderId"] = jdOrderId;
        }
        public override void BeforePchTrans(System.Data.IDbConnection sqlConn, System.Data.IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // Receipt numbers always use the date-based scheme, read from D_Gsp_Sh.
                getNewBiLLNoNoForbzl("GO", ref jrInnerOrderId, ref jrOrderId);
                debugLog.displayLog("取到的收货管理新单号：" + jrInnerOrderId,"");
                strForSerialOrder = strForSerialOrder + "  取到的收货管理新单号：" + jrInnerOrderId;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取收货管理新单号出现异常："+ex.Message,"");
                throw new Exception("取收货管理新单号出现异常:" + ex.Message);
            }
            if (jrInnerOrderId.Equals("") || jrOrderId.Equals(""))
            {
                debugLog.displayLog("收货管理生成的新单号为空。。。","");
                throw new Exception("收货管理生成的新单号为空。。。");
            }
            jOrder["jrInnerOrderId"] = jrInnerOrderId;
            jOrder["jrOrderId"] = jrOrderId;
        }
        /// <summary>
        /// Supplies this schema's view V_Lsd and its time column zdrq for the base class.
        /// </summary>
        protected override JObject getUsingTable()
        {
            return new JObject()
                {
                    {"UsingTableName","V_Lsd" },
                    {"TimeColumnName","zdrq" }
                };
        }
        /// <summary>
        /// The default takes the 12 characters after 'zb' in pxid values shaped zb…YZ, adds 2 to
        /// their numeric maximum and rebuilds 'zb' + 12 digits + 'YZ'. For example, a highest value
        /// of zb000000000041YZ gives zb000000000043YZ, and no rows gives 1+2, so zb000000000003YZ.
        /// The doubled % in LIKE matches the same as a single one.
        /// </summary>
        protected override String GetSqlforNewDrugCode()
        {
            if (string.IsNullOrWhiteSpace(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem))
            {
                return "select 'zb'+right('000000000000'+cast((isnull(max(cast(substring(pxid,3,12) as numeric)),000000000001)+2) as varchar),12)+'YZ' from b_pxmx where pxid LIKE 'zb%%YZ'";
            }
            return SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;
        }
        /// <summary>
        /// Returns true when any table in the result has at least one row with a column. The first
        /// cell is cast to String, so a DBNull or non-string first value throws
        /// InvalidCastException.
        /// </summary>
        private bool isZeroBill(string sqlStr)
        {
            bool isZeroB = false;
            System.Data.DataSet iDs = SqlProcessor.readDataSetDataFromDB(sqlStr);
            if (iDs == null)
            {
                return isZeroB;
            }
            foreach (DataTable dt in iDs.Tables)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    foreach (DataColumn dc in dt.Columns)
                    {
                        String iStr = (String)dr[dc];
                        isZeroB = true;
                        break;
                    }
                    break;
                }
            }

            return isZeroB;
        }
        /// <summary>
        /// Ten-digit counter scheme. JD runs the configured SqlStrForInsertPchShtOtherItem, while
        /// JR, GO and JJ read the top id of their table. The first two characters are kept as the
        /// head, and the rest is parsed as an int and incremented. For example, YD0000000041 gives
        /// inner id YD0000000042 and external id YDJJ0000000042. An empty result starts from head
        /// YD and number 1, giving YD0000000002. A null DataSet returns an empty string without
        /// touching the ref ids.
        /// </summary>
        private string getNewBiLLNoNoForbzl_other(string sheetType, ref String innerOrderId, ref String orderId)
        {
            String sql = "";
            if (sheetType == "JD")
            {
                sql = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
            }
            else if (sheetType == "JR")
            {
                sql = "select top 1 orderid from D_cgOrder order by orderid desc";
            }
            else if (sheetType == "GO")
            {
                sql = "select top 1 shid from D_Gsp_Sh order by shid desc";
            }
            else//JJ
            {
                sql = "select top 1 planid from D_cgPlan order by planid desc";
            }
            System.Data.DataSet iDs = SqlProcessor.readDataSetDataFromDB(sql);
            if (iDs == null)
            {
                return "";
            }
            string ret = "";
            foreach (DataTable dt in iDs.Tables)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    foreach (DataColumn dc in dt.Columns)
                    {
                        // Only the column loop breaks, so if several rows came back the last row's
                        // first cell would win; the top 1 queries return a single row.
                        ret = (String)dr[dc];
                        break;
                    }
                }
            }

            string head = "";
            string number = "";
            if (ret.Equals(""))
            {
                head = "YD";
                number = "1";
            }
            else
            {
                head = ret.Substring(0, 2);
                number = ret.Substring(2);
            }
            int numvalue = int.Parse(number);
            numvalue++;
            number = numvalue.ToString().PadLeft(10, '0');

            string newBillId = head + number;
            innerOrderId = head + number;
            orderId = head + sheetType + number;
            return newBillId;
        }
        /// <summary>
        /// Date-based scheme: an id is a two-character head, then yyMMdd, then a four-digit
        /// counter, and the external id inserts sheetType after the head. If the latest id carries
        /// today's date, the counter increments, so YD + today + 0007 becomes YD + today + 0008.
        /// Otherwise, including when the table is empty, the counter restarts at 0001. JD and JJ
        /// both read D_cgPlan.
        /// </summary>
        private string getNewBiLLNoNoForbzl(string sheetType, ref String innerOrderId, ref String orderId)
        {
            String sql = "";
            if (sheetType == "JD")
            {
                sql = "select top 1 planid from D_cgPlan order by planid desc";
            }
            else if (sheetType == "JR")
            {
                sql = "select top 1 orderid from D_cgOrder order by orderid desc";
            }
            else if (sheetType == "GO")
            {
                sql = "select top 1 shid from D_Gsp_Sh order by shid desc";
            }
            else//JJ
            {
                sql = "select top 1 planid from D_cgPlan order by planid desc";
            }
            System.Data.DataSet iDs = SqlProcessor.readDataSetDataFromDB(sql);
            if (iDs == null)
            {
                return "";
            }
            string ret = "";
            foreach (DataTable dt in iDs.Tables)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    foreach (DataColumn dc in dt.Columns)
                    {
                        ret = (String)dr[dc];
                        break;
                    }
                }
            }

            String head = ret.Equals("") ? "YD" : ret.Substring(0, 2);
            // The date part is everything between the head and the last four characters. A latest
            // id shorter than six characters makes Substring throw.
            String datePart = ret.Equals("") ? "" : ret.Substring(2, ret.Length - 6);
            String numberPart = ret.Equals("") ? "0000" : ret.Substring(ret.Length - 4, 4);
            String newDatePart = DateTime.Now.ToString("yyMMdd");
            if (newDatePart == datePart)
            {
                int numInt = int.Parse(numberPart);
                numInt++;
                // Past 9999, PadLeft does not truncate, so the counter grows to five digits.
                numberPart = numInt.ToString().PadLeft(4, '0');
            }
            else
            {
                newDatePart = DateTime.Now.ToString("yyMMdd");
                numberPart = "0001";
            }
            String newBillId = head + newDatePart + numberPart;
            innerOrderId = head + newDatePart + numberPart;
            orderId = head + sheetType + newDatePart + numberPart;
            return newBillId;
        }
    }
}
