/*
 * Gives one store its own numbering: BeforeOrdTmp and BeforePchTrans each fetch a new number
 * through getNewBillNoNo and store it as jOrder["CGOrderId"] or jOrder["SHOrderId"]. A failed or
 * empty fetch throws. Both methods write the inherited jdInnerOrderId and jdOrderId fields, so a
 * later call overwrites the earlier call's values. The class also supplies default connection
 * parameters and table names to the base class.
 */
using System;
using System.Data;
using System.Data.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StoreManager.PurchaseOrderProcess
{
  class PurchaseOrderProcessforlyxh : PurchaseOrderProcessBase
  {
    /// <summary>
    /// Runs the query for sheetType JD or JR, taken from configuration or a default, and writes the
    /// single result into both ref outputs. The defaults take the largest pzh for today's rq within
    /// 1000 to 1999 plus one, or 1000 when there is none, so existing 1000 and 1001 give 1002.
    /// </summary>
    private void getNewBillNoNo(string sheetType, ref string innerOrderId, ref string orderId, IDbConnection sqlConn, IDbCommand sqlCmd, Log debugLog) {
      /*开始生成新的订单编号 订单编号为：(进销存单号，订单时间+后三位订单流水号)*/

      string sqlStr = "";
      if (sheetType == "JD") {
        sqlStr = SysConfigRequest.Instance.SqlStrForInsertPchShtOtherItem;
        if (string.IsNullOrWhiteSpace(sqlStr)) {
          sqlStr = @"SELECT isnull(max(pzh),999)+1 FROM gsp_rkys_dingdan  where rq = convert(varchar(20),getdate(),23) and pzh>999 and pzh<999+1001";
        }
      } else if (sheetType == "JR") {
        sqlStr = SysConfigRequest.Instance.SqlStrForUpdatePchShtOtherItem;
        if (string.IsNullOrWhiteSpace(sqlStr)) {
          sqlStr = @"SELECT isnull(max(pzh),999)+1 FROM gsp_rkys  where rq = convert(varchar(20),getdate(),23) and pzh>999 and pzh<999+1001";
        }
      } else {
        // Any other sheetType passes an empty query to GetResultStrinFormSQL.
        sqlStr = "";
      }

      string strNewOrderId = GetResultStrinFormSQL(sqlStr, sqlCmd);

      innerOrderId = strNewOrderId;
      orderId = strNewOrderId;

      /*完成进销存单号的生成*/
    }
        public override void BeforeOrdTmp(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
        {
            
              try
              {
                getNewBillNoNo("JD", ref jdInnerOrderId, ref jdOrderId, sqlConn, sqlCmd, debugLog);
                debugLog.displayLog("取到的采购记录新单号：" + jdOrderId, "");
                au = au + "  取到的采购记录新单号：" + jdInnerOrderId;
              }
              catch (Exception ex)
              {
                debugLog.displayLog("取采购记录新单号出现异常：" + ex.Message, "");
                throw (new Exception("取采购记录新单号出现异常:" + ex.Message));
              }
              // Both outputs receive the same value, so these two checks succeed or fail together.
              if (jdInnerOrderId.Equals("") || jdOrderId.Equals(""))
              {
                debugLog.displayLog("采购记录生成的新单号为空。。。", "");
                throw (new Exception("采购记录生成的新单号为空。。。"));
              }
              jOrder["CGOrderId"] = jdOrderId; 
        }

    public override void BeforePchTrans(IDbConnection sqlConn, IDbCommand sqlCmd, ref JObject jOrder, Log debugLog)
    {

      try {
        getNewBillNoNo("JR",ref jdInnerOrderId, ref jdOrderId, sqlConn, sqlCmd, debugLog);
        debugLog.displayLog("取到的收货记录新单号：" + jdOrderId, "");
        au = au + "  取到的收货记录新单号：" + jdInnerOrderId;
      } catch (Exception ex) {
        debugLog.displayLog("取收货记录新单号出现异常：" + ex.Message, "");
        throw (new Exception("取收货记录新单号出现异常:" + ex.Message));
      }
      if (jdInnerOrderId.Equals("") || jdOrderId.Equals("")) {
        debugLog.displayLog("收货记录生成的新单号为空。。。", "");
        throw (new Exception("收货记录生成的新单号为空。。。"));
      }
      jOrder["SHOrderId"] = jdOrderId; 
    }
    protected override string GetSqlforNewDrugCode() {
      return SysConfigRequest.Instance.SqlStrForNewDrugCode;
    }
        public override JObject getDefaultDBParam()
        {
            return new JObject() { { "host", "." }, { "user", "sa" }, { "pw", "" } };
        }
        protected override JObject getUsingTable() {
      return new JObject() { { "DefaultDBName", "" }, { "UsingTableName", "pos_skk" }, { "TimeColumnName", "rq" } };
    }
    
  }
}
