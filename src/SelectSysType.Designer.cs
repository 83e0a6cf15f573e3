namespace StoreManager
{
    partial class SelectSysType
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
            this.listSysType = new System.Windows.Forms.ListBox();
            this.btnOk = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // labelTip
            // 
            this.labelTip.AutoSize = true;
            this.labelTip.Location = new System.Drawing.Point(12, 9);
            this.labelTip.Name = "labelTip";
            this.labelTip.Size = new System.Drawing.Size(161, 12);
            this.labelTip.TabIndex = 0;
            this.labelTip.Text = "请选择药店使用的ERP系统类型";
            // 
            // listSysType
            // 
            this.listSysType.FormattingEnabled = true;
            this.listSysType.ItemHeight = 16;
            this.listSysType.Location = new System.Drawing.Point(14, 30);
            this.listSysType.Name = "listSysType";
            this.listSysType.Size = new System.Drawing.Size(260, 196);
            this.listSysType.TabIndex = 1;
            this.listSysType.DoubleClick += new System.EventHandler(this.btnOk_Click);
            // 
            // btnOk
            // 
            this.btnOk.Location = new System.Drawing.Point(199, 235);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(75, 23);
            this.btnOk.TabIndex = 2;
            this.btnOk.Text = "确定";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // SelectSysType
            // 
            this.AcceptButton = this.btnOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(288, 268);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.listSysType);
            this.Controls.Add(this.labelTip);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SelectSysType";
            this.Text = "选择系统类型";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Label labelTip;
        private System.Windows.Forms.ListBox listSysType;
        private System.Windows.Forms.Button btnOk;
    }
}
