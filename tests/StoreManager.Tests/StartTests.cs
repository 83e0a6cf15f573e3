/*
 * Checks the state left by the fixture's start-up, and the SysConfigManager and SysConfigRequest
 * rules built on the config file and the cloud settings. Every test that changes a config key, the
 * token or stores.json puts the start-up value back in finally. Later tests in the collection read
 * the same singletons.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using StoreManager.PurchaseOrderProcess;
using Xunit;

namespace StoreManager.Tests
{
    [Collection("store")]
    public class StartTests
    {
        private readonly StoreFixture fixture;

        public StartTests(StoreFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void Start_binds_the_store_loads_its_settings_and_menus_and_connects()
        {
            SysConfigManager config = SysConfigManager.Instance;
            // The token and store id come from the guid the fixture writes into SysConfig.ini; the
            // names come from the cloud settings for systemType 31.
            Assert.Equal("demo-token-1001", Global.getToken());
            Assert.Equal(1001, Global.getDrugStoreID());
            Assert.Equal("HYS演示", config.GetValue("systemName").ToString());
            Assert.Equal("mysql", config.GetValue("sqlType").ToString());
            Assert.Equal("hys", config.GetValue("erpUniName").ToString());
            // erpUniName hys selects the hys purchase process class that handles remote orders.
            Assert.IsType<PurchaseOrderProcessforhys>(RemoteOrder.ErpProcess);
            Assert.StartsWith("insert into pchplan(", SysConfigRequest.Instance.SqlStrForInsertPchPlanOrder);
            Assert.Equal(2, SysConfigRequest.Instance.MenuConfigs.Count);
            Assert.Equal(new[] { "一键入库", "入库记录" }, SysConfigRequest.Instance.MenuConfigs[0].SupMenu.ConvertAll(m => m.MenuName));
            Assert.True(Global.getIsConnSocket());
        }

        [Fact]
        public void CheckAndGetDomain_keeps_known_domains_and_replaces_others()
        {
            SysConfigManager config = SysConfigManager.Instance;
            try
            {
                config.WriteConfigData("domain", "https://127.0.0.1:1");
                // With REQUEST_PREFIX set to http, the loopback domain keeps its host and port but
                // comes back with the http scheme.
                Assert.Equal("http://127.0.0.1:1", config.CheckAndGetDomain());

                config.DeteleKey("REQUEST_PREFIX");
                config.WriteConfigData("domain", "https://test.teldetix.example");
                // With REQUEST_PREFIX gone, the test domain maps to a fixed api address, and a
                // second call gives the same result.
                Assert.Equal("https://testapi.oblero.example", config.CheckAndGetDomain());
                Assert.Equal("https://testapi.oblero.example", config.CheckAndGetDomain());
                config.WriteConfigData("domain", "http://127.0.0.1:1");
                // With no prefix, the loopback address is replaced by the default address, and so
                // is a missing domain.
                Assert.Equal("https://exe.oblero.example", config.CheckAndGetDomain());
                config.DeteleKey("domain");
                Assert.Equal("https://exe.oblero.example", config.CheckAndGetDomain());
            }
            finally
            {
                config.WriteConfigData("REQUEST_PREFIX", "http");
                config.WriteConfigData("domain", fixture.Cloud.Domain);
            }
        }

        [Fact]
        public void CheckSystemType_writes_the_type_from_the_cloud_and_refuses_a_deleted_one()
        {
            SysConfigManager config = SysConfigManager.Instance;
            try
            {
                // systemType 6 is looked up in the cloud settings, which fill systemName, sqlType
                // and erpUniName and set Global.SYSTYPE.
                config.WriteConfigData("systemType", "6");
                config.CheckSystemType();
                Assert.Equal("千方百剂", config.GetValue("systemName").ToString());
                Assert.Equal("sqlserver", config.GetValue("sqlType").ToString());
                Assert.Equal("qfbj", config.GetValue("erpUniName").ToString());
                Assert.Equal("6", Global.SYSTYPE);

                // A type the cloud data refuses makes CheckSystemType throw.
                config.WriteConfigData("systemType", "8");
                Exception ex = Assert.Throws<Exception>(() => config.CheckSystemType());
                Assert.Contains("系统类型有误", ex.Message);
            }
            finally
            {
                // Writing 31 back and rerunning the check restores the hys values, which are
                // checked after finally.
                config.WriteConfigData("systemType", "31");
                config.CheckSystemType();
            }
            Assert.Equal("hys", config.GetValue("erpUniName").ToString());
        }

        [Fact]
        public void RequestSysConfig_clears_sql_holding_delete_or_drop_and_marks_an_unbound_store_for_exit()
        {
            List<string> errors = new List<string>();
            try
            {
                // The test expects a delete statement to be reported through the error callback
                // and every loaded SQL string to be emptied, not only the one holding it.
                fixture.ChangeStores(stores => stores["settings"]["31"]["pchtrans_u_sql"] = "delete from pchtrans where orderid = VAL_orderId");
                SysConfigRequest.Instance.RequestSysConfig(null, errors.Add);
                Assert.Contains(errors, e => e.Contains("delete"));
                Assert.Equal("", SysConfigRequest.Instance.SqlStrForInsertPchPlanOrder);
                Assert.Equal("", SysConfigRequest.Instance.SqlStrForUpdatePchTransOrder);

                fixture.RestoreStores();
                errors.Clear();
                // An unknown token must get a report asking for a store binding and must set
                // isExitEXEImmediately on the main form.
                Global.setToken("unknown-token");
                SysConfigRequest.Instance.RequestSysConfig(null, errors.Add);
                Assert.True(fixture.Main.isExitEXEImmediately);
                Assert.Contains(errors, e => e.Contains("请绑定药店"));
            }
            finally
            {
                Global.setToken("demo-token-1001");
                fixture.Main.isExitEXEImmediately = false;
                fixture.RestoreStores();
            }
            Assert.StartsWith("insert into pchplan(", SysConfigRequest.Instance.SqlStrForInsertPchPlanOrder);
        }

        [Fact]
        public void IsCombineBatch_reads_the_stages_from_CombineBatch()
        {
            SysConfigManager config = SysConfigManager.Instance;
            try
            {
                // The list is comma separated and spaces are allowed: 1 is Plan and 3 is Trans, so
                // Order and Rejected stay off.
                config.WriteConfigData("CombineBatch", "1, 3");
                Assert.True(config.IsCombineBatch(SysConfigManager.PurchaseProcessType.Plan));
                Assert.False(config.IsCombineBatch(SysConfigManager.PurchaseProcessType.Order));
                Assert.True(config.IsCombineBatch(SysConfigManager.PurchaseProcessType.Trans));
                Assert.False(config.IsCombineBatch(SysConfigManager.PurchaseProcessType.Rejected));

                // A non-number in the list turns every stage off, even the 1 that follows it.
                config.WriteConfigData("CombineBatch", "False,1");
                Assert.False(config.IsCombineBatch(SysConfigManager.PurchaseProcessType.Plan));

                // A missing key reads as false and is written back into the config as the string
                // false.
                config.DeteleKey("CombineBatch");
                Assert.False(config.IsCombineBatch(SysConfigManager.PurchaseProcessType.Plan));
                Assert.Equal("false", config.GetValue("CombineBatch").ToString());
            }
            finally
            {
                config.DeteleKey("CombineBatch");
            }
        }
    }
}
