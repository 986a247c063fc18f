// Stand-in for WPF (WindowsBase): System.Windows.Threading.Dispatcher. Mono's WindowsBase has a
// Dispatcher, but its Invoke overloads throw NotImplementedException (or are missing) and
// BeginInvoke(Delegate, params object[]) throws, so this one queues work by priority on its
// owner thread and runs it there.
namespace System.Windows.Threading
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Reflection;
    using System.Runtime.ExceptionServices;
    using System.Threading;

    public delegate void DispatcherUnhandledExceptionEventHandler(object sender, DispatcherUnhandledExceptionEventArgs e);

    public class DispatcherUnhandledExceptionEventArgs : EventArgs
    {
        internal DispatcherUnhandledExceptionEventArgs(Dispatcher dispatcher, Exception exception)
        {
            Dispatcher = dispatcher;
            Exception = exception;
        }

        public Dispatcher Dispatcher { get; private set; }

        public Exception Exception { get; private set; }

        public bool Handled { get; set; }
    }

    public sealed class Dispatcher
    {
        static readonly List<Dispatcher> dispatchers = new List<Dispatcher>();

        // One FIFO queue per priority, Inactive (0) to Send (10); Inactive work is never run.
        readonly Queue<DispatcherOperation>[] queues = new Queue<DispatcherOperation>[(int)DispatcherPriority.Send + 1];
        readonly object sync = new object();
        bool running;

        Dispatcher()
        {
            Thread = Thread.CurrentThread;
            for (int i = 0; i < queues.Length; i++)
            {
                queues[i] = new Queue<DispatcherOperation>();
            }
        }

        public static Dispatcher CurrentDispatcher
        {
            get
            {
                lock (dispatchers)
                {
                    var dispatcher = FromThread(Thread.CurrentThread);
                    if (dispatcher == null)
                    {
                        dispatcher = new Dispatcher();
                        dispatchers.Add(dispatcher);
                    }
                    return dispatcher;
                }
            }
        }

        public Thread Thread { get; private set; }

        public bool HasShutdownStarted { get; private set; }

        public bool HasShutdownFinished { get; private set; }

        public event DispatcherUnhandledExceptionEventHandler UnhandledException;

        /// <summary>Null for a thread without a dispatcher or once its dispatcher has shut down.</summary>
        public static Dispatcher FromThread(Thread thread)
        {
            lock (dispatchers)
            {
                return dispatchers.Find(d => d.Thread == thread);
            }
        }

        /// <summary>Runs the calling thread's dispatcher until it is shut down.</summary>
        public static void Run()
        {
            CurrentDispatcher.Loop();
        }

        public bool CheckAccess()
        {
            return Thread == Thread.CurrentThread;
        }

        public void VerifyAccess()
        {
            if (!CheckAccess())
            {
                throw new InvalidOperationException("The calling thread cannot access this object because a different thread owns it.");
            }
        }

        public DispatcherOperation BeginInvoke(Delegate method, params object[] args)
        {
            return BeginInvoke(method, DispatcherPriority.Normal, args);
        }

        public DispatcherOperation BeginInvoke(DispatcherPriority priority, Delegate method)
        {
            return BeginInvoke(method, priority, null);
        }

        public DispatcherOperation BeginInvoke(Delegate method, DispatcherPriority priority, params object[] args)
        {
            return Post(method, priority, args, true);
        }

        public void Invoke(Action callback)
        {
            Invoke(DispatcherPriority.Normal, callback);
        }

        public TResult Invoke<TResult>(Func<TResult> callback)
        {
            var result = Invoke(DispatcherPriority.Normal, callback);
            return result == null ? default(TResult) : (TResult)result;
        }

        public object Invoke(Delegate method, params object[] args)
        {
            return Invoke(DispatcherPriority.Normal, method, args);
        }

        public object Invoke(DispatcherPriority priority, Delegate method)
        {
            return Invoke(priority, method, null);
        }

        /// <summary>
        /// Runs inline on the dispatcher's own thread; from any other thread the call is queued and
        /// waited for, its exception is rethrown here, and an aborted call (shutdown) returns null.
        /// </summary>
        object Invoke(DispatcherPriority priority, Delegate method, object[] args)
        {
            // Runs the call inline on the dispatcher's own thread at any priority, where WPF runs
            // only a Send-priority call inline and otherwise queues it and pumps a nested frame
            // until it completes, so queued work of higher priority runs first.
            if (CheckAccess())
            {
                CheckPriority(priority);
                return DispatcherOperation.Call(method, args);
            }

            var operation = Post(method, priority, args, false);
            operation.WaitDone();
            if (operation.Exception != null)
            {
                ExceptionDispatchInfo.Capture(operation.Exception).Throw();
            }
            return operation.Result;
        }

        /// <summary>Shuts down synchronously: at once on the own thread, else through a Send-priority call.</summary>
        public void InvokeShutdown()
        {
            if (CheckAccess())
            {
                StartShutdown();
            }
            else
            {
                Invoke(DispatcherPriority.Send, new Action(StartShutdown));
            }
        }

        /// <summary>Queues the shutdown, so work already queued at a higher or the same priority runs first.</summary>
        public void BeginInvokeShutdown(DispatcherPriority priority)
        {
            Post(new Action(StartShutdown), priority, null, false);
        }

        static void CheckPriority(DispatcherPriority priority)
        {
            if (priority < DispatcherPriority.Inactive || priority > DispatcherPriority.Send)
            {
                throw new InvalidEnumArgumentException("priority", (int)priority, typeof(DispatcherPriority));
            }
        }

        DispatcherOperation Post(Delegate method, DispatcherPriority priority, object[] args, bool reportsUnhandled)
        {
            if (method == null)
            {
                throw new ArgumentNullException("method");
            }
            CheckPriority(priority);

            var operation = new DispatcherOperation(this, method, args, reportsUnhandled);
            lock (sync)
            {
                if (!HasShutdownFinished)
                {
                    queues[(int)priority].Enqueue(operation);
                    Monitor.Pulse(sync);
                    return operation;
                }
            }
            operation.Abort();
            return operation;
        }

        void StartShutdown()
        {
            lock (sync)
            {
                if (HasShutdownStarted)
                {
                    return;
                }
                HasShutdownStarted = true;
                Monitor.Pulse(sync);
            }

            // Not running a loop: nothing will unwind, so shutdown finishes now.
            if (!running)
            {
                FinishShutdown();
            }
        }

        void FinishShutdown()
        {
            var aborted = new List<DispatcherOperation>();
            lock (sync)
            {
                HasShutdownFinished = true;
                foreach (var queue in queues)
                {
                    aborted.AddRange(queue);
                    queue.Clear();
                }
            }
            lock (dispatchers)
            {
                dispatchers.Remove(this);
            }
            foreach (var operation in aborted)
            {
                operation.Abort();
            }
        }

        DispatcherOperation Next()
        {
            lock (sync)
            {
                while (true)
                {
                    if (HasShutdownStarted)
                    {
                        return null;
                    }
                    for (int i = queues.Length - 1; i > (int)DispatcherPriority.Inactive; i--)
                    {
                        if (queues[i].Count > 0)
                        {
                            return queues[i].Dequeue();
                        }
                    }
                    Monitor.Wait(sync);
                }
            }
        }

        /// <summary>
        /// Runs queued work, highest priority first, until shutdown. An exception of a BeginInvoke
        /// call goes to UnhandledException; if no handler sets Handled it leaves Run.
        /// </summary>
        void Loop()
        {
            VerifyAccess();
            // A nested Run throws here, where WPF's Run pushes a nested frame, so that a handler
            // can run a message loop inside the running one.
            if (running)
            {
                throw new InvalidOperationException("The dispatcher is already running.");
            }
            running = true;
            try
            {
                DispatcherOperation operation;
                while ((operation = Next()) != null)
                {
                    operation.Execute();
                    if (operation.Exception != null && operation.ReportsUnhandled)
                    {
                        var e = new DispatcherUnhandledExceptionEventArgs(this, operation.Exception);
                        var handler = UnhandledException;
                        if (handler != null)
                        {
                            handler(this, e);
                        }
                        if (!e.Handled)
                        {
                            ExceptionDispatchInfo.Capture(operation.Exception).Throw();
                        }
                    }
                }
            }
            finally
            {
                running = false;
            }
            FinishShutdown();
        }
    }

    public enum DispatcherOperationStatus
    {
        Pending,
        Aborted,
        Completed,
        Executing
    }

    /// <summary>A queued call; Completed is raised on the dispatcher's thread once it has run.</summary>
    public sealed class DispatcherOperation
    {
        readonly Delegate method;
        readonly object[] args;

        internal DispatcherOperation(Dispatcher dispatcher, Delegate method, object[] args, bool reportsUnhandled)
        {
            Dispatcher = dispatcher;
            this.method = method;
            this.args = args;
            ReportsUnhandled = reportsUnhandled;
        }

        public Dispatcher Dispatcher { get; private set; }

        public DispatcherOperationStatus Status { get; private set; }

        public object Result { get; private set; }

        public event EventHandler Completed;

        internal Exception Exception { get; private set; }

        internal bool ReportsUnhandled { get; private set; }

        internal static object Call(Delegate method, object[] args)
        {
            var action = method as Action;
            if (action != null)
            {
                action();
                return null;
            }
            try
            {
                return method.DynamicInvoke(args);
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        internal void Execute()
        {
            Status = DispatcherOperationStatus.Executing;
            try
            {
                Result = Call(method, args);
            }
            catch (Exception ex)
            {
                Exception = ex;
            }
            Done(DispatcherOperationStatus.Completed);
            var handler = Completed;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        internal void Abort()
        {
            Done(DispatcherOperationStatus.Aborted);
        }

        void Done(DispatcherOperationStatus status)
        {
            lock (this)
            {
                Status = status;
                Monitor.PulseAll(this);
            }
        }

        internal void WaitDone()
        {
            lock (this)
            {
                while (Status == DispatcherOperationStatus.Pending || Status == DispatcherOperationStatus.Executing)
                {
                    Monitor.Wait(this);
                }
            }
        }
    }
}
