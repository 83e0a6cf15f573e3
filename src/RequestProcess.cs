/*
 * Posts a JSON body with HttpWebRequest and parses the reply as a JSON object, reporting any
 * failure as a null result instead of an exception.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace StoreManager
{
    /// <summary>
    /// 向云端发送POST请求(JSON)
    /// </summary>
    class RequestProcess
    {
        /// <summary>
        /// For callers that need only the parsed object; the raw reply or error text is discarded.
        /// </summary>
        public static JObject SendPostData(string url, string json)
        {
            string response;
            return SendPostData(url, json, out response);
        }

        public static JObject SendPostData(string url, string json, out string response)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/json;charset=UTF-8";
                // Both the wait for the response and each stream read are bounded by
                // Global.TIMEOUT milliseconds.
                request.Timeout = Global.TIMEOUT;
                request.ReadWriteTimeout = Global.TIMEOUT;
                byte[] body = Encoding.UTF8.GetBytes(json);
                request.ContentLength = body.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
                using (HttpWebResponse resp = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    response = reader.ReadToEnd();
                }
                return JObject.Parse(response);
            }
            catch (Exception ex)
            {
                // Covers network errors, timeouts, non-success status codes (GetResponse throws
                // for them) and replies that are not a JSON object; response then holds the
                // exception message, replacing any body already read.
                response = ex.Message;
                return null;
            }
        }
    }
}
