/*
 * Reads an Excel sheet the user picks, turns each data row into a JSON object keyed by the header
 * row, and for each row runs a configured duplicate-check query and, only when that reports no
 * match, a configured insert query inside its own transaction. OpenFileToGetExcel checks both
 * config keys, stores the chosen path in filePath, creates the progress box and starts ExcelOp on
 * a new thread, which reads those two fields. ExcelOp writes a status word into the last used
 * column of each processed row and saves the workbook after every row. It always ends in ClosePro,
 * which closes the workbook, quits Excel and closes the progress box.
 */
using System;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using System.Data;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using Excel = Microsoft.Office.Interop.Excel;

namespace StoreManager
{
    class FistSaleBatch
    {
        /// <summary>
        /// Created on the UI thread before the worker starts, then updated and closed from the
        /// worker thread through ChangeTip, ChangeTip2 and CloseTip.
        /// </summary>
        MessageTipBox messageTipBox = null;
        Thread CreateBatchProcess = null;
        /// <summary>
        /// Set before the worker thread starts and read by it. ExcelOp both opens this file and
        /// saves back over it.
        /// </summary>
        private string filePath = "";
        private Log debugLog;

        public FistSaleBatch()
        {
            // debugLog stays null when the main window or its log is not available.
            if ((Global.getNewMain() != null) && (Global.getNewMain().DebugLog != null))
            {
                debugLog = Global.getNewMain().DebugLog;
            }
        }

        /// <summary>
        /// 选择excel文件并开始批量新建首营
        /// </summary>
        public void OpenFileToGetExcel()
        {
            // Both SQL templates must exist in the system config before any file is opened, since
            // ExcelOp reads them later without checking.
            if (!SysConfigManager.Instance.IsKeyAndValueExist("FistSaleBatchSql"))
            {
                MessageBox.Show("未配置批量新建首营语句");
                return;
            }
            if (!SysConfigManager.Instance.IsKeyAndValueExist("FistSaleBatchSameSql"))
            {
                MessageBox.Show("未配置批量新建首营查重语句");
                return;
            }
            OpenFileDialog openFileDialog = new OpenFileDialog();
              if (openFileDialog.ShowDialog() == DialogResult.OK)
              {
                filePath = openFileDialog.FileName;
                messageTipBox = new MessageTipBox("正在新建首营中...请稍等");
                // The whole parse-and-insert run happens off the calling thread, so this method
                // returns as soon as the thread is started.
                CreateBatchProcess = new Thread(ExcelOp);
                CreateBatchProcess.Start();
              }
        }

