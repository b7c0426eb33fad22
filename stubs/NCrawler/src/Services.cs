// Stand-in for the NCrawler crawler library: its rules, filter, HTML step and helpers.
using System;
using System.Text;
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using NCrawler.Extensions;
using NCrawler.Interfaces;

namespace NCrawler.Services
{
    public class CrawlerRulesService : ICrawlerRules
    {
        protected readonly Crawler m_Crawler;
        readonly Uri m_BaseUri;

        /// <summary>
        /// The robot argument is ignored in this stub, whereas NCrawler's rules service asks the
        /// robot whether robots.txt allows each URL.
        /// </summary>
        public CrawlerRulesService(Crawler crawler, IRobot robot, Uri baseUri)
        {
            m_Crawler = crawler;
            m_BaseUri = baseUri;
        }

        /// <summary>The start URL and links on the start URL's host are allowed.</summary>
        public virtual bool IsAllowedUrl(Uri uri, CrawlStep referrer)
        {
            return referrer == null || uri.Host == m_BaseUri.Host;
        }
    }

    public class RegexFilter : IFilter
    {
        readonly Regex m_Regex;

        public RegexFilter(Regex regex)
        {
            m_Regex = regex;
        }

        public bool Match(Uri uri, CrawlStep referrer)
        {
            return m_Regex.IsMatch(uri.AbsoluteUri);
        }
    }
}

namespace NCrawler.HtmlProcessor
{
    /// <summary>Parses text/html responses into propertyBag["HtmlDoc"] and Title, and queues their links one level deeper.</summary>
    public class HtmlDocumentProcessor : IPipelineStep
    {
        public void Process(Crawler crawler, PropertyBag propertyBag)
        {
            if (propertyBag.ContentType != "text/html")
            {
                return;
            }
            var htmlDoc = new HtmlDocument();
            htmlDoc.LoadHtml(Encoding.GetEncoding(propertyBag.CharacterSet ?? "utf-8").GetString(propertyBag.Response));
            propertyBag["HtmlDoc"].Value = htmlDoc;
            var title = htmlDoc.DocumentNode.SelectSingleNode("//title");
            propertyBag.Title = title == null ? string.Empty : HtmlEntity.DeEntitize(title.InnerText).Trim();
            var links = htmlDoc.DocumentNode.SelectNodes("//a[@href]|//img[@src]");
            if (links == null)
            {
                return;
            }
            foreach (var link in links)
            {
                var url = UrlExtensions.NormalizeUrl(link.GetAttributeValue(link.Name == "a" ? "href" : "src", ""), propertyBag.ResponseUri.AbsoluteUri);
                if (!url.IsNullOrEmpty() && url.StartsWith("http"))
                {
                    crawler.AddStep(new Uri(url), propertyBag.Referrer.Depth + 1, propertyBag.Referrer, null);
                }
            }
        }
    }
}

namespace NCrawler.Extensions
{
    public static class UrlExtensions
    {
        /// <summary>url made absolute against baseUrl; null when it is no URL.</summary>
        public static string NormalizeUrl(string url, string baseUrl)
        {
            Uri result;
            return Uri.TryCreate(new Uri(baseUrl), url, out result) ? result.AbsoluteUri : null;
        }
    }

    public static class StringExtensions
    {
        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }
    }

    public static class ObjectExtensions
    {
        public static bool IsNull(this object value)
        {
            return value == null;
        }
    }
}
