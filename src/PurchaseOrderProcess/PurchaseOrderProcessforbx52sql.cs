/*
 * Writes purchase-in records for one back end. BeforePchSht asks getNewSheetIdByProcedureForBX5_3
 * for a bill id and puts it in jOrder["billID"]. proOrderInsertForPchSht uses that id to write a
 * detail row per item, then a header row with the summed sale price, then either inserts or
 * updates an extra row depending on the id's 0001 suffix. InitDrugInfo reshapes incoming
 * new-product data, turning its category list into flat keys and filling in a drug code when the
 * request has none.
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
	internal class PurchaseOrderProcessforbx52sql : PurchaseOrderProcessBase
	{
		/// <summary>
		/// If cg0 has a row, its trimmed cgdh is the id. If not, the id is built from RK, today's
		/// yyyyMMdd and danhao's cgdh+1 for today, padded with leading zeros to at least four
		/// digits.
		/// </summary>
		public string getNewSheetIdByProcedureForBX5_3(IDbCommand sqlCmd, Log debugLog)
		{
			string result;
			try
			{
				string sql = "Select top 1 cgdh from [cg0]";
				string newSheetId = "";
				newSheetId = base.GetResultStrinFormSQL(sql, sqlCmd).Trim();
				if (string.IsNullOrEmpty(newSheetId))
				{
					string billDate = DateTime.Now.ToString("yyyyMMdd");
					string pchHead = "RK" + billDate;
					string billNumber = base.GetResultStrinFormSQL("Select cgdh+1 from danhao  where sdate = '" + billDate + "'");
					// A returned text NULL is treated the same as an empty result.
					if (billNumber == "NULL")
					{
						billNumber = "";
					}
					// If cgdh+1 gives 42, two zeros are added and the id ends in 0042. If it gives
					// 10000, zeroCount is -1, so nothing is added and the id ends in 10000. No
					// number for today gives 0001.
					if (!string.IsNullOrEmpty(billNumber))
					{
						int zeroCount = 4 - billNumber.Length;
						for (int i = 0; i < zeroCount; i++)
						{
							newSheetId += "0";
						}
						newSheetId += billNumber;
						newSheetId = pchHead + newSheetId;
					}
					else
					{
						newSheetId = pchHead + "0001";
					}
				}
				debugLog.displayLog(newSheetId, "");
				result = newSheetId;
			}
			catch (Exception ex)
			{
				debugLog.displayLog(ex.Message, "");
				// The exception is logged and rethrown with the same message, with the original
				// kept as the inner exception.
				throw new Exception(ex.Message, ex);
			}
			return result;
		}

		protected override string GetSqlforNewDrugCode()
		{
			// The fallback query returns MAX(yaoid)+1, or 1 for an empty table, so 88 gives 89.
			if (string.IsNullOrWhiteSpace(SysConfigRequest.Instance.SqlStrForNewDrugCode))
			{
				return "SELECT  CASE when COUNT(*)>0 THEN MAX(yaoid)+1 ELSE 1 end  FROM  yaoid ";
			}
			return SysConfigRequest.Instance.SqlStrForNewDrugCode;
		}

		/// <summary>
		/// This must run before proOrderInsertForPchSht for the same order, because that method
		/// reads the billID written here.
		/// </summary>
		public override void BeforePchSht(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
		{
			string pchShtSheetId = this.getNewSheetIdByProcedureForBX5_3(sqlCmd, debugLog);
			jOrder["billID"] = pchShtSheetId;
		}

		/// <summary>
		/// Any failure is logged, uploaded as a store error and turned into false. On success the
		/// changes are made directly in the data object of requstObj.
		/// </summary>
		public override bool InitDrugInfo(string msgId, ref JObject requstObj, Log debugLog)
		{
			if (requstObj == null || requstObj["data"] == null || !(requstObj["data"] is JObject))
			{
				debugLog.displayLog("socket收到的药品首营资料信息为空", "");
				SqlProcessor.uploadStoreErrorLog("socket收到的药品首营资料信息为空", "proRemoteOrder");
				return false;
			}
			JObject data = (JObject)requstObj["data"];
			debugLog.displayLog("开始进行商品属性类别列表的处理", "");
			try
			{
				// Categories from lists 1, 2 and 3 set type1, type2 and jx from their sortName,
				// and other lists are skipped. A null sorts or sortListId throws inside this try
				// and leads to false.
				foreach (JObject sort in (JArray)data["sorts"])
				{
					if (sort["sortListId"].ToString().Trim() == "1")
					{
						data["type1"] = sort["sortName"].ToString();
					}
					else if (sort["sortListId"].ToString().Trim() == "2")
					{
						data["type2"] = sort["sortName"].ToString();
					}
					else if (sort["sortListId"].ToString().Trim() == "3")
					{
						data["jx"] = sort["sortName"].ToString();
					}
				}
				if (data["sorts"] != null || !(data["sorts"] is JArray))
				{
					JArray sorts = data["sorts"] as JArray;
					// Each entry must have sortListId, sortId and sortName, or the index of the
					// bad entry is reported. For example, sortListId 3 with sortId 8 adds sortId_3
					// = 8 and sortName_3 from that entry, and a repeated list id keeps the last
					// one.
					for (int j = 0; j < sorts.Count; j++)
					{
						if (sorts[j] == null)
						{
							throw new Exception(string.Format("sorts[{0}]为空", j));
						}
						if (sorts[j]["sortListId"] == null)
						{
							throw new Exception(string.Format("sorts[{0}][sortListId]为空", j));
						}
						if (sorts[j]["sortId"] == null)
						{
							throw new Exception(string.Format("sorts[{0}][sortId]为空", j));
						}
						if (sorts[j]["sortName"] == null)
						{
							throw new Exception(string.Format("sorts[{0}][sortName]为空", j));
						}
						data["sortId_" + data["sorts"][j]["sortListId"]] = data["sorts"][j]["sortId"].ToString();
						data["sortName_" + data["sorts"][j]["sortListId"]] = data["sorts"][j]["sortName"].ToString();
					}
				}
			}
			catch (Exception ex)
			{
				string errmsg = string.Format("新建首营属性类别列表的处理失败 错误为:{0}", ex.Message.ToString());
				debugLog.displayLog(errmsg, "");
				SqlProcessor.uploadStoreErrorLog(errmsg, "proRemoteOrder");
				return false;
			}
			debugLog.displayLog("商品属性类别列表的处理完成,开始生成新的drugCode", "");
			try
			{
				string sqlstr = this.GetSqlforNewDrugCode();
				if (string.IsNullOrWhiteSpace(sqlstr))
				{
					string errmsg = "新建首营获取的商品编码sql为空";
					debugLog.displayLog(errmsg, "");
					SqlProcessor.uploadStoreErrorLog(errmsg, "proRemoteOrder");
					return false;
				}
				// Only a missing or empty drugCode triggers generation. The query's placeholders
				// are filled from data before it runs.
				if (data["drugCode"] == null || data["drugCode"].ToString().Equals(""))
				{
					string drugCode = "";
					sqlstr = JsonProcess.replaceStr(sqlstr, data, null, "药品首营新增首营药品编码");
					debugLog.displayLog("准备生成新的drugCode, 运行的sql为: " + sqlstr, "");
					drugCode = this.GetResultStrinFormSQL(sqlstr);
					data["drugCode"] = drugCode;
				}
				// Checked again because the generating query can itself return nothing.
				if (data["drugCode"] == null || data["drugCode"].ToString().Equals(""))
				{
					string errmsg = "新建首营获取的商品编码为空";
					debugLog.displayLog(errmsg, "");
					SqlProcessor.uploadStoreErrorLog(errmsg, "proRemoteOrder");
					return false;
				}
				debugLog.displayLog("药品首营新增首营药品编码为: " + data["drugCode"].ToString(), "");
			}
			catch (Exception ex)
			{
				string errmsg = string.Format("新建首营获取的商品编码出错 错误为:{0}", ex.Message.ToString());
				debugLog.displayLog(errmsg, "");
				SqlProcessor.uploadStoreErrorLog(errmsg, "proRemoteOrder");
				return false;
			}
			return true;
		}

		/// <summary>
		/// Returns 1 after running the detail, header and extra-row statements in that order. Any
		/// statement failure is logged with the order id and rethrown to the caller.
		/// </summary>
		public override int proOrderInsertForPchSht(IDbConnection sqlConn, IDbCommand sqlCmd, JObject jOrder, Log debugLog)
		{
			string sqlPchSht = SysConfigRequest.Instance.SqlStrForInsertPchShtOrder;
			string sqlPchShtDetails = SysConfigRequest.Instance.SqlStrForInsertPchShtDetail;
			string sqlPchShtOthersItem = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
			string sqlUpdatePchSht = SysConfigRequest.Instance.SqlStrForUpdatePchShtOrder;
			string sqlUpdatePchShtDetails = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
			string sqlUpdatePchShtOthersItem = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;
			string sqlstrPchSht = sqlPchSht;
			string sqlstrPchShtDetails = sqlPchShtDetails;
			string sqlstrPchShtOthersItem = sqlPchShtOthersItem;
			string sqlstrUpdatePchSht = sqlUpdatePchShtOthersItem;
			// These conversions require an int orderId and a billID already set by BeforePchSht,
			// and they throw before any write if either is missing.
			int orderId = (int)jOrder["orderId"];
			string billId = jOrder["billID"].ToString();
			int getrowNum = 0;
			int writeNum = 0;
			decimal pchSum = default(decimal);
			if (getrowNum == 0)
			{
				foreach (JObject jitem in jOrder["details"])
				{
					string drugCode = jitem["drugCode"].ToString();
					if (!sqlPchShtDetails.Equals(""))
					{
						string sSalePrice = "";
						long drugId;
						// Only a drug code that parses as a long is looked up in yaoid for its
						// xsdj price. Anything else, or no row, adds 0. Codes priced 4 and 6.5
						// give a pchSum of 10.5.
						if (long.TryParse(drugCode.Trim(), out drugId))
						{
							string sql = "select xsdj from  yaoid where yaoid = " + drugId.ToString();
							sSalePrice = base.GetResultStrinFormSQL(sql, sqlCmd);
						}
						if (string.IsNullOrEmpty(sSalePrice))
						{
							sSalePrice = "0";
						}
						pchSum += decimal.Parse(sSalePrice);
						sqlstrPchShtDetails = JsonProcess.replaceStr(sqlstrPchShtDetails, jOrder, jitem, "采购管理 明细插入");
						debugLog.displayLog(sqlstrPchShtDetails, "");
						sqlCmd.CommandText = sqlstrPchShtDetails;
						try
						{
							sqlCmd.ExecuteNonQuery();
						}
						catch (Exception ex)
						{
							debugLog.displayLog("插入采购明细表时出现异常", "");
							debugLog.displayLog("异常发生在 订单号=" + orderId.ToString() + "及药品编码=" + drugCode + "处", "");
							throw ex;
						}
						// Restores the unfilled template so each item gets its own substitution.
						sqlstrPchShtDetails = sqlPchShtDetails;
					}
				}
				if (!sqlstrPchSht.Equals(""))
				{
					// A zero total falls back to the order's cost. The value is placed in jOrder
					// as xsje for the header template to use.
					if (pchSum == 0m)
					{
						pchSum = decimal.Parse(jOrder["cost"].ToString());
					}
					jOrder["xsje"] = pchSum;
					sqlstrPchSht = JsonProcess.replaceStr(sqlstrPchSht, jOrder, null, "采购订单 汇总插入");
					debugLog.displayLog(sqlstrPchSht, "");
					sqlCmd.CommandText = sqlstrPchSht;
					try
					{
						sqlCmd.ExecuteNonQuery();
					}
					catch (Exception ex)
					{
						debugLog.displayLog("插入采购汇总表时出现异常", "");
						debugLog.displayLog("异常订单号为：" + orderId.ToString(), "");
						throw ex;
					}
				}
				// The stored id is compared as it is, without trimming. An id ending in 0001, the
				// suffix given when danhao has no number for today, inserts the extra row, and any
				// other id runs the other-item update template instead.
				if (billId.EndsWith("0001"))
				{
					if (!sqlPchShtOthersItem.Equals(""))
					{
						sqlstrPchShtOthersItem = JsonProcess.replaceStr(sqlstrPchShtOthersItem, jOrder, null, "采购管理 其他明细插入");
						debugLog.displayLog(sqlstrPchShtOthersItem, "");
						sqlCmd.CommandText = sqlstrPchShtOthersItem;
						try
						{
							sqlCmd.ExecuteNonQuery();
						}
						catch (Exception ex)
						{
							debugLog.displayLog("插入采购其他明细表时出现异常", "");
							debugLog.displayLog("异常发生在 订单号=" + orderId.ToString(), "");
							throw ex;
						}
						sqlstrPchShtOthersItem = sqlPchShtOthersItem;
					}
				}
				else if (!sqlUpdatePchShtOthersItem.Equals(""))
				{
					sqlstrUpdatePchSht = JsonProcess.replaceStr(sqlstrUpdatePchSht, jOrder, null, "采购管理 其他明细更新");
					debugLog.displayLog(sqlstrUpdatePchSht, "");
					sqlCmd.CommandText = sqlstrUpdatePchSht;
					try
					{
						sqlCmd.ExecuteNonQuery();
					}
					catch (Exception ex)
					{
						debugLog.displayLog("更新采购其他明细表时出现异常", "");
						debugLog.displayLog("异常发生在 订单号=" + orderId.ToString(), "");
						throw ex;
					}
					sqlstrPchShtOthersItem = sqlUpdatePchShtOthersItem;
				}
				writeNum++;
			}
			sqlstrPchSht = sqlPchSht;
			return writeNum;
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
