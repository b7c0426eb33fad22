/*
 * Collects printable coupon images from the site's home page and saves each one under its coupon
 * title. CrawlerRules caps the crawl depth at 2 and installs MyCrawlerRules. MyPipelineStep works
 * in two passes. On the home page it parses the HTML, picks each coupon entry that has a bigimg
 * attribute, and queues that image at depth 1 with its title in the step's properties. When a JPEG
 * response whose referrer is at depth 1 arrives, it saves the image in the folder named after Name
 * using that title and increments the plugin's ImageCount.
 */
using HtmlAgilityPack;
using NCrawler;
using NCrawler.Extensions;
using NCrawler.Interfaces;
using NCrawler.Services;
using Telrevo.SupemarketPaper.IPlugin;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace KFC
{
    /// <summary>
    /// 肯德基优惠券来源：http://www.kfcyouhui.com/
    /// </summary>
    public class KFCYouhui : SupemarketBase, ISupemarketPlugin
    {
        public override string Name
        {
            get { return "肯德基/打印优惠券"; }
        }

        public override string Url
        {
            get { return "http://www.kfcyouhui.com/"; }
            set { }
        }

        public override IPipelineStep PipelineSteps
        {
            get { return new MyPipelineStep(this, Name); }
        }

        public override ICrawlerRules CrawlerRules(Crawler c, IRobot robot, Uri uri)
        {
            c.MaximumCrawlDepth = 2;
            return new MyCrawlerRules(c, robot, uri);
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
            KFCYouhui kfc;
            public string Source { get; set; }
            public MyPipelineStep(KFCYouhui market, string source)
            {
                Source = source;
                kfc = market;
            }

            public void Process(Crawler crawler, PropertyBag propertyBag)
            {
                //查找第二层的优惠券图片
                if (propertyBag.Referrer.Depth == 0 && propertyBag.ResponseUri.AbsoluteUri == kfc.Url)
                {
                    var htmlDoc = new HtmlDocument();
                    var html = GetHtml(propertyBag);
                    htmlDoc.LoadHtml(html);
                    // Matches every dl carrying a bigimg attribute anywhere inside the div whose
                    // id is conyouhuiall; each matched entry is also expected to carry a title
                    // attribute.
                    var imgs = htmlDoc.DocumentNode.SelectNodes("//div[@id='conyouhuiall']//dl[@bigimg]");
                    // HtmlAgilityPack returns null rather than an empty collection when nothing
                    // matches, so a page without coupons ends processing here.
                    if (imgs == null)
                    {
                        return;
                    }
                    foreach (var img in imgs)
                    {
                        var title = ToFileName(img.Attributes["title"].Value);
                        //跳过已经下载的图片
                        if(File.Exists(PathEx.Combine(PreSavePath,kfc.Name,title+".jpg")))
                        {
                            continue;
                        }
                        var leftUrl = propertyBag.ResponseUri.GetLeftPart(UriPartial.Path);
                        var bigimg = UrlExtensions.NormalizeUrl(img.Attributes["bigimg"].Value, leftUrl);
                        // The title travels with the queued step in its properties, so the image
                        // response can be named without parsing the page again.
                        crawler.AddStep(new Uri(bigimg), 1, null, new Dictionary<string, object>()
                        {
                            {"title",title}
                        });
                    }
                }

                //下载第三层的图片
                if (propertyBag.Referrer.Depth == 1 && propertyBag.ContentType == "image/jpeg")
                {
                    var respTitle = propertyBag["title"].Value;
                    var savePath = PathEx.Combine(PreSavePath, kfc.Name);
                    // A missing title yields an empty name; otherwise the title is sanitised again
                    // before saving.
                    DownFile(propertyBag, savePath, respTitle == null ? "" : ToFileName(respTitle.ToString()));
                    kfc.ImageCount++;
                }
            }

            /// <summary>
            /// Replaces each character the platform forbids in file names with an underscore, e.g.
            /// "a/b" becomes "a_b"; the length and all other characters stay unchanged.
            /// </summary>
            private static string ToFileName(string title)
            {
                var invalid = Path.GetInvalidFileNameChars();
                return new string(title.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
            }

        }


        /// <summary>
        /// 自定义爬虫规则
        /// </summary>
        internal class MyCrawlerRules : CrawlerRulesService
        {

            public MyCrawlerRules(Crawler crawler, IRobot robot, Uri baseUri)
                : base(crawler, robot, baseUri)
            {

            }

            /// <summary>
            /// The seed URL, which has no referrer, is always allowed. A URL found from a depth-1
            /// step passes only if some include filter matches it and it contains member_product; a
            /// null IncludeFilter refuses it. URLs with any other referrer depth are refused.
            /// </summary>
            public override bool IsAllowedUrl(Uri uri, CrawlStep referrer)
            {
                if (referrer == null)
                {
                    return true;
                }

                //根据第二层的URL找出第三层，图片所在的URL
                if (referrer.Depth == 1 && !m_Crawler.IncludeFilter.IsNull())
                {
                    if (m_Crawler.IncludeFilter.Any(f => f.Match(uri, referrer)))
                    {
                        if (uri.AbsoluteUri.Contains("member_product"))
                        {
                            return true;
                        }
                    }
                    return false;
                }

                return false;
            }
        }
    }
}
