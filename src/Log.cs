/*
 * Formats timestamped log lines, echoes each one to the console and appends it to an optional text
 * box from any thread; SendData logs a reply before passing it to RemoteOrder.Send.
 */
using System;
using System.Windows.Forms;

namespace StoreManager
{
    /// <summary>
    /// 运行日志: 写入主窗口的日志框(任意线程可调用), 回复经socket发回云端
    /// </summary>
    class Log
    {
        private TextBoxBase logView;

        public Log(TextBoxBase view = null)
        {
            logView = view;
        }

        public void displayLog(string msg, string tag = "")
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + (string.IsNullOrEmpty(tag) ? "" : tag + " ") + msg;
            Console.WriteLine(line);
            // BeginInvoke needs a live window handle, so lines logged before the box exists or
            // after it closes reach only the console.
            if (logView == null || logView.IsDisposed || !logView.IsHandleCreated)
            {
                return;
            }
            try
            {
                // Asynchronous, so a worker thread never waits on the UI thread; exceptions thrown
                // while posting are swallowed.
                logView.BeginInvoke(new Action(() => logView.AppendText(line + Environment.NewLine)));
            }
            catch (Exception)
            {
            }
        }

        public void SendData(string json)
        {
            displayLog("发送回复:" + json, "");
            RemoteOrder.Send(json);
        }
    }
}
