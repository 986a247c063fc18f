/*
 * Watches for devices and storage media coming and going through a hidden WPF window, and
 * republishes what it sees as two static events. The static constructor queues the window's
 * creation on the application's dispatcher. The window's hook, WinProcHook, then receives
 * device-interface, per-handle and shell media notifications and decodes each into drive or device
 * names. Callers may also register individual device handles; those registrations are kept in
 * deviceHandles until they are removed. Subscribers to QueryDeviceRemove can set IsDenied, which
 * makes the window refuse the removal request. When the window is destroyed, its global
 * registrations are released.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Ellemex.Framework.MediaLibrary.Helper;

namespace Ellemex.Framework.MediaLibrary
{
    /// <summary>
    /// Raised for arrivals and removals; IsOffline is true for a completed removal or removed
    /// media.
    /// </summary>
    public class DeviceChangedEventArgs : EventArgs
    {
        public bool IsOffline { get; set; }

        public string DeviceName { get; set; }
    }

    /// <summary>
    /// DeviceName is filled for volume and interface removal queries; Handle is filled only for
    /// eject requests that arrive as custom events.
    /// </summary>
    public class QueryDeviceRemoveEventArgs : EventArgs
    {
        public string DeviceName { get; set; }

        public IntPtr Handle { get; set; }

        /// <summary>
        /// Set by a subscriber. ReportQueryRemoveDevice reads it after each handler call and turns
        /// true into the deny result; ReportCustomEvent does not read it.
        /// </summary>
        public bool IsDenied { get; set; }
    }

    public static class DeviceChangeMonitor
    {
        /// <summary>
        /// Maps a caller's device handle to the handle returned by RegisterDeviceNotification. Keys
        /// are added only after a successful registration, so the map also stops a device being
        /// registered twice.
        /// </summary>
        private static Dictionary<IntPtr, IntPtr> deviceHandles;
        /// <summary>
        /// Null until the queued setup runs on the dispatcher, and null again after WM_DESTROY;
        /// registering and unregistering do nothing while it is null.
        /// </summary>
        private static HwndSource hwndSource;
        private static IntPtr deviceNotifyHandle;
        /// <summary>
        /// Zero means no shell change registration is active.
        /// </summary>
        private static uint shellChangeNotifyId;

        /// <summary>
        /// Runs on first use of any member, including subscribing to an event.
        /// RegisterNotifications is called only here, so if Application.Current is null at that
        /// moment, no window is created and no event is ever raised.
        /// </summary>
        static DeviceChangeMonitor()
        {
            deviceHandles = new Dictionary<IntPtr, IntPtr>();

            RegisterNotifications();
        }

        public static void RegisterNotificationDevice(IntPtr device)
        {
            // -1 is the Win32 invalid-handle value and is rejected before any work is done.
            if (device == new IntPtr(-1))
                return;

            // Built as a delegate so the same steps can run directly or through the dispatcher;
            // the window handle and the dictionary are only touched on the UI thread.
            Action registerAction = delegate
            {
                // On the UI thread, a call made before the queued window setup has run finds
                // hwndSource null and is dropped. A call from another thread is queued behind the
                // setup and therefore sees the window.
                if (hwndSource != null)
                {
                    if (!deviceHandles.ContainsKey(device))
                    {
                        // register device through handle

                        var broadcastHandle = new NativeMethods.DEV_BROADCAST_HANDLE();
                        broadcastHandle.dbch_devicetype = NativeMethods.DBT_DEVTYP_HANDLE;
                        broadcastHandle.dbch_handle = device;

                        var broadcastHandleSize = Marshal.SizeOf(broadcastHandle);
                        // The struct must carry its own byte length, so the size is measured first
                        // and then stored in it.
                        broadcastHandle.dbch_size = (uint)broadcastHandleSize;

                        var unmanagedMemoryHandle = Marshal.AllocHGlobal(broadcastHandleSize);
                        Marshal.StructureToPtr(broadcastHandle, unmanagedMemoryHandle, true);

                        var handle = NativeMethods.RegisterDeviceNotification(hwndSource.Handle, unmanagedMemoryHandle,
                            NativeMethods.DEVICE_NOTIFY_WINDOW_HANDLE);
                        // The unmanaged copy is freed as soon as the call returns, whether or not
                        // the registration succeeded.
                        Marshal.FreeHGlobal(unmanagedMemoryHandle);

                        // A zero result leaves no entry, so a later call for the same device tries
                        // again.
                        if (handle != IntPtr.Zero)
                            deviceHandles[device] = handle;
                    }
                }
            };

            Application currentApplication = Application.Current;
            if (currentApplication == null)
                return;

            // On a non-UI thread, CurrentDispatcher is that thread's own dispatcher and never
            // equals the application's, so the work is queued instead.
            if (currentApplication.Dispatcher == Dispatcher.CurrentDispatcher)
            {
                registerAction();
            }
            else
            {
                // Asynchronous: the method returns before the registration has happened.
                currentApplication.Dispatcher.BeginInvoke(registerAction);
            }
        }


        /// <summary>
        /// Runs on the caller's thread. An unknown device, or a window that does not exist yet,
        /// makes this a no-op; otherwise the native registration is released and the entry removed.
        /// </summary>
        public static void UnregisterNotificationDevice(IntPtr device)
        {
            var handle = IntPtr.Zero;
            if (hwndSource != null && deviceHandles.TryGetValue(device, out handle))
            {
                if (handle != IntPtr.Zero) NativeMethods.UnregisterDeviceNotification(handle);
                handle = IntPtr.Zero;
                deviceHandles.Remove(device);
            }
        }

        private static void RegisterNotifications()
        {
            var currentApplication = Application.Current;

            if (currentApplication != null)
                currentApplication.Dispatcher.BeginInvoke((Action)delegate
                {
                    // Zero-sized hidden window that exists only to receive messages for
                    // WinProcHook.
                    hwndSource = new HwndSource(new HwndSourceParameters("HiddenCBD", 0, 0) {WindowStyle = 0x40000});
                    hwndSource.AddHook(WinProcHook);

                    var broadcastInterface = new NativeMethods.DEV_BROADCAST_DEVICEINTERFACE();
                    broadcastInterface.dbch_devicetype = NativeMethods.DBT_DEVTYP_DEVICEINTERFACE;
                    broadcastInterface.dbch_reserved = 0;
                    // The filter limits interface notifications to the WPD_DEVINTERFACE class.
                    broadcastInterface.dbch_eventguid = NativeMethods.WPD_DEVINTERFACE;

                    var broadcastInterfaceSize = Marshal.SizeOf(broadcastInterface);
                    broadcastInterface.dbch_size = (uint) broadcastInterfaceSize;

                    var unmanagedMemoryInterface = Marshal.AllocHGlobal(broadcastInterfaceSize);
                    Marshal.StructureToPtr(broadcastInterface, unmanagedMemoryInterface, true);

                    // Kept so UnregisterNotifications can release it when the window is destroyed.
                    deviceNotifyHandle = NativeMethods.RegisterDeviceNotification(hwndSource.Handle,
                        unmanagedMemoryInterface, NativeMethods.DEVICE_NOTIFY_WINDOW_HANDLE);
                    Marshal.FreeHGlobal(unmanagedMemoryInterface);

                    IntPtr pidl;
                    // A zero result means the desktop item ID was obtained. Shell notifications
                    // are then registered recursively from the desktop with every event bit set,
                    // delivered as WM_SHELLNOTIFY. ReportSDCardChange later keeps only media
                    // insert and remove events.
                    if (NativeMethods.SHGetSpecialFolderLocation(hwndSource.Handle,
                            NativeMethods.SpecialFolder.CSIDL_DESKTOP,
                            out pidl) == 0)
                    {
                        var notifyEntry = new NativeMethods.SHChangeNotifyEntry {pidl = pidl, Recursively = true};

                        shellChangeNotifyId = NativeMethods.SHChangeNotifyRegister(hwndSource.Handle,
                            NativeMethods.SHCNF.SHCNF_TYPE,
                            unchecked((NativeMethods.SHCNE)0xFFFFFFFF),
                            NativeMethods.WM_SHELLNOTIFY,
                            1, ref notifyEntry);

                        // The item ID is released right after registration.
                        Marshal.FreeCoTaskMem(pidl);
                    }
                });
        }

        /// <summary>
        /// Called only when the window gets WM_DESTROY. Each field is reset after release, so a
        /// second call skips work already done.
        /// </summary>
        private static void UnregisterNotifications()
        {
            if (deviceNotifyHandle != IntPtr.Zero)
            {
                NativeMethods.UnregisterDeviceNotification(deviceNotifyHandle);
                deviceNotifyHandle = IntPtr.Zero;
            }

            if (hwndSource != null)
            {
                hwndSource.Dispose();
                hwndSource = null;
            }

            if (shellChangeNotifyId != 0)
            {
                NativeMethods.SHChangeNotifyUnregister(shellChangeNotifyId);
                shellChangeNotifyId = 0;
            }
        }


        /// <summary>
        /// Sets no handled flag, so WPF's default processing still runs. Only a removal query can
        /// return non-zero: the deny code.
        /// </summary>
        private static IntPtr WinProcHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == NativeMethods.WM_DESTROY)
                UnregisterNotifications();
            else if (msg == NativeMethods.WM_DEVICECHANGE)
            {
                // wParam carries the device event type and lParam points to a broadcast header.
                switch ((int) wParam)
                {
                    case NativeMethods.DBT_DEVICEARRIVAL:
                        ReportDeviceChange(lParam);
                        break;
                    case NativeMethods.DBT_DEVICEREMOVECOMPLETE:
                        ReportDeviceChange(lParam, true);
                        break;
                    case NativeMethods.DBT_DEVICEQUERYREMOVE:
                        // The returned value becomes the window's answer to the removal query.
                        return ReportQueryRemoveDevice(lParam);
                    case NativeMethods.DBT_CUSTOMEVENT:
                        ReportCustomEvent(lParam);
                        break;
                }
            }
            else if (msg == NativeMethods.WM_SHELLNOTIFY)
            {
                ReportSDCardChange(wParam, lParam);
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Raises QueryDeviceRemove only when a handle-type broadcast carries the
        /// IO_MEDIA_EJECT_REQUEST event GUID. These broadcasts come from devices registered through
        /// RegisterNotificationDevice.
        /// </summary>
        private static void ReportCustomEvent(IntPtr lParam)
        {
            if (QueryDeviceRemove != null)
            {
                // The shared header is read first to choose which full struct layout to marshal.
                var hdr = (NativeMethods.DEV_BROADCAST_HDR) Marshal.PtrToStructure(lParam, typeof(NativeMethods.DEV_BROADCAST_HDR));
                if (hdr.dbch_devicetype == 6)
                {
                    var obj = (NativeMethods.DEV_BROADCAST_HANDLE) Marshal.PtrToStructure(lParam, typeof(NativeMethods.DEV_BROADCAST_HANDLE));
                    if (obj.dbch_eventguid == NativeMethods.IO_MEDIA_EJECT_REQUEST)
                    {
                        var args = new QueryDeviceRemoveEventArgs {Handle = obj.dbch_handle};
                        QueryDeviceRemove(null, args);
                    }
                }
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private static IntPtr ReportQueryRemoveDevice(IntPtr lParam)
        {
            var ret = IntPtr.Zero;
            if (QueryDeviceRemove != null)
            {
                var hdr = (NativeMethods.DEV_BROADCAST_HDR) Marshal.PtrToStructure(lParam, typeof(NativeMethods.DEV_BROADCAST_HDR));
                // Raises one event per drive of the volume; if any handler denies any drive, the
                // result is deny. For a volume spanning E and F where only F is denied, two events
                // fire and the deny code is returned.
                if (NativeMethods.IsVolume(hdr))
                {
                    var volume =
                        (NativeMethods.DEV_BROADCAST_VOLUME) Marshal.PtrToStructure(lParam, typeof(NativeMethods.DEV_BROADCAST_VOLUME));

                    // An exception from DriveNames or a handler is traced and ends the loop, but a
                    // deny already recorded is still returned.
                    try
                    {
                        foreach (var drive in NativeMethods.DriveNames(volume))
                        {
                            var args = new QueryDeviceRemoveEventArgs {DeviceName = drive};
                            QueryDeviceRemove(null, args);

                            if (args.IsDenied) ret = new IntPtr(NativeMethods.BROADCAST_QUERY_DENY);
                        }
                    }
                    catch (Exception ex)
                    {
                        MHStackTrace.Instance.Trace(ex);
                    }
                }
                else if (NativeMethods.IsInterface(hdr))
                {
                    // The interface name is a null-terminated UTF-16 string stored inline in the
                    // message. It is read directly from the message memory, four bytes before the
                    // end of the struct's marshalled size.
                    var offset = Marshal.SizeOf(typeof(NativeMethods.DEV_BROADCAST_DEVICEINTERFACE)) - 4;
                    string deviceName = Marshal.PtrToStringUni(new IntPtr(lParam.ToInt64() + offset));

                    var args = new QueryDeviceRemoveEventArgs {DeviceName = deviceName};
                    QueryDeviceRemove(null, args);
                    if (args.IsDenied) ret = new IntPtr(NativeMethods.BROADCAST_QUERY_DENY);
                }
            }

            return ret;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private static void ReportDeviceChange(IntPtr lParam, bool isOffline = false)
        {
            if (DeviceChanged != null)
            {
                var hdr = (NativeMethods.DEV_BROADCAST_HDR) Marshal.PtrToStructure(lParam, typeof(NativeMethods.DEV_BROADCAST_HDR));
                if (NativeMethods.IsVolume(hdr))
                {
                    var volume =
                        (NativeMethods.DEV_BROADCAST_VOLUME) Marshal.PtrToStructure(lParam, typeof(NativeMethods.DEV_BROADCAST_VOLUME));

                    try
                    {
                        foreach (var drive in NativeMethods.DriveNames(volume))
                        {
                            var args = new DeviceChangedEventArgs {DeviceName = drive, IsOffline = isOffline};
                            DeviceChanged(null, args);
                        }
                    }
                    catch (Exception ex)
                    {
                        MHStackTrace.Instance.Trace(ex);
                    }
                }
                else if (NativeMethods.IsInterface(hdr))
                {
                    var offset = Marshal.SizeOf(typeof(NativeMethods.DEV_BROADCAST_DEVICEINTERFACE)) - 4;
                    string deviceName = Marshal.PtrToStringUni(new IntPtr(lParam.ToInt64() + offset));

                    var args = new DeviceChangedEventArgs {DeviceName = deviceName, IsOffline = isOffline};
                    DeviceChanged(null, args);
                }
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private static void ReportSDCardChange(IntPtr wParam, IntPtr lParam)
        {
            // lParam holds the shell event ID; anything other than media inserted or removed ends
            // here.
            var notifyInfos = new NativeMethods.NotifyInfos((NativeMethods.SHCNE) (int) lParam);
            if (notifyInfos.Notification != NativeMethods.SHCNE.SHCNE_MEDIAINSERTED &&
                notifyInfos.Notification != NativeMethods.SHCNE.SHCNE_MEDIAREMOVED)
                return;

            // wParam points to a pair of item IDs; only the first is turned into a path.
            var structure = (NativeMethods.SHNOTIFYSTRUCT) Marshal.PtrToStructure(wParam, typeof(NativeMethods.SHNOTIFYSTRUCT));

            var builder = new string('\0', NativeMethods.MAX_PATH);
            // The path is written into a buffer of MAX_PATH nulls, and the trailing nulls are
            // trimmed. If the call fails, the result is an empty string, which stops processing.
            builder = NativeMethods.SHGetPathFromIDList(structure.dwItem1, builder)
                ? builder.ToString().TrimEnd('\0')
                : "";
            if (string.IsNullOrEmpty(builder))
                return;

            // filter parent drive folder for CD/DVD
            // see:  http://stackoverflow.com/questions/2725449/why-is-this-removable-drives-message-received-four-times-in-c-sharp

            try
            {
                // CD-ROM drives are dropped here. If DriveInfo throws, the exception is only
                // traced and the event is still raised.
                var driveInfo = new DriveInfo(builder);
                if (driveInfo != null && driveInfo.DriveType == System.IO.DriveType.CDRom)
                    return;
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
            }

            // A trailing separator is cut off: "E:\" becomes "E:", and "E:\Photos\" becomes
            // "E:\Photos".
            if (builder.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                builder = builder.Remove(builder.LastIndexOf(Path.DirectorySeparatorChar));

            // IsOffline is true unless the event was a media insertion.
            var args = new DeviceChangedEventArgs
            {
                DeviceName = builder, IsOffline = notifyInfos.Notification != NativeMethods.SHCNE.SHCNE_MEDIAINSERTED
            };

            if (DeviceChanged != null)
                DeviceChanged(null, args);
        }

        /// <summary>
        /// Raised on the window's thread with a null sender.
        /// </summary>
        public static event EventHandler<DeviceChangedEventArgs> DeviceChanged;

        /// <summary>
        /// Raised with a null sender; for volume and interface queries, the handler's IsDenied
        /// decides the answer to the removal request.
        /// </summary>
        public static event EventHandler<QueryDeviceRemoveEventArgs> QueryDeviceRemove;
    }
}
