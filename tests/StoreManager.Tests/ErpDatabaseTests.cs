/*
 * Checks that FindOfficialDb, run with no connection string in the config or in Global, picks the
 * ERP database whose clinich table has a row dated today. The test expects it to write that
 * database's connection string to both places. The two scratch databases are made through the root
 * connection and dropped in finally. The hysdemo connection is then put back, so later tests in
 * the shared collection still reach the demo data.
 */
using System;
using Xunit;

namespace StoreManager.Tests
{
    [Collection("store")]
    public class ErpDatabaseTests
    {
        private readonly StoreFixture fixture;

        public ErpDatabaseTests(StoreFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void Start_finds_the_hys_database_used_today_when_no_connection_is_set()
        {
            const string root = "server=127.0.0.1;port=3306;database=mysql;user id=root;password=YOUR_DB_PASSWORD;CharSet=utf8;";
            SysConfigManager config = SysConfigManager.Instance;
            try
            {
                // hystest_old holds only rows dated in the past and hystest_live holds one row
                // stamped now(), so only hystest_live should be found.
                StoreFixture.Query("create database hystest_old; create table hystest_old.clinich (id int, edate datetime); insert into hystest_old.clinich values (1, '2020-05-01'), (2, '2020-05-02');"
                    + "create database hystest_live; create table hystest_live.clinich (id int, edate datetime); insert into hystest_live.clinich values (1, now());", root);
                config.DeteleKey("sqlConnString");
                Global.setSqlConnString(null);

                fixture.Main.FindOfficialDb();

                Assert.Contains("database=hystest_live;", config.GetValue("sqlConnString").ToString());
                Assert.Equal(config.GetValue("sqlConnString").ToString(), Global.getSqlConnString());
            }
            finally
            {
                StoreFixture.Query("drop database if exists hystest_old; drop database if exists hystest_live;", root);
                config.WriteConfigData("sqlConnString", StoreFixture.DemoDb);
                Global.setSqlConnString(StoreFixture.DemoDb);
            }
        }
    }
}
