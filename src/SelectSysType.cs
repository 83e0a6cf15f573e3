/*
 * A modal picker that binds a list of SysType items by TypeName and hands back the chosen TypeId
 * through a ref parameter.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace StoreManager
{
    /// <summary>
    /// 选择药店的ERP系统类型
    /// </summary>
    public partial class SelectSysType : Form
    {
        public SelectSysType()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 模态显示系统类型列表, 返回选中的TypeId, 未选择关闭时为""
        /// </summary>
        public void Show(List<SysType> list, ref string typeId)
        {
            listSysType.DisplayMember = "TypeName";
            listSysType.DataSource = list;
            // Cleared after binding so nothing starts selected.
            listSysType.SelectedIndex = -1;
            typeId = "";
            if (ShowDialog() == DialogResult.OK && listSysType.SelectedItem != null)
            {
                typeId = ((SysType)listSysType.SelectedItem).TypeId;
            }
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            if (listSysType.SelectedItem != null)
            {
                // Setting DialogResult closes the modal form; with no selection the click does
                // nothing.
                DialogResult = DialogResult.OK;
            }
        }
    }
}
