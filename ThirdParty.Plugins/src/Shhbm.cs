/*
 * Crawls a discount-listing site and downloads promotional JPEG images into per-merchant,
 * per-period folders. CrawlerRules configures the crawler and installs MyCrawlerRules, which
 * decides which links are followed. MyPipelineStep handles each fetched page according to its
 * referrer's depth. On the list page it queues item pages. On pages one or two levels down it
 * extracts one image URL and queues it with a MarketModel attached. At the third level it saves
 * the image under PreSavePath and increments the owning Shhbm's ImageCount.
 */
using System;
using Telrevo.SupemarketPaper.IPlugin;
using HtmlAgilityPack;
using NCrawler;
using NCrawler.Extensions;
using NCrawler.Interfaces;
using NCrawler.Services;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ThirdParty.Plugins
{
    public class Shhbm : SupemarketBase, ISupemarketPlugin
    {
        private string _url = "http://www.shhbm.com/news/chaoshi/index.html";

        public  override string Name
        {
            get { return "上海打折网"; }
        }

        public override string Url
        {
            get { return _url; }
            set { _url = value; }
        }

        /// <summary>
        /// Each read builds a new step object bound to this instance, so images saved through any
        /// of them are counted on this Shhbm.
        /// </summary>
        public override IPipelineStep PipelineSteps
        {
            get { return new MyPipelineStep(this, Name); }
        }

        public string EntryUrl { get; set; }

        /// <summary>
        /// Caps the crawl at 10 threads and depth 4, and writes pipeline and download exceptions to
        /// the console instead of rethrowing them.
        /// </summary>
        public override ICrawlerRules CrawlerRules(Crawler c, IRobot robot, Uri uri)
        {
            c.MaximumThreadCount = 10;
            c.MaximumCrawlDepth = 4;
            c.PipelineException += (s, e) => Console.WriteLine(e.Exception.Message);
            c.DownloadException += (s, e) => Console.WriteLine(e.Exception.Message);
            return new MyCrawlerRules(c, robot, uri, this);

        }

        /// <summary>
        /// Both explicit interface members only forward to the base class implementation.
        /// </summary>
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
            private readonly Shhbm shhbm;

            #region IPipelineStep 成员

            public string Source { get; set; }

            public MyPipelineStep(Shhbm market, string source)
            {
                Source = source;
                shhbm = market;
            }

            /// <summary>
            /// Pages are told apart by the depth of their referrer. Depth-3 responses that are not
            /// image/jpeg fall through every branch and are ignored.
            /// </summary>
            public void Process(Crawler crawler, PropertyBag propertyBag)
            {
                if (propertyBag.Referrer.Depth == 0 && propertyBag.ResponseUri.AbsoluteUri == shhbm.Url)
                {
                    var htmlDoc = propertyBag["HtmlDoc"].Value as HtmlDocument;
                    var nodes = htmlDoc.DocumentNode.SelectNodes("//div[@class='itembox']");
                    if (nodes != null)
                    {
                        foreach (var node in nodes)
                        {
                            // Relies on a fixed child layout inside each itembox: the link is the
                            // first attribute of the third child of the second child. Each link is
                            // queued at depth 1.
                            crawler.AddStep(new Uri(node.ChildNodes[1].ChildNodes[2].Attributes[0].Value), 1);
                        }
                    }

                }
                else if (propertyBag.Referrer.Depth == 1)
                {
                    AddImageUrl(crawler, propertyBag);
                }
                else if (propertyBag.Referrer.Depth == 2)
                {
                    AddImageUrl(crawler, propertyBag);
                }
                else if (propertyBag.Referrer.Depth == 3 && propertyBag.ContentType == "image/jpeg")
                {
                    // The MarketModel is the one attached by AddImageUrl when it queued this image
                    // URL.
                    var marketModel = propertyBag["MarketModel"].Value as MarketModel;
                    var savepath = PathEx.Combine(SupemarketBase.PreSavePath, marketModel.Name, marketModel.PeriodName);
                    if (!IsInsideSaveFolder(savepath))
                    {
                        return;
                    }
                    DownFile(propertyBag, savepath);
                    shhbm.ImageCount++;
                }
            }

            #endregion

            /// <summary>
            /// Resolves the path and checks that it lies under PreSavePath, or under the current
            /// directory when PreSavePath is empty. A trailing separator is appended first, so a
            /// base of C:\save accepts C:\save\A\B but rejects C:\saveother. A merchant name
            /// containing ".." that resolves above the base is also rejected.
            /// </summary>
            private static bool IsInsideSaveFolder(string path)
            {
                var basePath = string.IsNullOrEmpty(SupemarketBase.PreSavePath)
                    ? Directory.GetCurrentDirectory()
                    : Path.GetFullPath(SupemarketBase.PreSavePath);
                basePath = basePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                var fullPath = Path.GetFullPath(path);
                return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }

            private static void AddImageUrl(Crawler crawler, PropertyBag propertyBag)
            {
                var htmlDoc = propertyBag["HtmlDoc"].Value as HtmlDocument;
                string cont = htmlDoc.DocumentNode.InnerHtml;
                var imgpath =string.Empty;
                // Example: a marker at index 500 gives Substring(400, 100), the 100 characters
                // just before it, and the last anchor there supplies the href. A marker at index
                // 100 or lower, or none (-1), falls through to the second marker.
                var index = cont.IndexOf("点击此处查看大图");
                if (index > 100)
                {
                    cont = cont.Substring(index - 100, 100);
                    var htmlD = new HtmlDocument();
                    htmlD.LoadHtml(cont);
                    var href = htmlD.DocumentNode.SelectNodes("//a");
                    if (href != null && href.Count>0)
                    {
                        imgpath = href[href.Count-1].GetAttributeValue("href", "");
                    }
                }
                else
                {
                    index = cont.IndexOf("订阅我们的精彩内容");
                    if (index >100)
                    {
                        // The search starts at the marker, so only a digg block after it ends the
                        // slice. The last img in that slice supplies the src.
                        var indexend = cont.IndexOf("<div class=\"digg_act\">顶一下</div>",index);
                        // When the closing digg block is missing, IndexOf returns -1 and up to
                        // 300 characters after the marker are read instead.
                        cont = cont.Substring(index, indexend > 0 ? indexend - index : Math.Min(300, cont.Length - index));
                        var htmlD = new HtmlDocument();
                        htmlD.LoadHtml(cont);
                        var imgs = htmlD.DocumentNode.SelectNodes("//img");
                        if (imgs != null && imgs.Count>0)
                        {
                            imgpath = imgs[imgs.Count - 1].GetAttributeValue("src", "");
                        }
                    }
                }

                if (!string.IsNullOrEmpty(imgpath))
                {
                    // Relative image paths are resolved against the page URL with its query string
                    // removed.
                    var baseUrl = propertyBag.ResponseUri.GetLeftPart(UriPartial.Path);
                    var url = UrlExtensions.NormalizeUrl(imgpath, baseUrl);
                    if (!StringExtensions.IsNullOrEmpty(url))
                    {
                        var marketModel = new MarketModel();
                        marketModel.PeriodName = GetPeriodName(propertyBag);
                        marketModel.Name = GetName(htmlDoc);
                        marketModel.StartEndDate = GetStartEndDate(htmlDoc);
                        // The image is queued only when merchant and period names are both found
                        // and the target folder passes the containment check. This keeps the
                        // depth-3 branch from writing outside the save root.
                        if (!string.IsNullOrEmpty(marketModel.Name) && !string.IsNullOrEmpty(marketModel.PeriodName)
                            && IsInsideSaveFolder(PathEx.Combine(SupemarketBase.PreSavePath, marketModel.Name, marketModel.PeriodName)))
                        {
                            // The file name is taken from the image URL, so an image already saved
                            // under the same name is not fetched again.
                            if (!File.Exists(PathEx.Combine(SupemarketBase.PreSavePath, marketModel.Name, marketModel.PeriodName, Path.GetFileName(url))))
                            {
                                // The dictionary puts the MarketModel into the image's property
                                // bag, which the depth-3 branch reads back under the same key.
                                crawler.AddStep(new Uri(url), 3, null, new Dictionary<string, object> { { "MarketModel", marketModel } });
                            }

                        }
                    }
                }
            }

            private static string GetStartEndDate(HtmlDocument htmlDoc)
            {
                try
                {
                    // Takes the text of the second child of the first paragraph whose bold child
                    // equals the label. When nothing matches, SelectNodes returns null, and that
                    // exception is logged and turned into an empty string. GetName follows the
                    // same pattern.
                    return htmlDoc.DocumentNode.SelectNodes("//p[b='活动时间：']")[0].ChildNodes[1].InnerText;
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }

                return String.Empty;
            }

            private static string GetName(HtmlDocument htmlDoc)
            {
                try
                {
                    return htmlDoc.DocumentNode.SelectNodes("//p[b='活动商家：']")[0].ChildNodes[1].InnerText;
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }

                return String.Empty;
            }

            private static string GetPeriodName(PropertyBag propertyBag)
            {
                // Removes the site suffix from the page title, then cuts at the last '('. For
                // example, "Spring Sale(2)" becomes "Spring Sale".
                string cont = propertyBag.Title.Replace("-www.shhbm.com上海打折网", "");
                try
                {
                    if (cont.Contains('('))
                    {
                        cont = cont.Substring(0, cont.LastIndexOf('('));
                    }
                    return cont;
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
                return cont;
            }
        }

        internal class MyCrawlerRules : CrawlerRulesService
        {
            private Shhbm shhbm;
            public MyCrawlerRules(Crawler crawler, IRobot robot, Uri baseUri, Shhbm market)
                : base(crawler, robot, baseUri)
            {
                shhbm = market;
            }

            public override bool IsAllowedUrl(Uri uri, CrawlStep referrer)
            {

                // A missing referrer means a seed URL, which is always allowed.
                if (referrer == null)
                    return true;
                // referrerFolder is the referrer URL up to, but not including, its last '/'. It acts
                // as the directory prefix that depth-1 links must share.
                var referrerFolder = referrer.Uri.AbsoluteUri.Substring(0, referrer.Uri.AbsoluteUri.LastIndexOf('/'));
                // Example: a referrer ending in "/a/123.html" gives a prefix ending in "/a". Any
                // link starting with that prefix, compared case-insensitively, is followed from
                // depth-1 pages.
                if (referrer.Depth == 1 && uri.AbsoluteUri.StartsWith(referrerFolder, StringComparison.CurrentCultureIgnoreCase))
                {
                    return true;
                }
                // Depth-2 pages follow no links, and depth-3 steps are always allowed. Any other
                // case, including links from the depth-0 list page, is rejected here.
                if (referrer.Depth == 2)
                {
                    return false;
                }
                if (referrer.Depth == 3)
                {
                    return true;
                }
                return false;
            }
        }
    }
}
