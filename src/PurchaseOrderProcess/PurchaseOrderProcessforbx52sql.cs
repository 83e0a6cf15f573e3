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
	internal class PurchaseOrderProcessforbx52sql : PurchaseOrderProcessBase
	{
		public string getNewSheetIdByProcedureForBX5_3(IDbCommand sqlCmd, Log debugLog)
		{
			string result;
			try
			{
				string sql = "Select top 1 cgdh from [cg0]";
				string str = "";
				str = base.GetResultStrinFormSQL(sql, sqlCmd).Trim();
				if (string.IsNullOrEmpty(str))
				{
					string str2 = DateTime.Now.ToString("yyyyMMdd");
					string str3 = "RK" + str2;
					string text = base.GetResultStrinFormSQL("Select cgdh+1 from danhao  where sdate = '" + str2 + "'");
					if (text == "NULL")
					{
						text = "";
					}
					if (!string.IsNullOrEmpty(text))
					{
						int num = 4 - text.Length;
						for (int i = 0; i < num; i++)
						{
							str += "0";
						}
						str += text;
						str = str3 + str;
					}
					else
					{
						str = str3 + "0001";
					}
				}
				debugLog.displayLog(str, "");
				result = str;
			}
			catch (Exception ex)
			{
				debugLog.displayLog(ex.Message, "");
				throw new Exception(ex.Message, ex);
			}
			return result;
		}

		protected override string GetSqlforNewDrugCode()
		{
			if (string.IsNullOrWhiteSpace(SysConfigRequest.Instance.SqlStrForNewDrugCode))
			{
				return "SELECT  CASE when COUNT(*)>0 THEN MAX(yaoid)+1 ELSE 1 end  FROM  yaoid ";
			}
			return SysConfigRequest.Instance.SqlStrForNewDrugCode;
		}

		public override void BeforePchSht(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
		{
			string newSheetIdByProcedureForBX5_ = this.getNewSheetIdByProcedureForBX5_3(sqlCmd, debugLog);
			jOrder["billID"] = newSheetIdByProcedureForBX5_;
		}

		public override bool InitDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
		{
			if (requstObj == null || requstObj["data"] == null || !(requstObj["data"] is JObject))
			{
				debugLog.displayLog("socket收到的药品首营资料信息为空", "");
				SqlProcessor.uploadStoreErrorLog("socket收到的药品首营资料信息为空", "proRemoteOrder");
				return false;
			}
			JObject jObject = (JObject)requstObj["data"];
			debugLog.displayLog("开始进行商品属性类别列表的处理", "");
			try
			{
				foreach (JObject jObject2 in (JArray)jObject["sorts"])
				{
					if (jObject2["sortListId"].ToString().Trim() == "1")
					{
						jObject["type1"] = jObject2["sortName"].ToString();
					}
					else if (jObject2["sortListId"].ToString().Trim() == "2")
					{
						jObject["type2"] = jObject2["sortName"].ToString();
					}
					else if (jObject2["sortListId"].ToString().Trim() == "3")
					{
						jObject["jx"] = jObject2["sortName"].ToString();
					}
				}
				if (jObject["sorts"] != null || !(jObject["sorts"] is JArray))
				{
					JArray jarray = jObject["sorts"] as JArray;
					for (int j = 0; j < jarray.Count; j++)
					{
						if (jarray[j] == null)
						{
							throw new Exception(string.Format("sorts[{0}]为空", j));
						}
						if (jarray[j]["sortListId"] == null)
						{
							throw new Exception(string.Format("sorts[{0}][sortListId]为空", j));
						}
						if (jarray[j]["sortId"] == null)
						{
							throw new Exception(string.Format("sorts[{0}][sortId]为空", j));
						}
						if (jarray[j]["sortName"] == null)
						{
							throw new Exception(string.Format("sorts[{0}][sortName]为空", j));
						}
						jObject["sortId_" + jObject["sorts"][j]["sortListId"]] = jObject["sorts"][j]["sortId"].ToString();
						jObject["sortName_" + jObject["sorts"][j]["sortListId"]] = jObject["sorts"][j]["sortName"].ToString();
					}
				}
			}
			catch (Exception ex)
			{
				string text = string.Format("新建首营属性类别列表的处理失败 错误为:{0}", ex.Message.ToString());
				debugLog.displayLog(text, "");
				SqlProcessor.uploadStoreErrorLog(text, "proRemoteOrder");
				return false;
			}
			debugLog.displayLog("商品属性类别列表的处理完成,开始生成新的drugCode", "");
			try
			{
				string text2 = this.GetSqlforNewDrugCode();
				if (string.IsNullOrWhiteSpace(text2))
				{
					string text = "新建首营获取的商品编码sql为空";
					debugLog.displayLog(text, "");
					SqlProcessor.uploadStoreErrorLog(text, "proRemoteOrder");
					return false;
				}
				if (jObject["drugCode"] == null || jObject["drugCode"].ToString().Equals(""))
				{
					string result = "";
					text2 = JsonProcess.replaceStr(text2, jObject, null, "药品首营新增首营药品编码");
					debugLog.displayLog("准备生成新的drugCode, 运行的sql为: " + text2, "");
					result = this.GetResultStrinFormSQL(text2);
					jObject["drugCode"] = result;
				}
				if (jObject["drugCode"] == null || jObject["drugCode"].ToString().Equals(""))
				{
					string text = "新建首营获取的商品编码为空";
					debugLog.displayLog(text, "");
					SqlProcessor.uploadStoreErrorLog(text, "proRemoteOrder");
					return false;
				}
				debugLog.displayLog("药品首营新增首营药品编码为: " + jObject["drugCode"].ToString(), "");
			}
			catch (Exception ex)
			{
				string text = string.Format("新建首营获取的商品编码出错 错误为:{0}", ex.Message.ToString());
				debugLog.displayLog(text, "");
				SqlProcessor.uploadStoreErrorLog(text, "proRemoteOrder");
				return false;
			}
			return true;
		}

		public override int proOrderInsertForPchSht(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
		{
			string text = SysConfigRequest.Instance.SqlStrForInsertPchShtOrder;
			string text2 = SysConfigRequest.Instance.SqlStrForInsertPchShtDetail;
			string text3 = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
			string text4 = SysConfigRequest.Instance.SqlStrForUpdatePchShtOrder;
			string text5 = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
			string text6 = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;
			string cmdText = text;
			string cmdText2 = text2;
			string cmdText3 = text3;
			string cmdText4 = text6;
			int num = (int)jOrder["orderId"];
			string text7 = jOrder["billID"].ToString();
			int num2 = 0;
			int num3 = 0;
			decimal d = default(decimal);
			if (num2 == 0)
			{
				foreach (JObject jObject in jOrder["details"])
				{
					string text8 = jObject["drugCode"].ToString();
					if (!text2.Equals(""))
					{
						string text9 = "";
						long drugId;
						if (long.TryParse(text8.Trim(), out drugId))
						{
							string sql = "select xsdj from  yaoid where yaoid = " + drugId.ToString();
							text9 = base.GetResultStrinFormSQL(sql, sqlCmd);
						}
						if (string.IsNullOrEmpty(text9))
						{
							text9 = "0";
						}
						d += decimal.Parse(text9);
						cmdText2 = JsonProcess.replaceStr(cmdText2, jOrder, jObject, "采购管理 明细插入");
						debugLog.displayLog(cmdText2, "");
						sqlCmd.CommandText = cmdText2;
						try
						{
							sqlCmd.ExecuteNonQuery();
						}
						catch (Exception ex)
						{
							debugLog.displayLog("插入采购明细表时出现异常", "");
							debugLog.displayLog("异常发生在 订单号=" + num.ToString() + "及药品编码=" + text8 + "处", "");
							throw ex;
						}
						cmdText2 = text2;
					}
				}
				if (!cmdText.Equals(""))
				{
					if (d == 0m)
					{
						d = decimal.Parse(jOrder["cost"].ToString());
					}
					jOrder["xsje"] = d;
					cmdText = JsonProcess.replaceStr(cmdText, jOrder, null, "采购订单 汇总插入");
					debugLog.displayLog(cmdText, "");
					sqlCmd.CommandText = cmdText;
					try
					{
						sqlCmd.ExecuteNonQuery();
					}
					catch (Exception ex)
					{
						debugLog.displayLog("插入采购汇总表时出现异常", "");
						debugLog.displayLog("异常订单号为：" + num.ToString(), "");
						throw ex;
					}
				}
				if (text7.EndsWith("0001"))
				{
					if (!text3.Equals(""))
					{
						cmdText3 = JsonProcess.replaceStr(cmdText3, jOrder, null, "采购管理 其他明细插入");
						debugLog.displayLog(cmdText3, "");
						sqlCmd.CommandText = cmdText3;
						try
						{
							sqlCmd.ExecuteNonQuery();
						}
						catch (Exception ex)
						{
							debugLog.displayLog("插入采购其他明细表时出现异常", "");
							debugLog.displayLog("异常发生在 订单号=" + num.ToString(), "");
							throw ex;
						}
						cmdText3 = text3;
					}
				}
				else if (!text6.Equals(""))
				{
					cmdText4 = JsonProcess.replaceStr(cmdText4, jOrder, null, "采购管理 其他明细更新");
					debugLog.displayLog(cmdText4, "");
					sqlCmd.CommandText = cmdText4;
					try
					{
						sqlCmd.ExecuteNonQuery();
					}
					catch (Exception ex)
					{
						debugLog.displayLog("更新采购其他明细表时出现异常", "");
						debugLog.displayLog("异常发生在 订单号=" + num.ToString(), "");
						throw ex;
					}
					cmdText3 = text6;
				}
				num3++;
			}
			cmdText = text;
			return num3;
		}

		protected override JObject getUsingTable()
		{
			return new JObject
			{
				{
					"UsingTableName",
					"xsjie"
				},
				{
					"TimeColumnName",
					"xsrq"
				}
			};
		}
	}
}
