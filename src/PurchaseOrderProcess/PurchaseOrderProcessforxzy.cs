/*
 * Adapts the base purchase-order process to a store whose receipt numbers are generated in code.
 * Before the temp-order step, BeforeOrdTmp sets jOrder["jOrder"] from a configured query and
 * jOrder["jeOrder"] to a new GUID. BeforePchTrans reads the newest DAA15 value and continues its
 * daily counter. It stores the result in the inherited jrInnerOrderId and jrOrderId fields and
 * then copies them into the order. Two numbering helpers share the same lookup but produce
 * different formats, and isZeroBill reports whether a query returns any row.
 */
using System;
using System.Linq;

using System.Data;
using System.Data.Common;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

using MySql.Data.MySqlClient;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforxzy : PurchaseOrderProcessBase
    {
        /// <summary>
        /// A new receipt number is appended on every BeforePchTrans call, so this text grows over
        /// the lifetime of the instance.
        /// </summary>
        private string sOutput = "";

        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            //pch单id获取
            try
            {
                // The configured SqlStrForUpdatePchShtOtherItem is filled from jOrder and run on
                // the caller's command.
                string tempSql = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem, jOrder, null, "获取采购计划NO");
                string cyOrderNo = GetResultStrinFormSQL(tempSql, sqlCmd);
                if (!string.IsNullOrEmpty(cyOrderNo))
                {
                    debugLog.displayLog("取到采购订单No为:" + cyOrderNo, "");
                    jOrder["jOrder"] = cyOrderNo;
                }
                else
                {
                    // This exception is caught just below and rethrown with the 取采购订单No出错 prefix,
                    // so the final message contains both texts.
                    throw new Exception("取到采购订单No为空");
                }
            }
            catch (Exception e)
            {
                throw new Exception("取采购订单No出错,错误为: " + e.Message.ToString());
            }

            try
            {
                // Format "B" wraps the hyphenated GUID in braces, and ToUpper makes the hex digits
                // uppercase: {XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX}.
                string tempSql = Guid.NewGuid().ToString("B").ToUpper();
                jOrder["jeOrder"] = tempSql;
            }
            catch (Exception e)
            {
                throw new Exception("guid生成错误,错误为: " + e.Message.ToString());
            }      
        }

        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            //取新单号
            try
           {
                // GO selects the DAA1 query. The results land in the inherited fields
                // jrInnerOrderId and jrOrderId, which keep their previous values when the lookup
                // returns no DataSet.
                getNewBiLLNoNoForbzl("GO", ref jrInnerOrderId, ref jrOrderId);
                debugLog.displayLog("取到的收货管理新单号：" + jrInnerOrderId, "");
                sOutput = sOutput + "  取到的收货管理新单号：" + jrInnerOrderId;
            }
            catch (Exception ec)
            {
                debugLog.displayLog("取收货管理新单号出现异常：" + ec.Message, "");
                throw new Exception("取收货管理新单号出现异常:" + ec.Message);
            }
            // An empty value in either field aborts the order with an exception.
            if (jrInnerOrderId.Equals("") || jrOrderId.Equals(""))
            {
                debugLog.displayLog("收货管理生成的新单号为空。。。", "");
                throw new Exception("收货管理生成的新单号为空。。。");
            }
            jOrder["jrInnerOrderId"] = jrInnerOrderId;
            jOrder["jrOrderId"] = jrOrderId;
        }

        //历史记录查询使用的表
        protected override JObject getUsingTable()
        {
            return new JObject()
                                {
                                        { "UsingTableName" , "saledetail" },
                                        { "TimeColumnName" , "createtime"}
                        };
        }

        protected override string GetSqlforNewDrugCode()
        {
            string tempStr = SysConfigRequest.Instance.SqlStrForNewDrugCode;
            if (string.IsNullOrWhiteSpace(tempStr))
            {
                // The default query takes category code sortId_2, padded with zeros or cut to 4
                // characters, then appends the 5th to 7th characters of the category's highest
                // goodno plus one, or 001 when the category has no goods. For example, typeno 1203
                // with a highest goodno of 1203041 gives 1203042, and an empty category gives
                // 1203001.
                tempStr = "select left('VAL_sortId_2'+'0000',4)+isnull(right('000'+cast(substring((select cast(cast (max(goodno) as varchar )+1 as varchar) from goods where typeno='VAL_sortId_2'),5,3)as varchar),3),'001')";
            }
            return tempStr;
        }

        /// <summary>
        /// Returns true as soon as any result table has a row. Only the first column of each
        /// table's first row is read, and it is cast to string, so a non-string value such as a
        /// number or DBNull throws.
        /// </summary>
        private bool isZeroBill(string sqlStr)
        {
            bool isZeroBill = false;
            DataSet tempDataSet = SqlProcessor.readDataSetDataFromDB(sqlStr, 30);
            if (tempDataSet == null)
            {
                return isZeroBill;
            }


            foreach (DataTable dt in tempDataSet.Tables)
            {
                foreach (DataRow row in dt.Rows)
                {
                    foreach (DataColumn col in dt.Columns)
                    {
                        string v = (string)row[col];
                        isZeroBill = true;
                        break;
                    }
                    break;
                }
            }
            return isZeroBill;
        }
        /// <summary>
        /// Counter-only variant: the last number is split into a 2-character prefix and a numeric
        /// rest, which is incremented and padded to 10 digits. AB0000000041 gives AB0000000042,
        /// with orderId AB + sheetType + 0000000042. With no previous number, the start value 1 is
        /// also incremented, giving YD0000000002.
        /// </summary>
        private string getNewBiLLNoNoForbzl_other(string sheetType, ref string innerOrderId, ref string orderId)
        {
            //-------获取进货单号-------------
            string sheetNoSql = "";
            if (sheetType == "JR")
            {
                sheetNoSql = "select top 1 goodinno from goodin order by goodinno desc";
            }
            else if (sheetType == "GO")
            {
                sheetNoSql = "select DAA15 from DAA1 where 1 order by DAA15 desc limit 1";
            }
            else
            {
                sheetNoSql = "select top 1 planid from D_cgPlan order by planid desc";
            }

            //执行单据生成语句,获得返回值
            DataSet tempDataSet = SqlProcessor.readDataSetDataFromDB(sheetNoSql, 30);
            if (tempDataSet == null)
            {
                return "";
            }
            string lastSheetNo = "";

            //单据数据集解析
            foreach (DataTable dt in tempDataSet.Tables)
            {
                // Each row overwrites lastSheetNo with its first column, so the last row read
                // wins; the queries ask for a single row.
                foreach (DataRow row in dt.Rows)
                {
                    foreach (DataColumn col in dt.Columns)
                    {
                        lastSheetNo = (string)row[col];
                        break;
                    }
                }
            }

            string flagStr;
            string curSheetId;
            int autoNo;
            if (lastSheetNo.Equals(""))
            {
                flagStr = "YD";
                curSheetId = "1";
            }
            else
            {
                flagStr = lastSheetNo.Substring(0, 2);
                curSheetId = lastSheetNo.Substring(2);
            }
            autoNo = int.Parse(curSheetId);
            autoNo++;
            curSheetId = autoNo.ToString().PadLeft(10, '0');

            string sheetNO = flagStr + curSheetId;
            innerOrderId = flagStr + curSheetId;
            orderId = flagStr + sheetType + curSheetId;
            return sheetNO;
        }

        /// <summary>
        /// Date-based variant: a 2-character prefix, a yyMMdd part and a 4-digit daily counter. It
        /// reads through SqlProcessor.readDataSetDataFromDB, not through a caller's command. YD +
        /// today's yyMMdd + 0009 is followed by counter 0010. When the stored date differs from
        /// today, or nothing is stored, the counter restarts at 0001 under today's date, and the
        /// prefix YD is used if nothing was found. orderId inserts sheetType after the prefix, for
        /// example YDGO + date + counter.
        /// </summary>
        private string getNewBiLLNoNoForbzl(string sheetType, ref string innerOrderId, ref string orderId)
        {
            //-------获取进货单号-------------
            string sheetNoSql = "";
            if (sheetType == "JR")
            {
                sheetNoSql = "select top 1 goodinno from goodin order by goodinno desc";
            }
            else if (sheetType == "GO")
            {
                // The GO query uses LIMIT syntax, while the other types use TOP.
                sheetNoSql = "select DAA15 from DAA1 where 1 order by DAA15 desc limit 1";
            }
            else
            {
                sheetNoSql = "select top 1 planid from D_cgPlan order by planid desc";
            }

            //执行单据生成语句,获得返回值
            DataSet tempDataSet = SqlProcessor.readDataSetDataFromDB(sheetNoSql, 30);
            // A null DataSet returns "" before the ref arguments are assigned, so the caller's
            // values are kept.
            if (tempDataSet == null)
            {
                return "";
            }
            string lastSheetNo = "";

            //单据数据集解析
            foreach (DataTable dt in tempDataSet.Tables)
            {
                foreach (DataRow row in dt.Rows)
                {
                    foreach (DataColumn col in dt.Columns)
                    {
                        lastSheetNo = (string)row[col];
                        break;
                    }
                }
            }
            string flagStr = lastSheetNo.Equals("") ? "YD" : lastSheetNo.Substring(0, 2);
            // The middle part runs from index 2 to four characters before the end, so a
            // 12-character number yields its 6-digit date. A value shorter than 6 characters makes
            // Substring throw.
            string lastSheetId = lastSheetNo.Equals("") ? "" : lastSheetNo.Substring(2, lastSheetNo.Length-6);
            string curSheetId = lastSheetNo.Equals("") ? "0000" : lastSheetNo.Substring(lastSheetNo.Length - 4, 4);
            // The comparison uses the local clock, so the counter resets with the first number of
            // each local day.
            if (DateTime.Now.ToString("yyMMdd") == lastSheetId)
            {
                //当前时间和上次使用时间匹配,递增
                int autoNo = int.Parse(curSheetId);
                autoNo++;
                curSheetId = autoNo.ToString().PadLeft(4, '0');
            }
            else
            {
                lastSheetId = DateTime.Now.ToString("yyMMdd");
                curSheetId = "0001";
            }

            string sheetNO = flagStr + lastSheetId + curSheetId;
            innerOrderId = flagStr + lastSheetId + curSheetId;
            orderId = flagStr + sheetType + lastSheetId + curSheetId;
            return sheetNO;
        }
    }

}
