/*
 * Holds the outcome of comparing indexed folders as four separate groups: new, removed, superseded
 * and changed. HasChanges folds those groups into a single flag.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Ellemex.Framework.MediaLibrary.FolderManagement
{
    public class SupersedeDetectionResult
    {
        public ICollection<IndexedFolder> NewFolders { get; private set; }
        public ICollection<IndexedFolder> RemovedFolders { get; private set; }
        public ICollection<IndexedFolder> SupersededFolders { get; private set; }
        public ICollection<IndexedFolder> ChangedFolders { get; private set; }

        /// <summary>
        /// All four groups start as empty collections, so HasChanges starts out false.
        /// </summary>
        public SupersedeDetectionResult()
            : this(new Collection<IndexedFolder>(), new Collection<IndexedFolder>(), new Collection<IndexedFolder>(),
                   new Collection<IndexedFolder>())
        {
        }

        /// <summary>
        /// The parameter order, with removed first and new second, differs from the property order.
        /// Callers that pass the wrong order swap the new and removed groups without any error.
        /// </summary>
        public SupersedeDetectionResult(
            IEnumerable<IndexedFolder> removedFolders,
            IEnumerable<IndexedFolder> newFolders,
            IEnumerable<IndexedFolder> supersededFolders,
            IEnumerable<IndexedFolder> changedFolders)
        {
            // Each sequence is copied into its own List, so later changes to the caller's
            // sequences do not reach this result. A null argument makes the List constructor
            // throw.
            NewFolders = new List<IndexedFolder>(newFolders);
            RemovedFolders = new List<IndexedFolder>(removedFolders);
            SupersededFolders = new List<IndexedFolder>(supersededFolders);
            ChangedFolders = new List<IndexedFolder>(changedFolders);
        }

        public bool HasChanges {
            // This is true if at least one of the four groups holds an item. For example, a single
            // changed folder with no new, removed or superseded folders still gives true.
            get { return NewFolders.Any() || RemovedFolders.Any() || SupersededFolders.Any() || ChangedFolders.Any(); }
        }

    }
}
