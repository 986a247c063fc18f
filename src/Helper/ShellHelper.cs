using System.Diagnostics.CodeAnalysis;
using Ellemex.Framework.MediaLibrary.Helper.ShellLib;

namespace Ellemex.Framework.MediaLibrary.Helper {
  using System;
  using System.Linq;
  using System.IO;
  using System.Runtime.InteropServices;
  using System.Text;
  using System.Collections.Generic;
  using System.Threading;
  using System.Diagnostics;

  /// <summary>
  /// Represents a helper class containing useful Windows shell methods.
  /// </summary>  
  internal static class ShellHelper {
    /// <summary>
    /// Created lazily and shared by all callers; reset only by CloseThread.
    /// </summary>
    private static ThreadWithDispatcher staThread;

    private static readonly object staThreadLock = new object();

    /// <summary>
    /// Returns a localized folder name given a path to a folder.
    /// </summary>
    /// <param name="folderPath">The folder path. It must be an absolute path.</param>
    /// <returns>The localized folder name.</returns>
    public static string GetLocalizedFolderName(string folderPath) {
      // Shell name lookups run on an STA thread; callers already on one run inline.
      if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA) {
        return RetrieveLocalizedFolderName(folderPath);
      }

      return STAThread.Invoke(() => RetrieveLocalizedFolderName(folderPath));
    }

    private static ThreadWithDispatcher STAThread {
      get {
        // Lazy creation is locked, so concurrent first calls share one thread.
        lock (staThreadLock) {
          if (staThread == null) {
            staThread = new BackgroundThreadWithDispatcher("ShellHelper.STA_thread", ApartmentState.STA);
          }
        }

        return staThread;
      }
    }

    /// <summary>
    /// Closes the shell helper instance. 
    /// </summary>
    /// <remarks>
    /// As the shell helper may create a thread, it needs to be closed and disposed.
    /// </remarks>
    public static void CloseThread() {
      if (ShellHelper.staThread != null) {
        ShellHelper.staThread.Close();
        ShellHelper.staThread = null;
      }
    }

    private static string RetrieveLocalizedFolderName(string folderPath) {
      // NOTE: This method instantiates multiple new class objects and thus puts a lot more pressure on the garbage collector
      IntPtr pidl = IntPtr.Zero;

      // Empty input is rejected with ArgumentNullException as well as null.
      if (string.IsNullOrEmpty(folderPath)) {
        throw new ArgumentNullException("folderPath");
      }

      try {     
        pidl = Environment.OSVersion.Platform == PlatformID.Win32NT ? ShellHelper.NativeMethods.ILCreateFromPath(folderPath) : IntPtr.Zero;
        if (pidl != IntPtr.Zero) {
          return GetDisplayNameFromPidl(pidl);
        }
        
        // When the shell cannot resolve the path (or there is no shell), the plain last segment is used instead, e.g.
        // "C:\Users\Music\" gives "Music".
        return Path.GetFileName(folderPath.TrimEnd(Path.DirectorySeparatorChar));
      }
      finally {
        if (pidl != IntPtr.Zero) {
          // The PIDL from ILCreateFromPath is allocated with the COM task allocator and must be
          // freed here on every path.
          Marshal.FreeCoTaskMem(pidl);
        }
      }
    }

    /// <summary>
    /// Builds a localized folder path.
    /// </summary>
    /// <param name="folderPath">Full path on which to localize path.</param>
    /// <returns>The localized path.</returns>
    /// <remarks>The returned path will use the seperator character used by your OS.</remarks>
    public static string GetLocalizedFolderPath(string folderPath) {
      var dir = new DirectoryInfo(folderPath);
      var sb = new StringBuilder(dir.Root.FullName);

      var folders = new List<string>();
      // Walks from the leaf up to the root, so names are collected in reverse order.
      while (dir != null && dir.FullName != dir.Root.FullName) {
        folders.Add(GetLocalizedFolderName(dir.FullName));
        dir = dir.Parent;
      }

      // Reverses the collected names; "C:\Users\Me" becomes "C:\" plus the localized "Users", a
      // separator, and the localized "Me", with no trailing separator.
      for (int i = folders.Count - 1; i >= 0; i--) {
        sb.Append(folders[i]);

        if (i > 0) {
          sb.Append(Path.DirectorySeparatorChar);
        }
      }

      return sb.ToString();
    }

    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes"), SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", Justification = "Result is of no use", MessageId = "Ellemex.Framework.MediaLibrary.Helper.ShellLib.IShellFolder.GetDisplayNameOf(System.IntPtr,System.UInt32,Ellemex.Framework.MediaLibrary.Helper.ShellLib.ShellApi+STRRET@)"), SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", Justification = "Result is of no use", MessageId = "Ellemex.Framework.MediaLibrary.Helper.ShellLib.ShellApi.StrRetToBSTR(Ellemex.Framework.MediaLibrary.Helper.ShellLib.ShellApi+STRRET@,System.IntPtr,System.String@)"), SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", Justification = "Result is of no use", MessageId = "Ellemex.Framework.MediaLibrary.Helper.ShellLib.ShellApi.SHBindToParent(System.IntPtr,System.Guid,System.IntPtr@,System.IntPtr@)")]
    private static string GetDisplayNameFromPidl(IntPtr pidl) {
      string name = string.Empty;
      IShellFolder shellFolder = null;

      try {
        IntPtr relativePidl = IntPtr.Zero;
        IntPtr ppv;

        // This could throw for some un-indexed OS folders on some computers, such as Vista/7's "Backup in progress" folder 
        ShellApi.SHBindToParent(pidl, ShellGuids.IID_IShellFolder, out ppv, ref relativePidl);
        shellFolder = (IShellFolder)Marshal.GetTypedObjectForIUnknown(ppv, typeof(IShellFolder));
        Marshal.Release(ppv);
        ShellApi.STRRET stringret;
        shellFolder.GetDisplayNameOf(relativePidl, 0, out stringret);
        ShellApi.StrRetToBSTR(ref stringret, relativePidl, out name);
      }
      catch (Exception ex) {
        // Errors are logged and an empty name is returned, so the caller gets an empty segment
        // rather than the raw folder name.
        MHStackTrace.Instance.Trace(ex);
      }
      finally {
        if (shellFolder != null) {
          Marshal.ReleaseComObject(shellFolder);
        }
      }

      return name;
    }

    private static class NativeMethods {
      /// <summary>
      /// Creates a PIDL from a given path.
      /// </summary>
      /// <param name="path"></param>
      /// <returns></returns>
      [DllImport("shell32.dll", EntryPoint = "ILCreateFromPathW", CharSet = CharSet.Unicode)]
      public static extern IntPtr ILCreateFromPath([MarshalAs(UnmanagedType.LPWStr), In] string path);
    }      
  }
}
