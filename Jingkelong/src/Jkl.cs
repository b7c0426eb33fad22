/*
 * Crawls a promotions page and saves the JPEG images it links to into a folder named after the
 * plugin's Name. CrawlerRules must run first: it sets the crawl depth, a .jpg include filter and
 * the exception handlers, and returns the rules object. For each fetched response, the pipeline
 * step finds the promotion links on the start page and queues them at depth 1. Images are then
 * fetched at depth 2, saved, and counted in ImageCount. Both nested classes hold a reference to
 * the owning instance for Name, Url and the counter.
 */
using HtmlAgilityPack;
using NCrawler;
using NCrawler.Events;
using NCrawler.Extensions;
using NCrawler.Interfaces;
using NCrawler.Services;
using Telrevo.SupemarketPaper.IPlugin;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Jingkelong
{
    public class Jkl : SupemarketBase, ISupemarketPlugin
    {

        /// <summary>
        /// Handles each crawled response, branching on the referrer's depth and on the response
        /// type.
        /// </summary>
        internal class MyPipelineStep : IPipelineStep
        {
            Jkl jkl;

            public string Source { get; set; }

            public MyPipelineStep(Jkl market, string source)
            {
                Source = source;
                jkl = market;
            }

            public void Process(Crawler crawler, PropertyBag propertyBag)
            {
                // Runs only for the start page itself, matched by its absolute URL against Url.
                if (propertyBag.Referrer.Depth == 0 && propertyBag.ResponseUri.AbsoluteUri == jkl.Url)
                {
                    HtmlDocument imgDoc = propertyBag["HtmlDoc"].Value as HtmlDocument;
                    var nodes = imgDoc.DocumentNode.SelectNodes("//a[text()='特惠商品']");

                    // SelectNodes can return null when no anchor matches, so an empty sequence is
                    // used instead.
                    foreach (HtmlNode node in nodes ?? Enumerable.Empty<HtmlNode>())
                    {
                        // GetLeftPart(UriPartial.Path) drops the query string, so relative links
                        // resolve against the page path alone.
                        var urlRoot = propertyBag.ResponseUri.GetLeftPart(UriPartial.Path);
                        // Takes the anchor's first attribute as its link target.
                        var srcUrl = UrlExtensions.NormalizeUrl(node.Attributes[0].Value, urlRoot);
                        node.NextSibling.NextSibling.InnerHtml.Replace("[", "").Replace("]", "");
                        // Queued at depth 1 so that the rules below judge the image URLs found on
                        // these pages.
                        crawler.AddStep(new Uri(srcUrl), 1);
                    }
                }
                else if (propertyBag.Referrer.Depth == 2 && propertyBag.ContentType == "image/jpeg")
                {
                    var savePath = PathEx.Combine(PreSavePath, jkl.Name);
                    DownFile(propertyBag, savePath);
                    jkl.ImageCount++;
                }
            }
        }

        internal class MyCrawlerRules : CrawlerRulesService
        {
            Jkl jkl;
            public MyCrawlerRules(Crawler crawler, IRobot robot, Uri baseUri, Jkl market) : base(crawler, robot, baseUri)
            {
                jkl = market;
            }

            public override bool IsAllowedUrl(Uri uri, CrawlStep referrer)
            {
                // With no referrer there is nothing to compare, so the URL is allowed.
                if (referrer == null) { return true; }
                if (referrer.Depth == 1 && !m_Crawler.IncludeFilter.IsNull())
                {
                    // A URL passes only if it matches the include filter and contains
                    // "member_product".
                    if (m_Crawler.IncludeFilter.Any(f => f.Match(uri, referrer)) && uri.AbsoluteUri.Contains("member_product"))
                    {
                        var filePath = PathEx.Combine(PreSavePath, jkl.Name, Path.GetFileName(uri.AbsoluteUri));

                        // If an image of the same file name has already been saved, it is skipped,
                        // so reruns fetch only new images.
                        if (!File.Exists(filePath))
                        {
                            return true;
                        }
                    }
                }
                // Everything else is rejected, including every link found below depth 1.
                return false;
            }
        }

        public override string Name
        {
            get { return "京客隆"; }
        }

        public override string Url
        {
            get
            {
                return "http://www.jkl.com.cn/product.do?method=listPromoting&count=4";
            }
            set
            {
                throw new NotImplementedException();
            }
        }
        public override IPipelineStep PipelineSteps
        {
            get
            {
                return new MyPipelineStep(this, Name);
            }
        }
        public override ICrawlerRules CrawlerRules(Crawler c, IRobot robot, Uri uri)
        {
            // With a depth of 3, levels 0 to 2 can be crawled, which covers the start page, the
            // promotion pages and their images.
            c.MaximumCrawlDepth = 3;
            // The filter matches URLs ending in .jpg in any letter case; the rules above use it.
            c.IncludeFilter = new IFilter[] { new RegexFilter(new Regex(@"\.jpg$", RegexOptions.IgnoreCase)) };
            c.PipelineException += Crawler_PipelineException;
            c.DownloadException += Crawler_DownloadException;
            return new MyCrawlerRules(c, robot, uri, this);
        }

        public Jkl()
            : base()
        {
        }

        /// <summary>
        /// Prints the exception message to the console, and the crawl goes on.
        /// </summary>
        private static void Crawler_PipelineException(object s, PipelineExceptionEventArgs e)
        { //异常处理
            Console.WriteLine(e.Exception.Message);
        }

        private static void Crawler_DownloadException(object s, DownloadExceptionEventArgs e)
        {//下载异常
            Console.WriteLine(e.Exception.Message);
        }

        void ISupemarketPlugin.Cancel()
        {
            base.Cancel();
        }

        /// <summary>
        /// Routes the interface's Finished event to the base class event, so subscribers are added
        /// to or removed from a single handler list.
        /// </summary>
        event EventHandler<FinishedEventArgs> ISupemarketPlugin.Finished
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
    }
}
