using System.Runtime.InteropServices;
using System.Xml;
using System;
using System.Windows;
using System.IO;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;

namespace Ellemex.Framework.MediaLibrary.Helper {

  /// <summary>
  /// The writer is closed through the application Exit handler or Close instead of IDisposable.
  /// </summary>
  [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]  
  public class MHStackTrace {
    /// <summary>
    /// The trace writer to be used.
    /// </summary>
    readonly TextWriter writer;
    static private MHStackTrace instance = null;
    /// <summary>
    /// Gets the instance of stack trace writer.
    /// </summary>
    static public MHStackTrace Instance {
      get {
        // Lazy creation is not synchronized, and the first access requires Application.Current to
        // exist, otherwise a NullReferenceException is thrown before the instance is created.
        if (instance == null) {
          // Subscribed once, together with creation, so the log file is closed when the WPF
          // application exits.
          Application.Current.Exit += Application_Exit;

          instance = new MHStackTrace();
        }
        return instance;
      }
    }

    /// <summary>
    /// Occurs when applications exits.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]    
    static void Application_Exit(object sender, ExitEventArgs e) {
      if (instance != null && instance.writer != null) {
        try {
          // A second close after Close() was already called has no effect on a closed writer.
          instance.writer.Close();
        }
        catch (Exception ex) {
          System.Diagnostics.Trace.TraceError(ex.StackTrace);
        }
      }
    }

    /// <summary>
    /// Closes the trace log.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]    
    static public void Close() {
      if (instance != null && instance.writer != null) {
        try {
          instance.writer.Close();
        }
        catch (Exception ex) {
          System.Diagnostics.Trace.TraceError(ex.StackTrace);
        }
      }
    }
    /// <summary>
    /// Initializes a new instance of the <see cref="MHStackTrace"/> class.
    /// </summary>
    /// <remarks>
    /// This stack trace creates a directory MHLog in the default library folder and writes a file to that place 
    /// for each new startup.
    /// </remarks>
    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]    
    public MHStackTrace() {
      // Any failure leaves writer null; later trace calls then throw inside their own catch blocks
      // and only reach the diagnostics trace.
      try {
        string path = MediaLibrary.DefaultLibraryFolder;
        path = Path.Combine(path, "MHLog") + Path.DirectorySeparatorChar;

        if (!Directory.Exists(path)) {
          Directory.CreateDirectory(path);
        }
        // Cleanup runs before the new log is created, so the current session's file is never
        // subject to deletion.
        DeleteOldLog(path);
        // note: we cannot have a colon sign (:) in the file name!
        path = Path.Combine(path, (DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss", CultureInfo.CurrentCulture) + ".log"));
        writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write));
      }
      catch (Exception ex) {
        System.Diagnostics.Trace.TraceError(ex.StackTrace);
      }
    }

    /// <summary>
    /// Deletes old stacktrace/logfile.
    /// </summary>
    /// <param name="filePath"></param>
    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]    
    public void DeleteOldLog(string filePath) {
      if (filePath != null) {
        try {
          // The fixed "LogName.log" file serves as a marker, and its creation time gates the
          // cleanup, so the folder is scanned at most once every 15 days.
          string fullfile = filePath + "LogName.log";

          if (System.IO.File.Exists(fullfile)) {
            DateTime created = System.IO.File.GetCreationTime(fullfile);
            TimeSpan ts = new TimeSpan(15, 0, 0, 0, 0);
            
            // Once the marker is 15 days old, every file created at least 15 days ago is deleted
            // and the marker is recreated, restarting the period.
            if (DateTime.Now - created >= ts) {              
              System.IO.File.Delete(fullfile);
              DirectoryInfo dir = new DirectoryInfo(filePath);
              foreach (FileInfo file in dir.EnumerateFiles()) {
                if (DateTime.Now - file.CreationTime >= ts) {
                  System.IO.File.Delete(file.FullName);
                }
              }

              // FileMode.Create on the deleted marker gives it a fresh creation time, which starts
              // the next 15-day window.
              var fs = new FileStream(fullfile, FileMode.Create, FileAccess.Write);
              StreamWriter sw = new StreamWriter(fs);
              sw.Close();          
            }
          }
          else { // no file, create new one
            var fs = new FileStream(fullfile, FileMode.Create, FileAccess.Write);
            StreamWriter sw = new StreamWriter(fs);
            sw.Close();
          }
        }
        catch (Exception ex) {
          System.Diagnostics.Trace.TraceError(ex.StackTrace);
        }
      }
    }

    /// <summary>
    /// Adds an information line and a stack trace to the log file.
    /// </summary>
    /// <param name="message"></param>
    /// <param name="stack"></param>
    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]    
    public void TraceInformation(string message, string stack) {
      try {
        // Entries start with a timestamp and tabs; blank lines separate one entry from the next.
        writer.Write(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss\t\t", CultureInfo.CurrentCulture));
        writer.WriteLine(message);
        writer.WriteLine(stack);
        writer.WriteLine();

        writer.Flush();
      }
      catch (Exception ex) {
        System.Diagnostics.Trace.TraceError(ex.StackTrace);
      }
    }

    /// <summary>
    /// Adds an exception to the log.
    /// </summary>
    /// <param name="ex"></param>
    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]    
    public void Trace(Exception ex) {
      if (ex == null) {
        return;
      }

      try {
        writer.Write(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss\t\t", CultureInfo.CurrentCulture));
        writer.WriteLine(ex.Message);
        writer.WriteLine(ex.StackTrace);
        writer.WriteLine();

        writer.Flush();
      }
      catch (Exception e) {
        System.Diagnostics.Trace.TraceError(e.StackTrace);
      }
      
      // When the flag is on, exception types outside this list escalate to an
      // InvalidOperationException thrown to the caller of Trace, even after logging.
      if (ShowStackTraceDialog) {
        // Exception types which are ignored
        if ((ex is COMException) || (ex is IOException) || (ex is ArgumentException) || (ex is PathTooLongException) || 
            (ex is System.NotImplementedException) || (ex is WebException) || (ex is XmlException) || (ex is UnauthorizedAccessException) || (ex is UriFormatException)) {
          return;
        }
        throw new InvalidOperationException("not blocked");
      }
    }

    /// <summary>
    /// Gets or sets a value indicating whether to show the exception dialog.
    /// </summary>
    static public bool ShowStackTraceDialog {
      get {
        return showStackTraceDialog;
      }
      set {
        if (showStackTraceDialog != value) {
          showStackTraceDialog = value;
        }
      }
    }
    /// <summary>
    /// Traces a message to the log.
    /// </summary>
    /// <param name="strFormat">The message format.</param>
    /// <param name="args">The message parameters.</param>
    [SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "System.String.Insert(System.Int32,System.String)")]
    [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "str")]
    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]    
    public void TraceMessage(string strFormat, params object[] args) {      
      try {
        string str = string.Format(CultureInfo.CurrentCulture, strFormat, args);
        // The timestamp is prefixed after formatting, so braces in the timestamp cannot disturb
        // the format string.
        str = str.Insert(0, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss => ", CultureInfo.CurrentCulture));
        writer.WriteLine(str);
        writer.Flush();
      }
      catch (Exception ex) {
        System.Diagnostics.Trace.TraceError(ex.StackTrace);
      }
    }


    /// <summary>
    /// Backing field of the information to show the exception dialog.
    /// </summary>
    static bool showStackTraceDialog = false;
  }
}
