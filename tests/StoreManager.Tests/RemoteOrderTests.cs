/*
 * Sends cloud messages from the messages folder through the fixture's socket and checks both the
 * reply's type and code and the rows left in the hysdemo tables. Config keys and stores.json are
 * changed only inside try blocks and put back in finally. This matters because every test shares
 * one running program and one database.
 */
using System.Data;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace StoreManager.Tests
{
    /// <summary>
    /// The cloud's messages sent over the socket link to the started program, handled by the demo ERP (hys).
    /// </summary>
    [Collection("store")]
    public class RemoteOrderTests
    {
        private readonly StoreFixture fixture;

        public RemoteOrderTests(StoreFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Gives each test its own orderId so its rows can be told apart, and overwrites the
        /// drugCode of the first details entries in order; the template must have at least as many
        /// details as codes passed.
        /// </summary>
        private JObject Order(int orderId, params string[] drugCodes)
        {
            JObject message = JObject.Parse(fixture.Message("instock"));
            message["data"]["orderId"] = orderId;
            for (int i = 0; i < drugCodes.Length; i++)
            {
                message["data"]["details"][i]["drugCode"] = drugCodes[i];
            }
            return message;
        }

        [Fact]
        public void OneKeyInStock_writes_each_stage_and_combines_batches_where_configured()
        {
            // By the stage numbering checked in StartTests, the value 2 turns merging on for the
            // purchase record stage only. So the two YP00001 lines become one pchordtmpitem row,
            // while plan, trans and rejected each keep two rows.
            SysConfigManager.Instance.WriteConfigData("CombineBatch", "2");
            try
            {
                JObject reply = fixture.SendAndReply(Order(7001, "YP00001", "YP00001").ToString());
                Assert.Equal(411, (int)reply["type"]);
                Assert.Equal(40001, (int)reply["code"]);
            }
            finally
            {
                SysConfigManager.Instance.DeteleKey("CombineBatch");
            }
            DataTable plan = StoreFixture.Query("select p.warehouse, i.qty, i.batchid from pchplan p join pchplanitem i on i.billno = p.billno where p.orderid = 7001 order by i.id");
            Assert.Equal(2, plan.Rows.Count);
            Assert.Equal("主仓库", plan.Rows[0]["warehouse"]);
            DataTable record = StoreFixture.Query("select i.qty, i.batchid from pchordtmp o join pchordtmpitem i on i.billno = o.billno where o.orderid = 7001");
            Assert.Single(record.Rows);
            Assert.Equal(15m, record.Rows[0]["qty"]);
            // The merged row joins both batch ids with a comma, in line order.
            Assert.Equal("B20260101,B20260315", record.Rows[0]["batchid"]);
            Assert.Equal(2, StoreFixture.Query("select * from pchtransitem where orderid = 7001").Rows.Count);
            Assert.Equal(2, StoreFixture.Query("select * from pchrejecteditem where orderid = 7001").Rows.Count);
        }

        [Fact]
        public void OneKeyInStock_rolls_back_when_a_later_stage_fails_and_refuses_empty_data()
        {
            // The count is taken before sending, so the equality check below shows that plan items
            // written before the failure were rolled back, not only the plan header.
            object itemsBefore = StoreFixture.Query("select count(*) from pchplanitem").Rows[0][0];
            // The second code makes a later stage fail, the purchase record detail insert named in
            // the reply, after the plan stage has already written.
            JObject reply = fixture.SendAndReply(Order(7002, "YP00001", "YP99999").ToString());
            Assert.Equal(40002, (int)reply["code"]);
            Assert.Contains("插入采购记录明细表时出现异常", reply["message"].ToString());
            Assert.Equal(0, StoreFixture.Query("select * from pchplan where orderid = 7002").Rows.Count);
            Assert.Equal(itemsBefore, StoreFixture.Query("select count(*) from pchplanitem").Rows[0][0]);
            string errorLog = Path.Combine(fixture.DataDir, "errorlog.txt");
            // The error log may be written after the reply arrives, so it is polled for up to 50 ×
            // 100 ms, five seconds.
            for (int i = 0; i < 50 && !(File.Exists(errorLog) && File.ReadAllText(errorLog).Contains("一键入库失败")); i++)
            {
                Thread.Sleep(100);
            }
            Assert.Contains("一键入库失败", File.ReadAllText(errorLog));

            reply = fixture.SendAndReply(fixture.Message("empty"));
            Assert.Equal(40002, (int)reply["code"]);
            Assert.Equal("socket收到的一键入库数据为空", reply["message"].ToString());
        }

        [Fact]
        public void AppendDrugInfo_creates_a_drug_with_a_new_code_and_refuses_an_existing_code()
        {
            // The new code is taken from the reply, so the query uses whatever code was assigned.
            JObject reply = fixture.SendAndReply(fixture.Message("firstsale"));
            Assert.Equal(414, (int)reply["type"]);
            Assert.Equal(40001, (int)reply["code"]);
            string drugCode = reply["data"]["drugCode"].ToString();
            Assert.StartsWith("YP", drugCode);
            DataTable drug = StoreFixture.Query("select drugname, sortid from druginfo where drugcode = '" + drugCode + "'");
            Assert.Equal("维生素C片", drug.Rows[0]["drugname"]);
            Assert.Equal("2", drug.Rows[0]["sortid"]);

            JObject message = JObject.Parse(fixture.Message("firstsale"));
            // Reusing YP00001 must be refused, echoed in the reply, and leave the existing drug's
            // name unchanged.
            message["data"]["drugCode"] = "YP00001";
            reply = fixture.SendAndReply(message.ToString());
            Assert.Equal(40002, (int)reply["code"]);
            Assert.Equal("YP00001", reply["data"]["drugCode"].ToString());
            Assert.Equal("阿莫西林胶囊", StoreFixture.Query("select drugname from druginfo where drugcode = 'YP00001'").Rows[0][0]);
        }

        [Fact]
        public void ChangePrice_updates_the_drug_prices()
        {
            JObject reply = fixture.SendAndReply(fixture.Message("price"));
            Assert.Equal(415, (int)reply["type"]);
            Assert.Equal(40001, (int)reply["code"]);
            DataTable price = StoreFixture.Query("select retailprice, memberprice from drugprice where drugcode = 'YP00002'");
            Assert.Equal(19.80m, price.Rows[0]["retailprice"]);
            Assert.Equal(17.90m, price.Rows[0]["memberprice"]);

            // a template written over several lines: a variable ends at the line break
            JObject message = JObject.Parse(fixture.Message("price"));
            // Only the second price entry changes, so the memberprice check below shows that
            // VAL_priceValue_2 took the second list item.
            message["data"]["priceList"][1]["priceValue"] = "16.50";
            try
            {
                // The edited settings take effect only after RequestSysConfig reloads them;
                // RestoreStores in finally reloads the original ones.
                fixture.ChangeStores(stores => stores["settings"]["31"]["price_update_sql"] =
                    "update drugprice\r\nset retailprice = VAL_priceValue_1, memberprice = VAL_priceValue_2\r\nwhere drugcode = 'VAL_drugCode'");
                SysConfigRequest.Instance.RequestSysConfig();
                Assert.Equal(40001, (int)fixture.SendAndReply(message.ToString())["code"]);
            }
            finally
            {
                fixture.RestoreStores();
            }
            Assert.Equal(16.50m, StoreFixture.Query("select memberprice from drugprice where drugcode = 'YP00002'").Rows[0][0]);
        }
    }
}
