/*
 * Members a plugin shows the main window: a name whose slashes become tree levels, a start URL, a
 * flag deciding whether it is loaded at all, and the count Finished reports.
 */
using System;

namespace Telrevo.SupemarketPaper.IPlugin
{
    /// <summary>
    /// 插件接口：主窗口通过它列出、运行和取消插件
    /// </summary>
    public interface ISupemarketPlugin
    {
        string Name { get; }

        string Url { get; }

        bool IsValid { get; }

        int ImageCount { get; }

        void Run();

        void Cancel();

        event EventHandler<FinishedEventArgs> Finished;
    }
}
