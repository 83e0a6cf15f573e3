/*
 * Keeps the application's shared settings and runtime flags in static fields that any code can
 * read or change, mostly through get/set method pairs and a few properties. Values such as the
 * store id, domain, token, database name and connection string start at defaults and are replaced
 * by whatever later calls set; the Update class, for example, reads the store id and domain from
 * here. Each accessor is a plain read or write with no locking or checks, so the last value
 * written wins. CurrentVersion is the one derived value: it reads the running executable's file
 * version on demand.
 */
namespace StoreManager
{
    class Global
    {
        public static string SYSTYPE = "6";
        public static int TIMEOUT = 30000;
        public static bool IS_EXCHANGE = true;
        public static int UPDATE_DRUGINFO_TIMEOUT = 180000; //180秒
        public static string CHARACTER_SET_ERPDB = "";
        /// <summary>
        /// Zero means no store has been set yet; Update's background loop treats zero that way and
        /// keeps polling getDrugStoreID every five minutes until it turns nonzero.
        /// </summary>
        static int drugStoreId = 0;
        private static bool isLogin = false;
        private static string prisaliaOrderSql = "";

        private static bool isMainSettingFormShow = false;

        private static bool isSelfStarting = true;
        private static bool isMainFormShow = false;

        /// <summary>
        /// Default database name, returned by getDb until setDb replaces it.
        /// </summary>
        private static string db = "POS_Ypgl_V8";
        private static string pw = "";

        /// <summary>
        /// Two separate MainNew references are kept; both start null, and the Update code reads
        /// only Newmain through getNewMain and checks it for null before every log call.
        /// </summary>
        private static MainNew main = null;
        private static MainNew Newmain = null;


        /// <summary>
        /// No initializer, so it starts at the C# default of false.
        /// </summary>
        private static bool isConnDb;

        private static bool isConnSocket = false;


        /// <summary>
        /// setBDDbName stores the caller's ArrayList reference itself, so later changes made
        /// through that reference show up in getBDDbName.
        /// </summary>
        private static System.Collections.ArrayList BDDbName = new System.Collections.ArrayList();

        private static string token = "";
        private static bool isFristSync = true;
        private static bool isFromSelfStart = false;
        private static string QQNum = "";
        private static float scaleX = 1f;      //计算缩放比，当100%时，取值为1
        private static float scaleY = 1f;      //计算缩放比，当100%时，取值为1
        public static string DIANURL = "https://store.example/";
        public static string DIANURLTEST = "https://test.store.example/";
        private static bool isUseGzip = true;// 是否开启GZIP
        /// <summary>
        /// Default 400, readable and settable through OpenGzipLen; IsUseGzip switches the gzip flag
        /// itself.
        /// </summary>
        private static int openGzipLen = 400;
        /// <summary>
        /// Reads FileVersion from the running executable's version resource on first access and
        /// caches it in currentVersion. An empty or null result counts as not cached, so in that
        /// case the file is read again on every access.
        /// </summary>
        public static string CurrentVersion
        {
            get
            {
                if (string.IsNullOrEmpty(currentVersion))
                {
                    currentVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Windows.Forms.Application.ExecutablePath).FileVersion;
                }
                return currentVersion;
            }
        }
        /// <summary>
        /// Starts empty so that the first CurrentVersion read triggers the lookup.
        /// </summary>
        private static string currentVersion = "";
        public static bool IsUseGzip
        {
            get
            {
                return Global.isUseGzip;
            }
            set
            {
                Global.isUseGzip = value;
            }
        }
        private static string socketError = "";
        private static string drugStoreName;
        private static string phone;
        private static string sqlConnString;

        public static string SocketError
        {
            get
            {
                return Global.socketError;
            }
            set
            {
                Global.socketError = value;
            }
        }
        public static int OpenGzipLen
        {
            get
            {
                return openGzipLen;
            }

            set
            {
                openGzipLen = value;
            }
        }

        /// <summary>
        /// Each axis has its own setter and getter; nothing here keeps X and Y in step, so callers
        /// set both.
        /// </summary>
        public static void setScaleX(float x)
        {
            scaleX = x;
        }

        public static float getScaleX()
        {
            return scaleX;
        }

        public static void setScaleY(float y)
        {
            scaleY = y;
        }

        public static void setQQnum(string qq)
        {
            QQNum = qq;
        }

        public static string getQQnum()
        {
            return QQNum;
        }

