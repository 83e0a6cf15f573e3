/*
 * Fills in the purchase-order hooks of PurchaseOrderProcessBase. It allocates new bill numbers
 * before a purchase plan and before a receipt, checks that both numbers are non-empty, and stores
 * them into jOrder. A plan number uses either a plain ten-digit running counter or a
 * date-plus-four-digit counter. Which one depends on whether the configured
 * SqlStrForUpdatePchShtDetail query returns any row. Each allocator reads the highest existing
 * number through SqlProcessor.readDataSetDataFromDB and increments it. The class also reports that
 * the order temp table is not used, and it supplies the usage table name and a default
 * new-drug-code query.
 */
using System;

using System.Windows.Forms;
using System.Data;
using Newtonsoft.Json.Linq;
using System.Data.Common;
using System.Data.SqlClient;


namespace StoreManager.PurchaseOrderProcess
{
    internal class PurchaseOrderProcessforqj : PurchaseOrderProcessBase
    {
        //获取进货计划的新单号
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            // Any exception while allocating is logged and rethrown as a new Exception carrying
            // only the original message.
            try
            {
                //开始取新的采购计划的单号
                if (!SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail.Equals(""))
                {
                    // A non-empty SqlStrForUpdatePchShtDetail is run as a probe. If it returns any
                    // row, plan numbers use the undated counter; otherwise, or when the setting is
                    // empty, they use the dated one.
                    if (isZeroBill(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail))
                    {
                        getNewBiLLNoNoForbzl_other("JD", ref jjInnerOrderId, ref jjOrderId);//取计划单单号
                    }
                    else
                    {
                        getNewBiLLNoNoForbzl("JD", ref jjInnerOrderId, ref jjOrderId);//取计划单单号
                    }
                }
                else
                {
                    getNewBiLLNoNoForbzl("JD", ref jjInnerOrderId, ref jjOrderId);//取计划单单号
                }
                debugLog.displayLog("取到的采购计划新单号：" + jjInnerOrderId, "");
                au = au + "  取到的采购计划新单号：" + jjInnerOrderId;
            }
            catch (Exception ep)
            {
                debugLog.displayLog("取采购计划新单号出现异常：" + ep.Message, "");
                throw (new Exception("取采购计划新单号出现异常:" + ep.Message));
            }

            // Reached only if allocation did not throw. An empty number here stops the plan before
            // jOrder is changed.
            if (jjInnerOrderId.Equals("") || jjOrderId.Equals(""))
            {
                debugLog.displayLog("采购计划生成的新单号为空。。。", "");
                throw (new Exception("采购计划生成的新单号为空。。。"));
            }
            // Both numbers are written into the order object so later steps that read jOrder see
            // the allocated values.
            jOrder["jjInnerOrderId"] = jjInnerOrderId;
            jOrder["jjOrderId"] = jjOrderId;
        }

        public override bool IsEnterOrdTmp(JObject jOrder, bool isOrdTmpCheck, Log debugLog)
        {
            // Always false, so this subclass never routes orders through ord_tmp.
            return false;//没有采购订单，也没有数据库表 ord_tmp
        }

        //获取收货申请的新单号
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            // Receipt numbers always use the dated format with sheet type "GO"; there is no probe
            // as in BeforePchPlan.
            try
            {
                //开始取新的收货单号
                getNewBiLLNoNoForbzl("GO", ref jrInnerOrderId, ref jrOrderId);//取申请单的新单号
                debugLog.displayLog("取到的收货管理新单号：" + jrInnerOrderId, "");
                au = au + "  取到的收货管理新单号：" + jrInnerOrderId;
            }
            catch (Exception ep)
            {
                debugLog.displayLog("取收货管理新单号出现异常：" + ep.Message, "");
                throw (new Exception("取收货管理新单号出现异常:" + ep.Message));
            }

