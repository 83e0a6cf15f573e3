/*
 * A non-modal progress window that shows itself on construction; worker threads change or close
 * its labels through RunOnUi, which moves each change onto the UI thread.
 */
using System;
using System.Windows.Forms;

namespace StoreManager
{
    /// <summary>
    /// 显示处理进度的小窗口, 可在工作线程中更新
    /// </summary>
    public partial class MessageTipBox : Form
    {
        public MessageTipBox(string tip)
        {
            InitializeComponent();
            labelTip.Text = tip;
            Show();
        }

        private void RunOnUi(Action action)
        {
            // Once CloseTip has closed the form it is disposed, so later updates are silently
            // dropped.
            if (IsDisposed)
            {
                return;
            }
            if (InvokeRequired)
            {
                // Invoke is synchronous: the worker waits until the label has changed.
                Invoke(action);
            }
            else
            {
                action();
            }
        }

        public void ChangeTip(string tip)
        {
            RunOnUi(() => labelTip.Text = tip);
        }

        public void ChangeTip2(string tip)
        {
            RunOnUi(() => labelTip2.Text = tip);
        }

        public void CloseTip(string tip)
        {
            RunOnUi(() =>
            {
                labelTip.Text = tip;
                Refresh();
                Close();
            });
        }
    }
}
