// Stand-in for StoreManager's cloud service and socket server, which this machine lacks.
// HTTP on 127.0.0.1 only: the ERP types, the store's settings (SQL templates for the demo ERP database),
// the socket server's address and the error reports, all computed from the files in its data folder
// and from what it is sent. The socket server speaks one JSON object per line (UTF-8).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudStub
{
    public class CloudServer
    {
        private readonly string dataDir;
        private readonly HttpListener http = new HttpListener();
        private readonly TcpListener socketServer;
        private readonly List<StreamWriter> clients = new List<StreamWriter>();

        /// <summary>The reply lines received from StoreManager, in order.</summary>
        public readonly BlockingCollection<string> Replies = new BlockingCollection<string>();

        public int HttpPort { get; private set; }
        public int SocketPort { get; private set; }
        public string Domain { get { return "http://127.0.0.1:" + HttpPort; } }

        public CloudServer(string dataDir, int httpPort, int socketPort)
        {
            this.dataDir = dataDir;
            HttpPort = httpPort;
            socketServer = new TcpListener(IPAddress.Loopback, socketPort);
        }

        public void Start()
        {
            socketServer.Start();
            SocketPort = ((IPEndPoint)socketServer.LocalEndpoint).Port;
            http.Prefixes.Add(Domain + "/");
            http.Start();
            new Thread(ServeHttp) { IsBackground = true }.Start();
            new Thread(AcceptSockets) { IsBackground = true }.Start();
            Console.WriteLine("cloud stand-in: http " + Domain + "  socket 127.0.0.1:" + SocketPort);
        }

        private JObject ReadData(string name)
        {
            return JObject.Parse(File.ReadAllText(Path.Combine(dataDir, name), Encoding.UTF8));
        }

        private void ServeHttp()
        {
            while (http.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = http.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                string path = context.Request.Url.AbsolutePath;
                Console.WriteLine("request " + path + " " + body);
                JObject answer;
                try
                {
                    JObject request = string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);
                    answer = Answer(path, request);
                }
                catch (Exception ex)
                {
                    answer = new JObject { { "code", "40002" }, { "message", ex.Message } };
                }
                byte[] bytes = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
                context.Response.ContentType = "application/json;charset=UTF-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public JObject Answer(string path, JObject request)
        {
            switch (path)
            {
                case "/store-manager/other/getSystemTypeAndName/v220":
                    return new JObject { { "code", "40001" }, { "data", ReadData("systemTypes.json")["data"] } };
                case "/store-manager/storeSync/getSysConfig/v320":
                    return GetSysConfig(request);
                case "/store-manager-socket/api/getSocketServerConnectInfo/v100":
                    if (FindStore(request) == null)
                    {
                        return Unbound();
                    }
                    return new JObject { { "code", "40001" }, { "data", new JObject { { "host", "127.0.0.1" }, { "port", SocketPort } } } };
                case "/store-manager/storeSync/uploadStoreErrorLog/v100":
                    string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + request.ToString(Formatting.None);
                    Console.WriteLine("error report " + line);
                    lock (this)
                    {
                        File.AppendAllText(Path.Combine(dataDir, "errorlog.txt"), line + Environment.NewLine, Encoding.UTF8);
                    }
                    return new JObject { { "code", "40001" } };
                default:
                    return new JObject { { "code", "40004" }, { "message", "no such path: " + path } };
            }
        }

        private static JObject Unbound()
        {
            return new JObject { { "code", "40003" }, { "message", "请绑定药店" } };
        }

        /// <summary>The store whose token the request carries, and whose storeId matches when one is sent.</summary>
        private JObject FindStore(JObject request)
        {
            string token = (string)request["token"] ?? "";
            return ReadData("stores.json")["stores"].Children<JObject>().FirstOrDefault(store =>
                (string)store["token"] == token && (request["storeId"] == null || (string)store["storeId"] == (string)request["storeId"]));
        }

        /// <summary>The store's settings: the common ones, then those of its ERP type, with {domain} and {socketPort} filled in.</summary>
        private JObject GetSysConfig(JObject request)
        {
            if (FindStore(request) == null)
            {
                return Unbound();
            }
            JObject stores = ReadData("stores.json");
            JObject settings = (JObject)stores["settings"][(string)request["sysType"] ?? ""];
            if (settings == null)
            {
                return new JObject { { "code", "40002" }, { "message", "该ERP类型没有配置" } };
            }
            JObject data = (JObject)stores["common"].DeepClone();
            data.Merge(settings);
            string text = data.ToString(Formatting.None).Replace("{domain}", Domain).Replace("{socketPort}", SocketPort.ToString());
            return new JObject { { "code", "40001" }, { "data", JObject.Parse(text) } };
        }

        private void AcceptSockets()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = socketServer.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                Console.WriteLine("socket connected " + client.Client.RemoteEndPoint);
                StreamWriter writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
                lock (clients)
                {
                    clients.Add(writer);
                }
                new Thread(() =>
                {
                    try
                    {
                        StreamReader reader = new StreamReader(client.GetStream(), Encoding.UTF8);
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            Console.WriteLine("reply " + line);
                            Replies.Add(line);
                        }
                    }
                    catch (Exception)
                    {
                    }
                    lock (clients)
                    {
                        clients.Remove(writer);
                    }
                    Console.WriteLine("socket closed");
                }) { IsBackground = true }.Start();
            }
        }

        /// <summary>Sends the JSON message in the file to every connected StoreManager.</summary>
        public int SendFile(string file)
        {
            return Send(File.ReadAllText(file, Encoding.UTF8));
        }

        /// <summary>Sends a JSON message, as one line, to every connected StoreManager.</summary>
        public int Send(string json)
        {
            string line = JObject.Parse(json).ToString(Formatting.None);
            lock (clients)
            {
                foreach (StreamWriter writer in clients)
                {
                    writer.WriteLine(line);
                }
                Console.WriteLine("sent to " + clients.Count + ": " + line);
                return clients.Count;
            }
        }
    }
}
