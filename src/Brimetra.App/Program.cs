using System;
using System.Windows.Forms;
using Brimetra.Core;

namespace Brimetra.App
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Remote config is initialised before any form is created, because forms read menu
            // entries from it.
            RemoteConfig.Init();
            SseClient.InitPrefs();
            try
            {
                // 退出登录后回到登录窗，直接关闭主窗口则结束
                while (true)
                {
                    using (var login = new LoginForm())
                        if (login.ShowDialog() != DialogResult.OK) break;
                    var shell = new AppShell();
                    Application.Run(shell);
                    if (!shell.LoggedOut) break;
                }
            }
            finally
            {
                // The finally block also runs when the loop exits through an exception. Pending
                // updates are installed before SSE is stopped.
                Updater.InstallPendingOnExit();
                SseClient.Stop();
            }
        }
    }
}
