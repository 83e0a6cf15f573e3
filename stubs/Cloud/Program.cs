// Console of the cloud stand-in: CloudStub.exe DATA_DIR HTTP_PORT SOCKET_PORT, then `send FILE` lines on standard input.
using System;
using System.Threading;

namespace CloudStub
{
    static class Program
    {
        static void Main(string[] args)
        {
            string dataDir = args.Length > 0 ? args[0] : "data";
            int httpPort = args.Length > 1 ? int.Parse(args[1]) : 8780;
            int socketPort = args.Length > 2 ? int.Parse(args[2]) : 8885;
            CloudServer server = new CloudServer(dataDir, httpPort, socketPort);
            server.Start();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                try
                {
                    if (line.StartsWith("send "))
                    {
                        server.SendFile(line.Substring(5).Trim());
                    }
                    else if (line.Length > 0)
                    {
                        Console.WriteLine("commands: send FILE");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("error: " + ex.Message);
                }
            }
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
