/*
 * Downloads one coupon archive from the fixed Url and unpacks it into a folder named after Name
 * under PreSavePath. CrawlerRules tunes the crawler and returns the stock rules service.
 * PipelineSteps hands each response to MyPipelineStep, which acts only on the archive response.
 * Cancel and Finished forward to the base class.
 */
using NCrawler;
using NCrawler.Interfaces;
using NCrawler.Services;
using Telrevo.SupemarketPaper.IPlugin;
using System;
using System.IO;

namespace KFC
{
    /// <summary>
    /// 手机优惠券http://www.kfcyouhui.com/tagPrint.html#m
    /// </summary>
    public class KFCPhone : SupemarketBase, ISupemarketPlugin
    {
        public override string Name
        {
            get { return "肯德基/手机优惠券"; }
        }

        public override string Url
        {
            get { return "http://www.kfcyouhui.com/wap/kfcMobileYouhui.zip"; }
            // Assignments are discarded, so Url always returns the archive address that Process
            // compares against.
            set { }
        }

        public override IPipelineStep PipelineSteps
        {
            get { return new MyPipelineStep(this, Name); }
        }

        public override ICrawlerRules CrawlerRules(Crawler c, IRobot robot, Uri uri)
        {
            c.MaximumThreadCount = 10;
            c.MaximumCrawlDepth = 2;
            // Pipeline and download failures are only written to the console, and the crawl
            // carries on past them.
            c.PipelineException += (s, e) =>
            {
                Console.WriteLine(e.Exception.Message);
            };
            c.DownloadException += (s, e) =>
            {
                Console.WriteLine(e.Exception.Message);
            };
            return new CrawlerRulesService(c, robot, uri);
        }
        void ISupemarketPlugin.Cancel()
        {
            base.Cancel();
        }

        event EventHandler<FinishedEventArgs> ISupemarketPlugin.Finished
        {
            add { base.Finished += value; }
            remove { base.Finished -= value; }
        }


        internal class MyPipelineStep : IPipelineStep
        {
            KFCPhone kfc;
            public string Source { get; set; }
            public MyPipelineStep(KFCPhone market, string source)
            {
                Source = source;
                kfc = market;
            }

            /// <summary>
            /// 下载手机优惠券压缩包并解压
            /// </summary>
            public void Process(Crawler crawler, PropertyBag propertyBag)
            {

                // Only the response whose absolute URI equals Url exactly and whose referrer is at
                // depth 0 is handled; every other page the crawl reaches passes through untouched.
                if (propertyBag.Referrer.Depth == 0 && propertyBag.ResponseUri.AbsoluteUri == kfc.Url)
                {
                    var path = PathEx.Combine(PreSavePath, kfc.Name);
                    var savePath = DownFile(propertyBag, path);
                    UnZip(savePath, path, string.Empty);
                    // Runs after UnZip because the extraction reads savePath; only the unpacked
                    // files stay in the folder.
                    File.Delete(savePath);
                }
            }
        }



    }


}
