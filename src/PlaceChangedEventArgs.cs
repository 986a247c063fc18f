/*
 * Bundles the added, modified and deleted Place entities of one change for event handlers.
 * Modified entities arrive wrapped in EntityWithModifications.
 */
using System;
using System.Collections.Generic;

namespace Ellemex.Framework.MediaLibrary
{
    public class PlaceChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Internal, so only code in this assembly can create it. Sequences are stored by reference
        /// and not enumerated here.
        /// </summary>
        internal PlaceChangedEventArgs(IEnumerable<Place> addedPlaces, IEnumerable<EntityWithModifications<Place>> modifiedPlaces, IEnumerable<Place> deletedPlaces) : base()
        {
            this.Added = addedPlaces;
            this.Modified = modifiedPlaces;
            this.Deleted = deletedPlaces;
        }

        public IEnumerable<Place> Added { get; private set; }
        public IEnumerable<EntityWithModifications<Place>> Modified { get; private set; }
        public IEnumerable<Place> Deleted { get; private set; }
    }
}
