namespace Ellemex.Framework.MediaLibrary.Helper {
  using System;
  using System.Threading;
  using System.Windows.Threading;
  using System.Diagnostics.CodeAnalysis;

  /// <summary>
  /// Provides a foreground thread with a dispatcher.
  /// </summary>
  public sealed class ForegroundThreadWithDispatcher : ThreadWithDispatcher, IDisposable {

    /// <summary>
    /// Initializes a new instance of the <see cref="ForegroundThreadWithDispatcher"/> class.
    /// </summary>
    /// <param name="name">The thread name.</param>
    /// <param name="state">The state of the apartment.</param>
    public ForegroundThreadWithDispatcher(string name, ApartmentState state) : base(name, state, ThreadPriority.Normal, false) {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ForegroundThreadWithDispatcher"/> class.
    /// </summary>
    /// <param name="name">The thread name.</param>
    /// <param name="state">The state of the apartment.</param>
    /// <param name="priority">The priority of the thread.</param>
    public ForegroundThreadWithDispatcher(string name, ApartmentState state, ThreadPriority priority)
      : base(name, state, priority, false) {
    }

    /// <summary>
    /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
    /// </summary>
    public void Dispose() {
      this.Close();
    }
  }

  /// <summary>
  /// Provides a background thread with a dispatcher.
  /// </summary>
  public class BackgroundThreadWithDispatcher : ThreadWithDispatcher {
    /// <summary>
    /// Initializes a new instance of the <see cref="BackgroundThreadWithDispatcher"/> class.
    /// </summary>
    /// <param name="name">The thread name.</param>
    /// <param name="state">The state of the apartment.</param>
    public BackgroundThreadWithDispatcher(string name, ApartmentState state) : base(name, state, ThreadPriority.Normal, true) {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="BackgroundThreadWithDispatcher"/> class.
    /// </summary>
    /// <param name="name">The thread name.</param>
    /// <param name="state">The state of the apartment.</param>
    /// <param name="priority">The priority of the thread.</param>
    public BackgroundThreadWithDispatcher(string name, ApartmentState state, ThreadPriority priority)
      : base(name, state, priority, true) {
    }
  }

  /// <summary>
  /// Provides a non-UI thread with dispatcher.
  /// </summary>
  [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "Close is more appropriate here.")]  
  public class ThreadWithDispatcher {
    Thread workerThread;
    /// <summary>
    /// Manual reset, so once the dispatcher is running every later wait on it returns at once.
    /// </summary>
    EventWaitHandle workerThreadStarted = new EventWaitHandle(false, EventResetMode.ManualReset);

    /// <summary>
    /// Initializes a new instance of the <see cref="ThreadWithDispatcher"/> class.
    /// </summary>
    /// <param name="name">The name of the thread.</param>
    /// <param name="state">The state of the apartment.</param>
    /// <param name="priority">The priority of the apartment.</param>
    /// <param name="isBackgroundThread">A value indicating whether the thread is a background thread or a foreground thread.</param>
    protected ThreadWithDispatcher(string name, ApartmentState state, ThreadPriority priority, bool isBackgroundThread) {
      // The thread starts inside the constructor; the dispatcher is only usable after
      // workerThreadStarted is signalled.
      workerThread = new Thread(WorkerThreadFunction) { Name = name };

      // Apartment state must be set before Start, or SetApartmentState throws.
      workerThread.SetApartmentState(state);
      workerThread.Priority = priority;
      workerThread.IsBackground = isBackgroundThread;

      // Start the thread.
      workerThread.Start();
    }

    /// <summary>
    /// Gets the <see cref="T:System.Windows.Threading.Dispatcher"/> implementation of the current thread.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
    public Dispatcher Dispatcher {
      get {
        var waitEvent = this.workerThreadStarted;
        if (waitEvent != null) {
          try {
            // Blocks until the worker's dispatcher exists, so FromThread below does not return
            // null during startup; after Close the handle is null and no wait happens.
            waitEvent.WaitOne();
          }
          catch (Exception ex) {
            MHStackTrace.Instance.Trace(ex);
          }
        }

        // Returns null after Close or once the thread has ended; every invoke method then does
        // nothing.
        return Dispatcher.FromThread(this.workerThread);
      }
    }

    /// <summary>
    /// Gets the thread instance of this instance.
    /// </summary>
    public Thread Thread {
      get {
        return this.workerThread;
      }
    }

    /// <summary>
    /// Occurs when the thread terminates.
    /// </summary>
    public event EventHandler<EventArgs> Terminated;

    /// <summary>
    /// Invokes a delegate with the specified parameter on the dispatcher thread.
    /// </summary>
    /// <typeparam name="T">The return type of the specified delegate.</typeparam>
    /// <param name="method">The method to invoke.</param>
    /// <returns>The result of the method.</returns>
    public T Invoke<T>(Func<T> method) {
      return this.Invoke<T>(DispatcherPriority.Normal, method);
    }

