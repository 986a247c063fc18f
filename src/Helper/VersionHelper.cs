namespace Ellemex.Framework.MediaLibrary.Helper {
  using System;
  using System.Text.RegularExpressions;

  /// <summary>
  /// Provides helper methods for version string.
  /// </summary>
  public static class VersionHelper {
    const string VersionStringPattern = @"^\d+(\.\d+){0,3}$";
    /// <summary>
    /// Determines if the system OS is Windows older than Vista.
    /// </summary>
    /// <returns>Returns true if the OS is Windows 2000, Windows XP or Windows Server 2003, false otherwise.</returns>
    public static bool IsBelowVista() {
      // Only the NT platform is compared; 6.0 is the Vista boundary, so 5.x counts as below Vista.
      var vistaVersion = new Version(6, 0); // for reference, Windows 7 is 6.1
      return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version < vistaVersion;
    }

    /// <summary>
    /// Parses a string to determine a version. The string must contain only numbers and dots.
    /// Maximum to be specified is xx.xx.xx.xx
    /// </summary>
    /// <param name="value"></param>
    /// <param name="version"></param>
    /// <returns></returns>
    public static bool TryParse(string value, out Version version) {
      // A null value makes Match throw ArgumentNullException, unlike Version.TryParse.
      Regex regex = new Regex(VersionStringPattern);
      if (regex.Match(value).Success) {
        // The regex check also rejects single numbers such as "5", which Version.TryParse rejects
        // anyway, so this returns false for them.
        return System.Version.TryParse(value, out version);
      }
      version = null;
      return false;      
    }
  }
}
