/*
 * Data shape of one cloud-sent menu entry; SupMenu holds its child entries, and MainNew shows one
 * level of them under each root.
 */
using System.Collections.Generic;

namespace StoreManager
{
    /// <summary>
    /// 云端下发的药店菜单
    /// </summary>
    class MenuConfig
    {
        public string KeyWork { get; set; }
        public int MenuId { get; set; }
        public int ParentId { get; set; }
        public int Status { get; set; }
        public string MenuName { get; set; }
        public string Url { get; set; }
        public string Logo { get; set; }
        public List<MenuConfig> SupMenu { get; set; }
    }
}
