/*
 * Overrides the purchase process hooks for a store setup that numbers bills from SQL Server
 * identity values. BeforePchPlan, BeforeOrdTmp and BeforePchTrans each act only when both the
 * order SQL and the detail SQL for their step are configured. Each then calls getNewBiLLNoNoForxh
 * with JH, JD or JR, fails on an exception or an empty number, and writes the pair into jOrder.
 * The plan and order-temp steps share the jdInnerOrderId and jdOrderId fields, so whichever runs
 * later overwrites the earlier values.
 */
using MySql.Data.MySqlClient;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace StoreManager.PurchaseOrderProcess
{
	class PurchaseOrderProcessforxh : PurchaseOrderProcessBase
	{
		//重写获取采购计划单Sql
		protected override string GetSqlforNewDrugCode()
		{
			// Reloads the configuration when the stored update-detail SQL is empty, then returns
			// that text as the new-drug-code SQL.
			if (SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail.Equals(""))
			{
				SysConfigRequest.Instance.RequestSysConfig(null, null);
			}
			return SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
		}


		public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
		{
			// Skipped silently when either configured insert SQL is empty, which leaves jOrder
			// without jhInnerOrderId and jhOrderId.
			if (!SysConfigRequest.Instance.SqlStrForInsertPchPlanOrder.Equals("") && !SysConfigRequest.Instance.SqlStrForInsertPchPlanDetail.Equals(""))
			{
				//采购计划执行前对orderId进行生成
				try
				{
					getNewBiLLNoNoForxh("JH", ref this.jdInnerOrderId, ref this.jdOrderId);
					debugLog.displayLog("取到的采购计划新单号：" + this.jdInnerOrderId, "");
					base.au = base.au + "  取到的采购计划新单号：" + this.jdInnerOrderId;
				}
				catch (Exception ex)
				{
					debugLog.displayLog("取采购计划新单号出现异常：" + ex.Message, "");
					throw new Exception("取采购计划新单号出现异常:" + ex.Message);
				}
				if (jdInnerOrderId.Equals("") || jdOrderId.Equals(""))
				{
					debugLog.displayLog("采购计划生成的新单号为空。。。", "");
					throw new Exception("采购计划生成的新单号为空。。。");
				}
				// The jd fields hold the plan numbers at this point and are reassigned if
				// BeforeOrdTmp runs.
				jOrder["jhInnerOrderId"] = this.jdInnerOrderId;
				jOrder["jhOrderId"] = this.jdOrderId;
			}
		}
		public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
		{
			if (!SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpOrder.Equals("") && !SysConfigRequest.Instance.SqlStrForInsertPchOrdTmpDetail.Equals(""))
			{
				//采购记录执行前对orderId进行生成
				try
				{
					getNewBiLLNoNoForxh("JD", ref this.jdInnerOrderId, ref this.jdOrderId);
					debugLog.displayLog("取到的采购记录新单号：" + this.jdInnerOrderId, "");
					base.au = base.au + "  取到的采购记录新单号：" + this.jdInnerOrderId;
				}
				catch (Exception ex)
				{
					debugLog.displayLog("取采购记录新单号出现异常：" + ex.Message, "");
					throw new Exception("取采购记录新单号出现异常:" + ex.Message);
				}
				if (jdInnerOrderId.Equals("") || jdOrderId.Equals(""))
				{
					debugLog.displayLog("采购记录生成的新单号为空。。。", "");
					throw new Exception("采购记录生成的新单号为空。。。");
				}
				jOrder["jdInnerOrderId"] = this.jdInnerOrderId;
				jOrder["jdOrderId"] = this.jdOrderId;
			}
		}
		public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
		{
			if (!SysConfigRequest.Instance.SqlStrForInsertPchTransOrder.Equals("") && !SysConfigRequest.Instance.SqlStrForInsertPchTransDetail.Equals(""))
			{
				//采购入库单执行前对orderId进行生成
				try
				{
					getNewBiLLNoNoForxh("JR", ref this.jrInnerOrderId, ref this.jrOrderId);
					debugLog.displayLog("取到的收货管理新单号：" + this.jrInnerOrderId, "");
					base.au = base.au + "  取到的收货管理新单号：" + this.jrInnerOrderId;
				}
				catch (Exception ex)
				{
					debugLog.displayLog("取收货管理新单号出现异常：" + ex.Message, "");
					throw new Exception("取收货管理新单号出现异常:" + ex.Message);
				}
				if (jrInnerOrderId.Equals("") || jrOrderId.Equals(""))
				{
					debugLog.displayLog("收货管理生成的新单号为空。。。", "");
					throw new Exception("收货管理生成的新单号为空。。。");
				}
				jOrder["jrInnerOrderId"] = jrInnerOrderId;
				jOrder["jrOrderId"] = jrOrderId;
			}
		}


		public string getNewBiLLNoNoForxh(string sheetType, ref string innerOrderId, ref string orderId)
		{
			// Returns an empty string; results come back only through the ref parameters.
			string ex = "";
			string innerOrderIdSql = "";
			string orderIdSql = "";
			if (sheetType == "JD")
			{
				// For JD, JR and JH, the next identity value of the named table becomes the inner
				// id, and its last six digits, left-padded with zeros, form the order id. For
				// example, IDENT_CURRENT 1233 gives inner 1234 and order 001234; isnull supplies
				// 000001 when the expression is NULL.
				orderIdSql = "select isnull((select right('00000000'+cast((IDENT_CURRENT('rec_Piao_In_Order')+1) as varchar(10)),6)),'000001') ";
				innerOrderIdSql = "select IDENT_CURRENT('rec_Piao_In_Order')+1";
			}
			else if (sheetType == "JR")
			{
				orderIdSql = $"select isnull((select right('00000000'+cast((IDENT_CURRENT('rec_Piao_In_Edit')+1) as varchar(10)),6) ),'000001')"; 
				innerOrderIdSql = "select IDENT_CURRENT('rec_Piao_In_Edit')+1";
			}
			else if (sheetType == "GO")
			{
				// GO uses the same unpadded identity value for both ids.
				orderIdSql = "select IDENT_CURRENT('doc_G_Goods')+1";
				innerOrderIdSql = "select IDENT_CURRENT('doc_G_Goods')+1";
			}
			else if (sheetType == "JH")//采购计划
			{
				orderIdSql = "select isnull((select right('00000000'+cast((IDENT_CURRENT('rec_JiHua')+1) as varchar(10)),6)),'000001')";
				innerOrderIdSql = "select IDENT_CURRENT('rec_JiHua')+1";
			}
			else
			{
				// Any other type reads the highest billnono from two different header tables, one
				// for each output.
				orderIdSql = "select top 1 billnono from jhjh_h order by billnono desc";
				innerOrderIdSql = "select top 1 billnono from jhdd_h order by billnono desc";
			}
			string returnInnerOrderId = "";
			string returnOrderId = "";
			// The order-id query runs first, then the inner-id query, both through the base helper
			// without a caller command.
			returnOrderId = base.GetResultStrinFormSQL(orderIdSql);
			returnInnerOrderId = base.GetResultStrinFormSQL(innerOrderIdSql);
			innerOrderId = returnInnerOrderId;
			orderId = returnOrderId;
			return ex;
		}



		/// <summary>
		/// Adds DefaultDBName GSP_New alongside the table rec_Piao_Out and its 记账日期 time column.
		/// </summary>
		protected override JObject getUsingTable()
		{
			return new JObject
			{
				{"DefaultDBName","GSP_New"},
				{"UsingTableName","rec_Piao_Out"},
				{"TimeColumnName","记账日期"}
			};
		}
		//缓存1和2的默认设置
		public override JObject getDefaultDBParam()
		{
			// Returns fixed connection defaults: host ./newsea, user sa and a password entry.
			return new JObject()
			{
				{"host","./newsea"},
				{"user","sa" },
				{"pw","YOUR_DB_PASSWORD" }
			};
		}
	}
}
