/*
 * Describes a full-disk report and classifies its path by comparing only the path's first
 * character, upper-cased, with that of the system or local application data folder.
 */
using System;
using System.Globalization;

namespace Ellemex.Framework.MediaLibrary.Helper
{
    public class DiskFullEventArgs : EventArgs
    {
        private readonly string path;

        public string Path
        {
            get { return path; }
        }

        public bool IsSystem
        {
            // Example: path "d:\media\a.jpg" gives 'D' and a system folder on C gives 'C', so the
            // result is false. This and IsLocalApplicationData can both be true when the two
            // folders share a drive.
            get { return ((!String.IsNullOrEmpty(path)) && (GetDriveLetter(path) == GetDriveLetter(Environment.SpecialFolder.System))); }
        }

        public bool IsLocalApplicationData
        {
            get { return ((!String.IsNullOrEmpty(path)) && (GetDriveLetter(path) == GetDriveLetter(Environment.SpecialFolder.LocalApplicationData))); }
        }

        public bool IsUnknown
        {
            get { return (String.IsNullOrEmpty(path)); }
        }

        internal DiskFullEventArgs(string path)
        {
            this.path = path;
        }

        private static char GetDriveLetter(Environment.SpecialFolder folder)
        {
            string path = Environment.GetFolderPath(folder);
            if (!String.IsNullOrEmpty(path))
            {
                return (path.Substring(0, 1).ToUpper(CultureInfo.InvariantCulture)[0]);
            }

            // A space is returned when the folder path is empty. The properties test their own
            // path for emptiness before comparing.
            return (' ');
        }

        private static char GetDriveLetter(string path)
        {
            if (!String.IsNullOrEmpty(path))
            {
                return (path.Substring(0, 1).ToUpper(CultureInfo.InvariantCulture)[0]);
            }

            return (' ');
        }
    }
}
