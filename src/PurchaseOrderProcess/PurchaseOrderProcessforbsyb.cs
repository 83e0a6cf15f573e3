/*
 * Gets the purchase record number before order processing. BeforeOrdTmp fills the configured
 * other-item SQL template from jOrder, runs it and stores the returned value in jOrder["jrOrder"],
 * throwing if nothing comes back. getUsingTable returns the usual two keys with no table or column
 * set.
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
	internal class PurchaseOrderProcessforbsyb : PurchaseOrderProcessBase
	{
		public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
		{
			try
			{
				string sql = JsonProcess.replaceStr(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem, jOrder, null, "获取采购计划NO");
				string resultStrinFormSQL = base.GetResultStrinFormSQL(sql, sqlCmd);
				// An empty result is thrown and then rethrown by the catch below with its message
				// prefixed.
				if (!string.IsNullOrEmpty(resultStrinFormSQL))
				{
					debugLog.displayLog("取到的采购记录新单号:" + resultStrinFormSQL, "");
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
					""
				},
				{
					"TimeColumnName",
					""
				}
			};
		}
	}
}
