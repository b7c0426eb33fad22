/*
 * Checks a remote version file and, when it names a version other than the running assembly's,
 * downloads the DLL package into the temp folder. Run does nothing unless the updater executable
 * exists. Otherwise it crawls the version URL with a single-thread crawler whose pipeline step
 * handles each page by depth: depth 0 is the version file, and depth 1 is the package queued from
 * it. The step writes back into the static URL fields and into the owning instance's HasNew flag.
 */
using Telrevo.SupemarketPaper.IPlugin;
using System;
using System.IO;
using System.Windows.Forms;
using Autofac;
using NCrawler;
using NCrawler.Interfaces;
using NCrawler.Services;
using NCrawler.HtmlProcessor;

namespace Telrevo.SupemarketPaper
{
    public class UpdateCrawler
    {
        /// <summary>
        /// These fields are static and mutable: MyPipelineStep replaces the package and update URLs
        /// with values read from the version file, and the new values last for the rest of the
        /// process.
        /// </summary>
        public static string VersionUrl = "http://updates.example/version.ver";
        public static string DefaultDllsUrl = "http://updates.example/dlls.zip";
        public static string BookUrl = "http://updates.example/book.php?title={0}&content={1}&link={2}";
        public static string TempPath = Path.Combine(Application.StartupPath, "temp");
        public static string UpdateZip = "dlls.zip";
        public static string AutoUpdateExe = "AutoUpdate.exe";
        public static string UpdateUrl = "http://updates.example/dm.zip";
        public bool HasNew { get; set; }

        public bool HasUpdateExe { get; set; }

        public void Run()
        {
            var autoUpdateExe = Path.Combine(Application.StartupPath, AutoUpdateExe);
            // HasNew is left untouched when the updater is absent, since the method returns before
            // crawling.
            HasUpdateExe = File.Exists(autoUpdateExe);
            if (!HasUpdateExe)
            {
                return;
            }
            //检测版本
            using (var c = new Crawler(new Uri(VersionUrl), new HtmlDocumentProcessor(), new MyPipelineStep(this))
            {
                MaximumThreadCount = 1,  //连接数
                MaximumCrawlDepth = 2,  //深度
                DownloadRetryCount = 3   //下载重试次数
            })
            {
                c.CrawlerRules = new CrawlerRulesService(c, NCrawlerModule.Container.Resolve<IRobot>(c.Parameters), c.Parameters.TypedAs<Uri>());
                c.Crawl(); //开始

            }
        }

        internal class MyPipelineStep : IPipelineStep
        {
            public UpdateCrawler MyCrawler { get; set; }

            public MyPipelineStep(UpdateCrawler updateCrawler)
            {
                MyCrawler = updateCrawler;
            }

            public void Process(Crawler crawler, PropertyBag propertyBag)
            {
                // Depth 0 is the version file itself.
                if (propertyBag.Referrer.Depth == 0)
                {
                    var result = SupemarketBase.GetHtml(propertyBag);
                    if (!string.IsNullOrEmpty(result))
                    {
                        // Splits only on Environment.NewLine, so on Windows a file with bare \n
                        // endings yields a single entry, and the whole text becomes the version.
                        // Example: a version line followed by one URL line gives that version and
                        // a new DefaultDllsUrl, and leaves UpdateUrl unchanged.
                        var results = result.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                        if (results.Length > 0)
                        {
                            var version = results[0];
                            DefaultDllsUrl = results.Length > 1 ? results[1] : DefaultDllsUrl;
                            UpdateUrl = results.Length > 2 ? results[2] : UpdateUrl;
                          
                            // Any difference counts as an update, even an older remote version,
                            // and the package is queued at depth 1.
                            if (version != AboutBox.AssemblyVersion)
                            { //有更新
                                crawler.AddStep(new Uri(DefaultDllsUrl), 1); //添加dlls地址
                                return;
                            }
                        }
                    }
                }
                else if (propertyBag.Referrer.Depth == 1)
                {
                    // Saves the queued package into TempPath, the folder Program checks for the
                    // update zip on its next start.
                    var file = SupemarketBase.DownFile(propertyBag, TempPath);
                    MyCrawler.HasNew = !string.IsNullOrEmpty(file); //是否有了下载文件
                }
            }


        }
    }
}
