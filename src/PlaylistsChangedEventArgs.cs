/*
 * Carries the playlists added, modified and deleted in one report; the internal constructor keeps
 * the three sequences as given, and the private setters stop any later change.
 */
using System;
using System.Collections.Generic;

namespace Ellemex.Framework.MediaLibrary
{
    public class PlaylistsChangedEventArgs : EventArgs
    {
        internal PlaylistsChangedEventArgs(IEnumerable<Playlist> addedPlaylists, IEnumerable<Playlist> modifiedPlaylists, IEnumerable<Playlist> deletedPlaylists)
        {
            Added = addedPlaylists;
            Modified = modifiedPlaylists;
            Deleted = deletedPlaylists;
        }

        public IEnumerable<Playlist> Added { get; private set; }
        public IEnumerable<Playlist> Modified { get; private set; }
        public IEnumerable<Playlist> Deleted { get; private set; }
    }
}
