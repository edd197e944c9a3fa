// Stand-in for the Silverlight 5 plug-in's dispatcher (System.Windows.Threading): one loop, run on the
// host's thread, for every event, timer tick and device callback; and for the browser page that holds
// the plug-in (System.Windows.Browser), which only writes the scripts it is given to standard error.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading.Tasks;

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

        public void BeginInvoke(Action a)
        {
            queue.Add(a);
        }

        internal void BeginInvoke(TimeSpan delay, Action a)
        {
            Task.Delay(delay > TimeSpan.Zero ? delay : TimeSpan.Zero).ContinueWith(t => BeginInvoke(a));
        }

        /// <summary>
        /// Runs the loop for that many milliseconds or, with Timeout.Infinite, until a null action.
        /// An exception that escapes an action is raised as Application.Current's UnhandledException,
        /// and ends the loop when no handler marks it handled.
        /// </summary>
        internal void Run(int milliseconds)
        {
            var clock = Stopwatch.StartNew();
            Action action;
            while (queue.TryTake(out action, milliseconds < 0 ? -1 : Math.Max(0, milliseconds - (int)clock.ElapsedMilliseconds)) && action != null)
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    var e = new ApplicationUnhandledExceptionEventArgs(ex, false);
                    Application.Current?.OnUnhandledException(e);
                    if (!e.Handled)
                        throw;
                }
            }
        }
    }

    public class DispatcherTimer
    {
        object running;

        public TimeSpan Interval { get; set; }
        public event EventHandler Tick;

        public void Start()
        {
            Schedule(running = new object());
        }

        public void Stop()
        {
            running = null;
        }

        void Schedule(object run)
        {
            Deployment.Current.Dispatcher.BeginInvoke(Interval, () =>
            {
                if (run != running)
                    return;
                Schedule(run);
                Tick?.Invoke(this, EventArgs.Empty);
            });
        }
    }
}

namespace System.Windows.Browser
{
    public static class HtmlPage
    {
        public static HtmlWindow Window { get; } = new HtmlWindow();
    }

    public class HtmlWindow
    {
        public object Eval(string code)
        {
            Console.Error.WriteLine(code);
            return null;
        }
    }
}
