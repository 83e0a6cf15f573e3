/*
 * Supplies purchase-order numbering for a SQL Server database that keeps its counters in a setup
 * table keyed by name. BeforePchPlan writes the order-plan number and two ID counters into the
 * order JSON. BeforeOrdTmp calls getNewBillNoNo, which reads a receipt number and five counters
 * into retValuesMap. It copies those into the order, then prices each detail line from price
 * batches or the drug table to fill saleTotal. The counters are read here but never advanced.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforyp2 : PurchaseOrderProcessBase
    {
        /// <summary>
        /// Returns the configured SqlStrForUpdatePchShtDetail as the new-drug-code query.
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            return SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
        }
        public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // The number is the year times 1000000 plus the counter stored under this year's
                // key; for example, counter 42 gives a number ending in 000042. The query runs
                // once to test for a row and again to read it.
                if (!GetResultStrinFormSQL("select DATEPART(yyyy,getdate())*1000000+retvalue as 订货单号 from setup where key_name =cast(DATEPART(yyyy,getdate()) as nvarchar)+'订货单号'", sqlCmd).ToString().Equals(""))
                {
                    jOrder["retvalue_dhdh"] = int.Parse(GetResultStrinFormSQL("select DATEPART(yyyy,getdate())*1000000+retvalue as 订货单号 from setup where key_name =cast(DATEPART(yyyy,getdate()) as nvarchar)+'订货单号'", sqlCmd));
                }
                else
                {
                    // Without a row for this year, numbering starts at year*1000000+1.
                    jOrder["retvalue_dhdh"] = int.Parse(GetResultStrinFormSQL("select DATEPART(yyyy,getdate())*1000000+1", sqlCmd));
                }
                // Both ID counters must exist and parse as int; otherwise int.Parse throws and the
                // catch rethrows with the message.
                jOrder["retvalue_dhdid"] = int.Parse(GetResultStrinFormSQL("select  retvalue from setup where key_name ='订货单ID'", sqlCmd));
                jOrder["retvalue_dhdmxid"] = int.Parse(GetResultStrinFormSQL("select  retvalue from setup where key_name ='订货单明细ID'", sqlCmd));
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取采购计划新单号出现异常：" + ex.Message);
                throw new Exception("取采购计划新单号出现异常:" + ex.Message);
            }
            debugLog.displayLog("取得订货计划单号：" + jOrder["retvalue_dhdh"].ToString());
        }
        /// <summary>
        /// 根据表名查询单据编号
        /// </summary>
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                // Fills retValuesMap with the receipt number and five counters read from setup.
                getNewBillNoNo("JD", ref jdInnerOrderId, ref jdOrderId, sqlConn, sqlCmd, debugLog, ref retValuesMap);
                debugLog.displayLog("取到的采购记录新单号：" + retValuesMap["retvalue_jhdh"].ToString());
                au += "  取到的采购记录新单号：" + retValuesMap["retvalue_jhdh"].ToString();
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取采购记录新单号出现异常：" + ex.Message);
                throw new Exception("取采购记录新单号出现异常:" + ex.Message);
            }
            // billYMD stays 0 when the configured number query returns nothing, and that case is
            // rejected here.
            if (retValuesMap["retvalue_jhdh"] == 0 || retValuesMap["retvalue_jhdid"].Equals(""))
            {
                debugLog.displayLog("采购记录生成的新单号为空。。。");
                throw new Exception("采购记录生成的新单号为空。。。");
            }
            // The six values are copied into the order under the same keys.
            jOrder["retvalue_jhdh"] = retValuesMap["retvalue_jhdh"];
            jOrder["retvalue_jhdid"] = retValuesMap["retvalue_jhdid"];
            jOrder["retvalue_ysyfzid"] = retValuesMap["retvalue_ysyfzid"];
            jOrder["retvalue_jhdmxid"] = retValuesMap["retvalue_jhdmxid"];
            jOrder["retvalue_ypzid"] = retValuesMap["retvalue_ypzid"];
            jOrder["retvalue_jgpcid"] = retValuesMap["retvalue_jgpcid"];
            double total = 0;
            JArray detailsTeml = (JArray)jOrder["details"];
            int itemLength = detailsTeml.Count();
            string drugIdTemp = "";
            string priceTemp = "";
            for (int i = 0; i < itemLength; i++)
            {
                drugIdTemp = (string)detailsTeml[i]["drugCode"];//明细的药品Id
                priceTemp = "";
                // Lines after the first one with an empty drugCode are neither priced nor added to
                // saleTotal.
                if (drugIdTemp.Equals(""))
                {
                    break;
                }
                long drugIdNum;
                // Only a drugCode that parses as a long is queried, and the parsed number, not the
                // raw text, is formatted into the SQL.
                bool drugIdValid = long.TryParse(drugIdTemp, out drugIdNum);
                //取最近的价格
                if (drugIdValid)
                {
                    // Takes the retail price of the newest price batch that has a positive price.
                    priceTemp = GetResultStrinFormSQL(string.Format("SELECT TOP(1) 零售价 FROM  价格批次 WHERE 零售价>0 AND 药品ID ={0} ORDER BY 价格批次ID DESC", drugIdNum), sqlCmd);
                }
                if (!priceTemp.Equals(""))
                {
                    detailsTeml[i]["salePrice"] = Convert.ToDouble(priceTemp);
                }
                else
                {
                    detailsTeml[i]["salePrice"] = 0;
                }
                // With no batch price, this falls back to the drug's own retail price if that is
                // positive; otherwise the line stays at 0.
                if ((double)detailsTeml[i]["salePrice"] == 0 && drugIdValid)
                {
                    //取药品零售价
                    priceTemp = GetResultStrinFormSQL(string.Format("select 零售价 from 药品 where 零售价>0 AND 药品ID ={0} ", drugIdNum), sqlCmd);
                    if (!string.IsNullOrEmpty(priceTemp) && Convert.ToDouble(priceTemp) > 0)
                    {
                        detailsTeml[i]["salePrice"] = Convert.ToDouble(priceTemp);
                    }
                }
                // Example: salePrice 12.5 and qty 4 add 50 to the total; qty must convert to
                // double.
                total += (double)detailsTeml[i]["salePrice"] * (double)detailsTeml[i]["qty"];
            }
            jOrder["saleTotal"] = total;
        }
        /// <summary>
        /// Holds the values from the last getNewBillNoNo call; each call replaces the whole
        /// dictionary.
        /// </summary>
        Dictionary<string, int> retValuesMap = new Dictionary<string, int>();
        /// <summary>
        /// Reads the current number and counters for a sheet type from setup. Only JD has queries;
        /// other types are logged and leave them empty. The number query comes from
        /// SqlStrForInsertPchShtOtherItem and runs twice when it returns a value.
        /// </summary>
        private void getNewBillNoNo(string sheetType, ref string innerOrderId, ref string orderId, IDbConnection sqlConn, IDbCommand sqlCmd, Log debugLog, ref Dictionary<string, int> retValuesMap)
        {
            string sql_nooOry = "";
            string sqlfor1 = "";//单据ID
            string sqlfor2 = "";//单据明细ID
            string sqlfor3 = "";//药品帐ID
            string sqlfor5 = "";//价格批次ID
            string sqlfor6 = "";//应收应付账ID
            Dictionary<string, int> newValues = new Dictionary<string, int>();

            if (sheetType == "JD")
            {
                sql_nooOry = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
                sqlfor1 = "select  retvalue from setup where key_name ='进货单ID'";
                sqlfor2 = "select  retvalue from setup where key_name ='进货单明细ID'";
                sqlfor3 = "select  retvalue from setup where key_name ='药品帐ID'";
                sqlfor5 = "select  retvalue from setup where key_name ='价格批次ID'";
                sqlfor6 = "select  retvalue from setup where key_name ='应收应付帐ID'";
            }
            else
            {
                debugLog.displayLog("sheetType=" + sheetType + " 不存在，不处理");
            }
            int billYMD = 0;
            if (!GetResultStrinFormSQL(sql_nooOry, sqlCmd).ToString().Equals(""))
            {
                billYMD = int.Parse(GetResultStrinFormSQL(sql_nooOry, sqlCmd));
            }
            // Each counter must parse as int, or the call throws before retValuesMap is replaced.
            int billID = int.Parse(GetResultStrinFormSQL(sqlfor1, sqlCmd));
            int sheetLineId = int.Parse(GetResultStrinFormSQL(sqlfor2, sqlCmd));
            int goodsAccID = int.Parse(GetResultStrinFormSQL(sqlfor3, sqlCmd));
            int priceBatchID = int.Parse(GetResultStrinFormSQL(sqlfor5, sqlCmd));
            int supAccID = int.Parse(GetResultStrinFormSQL(sqlfor6, sqlCmd));
            newValues.Add("retvalue_jhdh", billYMD);
            newValues.Add("retvalue_jhdid", billID);
            newValues.Add("retvalue_jhdmxid", sheetLineId);
            newValues.Add("retvalue_ypzid", goodsAccID);
            newValues.Add("retvalue_jgpcid", priceBatchID);
            newValues.Add("retvalue_ysyfzid", supAccID);
            retValuesMap = newValues;
        }
        /// <summary>
        /// Returns the sales table name and its time column as a JObject.
        /// </summary>
        protected override JObject getUsingTable()
        {
            return new JObject() { { "UsingTableName", "销售单" }, { "TimeColumnName", "开票日期" } };
        }

    }
}