            if (jrInnerOrderId.Equals("") || jrOrderId.Equals(""))
            {
                debugLog.displayLog("收货管理生成的新单号为空。。。", "");
                throw (new Exception("收货管理生成的新单号为空。。。"));
            }
            jOrder["jrInnerOrderId"] = jrInnerOrderId;
            jOrder["jrOrderId"] = jrOrderId;
        }

        /// <summary>
        /// Returns true as soon as any result table has a row with at least one column, and false
        /// when the query returns null or no rows.
        /// </summary>
        private bool isZeroBill(string sqlStr)
        {
            bool isZero = false;
            DataSet ds = SqlProcessor.readDataSetDataFromDB(sqlStr, 30);

            if (null == ds)
            {
                return isZero;
            }

            foreach (DataTable dt in ds.Tables)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    foreach (DataColumn dc in dt.Columns)
                    {
                        // The value is cast to string only to read it. A DBNull or a non-string
                        // value throws, and BeforePchPlan's catch rethrows that.
                        string strValue = (string)dr[dc];
                        isZero = true;
                        break;
                    }
                    break;
                }
            }
            return isZero;
        }

        /// <summary>
        /// Undated format: a two-character prefix followed by a counter. The first column of the
        /// last row read is the latest number, and it is incremented and padded to ten digits.
        /// </summary>
        private string getNewBiLLNoNoForbzl_other(string sheetType, ref string innerOrderId, ref string orderId)//sheetType:单据类型(JD=订单,JR=进货,DS=订货)
        {
            string sqlStr = "";
            if (sheetType == "JD")
                sqlStr = "select DAO12 from DAO1 where 1 order by DAO12 desc limit 1";
            else if (sheetType == "GO")//取gopart的sql
                sqlStr = "select DAA15 from DAA1 where 1 order by DAA15 desc limit 1";
            else//取采购计划单的sql
                sqlStr = "select top 1 planid from D_cgPlan order by planid desc";

            // On a null DataSet the method returns "" without touching the ref outputs.
            DataSet ds = SqlProcessor.readDataSetDataFromDB(sqlStr, 30);

            if (null == ds)
            {
                return "";
            }

            string newBillNo = "";

            foreach (DataTable dt in ds.Tables)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    foreach (DataColumn dc in dt.Columns)
                    {
                        newBillNo = (string)dr[dc];//应该只取第一个字段的值
                        break;
                    }
                }
            }
            string lastBillType;
            string lastBillCount;
            lastBillType = "";
            lastBillCount = "";

            // With no existing number, the prefix becomes "YD" and the counter "1", so the first
            // number issued is YD0000000002.
            if (newBillNo.Equals(""))
            {
                lastBillType = "YD";
                lastBillCount = "1";
            }
            else
            {
                // Example: a last number of "YD0000000041" splits into "YD" and "0000000041". The
                // counter becomes 42, so innerOrderId is "YD0000000042" and orderId for JD is
                // "YDJD0000000042".
                lastBillType = newBillNo.Substring(0, 2);
                lastBillCount = newBillNo.Substring(2);//从2位开始直接取
            }

            //直接递增
            int count = int.Parse(lastBillCount);
            count = count + 1;
            lastBillCount = count.ToString().PadLeft(10, '0');


            // orderId differs from innerOrderId only by sheetType inserted after the two-character
            // prefix.
            string strRet = lastBillType + lastBillCount;
            //单号编码
            innerOrderId = lastBillType + lastBillCount;
            //单据号（自然号）
            orderId = lastBillType + sheetType + lastBillCount;

            return strRet;
        }

        //获取新的单号
        private string getNewBiLLNoNoForbzl(string sheetType, ref string innerOrderId, ref string orderId)//sheetType:单据类型(JD=订单,JR=进货,DS=订货)
        {
            // Dated format: a two-character prefix, a yyMMdd date, and a four-digit daily counter.
            // JR has a branch here but not in the undated variant.
            string sqlStr = "";
            if (sheetType == "JD")
                sqlStr = "select DAO12 from DAO1 where 1 order by DAO12 desc limit 1";
            else if (sheetType == "JR")
                sqlStr = "select top 1 orderid from D_cgOrder order by orderid desc";
            else if (sheetType == "GO")//取gopart的sql
                sqlStr = "select DAA15 from DAA1 where 1 order by DAA15 desc limit 1";
            else//取采购计划单的sql
                sqlStr = "select top 1 planid from D_cgPlan order by planid desc";

            DataSet ds = SqlProcessor.readDataSetDataFromDB(sqlStr, 30);

            if (null == ds)
            {
                return "";
            }

            string newBillNo = "";

            foreach (DataTable dt in ds.Tables)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    foreach (DataColumn dc in dt.Columns)
                    {
                        newBillNo = (string)dr[dc];//应该只取第一个字段的值
                        break;
                    }
                }
            }

            string lastBillType;
            string lastBillDate;
            string lastBillCount;

            if (newBillNo.Equals(""))
                newBillNo = "YD" + DateTime.Now.ToString("yyMMdd") + "0000";
            lastBillType = newBillNo.Substring(0, 2);
            // The date is everything between the prefix and the last four characters. For a
            // 12-character number that is exactly six characters.
            lastBillDate = newBillNo.Substring(2, newBillNo.Length - 6);
            lastBillCount = newBillNo.Substring(newBillNo.Length - 4, 4);

            // Example: if the last number is "YD" + today's yyMMdd + "0007", the result ends in
            // "0008". A number from any other day restarts the counter at "0001" with today's
            // date.
            if (DateTime.Now.ToString("yyMMdd") == lastBillDate)
            {
                int count = int.Parse(lastBillCount);
                count = count + 1;
                lastBillCount = count.ToString().PadLeft(4, '0');
            }
            else
            {
                lastBillDate = DateTime.Now.ToString("yyMMdd");
                lastBillCount = "0001";
            }

            // For sheet type GO, orderId becomes prefix + "GO" + date + counter, while
            // innerOrderId omits the sheet type.
            string strRet = lastBillType + lastBillDate + lastBillCount;
            //单号编码
            innerOrderId = lastBillType + lastBillDate + lastBillCount;
            //单据号（自然号）
            orderId = lastBillType + sheetType + lastBillDate + lastBillCount;

            return strRet;
        }


        //访问使用的数据库表信息
        protected override JObject getUsingTable()
        {
            // Names the table, hosreceipt_xianjin, and its time column, paydate, that the base
            // class is told to use.
            JObject jObject = new JObject();
            jObject["UsingTableName"] = "hosreceipt_xianjin";
            jObject["TimeColumnName"] = "paydate";//hosreceipt_xianjin表中的时间列的列名称

            return jObject;
        }

        //获取新产生的药品编码
        protected override string GetSqlforNewDrugCode()
        {
            // Default query when no override is configured: it appends max(itemno)+1 to seven
            // zeros and keeps the last eight characters. For example, a max of 1234 becomes
            // "00000001235", which yields "00001235".
            if (string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForNewDrugCode))
            {
                return "select substr('0000000'||(max(itemno)+1), -8, 8) FROM ITEM_FEIYAOPIN";
            }
            else
            {
                return SysConfigRequest.Instance.SqlStrForNewDrugCode;
            }
        }
    }
}
