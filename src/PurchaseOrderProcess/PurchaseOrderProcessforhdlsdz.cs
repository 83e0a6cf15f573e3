/*
 * Overrides two base steps for one store: the drug-code query comes straight from configuration
 * with no default, and BeforePchTrans obtains a new number stored in jOrder["SHOrderId"].
 */
using System;
using System.Data.Common;
using System.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StoreManager.PurchaseOrderProcess
{
  class PurchaseOrderProcessforhdlsdz : PurchaseOrderProcessBase
  {

        protected override string GetSqlforNewDrugCode() {
            return SysConfigRequest.Instance.SqlStrForNewDrugCode;
        }
        public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
          try {
            // Runs the SqlStrForUpdatePchShtOtherItem setting as a plain query, keeps the result
            // in the inherited jrOrderId and appends it to au; an empty result throws below.
            jrOrderId = GetResultStrinFormSQL(SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem, sqlCmd);
            debugLog.displayLog("取到的收货管理新单号：" + jrOrderId, "");
            au = au + "  取到的收货管理新单号：" + jrOrderId;
          } catch (Exception ex) {
            debugLog.displayLog("取收货管理新单号出现异常：" + ex.Message, "");
            throw (new Exception("取收货管理新单号出现异常:" + ex.Message));
          }

          if (jrOrderId.Equals("")) {
            debugLog.displayLog("收货管理生成的新单号为空。。。", "");
            throw (new Exception("采购管理生成的新单号为空。。。"));
          }
          jOrder["SHOrderId"] = jrOrderId; 
    }
    protected override JObject getUsingTable() {
      return new JObject() { { "UsingTableName", "u_sale_m" }, { "TimeColumnName", "finaltime" } };
    }
  }
}
