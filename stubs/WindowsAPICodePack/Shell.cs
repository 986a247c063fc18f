// Stand-in for Microsoft.WindowsAPICodePack.Shell (not served by any registry), written from
// src's callers (Helper/WindowsLibraryHelper.cs). It reaches no Windows shell, so it reports
// Windows Libraries as unsupported on every platform; src then takes its no-library paths. The
// shell objects below are never made, they only give src's code its types.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public enum DisplayNameType
    {
        FileSystemPath,
        Url,
    }

    public enum LibraryFolderType
    {
        Music,
        Pictures,
        Videos,
    }

    public abstract class ShellObject
    {
        internal ShellObject()
        {
        }

        public string Name { get; internal set; }

        public string ParsingName { get; internal set; }

        public bool IsFileSystemObject { get; internal set; }

        public string GetDisplayName(DisplayNameType displayNameType)
        {
            throw new PlatformNotSupportedException();
        }
    }

    public class ShellFileSystemFolder : ShellObject
    {
        internal ShellFileSystemFolder()
        {
        }
    }

    public class NonFileSystemKnownFolder : ShellObject, IEnumerable<ShellObject>
    {
        internal NonFileSystemKnownFolder()
        {
        }

        public string Path { get; internal set; }

        public IEnumerator<ShellObject> GetEnumerator()
        {
            return Enumerable.Empty<ShellObject>().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed class ShellLibrary : ShellObject, IEnumerable<ShellFileSystemFolder>
    {
        private ShellLibrary()
        {
        }

        /// <summary>False: this stand-in has no access to the Windows shell.</summary>
        public static bool IsPlatformSupported
        {
            get { return false; }
        }

        public static NonFileSystemKnownFolder LibrariesKnownFolder
        {
            get { throw new PlatformNotSupportedException("Windows Libraries are not supported."); }
        }

        public int Count
        {
            get { return 0; }
        }

        public LibraryFolderType LibraryType { get; private set; }

        public Guid LibraryTypeId { get; private set; }

        public string DefaultSaveFolder { get; private set; }

        public bool IsReadOnly { get; private set; }

        public bool IsPinnedToNavigationPane { get; private set; }

        public IEnumerator<ShellFileSystemFolder> GetEnumerator()
        {
            return Enumerable.Empty<ShellFileSystemFolder>().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