        public static float getScaleY()
        {
            return scaleY;
        }

        public static void setBDDbName(System.Collections.ArrayList storeName)
        {
            Global.BDDbName = storeName;
        }
        public static System.Collections.ArrayList getBDDbName()
        {
            return BDDbName;
        }
        public static void setMain(MainNew newMain)
        {
            Global.main = newMain;
        }
        public static MainNew getMain()
        {
            return main;
        }

        public static void setNewMain(MainNew newMain)
        {
            Global.Newmain = newMain;
        }
        public static MainNew getNewMain()
        {
            return Newmain;
        }

        /// <summary>
        /// Replaces the default database name; nothing checks the value, so an empty or null name
        /// is stored as given.
        /// </summary>
        public static void setDb(string storeName)
        {
            Global.db = storeName;
        }
        public static string getDb()
        {
            return db;
        }

        public static void setPW(string password)
        {
            Global.pw = password;
        }
        public static string getPW()
        {
            return pw;
        }

        public static void setIsMainFormShow(bool flag)
        {
            isMainFormShow = flag;
        }
        public static bool getIsMainFormShow()
        {
            return isMainFormShow;
        }
        public static void setIsSelfStarting(bool flag)
        {
            isSelfStarting = flag;
        }
        public static bool getIsSelfStarting()
        {
            return isSelfStarting;
        }

        /// <summary>
        /// Has no default, so it stays null until setDomain runs; the Update constructor calls
        /// Contains on getDomain() when the updater file is missing, and the update loop passes it
        /// on the updater's command line, so it should be set before Update is created.
        /// </summary>
        private static string domain;
        public static void setDomain(string storeName)
        {
            Global.domain = storeName;
        }
        public static string getDomain()
        {
            return domain;
        }

        public static void setIsMainSettingFormShow(bool flag)
        {
            isMainSettingFormShow = flag;
        }
        public static bool getIsMainSettingFormShow()
        {
            return isMainSettingFormShow;
        }

        public static void setSqlConnString(string storeName)
        {
            Global.sqlConnString = storeName;
        }
        /// <summary>
        /// Returns null until setSqlConnString has been called, since the field has no initializer.
        /// </summary>
        public static string getSqlConnString()
        {
            return sqlConnString;
        }
        public static void setIsConnDb(bool isCnDb)
        {
            Global.isConnDb = isCnDb;
        }

        public static bool getIsConnDb()
        {
            return isConnDb;
        }

        /// <summary>
        /// Update copies this id in its constructor and, while its copy is zero, re-reads it here
        /// every five minutes; once it has a nonzero id it does not read it again.
        /// </summary>
        public static void setDrugStoreID(int storeId)
        {
            Global.drugStoreId = storeId;
        }
        public static int getDrugStoreID()
        {
            return drugStoreId;
        }
        public static void setDrugStoreName(string storeName)
        {
            Global.drugStoreName = storeName;
        }
        public static string getDrugStoreName()
        {
            return drugStoreName;
        }

        public static void setPhone(string phoneNum)
        {
            Global.phone = phoneNum;
        }
        public static string getPhone()
        {
            return phone;
        }

        public static void setPrisaliaOrderSql(string prisaliaSql)
        {
            Global.prisaliaOrderSql = prisaliaSql;
        }
        public static string getPrisaliaOrderSql()
        {
            return Global.prisaliaOrderSql;
        }

        public static void setIsLogin(bool login)
        {
            Global.isLogin = login;
        }
        public static bool getIsLogin()
        {
            return Global.isLogin;
        }

        public static void setIsConnSocket(bool isConn)
        {
            Global.isConnSocket = isConn;
        }
        public static bool getIsConnSocket()
        {
            return Global.isConnSocket;
        }
        /// <summary>
        /// The token starts as an empty string rather than null, so it can be concatenated or
        /// compared before any token is set without a null check.
        /// </summary>
        public static void setToken(string userToken)
        {
            Global.token = userToken;
        }
        public static string getToken()
        {
            return Global.token;
        }
        public static void setIsFristSync(bool isfrist)
        {
            Global.isFristSync = isfrist;
        }
        public static bool getIsFristSync()
        {
            return Global.isFristSync;
        }
        public static void setIsFromSelfStart(bool flag)
        {
            isFromSelfStart = flag;
        }
        public static bool getIsFromSelfStart()
        {
            return isFromSelfStart;
        }
    }
}
