/*
 * Gets a new purchase plan number before planning and gives a fallback item-code query.
 * BeforePchPlan fills the configured detail-update SQL template from jOrder and writes the
 * returned value to jOrder["jOrder"], failing on an empty result. getUsingTable points at the
 * possale table and its posdate column.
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
	internal class PurchaseOrderProcessforbt : PurchaseOrderProcessBase
	{
		public override void BeforePchPlan(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
		{
			try
			{
				string sql = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail, jOrder, null, "获取采购计划NO");
				string resultStrinFormSQL = base.GetResultStrinFormSQL(sql, sqlCmd);
				// A null or empty result is thrown and rewrapped by the catch below.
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

		protected override JObject getUsingTable()
		{
			return new JObject
			{
				{
					"UsingTableName",
					"possale"
				},
				{
					"TimeColumnName",
					"posdate"
				}
			};
		}

		protected override string GetSqlforNewDrugCode()
		{
			// With no configured query, the next code is the highest commodity id plus one, so 507
			// gives 508.
			if (string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForNewDrugCode))
			{
				return "select max(id)+1 from [newYxOa].[dbo].[commodity]";
			}
			return SysConfigRequest.Instance.SqlStrForNewDrugCode;
		}
	}
}
