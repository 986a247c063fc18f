/*
 * Reads the user's Windows libraries through the Windows API Code Pack shell library API.
 * ShellLibraries walks the libraries known folder and keeps only ShellLibrary items;
 * AllLibraryFolders, WindowsLibraryFolders and Dump all build on it. GetLibraryFolders turns each
 * file-system member of a library into an absolute Uri taken from its Url display name. Shell
 * exceptions are passed to MHStackTrace.Instance.Trace, after which the member returns null or
 * whatever it had collected so far. Where libraries are unsupported, the members return null or a
 * fixed notice.
 */
namespace Ellemex.Framework.MediaLibrary.Helper {
  using System.Diagnostics.CodeAnalysis;
  using System;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.Linq;

  using Microsoft.WindowsAPICodePack.Shell;

  /// <summary>
  /// Represents helper methods and properties for the library.
  /// </summary>
  public static class WindowsLibraryHelper {
    /// <summary>
    /// Gets a value which indicates whether the Windows libraries are supported.
    /// </summary>
    public static bool AreLibrariesSupported {
      get {
        return ShellLibrary.IsPlatformSupported;
      }
    }
    /// <summary>
    /// Gets all library folders of the user.
    /// </summary>
    public static IEnumerable<Uri> AllLibraryFolders {
      get {
        // Returns null rather than an empty sequence on unsupported platforms, so callers must
        // null-check before enumerating.
        if (!ShellLibrary.IsPlatformSupported) {
          return null;
        }

        List<Uri> list = new List<Uri>(); 

        // ShellLibraries returns null after an error, which this loop takes as no libraries.
        foreach (ShellLibrary lib in ShellLibraries ?? Enumerable.Empty<ShellLibrary>()) {
          list.AddRange(WindowsLibraryHelper.GetLibraryFolders(lib));
        }

        // Distinct compares Uri values, so a folder that belongs to two libraries is listed once.
        return list.Distinct(); ;
      }
    }

    /// <summary>
    /// Gets the folders members of a given library.
    /// </summary>
    /// <param name="library"></param>
    /// <returns></returns>
    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
    public static IEnumerable<Uri> GetLibraryFolders(ShellLibrary library) {
      var folders = new Collection<Uri>();

      if (library == null) {
        // Do nothing 
        return folders;
      }

      // Non-file-system members are skipped without being traced.
      foreach (var folder in library) {
        if (folder.IsFileSystemObject) {
          try {
            Uri uri = null;
            string uriString = null;
            uriString = folder.GetDisplayName(DisplayNameType.Url);
            if (!string.IsNullOrEmpty(uriString) && Uri.TryCreate(uriString, UriKind.Absolute, out uri)) {
              folders.Add(uri);
            }
          }
          catch (Exception ex) {
            // A failure on one folder skips only that folder, and the loop carries on with the
            // rest.
            MHStackTrace.Instance.Trace(ex);
          }
        }
      }

      return folders;
    }

    /// <summary>
    /// Gets the Windows libraries known folder.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
    public static NonFileSystemKnownFolder LibrariesKnownFolder {
      get {
        try {
          if (ShellLibrary.IsPlatformSupported) {
            // The as cast gives null if the known folder is of another type, the same result as an
            // unsupported platform.
            return ShellLibrary.LibrariesKnownFolder as NonFileSystemKnownFolder;
          }
          return null;
        }
        catch (Exception ex) {
          MHStackTrace.Instance.Trace(ex);
          return null;
        }
      }
    }


    /// <summary>
    /// Gets the currently active Windows libraries.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
    public static IEnumerable<ShellLibrary> ShellLibraries {
      get {
        try {
          if (ShellLibrary.IsPlatformSupported) {
            var list = new List<ShellLibrary>();

            // The list is filled eagerly, so errors raised while enumerating the known folder are
            // caught here and not in the caller's loop.
            foreach (ShellObject lib in ShellLibrary.LibrariesKnownFolder) {
              var sLib = lib as ShellLibrary;

              if (sLib != null) {
                list.Add(sLib);
              }
            }

            return list;
          }
          return null;
        }
        catch (Exception ex) {
          MHStackTrace.Instance.Trace(ex);
          return null;
        }
      }
    }

    /// <summary>
    /// Gets all folders of the music, pictures and videos Windows libraries.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
    public static IEnumerable<string> WindowsLibraryFolders {
      get {
        var list = new List<string>();
        try {
          var lms = ShellLibraries;
          if (lms != null) {
            foreach (var lm in lms) {
              // Libraries with no members are skipped before LibraryType is read.
              if (lm.Count >= 1) {
                // The inner try keeps a failure in one library from discarding folders already
                // gathered from the others.
                try {
                  switch (lm.LibraryType) {
                    case LibraryFolderType.Music:
                    case LibraryFolderType.Pictures:
                    case LibraryFolderType.Videos: 
                      // Only music, pictures and videos libraries contribute; other types fall
                      // through the switch. LocalPath turns each file Uri into a local path
                      // string.
                      list.AddRange(WindowsLibraryHelper.GetLibraryFolders(lm).Select(uri => uri.LocalPath));
                      break;
                  }
                }
                catch (Exception ex) {
                  MHStackTrace.Instance.Trace(ex);
                }
              }
            }
          }
        }
        catch (Exception ex) {
          MHStackTrace.Instance.Trace(ex);
        }

        // Default string equality is ordinal and case-sensitive, so "C:\Music" and "c:\music"
        // would both remain.
        return list.Distinct();
      }
    }

    /// <summary>
    /// Gets a string describing the Windows libraries and their folders.
    /// </summary>
    public static string Dump {
      get {
        if (!ShellLibrary.IsPlatformSupported) {
          return "--- Windows libraries are not supported on this OS ---\n\n";
        }

        string str = "--- Windows libraries ---\n\n";
        // No libraries are listed if ShellLibraries returned null after an internal error.
        foreach (ShellLibrary lib in ShellLibraries ?? Enumerable.Empty<ShellLibrary>()) {
          str = str + "Name[" + lib.Name + "]\n";
          str = str + " +-- ParsingName[" + lib.ParsingName + "]\n";
          str = str + " +-- IsReadOnly[" + lib.IsReadOnly + "] (i.e. opened in read-only mode)\n";
          str = str + " +-- IsPinnedToNavigationPane[" + lib.IsPinnedToNavigationPane + "]\n";

          // Type, default save folder and the folder list are written only for libraries that have
          // at least one member.
          if (lib.Count > 0) {
            str = str + " +-- LibraryType[" + lib.LibraryType + "]\n";
            str = str + " +-- LibraryTypeId[" + lib.LibraryTypeId + "]\n";
            str = str + " +-- DefaultSaveFolder[" + lib.DefaultSaveFolder + "]\n";
            str = str + " +-- Folders\n";

            foreach (ShellFileSystemFolder folder in lib) {
              str = str + "      +-- Name[" + folder.Name + "]\n";
              str = str + "           +-- IsFileSystemObject[" + folder.IsFileSystemObject + "]\n";
              // Path and Url display names are requested only for file-system folders; other
              // folders show just their name and flag.
              if (folder.IsFileSystemObject) {
                str = str + "           +-- FileSystemPath[" + folder.GetDisplayName(DisplayNameType.FileSystemPath) + "]\n";
                str = str + "           +-- Url[" + folder.GetDisplayName(DisplayNameType.Url) + "]\n";
              }
            }
          }

          str = str + "\n";
        }

        return str;
      }
    }
  }
}
