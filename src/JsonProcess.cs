/*
 * Builds the JSON reply strings this program sends back and prepares the JSON and SQL inputs that
 * feed them. CombineSameBatch merges order detail lines that share a drug code. The two replaceStr
 * overloads fill VAL_ placeholders in user-defined SQL with values taken from JSON objects. The
 * readDataToJson overloads and readRemoteOrderInfoToJson wrap query rows or a data dictionary in a
 * common envelope with type, store id, msgId, message, src 1 and dst 0. ReturnCodeProcess maps a
 * status code to the four-digit form used inside "data" or the five-digit form used in the outer
 * envelope.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StoreManager
{
    /*************************************************

    Description:用于json于返回数据之间互相转换
        
    **************************************************/
    class JsonProcess
    {
        /// <summary>
        /// Characters that end a VAL_ placeholder inside SQL text: comma, single quote, closing
        /// parenthesis, space, CR, LF and tab.
        /// </summary>
        private static string valSplitStrForOrder = ",') \r\n\t";

        private string CombineSameBatch(string jsonStr)
        {
            return "";
        }

        /// <summary>
        /// 汇总订单中相同的药品批次
        /// </summary>
        /// <param name="jObject"></param>
        /// <returns></returns>
        public static Newtonsoft.Json.Linq.JObject CombineSameBatch(Newtonsoft.Json.Linq.JObject jObject)
        {
            try
            {
                // Serializing and deserializing gives a deep copy, so the merge below edits js and
                // the caller's jObject stays untouched; the catch block relies on this when it
                // returns jObject.
                JObject js = (JObject)JsonConvert.DeserializeObject(JsonConvert.SerializeObject(jObject));

                // With no "details" array there is nothing to merge, and the original object
                // itself is returned, not the copy.
                if (js["details"] == null)
                {
                    return jObject;
                }
                JArray jArray = (JArray)js["details"];

                // Maps each drugCode to the index of its first line; later lines with that code
                // are folded into that line.
                Dictionary<string, int> drugCodeToIndex = new Dictionary<string, int>();
                List<int> deleteIndex = new List<int>();
                for (int i = 0, ii = jArray.Count; i < ii; i++)
                {
                    // For example, details A(qty 2, batch b1), B(1, b2), A(3, b3) become A(5,
                    // "b1,b3"), B(1, b2), with the first line's position kept.
                    if (drugCodeToIndex.ContainsKey(jArray[i]["drugCode"].ToString()))
                    {
                        JObject indexJObejct = (JObject)jArray[drugCodeToIndex[jArray[i]["drugCode"].ToString()]];

                        // Quantities are parsed as float, so a qty that cannot be parsed or a line
                        // without qty throws and ends in the catch block.
                        indexJObejct["qty"] = float.Parse(indexJObejct["qty"].ToString()) + float.Parse(jArray[i]["qty"].ToString());
                        indexJObejct["batchId"] = indexJObejct["batchId"].ToString() + "," + jArray[i]["batchId"].ToString();

                        // Indices are only recorded here, because removing items during the
                        // forward loop would shift the positions stored in drugCodeToIndex.
                        deleteIndex.Add(i);
                    }
                    else
                    {
                        drugCodeToIndex.Add(jArray[i]["drugCode"].ToString(), i);
                    }
                }

                if (deleteIndex.Count > 0)
                {
                    deleteIndex.Sort();
                    // Removing from the highest index down keeps the lower indices still to be
                    // removed valid.
                    for (int i = deleteIndex.Count - 1; i >= 0; i--)
                    {
                        jArray.RemoveAt(deleteIndex[i]);
                    }
                }

                return js;
            }
            catch (Exception err)
            {
                // Any failure, such as a missing drugCode or a bad qty, is logged and the unmerged
                // input is returned, so callers always get an order back.
                SqlProcessor.uploadStoreErrorLog("合并订单批号时出错：" + err.Message, "isPurchaseProcessTypeNeedCombineBatch");
                return jObject;
            }
        }


        /// <summary>
        /// 根据json匹配替换需要做转移用的用户自定义的sql
        /// </summary>
        /// <param name="repStr">原始含有系统变量的用户自定义的sql</param>
        /// <param name="jOrder">json对象（这里为订单）</param>
        /// <param name="jDetail">json对象（这里为订单详情）</param>
        /// <returns></returns>
        public static string replaceStr(string repStr, JObject jOrder, JObject jDetail, string type = "")
        {
            // Each pass finds the first VAL_ placeholder, replaces every occurrence of that exact
            // token, and starts over; the loop ends once the IndexOf check finds no placeholder.
            while (true)
            {
                if (repStr.IndexOf("VAL_") > 0)
                {
                    int valIndex = repStr.IndexOf("VAL_");
                    // The placeholder ends at the first separator character at or after "VAL_",
                    // e.g. in "id='VAL_orderId'" it ends at the closing quote.
                    int splitIndex = repStr.IndexOfAny(valSplitStrForOrder.ToCharArray(), valIndex);

                    if (splitIndex == -1)
                    {
                        // With no separator the placeholder runs to the end of the string, but
                        // only when its name after "VAL_" is under 20 characters; a longer tail
                        // throws.
                        if (repStr.Length - valIndex - 4 < 20)
                        {
                            splitIndex = repStr.Length;
                        }
                        else
                        {
                            throw new Exception(type + "SQL 定义的变量长度出现意外");
                        }
                    }

                    // Token "VAL_orderId" gives key "orderId", which is looked up as a property
                    // name.
                    string valStr = repStr.Substring(valIndex, splitIndex - valIndex).Trim();
                    string key = valStr.Substring(4, valStr.Length - 4);
                    // The order object is checked first, so a key present in both the order and
                    // the detail takes the order's value.
                    if (jOrder[key] == null)
                    {
                        if (jDetail == null)
                        {
                            throw new Exception(type + "SQL 汇总定义的变量不存在或者有误,变量名为:" + key);
                        }
                        else
                        {
                            if (jDetail[key] == null)
                            {
                                // Any token starting with VAL_sort that neither object supplies
                                // becomes the SQL literal null and does not throw.
                                if (valStr.Contains("VAL_sort"))
                                {
                                    repStr = repStr.Replace(valStr, "null");
                                    continue;
                                }
                                else
                                {
                                    throw new Exception(type + "SQL 明细定义的变量不存在或者有误,变量名为:" + key);
                                }
                            }
                            else
                            {
                                // Single quotes are removed from the value before it is inserted,
                                // so a value such as O'Brien becomes OBrien in the SQL.
                                if (jDetail[key].ToString().Contains("'"))
                                {
                                    repStr = repStr.Replace(valStr, jDetail[key].ToString().Replace("'", ""));
                                }
                                else
                                {
                                    repStr = repStr.Replace(valStr, jDetail[key].ToString());
                                }

                            }
                        }
                    }
                    else
                    {
                        if (jOrder[key] == null)
                        {
                            if (valStr.Contains("VAL_sort"))
                            {
                                repStr = repStr.Replace(valStr, "null");
                                continue;
                            }
                            else
                            {
                                throw new Exception(type + "SQL 汇总定义的变量不存在或者有误,变量名为:" + key);
                            }

                        }
                        else
                        {
                            if (jOrder[key].ToString().Contains("'"))
                            {
                                repStr = repStr.Replace(valStr, jOrder[key].ToString().Replace("'", ""));
                            }
                            else
                            {
                                repStr = repStr.Replace(valStr, jOrder[key].ToString());
                            }

                        }
                    }
                }
                else
                {
                    break;
                }

            }
            return repStr;
        }


        /// <summary>
        /// 根据json匹配替换需要做转移用的用户自定义的sql
        /// </summary>
        /// <param name="repStr">原始含有系统变量的用户自定义的sql</param>
        /// <param name="jObj">json对象</param>
        /// <returns></returns>
        public static string replaceStr(string repStr, JObject jObj, string type = "")
        {
            // Single-object overload: looks only in jObj, and it always strips single quotes from
            // the inserted value.
            while (true)
            {
                if (repStr.IndexOf("VAL_") > 0)
                {
                    int valIndex = repStr.IndexOf("VAL_");
                    int splitIndex = repStr.IndexOfAny(valSplitStrForOrder.ToCharArray(), valIndex);

                    if (splitIndex == -1)
                    {
                        if (repStr.Length - valIndex - 4 < 20)
                        {
                            splitIndex = repStr.Length;
                        }
                        else
                        {
                            throw new Exception(type + "SQL 定义的变量长度出现意外");
                        }
                    }

                    string valStr = repStr.Substring(valIndex, splitIndex - valIndex).Trim();
                    string key = valStr.Substring(4, valStr.Length - 4);

                    // With no JSON object, only VAL_sort tokens are filled, with null; any other
                    // placeholder throws.
                    if (jObj == null)
                    {
                        if (valStr.Contains("VAL_sort"))
                        {
                            repStr = repStr.Replace(valStr, "null");
                            continue;
                        }
                        throw new Exception(type + "json不存在或者有误,变量名为:" + valStr);
                    }

                    // Unlike the null-object case above, a missing key throws even for VAL_sort.
                    if (jObj[key] == null)
                    {
                        throw new Exception(type + "SQL 明细定义的变量不存在或者有误,变量名为:" + valStr);
                    }
                    else
                    {
                        repStr = repStr.Replace(valStr, jObj[key].ToString().Replace("'", ""));
                    }
                }
                else
                {
                    break;
                }

            }
            return repStr;
        }



        /// <summary>
        /// 原分布式返回订单信息
        /// </summary>
        /// <param name="type"></param>
        /// <param name="msgId"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public static string readRemoteOrderInfoToJson(int type, string msgId, string message, Dictionary<string, object> data = null, int code = 0)
        {

            // Envelope for the distributed order reply; "data" holds the caller's dictionary as
            // given.
            Dictionary<string, object> drugSoft = new Dictionary<string, object>();


            drugSoft.Add("type", type);

            drugSoft.Add("drugStoreId", Global.getDrugStoreID());
            drugSoft.Add("msgId", msgId);
            drugSoft.Add("message", message);
            drugSoft.Add("src", 1);
            drugSoft.Add("dst", 0);

            // A null data argument still produces "data": {} so receivers always find the key.
            if (data == null)
            {
                drugSoft.Add("data", new Dictionary<string, object>());
            }
            else
            {
                drugSoft.Add("data", data);
            }

            // "code" is added only for positive codes and in its outer five-digit form, e.g. 4002
            // becomes 40002; an unmapped code is written as 0.
            if (code > 0)
            {
                drugSoft.Add("code", ReturnCodeProcess(code, false));
            }
            return JsonConvert.SerializeObject(drugSoft);

        }

        /// <summary>
        /// 将datatable转为json
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="type"></param>
        /// <param name="msgId"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public static string readDataToJson(DataSet ds, int type, string msgId, string message, Log debugLog, int code)
        {

            string retStr = "";

            // A null DataSet yields an empty string and nothing is logged.
            if (ds == null)
            {
                return "";
            }

            List<object> arrData = new List<object>();



            // Rows from every table in the set are flattened into one list, each row a dictionary
            // from column name to string value, with DBNull becoming an empty string.
            foreach (DataTable dt in ds.Tables)
            {
                foreach (DataRow row in dt.Rows)
                {

                    //将每一行数据保存在字典内
                    Dictionary<string, object> rowData = new Dictionary<string, object>();

                    foreach (DataColumn col in dt.Columns)
                    {
                        // When CHARACTER_SET_ERPDB is non-empty, every value except the
                        // sortListName column goes through SqlProcessor.getChangeCode; with it
                        // empty, values are copied as read.
                        if (col.ColumnName.ToString().Equals("sortListName") || Global.CHARACTER_SET_ERPDB.Equals(""))
                        {
                            rowData.Add(col.ColumnName, row[col].ToString());
                        }
                        else
                        {
                            //转换字符编码
                            rowData.Add(col.ColumnName, SqlProcessor.getChangeCode(row[col].ToString()));
                            //静态全局变量赋值决定是否进行转码
                        }

                    }
                    //将该行字典保存在数组
                    arrData.Add(rowData);
                }
            }


            Dictionary<string, object> special = new Dictionary<string, object>();

            Dictionary<string, object> result = new Dictionary<string, object>();


            result.Add("result", arrData);
            // The same code appears twice: code 40003 is written as 4003 inside data and as 40003
            // in the outer envelope.
            result.Add("code", ReturnCodeProcess(code, true));


            special.Add("type", type);
            special.Add("code", ReturnCodeProcess(code, false));
            special.Add("drugStoreId", Global.getDrugStoreID());
            special.Add("msgId", msgId);
            special.Add("message", message);
            special.Add("src", 1);
            special.Add("dst", 0);


            special.Add("data", result);


            retStr = JsonConvert.SerializeObject(special);

            // Both the message and the full JSON are written to the debug log before returning.
            debugLog.displayLog(message + ":", "");

            debugLog.displayLog(retStr, "");

            return retStr;
        }


        /// <summary>
        /// Same envelope as the DataSet overload, with an empty result list, for replies that carry
        /// only a status.
        /// </summary>
        public static string readDataToJson(int type, string msgId, string message, Log debugLog, int code)
        {
            string retStr = "";


            List<object> arrData = new List<object>();



            Dictionary<string, object> special = new Dictionary<string, object>();

            Dictionary<string, object> result = new Dictionary<string, object>();


            result.Add("result", arrData);
            result.Add("code", ReturnCodeProcess(code, true));


            special.Add("type", type);
            special.Add("code", ReturnCodeProcess(code, false));
            special.Add("drugStoreId", Global.getDrugStoreID());
            special.Add("msgId", msgId);
            special.Add("message", message);
            special.Add("src", 1);
            special.Add("dst", 0);


            special.Add("data", result);


            retStr = JsonConvert.SerializeObject(special);

            debugLog.displayLog(message + ":", "");

            debugLog.displayLog(retStr, "");

            return retStr;
        }

        /// <summary>
        /// Unlike the overloads above, the inner code is fixed at 4001 and the outer envelope gets
        /// no "code" key.
        /// </summary>
        [Obsolete("该方法定了传40001,最好自己来传这个Code的参数")]
        public static string readDataToJson(DataSet ds, int type, string msgId, string message, Log debugLog)
        {


            string retStr = "";

            if (ds == null)
            {
                return "";
            }

            List<object> arrData = new List<object>();



            foreach (DataTable dt in ds.Tables)
            {
                foreach (DataRow row in dt.Rows)
                {

                    //将每一行数据保存在字典内
                    Dictionary<string, object> rowData = new Dictionary<string, object>();

                    foreach (DataColumn col in dt.Columns)
                    {
                        if (col.ColumnName.ToString().Equals("sortListName") || Global.CHARACTER_SET_ERPDB.Equals(""))
                        {
                            rowData.Add(col.ColumnName, row[col].ToString());
                        }
                        else
                        {
                            //转换字符编码
                            rowData.Add(col.ColumnName, SqlProcessor.getChangeCode(row[col].ToString()));
                            //静态全局变量赋值决定是否进行转码
                        }

                    }
                    //将该行字典保存在数组
                    arrData.Add(rowData);
                }
            }


            Dictionary<string, object> special = new Dictionary<string, object>();

            Dictionary<string, object> result = new Dictionary<string, object>();


            result.Add("code", 4001);
            result.Add("result", arrData);


            special.Add("type", type);

            special.Add("drugStoreId", Global.getDrugStoreID());
            special.Add("msgId", msgId);
            special.Add("message", message);
            special.Add("src", 1);
            special.Add("dst", 0);
            special.Add("data", result);

            retStr = JsonConvert.SerializeObject(special);

            debugLog.displayLog(message + ":", "");

            debugLog.displayLog(retStr, "");

            return retStr;
        }


        /// <summary>
        /// Each status in 4001 to 4004 and its partner in 40001 to 40004 are treated alike:
        /// isInnerData gives the four-digit form, otherwise the five-digit form.
        /// </summary>
        private static int ReturnCodeProcess(int code, bool isInnerData)
        {

            switch (code)
            {
                case 4001:
                    if (isInnerData)
                    {
                        return 4001;
                    }
                    else
                    {
                        return 40001;
                    }
                case 40001:
                    if (isInnerData)
                    {
                        return 4001;
                    }
                    else
                    {
                        return 40001;
                    }
                case 4002:
                    if (isInnerData)
                    {
                        return 4002;
                    }
                    else
                    {
                        return 40002;
                    }
                case 40002:
                    if (isInnerData)
                    {
                        return 4002;
                    }
                    else
                    {
                        return 40002;
                    }
                case 4003:
                    if (isInnerData)
                    {
                        return 4003;
                    }
                    else
                    {
                        return 40003;
                    }
                case 40003:
                    if (isInnerData)
                    {
                        return 4003;
                    }
                    else
                    {
                        return 40003;
                    }
                case 4004:
                    if (isInnerData)
                    {
                        return 4004;

                    }
                    else
                    {
                        return 40004;
                    }
                case 40004:
                    if (isInnerData)
                    {
                        return 4004;

                    }
                    else
                    {
                        return 40004;
                    }
                // Any other code, including 0, maps to 0.
                default:
                    return 0;
            }

        }
    }
}
