// Stand-in for the Silverlight 5 plug-in's dispatcher (System.Windows.Threading): one loop, run on the
// host's thread, for every event, timer tick and device callback, each at its time; and for the browser
// page that holds the plug-in (System.Windows.Browser), which only writes the scripts it is given to
// standard error.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        // What the loop itself queues for later (timer ticks, capture buffers, media samples), by due time.
        readonly List<KeyValuePair<DateTime, Action>> timed = new List<KeyValuePair<DateTime, Action>>();

        public void BeginInvoke(Action a)
        {
            queue.Add(a);
        }

        internal void BeginInvoke(TimeSpan delay, Action a)
        {
            timed.Add(new KeyValuePair<DateTime, Action>(DateTime.Now + delay, a));
        }

        /// <summary>
        /// Runs the loop for that many milliseconds or, with Timeout.Infinite, until a null action.
        /// An exception that escapes an action is raised as Application.Current's UnhandledException,
        /// and ends the loop when no handler marks it handled.
        /// </summary>
        internal void Run(int milliseconds)
        {
            var end = milliseconds < 0 ? DateTime.MaxValue : DateTime.Now.AddMilliseconds(milliseconds);
            while (true)
            {
                var now = DateTime.Now;
                if (now >= end)
                    return;
                var first = timed.OrderBy(t => t.Key).FirstOrDefault();
                var action = first.Value;
                if (action != null && first.Key <= now)
                    timed.Remove(first);
                else
                {
                    var next = action != null && first.Key < end ? first.Key : end;
                    if (!queue.TryTake(out action, next == DateTime.MaxValue ? -1 : (int)Math.Ceiling((next - now).TotalMilliseconds)))
                        continue;
                    if (action == null)
                        return;
                }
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
