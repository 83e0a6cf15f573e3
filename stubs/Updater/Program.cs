// Stand-in for the updater program update-zdyV1.exe, which downloads and installs a new StoreManager.
// It records the arguments it was started with (store id, package URL, process name, domain),
// printed and appended to update-zdyV1.log beside it, and ends.
using System;
using System.IO;
using System.Reflection;

namespace UpdateStub
{
    static class Program
    {
        static void Main(string[] args)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " update-zdyV1 started with " + args.Length + " arguments: " + string.Join(" | ", args);
            Console.WriteLine(line);
            string log = Path.ChangeExtension(Assembly.GetExecutingAssembly().Location, ".log");
            File.AppendAllText(log, line + Environment.NewLine);
        }
    }
}
