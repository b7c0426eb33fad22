using System;
using System.Linq;
using Telrevo.SupemarketPaper.IPlugin;
using NCrawler.Interfaces;
using System.Text.RegularExpressions;
using NCrawler;
using NCrawler.Events;
using NCrawler.Extensions;
using NCrawler.Services;
using System.IO;

namespace Mcdonalds
{
    public class McdonaldsYouhui : SupemarketBase, ISupemarketPlugin
    {
        public override string Name
        {
            get { return "麦当劳/打印优惠券"; }
        }

        public override string Url
        {
            get
            {
                return "http://www.mcdonalds.com.cn/mclub/coupon_print2.aspx";
            }
            // Assignments are ignored; Url always returns the fixed coupon page address.
            set
            {
            }
        }

        public override bool IsValid
        {
            get { return true; }
        }

        public override IPipelineStep PipelineSteps
        {
            get { return new MyPipelineStep(this, Name); }
        }

        public override ICrawlerRules CrawlerRules(Crawler c, IRobot robot, Uri uri)
        {
            c.MaximumCrawlDepth = 2;
            c.IncludeFilter = new IFilter[] { new RegexFilter(new Regex(@"\.jpg$", RegexOptions.IgnoreCase)) };
            c.PipelineException += OnPipelineException;
            c.DownloadException += OnDownloadException;
            return new MyCrawlerRules(c, robot, uri, this);
        }

        void ISupemarketPlugin.Cancel()
        {
            base.Cancel();
        }

        #region ISupemarketPlugin Members

        event EventHandler<Telrevo.SupemarketPaper.IPlugin.FinishedEventArgs> ISupemarketPlugin.Finished
        {
            add
            {
                base.Finished += value;
            }
            remove
            {
                base.Finished -= value;
            }
        }

        #endregion

        private static void OnPipelineException(object sender, PipelineExceptionEventArgs e)
        {
            Console.WriteLine(e.Exception.Message);
        }

        private static void OnDownloadException(object sender, DownloadExceptionEventArgs e)
        {
            Console.WriteLine(e.Exception.Message);
        }

        #region Nested Types
        internal class MyPipelineStep : IPipelineStep
        {
            McdonaldsYouhui mcdonalds;

            public MyPipelineStep(McdonaldsYouhui market,string source)
            {
                this.Source = source;
                mcdonalds = market;

            }
            #region IPipelineStep Members

            public string Source { get; set; }


            public void Process(Crawler crawler, PropertyBag propertyBag)
            {
                // A response at depth 0 whose address equals Url is the coupon page itself; it
                // yields nothing to save, so processing stops here.
                if (propertyBag.Referrer.Depth == 0 && propertyBag.ResponseUri.AbsoluteUri == mcdonalds.Url)//页面1
                {
                    return;
                }


                // Only JPEG responses reached from links one level below the start page are saved;
                // other content types and deeper responses are ignored.
                if ((propertyBag.Referrer.Depth == 1 && propertyBag.ContentType == "image/jpeg"))//图片4
                {
                    string path = PathEx.Combine(PreSavePath, mcdonalds.Name);
                    DownFile(propertyBag, path);
                    // ImageCount grows once per saved file, after DownFile returns.
                    mcdonalds.ImageCount++;
                }
                
            }


            #endregion
        }

        internal class MyCrawlerRules : CrawlerRulesService
        {
            McdonaldsYouhui mcdonalds;

            public MyCrawlerRules(Crawler crawler, IRobot robot, Uri baseUri, McdonaldsYouhui market)
                : base(crawler, robot, baseUri)
            {
                mcdonalds = market;
            }
            public override bool IsAllowedUrl(Uri uri, CrawlStep referrer)
            {
                // A null referrer marks the starting URL, which is always allowed so the crawl can
                // begin.
                if (referrer == null)
                {
                    return true;
                }


                // Only links found on the start page (depth 0) that match at least one include
                // filter may be followed; with no filter set, every such link is refused.
                if (referrer.Depth == 0 && !m_Crawler.IncludeFilter.IsNull() &&
                    m_Crawler.IncludeFilter.Any(f => f.Match(uri, referrer)))
                {
                    // A link whose file name already exists in the folder named after Name is
                    // refused, so images already on disk are not downloaded or counted again.
                    if (!File.Exists(PathEx.Combine(PreSavePath, mcdonalds.Name, Path.GetFileName(uri.AbsoluteUri))))
                    {
                        return true;
                    }
                }
               
                return false;
            }
        }

        #endregion
    }
}
