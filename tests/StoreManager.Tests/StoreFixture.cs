/*
 * Starts the program once for every test in the store collection. Cloud data is copied to a fresh
 * temp folder and the cloud server starts on a free loopback port. SysConfig.ini is written next
 * to the runner, and MainNew.StartUp runs until the socket link is up or ten seconds pass. Tests
 * then use SendAndReply, edit or restore stores.json, and query the demo database directly.
 * Dispose stops the update thread and deletes the folder.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using CloudStub;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StoreManager.Tests
{
    /// <summary>
    /// The program started once, as Program does it, against the cloud stand-in (on a copy of its data)
    /// and the demo ERP database hysdemo loaded from stubs/erp-demo.sql.
    /// </summary>
    public class StoreFixture : IDisposable
    {
        public const string DemoDb = "server=127.0.0.1;port=3306;database=hysdemo;user id=root;password=YOUR_DB_PASSWORD;CharSet=utf8;";
        public readonly string DataDir;
        public readonly CloudServer Cloud;
        internal readonly MainNew Main;

        public StoreFixture()
        {
            // The GUID keeps separate runs from sharing copies of the cloud data.
            DataDir = Path.Combine(Path.GetTempPath(), "storemanager-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataDir);
            foreach (string file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cloud-data")))
            {
                File.Copy(file, Path.Combine(DataDir, Path.GetFileName(file)));
            }
            // Binding to port 0 lets the OS pick a free port, which is read and then released for
            // the cloud's HTTP server.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int httpPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Cloud = new CloudServer(DataDir, httpPort, 0);
            Cloud.Start();

            // SysConfig.ini as the README gives it; the updater's place holds a file, so Update downloads nothing
            string guid = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"token\":\"demo-token-1001\",\"storeId\":1001,\"mac\":\"00:00:00:00:00:00\"}"));
            // guid is Base64 JSON holding the token and store id 1001 that the tests expect.
            JObject config = new JObject
            {
                { "domain", Cloud.Domain },
                { "REQUEST_PREFIX", "http" },
                { "guid", guid },
                { "time", DateTime.Now.ToString("yyyy-MM-dd") },
                { "systemType", "31" },
                { "sqlConnString", DemoDb }
            };
            File.WriteAllText(Application.StartupPath + "\\SysConfig.ini", config.ToString());
            File.WriteAllText(Application.StartupPath + "\\update-zdyV1.exe", "");

            Main = new MainNew();
            Main.StartUp();
            // Waits up to 100 × 100 ms for the socket link; the loop asserts nothing, so a missing
            // link only fails later tests.
            for (int i = 0; i < 100 && !Global.getIsConnSocket(); i++)
            {
                Thread.Sleep(100);
            }
        }

        /// <summary>Sends a message from the cloud's socket server and waits for StoreManager's reply.</summary>
        public JObject SendAndReply(string json)
        {
            string line;
            // Drains replies left over from earlier messages, so the reply taken next belongs to
            // this send.
            while (Cloud.Replies.TryTake(out line))
            {
            }
            // Exactly one client, the started program, must receive the message.
            Assert.Equal(1, Cloud.Send(json));
            Assert.True(Cloud.Replies.TryTake(out line, 30000), "no reply");
            return JObject.Parse(line);
        }

        public string Message(string name)
        {
            return File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "messages", name + ".json"), Encoding.UTF8);
        }

        /// <summary>Changes the cloud's data file stores.json.</summary>
        public void ChangeStores(Action<JObject> change)
        {
            string path = Path.Combine(DataDir, "stores.json");
            JObject stores = JObject.Parse(File.ReadAllText(path, Encoding.UTF8));
            change(stores);
            // The program sees the change only once settings are reloaded, so callers follow this
            // with RequestSysConfig.
            File.WriteAllText(path, stores.ToString(), Encoding.UTF8);
        }

        public void RestoreStores()
        {
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cloud-data", "stores.json"), Path.Combine(DataDir, "stores.json"), true);
            // Copying the shipped file back and reloading puts the settings back to their start-up
            // state.
            SysConfigRequest.Instance.RequestSysConfig();
        }

        public static DataTable Query(string sql, string connString = DemoDb)
        {
            using (MySqlConnection conn = new MySqlConnection(connString))
            {
                DataTable table = new DataTable();
                // Fill opens and closes the connection itself; a statement that returns no rows
                // leaves the table empty.
                new MySqlDataAdapter(sql, conn).Fill(table);
                return table;
            }
        }

        public void Dispose()
        {
            // Update's checking thread runs for the program's life; the program ends it by exiting
            FieldInfo updateField = typeof(MainNew).GetField("update", BindingFlags.NonPublic | BindingFlags.Instance);
            // update is null when StartUp created no update checker, and then there is no thread
            // to stop.
            object update = updateField.GetValue(Main);
            if (update != null)
            {
                ((Thread)typeof(Update).GetField("proThreadForUpdate", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(update)).Abort();
            }
            // The recursive delete also removes files the tests wrote, such as the workbook and
            // the error log.
            Directory.Delete(DataDir, true);
        }
    }

    [CollectionDefinition("store")]
    public class StoreCollection : ICollectionFixture<StoreFixture>
    {
    }
}
