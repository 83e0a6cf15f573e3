/*
 * Keeps the store application current by reading version settings from the server and launching a
 * separate updater executable. Construction first makes sure the updater file exists beside the
 * application, downloading it when missing, then starts a thread that loops forever and calls
 * CheckBeginUpdate every 30 minutes once a store id is known. CheckBeginUpdate asks isNeedUpdate
 * for a package URL, stops any running updater and starts a new one with the store id, URL,
 * current process name and domain as arguments. The mode fields are shared between that thread and
 * manual checks, which swap UPDATE_NEW temporarily.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace StoreManager
{
    /// <summary>
    /// Each instance starts its own checking thread in the constructor, so a second instance starts
    /// a second loop and a second check cycle.
    /// </summary>
    public class Update
    {
        /// <summary>
        /// NO_UPDATE keeps the int default 0, and UPDATE_NEW and UPDATE_NEWEST are 1 and 2,
        /// matching values of the server's IsForceUpdateNew switch; in isNeedUpdate any value other
        /// than the two compared modes falls to the no-update branch.
        /// </summary>
        int NO_UPDATE;
        int UPDATE_NEW = 1;
        int UPDATE_NEWEST = 2;
        /// <summary>
        /// Must parse as System.Version with at least major and minor parts, otherwise isNeedUpdate
        /// throws and CheckBeginUpdate only logs the exception.
        /// </summary>
        string curVersion = "0.0";
        Thread proThreadForUpdate;
        /// <summary>
        /// Read once at construction; while it is 0 the loop only waits and re-reads it, and it is
        /// the first argument given to the updater.
        /// </summary>
        int drugstoreId;
        public Update(string curVersion)
        {
            this.curVersion = curVersion;
            this.drugstoreId = Global.getDrugStoreID();


            // 检查并下载升级程序
            string updateExe = Application.StartupPath + "\\update-zdyV1.exe";
            string downLoadUrl = "";
            // An existing updater file is reused as is, so the download only happens when the file
            // is missing.
            if (!File.Exists(updateExe))
            {
                // A domain containing "test" selects the test download location; any other domain
                // selects the production one.
                if (Global.getDomain().Contains("test"))
                {
                    if(Global.getNewMain() != null && Global.getNewMain().DebugLog != null)
                     Global.getNewMain().DebugLog.displayLog("发现升级程序不存在时 从服务器(测试服)上拉取下载", "");
                    downLoadUrl = "https://downloads.example/package/dian/test-update/update-zdyV1.exe";
                }
                else
                {
                    if(Global.getNewMain() != null && Global.getNewMain().DebugLog != null)
                        Global.getNewMain().DebugLog.displayLog("发现升级程序不存在时 从服务器(正式服)上拉取下载", "");
                    downLoadUrl = "https://downloads.example/package/dian/prod-update/update-zdyV1.exe";
                }
                // Runs synchronously, so construction waits for the download; the returned flag is
                // not checked and the thread below starts either way.
                HttpDownload(downLoadUrl, updateExe);
            }

            // Started after the download attempt, so a first check that runs at once sees the
            // updater file if the download succeeded.
            proThreadForUpdate = new Thread(new ThreadStart(startWorkForUpdate));
            proThreadForUpdate.Start();
        }

        /// <summary>
        /// 每30分钟检查一次云端是否有新的升级程序
        /// </summary>
        public void startWorkForUpdate()
        {
            while (true)
            {
                // Without a store id no check runs: the loop sleeps 5 minutes (300000 ms),
                // re-reads the id and repeats until it becomes non-zero.
                if (drugstoreId == 0)
                {
                    Thread.Sleep(5 * 60 * 1000);
                    drugstoreId = Global.getDrugStoreID();
                }
                else
                {
                    DateTime nowTime = DateTime.Now;
                    // When lastUpdateFailTime is recorded, a check runs only if it is more than
                    // 168 hours old; for example a value from 3 days ago gives 72 hours, so the
                    // loop just sleeps another 30 minutes.
                    if (SysConfigManager.Instance.SysConfigData["lastUpdateFailTime"] != null) //如果有服务器响应之后的数据则读取相关数据(不然有null异常)
                    {
                        // DateTime.Parse uses the current culture, so the stored value must be in
                        // a format that culture accepts.
                        DateTime failTime = DateTime.Parse(SysConfigManager.Instance.SysConfigData["lastUpdateFailTime"].ToString());
                        TimeSpan intervalTime = nowTime - failTime;
                        if (intervalTime.TotalHours > 24 * 7)
                        {
                            // 如果上次断网时间已经超过一周（24小时*7天 = 1周 = 168小时）
                            this.CheckBeginUpdate();
                            Thread.Sleep(30 * 60 * 1000);
                        }
                        else
                        {
                            Thread.Sleep(30 * 60 * 1000);
                        }
                    }
                    else
                    {
                        // 当为断网状态（判断：取不到sysConfigData数据，则直接进行更新版本）
                        this.CheckBeginUpdate();
                        // Every branch ends in a 30 minute (1800000 ms) sleep, so periodic checks
                        // are at least half an hour apart.
                        Thread.Sleep(30 * 60 * 1000);
                    }
                }
            }
        }

        /// <summary>
        /// Returns whether an update package was needed, even when the updater could not be
        /// restarted afterwards.
        /// </summary>
        public bool CheckBeginUpdate(bool isUpdateByHand = false)
        {
            bool needUpdate = false;
            // The saved mode is put back after the check; meanwhile a manual check replaces
            // UPDATE_NEW with the server setting, so isNeedUpdate's second comparison matches
            // whatever the setting is once it is not 2: a setting of 0, which otherwise means no
            // update, then compares against the formal version and can still update.
            int savedUpdateNew = UPDATE_NEW;
            if (isUpdateByHand)
            {
                // 手动点击检查更新按钮时，读取最新的升级配置开关配置
                UPDATE_NEW = SysConfigRequest.Instance.IsForceUpdateNew;
            }
            try
            {
                string packUrl = "";
                // Assigned inside the condition so the returned value reflects isNeedUpdate even
                // if a later step throws.
                if (needUpdate = isNeedUpdate(ref packUrl))
                {
                    string updateExe = Application.StartupPath + "\\update-zdyV1.exe";
                    if (!packUrl.Equals(""))
                    {
                        // A running updater is killed first; if none could be killed, no new
                        // updater is launched on this pass.
                        if (isExistProcess("update-zdyV1"))
                        {
                            if (Global.getNewMain() != null && Global.getNewMain().DebugLog != null)
                                Global.getNewMain().DebugLog.displayLog("升级程序正在运行 先结束再启动。。", "");

                            SqlProcessor.uploadStoreErrorLog("升级程序正在运行 先结束再启动。。", "startWorkForUpdate");
                            if (KillProcess("update-zdyV1"))
                            {
                                if (Global.getNewMain() != null && Global.getNewMain().DebugLog != null)
                                    Global.getNewMain().DebugLog.displayLog("存在运行的升级程序 结束成功 启动升级程序", "");

                                SqlProcessor.uploadStoreErrorLog("存在运行的升级程序 结束成功 启动升级程序", "startWorkForUpdate");
                                // Arguments are joined with single spaces in the order store id,
                                // package URL, this process's name and domain.
                                startProcss(updateExe, drugstoreId + " " + packUrl + " " + Process.GetCurrentProcess().ProcessName + " " + Global.getDomain());
                            }
                            else
                            {
                                if (Global.getNewMain() != null && Global.getNewMain().DebugLog != null)
                                    Global.getNewMain().DebugLog.displayLog("已存在的升级程序未正常结束。。不处理升级", "");

                                SqlProcessor.uploadStoreErrorLog("已存在的升级程序未正常结束。。不处理升级", "startWorkForUpdate");
                            }
                        }
                        else
                        {
                            if (Global.getNewMain() != null && Global.getNewMain().DebugLog != null)
                                Global.getNewMain().DebugLog.displayLog("升级程序没有在运行 直接启动升级程序", "");

                            SqlProcessor.uploadStoreErrorLog("升级程序没有在运行 直接启动升级程序", "startWorkForUpdate");
                            startProcss(updateExe, drugstoreId + " " + packUrl + " " + Process.GetCurrentProcess().ProcessName + " " + Global.getDomain());
                        }
                    }
                    else
                    {
                        if (Global.getNewMain() != null && Global.getNewMain().DebugLog != null)
                            Global.getNewMain().DebugLog.displayLog("获取到下载地址为空 不处理升级", "");

                        SqlProcessor.uploadStoreErrorLog("获取到下载地址为空 不处理升级", "startWorkForUpdate");
                    }
                }
                else
                {
                    if (Global.getNewMain() != null && Global.getNewMain().DebugLog != null)
                        Global.getNewMain().DebugLog.displayLog("isNeedUpdate==false 不处理升级。。", "");

                    SqlProcessor.uploadStoreErrorLog("isNeedUpdate==false 不处理升级。。", "startWorkForUpdate");
                }
            }
            catch (Exception e)
            {
                // Exceptions from version parsing, process handling or starting the updater end
                // here and are only logged; UPDATE_NEW is still restored below.
                if (Global.getNewMain() != null && Global.getNewMain().DebugLog != null)
                    Global.getNewMain().DebugLog.displayLog("获取升级版本信息出现异常：" + e.Message, "");

                SqlProcessor.uploadStoreErrorLog("获取升级版本信息出现异常：" + e.Message, "startWorkForUpdate");
            }
            // Restores the saved mode so the periodic loop goes back to comparing against 1 after
            // a manual check.
            UPDATE_NEW = savedUpdateNew;
            return needUpdate;
        }

       
        /// <summary>
        /// 根据是否有新版本来判断是否需要
        /// </summary>
        /// <param name="packageUrl">升级的版本的包的url</param>
        /// <returns></returns>
        public bool isNeedUpdate(ref string packageUrl)
        {
            bool isNeedUpdate = false;
            string updatePackage = "";
            // When NewVersion is empty the configuration is requested; NewVersion is tested again
            // afterwards, and if it is still empty no update is reported.
            if (string.IsNullOrEmpty(SysConfigRequest.Instance.NewVersion))
            {
                // 如果直接从实例上没取到值，那么去服务器上拉取
                SysConfigRequest.Instance.RequestSysConfig(() =>
                {
                    if (Global.getNewMain() != null && Global.getNewMain().DebugLog != null)
                        Global.getNewMain().DebugLog.displayLog("(在update界面中)已成功更新getsysconfig传过来的所有配置参数", "[成功]");
                }, null);
            }

            if (string.IsNullOrEmpty(SysConfigRequest.Instance.NewVersion))
            {
                if (Global.getNewMain() != null && Global.getNewMain().DebugLog != null)
                    Global.getNewMain().DebugLog.displayLog("未获取到有版本字段信息 不处理", "");
                SqlProcessor.uploadStoreErrorLog("未获取到有版本字段信息 不处理", "startWorkForUpdate");
                isNeedUpdate = false;
            }
            else
            {
                // Version compares part by part: current 1.2 against new 1.3 is older, so an
                // update is chosen; 1.2 against 1.2.0 also counts as older, because a missing
                // build number ranks below 0.
                Version newVersion = new Version(SysConfigRequest.Instance.NewVersion);//获取的最新版
                // The public test version is optional; when empty it stays null and then only
                // appears in log text, where it prints as nothing.
                Version newestVersion = string.IsNullOrEmpty(SysConfigRequest.Instance.NewestVersion) ? null : new Version(SysConfigRequest.Instance.NewestVersion);//获取的公测版
                Version curVers = new Version(curVersion);
                // Mode 2 follows the public test version and NewestPackagUrl, mode 1 the formal
                // version and PackUrl; any other value returns false.
                if (SysConfigRequest.Instance.IsForceUpdateNew == UPDATE_NEWEST)
                {
                    if (string.IsNullOrEmpty(SysConfigRequest.Instance.NewestVersion))
                    {
                        if (Global.getNewMain() != null && Global.getNewMain().DebugLog != null)
                            Global.getNewMain().DebugLog.displayLog("未获取到有版本字段信息 不处理", "");
                        SqlProcessor.uploadStoreErrorLog("未获取到有版本字段信息 不处理", "startWorkForUpdate");
                        isNeedUpdate = false;
                    }
                    else if (newestVersion > curVers)
                    {
                        if (Global.getNewMain() != null && Global.getNewMain().DebugLog != null)
                            Global.getNewMain().DebugLog.displayLog("当前版本已经比较旧。升级公测版本。。当前版本是：" + curVers + "新版本是：" + newVersion + "公测新版本是：" + newestVersion, "startWorkForUpdate");
                        SqlProcessor.uploadStoreErrorLog("当前版本已经比较旧。升级公测版本。。当前版本是：" + curVers + "新版本是：" + newVersion + "公测新版本是：" + newestVersion, "startWorkForUpdate");
                        // A newer version without a package URL still returns false, and
                        // CheckBeginUpdate then logs it as no update needed.
                        if (string.IsNullOrEmpty(SysConfigRequest.Instance.NewestPackagUrl))
                            isNeedUpdate = false;
                        else
                        {
                            updatePackage = SysConfigRequest.Instance.NewestPackagUrl;
                            isNeedUpdate = true;
                        }
                    }
                    else
                    {
                        if (Global.getNewMain() != null && Global.getNewMain().DebugLog != null)
                            Global.getNewMain().DebugLog.displayLog("当前版本已经比较新。。不处理升级。。当前版本是：" + curVers + "新版本是：" + newVersion + "公测新版本是：" + newestVersion, "");
                        SqlProcessor.uploadStoreErrorLog("当前版本已经比较新。。不处理升级。。当前版本是：" + curVers + "新版本是：" + newVersion + "公测新版本是：" + newestVersion, "startWorkForUpdate");
                    }
                }
                else if (SysConfigRequest.Instance.IsForceUpdateNew == UPDATE_NEW)
                {
                    if (newVersion > curVers)
                    {
                        if (Global.getNewMain() != null && Global.getNewMain().DebugLog != null)
                            Global.getNewMain().DebugLog.displayLog("当前版本已经比较旧。升级正式版本。。当前版本是：" + curVers + "新版本是：" + newVersion + "公测新版本是：" + newestVersion, "");
                        SqlProcessor.uploadStoreErrorLog("当前版本已经比较旧。升级正式版本。。当前版本是：" + curVers + "新版本是：" + newVersion + "公测新版本是：" + newestVersion, "startWorkForUpdate");
                        if (string.IsNullOrEmpty(SysConfigRequest.Instance.PackUrl))
                            isNeedUpdate = false;
                        else
                        {
                            updatePackage = SysConfigRequest.Instance.PackUrl;
                            isNeedUpdate = true;
                        }
                    }
                    else
                    {
                        if (Global.getNewMain() != null && Global.getNewMain().DebugLog != null)
                            Global.getNewMain().DebugLog.displayLog("当前版本已经比较新。。不处理升级。。当前版本是：" + curVers + "新版本是：" + newVersion + "公测新版本是：" + newestVersion, "");
                        SqlProcessor.uploadStoreErrorLog("当前版本已经比较新。。不处理升级。。当前版本是：" + curVers + "新版本是：" + newVersion + "公测新版本是：" + newestVersion, "startWorkForUpdate");
                    }
                }
                else
                {
                    if (Global.getNewMain() != null && Global.getNewMain().DebugLog != null)
                        Global.getNewMain().DebugLog.displayLog("当前版本已经比较旧。但配置不强制升级。。不处理升级。。当前版本是：" + curVers + "新版本是：" + newVersion + "公测新版本是：" + newestVersion, "");
                    SqlProcessor.uploadStoreErrorLog("当前版本已经比较旧。但配置不强制升级。。不处理升级。。当前版本是：" + curVers + "新版本是：" + newVersion + "公测新版本是：" + newestVersion, "startWorkForUpdate");
                    isNeedUpdate = false;
                }
            }
            // The ref argument is overwritten on every normal return, with an empty string when no
            // package was chosen.
            packageUrl = updatePackage;
            
            return isNeedUpdate;
        }

        /// <summary>
        /// Matches by process name without the .exe extension, as Process.GetProcessesByName
        /// expects.
        /// </summary>
        public static bool isExistProcess(string fileName)
        {
            bool isExist = false;
            if (Process.GetProcessesByName(fileName).Length > 0)
                isExist = true;
            return isExist;
        }

        public static bool KillProcess(string fileName)
        {
            bool isKilled = false;
            // Only the first matching process is killed; WaitForExit blocks until it has ended, so
            // the new updater does not start while the old one runs. Kill can throw, and
            // CheckBeginUpdate catches it.
            foreach (Process procs in Process.GetProcessesByName("" + fileName + ""))
            {
                if (procs.ProcessName.Equals(fileName))
                {
                    procs.Kill();
                    procs.WaitForExit();
                    isKilled = true;
                    break;
                }
            }
            return isKilled;
        }

        /// <summary>
        /// Shell execution is turned off because standard output redirection requires it, and the
        /// updater runs without a window.
        /// </summary>
        public static bool startProcss(string fileName, string arg)
        {
            Process proc = new Process();
            proc.StartInfo.FileName = fileName;
            proc.StartInfo.Arguments = arg;
            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardOutput = true;
            // Process.Start reports whether a new process was started; the callers in this class
            // do not use the value.
            return proc.Start();
        }

        /// <summary>
        /// 从服务器端拉取软件最新版本
        /// </summary>
        /// <param name="url">服务器的文件</param>
        /// <param name="path">保存到本地的文件</param>
        /// <returns>拉去成功返回true 否则返回false</returns>
        public bool HttpDownload(string url, string path)
        {
            string tempPath = System.IO.Path.GetDirectoryName(path) + @"\temp";
            System.IO.Directory.CreateDirectory(tempPath);  //创建临时文件目录
            string tempFile = tempPath + @"\" + System.IO.Path.GetFileName(path) + ".temp"; //临时文件
            // A leftover temp file is deleted first because the stream opens in Append mode and
            // would otherwise add to old bytes.
            if (System.IO.File.Exists(tempFile))
            {
                System.IO.File.Delete(tempFile);  //存在则删除
            }

            try
            {
                FileStream fs = new FileStream(tempFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                //创建WebRequest对象
                HttpWebRequest request = HttpWebRequest.Create(url) as HttpWebRequest;

                Stream ns = request.GetResponse().GetResponseStream();            //网络流
               
                // Copies in 1024-byte chunks until Read returns 0, which marks the end of the
                // response stream.
                byte[] nbytes = new byte[1024];                                     //缓冲数组1k
                int nReadSize = ns.Read(nbytes, 0, nbytes.Length);
               
                while (nReadSize > 0)
                {
                    fs.Write(nbytes, 0, nReadSize);
                    nReadSize = ns.Read(nbytes, 0, nbytes.Length);
                }
                fs.Close();
                ns.Close();

                // File.Move fails when the destination exists, so the old file is deleted before
                // the rename.
                if (System.IO.File.Exists(path))
                {
                    System.IO.File.Delete(path);  //存在则删除
                }
                //将下载的临时文件重命名
                System.IO.File.Move(tempFile, path);
                return true;
            }
            catch (Exception ex)
            {
                // Errors are logged locally and uploaded, then reported as false instead of
                // thrown.
                if (Global.getNewMain() != null && Global.getNewMain().DebugLog != null)
                    Global.getNewMain().DebugLog.displayLog("下载升级文件请求出错：" + ex.Message, "");

                SqlProcessor.uploadStoreErrorLog("下载升级文件请求出错：" + ex.Message, "HttpDownload");
                return false;
            }
        }
    }
}
