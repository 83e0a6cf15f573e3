/*
 * Holds the program's JSON settings, loaded from SysConfig.ini in the startup directory, as a
 * single instance created by the static constructor. Reads go to the in-memory SysConfigData.
 * Every write changes that object and then rewrites the whole file, so the file mirrors memory
 * after each successful write. The Check methods run at startup: they seed missing keys with
 * defaults, pull stored values into Global, fetch and pick the system type from a server list, and
 * normalise the domain to one of two accepted hosts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;

namespace StoreManager
{
    class SysConfigManager
    {
        /// <summary>
        /// Relative page paths, most ending in a query key waiting for a token value. CheckUrl
        /// writes each one under the constant's own name only when that key is missing or blank, so
        /// values already in the file win.
        /// </summary>
        private const string ONEKEY_STOCK_URL = "/zdb/web/zdbao/orderPutaway.html?token=";//采购一键上架
        private const string STOCK_RECORD_URL = "/zdb/web/zdbao/orderPutawayRecords.html?token=";//入库记录
        private const string USER_INFO_URL = "/zdb/web/zdbao/orderPutaway.html?token=";//填写用户信息
        private const string AGREEMENT_URL = "/zdb/web/zdbao/protocol.html?t=1";//用户协议
        private const string MY_RXPRESCRIPTION_URL = "/zdb/web/myPrescription/prescription.html?token=";//电子处方
        private const string INTELLI_PURCHASE_URL = "/zdb/web/intelligent-price/index.html?token=";//智能采购
        private const string EXCEL_URL = "/zdb/web/zdbao/importFromExcel.html?token=";//外部渠道采购
        private const string OTHERCHANEL_URL = "/zdb/web/zdbao/offlineOrderPutaway.html?token=";//外部渠道提交订单
        private const string QCK_URL = "/zdb/web/quickProcurement/quickProcurementAgreement.html?token="; // 一键批次入库
        private const string ELM_URL = "/zdb/web/eleOnlineShoppingMall/residenceApply.html?token=";  // 饿了么入驻申请
        private const string ELM_GOOD_URL = "/zdb/web/eleOnlineShoppingMall/goodsShelfManagement.html?token=";  // 饿了么上下架申请

        /// <summary>
        /// Assigned once by the static constructor; all callers share this instance and its
        /// in-memory config.
        /// </summary>
        private static readonly SysConfigManager _instance;
        private JObject sysConfigData;
        public JObject SysConfigData
        {
            get { return sysConfigData; }
            private set { sysConfigData = value; }
        }
        /// <summary>
        /// 系统配置环境配置信息文件路径
        /// </summary>
        private readonly string sysConfigPath = Application.StartupPath + "\\SysConfig.ini";

        /// <summary>
        /// 系统配置的基本内容配置，只有存在系统配置文件
        /// 且为空(异常情况)
        /// 才能重新初始化配置
        /// </summary>
        private readonly string basicSysConfig = "{\"domain\": \"https://exe.oblero.example\",\"isSelfStarting\":true,\"isOnlyElm\":false}";

        /// <summary>
        /// ReadSysConf returns null for a missing or empty file; the defaults are then written and
        /// read back. Malformed content throws instead, and because this runs from the static
        /// constructor, later access to Instance fails with a TypeInitializationException.
        /// </summary>
        private SysConfigManager()
        {
            SysConfigData = ReadSysConf();
            if (SysConfigData == null)
            {
                InitSysConfigFile();
                SysConfigData = ReadSysConf();
            }
        }
        /// <summary>
        /// The runtime runs this once, before the type is first used.
        /// </summary>
        static SysConfigManager()
        {
            _instance = new SysConfigManager();
        }
        public static SysConfigManager Instance
        {
            get{return _instance;}
        }

        /// <summary>
        /// 检测是否存在系统配置文件
        /// </summary>
        /// <returns>若不存在返回false</returns>
        public bool IsSysConfigExist()
        {
            return File.Exists(sysConfigPath);
        }
        /// <summary>
        /// 没有系统配置文件时，初始化之
        /// 若永久不删除配置目录则不需要此方法
        /// </summary>
        public void InitSysConfigFile()
        {
            // FileMode.Create truncates any existing file, so this replaces the whole config with
            // the defaults. It does not update SysConfigData; callers reread afterwards.
            FileStream fstream = new FileStream(sysConfigPath, FileMode.Create, FileAccess.Write);
            StreamWriter fwrite = new StreamWriter(fstream);
            JObject json = JObject.Parse(basicSysConfig);
            fwrite.Write(json.ToString());
            fwrite.Flush();
            fwrite.Close();
            fstream.Close();
        }

        /// <summary>
        /// 读取配置文件
        /// 若无配置文件或配置文件内容空白，则视为异常
        /// 返回null
        /// </summary>
        /// <returns>系统配置JObject对象</returns>
        public JObject ReadSysConf()
        {
            if (IsSysConfigExist())//存在配置目录
            {
                // Only an exactly empty file counts as missing. The parsed object is returned
                // without being stored in SysConfigData.
                string str = File.ReadAllText(sysConfigPath);
                if (!str.Equals(""))//内容不为空
                {
                    return (JObject)JsonConvert.DeserializeObject(str);
                }
            }
            return null;//配置不存在
        }
        /// <summary>
        /// 获取key对应的value
        /// 无key或无value返回null
        /// </summary>
        /// <param name="key">传入key</param>
        /// <returns>若无对应key或无配置文件，则返回null</returns>
        public JToken GetValue(string key) 
        {
            // Key lookup is an exact, case-sensitive match. A key whose value is JSON null returns
            // a null-typed token, not C# null.
            if (SysConfigData == null || string.IsNullOrEmpty(key))
            {
                return null;
            }
            JToken value;
            if (SysConfigData.TryGetValue(key, out value))
            {
                return value;
            }
            return null;
        }

        /// <summary>
        /// 获取key对应的value并判断是否存在且不为空
        /// 无key或无value返回false
        /// </summary>
        /// <param name="key">传入key</param>
        /// <returns>若无对应key或无配置文件，或value不存在，或value为空则返回false</returns>
        public bool IsKeyAndValueExist(string key)
        {
            if (GetValue(key) == null){ return false;}
            // Rejects blank strings and JSON null values, whose ToString is empty. A key emptied
            // by ClearKey therefore reads as absent here while GetValue still finds it.
            if (string.IsNullOrWhiteSpace(GetValue(key).ToString())) { return false; }
            return true;
        }
        /// <summary>
        /// 清除key对应的value
        /// 无key或无value返回false
        /// 清除时若异常，返回false
        /// </summary>
        /// <param name="key">传入key</param>
        /// <returns>若无对应key或无配置文件，或value不存在则返回false</returns>
        public bool ClearKey(string key)
        {
            // Keeps the key but sets its value to JSON null through WriteConfigData, which
            // rewrites the file.
            if (GetValue(key) == null) { return false; }
            try
            {
                JProperty property = new JProperty(key,null);
                WriteConfigData(property);
            }
            catch { return false; }
            return true;
        }
        /// <summary>
        /// 删除对应的key
        /// 无key或无配置文件返回false
        /// 删除时若异常，返回false
        /// </summary>
        /// <param name="key">传入key</param>
        /// <returns>清除成功为true，若无对应key或无配置文件，或删除时若异常则返回false</returns>
        public bool DeteleKey(string key)
        {
            // Removes the key from memory first, then rewrites the file through
            // WriteAllConfigData.
            if (GetValue(key) == null) { return false; }
            try
            {
                sysConfigData.Remove(key);
                WriteAllConfigData();
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// 向配置文件中写入键值对
        /// 若原JSON中有此key，则覆盖
        /// 若不存在，则新加
        /// </summary>
        /// <param name="property">JProperty类型的键值对</param>
        /// <returns>返回是否成功写入</returns>
        public bool WriteConfigData(JProperty property)
        {
            // The indexer returns C# null only for an absent key, so a key holding JSON null takes
            // the overwrite branch. If the file write fails, the in-memory change stays and false
            // is returned.
            if (SysConfigData == null || property == null){ return false; }
            try
            {
                if (SysConfigData[property.Name] == null)
                {
                    SysConfigData.Add(property);
                }
                else
                {
                    SysConfigData[property.Name] = property.Value;
                }
                FileStream fstream = new FileStream(sysConfigPath, FileMode.Create, FileAccess.Write);
                StreamWriter fwrite = new StreamWriter(fstream);
                fwrite.Write(SysConfigData.ToString());
                fwrite.Flush();
                fwrite.Close();
                fstream.Close();
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// The string, bool and Int32 overloads differ only in the JSON type stored: true or 30 are
        /// written as a boolean or number, not as quoted text.
        /// </summary>
        public bool WriteConfigData(string key ,string value)
        {
            try 
            {
                JProperty property = new JProperty(key,value);
                if (WriteConfigData(property))
                {
                    return true;
                }
                return false;
            }
            catch { return false; }
        }
        public bool WriteConfigData(string key, bool value)
        {
            try
            {
                JProperty property = new JProperty(key, value);
                if (WriteConfigData(property))
                {
                    return true;
                }
                return false;
            }
            catch { return false; }
        }
        public bool WriteConfigData(string key, Int32 value)
        {
            try
            {
                JProperty property = new JProperty(key, value);
                if (WriteConfigData(property))
                {
                    return true;
                }
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// 将当前保存的配置文件中全部内容写入本地
        /// </summary>
        /// <returns>写入成功返回true, 写入失败(无配置文件或发生异常) 返回false</returns>
        public bool WriteAllConfigData()
        {
            // Rewrites the file from memory without changing anything; it returns false when no
            // config is loaded or the write throws.
            if (SysConfigData != null)
            {
                try
                {
                    FileStream fstream = new FileStream(sysConfigPath, FileMode.Create, FileAccess.Write);
                    StreamWriter fwrite = new StreamWriter(fstream);
                    fwrite.Write(SysConfigData.ToString());
                    fwrite.Flush();
                    fwrite.Close();
                    fstream.Close();
                    return true;
                }
                catch { return false; }
            }
            return false;
        }

        [Obsolete("该方法已弃用，请改用WriteConfigData")]
        private void EditFile(JObject newDbCfg, JObject dbCfg)
        {
            // Copies each property of newDbCfg over dbCfg and writes dbCfg to the same file path
            // as sysConfigPath, without touching SysConfigData.
            foreach (JProperty prop in newDbCfg.Properties())
            {
                dbCfg[prop.Name] = newDbCfg[prop.Name];
            }
            FileStream fstream = new FileStream(Application.StartupPath + "\\" + "SysConfig.ini", FileMode.Create, FileAccess.Write);
            StreamWriter fwrite = new StreamWriter(fstream);
            fwrite.Write(dbCfg.ToString());
            fwrite.Flush();
            fwrite.Close();
            fstream.Close();
        }
        public void WriteStoreGuid(string token, int storeId, string mac)
        {
            // Builds the JSON by concatenation; storeId is inserted as a number, token and mac as
            // quoted strings.
            string content= "{\"token\":\""+token+"\",\"storeId\":"+storeId+",\"mac\":\""+mac+"\"}";
            // SqlProcessor.base64 with true encodes; ReadStoreGuid reverses it with false before
            // parsing.
            string encode = SqlProcessor.base64(content, true);
            WriteConfigData("guid", encode);
            return ;
        }
        public JObject ReadStoreGuid()
        {
            if (IsKeyAndValueExist("guid"))
            {
                try
                {
                    // Any decode or parse failure is caught below and yields null, as does a
                    // missing token, storeId or mac field.
                    string content = SqlProcessor.base64(SysConfigData["guid"].ToString(), false);
                    JObject jobj = JObject.Parse(content);
                    if (jobj["token"] == null || jobj["storeId"] == null || jobj["mac"] == null)
                    {
                        return null;
                    }
                    return jobj;
                }
                catch (Exception) { return null; }
            }
            return null;
        }
        public bool IsTimeValid()
        {
            if (!IsKeyAndValueExist("time")) { return false; }
            DateTime time;
            // Valid only when "time" parses and lies within the past 30 days. A time 10 days ago
            // passes, 31 days ago fails, and any future time fails.
            if (DateTime.TryParse(SysConfigData["time"].ToString(), out time))
            {
                if (time > DateTime.Now) { return false; }
                if ((DateTime.Now - time).TotalDays > 30 ) { return false; }
            }
            else { return false; }
            return true;
        }
        public enum PurchaseProcessType { Plan, Order, Trans,Rejected }
        /// <summary>
        /// Rereads the CombineBatch setting on every call, so edits to SysConfigData apply at once.
        /// Plan, Order, Trans and Rejected map to indexes 0 to 3.
        /// </summary>
        public bool IsCombineBatch(PurchaseProcessType type)
        {
            switch (type)
            {
                case PurchaseProcessType.Plan:
                    return isPurchaseProcessTypeNeedCombineBatch()[0];
                case PurchaseProcessType.Order:
                    return isPurchaseProcessTypeNeedCombineBatch()[1];
                case PurchaseProcessType.Trans:
                    return isPurchaseProcessTypeNeedCombineBatch()[2];
                case PurchaseProcessType.Rejected:
                    return isPurchaseProcessTypeNeedCombineBatch()[3];
            }
            return false;
        }
        /// <summary>
        /// 在对应的流程中 按照配置文件配置 是否需要合并批号
        /// 0:采购计划(Plan) 1:采购入库(Order) 2:采购退货(Trans) 3:拒收退货(Rejected)
        /// 如果在配置文件中 sysConfigData["CombineBatch"] 存在 则按照所处流程逗号分隔的判断合并配置信息
        /// 1 表示采购计划需要合并批号
        /// 2 表示采购订单处理合并批号
        /// 3 表示采购退货
        /// 4 表示拒收退货
        /// eg:sysConfigData["CombineBatch"]="1,2,3" 则 1 2 3流程需要合并批号 4不需要合并
        /// eg:sysConfigData["CombineBatch"]="查看一下取值不对 不需要合并" 则固定值不需要合并
        /// </summary>
        /// <returns>数组按照0～3位正确取是否需要合并批号信息 1表明需要 0表明不需要</returns>
        private bool[] isPurchaseProcessTypeNeedCombineBatch()
        {
            // All four flags start false, so any early return means no merging.
            bool[] retValues = new bool[4];
            if (IsKeyAndValueExist("CombineBatch"))
            {
                JToken token = GetValue("CombineBatch");
                try
                {
                    string CombineList = token.ToString();
                    // "false" anywhere in the text, in any case, turns off all four processes even
                    // if digits are also listed.
                    if (CombineList.ToLower().Contains("false"))
                    {
                        return retValues;
                    }
                    // Example: "1, 3" sets indexes 0 and 2, giving Plan and Trans. Tokens other
                    // than "1" to "4" are ignored.
                    string[] split = CombineList.Split(',');
                    foreach (var item in split)
                    {
                        string temp = item.Trim();
                        if (temp == "1") { retValues[0] = true; }
                        if (temp == "2") { retValues[1] = true; }
                        if (temp == "3") { retValues[2] = true; }
                        if (temp == "4") { retValues[3] = true; }
                    }
                }
                catch (Exception err)
                {
                    SqlProcessor.uploadStoreErrorLog("取是否合并订单批号时出错：" + err.Message + "  合并值为:" + token.ToString(), "isPurchaseProcessTypeNeedCombineBatch");
                    return retValues;
                }
            }
            else
            {
                // A missing or blank setting is stored as "false", so the key exists in the file
                // from then on.
                WriteConfigData("CombineBatch", "false");
            }
            return retValues;
        }



        //检查系统类型
        public void CheckSystemType()
        {
            string response = "";
            // The request result must contain a data array; otherwise the user sees a message box
            // and an exception stops startup.
            JObject json = RequestProcess.SendPostData(Global.getDomain()+ "/store-manager/other/getSystemTypeAndName/v220", "{}", out response);
            if (json == null || json["data"] == null)
            {
                if (!string.IsNullOrEmpty(response))
                {
                    MessageBox.Show("请求失败: " + response);
                    throw new Exception("请求失败: " + response);
                }
                else
                {
                    MessageBox.Show("系统类型获取为空,请检查网络是否连接,请退出重新打开");
                    throw new Exception("系统类型获取为空,请检查网络是否连接,请退出重新打开");
                }
            }

            Dictionary<string, JObject> sysDic = new Dictionary<string, JObject>();  //存储系统类型对象

            List<SysType> syslist= new List<SysType>();  //可选系统类型列表

            foreach (JToken item in json["data"])
            {
                // Only entries with is_delete "0" and a numeric code_value of at most 999 are
                // offered. A non-numeric code_value throws from int.Parse, and a repeated one
                // throws from Dictionary.Add.
                if (item["is_delete"].ToString() != "0")
                    continue;
                if (int.Parse(item["code_value"].ToString()) > 999)
                    continue;
                sysDic.Add(item["code_value"].ToString(), item as JObject);

                syslist.Add(new SysType { TypeId = item["code_value"].ToString(), TypeName = item["code_name"].ToString() });

            }
          

         

            //如果系统类型键和值存在
            if (IsKeyAndValueExist("systemType"))
            {
                //如果对应系统类型有值
                if (sysDic.ContainsKey(SysConfigData["systemType"].ToString()))
                {
                    // code_name must hold at least three comma-separated parts: system name, SQL
                    // type and ERP name. Fewer parts throw an index exception.
                    string[] str = sysDic[SysConfigData["systemType"].ToString()]["code_name"].ToString().Split(',');

                    WriteConfigData("systemName", str[0].Trim());
                    WriteConfigData("sqlType", str[1].Trim().ToLower());
                    WriteConfigData("erpUniName", str[2].Trim().ToLower());
                    Global.SYSTYPE = SysConfigData["systemType"].ToString();
                    // Type "25" forces the ERP character set to iso-8859-1; CheckCharacter can
                    // override this if it runs later with a configured value.
                    if (SysConfigData["systemType"].ToString().Equals("25"))
                    {
                        Global.CHARACTER_SET_ERPDB = "iso-8859-1";
                    }
                 
                }
                else
                {
                    // A stored systemType missing from the filtered server list is fatal; the user
                    // is not asked to choose again.
                    throw new Exception("系统类型有误,请联系药师帮工作人员");
                }
                  
            }
            else
            {
               
                    string typeid = "";


              

                // Opens a new SelectSysType each round and repeats until the call leaves a
                // non-empty id in typeid.
                while ( string.IsNullOrEmpty(typeid))
                   {
                       var select = new SelectSysType();
                       select.StartPosition = FormStartPosition.CenterScreen;
                       select.Show(syslist,ref typeid);
                   }

                
                

             
                Global.SYSTYPE = typeid;
                WriteConfigData("systemType", Global.SYSTYPE.ToString());

                // 将选择系统类型写入配置文件     
                string[] str = sysDic[Global.SYSTYPE.ToString()]["code_name"].ToString().Split(',');
                WriteConfigData("systemName", str[0]);
                WriteConfigData("sqlType", str[1].ToLower().Trim());
                WriteConfigData("erpUniName",str[2].Trim().ToLower());
                if (typeid.Equals("25"))
                {
                    Global.CHARACTER_SET_ERPDB = "iso-8859-1";
                }
            }
        }


        public void CheckTimeOut()
        {
            // For each key, a missing or blank value is seeded from the current Global value, and
            // a stored value is parsed into Global. Non-numeric timeouts make int.Parse throw.
            if (!IsKeyAndValueExist("REQUEST_TIMEOUT"))
            {
                WriteConfigData("REQUEST_TIMEOUT", Global.TIMEOUT);
            }
            else
            {
                Global.TIMEOUT = int.Parse(SysConfigData["REQUEST_TIMEOUT"].ToString());
            }

            if (!IsKeyAndValueExist("UPDATE_DRUGINFO_TIMEOUT"))
            {
                // The drug-info timeout key is seeded from Global.TIMEOUT, not from
                // Global.UPDATE_DRUGINFO_TIMEOUT.
                WriteConfigData("UPDATE_DRUGINFO_TIMEOUT", Global.TIMEOUT);
            }
            else
            {
                Global.UPDATE_DRUGINFO_TIMEOUT = int.Parse(SysConfigData["UPDATE_DRUGINFO_TIMEOUT"].ToString());
            }

            if (!IsKeyAndValueExist("IS_EXCHANGE"))
            {
                // Stored as the text of a bool, "True" or "False", which bool.Parse reads back
                // regardless of case.
                WriteConfigData("IS_EXCHANGE", Global.IS_EXCHANGE.ToString());
            }
            else
            {
                Global.IS_EXCHANGE = bool.Parse(SysConfigData["IS_EXCHANGE"].ToString());
            }
        }

        public void CheckUrl()
        {
            // Each default is written only when its key is missing or blank.
            if (!IsKeyAndValueExist("ONEKEY_STOCK_URL"))
            {
                WriteConfigData("ONEKEY_STOCK_URL", ONEKEY_STOCK_URL); 
            }

            if (!IsKeyAndValueExist("STOCK_RECORD_URL"))
            {
                WriteConfigData("STOCK_RECORD_URL", STOCK_RECORD_URL);
            }

            if (!IsKeyAndValueExist("USER_INFO_URL"))
            {
                WriteConfigData("USER_INFO_URL", USER_INFO_URL);
            }

            if (!IsKeyAndValueExist("AGREEMENT_URL"))
            {
                WriteConfigData("AGREEMENT_URL", AGREEMENT_URL);
            }

            if (!IsKeyAndValueExist("MY_RXPRESCRIPTION_URL"))
            {
                WriteConfigData("MY_RXPRESCRIPTION_URL", MY_RXPRESCRIPTION_URL);
            }

            if (!IsKeyAndValueExist("INTELLI_PURCHASE_URL"))
            {
                WriteConfigData("INTELLI_PURCHASE_URL", INTELLI_PURCHASE_URL);
            }

            if (!IsKeyAndValueExist("EXCEL_URL"))
            {
                WriteConfigData("EXCEL_URL", EXCEL_URL);
            }

            if (!IsKeyAndValueExist("QCK_URL"))
            {
                WriteConfigData("QCK_URL", QCK_URL);
            }

            if (!IsKeyAndValueExist("OTHERCHANEL_URL")) {
                WriteConfigData("OTHERCHANEL_URL", OTHERCHANEL_URL );
            }

            if (!IsKeyAndValueExist("ELM_URL")) {
                WriteConfigData("ELM_URL", ELM_URL);
            }

            if (!IsKeyAndValueExist("ELM_GOOD_URL"))
            {
                WriteConfigData("ELM_GOOD_URL", ELM_GOOD_URL);
            }
        }
        public void CheckCharacter()
        {
            try
            {
                 
                // Only a non-blank stored value replaces the Global setting; any exception is
                // ignored and the current Global value kept.
                if (IsKeyAndValueExist("CHARACTER_SET_ERPDB"))
                {
                    Global.CHARACTER_SET_ERPDB = SysConfigData["CHARACTER_SET_ERPDB"].ToString();
                }

              
            }
            catch (Exception)
            {
               
            }
        }

        public string CheckAndGetDomain()
        {
            //检查domain
            try
            {
                if (IsKeyAndValueExist("domain"))
                {
                    if (IsKeyAndValueExist("REQUEST_PREFIX")&&SysConfigData["REQUEST_PREFIX"].ToString().Equals("http"))
                    {
                        if (SysConfigData["domain"].ToString().Contains("https://"))
                        {
                            return SysConfigData["domain"].ToString().Replace("https://", "http://");
                        }
                        else
                        {
                            return SysConfigData["domain"].ToString();
                        }
                    }
                    else if (SysConfigData["domain"].ToString().Equals("https://testapi.oblero.example"))
                    {
                        return SysConfigData["domain"].ToString();
                    }
                    else if (SysConfigData["domain"].ToString().Equals("https://exe.oblero.example"))
                    {
                        return SysConfigData["domain"].ToString();
                    }
                    else if (SysConfigData["domain"].ToString().Equals("https://test.teldetix.example"))
                    {
                        // The listed older hosts are mapped to their matching accepted host, and
                        // any other value becomes the default from basicSysConfig.
                        WriteConfigData("domain", "https://testapi.oblero.example");
                    }
                    else if (SysConfigData["domain"].ToString().Equals("https://dian.teldetix.example"))
                    {
                        WriteConfigData("domain", "https://exe.oblero.example");
                    }
                    else if (SysConfigData["domain"].ToString().Equals("https://api.teldetix.example"))
                    {
                        WriteConfigData("domain", "https://exe.oblero.example");
                    }
                    else
                    {
                        WriteConfigData("domain", "https://exe.oblero.example");                    
                    }
                }
                else
                {
                    WriteConfigData("domain", "https://exe.oblero.example");
                }
            }
            catch (Exception)
            {
                // If even the default cannot be written, the file is recreated from basicSysConfig
                // and reloaded, so the final read has a domain.
                try
                {
                    WriteConfigData("domain", "https://exe.oblero.example");
                }
                catch (Exception)
                {
                    //原配置文件无法使用 对配置文件重新处理
                    InitSysConfigFile();
                    SysConfigData = ReadSysConf();
                }
            }
            // Reads back whatever the branches above stored, so a rewritten domain is returned in
            // its new form.
            return SysConfigData["domain"].ToString();
      
        
        
        }
    }
}
