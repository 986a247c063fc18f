/*
 * Bundles the added, modified and deleted PlaceFile entities of one change for event handlers.
 * Each set is fixed at construction because the setters are private.
 */
using System;
using System.Collections.Generic;

namespace Ellemex.Framework.MediaLibrary
{
    public class PlaceFileChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Only this assembly can construct it. A lazy sequence is kept as is and is only read when
        /// a handler enumerates it.
        /// </summary>
        internal PlaceFileChangedEventArgs(IEnumerable<PlaceFile> addedPlaceFiles, IEnumerable<EntityWithModifications<PlaceFile>> modifiedPlaceFiles, IEnumerable<PlaceFile> deletedPlaceFiles) : base()
        {
            this.Added = addedPlaceFiles;
            this.Modified = modifiedPlaceFiles;
            this.Deleted = deletedPlaceFiles;
        }

        public IEnumerable<PlaceFile> Added { get; private set; }
        public IEnumerable<EntityWithModifications<PlaceFile>> Modified { get; private set; }
        public IEnumerable<PlaceFile> Deleted { get; private set; }
    }
}
