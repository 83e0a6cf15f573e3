/*
 * Runs two configured scalar queries before an order is inserted and stores their results on the
 * order as JHOrderCode and JHOrderId. The first query yields a new order code and the second a new
 * id. Any failure is logged and rethrown with a wrapping message, so the caller never continues
 * with neither key set.
 */
using System;
using Newtonsoft.Json.Linq;
using System.Data;

namespace StoreManager
{
    namespace PurchaseOrderProcess
    {
        class PurchaseOrderProcessforhxyy : PurchaseOrderProcessBase
        {
            public override void proOrderBeforeInsert(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, ref JToken tempData, Log debugLog)
            {
                string jhordercode = "";
                string jhorderid = "";
                try
                {
                    // If either setting is non-blank, both queries run, each filled from the order
                    // by replaceStr. If both settings are blank, both values stay empty and the
                    // check below throws.
                    if (!string.IsNullOrWhiteSpace(SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem) || !string.IsNullOrWhiteSpace(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem))
                    {
                        string strCommand = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
                        strCommand = JsonProcess.replaceStr(strCommand, jOrder, null, "生成单号");
                        jhordercode = GetResultStrinFormSQL(strCommand, sqlCmd);
                        debugLog.displayLog("取到的采购计划新单号：" + jhordercode);
                        string strCommand1 = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;
                        strCommand1 = JsonProcess.replaceStr(strCommand1, jOrder, null, "生成id");
                        jhorderid = GetResultStrinFormSQL(strCommand1, sqlCmd);
                        debugLog.displayLog("取到的采购新ID：" + jhorderid);
                    }
                    // The method fails only when both values are empty. A code of "A1" with an
                    // empty id passes, and the empty id is written to the order.
                    if (jhordercode.Equals("")&&jhorderid.Equals(""))
                    {

                        debugLog.displayLog("采购的新单号为空。。。code:" + jhordercode + "，id:" + jhorderid);
                        throw new Exception("采购生成的新单号为空。。。");

                    }
                    
                }
                catch (Exception ex)
                {
                    // This catch also receives the exception thrown just above, so the message
                    // logged and rethrown holds that inner text after its own prefix.
                    debugLog.displayLog("取采购新单号出现异常：" + ex.Message);
                    throw new Exception("取采购新单号出现异常:" + ex.Message);
                }
                // These assignments are outside the try. They are reached only when both queries
                // ran without error and at least one value is non-empty.
                jOrder["JHOrderCode"] = jhordercode;
                jOrder["JHOrderId"] = jhorderid;

            }
        }
    }
}
