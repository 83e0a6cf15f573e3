/*
 * Customizes purchase-order processing for a backend that keeps its id counters in a setup table.
 * Before the order is staged, BeforeOrdTmp reads six counter values through getNewBillNoNo and
 * stores them in the retValuesMap field. It then copies them onto jOrder, looks up a retail price
 * for each detail line and writes the quantity-weighted total to jOrder['saleTotal'].
 * getNewBillNoNo has to run first, because the checks and copies read keys that only it adds to
 * the map. The other overrides return the configured product-code query and the sales table with
 * its date column.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace StoreManager.PurchaseOrderProcess
{
    /// <summary>
    /// 一品十全访问接口公共方法类
    /// </summary>
    class PurchaseOrderProcessforypsq: PurchaseOrderProcessBase 
    {
        /// <summary>
        /// 采购出库sql
        /// </summary>
        /// <returns></returns>
        protected override string GetSqlforNewDrugCode()
        {
            // Returns the SqlStrForUpdatePchShtDetail setting as the product-code query, with no
            // built-in fallback.
            return SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
        }

        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            
            //取采购新单号-云数一品十全
                //1.取进货单相关单号

                try
                {
                    // jdInnerOrderId and jdOrderId are passed by ref, but getNewBillNoNo leaves
                    // them unchanged; the results arrive only through retValuesMap, which here is
                    // the field itself.
                    getNewBillNoNo("JD", ref jdInnerOrderId, ref jdOrderId, sqlConn, sqlCmd, debugLog, ref retValuesMap);
                    // The dictionary indexer throws if the key is absent, and the catch below
                    // turns that into the order-number error.
                    debugLog.displayLog("取到的采购记录新单号："+retValuesMap["retvalue_jhdh"].ToString(), "");
                    // au is appended to and never reset here, so repeated calls keep adding text.
                    au = au + "  取到的采购记录新单号：" + retValuesMap["retvalue_jhdh"].ToString();
                }
                catch (Exception ex)
                {
                    // The message is logged before it is rethrown, so the log still shows it if a
                    // caller swallows the exception.
                    debugLog.displayLog("取采购记录新单号出现异常："+ex.Message, "");
                    throw new Exception("取采购记录新单号出现异常:"+ex.Message);
                }

                //检查新单号
                if (retValuesMap["retvalue_jhdh"].Equals("") || retValuesMap["retvalue_jhdid"].Equals(""))
                {
                    debugLog.displayLog("采购记录生成的新单号为空。。。", "");
                    throw new Exception("采购记录生成的新单号为空。。。");
                }
                // Copies all six counters onto jOrder as integer tokens under the same key names.
                jOrder["retvalue_jhdh"] = retValuesMap["retvalue_jhdh"];
                jOrder["retvalue_jhdid"] = retValuesMap["retvalue_jhdid"];
                jOrder["retvalue_ysyfzid"] = retValuesMap["retvalue_ysyfzid"];
                jOrder["retvalue_jhdmxid"] = retValuesMap["retvalue_jhdmxid"];
                jOrder["retvalue_ypzid"] = retValuesMap["retvalue_ypzid"];
                jOrder["retvalue_jgpcid"] = retValuesMap["retvalue_jgpcid"];

            //取采购新单号-云数一品十全，完
                //商品零售价
                double total = 0;
                // A missing details key makes the cast yield null and Count() throw; each entry is
                // read for drugCode and qty.
                JArray jArray = (JArray)jOrder["details"];
                int Count = jArray.Count();
                string drug_ID = "";
                string salePrice="";
                for (int i = 0; i < Count; i++)
                {
                    drug_ID = (string)jArray[i]["drugCode"];
                    salePrice = "";
                    // An empty drugCode ends the loop, so that line and every later line are
                    // neither priced nor added to the total.
                    if (drug_ID.Equals(""))
                    {
                        break;
                    }

                    long drugIdValue;
                    // A non-numeric code gets price 0 and is left out of the total; only a parsed
                    // long is formatted into the two queries below.
                    if (!long.TryParse(drug_ID, out drugIdValue))
                    {
                        jArray[i]["salePrice"] = 0;
                        continue;
                    }

                    // The first choice is the positive retail price of the newest price batch,
                    // meaning the highest batch id for this drug.
                    salePrice = GetResultStrinFormSQL(string.Format("SELECT TOP 1 零售价 FROM  价格批次 WHERE 零售价>0 AND 药品ID ={0} ORDER BY 价格批次ID DESC", drugIdValue), sqlCmd);
                    if (!salePrice.Equals(""))
                    {
                        jArray[i]["salePrice"] = Convert.ToDouble(salePrice);
                    }
                    else
                    {
                        jArray[i]["salePrice"] = 0;
                    }

                    // Falls back to the drug table's retail price when the batch gave nothing or
                    // 0; if that is not positive either, the line stays at 0.
                    if ((double)jArray[i]["salePrice"]==0)
                    {
                        salePrice = GetResultStrinFormSQL(string.Format("select 零售价 from 药品 where 零售价>0 AND 药品ID ={0} ", drugIdValue), sqlCmd);
                        if(!(string.IsNullOrEmpty(salePrice))&&Convert.ToDouble(salePrice)>0)
                        {
                            jArray[i]["salePrice"] = Convert.ToDouble(salePrice);
                        }
                        
                    }
                    // Adds price × qty, e.g. no batch price, a drug price of '12.5' and qty 2 adds
                    // 25; a missing qty makes the cast throw.
                    total += (double)jArray[i]["salePrice"] * (double)jArray[i]["qty"];
                }

                // saleTotal covers only the lines reached before an empty drugCode, e.g. 12.5×2 +
                // 3×4 = 37.
                jOrder["saleTotal"] = total;
        }


        /// <summary>
        /// Holds the counters from the most recent getNewBillNoNo call; each call replaces the map
        /// instead of merging into it.
        /// </summary>
        private 
            Dictionary<string, int> retValuesMap = new Dictionary<string, int>();
        /// <summary>
        /// 获取新采购单号 
        /// </summary>
        /// <param name="sheetType">采购单类型,默认为“JD”，进货单号，方便后续使用。。。暂时只取进货单号信息</param>
        /// <param name="innerOrderId">取回的单号信息</param>
        /// <param name="orderId"></param>
        /// <param name="retValuesMap"></param>
        private void getNewBillNoNo(string sheetType, ref string innerOrderId, ref string orderId, IDbConnection sqlConn, IDbCommand sqlCmd, Log debugLog, ref Dictionary<string, int> retValuesMap)
        {
            // Only sheetType 'JD' sets the six queries; any other type logs a note and leaves them
            // as empty strings, which are still run below.
            string sqlstr = "";
            string sqlstr_djh = "";
            string sqlstr_djmxid = "";
            string sqlstr_ypzid = "";
            string sqlstr_pcid = "";
            string sqlstr_ysyfz = "";
            Dictionary<string, int> newValuesMap = new Dictionary<string, int>();

            //设置不同类型采购单的单号查询SQL 语句
            if (sheetType == "JD")
            {
                // The order-number query comes from configuration, while the other five read
                // counters by key name from the setup table.
                sqlstr = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
                sqlstr_djh = "select  retvalue from setup where key_name ='进货单ID'";
                sqlstr_djmxid = "select  retvalue from setup where key_name ='进货单明细ID'";
                sqlstr_ypzid = "select  retvalue from setup where key_name ='药品帐ID'";
                sqlstr_pcid = "select  retvalue from setup where key_name ='价格批次ID'";
                sqlstr_ysyfz = "select  retvalue from setup where key_name ='应收应付帐ID'";
            }
            else
            {
                debugLog.displayLog("sheetType="+sheetType+" 不存在，不处理", "");
            }
            
            //获取单号信息

            //先取得进货单相关单号
            int retInt = 0;
            // An empty order-number result leaves retInt at 0; a non-empty one is fetched by
            // running the same query a second time before parsing.
            if(!GetResultStrinFormSQL(sqlstr, sqlCmd).ToString().Equals(""))
            {
                retInt = int.Parse(GetResultStrinFormSQL(sqlstr, sqlCmd));
            }
            // These five values are parsed with no fallback, so an empty or non-numeric result
            // throws, and BeforeOrdTmp reports it as the order-number error.
            int retInt_Jhdid = int.Parse(GetResultStrinFormSQL(sqlstr_djh, sqlCmd));
            int retInt_Jhdmxid = int.Parse(GetResultStrinFormSQL(sqlstr_djmxid, sqlCmd));
            int retInt_Ypzid = int.Parse(GetResultStrinFormSQL(sqlstr_ypzid, sqlCmd));
            int retInt_Jgpcid = int.Parse(GetResultStrinFormSQL(sqlstr_pcid, sqlCmd));
            int retInt_Ysyfzid = int.Parse(GetResultStrinFormSQL(sqlstr_ysyfz, sqlCmd));

            // Add would throw on a duplicate key, but the map is new on every call, so each key is
            // added once.
            newValuesMap.Add("retvalue_jhdh", retInt);
            newValuesMap.Add("retvalue_jhdid", retInt_Jhdid);
            newValuesMap.Add("retvalue_jhdmxid", retInt_Jhdmxid);
            newValuesMap.Add("retvalue_ypzid", retInt_Ypzid);
            newValuesMap.Add("retvalue_jgpcid", retInt_Jgpcid);
            newValuesMap.Add("retvalue_ysyfzid", retInt_Ysyfzid);

            // Assigning through the ref parameter replaces the caller's map; because BeforeOrdTmp
            // passes the field, the field now holds this map.
            retValuesMap = newValuesMap;
        }
        /// <summary>
        /// 获取sales表信息
        /// </summary>
        /// <returns></returns>
        protected override JObject getUsingTable()
        {
            // Names the sales table and its date column.
            return new JObject() {
                { "UsingTableName", "销售单" },
                { "TimeColumnName", "销售日期" }
            };
        }
    }
}