    /// <summary>
    /// Invokes a delegate with the specified parameter on the dispatcher thread.
    /// </summary>
    /// <param name="method">The method to invoke.</param>
    public void Invoke(Action method) {
      this.Invoke(DispatcherPriority.Normal, method);
    }

    /// <summary>
    /// Invoke a delegate with the specified parameter on the dispatcher thread.
    /// </summary>
    /// <typeparam name="T">The type of the return value.</typeparam>
    /// <param name="priority">The priority of the queued operation.</param>
    /// <param name="method">The method to invoke.</param>
    /// <returns></returns>
    public T Invoke<T>(DispatcherPriority priority, Func<T> method) {
      var dispatcher = this.Dispatcher;
      object result = null;

      if (dispatcher != null) {
        // Exceptions inside the method are logged and turned into default(T), so callers never see
        // them and cannot tell a failure from a real default result.
        result = dispatcher.Invoke(priority, new Func<T>(() => this.CatchedMethod (method)));
      }

      // Null occurs both when no dispatcher exists and when the method returned null; both map to
      // default(T).
      if (result == null) {
        return default(T);
      }

      return (T)result;
    }

    /// <summary>
    /// Invoke a delegate with the specified parameter on the dispatcher thread.
    /// </summary>
    /// <param name="priority">The priority of the queued operation.</param>
    /// <param name="method">The method to invoke.</param>
    public void Invoke(DispatcherPriority priority, Action method) {
      var dispatcher = this.Dispatcher;

      if (dispatcher != null) {
        // Runs synchronously; calling this from the worker thread itself executes inline rather
        // than deadlocking.
        dispatcher.Invoke(priority, new Action(() => this.CatchedAction (method)));
      }
    }
    
    /// <summary>
    /// Queue a delegate with the specified parameter on the dispatcher thread.
    /// </summary>
    /// <param name="method">The method to invoke.</param>
    /// <returns></returns>
    public DispatcherOperation BeginInvoke(Action method) {
      var dispatcher = this.Dispatcher;

      if (dispatcher != null) {
        // Returns null when no dispatcher is available, so callers must check the result before
        // waiting on it.
        return dispatcher.BeginInvoke(new Action(() => this.CatchedAction(method)), null);
      }

      return null;
    }

    /// <summary>
    /// Queue a delegate with the specified parameter on the dispatcher thread.
    /// </summary>
    /// <param name="priority">The priority of the queued operation.</param>
    /// <param name="method">The method to invoke.</param>
    /// <returns></returns>
    public DispatcherOperation BeginInvoke(DispatcherPriority priority, Action method) {
      var dispatcher = this.Dispatcher;

      if (dispatcher != null) {
        return dispatcher.BeginInvoke(new Action(() => this.CatchedAction(method)), priority, null);
      }

      return null;
    }
    
    /// <summary>
    /// Determines whether the calling thread is the thread associated with this instance.
    /// </summary>
    public void VerifyAccess() {
      var dispatcher = this.Dispatcher;

      if (dispatcher != null) {
        dispatcher.VerifyAccess();
      }
    }

    /// <summary>
    /// Determines whether the calling thread is the thread associated with this instance.
    /// </summary>
    /// <returns>Returns true if the calling thread is the thread associated with this instance. Otherwise, false.</returns>
    public bool CheckAccess() {
      var dispatcher = this.Dispatcher;

      return dispatcher != null && dispatcher.CheckAccess();
    }

    void WorkerThreadFunction() {
      // Notify the calling thread once we have started our dispatcher
      Dispatcher.CurrentDispatcher.BeginInvoke(
          (ThreadStart)delegate {
            if (this.workerThreadStarted != null) {
              this.workerThreadStarted.Set();
            }
          },
          DispatcherPriority.Send);

      // Start the dispatcher
      Dispatcher.Run();

      // Notify that the thread has terminated
      if (Terminated != null) {
        // Raised on the worker thread after the dispatcher loop has ended, for example after
        // Close.
        Terminated(this, EventArgs.Empty);
      }
    }

    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
    private void CatchedAction(Action action) {
      try {
        action.Invoke();
      }
      catch (Exception ex) {
        MHStackTrace.Instance.Trace(ex);
      }
    }

    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
    private T CatchedMethod<T>(Func<T> method) {
      try {
        return method.Invoke();
      }
      catch (Exception ex) {
        MHStackTrace.Instance.Trace(ex);
      }

      return default(T);
    }

    /// <summary>
    /// Closes this instance.
    /// </summary>
    public void Close() {
      // Waits for startup first so shutdown is never requested before the dispatcher exists.
      if (this.workerThreadStarted != null) {
        this.workerThreadStarted.WaitOne();
        this.workerThreadStarted.Close();
        this.workerThreadStarted = null;
      }

      if (this.workerThread != null) {
        var dispatcher = Dispatcher.FromThread(this.workerThread);
        if (dispatcher != null) {
          // Shutdown is queued at Normal priority, so work already queued at that priority runs
          // first; Join then blocks until the thread ends.
          dispatcher.BeginInvokeShutdown(DispatcherPriority.Normal);
          this.workerThread.Join();
        }

        this.workerThread = null;
      }
    }
  }
}
