/*
 * Carries one batch of face changes to event handlers: faces added, faces modified together with
 * their modification details, and faces deleted, each set once at construction.
 */
namespace Ellemex.Framework.MediaLibrary
{
    using System;
    using System.Collections.Generic;

    public class FaceChangedEventArgs : EventArgs
    {
        public FaceChangedEventArgs(IEnumerable<Face> addedFaces, IEnumerable<EntityWithModifications<Face>> modifiedFaces, IEnumerable<Face> deletedFaces)
        {
            this.Added = addedFaces;
            this.Modified = modifiedFaces;
            this.Deleted = deletedFaces;
        }

        /// <summary>
        /// The setters are private, so handlers can read the collections but cannot replace them.
        /// </summary>
        public IEnumerable<Face> Added { get; private set; }

        public IEnumerable<EntityWithModifications<Face>> Modified { get; private set; }

        public IEnumerable<Face> Deleted { get; private set; }
    }
}
