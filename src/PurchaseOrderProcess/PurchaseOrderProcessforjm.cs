/*
 * Generates purchase-order, receipt and acceptance numbers for a store database queried with T-SQL
 * TOP syntax, and reports which table and time column it uses. BeforeOrdTmp, BeforePchTrans and
 * BeforePchRejected each call getNewBiLLNoNoForjm with "JD", "JR" or "GO". That method reads the
 * highest existing number from the sheet's table, increments the 4-digit serial when the date part
 * is today's yyMMdd, and otherwise restarts it at 0001. Results go into inherited fields and the
 * order JSON, and an empty result throws. IsEnterPcnPlan answers false.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Data.SqlClient;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforjm : PurchaseOrderProcessBase
    {
       //金蝶没有计划单,采购记录没有计划号，需要封装新单号，同计划保持一致
        public override bool IsEnterPcnPlan(JObject jOrder, bool isPlanCheck, Log debugLog)
        {
            return false;
        }

        /// <summary>
        /// 给采购记录生成新单号
        /// </summary>
        /// <param name="sqlConn"></param>
        /// <param name="sqlCmd"></param>
        /// <param name="jOrder"></param>
        /// <param name="debugLog"></param>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // Takes the "JD" number from HE_POS; the inner id and the order id differ only by
                // the sheet type inserted into the latter.
                getNewBiLLNoNoForjm("JD", ref jdInnerOrderId, ref jdOrderId);
                debugLog.displayLog("取到的采购记录新单号：" + jdInnerOrderId, "");
                au = au + "  取到的采购记录新单号：" + jdInnerOrderId;
            }
            catch (Exception e)
            {
                debugLog.displayLog("取采购记录新单号出现异常：" + e.Message, "");
                throw new Exception("取采购记录新单号出现异常:" + e.Message);
            }
            if (jdInnerOrderId.Equals("") || jdOrderId.Equals(""))
            {
                debugLog.displayLog("采购记录生成的新单号为空。。。", "");
                throw new Exception("采购记录生成的新单号为空。。。");
            }

            jOrder["jdInnerOrderId"] = jdInnerOrderId;
            jOrder["jdOrderId"] = jdOrderId;
        }

        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                //   JR--收货管理的单号生成规则为: 首字母HI+yymmdd+4位流水号
                getNewBiLLNoNoForjm("JR", ref jrInnerOrderId, ref jrOrderId);
                debugLog.displayLog("取到的收货管理新单号：" + jrInnerOrderId, "");
                au = au + "  取到的收货管理新单号：" + jrInnerOrderId;
            }
            catch (Exception e)
            {
                debugLog.displayLog("取收货管理新单号出现异常：" + e.Message, "");
                throw new Exception("取收货管理新单号出现异常:" + e.Message);
            }
            if (jrInnerOrderId.Equals("") || jrOrderId.Equals(""))
            {
                debugLog.displayLog("收货管理生成的新单号为空。。。", "");
                throw new Exception("收货管理生成的新单号为空。。。");
            }

            jOrder["jrInnerOrderId"] = jrInnerOrderId;
            jOrder["jrOrderId"] = jrOrderId;
        }

        public override void BeforePchRejected(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            // The acceptance number is written into the same jr fields and JSON keys that
            // BeforePchTrans uses, replacing any receipt number they held.
            try
            {
                // GO--验收入库的单号规则为：首字母QA－＋yymmdd(8位长度)＋4位流水
                getNewBiLLNoNoForjm("GO", ref jrInnerOrderId, ref jrOrderId);
                debugLog.displayLog("取到的验收入库新单号：" + jrInnerOrderId, "");
                au = au + "  取到的验收入库新单号：" + jrInnerOrderId;
            }
            catch (Exception e)
            {
                debugLog.displayLog("取验收入库新单号出现异常：" + e.Message, "");
                throw new Exception("取验收入库新单号出现异常:" + e.Message);
            }
            if (jrInnerOrderId.Equals("") || jrOrderId.Equals(""))
            {
                debugLog.displayLog("验收入库生成的新单号为空。。。", "");
                throw new Exception("验收入库生成的新单号为空。。。");
            }

            jOrder["jrInnerOrderId"] = jrInnerOrderId;
            jOrder["jrOrderId"] = jrOrderId;
        }


        /// <summary>
        /// Returns the table name de_ka and the time column ka_dd under the keys UsingTableName and
        /// TimeColumnName.
        /// </summary>
        protected override JObject getUsingTable()
        {
            JObject usingTable = new JObject();
            usingTable["UsingTableName"] = "de_ka";
            usingTable["TimeColumnName"] = "ka_dd";
              return usingTable;
        }

        
        #region override父类方法

        /// <summary>
        /// 获取商品编号的检索条件sql语句
        /// </summary>
        /// <returns>返回获取商品编号的条件</returns>
        protected override string GetSqlforNewDrugCode()
        {
            string sqlStr = SysConfigRequest.Instance.SqlStrForNewDrugCode;
            // IsNullOrWhiteSpace treats a null or blank setting as absent as well.
            if (string.IsNullOrWhiteSpace(sqlStr))
            {
                // The default takes the largest numeric prd_no, adds one and casts it back to
                // varchar with no padding, so a maximum of "00120" yields "121".
                sqlStr = "select cast(max(cast(prd_no as numeric))+1 as varchar)   from prdt where ISNUMERIC(prd_no)=1";
            }

            return sqlStr;
        }
        #endregion

        #region 金蝶并发控制相关函数

        /// <summary>
        /// 根据单据类型获取一个新单据号,金蝶的并发会话使用的单号都不一样
        /// </summary>
        /// <param name="sheetType">PP-计划,JD-采购（药店只有这两张）,JR-采购记录,GO-验收入库</param>
        /// <returns></returns>
        private string getNewBiLLNoNoForjm(string sheetType, ref string innerOrderId, ref string orderId)
        {
            // Each type reads the highest existing number, in string order, from its own table;
            // "PP" and any unknown type read D_cgPlan.
            string sqlStr = "";
            if (sheetType == "JR")
            {
                sqlStr = "select top 1 PI_NO from HE_SPOS order by PI_NO desc";
            }
            else if (sheetType == "JD")
            {
                sqlStr = "select top 1 PO_NO from HE_POS order by PO_NO desc";
            }
            else if (sheetType == "GO")
            {
                sqlStr = "select top 1 QA_NO from HE_QUE_CHK order by QA_NO desc";
            }
            else
            {
                sqlStr = "select top 1 planid from D_cgPlan order by planid desc";
            }


           

            DataSet ds = SqlProcessor.readDataSetDataFromDB(sqlStr, 30);
            if (ds == null)
            {
                return "";
            }

            //读取采购记录的订单号
            string orderIdTemp = "";
            foreach (DataTable dt in ds.Tables)
            {
                foreach (DataRow row in dt.Rows)
                {
                    foreach (DataColumn column in dt.Columns)
                    {
                        // The first column of the last row read is used; DBNull or non-string
                        // values make the cast throw.
                        orderIdTemp = (string)row[column];
                        break;
                    }

                }
            }

            // Splits the number into a 2-character prefix, a middle date part and a 4-digit
            // serial; when no row was found, the empty string makes Substring throw, which the
            // callers rethrow. Example: "XX" + today's yyMMdd + "0007" gives the inner id "XX" +
            // today + "0008", and for "JR" the order id "XXJR" + today + "0008".
            string prestr = orderIdTemp.Substring(0, 2);
            string querystr = orderIdTemp.Substring(2, orderIdTemp.Length - 6);
            string datestr = orderIdTemp.Substring(orderIdTemp.Length - 4, 4);
            if (DateTime.Now.ToString("yyMMdd") == querystr)
            {
                int num = int.Parse(datestr);
                num++;
                // A serial of 9999 becomes 10000, so the number gains a digit.
                datestr = num.ToString().PadLeft(4, '0');
            }
            else
            {
                // Any other middle part restarts the serial at 0001 under today's yyMMdd.
                datestr = "0001";
                querystr = DateTime.Now.ToString("yyMMdd");
            }
            string newOrderIdTemp = prestr + querystr + datestr;

            innerOrderId = prestr + querystr + datestr;
            
            orderId = prestr +sheetType+ querystr + datestr;

            return newOrderIdTemp;
        }

        #endregion
    }

}
