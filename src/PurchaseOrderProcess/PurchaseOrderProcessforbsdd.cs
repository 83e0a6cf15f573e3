/*
 * Supplies this back end's hooks. BeforeOrdTmp fills the configured other-item SQL template from
 * jOrder, runs it and stores the returned value in jOrder["Sudocid"], throwing when nothing comes
 * back. The item-code query comes only from configuration, and getDefaultDBParam gives default
 * host, user and password fields.
 */
using Microsoft.CSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Data;
using System.Runtime.CompilerServices;

namespace StoreManager.PurchaseOrderProcess
{
	internal class PurchaseOrderProcessforbsdd : PurchaseOrderProcessBase
	{
		public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
		{
			try
			{
				string sql = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem, jOrder, null, "获取采购计划NO");
				string resultStrinFormSQL = base.GetResultStrinFormSQL(sql, sqlCmd);
				// An empty result is thrown here and rethrown by the catch below with its own
				// prefix.
				if (!string.IsNullOrEmpty(resultStrinFormSQL))
				{
					debugLog.displayLog("取到采购订单No为:" + resultStrinFormSQL, "");
					jOrder["Sudocid"] = resultStrinFormSQL;
				}
				else
				{
					throw new Exception("取到采购订单No为空");
				}
			}
			catch (Exception ex)
			{
				throw new Exception("取采购订单No出错,错误为: " + ex.Message.ToString());
			}
		}

		protected override string GetSqlforNewDrugCode()
		{
			string text = SysConfigRequest.Instance.SqlStrForNewDrugCode;
			// There is no built-in fallback query, so null or whitespace-only configuration always
			// yields an empty string and never null.
			if (string.IsNullOrWhiteSpace(text))
			{
				text = "";
			}
			return text;
		}

		protected override JObject getUsingTable()
		{
			return new JObject
			{
				{
					"UsingTableName",
					"Bms_Sk_Io_Doc"
				},
				{
					"TimeColumnName",
					"[credate]"
				}
			};
		}

		public override JObject getDefaultDBParam()
		{
			return new JObject
			{
				{
					"host",
					"."
				},
				{
					"user",
					"sa"
				},
				{
					"pw",
					""
				}
			};
		}
	}
}
