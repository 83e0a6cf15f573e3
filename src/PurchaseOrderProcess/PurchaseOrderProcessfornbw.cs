/*
 * Takes new numbers from configured queries before the plan step, into jOrder["jOrder"], and
 * before the record step, into jOrder["jrOrder"]. It names t_pos_hz with its rq column as the
 * table in use and falls back to a built-in query for new drug codes.
 */
using Newtonsoft.Json.Linq;
using System;


namespace StoreManager.PurchaseOrderProcess
{
    class PurchaseOrderProcessfornbw:PurchaseOrderProcessBase
    {
        /// <summary>
        /// Fills SqlStrForUpdatePchShtDetail from jOrder and runs it with the caller's sqlCmd. An
        /// empty result is thrown inside the try and rewrapped by the catch.
        /// </summary>
        public override void BeforePchPlan(System.Data.IDbConnection sqlConn, System.Data.IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                string sqlStrForGetNewNo = SysConfigRequest.Instance.SqlStrForUpdatePchShtDetail;
                sqlStrForGetNewNo = JsonProcess.replaceStr(sqlStrForGetNewNo, jOrder, null, "获取采购计划NO");
                string valueresult = GetResultStrinFormSQL(sqlStrForGetNewNo, sqlCmd);
                if (!string.IsNullOrEmpty(valueresult))
                {
                    debugLog.displayLog("取到的采购计划新单号:" + valueresult, "");
                    jOrder["jOrder"] = valueresult;
                }
                else { throw new Exception("取到采购订单No为空"); };
                
            }
            catch (Exception ex)
            {
                throw new Exception("取采购计划新单号出现异常,错误为: " + ex.Message.ToString());
            }
        }

        /// <summary>
        /// Uses the SqlStrForUpdatePchShtOtherItem template; an empty result likewise throws and is
        /// rewrapped with the outer message.
        /// </summary>
        public override void BeforeOrdTmp(System.Data.IDbConnection sqlConn, System.Data.IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            try
            {
                string sqlStrForGetNewNo = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;
                sqlStrForGetNewNo = JsonProcess.replaceStr(sqlStrForGetNewNo, jOrder, null, "获取采购计划NO");
                string valueresult = GetResultStrinFormSQL(sqlStrForGetNewNo, sqlCmd);
                if (!string.IsNullOrEmpty(valueresult))
                {
                    debugLog.displayLog("取到的采购记录新单号:" + valueresult, "");
                    jOrder["jrOrder"] = valueresult;
                }
                else { throw new Exception("取到的采购记录新单号"); };

            }
            catch (Exception ex)
            {
                throw new Exception("取到的采购记录新单号,错误为: " + ex.Message.ToString());
            }
        }


        protected override JObject getUsingTable()
        {
            return new JObject
            {
                {"UsingTableName","t_pos_hz" },
                {"TimeColumnName", "rq"}
            };
        }

        /// <summary>
        /// With no configured query, takes the highest spid in text order and drops its first two
        /// characters. It adds 1 to the next thirteen and pads back to thirteen digits:
        /// SP0000000000041 gives SP0000000000042.
        /// </summary>
        protected override string GetSqlforNewDrugCode()
        {
            if (string.IsNullOrEmpty(SysConfigRequest.Instance.SqlStrForNewDrugCode))
            {
                return "select top 1 'SP'+ right('0000000000000'+cast(substring(spid,3,13)+1 as varchar),13) FROM t_sp_info  order by spid desc";
            }
            return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }

    }
}
