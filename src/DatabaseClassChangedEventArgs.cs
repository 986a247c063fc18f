using System;
using System.Collections.Generic;

namespace Ellemex.Framework.MediaLibrary
{
    /// <summary>
    /// An EventArgs-derived class that holds T-elements that have been 
    /// added, changed, or deleted in the database as IEnumerables.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class DatabaseClassChangedEventArgs<T> : EventArgs
        where T : class
    {
        /// <summary>[Internal method]
        /// Constructor.
        /// </summary>
        /// <param name="mods"></param>
        internal DatabaseClassChangedEventArgs(Modifications<T> mods)
        {
            // Holds the same collection references as the mods object, so later changes to mods
            // can show through these properties.
            Added = mods.Added;
            Modified = mods.Modified;
            Deleted = mods.Deleted;
        }

        /// <summary>
        /// Gets an IEnumerable with the added T-elements.
        /// </summary>
        public IEnumerable<T> Added { get; private set; }

        /// <summary>
        /// Gets an IEnumerable with the modified T-elements.
        /// </summary>
        public IEnumerable<T> Modified { get; private set; }

        /// <summary>
        /// Gets an IEnumerable with the deleted T-elements.
        /// </summary>
        public IEnumerable<T> Deleted { get; private set; }
    }
}
