/*
 * Starts the WinForms application, or hands control to an external updater instead. On a launch
 * with no arguments, the program checks two things: whether the temp folder holds the update zip,
 * and whether the updater executable sits next to the program. If both are there, it starts the
 * updater hidden and never creates a window. Otherwise it raises the global connection limits,
 * sets up the crawler module, hooks the exception handlers and runs the ImageRender form.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using NCrawler;


namespace Telrevo.SupemarketPaper
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Stays true unless the updater is actually launched, and the form only runs while it
            // is true.
            var newStart = true;
            if (args.Length > 0)
            {
                Console.WriteLine(args[0]);
            }
            try
            {
                // Any command-line argument skips the update hand-off and goes straight to the
                // form.
                if (args.Length ==0 && Directory.Exists(UpdateCrawler.TempPath) &&
                    File.Exists(Path.Combine(UpdateCrawler.TempPath, UpdateCrawler.UpdateZip)))
                {
                    var exeFile = Path.Combine(Application.StartupPath, UpdateCrawler.AutoUpdateExe);
                    if (File.Exists(exeFile))
                    {
                        //开始一个外部进程
                        var p = new Process();
                        newStart = false;//直接退出，不进行窗口初始化
                        p.StartInfo.FileName = exeFile;
                        p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        // Application.Exit is called before any message loop exists, so Main
                        // simply skips the newStart block and returns.
                        p.Start();
                        Application.Exit();
                    }
                }
            }
            catch (Exception)
            {
                // If anything in the check or the launch throws, even after newStart was cleared,
                // the program falls back to a normal start.
                newStart = true;
            }
            if (newStart)
            {
                
                #region 网络连接设置
                System.Net.ServicePointManager.MaxServicePoints = 999999;
                //This line if above is included to increase the connection limit on the ServicePointManager to an arbitrarily large number.
                System.Net.ServicePointManager.DefaultConnectionLimit = 999999;
                // Only TLS 1.0 is enabled for outgoing HTTPS connections, and certificate
                // revocation lists are checked.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls;
                System.Net.ServicePointManager.CheckCertificateRevocationList = true;
                //改变域名索引机制 http://msdn.microsoft.com/zh-cn/library/system.net.servicepointmanager.dnsroundrobin(v=VS.90).aspx
                try
                {
                    System.Net.ServicePointManager.EnableDnsRoundRobin = true;
                }
                catch (NotImplementedException)
                {
                    //Mono 没有实现这个设置
                }
                #endregion
                // Must run before any crawl, because UpdateCrawler.Run resolves its robot service
                // from NCrawlerModule.Container.
                NCrawlerModule.Setup();

                // Sends UI-thread exceptions to Application_ThreadException instead of the default
                // dialog; WinForms requires this mode to be set before any form is created, so it
                // precedes Application.Run.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                Application.ThreadException += Application_ThreadException;
                // Covers exceptions on non-UI threads, which the ThreadException event does not
                // receive.
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new ImageRender());
            }
        }

        private static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            var ex = e.Exception;
            if (ex != null)
            {
                // Shows the type name, message and stack trace, one per line.
                var info = string.Format("异常类型：{0}\r\n异常消息：{1}\r\n异常信息：{2}\r\n",
                    ex.GetType().Name, ex.Message, ex.StackTrace);
                MessageBox.Show(info);
            }
            else
            {
                MessageBox.Show(string.Format("应用程序线程错误:{0}", e));
            }
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is typed as object and need not be an Exception, so the fallback
            // formats the event args instead.
            if (e.ExceptionObject is Exception ex)
            {
                MessageBox.Show(string.Format("Application UnhandledException:{0};\n\r" + "堆栈信息:{1}", ex.Message, ex.StackTrace));
            }
            else
            {
                MessageBox.Show(string.Format("Application UnhandledError:{0}", e));
            }
        }

    }
}
