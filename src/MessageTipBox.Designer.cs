namespace StoreManager
{
    partial class MessageTipBox
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        private void InitializeComponent()
        {
            this.labelTip = new System.Windows.Forms.Label();
            this.labelTip2 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // labelTip
            // 
            this.labelTip.Location = new System.Drawing.Point(12, 15);
            this.labelTip.Name = "labelTip";
            this.labelTip.Size = new System.Drawing.Size(296, 20);
            this.labelTip.TabIndex = 0;
            this.labelTip.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // labelTip2
            // 
            this.labelTip2.Location = new System.Drawing.Point(12, 45);
            this.labelTip2.Name = "labelTip2";
            this.labelTip2.Size = new System.Drawing.Size(296, 20);
            this.labelTip2.TabIndex = 1;
            this.labelTip2.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // MessageTipBox
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(320, 80);
            this.Controls.Add(this.labelTip2);
            this.Controls.Add(this.labelTip);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "MessageTipBox";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "提示";
            this.TopMost = true;
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.Label labelTip;
        private System.Windows.Forms.Label labelTip2;
    }
}
