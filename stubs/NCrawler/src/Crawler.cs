// Stand-in for the NCrawler crawler library, which no package registry here serves: only the
// members this project calls, written from their callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Autofac;
using Autofac.Core;
using NCrawler.Events;
using NCrawler.Interfaces;

namespace NCrawler
{
    public class Crawler : IDisposable
    {
        readonly Uri m_StartUri;
        readonly IPipelineStep[] m_Steps;
        readonly Queue<KeyValuePair<CrawlStep, Dictionary<string, object>>> m_Queue =
            new Queue<KeyValuePair<CrawlStep, Dictionary<string, object>>>();
        readonly HashSet<string> m_Queued = new HashSet<string>();
        readonly HashSet<HttpWebRequest> m_Requests = new HashSet<HttpWebRequest>();
        int m_Busy;
        bool m_Cancelled;

        public Crawler(Uri startUri, params IPipelineStep[] steps)
        {
            m_StartUri = startUri;
            m_Steps = steps;
            MaximumThreadCount = 1;
            MaximumCrawlDepth = 2;
        }

        public int MaximumThreadCount { get; set; }
        public int MaximumCrawlDepth { get; set; }
        public int DownloadRetryCount { get; set; }
        public ICrawlerRules CrawlerRules { get; set; }
        /// <summary>
        /// Stored but read by nothing in this stub; in NCrawler the crawler rules use include
        /// filters to decide which URLs are crawled.
        /// </summary>
        public IEnumerable<IFilter> IncludeFilter { get; set; }

        public IEnumerable<Parameter> Parameters
        {
            get { return new Parameter[] { new TypedParameter(typeof(Uri), m_StartUri), new TypedParameter(typeof(Crawler), this) }; }
        }

        public event EventHandler<PipelineExceptionEventArgs> PipelineException;
        public event EventHandler<DownloadExceptionEventArgs> DownloadException;

        /// <summary>Blocks until every queued step is processed or Cancel is called.</summary>
        public void Crawl()
        {
            AddStep(m_StartUri, 0);
            var workers = Enumerable.Range(0, MaximumThreadCount).Select(i => new Thread(Work) { IsBackground = true }).ToList();
            workers.ForEach(t => t.Start());
            workers.ForEach(t => t.Join());
        }

        public void Cancel()
        {
            lock (m_Queue)
            {
                m_Cancelled = true;
                Monitor.PulseAll(m_Queue);
                foreach (var request in m_Requests)
                {
                    request.Abort();
                }
            }
        }

        public void AddStep(Uri uri, int depth)
        {
            AddStep(uri, depth, null, null);
        }

        public void AddStep(Uri uri, int depth, CrawlStep referrer, Dictionary<string, object> properties)
        {
            if (depth >= MaximumCrawlDepth || !CrawlerRules.IsAllowedUrl(uri, referrer))
            {
                return;
            }
            lock (m_Queue)
            {
                if (m_Queued.Add(uri.AbsoluteUri))
                {
                    m_Queue.Enqueue(new KeyValuePair<CrawlStep, Dictionary<string, object>>(new CrawlStep(uri, depth), properties));
                    Monitor.PulseAll(m_Queue);
                }
            }
        }

        void Work()
        {
            while (true)
            {
                KeyValuePair<CrawlStep, Dictionary<string, object>> item;
                lock (m_Queue)
                {
                    while (!m_Cancelled && m_Queue.Count == 0 && m_Busy > 0)
                    {
                        Monitor.Wait(m_Queue);
                    }
                    if (m_Cancelled || m_Queue.Count == 0)
                    {
                        return;
                    }
                    item = m_Queue.Dequeue();
                    m_Busy++;
                }
                try
                {
                    Process(item.Key, item.Value);
                }
                finally
                {
                    lock (m_Queue)
                    {
                        m_Busy--;
                        Monitor.PulseAll(m_Queue);
                    }
                }
            }
        }

        void Process(CrawlStep step, Dictionary<string, object> properties)
        {
            var propertyBag = Download(step);
            if (propertyBag == null)
            {
                return;
            }
            foreach (var property in properties ?? new Dictionary<string, object>())
            {
                propertyBag[property.Key].Value = property.Value;
            }
            foreach (var pipelineStep in m_Steps)
            {
                try
                {
                    pipelineStep.Process(this, propertyBag);
                }
                catch (Exception ex)
                {
                    PipelineException?.Invoke(this, new PipelineExceptionEventArgs(ex));
                }
            }
        }

        PropertyBag Download(CrawlStep step)
        {
            for (var attempt = 0; ; attempt++)
            {
                var request = (HttpWebRequest)WebRequest.Create(step.Uri);
                lock (m_Queue)
                {
                    m_Requests.Add(request);
                }
                try
                {
                    using (var response = (HttpWebResponse)request.GetResponse())
                    using (var body = new MemoryStream())
                    {
                        response.GetResponseStream().CopyTo(body);
                        var contentType = new System.Net.Mime.ContentType(response.ContentType);
                        return new PropertyBag
                        {
                            Referrer = step,
                            ResponseUri = response.ResponseUri,
                            ContentType = contentType.MediaType,
                            CharacterSet = contentType.CharSet,
                            Response = body.ToArray()
                        };
                    }
                }
                catch (Exception ex)
                {
                    if (attempt >= DownloadRetryCount || m_Cancelled)
                    {
                        DownloadException?.Invoke(this, new DownloadExceptionEventArgs(ex));
                        return null;
                    }
                }
                finally
                {
                    lock (m_Queue)
                    {
                        m_Requests.Remove(request);
                    }
                }
            }
        }

        public void Dispose()
        {
        }
    }

    public class CrawlStep
    {
        public CrawlStep(Uri uri, int depth)
        {
            Uri = uri;
            Depth = depth;
        }

        public Uri Uri { get; private set; }
        public int Depth { get; private set; }
    }

    public class PropertyBag
    {
        readonly Dictionary<string, PropertyBagItem> m_Items = new Dictionary<string, PropertyBagItem>();

        /// <summary>The step of this response itself; the start URL's has Depth 0.</summary>
        public CrawlStep Referrer { get; set; }
        public Uri ResponseUri { get; set; }
        public string ContentType { get; set; }
        public string CharacterSet { get; set; }
        public string Title { get; set; }
        public byte[] Response { get; set; }

        public PropertyBagItem this[string key]
        {
            get
            {
                PropertyBagItem item;
                if (!m_Items.TryGetValue(key, out item))
                {
                    m_Items[key] = item = new PropertyBagItem();
                }
                return item;
            }
        }
    }

    public class PropertyBagItem
    {
        public object Value { get; set; }
    }

    public static class NCrawlerModule
    {
        public static IContainer Container { get; private set; }

        public static void Setup()
        {
            var builder = new ContainerBuilder();
            builder.RegisterType<Robot>().As<IRobot>();
            Container = builder.Build();
        }

        /// <summary>Follows no robots.txt: every page of the stand-in sites may be crawled.</summary>
        class Robot : IRobot
        {
        }
    }
}
