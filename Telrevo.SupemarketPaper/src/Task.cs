/*
 * Minimal Task, TaskFactory and cancellation types run work on the .NET ThreadPool: callers start
 * work through the shared Task.Factory. A CancellationTokenSource hands out one token whose flag
 * work can read through IsCancellationRequested.
 */
using System;
using System.Threading;

namespace Telrevo.SupemarketPaper
{
    public class Task
    {
        public static TaskFactory Factory { get { return s_factory; } }
    
        static TaskFactory s_factory = new TaskFactory();
    }

    public class TaskFactory
    {
        public Task StartNew(Action action, object state)
        {
            // The lambda ignores the pool's state argument and calls the parameterless action on a
            // pool thread.
            ThreadPool.QueueUserWorkItem(pState =>
                {
                    action();
                }, state);
            return null;
        }

        public Task StartNew(Action<object> action, object state, CancellationToken cancellationToken)
        {
            ThreadPool.QueueUserWorkItem(pState =>
            {
                // The captured state is passed to the action, not the pool's argument.
                action(state);
            }, state);
            return null;
        }
    }
    
    public class CancellationTokenSource
    {
        CancellationToken _token;

        public void Cancel()
        {
            // Going through Token creates the token if needed, so a later Token read still sees
            // the flag set.
            Token.IsCancellationRequested = true;
        }

        public CancellationToken Token
        {
            get
            {
                // The token is created on first use, so every read returns the same instance.
                if (_token == null)
                {
                    _token = new CancellationToken();
                }

                return _token;
            }
        }
    }

    public class CancellationToken
    {
        public bool IsCancellationRequested { get; set; }

        public void ThrowIfCancellationRequested() { }
    }
}
