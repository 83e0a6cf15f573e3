namespace StoreManager
{
    partial class MainNew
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
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.toolMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.fistSaleBatchMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.checkUpdateMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.logBox = new System.Windows.Forms.TextBox();
            this.menuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolMenuItem});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(784, 25);
            this.menuStrip1.TabIndex = 0;
            // 
            // toolMenuItem
            // 
            this.toolMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fistSaleBatchMenuItem,
            this.checkUpdateMenuItem});
            this.toolMenuItem.Name = "toolMenuItem";
            this.toolMenuItem.Size = new System.Drawing.Size(44, 21);
            this.toolMenuItem.Text = "工具";
            // 
            // fistSaleBatchMenuItem
            // 
            this.fistSaleBatchMenuItem.Name = "fistSaleBatchMenuItem";
            this.fistSaleBatchMenuItem.Size = new System.Drawing.Size(148, 22);
            this.fistSaleBatchMenuItem.Text = "批量新建首营";
            this.fistSaleBatchMenuItem.Click += new System.EventHandler(this.fistSaleBatchMenuItem_Click);
            // 
            // checkUpdateMenuItem
            // 
            this.checkUpdateMenuItem.Name = "checkUpdateMenuItem";
            this.checkUpdateMenuItem.Size = new System.Drawing.Size(148, 22);
            this.checkUpdateMenuItem.Text = "检查更新";
            this.checkUpdateMenuItem.Click += new System.EventHandler(this.checkUpdateMenuItem_Click);
            // 
            // logBox
            // 
            this.logBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.logBox.Location = new System.Drawing.Point(0, 25);
            this.logBox.Multiline = true;
            this.logBox.Name = "logBox";
            this.logBox.ReadOnly = true;
            this.logBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.logBox.Size = new System.Drawing.Size(784, 436);
            this.logBox.TabIndex = 1;
            this.logBox.WordWrap = false;
            // 
            // MainNew
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(784, 461);
            this.Controls.Add(this.logBox);
            this.Controls.Add(this.menuStrip1);
            this.MainMenuStrip = this.menuStrip1;
            this.Name = "MainNew";
            this.Text = "StoreManager";
            this.Load += new System.EventHandler(this.MainNew_Load);
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem toolMenuItem;
        private System.Windows.Forms.ToolStripMenuItem fistSaleBatchMenuItem;
        private System.Windows.Forms.ToolStripMenuItem checkUpdateMenuItem;
        private System.Windows.Forms.TextBox logBox;
    }
}
