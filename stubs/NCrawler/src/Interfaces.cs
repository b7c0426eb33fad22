// Stand-in for the NCrawler crawler library: its interfaces, as this project calls them.
using System;

namespace NCrawler.Interfaces
{
    public interface IPipelineStep
    {
        void Process(Crawler crawler, PropertyBag propertyBag);
    }

    public interface ICrawlerRules
    {
        bool IsAllowedUrl(Uri uri, CrawlStep referrer);
    }

    /// <summary>
    /// Empty in this stub; NCrawler's IRobot declares a method telling whether robots.txt allows a
    /// URL.
    /// </summary>
    public interface IRobot
    {
    }

    public interface IFilter
    {
        bool Match(Uri uri, CrawlStep referrer);
    }
}

namespace NCrawler.Events
{
    public class PipelineExceptionEventArgs : EventArgs
    {
        public PipelineExceptionEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; private set; }
    }

    public class DownloadExceptionEventArgs : EventArgs
    {
        public DownloadExceptionEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; private set; }
    }
}
