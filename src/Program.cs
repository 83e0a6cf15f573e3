/*
 * Runs LoadDll.releaseDLL before any UI, shows MainNew until it closes, then ends the process with
 * exit code 0.
 */
using System;
using System.Windows.Forms;

namespace StoreManager
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            LoadDll.releaseDLL();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainNew());
            Environment.Exit(0);
        }
    }
}