        public void ExcelOp()
        {
            if (string.IsNullOrWhiteSpace(filePath.Trim()))
            {
                MessageBox.Show("没有找到文件");
                return;
            }
            string excelPath = filePath.Trim();
            JObject tmpObj = null;
            Dictionary<int, string> indexToCol = new Dictionary<int, string>();
            JArray sumArray = new JArray();
            List<int> rowNums = new List<int>();


            Excel.Application excel = new Excel.Application();
            Excel.Workbook wb = null;
            excel.Visible = false;
            excel.DisplayAlerts = false;
            excel.AlertBeforeOverwriting = false;

            // Missing.Value fills each optional COM parameter of Workbooks.Open so Excel uses its
            // defaults.
            object Nothing = System.Reflection.Missing.Value;

            try
            {
                wb = excel.Workbooks.Open(excelPath, Nothing, Nothing, Nothing, Nothing, Nothing, Nothing, Nothing, Nothing, Nothing, Nothing, Nothing, Nothing, Nothing, Nothing);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // wb is still null here, so ClosePro only quits Excel and closes the tip box.
                ClosePro(filePath, excel, wb);
                return;
            }

            //指向Sheets(1)，也可以指定Sheets("Name") 
            Excel.Worksheet worksheet = (Excel.Worksheet)wb.Worksheets[1];

            int Nr = 0;
            int Nc = 0;

            string tmp = "";
            //以下是对刚取到的sheet进行处理。 
            IDbConnection sqlConn = null;
            IDbCommand sqlCmd = null;

            try
            {
                // UsedRange sizes the loop, so blank rows or columns beyond the data are never
                // visited.
                Nr = worksheet.UsedRange.Rows.Count;
                Nc = worksheet.UsedRange.Columns.Count;
                sumArray.Clear();
                
                for (int r = 1; r <= Nr; r++)
                {
                    // A row is taken only if its first cell is non-blank. The header row is read
                    // the same way, so its first cell must be filled for indexToCol to get its
                    // column names.
                    if (worksheet.Cells[r, 1] == null || worksheet.Cells[r, 1].Value2 == null || string.IsNullOrWhiteSpace(worksheet.Cells[r, 1].Value2.ToString())
                        )
                    {
                        continue;
                    }
                    else
                    {
                        if (worksheet.Rows[r] == null)
                        {
                            continue;
                        }
                        tmpObj = new JObject();
                        for (int c = 1; c <= Nc; c++)
                        {
                            //防止单元格类型不是字符串而导致报错
                            if (worksheet.Cells[r, c] == null || worksheet.Cells[r, c].Value2 == null)
                            {
                                tmp = "";
                            }
                            else {
                                tmp = worksheet.Cells[r, c].Value2.ToString().Trim();
                            }
                            
                            //保存累次列名
                            if (r == 1)
                            {
                                // An empty header only raises a message. Parsing continues and the
                                // column is keyed by the empty string.
                                if (string.IsNullOrEmpty(tmp)) {
                                    MessageBox.Show("抬头列名有一个是空的");
                                }
                                tmpObj[tmp] = "";
                                // Data rows look up their keys by column index here. If two
                                // headers share a name, the later column's value overwrites the
                                // earlier one in each row object.
                                indexToCol[c] = tmp;
                            }
                            else {
                                tmpObj[indexToCol[c]] = tmp;
                            }
                        }
                        if (r > 1)
                        {
                            sumArray.Add(tmpObj);
                            // rowNums runs parallel to sumArray, so index s in the insert loop
                            // maps back to the sheet row where its status is written.
                            rowNums.Add(r);
                            // Progress is the current row over the used row count, for example row
                            // 5 of 10 shows 50%.
                            messageTipBox.ChangeTip2("解析进度" + ((float)r / (float)Nr * 100).ToString() + "%");
                        }
                    }

                }
                messageTipBox.ChangeTip("excel已解析完成");
                string sql = SysConfigManager.Instance.SysConfigData["FistSaleBatchSql"].ToString();
                string Checksql = SysConfigManager.Instance.SysConfigData["FistSaleBatchSameSql"].ToString();
                // One connection and command are shared by every check and insert in the loop
                // below.
                SqlProcessor.getSqlConForOrderSync(ref sqlConn, ref sqlCmd);
                JObject fistObj;
                int count = sumArray.Count;
                for (int s = 0, sLen = sumArray.Count; s < sLen; s++)
                {
                    // 0 stays only if the check never returned. CheckDrugInfo otherwise yields 1
                    // for duplicate, 2 for clear or 3 for query error.
                    int isCze = 0;
                    bool isSucess = false;
                    fistObj = (JObject)sumArray[s];
                    try
                    {

                        isCze = CheckDrugInfo(Checksql, fistObj, sqlConn, sqlCmd, debugLog);
                        // Only a clear check (2) leads to an insert. isSucess stays false
                        // otherwise.
                        if (isCze == 2)
                        {
                            isSucess = proCreatDrugInfo(sql, fistObj, sqlConn, sqlCmd, debugLog);
                        }

                    }
                    catch(Exception err)
                    {
                        // An exception from a row is logged by its 序号 column and the loop moves
                        // on, with the row's status chosen from whatever isCze holds.
                        debugLog.displayLog("序号: " + sumArray[s]["序号"].ToString() + " 出现异常", "[异常]");
                    }

                    // Each outcome is logged by the row's 序号 value and written as a word into
                    // column Nc of the row's own sheet line.
                    switch (isCze)
                    {
                        case 0:
                            debugLog.displayLog("序号: " + sumArray[s]["序号"].ToString() + " 新建首营查重未查", "[异常]");
                            ((Excel.Range)worksheet.Cells[rowNums[s], Nc]).Value2 = "未查";
                            break;
                        case 1:
                            debugLog.displayLog("序号: " + sumArray[s]["序号"].ToString() + " 新建首营查重重复", "[异常]");
                            ((Excel.Range)worksheet.Cells[rowNums[s], Nc]).Value2 = "重复";
                            break;
                        case 2:
                            if (isSucess)
                            {
                                debugLog.displayLog("序号: " + sumArray[s]["序号"].ToString() + " 新建首营成功", "[成功]");
                                ((Excel.Range)worksheet.Cells[rowNums[s], Nc]).Value2 = "成功";
                            }
                            else
                            {
                                debugLog.displayLog("序号: " + sumArray[s]["序号"].ToString() + " 新建首营失败", "[异常]");
                                ((Excel.Range)worksheet.Cells[rowNums[s], Nc]).Value2 = "失败";
                            }

                            break;
                        case 3:
                            debugLog.displayLog("序号: " + sumArray[s]["序号"].ToString() + " 新建首营查重异常", "[异常]");
                            ((Excel.Range)worksheet.Cells[rowNums[s], Nc]).Value2 = "异常";
                            break;
                        default:
                            debugLog.displayLog("序号: " + sumArray[s]["序号"].ToString() + " 新建首营查重异常", "[异常]");
                            ((Excel.Range)worksheet.Cells[rowNums[s], Nc]).Value2 = "异常";

                            break;
                    }

                    // Saving after every row keeps the statuses written so far in the file even if
                    // a later row stops the run.
                    excel.ActiveWorkbook.SaveAs(filePath, wb.FileFormat, Type.Missing, Type.Missing, Type.Missing, Type.Missing, XlSaveAsAccessMode.xlNoChange, Type.Missing, Type.Missing, Type.Missing, Type.Missing);

                    // s starts at 0, so the first row reports 0% and the last reports
                    // (count-1)/count, for example 75% when there are 4 rows.
                    messageTipBox.ChangeTip2("新建首营进度" + ((float)s / (float)count * 100).ToString() + "%");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // The connection opened before the insert loop is closed whether the run finished
                // or threw, and only then is Excel shut down.
                if (sqlConn != null)
                {
                    sqlConn.Close();
                }
                ClosePro(filePath, excel, wb);
            }

        }

        //强行杀死所有的进程
        public void ClosePro(string excelPath, Excel.Application excel, Excel.Workbook wb)
        {
            // Looks up processes whose name equals the passed string and kills any that have not
            // yet exited.
            Process[] myProcess = Process.GetProcessesByName(excelPath);
            if (myProcess.Length != 0)
            {
                foreach (Process temp in myProcess)
                {
                    if (!temp.HasExited)
                    {
                        temp.Kill();
                    }
                }
            }

            if (wb != null)
            {
                // Closing with true saves pending changes to the workbook before Excel quits.
                wb.Close(true, Type.Missing, Type.Missing);
            }
            excel.Quit();
            GC.GetGeneration(excel);
            // The tip box is closed on every exit path of ExcelOp that reaches here, including an
            // open failure.
            if (messageTipBox != null)
            {
                messageTipBox.CloseTip("新建首营已完成");
            }
        }

        private bool proCreatDrugInfo(string sql, JObject requstObj, IDbConnection sqlConn, IDbCommand sqlCmd, Log debugLog)
        {
            bool isSucess = false;
            JObject drugObj = requstObj;

            string processSql = sql;
            // Each row gets its own transaction on the shared connection, bound to the shared
            // command so the insert runs inside it.
            IDbTransaction trans = sqlConn.BeginTransaction();
            sqlCmd.Transaction = trans;
            try
            {
                // JsonProcess.replaceStr is given the SQL template together with the row object,
                // and the statement it returns is what gets executed.
                processSql = JsonProcess.replaceStr(processSql, drugObj, null, "药品首营资料创建");
                int row = 0;
                try
                {
                    row = SqlProcessor.ExecuteCommd(processSql, sqlCmd);//执行

                }
                catch (Exception e)
                {
                    debugLog.displayLog("创建药品首营资料异常 异常信息是：" + (drugObj.ToString()), "[异常]");
                    debugLog.displayLog("创建药品首营资料异常 异常语句信息是：" + (processSql), "[异常]");
                    // Rethrowing sends control to the outer catch, which rolls back and returns
                    // false.
                    throw e;
                }
                // An affected-row count of zero or less is treated as failure, yet the transaction
                // is still committed.
                if (row <= 0)
                {
                    debugLog.displayLog("创建药品首营资料未创建成功 药品信息是：" + (drugObj.ToString()), "[异常]");
                    debugLog.displayLog("创建药品首营资料未创建成功 异常语句信息是：" + (processSql), "[异常]");
                    isSucess = false;
                }
                else
                {
                    isSucess = true;
                }
                trans.Commit();
            }
            catch (Exception e)
            {
                Console.WriteLine("Commit Exception Type: {0}", e.GetType());
                Console.WriteLine("  Message: {0}", e.Message);
                debugLog.displayLog(e.Message, "[异常]");
                // Attempt to roll back the transaction.
                try
                {
                    // Rollback can itself throw, for example on a closed connection, so it has its
                    // own catch and the method still returns false.
                    trans.Rollback();
                }
                catch (Exception ex)
                {
                    // This catch block will handle any errors that may have occurred
                    // on the server that would cause the rollback to fail, such as
                    // a closed connection.
                    Console.WriteLine("Rollback Exception Type: {0}", ex.GetType());
                    Console.WriteLine("  Message: {0}", ex.Message);
                    debugLog.displayLog(e.Message, "[异常]");

                }
                isSucess = false;
            }
            return isSucess;
        }

        private int CheckDrugInfo(string sql, JObject requstObj, IDbConnection sqlConn, IDbCommand sqlCmd, Log debugLog)
        {
            int result = 0;
            try
            {
                string processSql = JsonProcess.replaceStr(sql, requstObj, null, "批量首营药品编码查询");
                // Any non-empty result from the check query counts as an existing record.
                string UntreatedAmount = SqlProcessor.GetResultStrinFormSQL(processSql, sqlCmd);
                if (!string.IsNullOrEmpty(UntreatedAmount)) {
                    result = 1;
                }
                else
                {
                    debugLog.displayLog("药品首营查重通过,没有该重复编码", "[成功]");
                    result = 2;
                }
            }
            catch (Exception e)
            {
                // Errors are kept inside this method and turned into code 3, so ExcelOp marks the
                // row 异常 rather than stopping.
                result = 3;
                debugLog.displayLog("查询药品编码是否存在发现异常 异常信息是：" + (e.Message), "[异常]");
            }
            return result;
        }
    }
}
