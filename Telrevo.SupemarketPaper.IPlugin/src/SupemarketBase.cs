/*
 * Base for crawler plugins: a subclass supplies the start URL, crawl rules and pipeline steps, and
 * Run crawls with them on the calling thread, then raises Finished with ImageCount. Cancel, called
 * from another thread, reaches the crawler through a field that is set only while Run is crawling.
 * The static helpers decode pages, save downloaded responses and unpack zips; PreSavePath is the
 * one root they all share.
 */
using System;
using System.IO;
using System.Text;
using Autofac;
using ICSharpCode.SharpZipLib.Zip;
using NCrawler;
using NCrawler.HtmlProcessor;
using NCrawler.Interfaces;

namespace Telrevo.SupemarketPaper.IPlugin
{
    public abstract class SupemarketBase
    {
        private Crawler _crawler;

        public abstract string Name { get; }

        public abstract string Url { get; set; }

        public abstract IPipelineStep PipelineSteps { get; }

        public abstract ICrawlerRules CrawlerRules(Crawler c, IRobot robot, Uri uri);

        public virtual bool IsValid
        {
            get { return true; }
        }

        /// <summary>
        /// 最近一次运行保存的图片数
        /// </summary>
        public int ImageCount { get; set; }

        /// <summary>
        /// 图片保存的根目录
        /// </summary>
        public static string PreSavePath { get; set; }

        public event EventHandler<FinishedEventArgs> Finished;

        public void Run()
        {
            // Reset so Finished reports only what this run's pipeline steps counted.
            ImageCount = 0;
            using (var c = new Crawler(new Uri(Url), new HtmlDocumentProcessor(), PipelineSteps))
            {
                // The robot comes from NCrawlerModule.Container, so NCrawlerModule.Setup must have
                // run first; the crawler's parameters are passed for its constructor, and
                // TypedAs<Uri> picks the start URL out of them.
                c.CrawlerRules = CrawlerRules(c, NCrawlerModule.Container.Resolve<IRobot>(c.Parameters), c.Parameters.TypedAs<Uri>());
                // Held only while crawling, so Cancel has something to stop; before and after the
                // crawl Cancel does nothing.
                _crawler = c;
                c.Crawl();
                _crawler = null;
            }
            // Also raised after a cancelled crawl, because Crawl returns once cancelled.
            if (Finished != null)
            {
                Finished(this, new FinishedEventArgs(ImageCount));
            }
        }

        public void Cancel()
        {
            // Read once into a local because Run may clear the field between the null check and
            // the call.
            var c = _crawler;
            if (c != null)
            {
                c.Cancel();
            }
        }

        /// <summary>
        /// 网页内容，按响应的字符集解码，没有时用UTF-8
        /// </summary>
        public static string GetHtml(PropertyBag propertyBag)
        {
            return Encoding.GetEncoding(propertyBag.CharacterSet ?? "utf-8").GetString(propertyBag.Response);
        }

        public static string DownFile(PropertyBag propertyBag, string folder)
        {
            return DownFile(propertyBag, folder, string.Empty);
        }

        /// <summary>
        /// 保存下载的文件，文件名取URL的最后一段；fileName不为空时为fileName加URL的扩展名
        /// </summary>
        public static string DownFile(PropertyBag propertyBag, string folder, string fileName)
        {
            var urlName = Path.GetFileName(propertyBag.ResponseUri.AbsolutePath);
            var path = Path.Combine(folder, string.IsNullOrEmpty(fileName) ? urlName : fileName + Path.GetExtension(urlName));
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(path, propertyBag.Response);
            return path;
        }

        public static void UnZip(string zipFile, string folder, string password)
        {
            // An empty password is passed as null, so the zip is opened without one.
            new FastZip { Password = string.IsNullOrEmpty(password) ? null : password }.ExtractZip(zipFile, folder, null);
        }
    }
}
