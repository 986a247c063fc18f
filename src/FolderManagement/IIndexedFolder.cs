using System.Collections.Generic;
using Ellemex.Framework.SmmContracts.MediaLibrary;

namespace Ellemex.Framework.MediaLibrary.FolderManagement
{
    /// <summary>
    /// Interface used for folders managed by CDO.
    /// </summary>
    public interface IIndexedFolder
    {
        /// <summary>
        /// Kinds of medias which are scanned in the folder,
        /// </summary>
        /// For Internal Source, if it's empty enumerable, it could be everything.
        /// For Cloud Source, While indexing, we need to know how the certain folder needs to be handled.
        /// Like if folder has only picture, syncing deepth = 5, indexing deepth = 5
        ///      if folder has picture and music, syncing deepth = folder itself, indexing deapth = 5 (Wider for music!!)
        /// At normal reconciling stage, those info is needed to avoid unexcepted information to be dropped.
        IEnumerable<MediaKind> ScannedMediaKinds { get; }

        /// <summary>
        /// Describes where the folder is located at.
        /// </summary>
        Drive Drive { get; }
    }
}
