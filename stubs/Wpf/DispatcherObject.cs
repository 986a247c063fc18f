// Stand-in for WPF (WindowsBase): DispatcherObject, DispatcherPriority and DispatcherTimer, which
// belong with the Dispatcher stand-in (Mono's WindowsBase Dispatcher.Invoke throws
// NotImplementedException).
namespace System.Windows.Threading
{
    using System.Threading;

    /// <summary>WPF's priorities, lowest to highest; work runs highest first.</summary>
    public enum DispatcherPriority
    {
        Invalid = -1,
        Inactive = 0,
        SystemIdle,
        ApplicationIdle,
        ContextIdle,
        Background,
        Input,
        Loaded,
        Render,
        DataBind,
        Normal,
        Send
    }

    /// <summary>An object bound to the dispatcher of the thread that created it.</summary>
    public abstract class DispatcherObject
    {
        protected DispatcherObject()
        {
            Dispatcher = Dispatcher.CurrentDispatcher;
        }

        public Dispatcher Dispatcher { get; private set; }

        public bool CheckAccess()
        {
            return Dispatcher.CheckAccess();
        }

        public void VerifyAccess()
        {
            Dispatcher.VerifyAccess();
        }
    }

    /// <summary>
    /// Raises Tick on the creating thread's dispatcher (through BeginInvoke at its priority) an
    /// Interval after Start, and again an Interval after each tick until Stop; Start on a running
    /// timer starts the interval anew.
    /// </summary>
    public class DispatcherTimer
    {
        readonly object sync = new object();
        readonly DispatcherPriority priority;
        Timer timer;
        int generation;

        public DispatcherTimer(DispatcherPriority priority)
        {
            this.priority = priority;
            Dispatcher = Dispatcher.CurrentDispatcher;
        }

        public Dispatcher Dispatcher { get; private set; }

        public TimeSpan Interval { get; set; }

        public bool IsEnabled { get; private set; }

        public event EventHandler Tick;

        public void Start()
        {
            lock (sync)
            {
                IsEnabled = true;
                Arm();
            }
        }

        public void Stop()
        {
            lock (sync)
            {
                IsEnabled = false;
                generation++;
                if (timer != null)
                {
                    timer.Dispose();
                    timer = null;
                }
            }
        }

        // Each arming gets its own generation, so a tick of an earlier arming is dropped.
        void Arm()
        {
            if (timer != null)
            {
                timer.Dispose();
            }
            timer = new Timer(Elapsed, ++generation, Interval, Timeout.InfiniteTimeSpan);
        }

        bool IsCurrent(int armed)
        {
            return IsEnabled && armed == generation;
        }

        void Elapsed(object state)
        {
            lock (sync)
            {
                if (!IsCurrent((int)state))
                {
                    return;
                }
            }
            Dispatcher.BeginInvoke(new Action<int>(Fire), priority, state);
        }

        void Fire(int armed)
        {
            lock (sync)
            {
                if (!IsCurrent(armed))
                {
                    return;
                }
            }
            var handler = Tick;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
            lock (sync)
            {
                if (IsCurrent(armed))
                {
                    Arm();
                }
            }
        }
    }
}
