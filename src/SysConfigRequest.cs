/*
 * Holds one process-wide copy of the store client's server-delivered settings and fetches them
 * over HTTP POST with JSON bodies. getSocketServerConnectInfo asks for a socket host and port; on
 * any failure it falls back to O_ip/O_port. RequestSysConfig fetches the full configuration: SQL
 * templates, sync intervals, update and version data, store flags and a two-level menu tree. Its
 * SQL strings are then screened for certain keywords. O_ip/O_port are overwritten by
 * RequestSysConfig, so the socket fallback uses the server's values only after that call has
 * succeeded. The private Parse helpers turn missing or unparsable JSON values into the caller's
 * default, so one bad field never stops the rest from loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StoreManager
{
    class SysConfigRequest
    {
        /// <summary>
        /// Created eagerly when the class is first touched; the private constructor means Instance
        /// is the only way to reach the shared settings.
        /// </summary>
        private static readonly SysConfigRequest _instance = new SysConfigRequest();

        /// <summary>
        /// Ip/Port are the socket address actually in use. Only getSocketServerConnectInfo assigns
        /// them, either from the server reply or by copying O_ip/O_port.
        /// </summary>
        private string m_ip = "127.0.0.1";
        private string m_port = "8885";
        /// <summary>
        /// Fallback socket address. It starts at the loopback defaults and is replaced by
        /// socket_ip4/socket_port on each successful RequestSysConfig.
        /// </summary>
        private string o_ip = "127.0.0.1";
        private string o_port = "8885";
        private string sqlStrForInsertPchShtOrder = "";
        private string sqlStrForInsertPchShtDetail = "";
        private string sqlStrForUpdatePchShtOrder = "";
        private string sqlStrForUpdatePchShtDetail = "";
        private string sqlStrForInsertPchShtOtherItem = "";
        private string sqlStrForUpdatePchShtOtherItem = "";
        private string sqlStrForInsertPchPlanOrder = "";
        private string sqlStrForInsertPchPlanDetail = "";
        private string sqlStrForUpdatePchPlanOrder = "";
        private string sqlStrForUpdatePchPlanDetail = "";
        private string sqlStrForInsertPchPlanTotalItem = "";
        private string sqlStrForUpdatePchPlanTotalItem = "";


        private string sqlStrForInsertPchOrdTmpOrder = "";
        private string sqlStrForInsertPchOrdTmpDetail = "";
        private string sqlStrForUpdatePchOrdTmpOrder = "";
        private string sqlStrForUpdatePchOrdTmpDetail = "";
        /// <summary>
        /// Integer flag read from is_qck_pch (default 0). Unlike most settings it has a public
        /// setter, so other code may change it after loading.
        /// </summary>
        private int is_qck_pch = 0;

        private string sqlStrForInsertPchTransOrder = "";
        private string sqlStrForInsertPchTransDetail = "";
        private string sqlStrForUpdatePchTransOrder = "";
        private string sqlStrForUpdatePchTransDetail = "";

        private string sqlStrForInsertPchRejectedOrder = "";
        private string sqlStrForInsertPchRejectedDetail = "";
        private string sqlStrForUpdatePchRejectedOrder = "";
        private string sqlStrForUpdatePchRejectedDetail = "";
        private string sqlStrForCreateDrugInfo = "";
        private string sqlStrForDrugAllSortList = "";
        private string sqlStrForDrugInfoCode = "";
        private string sqlStrForNewDrugCode = "";
        /// <summary>
        /// Starts as a single space, but after any successful RequestSysConfig it holds either the
        /// server value or "" (ParseStr turns blank input into the default "").
        /// </summary>
        private string sqlStrForOptimizeDrugInfo = " ";

        private string sqlStrForGetOpList = "";
        private string sqlStrForGetWareList = "";
        private string sqlStrForAllDrugPrice = "";
        private string sqlStrForStoreProviderSql = "";
        private string sqlStrForDrugStock = "";

        private string sqlforGetDrugPrice = "";
        private string sqlforUpdateDrugPrice = "";

        private string sqlforGetStoreDrugInfo = "";
        private string sqlforGetAppendStoreDrugInfo = "";
        /// <summary>
        /// Stored as the raw string from the server with no date parsing; an absent or blank value
        /// gives "".
        /// </summary>
        private string lastDruginfoTime = "";


        private string sqlforGetStoreSupply = "";
        private string sqlforCreateStoreSupply = "";
        private string sqlforStoreSupplySortList = "";

        private string sqlforStoreOrderDetail = "";
        private string sqlforStoreOrder = "";
        /// <summary>
        /// Integer flags from is_syn_order and is_syn_pch, default 0 when absent or not an integer.
        /// </summary>
        private int isSynOrder = 0;
        private string sqlforstoreCustomer = "";

        private string sqlforStorePchOrder = "";
        private string sqlforStorePchOrderDetail = "";
        private int isSynPchOrder = 0;
        /// <summary>
        /// Initial interval values apply only until RequestSysConfig runs. Its parse defaults
        /// differ for some of them, for example druginfo_interval 180 against 60 here, and
        /// stock_interval 20 against 5.
        /// </summary>
        private int druginfoInterval = 60;
        private int stockInterval = 5;
        private int providerInterval = 60;
        private int orderInterval = 10;
        private int pchInterval = 60;
        private int priceInterval = 60;

        /// <summary>
        /// Integer flag (from is_force_update_new) kept separate from the bool isForceUpdate (from
        /// is_force_update); each has its own key and default.
        /// </summary>
        private int isForceUpdateNew = 1;
        private bool isForceUpdate = true;
        private string newVersion = "";
        private string packUrl = "";
        private string newestVersion = "";
        private string newestPackagUrl = "";
        private string systemVersion ="";
        private string drugstoreBranchId = "";
        /// <summary>
        /// RequestSysConfig parses toPcUrl with a default of "", so this initial value lasts only
        /// until a successful config load without that key.
        /// </summary>
        private string toPcUrl = "https://exe.store-portal.example/zdb/web/zdbao/orderPutaway.html?token=";
        private string importPasswd = "";
        private string storeUuid = "";
        private string systemType = "";
        private string ctime = "";
        private bool priceType = false;
        private bool isPriceAlert = false;
        private string priceAlertCtime = "";
        private string totalCost_30 = "";
        private string sqlStrForStorePurchase = "";
        private bool isDestopIntelli = true;
        private string sqlStrForModifyStock = "";
        private string sqlStrForQueryTempData = "";

        private int isOpenWeiShopRule = 0;
        private int haveOpenWeiShop = 0;
        private int littleShopCanShow = 0;
        private int littleShopOpenStatus = 0;
        private int littleShopAuditStatus = 0;
        private string sqlStrForInStockList = "";

        private bool isOpenIntelli = true;
        /// <summary>
        /// Stays null until a response carries a non-empty menuConfigs array, and becomes an empty
        /// list if parsing that array throws; callers must handle both.
        /// </summary>
        private List<MenuConfig> menuConfigs;

        private int userAmount = 0;

        private int channelStatus = 0;
        private int hospitalStatus = 0;

        private bool isMstoreOnline = false;

        /// <summary>
        /// Rebuilt on each successful RequestSysConfig and filled with most of the fetched SQL
        /// strings so one loop can screen them together. Some SQL-bearing fields, such as
        /// SqlStrForStoreProviderSql, are not added.
        /// </summary>
        private List<string> sqlStrList;
        private string qrCodeUrl = "";
        /// <summary>
        /// Kept as a string; RequestSysConfig defaults it to "0" when online_time is absent or
        /// blank.
        /// </summary>
        private string onlineTime = "0";
        private string qq = "";
        private string installOper = "";
        private int userStoreNum = 1;

        /// <summary>
        /// Private so no second instance can exist; all state lives in the single _instance.
        /// </summary>
        private SysConfigRequest()
        {
        }

        /// <summary>
        /// Shared accessor; every caller reads and writes the same object.
        /// </summary>
        public static SysConfigRequest Instance { get => _instance; }
        /// <summary>
        /// Private setter: only getSocketServerConnectInfo changes the active address.
        /// </summary>
        public string Ip
        {
            get => m_ip;
            private set => m_ip = value;
        }

        public string Port //端口号
        {
            get => m_port;
            private set => m_port = value;
        }

        /// <summary>
        /// Public setter, so code outside this class can also change the fallback that
        /// getSocketServerConnectInfo copies into Ip/Port.
        /// </summary>
        public string O_port //默认端口号
        {
            get { return o_port; }
            set { o_port = value; }
        }

        public string O_ip //默认 IP
        {
            get { return o_ip; }
            set { o_ip = value; }
        }

        /// <summary>
        /// Most SQL template properties below have private setters, so they change only when
        /// RequestSysConfig loads or clears them.
        /// </summary>
        public string SqlStrForInsertPchShtOrder
        {
            get => sqlStrForInsertPchShtOrder;
            private set => sqlStrForInsertPchShtOrder = value;
        }

        public string SqlStrForInsertPchShtDetail
        {
            get => sqlStrForInsertPchShtDetail;
            private set => sqlStrForInsertPchShtDetail = value;
        }

        public string SqlStrForUpdatePchShtOrder
        {
            get => sqlStrForUpdatePchShtOrder;
            private set => sqlStrForUpdatePchShtOrder = value;
        }

        public string SqlStrForUpdatePchShtDetail
        {
            get => sqlStrForUpdatePchShtDetail;
            private set => sqlStrForUpdatePchShtDetail = value;
        }

        public string SqlStrForInsertPchShtOtherItem
        {
            get => sqlStrForInsertPchShtOtherItem;
            private set => sqlStrForInsertPchShtOtherItem = value;
        }

        public string SqlStrForUpdatePchShtOtherItem
        {
            get => sqlStrForUpdatePchShtOtherItem;
            private set => sqlStrForUpdatePchShtOtherItem = value;
        }

        public string SqlStrForInsertPchPlanOrder
        {
            get => sqlStrForInsertPchPlanOrder;
            private set => sqlStrForInsertPchPlanOrder = value;
        }

        public string SqlStrForInsertPchPlanDetail
        {
            get => sqlStrForInsertPchPlanDetail;
            private set => sqlStrForInsertPchPlanDetail = value;
        }

        public string SqlStrForUpdatePchPlanOrder
        {
            get => sqlStrForUpdatePchPlanOrder;
            private set => sqlStrForUpdatePchPlanOrder = value;
        }

        public string SqlStrForUpdatePchPlanDetail
        {
            get => sqlStrForUpdatePchPlanDetail;
            private set => sqlStrForUpdatePchPlanDetail = value;
        }

        public string SqlStrForInsertPchPlanTotalItem
        {
            get => sqlStrForInsertPchPlanTotalItem;
            private set => sqlStrForInsertPchPlanTotalItem = value;
        }


        public string SqlStrForUpdatePchPlanTotalItem
        {
            get => sqlStrForUpdatePchPlanTotalItem;
            private set => sqlStrForUpdatePchPlanTotalItem = value;
        }

        public string SqlStrForInsertPchOrdTmpOrder
        {
            get => sqlStrForInsertPchOrdTmpOrder;
            private set => sqlStrForInsertPchOrdTmpOrder = value;
        }

        public string SqlStrForInsertPchOrdTmpDetail
        {
            get => sqlStrForInsertPchOrdTmpDetail;
            private set => sqlStrForInsertPchOrdTmpDetail = value;
        }

        public string SqlStrForUpdatePchOrdTmpOrder
        {
            get => sqlStrForUpdatePchOrdTmpOrder;
            private set => sqlStrForUpdatePchOrdTmpOrder = value;
        }

        public string SqlStrForUpdatePchOrdTmpDetail
        {
            get => sqlStrForUpdatePchOrdTmpDetail;
            private set => sqlStrForUpdatePchOrdTmpDetail = value;
        }

        /// <summary>
        /// Public setter, unlike most properties here; its value is overwritten on the next
        /// successful RequestSysConfig.
        /// </summary>
        public int Is_qck_pch
        {
            get => is_qck_pch;
            set => is_qck_pch = value;
        }

        public string SqlStrForInsertPchTransOrder
        {
            get => sqlStrForInsertPchTransOrder;
            private set => sqlStrForInsertPchTransOrder = value;
        }

        public string SqlStrForInsertPchTransDetail
        {
            get => sqlStrForInsertPchTransDetail;
            private set => sqlStrForInsertPchTransDetail = value;
        }

        public string SqlStrForUpdatePchTransOrder
        {
            get => sqlStrForUpdatePchTransOrder;
            private set => sqlStrForUpdatePchTransOrder = value;
        }

        public string SqlStrForUpdatePchTransDetail
        {
            get => sqlStrForUpdatePchTransDetail;
            private set => sqlStrForUpdatePchTransDetail = value;
        }

        public string SqlStrForInsertPchRejectedOrder
        {
            get => sqlStrForInsertPchRejectedOrder;
            private set => sqlStrForInsertPchRejectedOrder = value;
        }

        public string SqlStrForInsertPchRejectedDetail
        {
            get => sqlStrForInsertPchRejectedDetail;
            private set => sqlStrForInsertPchRejectedDetail = value;
        }

        public string SqlStrForUpdatePchRejectedOrder
        {
            get => sqlStrForUpdatePchRejectedOrder;
            private set => sqlStrForUpdatePchRejectedOrder = value;
        }

        public string SqlStrForUpdatePchRejectedDetail
        {
            get => sqlStrForUpdatePchRejectedDetail;
            private set => sqlStrForUpdatePchRejectedDetail = value;
        }

        public string SqlStrForCreateDrugInfo
        {
            get => sqlStrForCreateDrugInfo;
            private set => sqlStrForCreateDrugInfo = value;
        }

        public string SqlStrForDrugAllSortList
        {
            get => sqlStrForDrugAllSortList;
            private set => sqlStrForDrugAllSortList = value;
        }

        public string SqlStrForDrugInfoCode
        {
            get => sqlStrForDrugInfoCode;
            private set => sqlStrForDrugInfoCode = value;
        }

        public string SqlStrForNewDrugCode
        {
            get => sqlStrForNewDrugCode;
            private set => sqlStrForNewDrugCode = value;
        }

        public string SqlStrForOptimizeDrugInfo
        {
            get => sqlStrForOptimizeDrugInfo;
            private set => sqlStrForOptimizeDrugInfo = value;
        }

        public string SqlStrForGetOpList
        {
            get => sqlStrForGetOpList;
            private set => sqlStrForGetOpList = value;
        }

        public string SqlStrForGetWareList
        {
            get => sqlStrForGetWareList;
            private set => sqlStrForGetWareList = value;
        }

        public string SqlStrForAllDrugPrice
        {
            get => sqlStrForAllDrugPrice;
            private set => sqlStrForAllDrugPrice = value;
        }

        public string SqlStrForStoreProviderSql
        {
            get => sqlStrForStoreProviderSql;
            private set => sqlStrForStoreProviderSql = value;
        }

        public string SqlStrForDrugStock
        {
            get => sqlStrForDrugStock;
            private set => sqlStrForDrugStock = value;
        }

        public string SqlforGetStoreDrugInfo
        {
            get => sqlforGetStoreDrugInfo;
            private set => sqlforGetStoreDrugInfo = value;
        }

        public string SqlforGetAppendStoreDrugInfo
        {
            get => sqlforGetAppendStoreDrugInfo;
            private set => sqlforGetAppendStoreDrugInfo = value;
        }

        /// <summary>
        /// Taken from lastDruginfoTime in the response; the setter is never used, because
        /// RequestSysConfig writes the field directly.
        /// </summary>
        public string LastDruginfoTime
        {
            get => lastDruginfoTime;

            private set => lastDruginfoTime = value;
        }

        public string SqlforGetStoreSupply
        {
            get => sqlforGetStoreSupply;

            private set => sqlforGetStoreSupply = value;
        }

        public string SqlforCreateStoreSupply
        {
            get => sqlforCreateStoreSupply;

            private set => sqlforCreateStoreSupply = value;
        }

        public string SqlforStoreSupplySortList
        {
            get => sqlforStoreSupplySortList;

            private set => sqlforStoreSupplySortList = value;
        }

        public string SqlforStoreOrder
        {
            get => sqlforStoreOrder;

            private set => sqlforStoreOrder = value;
        }

        public string SqlforStoreOrderDetail
        {
            get => sqlforStoreOrderDetail;

            private set => sqlforStoreOrderDetail = value;
        }

        public int IsSynOrder
        {
            get => isSynOrder;
            private set => isSynOrder = value;
        }

        public string SqlforstoreCustomer
        {
            get => sqlforstoreCustomer;

            private set => sqlforstoreCustomer = value;
        }
        /// <summary>
        /// Publicly settable, and these two price templates are added to sqlStrList. The keyword
        /// screen does not reset them, so they keep their fetched values even when it fires.
        /// </summary>
        public string SqlforGetDrugPrice
        {
            get => sqlforGetDrugPrice;

            set => sqlforGetDrugPrice = value;
        }

        public string SqlforUpdateDrugPrice
        {
            get => sqlforUpdateDrugPrice;

            set => sqlforUpdateDrugPrice = value;
        }

        public string SqlforStorePchOrder
        {
            get => sqlforStorePchOrder;

            private set => sqlforStorePchOrder = value;
        }

        public string SqlforStorePchOrderDetail
        {
            get => sqlforStorePchOrderDetail;

            private set => sqlforStorePchOrderDetail = value;
        }

        public int IsSynPchOrder
        {
            get => isSynPchOrder;
            private set => isSynPchOrder = value;
        }

        /// <summary>
        /// Interval values are plain integers from the response; no unit or range check is applied.
        /// A zero or negative value from the server is stored as is.
        /// </summary>
        public int DruginfoInterval
        {
            get {return druginfoInterval;}

            private set { druginfoInterval = value; }
        }

        public int StockInterval
        {
            get { return stockInterval; }

            private set { stockInterval = value; }
        }

        public int ProviderInterval
        {
            get { return providerInterval; }

            private set { providerInterval = value; }
        }

        public int OrderInterval
        {
            get { return orderInterval; }

            private set { orderInterval = value; }
        }

        public int PchInterval
        {
            get { return pchInterval; }

            private set { pchInterval = value; }
        }

        public int PriceInterval
        {
            get { return priceInterval; }

            private set { priceInterval = value; }
        }
        /// <summary>
        /// Version and update fields are stored exactly as received (ParseStr), with no version
        /// comparison done here.
        /// </summary>
        public int IsForceUpdateNew
        {
            get => isForceUpdateNew;
            private set => isForceUpdateNew = value;
        }

        public bool IsForceUpdate
        {
            get => isForceUpdate;
            private set => isForceUpdate = value;
        }

        public string NewVersion
        {
            get => newVersion;
            private set => newVersion = value;
        }

        public string PackUrl
        {
            get => packUrl;
            private set => packUrl = value;
        }

        public string NewestVersion
        {
            get => newestVersion;
            private set => newestVersion = value;
        }

        public string NewestPackagUrl
        {
            get => newestPackagUrl;
            private set => newestPackagUrl = value;
        }

        public string SystemVersion
        {
            get => systemVersion;
            private set => systemVersion = value;
        }

        public string DrugstoreBranchId
        {
            get => drugstoreBranchId;
            private set => drugstoreBranchId = value;
        }

        public string ToPcUrl
        {
            get => toPcUrl;
            private set => toPcUrl = value;
        }

        public string ImportPasswd
        {
            get { return importPasswd; }
            private set => importPasswd = value;
        }

        public string StoreUuid
        {
            get => storeUuid;
            private set => storeUuid = value;
        }

        public string SystemType
        {
            get => systemType;
            private set => systemType = value;
        }

        public string Ctime
        {
            get => ctime;
            private set => ctime = value;
        }

        public bool PriceType
        {
            get => priceType;
            private set => priceType = value;
        }

        public bool IsPriceAlert
        {
            get => isPriceAlert;
            private set => isPriceAlert = value;
        }

        public string PriceAlertCtime
        {
            get => priceAlertCtime;
            private set => priceAlertCtime = value;
        }

        public string TotalCost_30
        {
            get => totalCost_30;
            private set => totalCost_30 = value;
        }

        public bool IsDestopIntelli
        {
            get => isDestopIntelli;
            private set => isDestopIntelli = value;
        }

        public string SqlStrForStorePurchase
        {
            get => sqlStrForStorePurchase;
            private set => sqlStrForStorePurchase = value;
        }

        public string SqlStrForModifyStock
        {
            get => sqlStrForModifyStock;
            private set => sqlStrForModifyStock = value;
        }

        public string SqlStrForQueryTempData
        {
            get => sqlStrForQueryTempData;
            private set => sqlStrForQueryTempData = value;
        }
        /// <summary>
        /// These store flags have public setters and are reloaded as integers by RequestSysConfig.
        /// LittleShopAuditStatus defaults to -1 there but starts at 0 here.
        /// </summary>
        public int IsOpenWeiShopRule { get => isOpenWeiShopRule; set => isOpenWeiShopRule = value; }
        public int HaveOpenWeiShop { get => haveOpenWeiShop; set => haveOpenWeiShop = value; }
        public int LittleShopCanShow { get => littleShopCanShow; set => littleShopCanShow = value; }
        public int LittleShopOpenStatus { get => littleShopOpenStatus; set => littleShopOpenStatus = value; }
        public int LittleShopAuditStatus { get => littleShopAuditStatus; set => littleShopAuditStatus = value; }
        public string SqlStrForInStockList { get => sqlStrForInStockList; private set => sqlStrForInStockList = value; }
        public bool IsOpenIntelli { get => isOpenIntelli; private set => isOpenIntelli = value; }
        /// <summary>
        /// Holds only root menus (ParentId 0), each carrying its direct children in SupMenu; see
        /// getMenuConfig.
        /// </summary>
        public List<MenuConfig> MenuConfigs { get => menuConfigs; set => menuConfigs = value; }
        /// <summary>
        /// Internal setter; RequestSysConfig writes the backing field directly from hospitalStatus,
        /// with default 0.
        /// </summary>
        public int HospitalStatus { get => hospitalStatus; internal set => hospitalStatus = value; }
        public string QrCodeUrl { get => qrCodeUrl; private set => qrCodeUrl = value; }
        public bool IsMstoreOnline { get => isMstoreOnline; private set => isMstoreOnline = value; }
        public int ChannelStatus { get => channelStatus; private set => channelStatus = value; }
        public string OnlineTime { get => onlineTime; private set => onlineTime = value; }
        public string QQ { get => qq; private set => qq = value; }
        public string InstallOper { get => installOper; private set => installOper = value; }
        public int UserStoreNum { get => userStoreNum; private set => userStoreNum = value; }
        /// <summary>
        /// Public setter; reloaded from userAmount with default 0 on every successful config fetch.
        /// </summary>
        public int UserAmount { get => userAmount; set => userAmount = value; }





        /// <summary>
        /// 获取服务器地址
        /// </summary>
        public void getSocketServerConnectInfo(Action successAction = null, Action errorAction=null)
        {
            // Gets the socket host and port. It takes the server's pair only when IS_EXCHANGE is
            // true, the reply code is "40001" and both host and port are non-empty. Every other
            // path, including any exception, copies O_ip/O_port into Ip/Port and calls
            // errorAction. So after this method returns, Ip/Port always hold some address.
            try
            {
                // When the exchange mode flag is off, no request is made and the fallback address
                // is used straight away.
                if (Global.IS_EXCHANGE)
                {

                    // Only the token is sent; the reply's data.host and data.port are read as
                    // strings.
                    string path = "/store-manager-socket/api/getSocketServerConnectInfo/v100";
                    Dictionary<string, object> map = new Dictionary<string, object>
                    {
                        { "token", Global.getToken()}
                    };
                    string org = "";
                    string jsonStr = JsonConvert.SerializeObject(map);
                    // The out parameter receives the raw response text, which this method does not
                    // use.
                    JObject result = RequestProcess.SendPostData(Global.getDomain() + path, jsonStr, out org);
                    bool isOK = false;
                    // "40001" is the success code this client checks for; any other code, or a
                    // null result, leads to the fallback branch.
                    if (result != null && result["code"].ToString().Equals("40001"))
                    {
                        if (result["data"] != null)
                        {
                            // If data lacks host or port, indexing null throws; the outer catch
                            // then applies the fallback just like an explicit failure.
                            if (!string.IsNullOrEmpty(result["data"]["host"].ToString()) && !string.IsNullOrEmpty(result["data"]["port"].ToString()))
                            {
                                string ip = result["data"]["host"].ToString();
                                string port = result["data"]["port"].ToString();
                                Ip = ip;
                                Port = port;
                                isOK = true;
                            }
                        }
                    }
                    // successAction runs only when the server pair was applied; exactly one of the
                    // two callbacks runs on this path.
                    if (isOK)
                    {
                        if (successAction != null)
                        {
                            successAction();
                        }
                    }
                    else
                    {
                        // The fallback is whatever O_ip/O_port hold now: the loopback defaults
                        // until RequestSysConfig has set socket_ip4/socket_port.
                        Ip = O_ip;
                        Port = O_port;
                        if (errorAction != null)
                        {
                            errorAction();
                        }
                    }
                }
                else
                {
                    // Exchange mode off: the fallback is treated as an error outcome, so
                    // errorAction runs even though nothing failed.
                    Ip = O_ip;
                    Port = O_port;
                    if (errorAction != null)
                    {
                       errorAction();
                    }
                }
            }
            catch (Exception) {
                // Any exception in the request or in JSON access ends here, leaving Ip/Port at the
                // fallback.
                Ip = O_ip;
                Port = O_port;
                if (errorAction != null)
                {
                    errorAction();
                }
            }
           
        }

        /// <summary>
        /// 获取服务器配置
        /// </summary>
        public void RequestSysConfig(Action successAction = null, Action<string> errorAction = null)
        {
            // Loads the full server configuration. A local systemType entry is required because it
            // is sent as sysType. Missing prerequisites, a null reply, a missing code or missing
            // data each log, call errorAction and return before anything is changed. On code
            // "40001" every field is reassigned (absent keys take their defaults), then the SQL
            // strings are screened. Unlike getSocketServerConnectInfo there is no try/catch, so
            // exceptions reach the caller.
            if (!SysConfigManager.Instance.IsKeyAndValueExist("systemType"))
            {
                SqlProcessor.uploadStoreErrorLog("获取ERP编码出错,无ERP编码", "getSysConfig");
                if (errorAction != null)
                {
                    errorAction("获取ERP编码出错,无ERP编码");
                }
                return;
            }

            // The request identifies the store by id, the machine's MAC-based uniqueId, the ERP
            // system type and the login token.
            string path = "/store-manager/storeSync/getSysConfig/v320";
            Dictionary<string, object> map = new Dictionary<string, object>
		    {
                {"storeId",Global.getDrugStoreID()},
			    {"uniqueId",  SqlProcessor.GetMacAdress()},
			    {"sysType", SysConfigManager.Instance.SysConfigData["systemType"].ToString() },
			    {"token",Global.getToken()}
		    };

            string jsonStr = JsonConvert.SerializeObject(map);
            // Uses the two-argument SendPostData overload, without the raw-text out parameter.
            JObject result = RequestProcess.SendPostData(Global.getDomain() + path, jsonStr);
            // Without a code there is no way to tell success from failure, so nothing is parsed
            // and earlier settings stay untouched.
            if (result == null || result["code"] == null)
            {
                SqlProcessor.uploadStoreErrorLog("获取服务配置出错,无返回结果或为null", "getSysConfig");
                if (errorAction != null)
                {
                    errorAction("获取服务配置出错, 无返回结果或为null");
                }
                return;
            }

            // Success path. Every assignment below runs on each call, so a key missing from a
            // later response resets that setting to its default rather than keeping the old value.
            if (result["code"].ToString().Equals("40001"))
            {
                // data must be present; a null data returns before sqlStrList is rebuilt or any
                // field is touched.
                var data = result["data"];
                if (data == null)
                {
                    SqlProcessor.uploadStoreErrorLog("getSysConfig获取服务配置出错,data为null", "getSysConfig");
                    if (errorAction != null)
                    {
                        errorAction("getSysConfig获取服务配置出错,data为null");
                    }
                    return;
                }

                // A fresh list on each call, so strings from an earlier load are never screened
                // again.
                sqlStrList = new List<string>();


                //药品优化  
                SqlStrForOptimizeDrugInfo = ParseStr(data["optimize_drug_sql"], "");
                // Each SQL string is added right after it is parsed. Because ParseStr never
                // returns null, ToLower in the screening loop is always safe to call on the
                // entries.
                sqlStrList.Add(SqlStrForOptimizeDrugInfo);
                //采购单 起草
                SqlStrForInsertPchShtOrder = ParseStr(data["pchsht_sql"], "");
                SqlStrForInsertPchShtDetail = ParseStr(data["pchshtitem_sql"], "");
                SqlStrForInsertPchShtOtherItem = ParseStr(data["pchshtotheritem_sql"], "");

                SqlStrForUpdatePchShtOrder = ParseStr(data["pchsht_u_sql"], "");
                SqlStrForUpdatePchShtDetail = ParseStr(data["pchshtitem_u_sql"], "");
                SqlStrForUpdatePchShtOtherItem = ParseStr(data["pchshtotheritem_u_sql"], "");

                sqlStrList.Add(SqlStrForInsertPchShtOrder);
                sqlStrList.Add(SqlStrForInsertPchShtDetail);
                sqlStrList.Add(SqlStrForInsertPchShtOtherItem);

                sqlStrList.Add(SqlStrForUpdatePchShtOrder);
                sqlStrList.Add(SqlStrForUpdatePchShtDetail);
                sqlStrList.Add(SqlStrForUpdatePchShtOtherItem);

                //采购订单
                SqlStrForInsertPchPlanOrder = ParseStr(data["pchplan_sql"], "");
                SqlStrForInsertPchPlanDetail = ParseStr(data["pchplanitem_sql"], "");
                SqlStrForInsertPchPlanTotalItem = ParseStr(data["pchplantotalitem_sql"], "");

                SqlStrForUpdatePchPlanOrder = ParseStr(data["pchplan_u_sql"], "");
                SqlStrForUpdatePchPlanDetail = ParseStr(data["pchplanitem_u_sql"], "");
                SqlStrForUpdatePchPlanTotalItem = ParseStr(data["pchplantotalitem_u_sql"], "");

                sqlStrList.Add(SqlStrForInsertPchPlanOrder);
                sqlStrList.Add(SqlStrForInsertPchPlanDetail);
                sqlStrList.Add(SqlStrForInsertPchPlanTotalItem);

                sqlStrList.Add(SqlStrForUpdatePchPlanOrder);
                sqlStrList.Add(SqlStrForUpdatePchPlanDetail);
                sqlStrList.Add(SqlStrForUpdatePchPlanTotalItem);


                // Parsed but not added to sqlStrList; the same store_provider_sql key is read
                // again further down into SqlforStoreSupplySortList, which is added.
                SqlStrForStoreProviderSql = ParseStr(data["store_provider_sql"], "");


                //获取药店价格
                SqlforGetDrugPrice = ParseStr(data["price_query_sql"], "");
                SqlforUpdateDrugPrice = ParseStr(data["price_update_sql"], "");

                sqlStrList.Add(SqlforGetDrugPrice);
                sqlStrList.Add(SqlforUpdateDrugPrice);


                // Integer flags default to "on" here: haveOpenWeiShop 1 and is_mstore_online true
                // when absent. Neither is in sqlStrList.
                HaveOpenWeiShop = ParseInt(data["haveOpenWeiShop"], 1);
                IsMstoreOnline = ParseBool(data["is_mstore_online"], true);
                ChannelStatus = ParseInt(data["channelStatus"], 0);

                //微单快采
                SqlStrForInsertPchOrdTmpOrder = ParseStr(data["pchordtmp_sql"], "");
                SqlStrForInsertPchOrdTmpDetail = ParseStr(data["pchordtmpitem_sql"], "");

                SqlStrForUpdatePchOrdTmpOrder = ParseStr(data["pchordtmp_u_sql"], "");
                SqlStrForUpdatePchOrdTmpDetail = ParseStr(data["pchordtmpitem_u_sql"], "");

                sqlStrList.Add(SqlStrForInsertPchOrdTmpOrder);
                sqlStrList.Add(SqlStrForInsertPchOrdTmpDetail);
                sqlStrList.Add(SqlStrForUpdatePchOrdTmpOrder);
                sqlStrList.Add(SqlStrForUpdatePchOrdTmpDetail);

                //内部订单
                SqlStrForInsertPchTransOrder = ParseStr(data["pchtrans_sql"], "");
                SqlStrForInsertPchTransDetail = ParseStr(data["pchtransitem_sql"], "");

                SqlStrForUpdatePchTransOrder = ParseStr(data["pchtrans_u_sql"], "");
                SqlStrForUpdatePchTransDetail = ParseStr(data["pchtransitem_u_sql"], "");

                sqlStrList.Add(SqlStrForInsertPchTransOrder);
                sqlStrList.Add(SqlStrForInsertPchTransDetail);
                sqlStrList.Add(SqlStrForUpdatePchTransOrder);
                sqlStrList.Add(SqlStrForUpdatePchTransDetail);

                //拒收管理
                SqlStrForInsertPchRejectedOrder = ParseStr(data["pchrejected_sql"], "");
                SqlStrForInsertPchRejectedDetail = ParseStr(data["pchrejecteditem_sql"], "");

                SqlStrForUpdatePchRejectedOrder = ParseStr(data["pchrejected_u_sql"], "");
                SqlStrForUpdatePchRejectedDetail = ParseStr(data["pchrejecteditem_u_sql"], "");

                sqlStrList.Add(SqlStrForInsertPchRejectedOrder);
                sqlStrList.Add(SqlStrForInsertPchRejectedDetail);
                sqlStrList.Add(SqlStrForUpdatePchRejectedOrder);
                sqlStrList.Add(SqlStrForUpdatePchRejectedDetail);

                //检查库存
                SqlStrForGetOpList = ParseStr(data["getoplist_sql"], "");
                SqlStrForGetWareList = ParseStr(data["getwarelist_sql"], "");

                sqlStrList.Add(SqlStrForGetWareList);
                sqlStrList.Add(SqlStrForGetOpList);

                //自由选品批量加药品
                SqlStrForDrugAllSortList = ParseStr(data["getallsortlist_sql"], "");
                SqlStrForDrugInfoCode = ParseStr(data["druginfo_code_sql"], "");
                SqlStrForCreateDrugInfo = ParseStr(data["druginfo_create_sql"], "");

                sqlStrList.Add(SqlStrForDrugAllSortList);
                sqlStrList.Add(SqlStrForDrugInfoCode);
                sqlStrList.Add(SqlStrForCreateDrugInfo);

                //药品列表
                sqlforGetStoreDrugInfo = ParseStr(data["store_drug_sql"], "");
                sqlforGetAppendStoreDrugInfo = ParseStr(data["store_drug_apend_sql"], "");
                lastDruginfoTime = ParseStr(data["lastDruginfoTime"], "");

                sqlStrList.Add(sqlforGetStoreDrugInfo);
                sqlStrList.Add(sqlforGetAppendStoreDrugInfo);

                //药品库存 
                SqlStrForDrugStock = ParseStr(data["store_stock_sql"], "");

                sqlStrList.Add(SqlStrForDrugStock);

                //全库药品价格
                SqlStrForAllDrugPrice = ParseStr(data["price_query_all_sql"], "");

                sqlStrList.Add(SqlStrForAllDrugPrice);

                //进货单
                SqlforGetStoreSupply = ParseStr(data["store_supply_sql"], "");
                sqlStrList.Add(SqlforGetStoreSupply);

                //创建进货单
                SqlforCreateStoreSupply = ParseStr(data["supply_create_sql"], "");
                sqlStrList.Add(SqlforCreateStoreSupply);

                //供应商列表
                SqlforStoreSupplySortList = ParseStr(data["store_provider_sql"], "");
                sqlStrList.Add(SqlforStoreSupplySortList);

                //订单
                SqlforStoreOrder = ParseStr(data["store_order_sql"], "");
                SqlforStoreOrderDetail = ParseStr(data["store_order_detail_sql"], "");
                IsSynOrder = ParseInt(data["is_syn_order"], 0);

                sqlStrList.Add(SqlforStoreOrder);
                sqlStrList.Add(SqlforStoreOrderDetail);


                //客户信息列表
                SqlforstoreCustomer = ParseStr(data["store_customer_sql"], "");
                sqlStrList.Add(SqlforstoreCustomer);

                //送货单
                SqlforStorePchOrder = ParseStr(data["store_pch_sql"], "");
                SqlforStorePchOrderDetail = ParseStr(data["store_pch_detail_sql"], "");
                sqlStrList.Add(SqlforStorePchOrder);
                sqlStrList.Add(SqlforStorePchOrderDetail);
                IsSynPchOrder = ParseInt(data["is_syn_pch"], 0);

                // The socket fallback address gets its defaults again when the keys are absent. A
                // later getSocketServerConnectInfo failure therefore falls back to these values.
                O_ip = ParseStr(data["socket_ip4"], "127.0.0.1");
                // This and the following settings use ParseInt/ParseBool/ParseStr defaults. For
                // example, "druginfo_interval": "abc" gives 180, "is_force_update": "1" gives true
                // (Boolean.TryParse rejects "1"), and a missing toPcUrl gives "".
                O_port = ParseStr(data["socket_port"], "8885");

                //药品信息下载时间间隔
                DruginfoInterval = ParseInt(data["druginfo_interval"], 180);
                // 销售同步时间间隔
                OrderInterval = ParseInt(data["order_interval"], 10);
                // 供应商下载时间间隔
                ProviderInterval = ParseInt(data["provider_interval"], 60);
                // 库存下载时间间隔
                StockInterval = ParseInt(data["stock_interval"], 20);
                // 订单下载时间间隔
                PchInterval = ParseInt(data["purchase_interval"], 60);
                // 价格下载时间间隔
                PriceInterval = ParseInt(data["price_interval"], 20);


                //是否强制更新服务器端版本
                IsForceUpdateNew = ParseInt(data["is_force_update_new"], 1);
                //是否强制更新客户端版本
                IsForceUpdate = ParseBool(data["is_force_update"], true);
                // 新版本
                NewVersion = ParseStr(data["new_version"], "");
                //包地址
                PackUrl = ParseStr(data["packag_url"], "");
                //最新版本号
                NewestVersion = ParseStr(data["newest_version"], "");
                //最新包地址
                NewestPackagUrl = ParseStr(data["newest_packag_url"], "");
                //系统版本
                SystemVersion = ParseStr(data["system_version"], "");
                //药店分支编号
                DrugstoreBranchId = ParseStr(data["drugstore_branch_id"], "");
                //进pc
                ToPcUrl = ParseStr(data["toPcUrl"], "");
                //导入用密码
                ImportPasswd = ParseStr(data["import_passwd"], "");
                //药店唯一编码
                StoreUuid = ParseStr(data["store_uuid"], "");
                //ERP编码
                SystemType = ParseStr(data["system_type"], "");
                //服务器时间
                Ctime = ParseStr(data["ctime"], "");

                //是否要快速采购
                Is_qck_pch = ParseInt(data["is_qck_pch"], 0);

                //是否开启价断
                PriceType = ParseBool(data["price_type"], false);
                //是否价断报警
                IsPriceAlert = ParseBool(data["is_price_alert"], false);
                //价断报警时间
                PriceAlertCtime = ParseStr(data["price_alert_ctime"], "");
                //30 天价格之和
                TotalCost_30 = ParseStr(data["total_cost_30"], "0");

                //是否弹窗样式
                IsDestopIntelli = ParseBool(data["is_destop_intelli"], true);

                // Neither this flag nor the other non-SQL settings are touched by the later
                // keyword screen; they keep their fetched values even when the screen fires.
                IsOpenIntelli = ParseBool(data["is_open_intelli"], true);

                //直送
                SqlStrForStorePurchase = ParseStr(data["store_purchase_sql"], "");
                // The direct-delivery, stock-change, temporary-query, in-stock-list and
                // new-drug-code strings are screened below but are not among the fields the screen
                // resets.
                sqlStrList.Add(SqlStrForStorePurchase);

                //修改库存
                SqlStrForModifyStock = ParseStr(data["modify_stock_sql"], "");
                sqlStrList.Add(SqlStrForModifyStock);

                // 临时SQL
                SqlStrForQueryTempData = ParseStr(data["temp_query_sql"], "");
                sqlStrList.Add(SqlStrForQueryTempData);


                // 已转入内部订单的商品列表
                SqlStrForInStockList = ParseStr(data["getinstockotherlist_sql"], "");
                sqlStrList.Add(SqlStrForInStockList);

                //自由选品获取全库同名新商品列表SQL
                SqlStrForNewDrugCode = ParseStr(data["getnewdrugcode_sql"], "");
                // sqlStrList is complete at this point. The remaining values (hospital status,
                // URLs, counts, shop statuses) are plain settings and are never screened.
                sqlStrList.Add(SqlStrForNewDrugCode);

                //药店服务状态
                hospitalStatus = ParseInt(data["hospitalStatus"], 0);

                //微商城地址
                QrCodeUrl = ParseStr(data["qrCodeUrl"], "");

                //服务开通时间
                OnlineTime = ParseStr(data["online_time"], "0");

                //QQ
                QQ = ParseStr(data["qq"], "");

                //服务开通操作员
                InstallOper = ParseStr(data["install_oper"], "");

                //用户 购买门店数量
                UserStoreNum = ParseInt(data["userStoreNum"], 1);

                //是否小店
                LittleShopCanShow = ParseInt(data["littleShopCanShow"], 0);

                //审核状态 auditStatus  ( -1 >=  无审核  ( 0 >= 待审核 ( 1 >= 审核成功 ( 2 >= 审核失败  ( 3 >= 冻结
                LittleShopAuditStatus = ParseInt(data["littleShopAuditStatus"], -1);
                //营业状态 openStatus   ( -1 >=  无审核  ( 0 >= 停止营业 ( 1 >= 正常营业   ( 2 >= 暂停营业
                LittleShopOpenStatus = ParseInt(data["littleShopOpenStatus"], 0);

                //商品数量
                UserAmount = ParseInt(data["userAmount"], 0);


                // 药店菜单
                try
                {
                    // The cast throws if menuConfigs is not an array, and getMenuConfig throws on
                    // missing keys or non-integer ids; both cases land in the catch and leave an
                    // empty list. A null or empty array leaves MenuConfigs at its previous value.
                    JArray jarray = (JArray)data["menuConfigs"];
                    if (jarray != null && jarray.Count > 0)
                    {
                        MenuConfigs = getMenuConfig(jarray);
                    }
                }
                catch (Exception)
                {
                    MenuConfigs = new List<MenuConfig>();
                }



                // Screens each collected SQL string, case-insensitively via ToLower. The first
                // match resets a fixed set of templates, logs, reports through errorAction and
                // stops the loop; later entries are not checked.
                foreach (var item in sqlStrList)
                {
                    string sql = item.ToLower();
                    // Reads as (contains "delete " and not "delete,") or contains "drop". For
                    // example "delete from t" matches, "select a as delete, b" does not, and any
                    // text containing "drop", even inside a longer word, matches.
                    if (sql.Contains("delete ") && !sql.Contains("delete,") || sql.Contains("drop"))
                    {

                        // Resets the purchase, plan, temp-order, transfer and rejected templates,
                        // the optimize template and the op-list query. Other screened strings,
                        // such as the ware list, stock and price queries, keep their fetched
                        // values.
                        SqlStrForOptimizeDrugInfo = "";
                        SqlStrForInsertPchShtOrder = "";
                        SqlStrForInsertPchShtDetail = "";
                        SqlStrForInsertPchShtOtherItem = "";

                        SqlStrForUpdatePchShtOrder = "";
                        SqlStrForUpdatePchShtDetail = "";
                        SqlStrForUpdatePchShtOtherItem = "";

                        SqlStrForInsertPchPlanOrder = "";
                        SqlStrForInsertPchPlanDetail = "";
                        SqlStrForInsertPchPlanTotalItem = "";

                        SqlStrForUpdatePchPlanOrder = "";
                        SqlStrForUpdatePchPlanDetail = "";
                        SqlStrForUpdatePchPlanTotalItem = "";



                        SqlStrForInsertPchOrdTmpOrder = "";
                        SqlStrForInsertPchOrdTmpDetail = "";

                        SqlStrForUpdatePchOrdTmpOrder = "";
                        SqlStrForUpdatePchOrdTmpDetail = "";

                        SqlStrForInsertPchTransOrder = "";
                        SqlStrForInsertPchTransDetail = "";
                        SqlStrForUpdatePchTransOrder = "";
                        SqlStrForUpdatePchTransDetail = "";

                        SqlStrForInsertPchRejectedOrder = "";
                        SqlStrForInsertPchRejectedDetail = "";

                        SqlStrForUpdatePchRejectedOrder = "";
                        SqlStrForUpdatePchRejectedDetail = "";


                        SqlStrForGetOpList = "";

                        // Logged with the same getSysConfig tag the other failures in this method
                        // use.
                        SqlProcessor.uploadStoreErrorLog("获取的远程sql中含有 delete 或者 drop 非法 关键字 清空处理", "getSysConfig");
                        if (errorAction != null)
                        {
                            errorAction("获取的远程sql中含有 delete 或者 drop 非法 关键字 清空处理");
                        }
                        // The loop breaks instead of returning, so execution continues to
                        // successAction below; when the screen fires, both errorAction and
                        // successAction run.
                        break;
                    }
                }



                // Runs on every "40001" reply that got past the data check, whether or not the
                // screen fired.
                if (successAction != null)
                {
                    successAction();
                }
            }
            else 
            {
                // "40020", and "40003" with the exact bind-store message, set the main window's
                // immediate-exit flag when that window exists. Both still fall through to the log
                // and errorAction below.
                if (result["code"].ToString().Equals("40020"))
                {
                    if (Global.getNewMain() != null)
                    {
                        Global.getNewMain().isExitEXEImmediately = true;
                    }
                }
                else if (result["code"].ToString().Equals("40003") && result["message"].ToString().Equals("请绑定药店"))
                {
                    // Only sets a flag on the main object; this method does not stop the process
                    // itself.
                    if (Global.getNewMain() != null)
                    {
                        Global.getNewMain().isExitEXEImmediately = true;
                    }
                }                              

              

                // The whole response JSON is put in the log and in the message passed to
                // errorAction.
                SqlProcessor.uploadStoreErrorLog("获取服务配置出错："+result.ToString(), "getSysConfig");
                if (errorAction != null)
                {
                    errorAction("获取服务配置出错：" + result.ToString());
                }

               
            }
        }

        /// <summary>
        /// Builds a two-level menu from a flat array. Items with parentId 0 become roots, and every
        /// other item is attached to the root whose MenuId equals its ParentId. An item whose
        /// parent is not a root, or is absent, appears in no returned list. Missing keys or
        /// non-integer ids throw; RequestSysConfig catches this.
        /// </summary>
        List<MenuConfig> getMenuConfig(JArray jArray)
        {
            List<MenuConfig> menuConfigs = new List<MenuConfig>();
            List<MenuConfig> rootMenus = new List<MenuConfig>();
            // Casting each element to JObject throws if the array holds a non-object, and that
            // also surfaces in the caller's catch.
            foreach (JObject item in jArray)
            {
                MenuConfig menu = new MenuConfig();
                // The JSON key is spelled keyWork, and that spelling is used as it stands in both
                // the key and the property name.
                menu.KeyWork = item["keyWork"].ToString();
                // int.Parse, unlike the ParseInt helper, has no default: "3" parses, while "" or
                // "3a" throws and discards the whole menu.
                menu.MenuId = int.Parse(item["menuId"].ToString());
                menu.ParentId = int.Parse(item["parentId"].ToString());
                menu.Status = int.Parse(item["status"].ToString());
                menu.MenuName = item["menuName"].ToString();
                
             
                // The two named keyWork values get their relative url prefixed with
                // Global.DIANURL; all others use the API domain. For example, url "/a" with
                // keyWork "myWeiShop" becomes DIANURL + "/a".
                if (item["keyWork"].ToString().Equals("openWeiShop") || item["keyWork"].ToString().Equals("myWeiShop"))
                {         
                    menu.Url = Global.DIANURL + item["url"].ToString();
                }else
                {
                    menu.Url = Global.getDomain() + item["url"].ToString();
                }
                
                
                menu.Logo = item["logo"].ToString();
              
                // Roots and non-roots are split in one pass, so children can be attached
                // afterwards regardless of their order in the array.
                if (menu.ParentId == 0)
                {
                    rootMenus.Add(menu);
                }
                else
                {
                    menuConfigs.Add(menu);
                }
            }

            // Each root gets its own filtered list. For example, roots 1 and 2 with children whose
            // ParentId values are 1, 1 and 2 give SupMenu counts of 2 and 1.
            foreach (var item in rootMenus)
            {
                int parentMenuId = item.MenuId;
                // FindAll keeps the children in their array order; a root with no children gets an
                // empty list, not null.
                var listMenu = menuConfigs.FindAll(s => { if (s.ParentId == parentMenuId) { return true; } return false; });
                item.SupMenu = listMenu;
            }


            // Only roots are returned; children are reachable only through SupMenu.
            return rootMenus;

        }
        /// <summary>
        /// Int32.TryParse accepts an optional sign and surrounding whitespace but no decimals. "42"
        /// gives 42, "4.2" or "99999999999" (overflow) give defaultInt.
        /// </summary>
        private int ParseInt(string originStr, int defaultInt)
        {
            if (originStr == null)
            {
                return defaultInt;
            }
            int result = defaultInt;
            // TryParse sets result to 0 on failure, so the else branch must return defaultInt
            // explicitly rather than result.
            if (Int32.TryParse(originStr, out result))
            {
                return result;
            }
            else
            {
                return defaultInt;
            }
        }

        /// <summary>
        /// A missing key (null token) gives the default. A JSON null becomes "" through ToString
        /// and also gives the default. A JSON number such as 7 becomes "7" and parses.
        /// </summary>
        private int ParseInt(JToken token, int defaultInt)
        {
            if (token == null)
            {
                return defaultInt;
            }
            return ParseInt(token.ToString(), defaultInt);
        }

        /// <summary>
        /// Boolean.TryParse accepts "true"/"false" in any letter case with surrounding whitespace.
        /// "1", "yes" or "" give defaultBool.
        /// </summary>
        private bool ParseBool(string originStr, bool defaultBool)
        {
            if (originStr == null)
            {
                return defaultBool;
            }
            bool result = defaultBool;
            // As with ParseInt, a failed TryParse leaves result false, hence the explicit
            // defaultBool return.
            if (Boolean.TryParse(originStr, out result))
            {
                return result;
            }
            else
            {
                return defaultBool;
            }
        }

        /// <summary>
        /// A JSON boolean true turns into "True" through ToString, which TryParse accepts; a JSON
        /// string "true" works the same way.
        /// </summary>
        private bool ParseBool(JToken token, bool defaultBool)
        {
            if (token == null)
            {
                return defaultBool;
            }
            return ParseBool(token.ToString(), defaultBool);
        }

        /// <summary>
        /// Never returns null as long as defaultStr is not null. Missing, null, empty or
        /// whitespace-only values all give defaultStr, so " " becomes "" for the SQL fields.
        /// </summary>
        private string ParseStr(JToken token, string defaultStr)
        {
            if (token == null)
            {
                return defaultStr;
            }
            // The whitespace check runs on the converted text. A non-string token such as a number
            // or object is returned as its JSON text, for example 8885 becomes "8885".
            if (string.IsNullOrWhiteSpace(token.ToString()))
            {
                return defaultStr;
            }
            return token.ToString();
        }
    }
}
