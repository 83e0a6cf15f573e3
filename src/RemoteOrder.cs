/*
 * Keeps a background connection to the cloud socket server, reads one JSON message per line and
 * dispatches each one by its type to a handler. Each handler does its work through the
 * ERP-specific PurchaseOrderProcessBase that ErpProcess picks once. The read loop in Start calls
 * each handler on the socket thread, so messages are handled one after another in the order they
 * arrive. The writer field is shared between that thread and Send; it is only replaced or used
 * under sendLock, and it is null whenever no connection is open. Each handler catches the errors
 * of its work and answers through debugLog.SendData with the msgId it received, using 4001 on
 * success.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace StoreManager
{
    /// <summary>
    /// 与云端socket服务器的连接(每行一个JSON对象, UTF-8), 以及云端下发业务的处理(proRemoteOrder)
    /// </summary>
    static class RemoteOrder
    {
        /// <summary>
        /// Created on the first read of ErpProcess and reused for every later message.
        /// </summary>
        private static PurchaseOrderProcessBase erpProcess;
        /// <summary>
        /// Writer over the current connection's stream, or null between connections.
        /// </summary>
        private static StreamWriter writer;
        private static readonly object sendLock = new object();

        /// <summary>
        /// 按配置文件的erpUniName创建一次对应的ERP处理类, 没有专属类的ERP使用PurchaseOrderProcessBase
        /// </summary>
        public static PurchaseOrderProcessBase ErpProcess
        {
            get
            {
                if (erpProcess == null)
                {
                    // With erpUniName "Abc" the search below wants a type named
                    // PurchaseOrderProcessforAbc in either namespace, compared without case, so
                    // PurchaseOrderProcessForABC also matches.
                    string erpUniName = SysConfigManager.Instance.IsKeyAndValueExist("erpUniName") ? SysConfigManager.Instance.GetValue("erpUniName").ToString() : "";
                    Type type = Assembly.GetExecutingAssembly().GetTypes().FirstOrDefault(t =>
                        (t.Namespace == "StoreManager.PurchaseOrderProcess" || t.Namespace == "StoreManager")
                        && t.Name.Equals("PurchaseOrderProcessfor" + erpUniName, StringComparison.OrdinalIgnoreCase)
                        && typeof(PurchaseOrderProcessBase).IsAssignableFrom(t));
                    // When no derived type matches, the base class is used; a matched type needs a
                    // public parameterless constructor for Activator.CreateInstance.
                    erpProcess = type == null ? new PurchaseOrderProcessBase() : (PurchaseOrderProcessBase)Activator.CreateInstance(type);
                }
                return erpProcess;
            }
        }

        /// <summary>
        /// 后台连接socket服务器, 断开后重连
        /// </summary>
        public static void Start(string ip, string port, Log debugLog)
        {
            // The loop never ends: each pass opens one connection and reads until it closes or
            // fails, then waits 5 seconds and tries again.
            Thread thread = new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        // An invalid port makes int.Parse throw here, and the catch below turns
                        // that into the same 5-second retry as a failed connect.
                        using (TcpClient client = new TcpClient(ip, int.Parse(port)))
                        using (StreamReader reader = new StreamReader(client.GetStream(), new UTF8Encoding(false)))
                        {
                            // Assigned under the lock, so a Send on another thread sees either the
                            // old writer or the new one, never a change in the middle of a write.
                            lock (sendLock)
                            {
                                // No BOM, matching the reader, so each WriteLine leaves as one
                                // plain UTF-8 line, and AutoFlush sends it at once.
                                writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
                            }
                            Global.setIsConnSocket(true);
                            Global.SocketError = "";
                            debugLog.displayLog("socket已连接 " + ip + ":" + port, "[成功]");
                            string line;
                            // ReadLine returns null once the server closes the stream; blank lines
                            // are skipped.
                            while ((line = reader.ReadLine()) != null)
                            {
                                if (!string.IsNullOrWhiteSpace(line))
                                {
                                    // Handled on this thread, so the next line is not read until
                                    // this message's work and reply are done.
                                    proRemoteOrder(line, debugLog);
                                }
                            }
                            // A clean close is turned into an exception so it goes through the
                            // same cleanup, status update and retry as a failure.
                            throw new Exception("socket连接被关闭");
                        }
                    }
                    catch (Exception ex)
                    {
                        lock (sendLock)
                        {
                            // Cleared first, so Send drops messages during the wait instead of
                            // writing to the closed stream.
                            writer = null;
                        }
                        Global.setIsConnSocket(false);
                        Global.SocketError = ex.Message;
                        debugLog.displayLog("socket连接断开:" + ex.Message + " 5秒后重连", "[异常]");
                        Thread.Sleep(5000);
                    }
                }
            });
            // Marked as background, so this endless loop does not keep the process alive after the
            // foreground threads end.
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Writes one line to the open connection; with no connection the message is dropped
        /// without an error.
        /// </summary>
        public static void Send(string json)
        {
            lock (sendLock)
            {
                if (writer != null)
                {
                    writer.WriteLine(json);
                }
            }
        }

        /// <summary>
        /// 处理云端下发的一条消息 {"type":…, "msgId":…, "data":{…}}
        /// </summary>
        public static void proRemoteOrder(string line, Log debugLog)
        {
            JObject requstObj;
            try
            {
                requstObj = JObject.Parse(line);
            }
            catch (Exception ex)
            {
                // An unparsable line only gets a local log and no reply, since no msgId can be
                // read from it.
                debugLog.displayLog("socket收到的消息无法解析:" + ex.Message, "[异常]");
                return;
            }
            string msgId = requstObj["msgId"] == null ? "" : requstObj["msgId"].ToString();
            // A missing type becomes 0; a value that cannot be converted to an integer makes this
            // cast throw, and the exception leaves this method.
            int type = requstObj["type"] == null ? 0 : (int)requstObj["type"];
            debugLog.displayLog("收到云端消息 类型:" + type + " msgId:" + msgId, "");
            switch ((EnumClass.UploadCommandId)type)
            {
                case EnumClass.UploadCommandId.rev_OneKeyInStock:
                    proOneKeyInStock(msgId, requstObj, debugLog);
                    break;
                case EnumClass.UploadCommandId.rev_AppendDrugInfo:
                    proAppendDrugInfo(msgId, requstObj, debugLog);
                    break;
                case EnumClass.UploadCommandId.rev_ChangePrice:
                    proChangePrice(msgId, requstObj, debugLog);
                    break;
                // Any other value is only logged, and no reply is sent.
                default:
                    debugLog.displayLog("未知的消息类型:" + type, "[异常]");
                    break;
            }
        }

        /// <summary>
        /// True only when the key exists and its text parses as a boolean true: a JSON true or
        /// "TRUE" gives true, while "1", "yes" or a missing key give false.
        /// </summary>
        private static bool IsChecked(JObject jOrder, string key)
        {
            bool check;
            return jOrder[key] != null && bool.TryParse(jOrder[key].ToString(), out check) && check;
        }

        /// <summary>
        /// 按配置合并同一药品的批次后执行一个环节, 环节中取得的单号写回订单
        /// </summary>
        private static void proStage(ref JObject jOrder, bool isCombine, Func<JObject, JObject> stage)
        {
            // With combining on, the stage works on the object CombineSameBatch returns; otherwise
            // it works on jOrder itself.
            JObject stageOrder = isCombine ? JsonProcess.CombineSameBatch(jOrder) : jOrder;
            stageOrder = stage(stageOrder);
            // ToList takes a snapshot first, because when stageOrder is jOrder itself the
            // assignments below change the very object being enumerated.
            foreach (JProperty property in stageOrder.Properties().ToList())
            {
                // details is skipped, so the order keeps its own detail list while the fields the
                // stage set, such as numbers it obtained, are copied back for later stages.
                if (property.Name != "details")
                {
                    jOrder[property.Name] = property.Value;
                }
            }
        }

        /// <summary>
        /// Runs the inbound stages for one order inside one database transaction, so either the
        /// rows of every stage that ran are committed or none of them are.
        /// </summary>
        private static void proOneKeyInStock(string msgId, JObject requstObj, Log debugLog)
        {
            int replyType = (int)EnumClass.UploadCommandId.rev_YWBACK_OneKeyInStockResult;
            PurchaseOrderProcessBase erp = ErpProcess;
            SysConfigManager config = SysConfigManager.Instance;
            IDbConnection sqlConn = null;
            IDbCommand sqlCmd = null;
            IDbTransaction trans = null;
            JObject jOrder = requstObj["data"] as JObject;
            try
            {
                // data must be an object with a details array; otherwise the method fails before
                // the database is touched.
                if (jOrder == null || !(jOrder["details"] is JArray))
                {
                    throw new Exception("socket收到的一键入库数据为空");
                }
                debugLog.displayLog("开始一键入库 订单号:" + jOrder["orderId"], "");
                SqlProcessor.getSqlConForOrderSync(ref sqlConn, ref sqlCmd);
                // Every stage below shares this transaction through sqlCmd, so a failure in any
                // stage also rolls back the earlier ones.
                trans = sqlConn.BeginTransaction();
                sqlCmd.Transaction = trans;
                // Wraps the order in a one-element array for the ERP hooks, which take it and the
                // order by ref and may replace either.
                JToken tempData = new JArray(jOrder);
                erp.proOrderBeforeInsert(sqlConn, sqlCmd, ref jOrder, ref tempData, debugLog);
                erp.InitInStockList(sqlConn, sqlCmd, requstObj, ref jOrder, ref tempData, debugLog);
                // Read after InitInStockList, which may have replaced jOrder, and used by both the
                // transfer stage and the rejected stage.
                bool isRejectedCheck = IsChecked(jOrder, "isRejectedCheck");

                // The stages run in a fixed order: plan, order temp, transfer, rejected, then sht
                // and last check. The ERP's IsEnter check decides whether each one runs, the first
                // four also get the matching flag from the order, and each stage sees the fields
                // that earlier stages wrote back.
                if (erp.IsEnterPcnPlan(jOrder, IsChecked(jOrder, "isPlanCheck"), debugLog))
                {
                    proStage(ref jOrder, config.IsCombineBatch(SysConfigManager.PurchaseProcessType.Plan), o =>
                    {
                        erp.BeforePchPlan(sqlConn, sqlCmd, ref o, debugLog);
                        erp.proOrderInsertForPchPlan(sqlConn, sqlCmd, o, debugLog);
                        return o;
                    });
                }
                if (erp.IsEnterOrdTmp(jOrder, IsChecked(jOrder, "isOrdTmpCheck"), debugLog))
                {
                    proStage(ref jOrder, config.IsCombineBatch(SysConfigManager.PurchaseProcessType.Order), o =>
                    {
                        erp.BeforeOrdTmp(sqlConn, sqlCmd, ref o, debugLog);
                        erp.proOrderInsertForPchOrdTmp(sqlConn, sqlCmd, o, debugLog);
                        return o;
                    });
                }
                if (erp.IsEnterPchTrans(jOrder, IsChecked(jOrder, "isTransCheck"), debugLog))
                {
                    proStage(ref jOrder, config.IsCombineBatch(SysConfigManager.PurchaseProcessType.Trans), o =>
                    {
                        erp.BeforePchTrans(sqlConn, sqlCmd, ref o, debugLog);
                        erp.proOrderInsertForPchTrans(sqlConn, sqlCmd, o, isRejectedCheck, debugLog);
                        return o;
                    });
                }
                if (erp.IsEnterPchRejected(jOrder, isRejectedCheck, IsChecked(jOrder, "isCheck"), debugLog))
                {
                    proStage(ref jOrder, config.IsCombineBatch(SysConfigManager.PurchaseProcessType.Rejected), o =>
                    {
                        erp.BeforePchRejected(sqlConn, sqlCmd, ref o, debugLog);
                        erp.proOrderInsertForPchRejected(sqlConn, sqlCmd, o, debugLog);
                        return o;
                    });
                }
                // The last two stages work on jOrder directly, without proStage, so batches are
                // never combined for them and their ref calls can replace the order itself.
                if (erp.IsEnterPchSht(jOrder, debugLog))
                {
                    erp.BeforePchSht(sqlConn, sqlCmd, ref jOrder, debugLog);
                    erp.proOrderInsertForPchSht(sqlConn, sqlCmd, jOrder, debugLog);
                }
                if (erp.IsEnterPchLastCheck(jOrder, debugLog))
                {
                    erp.BeforePchLastCheck(sqlConn, sqlCmd, ref jOrder, debugLog);
                    erp.proOrderInsertForPchLastCheck(sqlConn, sqlCmd, jOrder, debugLog);
                }
                // Committed only after every stage that ran has succeeded, and the success reply
                // is sent only after the commit.
                trans.Commit();
                debugLog.displayLog("一键入库成功 订单号:" + jOrder["orderId"], "[成功]");
                debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson(replyType, msgId, "一键入库成功",
                    new Dictionary<string, object> { { "orderId", jOrder["orderId"]?.ToString() } }, 4001));
            }
            catch (Exception ex)
            {
                // trans is null when the failure came before BeginTransaction, for example with
                // empty data or when getting the connection fails.
                if (trans != null)
                {
                    try
                    {
                        trans.Rollback();
                    }
                    catch (Exception rollEx)
                    {
                        // A failing rollback is only logged, so the original error is still the
                        // one reported and sent.
                        debugLog.displayLog("一键入库回滚出现异常:" + rollEx.Message, "[异常]");
                    }
                }
                debugLog.displayLog("一键入库失败:" + ex.Message, "[异常]");
                SqlProcessor.uploadStoreErrorLog("一键入库失败:" + ex.Message, "proRemoteOrder");
                // jOrder is null when data was missing or not an object, hence the
                // null-conditional access.
                debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson(replyType, msgId, ex.Message,
                    new Dictionary<string, object> { { "orderId", jOrder?["orderId"]?.ToString() } }, ResponseCode.CommonException));
            }
            finally
            {
                if (sqlConn != null)
                {
                    sqlConn.Close();
                }
            }
        }

        /// <summary>
        /// Creates a drug record in four steps; the first step that returns false stops the chain
        /// and sets the reply message, and no transaction spans the steps.
        /// </summary>
        private static void proAppendDrugInfo(string msgId, JObject requstObj, Log debugLog)
        {
            PurchaseOrderProcessBase erp = ErpProcess;
            string message = "";
            bool isCreated = false;
            try
            {
                // Each step takes requstObj by ref, so later steps and the drugCode lookup below
                // see whatever object the earlier steps left.
                if (!erp.BeforeCreateDrugInfo(msgId, ref requstObj, debugLog))
                {
                    message = "新建首营准备失败";
                }
                else if (!erp.InitDrugInfo(msgId, ref requstObj, debugLog))
                {
                    message = "新建首营资料处理失败";
                }
                else if (!erp.CheckDrugInfo(msgId, ref requstObj, debugLog))
                {
                    message = "药品编码已存在或查重失败";
                }
                else if (!erp.proCreatDrugInfo(msgId, ref requstObj, debugLog))
                {
                    message = "创建药品首营资料失败";
                }
                else
                {
                    isCreated = true;
                    message = "新建首营成功";
                }
            }
            catch (Exception ex)
            {
                // An exception from any step also ends the chain, and its message becomes the
                // reply.
                message = ex.Message;
                SqlProcessor.uploadStoreErrorLog("新建首营出现异常:" + ex.Message, "proRemoteOrder");
            }
            // Read after the steps, so a step that replaced requstObj decides which drugCode is
            // echoed back; a missing data object or missing code gives an empty code.
            JObject drugObj = requstObj?["data"] as JObject;
            string drugCode = drugObj?["drugCode"] == null ? "" : drugObj["drugCode"].ToString();
            debugLog.displayLog(message + " 药品编码:" + drugCode, isCreated ? "[成功]" : "[异常]");
            // A reply is sent on every outcome, with 4001 only when all four steps succeeded.
            debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson((int)EnumClass.UploadCommandId.rev_YWBACK_AppendDrugInfoResult, msgId, message,
                new Dictionary<string, object> { { "drugCode", drugCode } }, isCreated ? 4001 : ResponseCode.CommonException));
        }

        /// <summary>
        /// Unlike the other handlers, this one logs nothing locally: the outcome goes only to the
        /// cloud, and exceptions also go to the uploaded error log.
        /// </summary>
        private static void proChangePrice(string msgId, JObject requstObj, Log debugLog)
        {
            int replyType = (int)EnumClass.UploadCommandId.rev_YWBACK_ChangePriceResult;
            try
            {
                if (!(requstObj["data"] is JObject))
                {
                    throw new Exception("socket收到的药品价格修改数据为空");
                }
                // A false result is answered with CommonException, the same code used for an
                // exception, but it is not uploaded to the error log.
                bool changed = ErpProcess.ChangePrice(msgId, ref requstObj, debugLog);
                debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson(replyType, msgId, changed ? "药品价格修改成功" : "药品价格修改未成功", null, changed ? 4001 : ResponseCode.CommonException));
            }
            catch (Exception ex)
            {
                SqlProcessor.uploadStoreErrorLog("药品价格修改出现异常:" + ex.Message, "proRemoteOrder");
                debugLog.SendData(JsonProcess.readRemoteOrderInfoToJson(replyType, msgId, ex.Message, null, ResponseCode.CommonException));
            }
        }
    }
}
