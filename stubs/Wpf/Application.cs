// Stand-in for WPF (PresentationFramework/PresentationCore/WindowsBase): the host's application
// object, its main window and the routed events raised on it. Mono has no PresentationFramework
// or PresentationCore, and its WindowsBase Dispatcher.Invoke throws NotImplementedException.
namespace System.Windows
{
    using System.Collections.Generic;
    using System.Reflection;
    using System.Runtime.ExceptionServices;
    using System.Windows.Threading;

    public delegate void ExitEventHandler(object sender, ExitEventArgs e);

    public class ExitEventArgs : EventArgs
    {
    }

    /// <summary>
    /// The one application object of the AppDomain, bound to the dispatcher of the thread that
    /// created it.
    /// </summary>
    public class Application : DispatcherObject
    {
        static readonly object sync = new object();
        static Application current;
        bool shuttingDown;

        public Application()
        {
            lock (sync)
            {
                if (current != null)
                {
                    throw new InvalidOperationException("Cannot create more than one System.Windows.Application instance in the same AppDomain.");
                }
                current = this;
            }
        }

        public static Application Current
        {
            get
            {
                lock (sync)
                {
                    return current;
                }
            }
        }

        public Window MainWindow { get; set; }

        public event ExitEventHandler Exit;

        /// <summary>Raises Exit, then shuts the application's dispatcher down (a second call does nothing).</summary>
        public void Shutdown()
        {
            VerifyAccess();
            if (shuttingDown)
            {
                return;
            }
            shuttingDown = true;

            var handler = Exit;
            if (handler != null)
            {
                handler(this, new ExitEventArgs());
            }
            Dispatcher.InvokeShutdown();
        }
    }

    public enum RoutingStrategy
    {
        Tunnel,
        Bubble,
        Direct
    }

    public sealed class RoutedEvent
    {
        internal RoutedEvent(string name, RoutingStrategy routingStrategy, Type handlerType, Type ownerType)
        {
            Name = name;
            RoutingStrategy = routingStrategy;
            HandlerType = handlerType;
            OwnerType = ownerType;
        }

        public string Name { get; private set; }

        public RoutingStrategy RoutingStrategy { get; private set; }

        public Type HandlerType { get; private set; }

        public Type OwnerType { get; private set; }
    }

    public static class EventManager
    {
        public static RoutedEvent RegisterRoutedEvent(string name, RoutingStrategy routingStrategy, Type handlerType, Type ownerType)
        {
            return new RoutedEvent(name, routingStrategy, handlerType, ownerType);
        }
    }

    public class RoutedEventArgs : EventArgs
    {
        public RoutedEvent RoutedEvent { get; set; }

        public object Source { get; set; }

        public bool Handled { get; set; }
    }

    /// <summary>
    /// An element without a tree: a raised routed event reaches the handlers added to this
    /// element, in the order they were added, until one sets Handled.
    /// </summary>
    public class UIElement : DispatcherObject
    {
        readonly List<KeyValuePair<RoutedEvent, Delegate>> handlers = new List<KeyValuePair<RoutedEvent, Delegate>>();

        public void AddHandler(RoutedEvent routedEvent, Delegate handler)
        {
            VerifyAccess();
            if (routedEvent == null || handler == null)
            {
                throw new ArgumentNullException(routedEvent == null ? "routedEvent" : "handler");
            }
            if (!routedEvent.HandlerType.IsInstanceOfType(handler))
            {
                throw new ArgumentException("Handler type is mismatched.", "handler");
            }
            handlers.Add(new KeyValuePair<RoutedEvent, Delegate>(routedEvent, handler));
        }

        public void RaiseEvent(RoutedEventArgs e)
        {
            VerifyAccess();
            if (e == null)
            {
                throw new ArgumentNullException("e");
            }
            if (e.Source == null)
            {
                e.Source = this;
            }
            foreach (var pair in handlers.ToArray())
            {
                if (pair.Key != e.RoutedEvent || e.Handled)
                {
                    continue;
                }
                try
                {
                    pair.Value.DynamicInvoke(this, e);
                }
                catch (TargetInvocationException ex)
                {
                    ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                }
            }
        }
    }

    /// <summary>A window; the first one created while an application exists becomes its MainWindow.</summary>
    public class Window : UIElement
    {
        public Window()
        {
            var application = Application.Current;
            if (application != null && application.MainWindow == null)
            {
                application.MainWindow = this;
            }
        }
    }
}
