/*
 * Main window that writes each start-up step to its log box and, on Load, runs the start-up chain:
 * read and check local config, require a valid store binding, detect the ERP type, settle the
 * database connection string, fetch cloud config, then build menus, create the updater and start
 * the socket client through RemoteOrder. A failed step logs and returns early, so later steps such
 * as menus, updates and the socket are skipped; an invalid binding reported during the config
 * request ends the process. Menu items from the cloud open their URL with the shell.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace StoreManager
{
    /// <summary>
    /// 主窗口: 显示运行日志, 启动时检查配置、绑定药店、获取云端配置并连接socket
    /// </summary>
    public partial class MainNew : Form
    {
        internal Log DebugLog;
        public bool isExitEXEImmediately = false;
        private Update update;

        public MainNew()
        {
            InitializeComponent();
            // Created after InitializeComponent because logBox exists only from then on.
            DebugLog = new Log(logBox);
        }

        private void MainNew_Load(object sender, EventArgs e)
        {
            StartUp();
        }

        /// <summary>
        /// 启动流程, 每一步写入日志
        /// </summary>
        internal void StartUp()
        {
            Global.setNewMain(this);
            DebugLog.displayLog("药店助手启动 当前版本:" + Global.CurrentVersion, "");
            SysConfigManager config = SysConfigManager.Instance;
            // Set early because uploadStoreErrorLog sends nothing while the domain is empty.
            Global.setDomain(config.CheckAndGetDomain());
            DebugLog.displayLog("服务地址:" + Global.getDomain(), "");
            config.CheckTimeOut();
            config.CheckUrl();
            config.CheckCharacter();
            DebugLog.displayLog("配置文件检查完成", "[成功]");

            // An expired time check and a missing binding are treated alike: start-up stops,
            // update stays null and no socket is opened.
            JObject storeGuid = config.IsTimeValid() ? config.ReadStoreGuid() : null;
            if (storeGuid == null)
            {
                DebugLog.displayLog("药店未绑定或绑定已过期, 不连接云端", "[异常]");
                return;
            }
            Global.setToken(storeGuid["token"].ToString());
            // storeId must be text that int.Parse accepts.
            Global.setDrugStoreID(int.Parse(storeGuid["storeId"].ToString()));
            Global.setIsLogin(true);
            DebugLog.displayLog("药店已绑定 药店编号:" + Global.getDrugStoreID(), "[成功]");

            try
            {
                config.CheckSystemType();
            }
            catch (Exception ex)
            {
                DebugLog.displayLog("获取ERP系统类型失败:" + ex.Message, "[异常]");
                // Reaches the cloud because the domain was already set above.
                SqlProcessor.uploadStoreErrorLog("获取ERP系统类型失败:" + ex.Message, "CheckSystemType");
                return;
            }
            DebugLog.displayLog("ERP系统类型:" + config.GetValue("systemName") + " 数据库类型:" + config.GetValue("sqlType") + " ERP简称:" + config.GetValue("erpUniName"), "[成功]");

            // A stored string wins; otherwise FindOfficialDb derives one and writes it to the
            // config, so the next start takes this branch.
            if (config.IsKeyAndValueExist("sqlConnString"))
            {
                Global.setSqlConnString(config.GetValue("sqlConnString").ToString());
            }
            else
            {
                FindOfficialDb();
            }

            string configError = null;
            bool configLoaded = false;
            // The callbacks only set flags, which are read as soon as the call returns.
            SysConfigRequest.Instance.RequestSysConfig(() => configLoaded = true, msg => configError = msg);
            // Checked before configError so an invalid binding exits even when an error message
            // was also set.
            if (isExitEXEImmediately)
            {
                DebugLog.displayLog("药店绑定无效, 程序退出:" + configError, "[异常]");
                MessageBox.Show("药店绑定无效, 请重新绑定药店\r\n" + configError, "药店助手");
                Environment.Exit(0);
            }
            if (configError != null)
            {
                DebugLog.displayLog(configError, "[异常]");
            }
            if (!configLoaded)
            {
                return;
            }
            DebugLog.displayLog("已获取云端配置", "[成功]");
            BuildMenus();
            // Created only after cloud config loads; the update menu relies on it staying null
            // otherwise.
            update = new Update(Global.CurrentVersion);

            SysConfigRequest.Instance.getSocketServerConnectInfo(null,
                () => DebugLog.displayLog("获取socket服务地址失败, 使用默认地址", "[异常]"));
            // Ip and Port are read here whether or not the lookup above succeeded.
            DebugLog.displayLog("连接socket服务 " + SysConfigRequest.Instance.Ip + ":" + SysConfigRequest.Instance.Port, "");
            RemoteOrder.Start(SysConfigRequest.Instance.Ip, SysConfigRequest.Instance.Port, DebugLog);
        }

        /// <summary>
        /// 未配置数据库连接时, 按ERP类的默认参数寻找正式数据库
        /// </summary>
        internal void FindOfficialDb()
        {
            PurchaseOrderProcessBase erp = RemoteOrder.ErpProcess;
            string dbName = erp.getOfficialDbName();
            // An empty name or the selection prompt text means no database was found.
            if (string.IsNullOrEmpty(dbName) || dbName.Equals("请选择数据库所在文件"))
            {
                DebugLog.displayLog("未找到ERP数据库, 请在SysConfig.ini中配置sqlConnString", "[异常]");
                return;
            }
            JObject param = erp.getDefaultDBParam();
            string host = param["host"].ToString();
            string connString;
            if (SysConfigManager.Instance.GetValue("sqlType").ToString().Equals("mysql"))
            {
                // For MySQL the host may carry a port after a comma: "dbhost,3307" gives server
                // dbhost and port 3307, while "dbhost" alone gives port 3306.
                connString = string.Format("server={0};port={1};database={2};user id={3}; password={4};CharSet=utf8; ",
                    host.Split(',')[0], host.Contains(",") ? host.Split(',')[1] : "3306", dbName, param["user"], param["pw"]);
            }
            else
            {
                connString = string.Format("server={0};database={1};uid={2};pwd={3};Trusted_Connection=Yes", host, dbName, param["user"], param["pw"]);
            }
            // Persisted so later starts use the stored string instead of searching again.
            SysConfigManager.Instance.WriteConfigData("sqlConnString", connString);
            Global.setSqlConnString(connString);
            DebugLog.displayLog("找到ERP数据库:" + dbName + " 连接已写入配置:" + connString, "[成功]");
        }

        private void BuildMenus()
        {
            if (SysConfigRequest.Instance.MenuConfigs == null)
            {
                return;
            }
            foreach (MenuConfig menu in SysConfigRequest.Instance.MenuConfigs)
            {
                // Only two levels are built, each root and its direct SupMenu children, because
                // CreateMenuItem does not recurse.
                ToolStripMenuItem rootItem = CreateMenuItem(menu);
                if (menu.SupMenu != null)
                {
                    foreach (MenuConfig subMenu in menu.SupMenu)
                    {
                        rootItem.DropDownItems.Add(CreateMenuItem(subMenu));
                    }
                }
                menuStrip1.Items.Add(rootItem);
            }
            // Counts root entries only.
            DebugLog.displayLog("已加载药店菜单 " + SysConfigRequest.Instance.MenuConfigs.Count + " 项", "[成功]");
        }

        private ToolStripMenuItem CreateMenuItem(MenuConfig menu)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(menu.MenuName);
            item.Click += (s, e) =>
            {
                // Items with children only open their drop-down; leaf items start their Url
                // through the shell.
                if (menu.SupMenu != null && menu.SupMenu.Count > 0)
                {
                    return;
                }
                try
                {
                    Process.Start(menu.Url);
                }
                catch (Exception ex)
                {
                    DebugLog.displayLog("打开菜单地址失败:" + ex.Message, "[异常]");
                }
            };
            return item;
        }

        private void fistSaleBatchMenuItem_Click(object sender, EventArgs e)
        {
            new FistSaleBatch().OpenFileToGetExcel();
        }

        private void checkUpdateMenuItem_Click(object sender, EventArgs e)
        {
            if (update == null)
            {
                MessageBox.Show("药店未绑定或未获取到云端配置, 无法检查更新");
                return;
            }
            // Its boolean result picks which message is shown.
            bool started = update.CheckBeginUpdate(true);
            MessageBox.Show(started ? "发现新版本, 已启动升级程序" : "当前版本已是最新或无需升级");
        }
    }
}
