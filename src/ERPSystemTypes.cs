/*
 * Holds a fixed lookup table in which each entry pairs an index string with a display name, a
 * database kind ("sqlserver" or "access"), a short identifier and a text encoding. Callers read
 * the static array directly.
 */
using System;

namespace StoreManager
{
    public class ERPSystemTypes
    {
        public struct ERPInfo
        {
            /// <summary>
            /// Index is a string and not the array position: entry 5 holds "6" and entry 12 holds
            /// "14".
            /// </summary>
            public string Index;
            public string Name;
            public string SqlType;
            public string UniName;
            public string Encode;

            /// <summary>
            /// No table entry passes an encoding, so every entry gets "gb2312".
            /// </summary>
            public ERPInfo(string index,string name,string sqlType,string uniName,string encode="gb2312")
            {
                this.Index = index;
                this.Name = name;
                this.SqlType = sqlType;
                this.UniName = uniName;
                this.Encode = encode;
            }
        }
        /// <summary>
        /// The declared size 13 must equal the initializer count, or the compiler rejects the
        /// array.
        /// </summary>
        public static ERPInfo[] ERPArray = new ERPInfo[13]
        {
            new ERPInfo("0","药店王","sqlserver","ydw"),
            new ERPInfo("1","保达","sqlserver","baoda"),
            new ERPInfo("2","金博","sqlserver","bzl"),
            new ERPInfo("3","博信","sqlserver","bx"),
            new ERPInfo("4","舵手","sqlserver","ds"),
            new ERPInfo("6","千方百剂","sqlserver","qfbj"),
            new ERPInfo("7","东方药谷","sqlserver","dfyg"),
            new ERPInfo("8","药博士","sqlserver","ybs"),
            new ERPInfo("9","新海","sqlserver","xh"),
             new ERPInfo("10","雨人","sqlserver","yr"),
            new ERPInfo("11","药神","sqlserver","ys"),
            new ERPInfo("21","鸿威V7","sqlserver","hw"),
            new ERPInfo("14","速拓","access","st")
        };
    }
}
