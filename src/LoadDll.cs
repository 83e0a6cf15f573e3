/*
 * Writes the DLLs embedded as resources in this assembly out to the application's base directory,
 * where the runtime looks for them, skipping any already present; to be found there, it has to run
 * before those assemblies are first loaded.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;

namespace StoreManager
{
    class LoadDll
    {
        public static void releaseDLL()
        {
            //AppDomain创建时能够找到程序文件夹下的程序集文件，将嵌入的dll文件复制到该文件夹下
            string path = Environment.CurrentDirectory;
            // Files go to the AppDomain base directory, which can differ from the current working
            // directory.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory.ToString();
            //要嵌入的dll列表
            List<string> dllList = new List<string>();
            //获取当前程序集
            Assembly curAssembly = Assembly.GetExecutingAssembly();

            //枚举当前程序集嵌入的所有文件名，筛选出dll结尾的文件
            foreach (string name in curAssembly.GetManifestResourceNames())
            {
                if (name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                {
                    // Stripping the resource prefix leaves the file name, e.g.
                    // "StoreManager.Resources.X.dll" becomes "X.dll"; the same prefix is added
                    // back when the stream is opened.
                    dllList.Add(name.Replace("StoreManager.Resources.", ""));
                }
            }


            //读取嵌入的dll文件数据，释放到本地
            foreach (string dllName in dllList)
            {
                // An existing file is never overwritten, so a DLL already on disk stays as it is
                // even if the embedded one differs.
                if (File.Exists(Path.Combine(baseDir, dllName)))
                {
                    continue;
                }
                System.IO.Stream stream = curAssembly.GetManifestResourceStream("StoreManager.Resources." + dllName);
                byte[] bytes = new byte[stream.Length];
                stream.Read(bytes, 0, bytes.Length);
                //保存dll到文件
                FileStream fileStream = new FileStream(Path.Combine(baseDir, dllName), FileMode.CreateNew);
                BinaryWriter binaryWriter = new BinaryWriter(fileStream);
                binaryWriter.Write(bytes);
                binaryWriter.Close();
                fileStream.Close();
            }
        }
    }
}
