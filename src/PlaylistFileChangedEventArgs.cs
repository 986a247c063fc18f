using System;
using System.Collections.Generic;

namespace Ellemex.Framework.MediaLibrary
{
    /// <summary>
    /// Reports added and deleted playlist files together; modified entries are not tracked.
    /// </summary>
    public class PlaylistFileChangedEventArgs : EventArgs
    {
        internal PlaylistFileChangedEventArgs(IEnumerable<PlaylistFile> addedPlaylistFiles, IEnumerable<PlaylistFile> deletedPlaylistFiles)
        {
            Added = addedPlaylistFiles;
            Deleted = deletedPlaylistFiles;
        }

        public IEnumerable<PlaylistFile> Added { get; private set; }
        public IEnumerable<PlaylistFile> Deleted { get; private set; }
    }
}
