/*
 * Parses text of the form "[var,type,process]sql@#@...@#@plain sql" into SQLPlusUnit records and
 * keeps the trailing plain SQL for the caller. It then runs the extra snippets through a
 * caller-supplied IDbCommand. Units pile up in Units across DetectSqltoUnit calls. TransUnitToDic
 * groups them into UnitsDic under "process_type_timepoint" keys, and ExecSqlOnTimePoint runs one
 * group, filling placeholders from the order and detail JSON and writing scalar results back into
 * that JSON. Neither DetectSqltoUnit nor TransUnitToDic clears anything, so InitUnits must run
 * before a fresh parse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Data;

namespace StoreManager
{
    class SqlStringProcess
    {
        /// <summary>
        /// A value type, so a unit read from a list is a copy; changing a field needs read, modify
        /// and write back, as TransUnitToDic does.
        /// </summary>
        internal struct SQLPlusUnit
        {
            public string processStr;
            public string OrderType;
            /// <summary>
            /// Units built by DetectSql keep this "before" default, because nothing in this class
            /// assigns another time point.
            /// </summary>
            public string timePoint;
            public string sql;
            /// <summary>
            /// Lower-cased, trimmed text from the first bracket field; a non-empty value makes
            /// TransUnitToDic attach a property that receives the scalar result.
            /// </summary>
            public string varName;
            /// <summary>
            /// A reference type, so every struct copy of a unit shares one JProperty, and assigning
            /// its Value in ExecSqlOnTimePoint is visible through all of them.
            /// </summary>
            public JProperty property;
            internal SQLPlusUnit( bool init)
            {
                processStr = "";
                OrderType = "";
                timePoint = "before";
                sql = "";
                varName = "";
                property = null;
            }
            public void SetProperty(string key, string value)
            {
                property = new JProperty(key,value);
            }
        }

        /// <summary>
        /// Created lazily by the getter so callers never see null; it is filled in text order by
        /// DetectSql.
        /// </summary>
        private List<SQLPlusUnit> units;
        internal List<SQLPlusUnit> Units
        {
            get
            {
                if (units == null)
                {
                    units = new List<SQLPlusUnit>();
                }
                return units;
            }
            private set { units = value; }
        }

        /// <summary>
        /// Maps "process_ordertype_timepoint" to the units sharing those three values, in the order
        /// they were parsed.
        /// </summary>
        private Dictionary<string, List<SQLPlusUnit>> unitsDic;
        internal Dictionary<string, List<SQLPlusUnit>> UnitsDic
        {
            get
            {
                if (unitsDic == null)
                {
                    unitsDic = new Dictionary<string, List<SQLPlusUnit>>();
                }
                return unitsDic;
            }
            private set { unitsDic = value; }
        }

        String[] specialType = new String[2] { "firstdrug", "finddb" };
        public SqlStringProcess()
        {
            InitUnits();
        }

        /// <summary>
        /// Clears both collections in place, so references already handed out see them emptied.
        /// </summary>
        public void InitUnits()
        {
            Units.Clear();
            UnitsDic.Clear();
        }


        /// <summary>
        /// Returns the SQL after the last "@#@" whether or not parsing succeeds. A parse failure is
        /// swallowed, and units added before the failing segment stay in Units.
        /// </summary>
        public String DetectSqltoUnit(String text, String orderType, String process)
        {
            try
            {
                DetectSql(text, Units, orderType, process);
            }
            catch (Exception)
            {
                return GetOriginSql(text);
            }
            return GetOriginSql(text);
        }

        /// <summary>
        /// Groups Units into UnitsDic and returns true. It returns false only when Units is empty,
        /// and throws when a unit trips the keyword check. UnitsDic is appended to and never
        /// cleared here, so a second call without InitUnits adds every unit again.
        /// </summary>
        public bool TransUnitToDic()
        {
            if (Units.Count > 0)
            {
                bool isSqlSafe = true;
                for (int i = 0,size = Units.Count; i < size; i++)
                {
                    // 防止有一些拼接信息截取运维配置的用户
                    if (Units[i].sql.ToLower().Contains("delete")&& !Units[i].sql.ToLower().Contains("delete,")|| Units[i].sql.ToLower().Contains("drop"))
                    {// 如果有删除信息的关键字 则清空定义
                        // The check works on the whole lower-cased snippet: "select is_delete,
                        // name" passes because "delete," appears, while "where is_delete=0" is
                        // rejected. On rejection the parsed units are dropped before the exception
                        // leaves.
                        Units.Clear();
                        isSqlSafe = false;
                        throw new Exception("截取的远程sql中含有 delete 或者 drop 非法 关键字 清空处理");
                    }
                    // Example: processStr "p1", OrderType "detail", timePoint "before" gives the
                    // key "p1_detail_before", which is the string ExecSqlOnTimePoint must receive.
                    string key = string.Format("{0}_{1}_{2}", Units[i].processStr, Units[i].OrderType,Units[i].timePoint);

                    if (!String.IsNullOrWhiteSpace(Units[i].varName))
                    {
                        // Copied out and written back because setting a field on Units[i] directly
                        // would only change a temporary struct copy.
                        SQLPlusUnit withProperty = Units[i];
                        withProperty.SetProperty(withProperty.varName,"");
                        Units[i] = withProperty;
                    }
                    // Duplicate keys are expected; later units join the existing list, so
                    // execution keeps the parse order.
                    if (UnitsDic.ContainsKey(key))
                    {
                        UnitsDic[key].Add(Units[i]);
                    }
                    else
                    {
                        List<SQLPlusUnit> addList = new List<SQLPlusUnit>();
                        addList.Add(Units[i]);
                        UnitsDic.Add(key,addList);
                    }
                }
                return isSqlSafe;
            }
            return false;
        }

        /// <summary>
        /// The timePoint argument is matched against the full UnitsDic key, not just the time-point
        /// part. Units run in list order on the given command, and the first failure throws and
        /// stops the rest.
        /// </summary>
        public void ExecSqlOnTimePoint( String timePoint,IDbConnection sqlConn,IDbCommand sqlCmd,JObject jOrder,JObject jDetail,Log debugLog=null)
        {
            // 执行当前时间点的操作
            if (UnitsDic.ContainsKey(timePoint))
            {
                var current = UnitsDic[timePoint];
                for (int i = 0, size = current.Count; i < size; i++)
                {
                    String currentSqlPlusStr = current[i].sql;

                    if (current[i].OrderType == "all")
                    {// all 级别拼接前替换
                        // "all" and "total" substitute from the order JSON only; an OrderType
                        // outside the three handled values runs its SQL unchanged.
                        currentSqlPlusStr = JsonProcess.replaceStr(current[i].sql, jOrder, null,"执行"+
                            String.Format("[{0}_{1}_{2}]{3}", current[i].processStr, current[i].OrderType,current[i].timePoint, current[i].sql));
                    }
                    else if (current[i].OrderType == "total")
                    {// total 级别拼接前替换
                        currentSqlPlusStr = JsonProcess.replaceStr(current[i].sql, jOrder, null, "执行" +
                            String.Format("[{0}_{1}_{2}]{3}", current[i].processStr, current[i].OrderType, current[i].timePoint, current[i].sql));
                    }
                    else if (current[i].OrderType == "detail")
                    {// detail 级别拼接前替换
                        // Detail-level snippets also get the detail row JSON, so they can
                        // reference per-line values.
                        currentSqlPlusStr = JsonProcess.replaceStr(current[i].sql, jOrder, jDetail, "执行" +
                            String.Format("[{0}_{1}_{2}]{3}", current[i].processStr, current[i].OrderType, current[i].timePoint, current[i].sql));
                    }
                        // 执行已经替换的sql
                        sqlCmd.CommandText = currentSqlPlusStr;
                    // 如果变量赋值有 取执行返回值
                    if (current[i].property != null)
                    {
                        try
                        {
                            // A null scalar leaves both the property and the JSON untouched.
                            var scalar = sqlCmd.ExecuteScalar();
                            if (scalar != null)
                            {
                                // The result is stored as a string, both in the shared property
                                // and in the order or detail JSON under the variable name, so
                                // later processing of those objects sees the value.
                                current[i].property.Value = scalar.ToString();
                                if (current[i].OrderType == "all")
                                {
                                    jOrder[current[i].property.Name] = scalar.ToString();
                                }
                                else if (current[i].OrderType == "total")
                                {
                                    jOrder[current[i].property.Name] = scalar.ToString();
                                }
                                else if (current[i].OrderType == "detail")
                                {
                                    jDetail[current[i].property.Name] = scalar.ToString();
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Wraps the database error with the unit's identity and the final SQL
                            // text, so the failing snippet can be found.
                            throw new Exception(String.Format("执行[{0}_{1}_{2},{3}]执行出现异常 具体是",current[i].processStr,current[i].OrderType,current[i].timePoint,current[i].varName)+"执行出现异常 具体是："+e.Message+"当前执行的sql是："+currentSqlPlusStr);
                        }
                        
                    }
                    else
                    {// 如果没有变量赋值 则简单执行sql
                        try
                        {
                            sqlCmd.ExecuteNonQuery();
                        }
                        catch (Exception e)
                        {
                            throw new Exception(String.Format("执行[{0}_{1}_{2},{3}]执行出现异常 具体是", current[i].processStr, current[i].OrderType, current[i].timePoint, current[i].varName) + "执行出现异常 具体是：" + e.Message + "当前执行的sql是：" + currentSqlPlusStr);
                        }

                    }
                }
            }
        }

        // 截取orders.OrderType前的sql
        private List<SQLPlusUnit> DetectSql(String text, List<SQLPlusUnit> beginList,String orderType,String process)
        {
            // Recursive, with each call consuming one "@#@" marker. Example: "[cnt,detail]select
            // count(*) from t@#@select 1" adds a unit with varName "cnt", OrderType "detail",
            // processStr from the process argument and sql "select count(*) from t", then stops at
            // "select 1", which has no marker.
            if (text.Contains("@#@"))
            {
                int index = text.IndexOf("@#@");
                // A marker at the very start, such as after two adjacent markers, is skipped
                // without creating a unit.
                if(index == 0 )
                {
                    String textAfter = text.Substring(3);
                    return DetectSql(textAfter, beginList, orderType,process);
                }
                else
                {
                    SQLPlusUnit unit = new SQLPlusUnit( true);
                    String sqlPlusStr = text.Substring(0, index);

                    // A segment without ']' yields -1 here, and the Substring below then throws;
                    // DetectSqltoUnit catches that.
                    int rightSBracketsPos = sqlPlusStr.IndexOf(']');

                    unit.sql = sqlPlusStr.Substring(rightSBracketsPos+1);

                    // Skips the segment's first character, assumed to be '['. With "[]sql" this is
                    // empty, so varName becomes "" and both type and process fall back to the
                    // arguments.
                    String attrMix = sqlPlusStr.Substring(1, rightSBracketsPos-1);
                    String[] attrList = attrMix.Split(',');
                    unit.varName = attrList[0].ToLower().Trim();
                    if (attrList.Length > 1)
                    {
                        unit.OrderType = attrList[1].ToLower().Trim();
                    }
                    else
                    {
                        // Missing fields inherit the caller's values as given; they are not
                        // lower-cased like the parsed ones.
                        unit.OrderType = orderType;
                    }

                    if (attrList.Length > 2)
                    {
                        unit.processStr = attrList[2].ToLower().Trim();
                    }
                    else
                    {
                        unit.processStr = process;
                    }
                    beginList.Add(unit);
                    // Skips the three marker characters and continues with the rest.
                    String textAfter = text.Substring(index+3);
                    return DetectSql(textAfter, beginList, orderType,process);
                }

            }
            else
            {// 已经检查完全部字符串
                return beginList;
            }
        }

        // get 去除拼接信息的原始sql
        public String GetOriginSql(String text)
        {
            // Example: "a@#@b@#@c" returns "c"; text without a marker is returned unchanged.
            String result = text;
            if (result.Contains("@#@"))
            {
                int index = result.LastIndexOf("@#@");
                result = result.Substring(index+3);   
            }
            return result;
        }
    }
}
