/*
 * Gets new order numbers and supplies a fallback item-code query for one store back end.
 * BeforePchPlan and BeforeOrdTmp each fill a configured SQL template from jOrder and run it. Each
 * writes the single value returned back into jOrder under its own key, so later steps that read
 * jOrder see the new number. An empty result stops processing with an exception.
 */
using Microsoft.CSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;

namespace StoreManager.PurchaseOrderProcess
{
	internal class PurchaseOrderProcessforbk : PurchaseOrderProcessBase
	{
		public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
		{
			try
			{
				string sql = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail, jOrder, null, "获取采购计划NO");
				string resultStrinFormSQL = base.GetResultStrinFormSQL(sql, sqlCmd);
				// An empty or null result counts as failure. The throw below is caught by this
				// method's own catch and rethrown with the outer message in front of it.
				if (!string.IsNullOrEmpty(resultStrinFormSQL))
				{
					debugLog.displayLog("取到的采购计划新单号:" + resultStrinFormSQL, "");
					jOrder["jOrder"] = resultStrinFormSQL;
				}
				else
				{
					throw new Exception("取到采购订单No为空");
				}
			}
			catch (Exception ex)
			{
				throw new Exception("取采购计划新单号出现异常,错误为: " + ex.Message.ToString());
			}
		}

		public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
		{
			try
			{
				string sql = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem, jOrder, null, "获取采购计划NO");
				string resultStrinFormSQL = base.GetResultStrinFormSQL(sql, sqlCmd);
				if (!string.IsNullOrEmpty(resultStrinFormSQL))
				{
					debugLog.displayLog("取到的采购记录新单号:" + resultStrinFormSQL, "");
					// The number is stored under jrOrder, a different key from the jOrder key that
					// BeforePchPlan writes.
					jOrder["jrOrder"] = resultStrinFormSQL;
				}
				else
				{
					throw new Exception("取到的采购记录新单号");
				}
			}
			catch (Exception ex)
			{
				throw new Exception("取到的采购记录新单号,错误为: " + ex.Message.ToString());
			}
		}

		protected override JObject getUsingTable()
		{
			return new JObject
			{
				{
					"UsingTableName",
					"POS流水账"
				},
				{
					"TimeColumnName",
					"日期"
				}
			};
		}

		protected override string GetSqlforNewDrugCode()
		{
			// The default query takes the largest 12-character numeric item code, adds 1 and
			// left-pads the result to 12 digits, so 000000001234 gives 000000001235. A
			// whitespace-only setting is not empty and is returned as it is.
			if (string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForNewDrugCode))
			{
				return "select  right ('000000000000'+cast((select  top 1 商品编码  from 商品目录 where len(商品编码)=12 and isnumeric(商品编码)=1 order by 商品编码 desc)+1 as varchar),12)";
			}
			return SysConfigRequest.Instance.SqlStrForNewDrugCode;
		}
	}
}
