/*
 * Supplies another purchase-order variant with three pieces: a fixed query for the next commodity
 * id, a receiving number built from the highest existing storage-in code, and a search of the
 * local SQL Server for the database holding live sales data. BeforePchTrans calls getNewBillNoNo
 * to fill the inherited jrInnerOrderId, then copies it into jOrder under "jrInnerOrderId".
 * getOfficialDbName opens its own connection to master and narrows the candidates in stages. It
 * returns the empty string on any failure.
 */
using System;
using System.Collections;
using System.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessforjbddt : PurchaseOrderProcessBase
    {

        /// <summary>
        /// The result is one more than the largest com_id in COMMODITY_INFO. On an empty table max
        /// is NULL, so the sum is NULL too.
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            return "select max(com_id)+1 from COMMODITY_INFO";
        }


        /// <summary>
        /// Any exception from number generation, including one from a malformed stored code, is
        /// logged and rethrown with a prefix. An empty number is also rejected before jOrder is
        /// touched.
        /// </summary>
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                getNewBillNoNo(ref jrInnerOrderId, sqlConn, sqlCmd, debugLog);
                debugLog.displayLog("取到的收货管理新单号：" + jrInnerOrderId, "");
                au += "  取到的收货管理新单号：" + jrInnerOrderId;
            }
            catch (Exception ex)
            {
                debugLog.displayLog("取收货管理新单号出现异常：" + ex.Message, "");
                throw new Exception("取收货管理新单号出现异常:" + ex.Message);
            }
            //如果生成单号为空，则提示
            if (jrInnerOrderId.Equals(""))
            {
                debugLog.displayLog("收货管理生成的新单号为空。。。", "");
                throw new Exception("采购管理生成的新单号为空。。。");
            }
            jOrder["jrInnerOrderId"] = jrInnerOrderId;
        }


        /// <summary>
        /// Numbers have the layout: 4-character prefix, yyMMdd, 3-digit sequence, 2-character
        /// suffix. A non-empty SqlStrForUpdatePchShtOtherItem replaces the default
        /// max(storein_code) query. Example: a stored code of ABCD + today's yyMMdd + 007 + 03
        /// yields the same prefix and date with 008 + 03. If the stored date is another day, the
        /// sequence restarts at 001 under today's date. A sequence of 999 becomes 1000, which makes
        /// the code one character longer.
        /// </summary>
        private void getNewBillNoNo(ref string innerOrderId, IDbConnection sqlConn, IDbCommand sqlCmd, Log debugLog)
        {
            string sql = "";

            if (SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem.Equals(""))
            {
                sql = "select max(storein_code) from DOC_STORAGE_ACTIVE";
            }
            else
            {
                sql = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;
            }
            string max_storein_code = GetResultStrinFormSQL(sql, sqlCmd);


            string now = DateTime.Now.ToString("yyMMdd");
            if (!string.IsNullOrEmpty(max_storein_code))
            {
                // Substring needs at least 13 characters, and a shorter result throws, which
                // BeforePchTrans reports. The suffix is read from the end, so for a 15-character
                // code it is characters 13 and 14.
                string firstStr = max_storein_code.Substring(0, 4);
                string date = max_storein_code.Substring(4, 6);
                string last3Str = max_storein_code.Substring(10, 3);
                string lastStr = max_storein_code.Substring(max_storein_code.Length - 2, 2);
                if (now == date)
                {
                    int storeInCode = int.Parse(last3Str);
                    storeInCode++;
                    last3Str = storeInCode.ToString().PadLeft(3, '0');
                }
                else
                {
                    now = DateTime.Now.ToString("yyMMdd");
                    last3Str = "001";
                }
                innerOrderId = firstStr + now + last3Str + lastStr;
            }
            else
            {
                // With no existing code, the number uses prefix PSJP, today's date, sequence 001
                // and suffix 03.
                innerOrderId = "PSJP" + now + "00103";
            }
        }

        /// <summary>
        /// Returns the name of the one database judged to be live, or the empty string. It connects
        /// to master on the local server and lists every database. It skips the system and sample
        /// names and keeps each database whose sysObjects shows exactly one user table named SALES.
        /// </summary>
        public override string getOfficialDbName()
        {

            //批量发送订单到正式库时，判断正式库数据库是否有SALES表
            System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection(string.Format("server={0};database={1};uid={2};pwd={3};Trusted_Connection=Yes", ".", "master", "sa", ""));
            string officialDB = "";
            if (conn.State == ConnectionState.Closed)
            {

                try
                {
                    conn.Open();
                    ArrayList AllDbNames = new ArrayList();
                    ArrayList OfficialDbNames = new ArrayList();
                    ArrayList OfficialDbNames2 = new ArrayList();
                    System.Data.DataTable tmpDatatable = new System.Data.DataTable();
                    System.Data.SqlClient.SqlDataAdapter SqlDA = new System.Data.SqlClient.SqlDataAdapter("select name from master..sysdatabases where status>=0", conn);
                    lock (SqlDA)
                    {
                        SqlDA.Fill(tmpDatatable);
                    }
                    foreach (DataRow r in tmpDatatable.Rows)
                    {
                        AllDbNames.Add(r["name"]);
                    }

                    foreach (String databaseName in AllDbNames)
                    {
                        if (databaseName == "master" || databaseName == "model" || databaseName == "msdb" || databaseName == "Northwind" || databaseName == "pubs"
                                || databaseName == "tempdb")
                        {
                            continue;
                        }
                        // The name is placed inside brackets with any ] doubled, so a name
                        // containing ] still forms one valid identifier.
                        string sqlJudge = String.Format(@"Select COUNT(*) from [{0}]..sysObjects Where xtype='U'and [name]<>'dtproperties' and name='SALES'", databaseName.Replace("]", "]]"));
                        System.Data.DataTable tmpDatatableJudge = new System.Data.DataTable();
                        System.Data.SqlClient.SqlDataAdapter SqlDAJudge = new System.Data.SqlClient.SqlDataAdapter(sqlJudge, conn);
                        lock (SqlDA)
                        {
                            SqlDAJudge.Fill(tmpDatatableJudge);
                        }

                        foreach (DataRow r in tmpDatatableJudge.Rows)
                        {
                            if (r[0].ToString().Equals("1"))
                            {                        //1代表存在，0代表不存在
                                OfficialDbNames.Add(databaseName);
                            }
                        }
                    }

                    // Example with candidates A, B and C: if only B has SALES rows dated today, B
                    // wins. Otherwise, names containing lx are dropped, and if one candidate
                    // remains it wins. If several remain, the one with the most SALES rows wins,
                    // and ties go to the earliest in the list.
                    if (OfficialDbNames.Count > 1)
                    {    //如果含有SALES表的数据大于1则继续判断给定时间有销售数据则该库为正式库

                        foreach (string databasename in OfficialDbNames)
                        {
                            // datediff(day, doctime, getdate())=0 counts the rows whose doctime
                            // falls on the server's current date.
                            string sqlString = String.Format(@"select COUNT(*) from [{0}]..SALES where datediff(day,doctime,getdate())=0", databasename.Replace("]", "]]"));
                            System.Data.DataTable SalesTmpDt = new System.Data.DataTable();
                            System.Data.SqlClient.SqlDataAdapter SalesTmpDA = new System.Data.SqlClient.SqlDataAdapter(sqlString, conn);
                            lock (SqlDA)
                            {
                                SalesTmpDA.Fill(SalesTmpDt);
                            }
                            foreach (DataRow tmpr in SalesTmpDt.Rows)
                            {
                                if (int.Parse(tmpr[0] == null ? "0" : tmpr[0].ToString()) > 0)
                                {
                                    OfficialDbNames2.Add(databasename);
                                }
                            }
                        }
                        if (OfficialDbNames2.Count == 1)
                        {
                            officialDB = OfficialDbNames2[0].ToString();
                        }
                        else
                        {
                            //若统计结果为0或2个以上，则剔除lx库继续处理
                            for (int i = 0; i < OfficialDbNames.Count; i++)
                            {
                                // The i-- after RemoveAt keeps the next element from being
                                // skipped, because the removal shifts it into slot i.
                                if (OfficialDbNames[i].ToString().Contains("lx"))
                                {
                                    OfficialDbNames.RemoveAt(i);
                                    i--;
                                }
                            }
                            if (OfficialDbNames.Count == 1)
                            {
                                officialDB = OfficialDbNames[0].ToString();
                            }
                            else
                            {//再次剔除后库数仍然多于1个时比较销售表的数据，取销售数据最多的库
                                // tempCount starts at 0 and only a strictly larger count moves
                                // index. If every remaining database has zero rows, index stays 0.
                                // If the lx removal emptied the list, the indexer below throws and
                                // the catch returns the empty string.
                                int tempCount = 0;
                                int index = 0;
                                for (int i = 0; i < OfficialDbNames.Count; i++)
                                {
                                    string databasename = OfficialDbNames[i].ToString();
                                    string sqlString = String.Format(@"select COUNT(*) from [{0}]..SALES", databasename.Replace("]", "]]"));
                                    System.Data.DataTable SalesTmpDt = new System.Data.DataTable();
                                    System.Data.SqlClient.SqlDataAdapter SalesTmpDA = new System.Data.SqlClient.SqlDataAdapter(sqlString, conn);
                                    lock (SqlDA)
                                    {
                                        SalesTmpDA.Fill(SalesTmpDt);
                                    }
                                    int tempCourt = int.Parse(SalesTmpDt.Rows[0][0] == null ? "0" : SalesTmpDt.Rows[0][0].ToString());
                                    if (tempCourt > tempCount)
                                    {
                                        tempCount = tempCourt;
                                        index = i;
                                    }
                                }
                                officialDB = OfficialDbNames[index].ToString();
                            }
                        }
                    }
                    else
                    {
                        // This branch is reached with one or zero candidates. With zero, the
                        // indexer throws, and the catch logs through uploadStoreErrorLog before
                        // returning empty.
                        officialDB = OfficialDbNames[0].ToString();
                    }
                    return officialDB;
                }
                catch (Exception ex)
                {
                    SqlProcessor.uploadStoreErrorLog(ex.Message.ToString(), "getOfficialDbName");
                    return "";
                }
                finally
                {
                    // The connection is closed on every path out of the try, including the returns
                    // inside it.
                    conn.Close();
                }
            }
            return "";
        }



    }
}
