/*
 * Reserves new purchase record numbers from the database and prices each order line before the
 * order-template step. getNewBillNoNo runs a configured statement plus five setup-table lookups
 * and parses each result to an int. It then replaces the retValuesMap field with a fresh
 * dictionary. BeforeOrdTmp copies the six values into the order JSON, looks up a retail price for
 * each detail line and stores the quantity-weighted sum as saleTotal.
 */
using System;
using System.Data;
using MySql.Data.MySqlClient;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.SqlClient;

namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforyp : PurchaseOrderProcessBase
    {
        /// <summary>
        /// getNewBillNoNo replaces this dictionary wholesale, so it only holds the values from the
        /// latest call.
        /// </summary>
        Dictionary<string, int> retValuesMap = new Dictionary<string, int>();
        protected override string GetSqlforNewDrugCode()
        {
            return SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
        }
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                this.getNewBillNoNo("JD", ref jdInnerOrderId, ref jdOrderId, sqlConn, sqlCmd, debugLog, ref retValuesMap);

                debugLog.displayLog("取到的采购记录新单号：" + retValuesMap["retvalue_jhdh"].ToString(), "");
                au += "  取到的采购记录新单号：" + retValuesMap["retvalue_jhdh"].ToString();
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取采购记录新单号出现异常：" + ex.Message, "");
                throw new Exception("取采购记录新单号出现异常:" + ex.Message);
            }

            // retvalue_jhdh is 0 when the configured statement returned an empty string, and that
            // aborts the step before jOrder is changed.
            if (retValuesMap["retvalue_jhdh"] == 0 || retValuesMap["retvalue_jhdid"].Equals(""))
            {
                debugLog.displayLog("采购记录生成的新单号为空。。。", "");
                throw new Exception("采购记录生成的新单号为空。。。");
            }
            jOrder["retvalue_jhdh"] = retValuesMap["retvalue_jhdh"];
            jOrder["retvalue_jhdid"] = retValuesMap["retvalue_jhdid"];
            jOrder["retvalue_ysyfzid"] = retValuesMap["retvalue_ysyfzid"];
            jOrder["retvalue_jhdmxid"] = retValuesMap["retvalue_jhdmxid"];
            jOrder["retvalue_ypzid"] = retValuesMap["retvalue_ypzid"];
            jOrder["retvalue_jgpcid"] = retValuesMap["retvalue_jgpcid"];

            double sumsaleTotal = 0;
            JArray detailArray = (JArray)jOrder["details"];
            int detailcount = detailArray.Count();
            string tmpdrugcode = "";
            string tmpSalePrice = "";
            // saleTotal is the sum of salePrice times qty over the lines. Example: lines priced
            // 12.5 with qty 2 and 3.0 with qty 4 give 25 + 12 = 37.
            for (int j = 0; j < detailcount; j++)
            {
                tmpdrugcode = (String)detailArray[j]["drugCode"];
                tmpSalePrice = "";
                if (tmpdrugcode.Equals(""))
                {
                    // The first line with an empty drug code ends the loop. That line and every
                    // later line are left out of saleTotal and keep their incoming salePrice.
                    break;
                }
                // Takes the retail price from the newest price batch (highest 价格批次ID) with a
                // positive price. Doubling single quotes keeps the drug code inside the SQL
                // literal.
                tmpSalePrice = GetResultStrinFormSQL(string.Format("SELECT TOP(1) 零售价 FROM  价格批次 WHERE 零售价>0 AND 药品ID ='{0}' ORDER BY 价格批次ID DESC", tmpdrugcode.Replace("'", "''")), sqlCmd);
                if (!tmpSalePrice.Equals(""))
                {
                    detailArray[j]["salePrice"] = Convert.ToDouble(tmpSalePrice);
                }
                else
                {
                    detailArray[j]["salePrice"] = 0;
                }
                // With no positive batch price, falls back to the drug's own retail price. If that
                // is missing too, salePrice stays 0 and the line adds nothing to the total.
                if ((double)detailArray[j]["salePrice"] == 0)
                {
                    tmpSalePrice = GetResultStrinFormSQL(string.Format("select 零售价 from 药品 where 零售价>0 AND 药品ID ='{0}' ", tmpdrugcode.Replace("'", "''")), sqlCmd);
                    if (!String.IsNullOrEmpty(tmpSalePrice) && Convert.ToDouble(tmpSalePrice) > 0)
                    {
                        detailArray[j]["salePrice"] = Convert.ToDouble(tmpSalePrice);
                    }
                }
                sumsaleTotal += (double)detailArray[j]["salePrice"] * (double)detailArray[j]["qty"];
            }
            jOrder["saleTotal"] = sumsaleTotal;
        }

        private void getNewBillNoNo(string sheetType, ref string innerOrderId, ref string orderId, IDbConnection sqlConn, IDbCommand sqlCmd, Log debugLog, ref Dictionary<string, int> retValuesMap)
        {
            String sqlString = "";

            String sqlgetjdid = "";
            String sqlgetjdmxid = "";
            String sqlgetypzid = "";
            String sqlgetjgpcid = "";
            String sqlgetysyfzid = "";

            Dictionary<string, int> retVals = new Dictionary<string, int>();

            if (sheetType == "JD")
            {
                sqlString = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;

                sqlgetjdid = "select  retvalue from setup where key_name ='进货单ID'";
                sqlgetjdmxid = "select  retvalue from setup where key_name ='进货单明细ID'";
                sqlgetypzid = "select  retvalue from setup where key_name ='药品帐ID'";
                sqlgetjgpcid = "select  retvalue from setup where key_name ='价格批次ID'";
                sqlgetysyfzid = "select  retvalue from setup where key_name ='应收应付帐ID'";

            }
            else
            {
                debugLog.displayLog("sheetType=" + sheetType + " 不存在，不处理", "");
            }


            int intjdid = 0;
            // The configured statement runs twice, once to test for empty and once to parse, so
            // both runs must return the same value. An empty result leaves intjdid at 0.
            if (!GetResultStrinFormSQL(sqlString, sqlCmd).ToString().Equals(""))
            {
                intjdid = Int32.Parse(GetResultStrinFormSQL(sqlString, sqlCmd));
            }
            // Each setup row's retvalue must parse as an int; otherwise Int32.Parse throws out of
            // this method, and the hook's catch rewraps the error.
            int intjdmx = Int32.Parse(GetResultStrinFormSQL(sqlgetjdid, sqlCmd));
            int intjdidmx = Int32.Parse(GetResultStrinFormSQL(sqlgetjdmxid, sqlCmd));
            int intypzid = Int32.Parse(GetResultStrinFormSQL(sqlgetypzid, sqlCmd));
            int intjgpcid = Int32.Parse(GetResultStrinFormSQL(sqlgetjgpcid, sqlCmd));
            int intysyfzid = Int32.Parse(GetResultStrinFormSQL(sqlgetysyfzid, sqlCmd));

            // retvalue_jhdh comes from the configured statement, retvalue_jhdid from 进货单ID and
            // retvalue_jhdmxid from 进货单明细ID. The remaining keys come from their matching setup
            // keys.
            retVals.Add("retvalue_jhdh", intjdid);
            retVals.Add("retvalue_jhdid", intjdmx);
            retVals.Add("retvalue_jhdmxid", intjdidmx);
            retVals.Add("retvalue_ypzid", intypzid);
            retVals.Add("retvalue_jgpcid", intjgpcid);
            retVals.Add("retvalue_ysyfzid", intysyfzid);

            retValuesMap = retVals;
        }
        protected override JObject getUsingTable()
        {
            JObject ProcessOrderSynRemodelUsingTable = new JObject();

            ProcessOrderSynRemodelUsingTable["UsingTableName"] = "销售单";
            ProcessOrderSynRemodelUsingTable["TimeColumnName"] = "开票日期";

            return ProcessOrderSynRemodelUsingTable;
        }
    }
}
