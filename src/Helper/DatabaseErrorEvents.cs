/*
 * Lets any thread announce that the database was reset after an error, by raising a bubbling
 * routed event on the application's main window through its dispatcher.
 */
using System;
using System.Windows;

namespace Ellemex.Framework.MediaLibrary.Helper
{
    public static class DatabaseErrorEvents
    {
        public static void ReportDatabaseResetOnError(object sender)
        {
            var app = Application.Current;
            if (app != null)
            {
                // BeginInvoke queues the raise and returns at once. The main window is read only
                // when the queued action runs, and the event is dropped if there is none then.
                app.Dispatcher.BeginInvoke(new Action(() =>
                {
                    var main = app.MainWindow;
                    if (main != null)
                    {
                        var eventArgs = new RoutedEventArgs()
                        {
                            RoutedEvent = DatabaseResetOnErrorEvent,
                            Source = sender
                        };

                        main.RaiseEvent(eventArgs);
                    }
                }));
            }
        }

        public static readonly RoutedEvent DatabaseResetOnErrorEvent = EventManager.RegisterRoutedEvent(
            "DatabaseResetOnError", RoutingStrategy.Bubble, typeof(EventHandler<RoutedEventArgs>),
            typeof(DatabaseErrorEvents));
    }
}
