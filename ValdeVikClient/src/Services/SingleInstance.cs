/*
 * Lets only one copy of the app run per logon session and brings the running copy forward when
 * another is started. TryAcquire takes a named mutex. A later copy finds it held, sets a named
 * event and returns false. The first copy starts a background thread that waits on that event and
 * queues ActivateNow onto the dispatcher stored in TryAcquire. ActivateNow retries on dispatcher
 * timers until a main window is available, and Release frees the mutex.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using ValdeVik.Client.Views;

namespace ValdeVik.Client.Services
{
    internal static class SingleInstance
    {
        /// <summary>
        /// The Local\ prefix scopes the name to the current logon session, so other sessions can
        /// run their own copy.
        /// </summary>
        internal const string MutexName = @"Local\ValdeVik.Client.SingleInstance";
        private const string ActivateEventName = @"Local\ValdeVik.Client.Activate";
        private const int MaxActivateRetries = 12;
        private const int ActivateRetryMilliseconds = 400;

        private static Mutex _mutex;
        private static EventWaitHandle _activateEvent;
        private static Dispatcher _dispatcher;
        /// <summary>
        /// Touched only on the dispatcher thread, by ActivateNow and its retry timers.
        /// </summary>
        private static int _activateRetries;

        internal static bool TryAcquire(Dispatcher dispatcher)
        {
            try
            {
                bool createdNew;
                // Requests initial ownership; createdNew is false when another process already
                // holds the name.
                var mutex = new Mutex(true, MutexName, out createdNew);
                if (!createdNew)
                {
                    mutex.Dispose();
                    SignalRunningInstance();
                    return false;
                }
                _mutex = mutex;
            }
            catch (Exception)
            {
                // If the mutex can't be created, startup goes on as the sole instance, but with no
                // activation listener.
                return true;
            }

            _dispatcher = dispatcher;
            StartActivationListener();
            return true;
        }

        private static void StartActivationListener()
        {
            try
            {
                // AutoReset: each Set wakes the waiting thread once, so each signal from a new
                // copy gives one activation.
                _activateEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName);
                var thread = new Thread(ListenLoop)
                {
                    IsBackground = true,
                    Name = "SingleInstance.Activate"
                };
                thread.Start();
            }
            catch (Exception) { }
        }

        private static void ListenLoop()
        {
            while (true)
            {
                try
                {
                    _activateEvent.WaitOne();
                }
                catch (Exception)
                {
                    break;
                }
                var dispatcher = _dispatcher;
                if (dispatcher == null)
                    break;
                try
                {
                    // Send priority runs the activation ahead of other queued dispatcher work. The
                    // loop ends when the dispatcher is gone or the call throws.
                    dispatcher.BeginInvoke((Action)ActivateNow, DispatcherPriority.Send);
                }
                catch (Exception)
                {
                    break;
                }
            }
        }

        private static void SignalRunningInstance()
        {
            // The running copy may not have created the event yet, so this tries up to 5 times,
            // sleeping 120 ms after each miss (about 0.6 s), and stops at the first success or on
            // an error.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    EventWaitHandle handle;
                    if (EventWaitHandle.TryOpenExisting(ActivateEventName, out handle))
                    {
                        using (handle)
                        {
                            handle.Set();
                        }
                        break;
                    }
                }
                catch (Exception)
                {
                    break;
                }
                Thread.Sleep(120);
            }
        }

        internal static void ActivateNow()
        {
            var app = Application.Current;
            var window = app == null ? null : app.MainWindow;
            // The window may not exist or be shown yet, for example just after startup; retries
            // every 400 ms, up to 12 times (about 4.8 s), then gives up and resets the count. The
            // main window hidden in the tray is not visible either, and is restored at once.
            if (window == null || (!window.IsVisible && !(window is MainWindow)))
            {
                if (_activateRetries >= MaxActivateRetries)
                {
                    _activateRetries = 0;
                    return;
                }
                _activateRetries++;
                ScheduleRetry();
                return;
            }

            _activateRetries = 0;
            var main = window as MainWindow;
            if (main != null)
            {
                main.RestoreFromTray();
                return;
            }

            // Un-minimizing first and briefly toggling Topmost bring the window in front of other
            // windows before it takes focus.
            if (window.WindowState == WindowState.Minimized)
                window.WindowState = WindowState.Normal;
            window.Show();
            window.Activate();
            window.Topmost = true;
            window.Topmost = false;
            window.Focus();
        }

        private static void ScheduleRetry()
        {
            var dispatcher = _dispatcher;
            if (dispatcher == null)
                return;
            // One-shot timer: Tick stops it before calling ActivateNow, which may schedule a new
            // timer.
            var timer = new DispatcherTimer(DispatcherPriority.Normal, dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(ActivateRetryMilliseconds)
            };
            timer.Tick += (sender, args) =>
            {
                ((DispatcherTimer)sender).Stop();
                ActivateNow();
            };
            timer.Start();
        }

        /// <summary>
        /// Clears the field first, so a second call does nothing. ReleaseMutex throws when called
        /// from a thread other than the one that created the mutex, and that error is ignored.
        /// </summary>
        internal static void Release()
        {
            var mutex = _mutex;
            _mutex = null;
            if (mutex == null)
                return;
            try { mutex.ReleaseMutex(); } catch (Exception) { }
            try { mutex.Dispose(); } catch (Exception) { }
        }
    }
}
