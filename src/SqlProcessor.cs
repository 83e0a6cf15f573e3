/*
 * Opens connections to the store's ERP database by the configured sqlType, runs statements on them
 * and posts error reports to the cloud on a pool thread. getSqlConForOrderSync returns an open
 * connection that the caller must close; ExecuteCommd and GetResultStrinFormSQL reuse a command
 * from it, while readDataSetDataFromDB opens and closes its own. The remaining helpers read a MAC
 * address and convert text encodings and Base64.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Data.OracleClient;
using System.Data.SqlClient;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;

namespace StoreManager
{
    /// <summary>
    /// ERP数据库的连接与执行, 以及错误日志上报
    /// </summary>
    static class SqlProcessor
    {
        private const string UPLOAD_ERROR_LOG_PATH = "/store-manager/storeSync/uploadStoreErrorLog/v100";

        /// <summary>
        /// 按配置文件的sqlType打开ERP数据库, 返回打开的连接和其上的命令
        /// </summary>
        public static void getSqlConForOrderSync(ref IDbConnection sqlConn, ref IDbCommand sqlCmd)
        {
            // A missing sqlType becomes an empty string and falls to the default case, which
            // throws; matching ignores case, so "MySQL" picks MySqlConnection.
            string sqlType = SysConfigManager.Instance.IsKeyAndValueExist("sqlType") ? SysConfigManager.Instance.GetValue("sqlType").ToString().ToLower() : "";
            string connString = Global.getSqlConnString();
            if (string.IsNullOrEmpty(connString))
            {
                throw new Exception("未配置ERP数据库连接(sqlConnString)");
            }
            switch (sqlType)
            {
                case "sqlserver":
                    // The OLE DB provider keyword, matched case-sensitively, is removed because
                    // SqlConnection does not accept it.
                    sqlConn = new SqlConnection(connString.Replace("Provider=SQLOLEDB;", ""));
                    break;
                case "mysql":
                    sqlConn = new MySqlConnection(connString);
                    break;
                case "access":
                    sqlConn = new OleDbConnection(connString);
                    break;
                case "oracle":
                    sqlConn = new OracleConnection(connString);
                    break;
                default:
                    throw new Exception("不支持的数据库类型:" + sqlType);
            }
            sqlConn.Open();
            // Set only after Open succeeds; a failed Open throws out of the method.
            Global.setIsConnDb(true);
            sqlCmd = sqlConn.CreateCommand();
        }

        public static int ExecuteCommd(string sql, IDbCommand sqlCmd)
        {
            // Overwrites the shared command's text, so one command serves several statements in
            // turn.
            sqlCmd.CommandText = sql;
            return sqlCmd.ExecuteNonQuery();
        }

        public static string GetResultStrinFormSQL(string sql, IDbCommand sqlCmd)
        {
            sqlCmd.CommandText = sql;
            object obj = sqlCmd.ExecuteScalar();
            // No row (null) and a SQL NULL (DBNull) both become an empty string.
            return (obj == null || obj == DBNull.Value) ? "" : obj.ToString();
        }

        public static DataSet readDataSetDataFromDB(string sql, int timeout = 30)
        {
            IDbConnection sqlConn = null;
            IDbCommand sqlCmd = null;
            try
            {
                getSqlConForOrderSync(ref sqlConn, ref sqlCmd);
                sqlCmd.CommandText = sql;
                sqlCmd.CommandTimeout = timeout;
                DataSet ds = new DataSet();
                using (IDataReader reader = sqlCmd.ExecuteReader())
                {
                    // The first result set is loaded into a table named "Table".
                    ds.Load(reader, LoadOption.OverwriteChanges, "Table");
                }
                return ds;
            }
            catch (Exception ex)
            {
                // Any failure, including a missing connection string or an unsupported type, is
                // reported to the cloud and turned into a null result.
                uploadStoreErrorLog("读取数据出错:" + ex.Message + " 语句:" + sql, "readDataSetDataFromDB");
                return null;
            }
            finally
            {
                // Null when the connection could not be created; otherwise closed whether the read
                // succeeded or not.
                if (sqlConn != null)
                {
                    sqlConn.Close();
                }
            }
        }

        /// <summary>
        /// 上报错误日志到云端, 不向调用方抛出异常
        /// </summary>
        public static void uploadStoreErrorLog(string msg, string where)
        {
            try
            {
                string domain = Global.getDomain();
                // Without a domain there is no upload URL, so the report is dropped.
                if (string.IsNullOrEmpty(domain))
                {
                    return;
                }
                string json = JsonConvert.SerializeObject(new Dictionary<string, object>
                {
                    { "storeId", Global.getDrugStoreID() },
                    { "version", Global.CurrentVersion },
                    { "where", where },
                    { "message", msg }
                });
                // Sent on a pool thread so the caller never waits on the network; the reply is
                // ignored, and SendPostData reports failures as null.
                ThreadPool.QueueUserWorkItem(state => RequestProcess.SendPostData(domain + UPLOAD_ERROR_LOG_PATH, json));
            }
            catch (Exception)
            {
            }
        }

        public static string GetMacAdress()
        {
            try
            {
                // Takes the first non-loopback interface with a six-byte physical address; returns
                // an empty string when there is none or on error.
                NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
                    n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.GetPhysicalAddress().GetAddressBytes().Length == 6);
                if (nic != null)
                {
                    // Each byte becomes two uppercase hex digits joined by colons, so byte 10
                    // becomes "0A".
                    return string.Join(":", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
                }
            }
            catch (Exception)
            {
            }
            return "";
        }

        /// <summary>
        /// 按 Global.CHARACTER_SET_ERPDB 读出的文字重新按 gb2312 解码
        /// </summary>
        public static string getChangeCode(string text)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(Global.CHARACTER_SET_ERPDB))
            {
                return text;
            }
            // Turns the text back into bytes with the configured charset and reads those bytes as
            // gb2312; empty text or no charset returns the input unchanged.
            byte[] bytes = Encoding.GetEncoding(Global.CHARACTER_SET_ERPDB).GetBytes(text);
            return Encoding.GetEncoding("gb2312").GetString(bytes);
        }

        public static string base64(string text, bool encode)
        {
            if (encode)
            {
                // Example: "hi" encodes to "aGk="; decoding throws FormatException on text that is
                // not valid Base64.
                return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
            }
            return Encoding.UTF8.GetString(Convert.FromBase64String(text));
        }
    }
}
