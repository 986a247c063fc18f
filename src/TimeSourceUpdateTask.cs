using System;
using System.Collections.Generic;
using System.Linq;
using Ellemex.Framework.MediaLibrary.Helper;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Security.Cryptography;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Data.SqlClient;
using System.Data.SQLite;

namespace Ellemex.Framework.MediaLibrary {
    /// <summary>
    /// Task that updates the creation time source of the library files.
    /// </summary>
    public class TimeSourceUpdateTask : Ellemex.Framework.SmmBasics.Task {

        /// <summary>
        /// Highest file key already read; the query continues above it.
        /// </summary>
        private long startKey;
        /// <summary>
        /// Files read per chunk.
        /// </summary>
        private const int blockSize = 2048;
        private LibraryAdapter libraryAdapter;

        /// <summary>
        /// Constructs a TimeSourceUpdateTask
        /// </summary>
        /// <param name="adapter">The library adapter.</param>
        public TimeSourceUpdateTask(LibraryAdapter adapter)
            : base(TaskPriority.VeryLow) {
            libraryAdapter = adapter;
        }

        /// <summary>
        /// Order matters: index 0 is only used to detect movies, and indexes 1 and up map onto
        /// consecutive ItemCreateTimeSource values starting at ExifDateTimeOriginal.
        /// </summary>
        private static Ellemex.Framework.SmmContracts.IPropertyKey[] takenTimeKeys = new Ellemex.Framework.SmmContracts.IPropertyKey[] {
                            PropertyKeyFactory.Create(PredefinedPropertyKey.MediaObjectTakenTime),
                            PropertyKeyFactory.Create(PredefinedPropertyKey.OriginalDateTime),
                            PropertyKeyFactory.Create(PredefinedPropertyKey.DateTimeOriginal)};

        private static bool IsMp4File(string mimeType) {
            //Some firmware is sometime not correct for QuickTime movies.
            //In order to ensure good collection movies need to be skip.
            // Because Microsoft as done support for all version of quicktime, we cannot exclude movie whichever the fourcC MP42 or qt
            return mimeType.Contains("mp4") || mimeType.Contains("mpeg4");
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        protected override bool ProcessChunk()
        {
            try
            {
                //Get a list of files (blockSize) that start on startkey
                // in case the TimeSource has not yet been set
                var mediaObjectIds = new List<MediaObjectId>();
                var files = new List<File>();
                var chunkStartKey = startKey;
                libraryAdapter.Invoke(mediaLibrary =>
                {

                    var fileQuery = from file in mediaLibrary.Entities.File
                                    from folder in mediaLibrary.Entities.Folder
                                    where (file.ItemCreationTimeSource == (byte)ItemCreateTimeSource.None) &&
                                    (file.FKFolder == folder.PKFolder) && (file.PKFile > startKey)
                                    orderby file.PKFile
                                    select new { file, folder.MediaObjectFolderId };

                    // Only files whose source is still None are read, so files set by an earlier
                    // chunk are not read again.
                    var fileList = fileQuery.Take(blockSize).ToList();
                    bool isNamePlainInDatabase = LibraryAdapter.IsNamePlainInDatabase(libraryAdapter.SupportedFeatures);
                    foreach (var fileInfo in fileList)
                    {
                        try
                        {
                            // A file whose id cannot be built is left out of both lists, which
                            // keeps files and mediaObjectIds aligned by index.
                            var mediaObjectId = File.GetMediaObjectId(fileInfo.file, fileInfo.MediaObjectFolderId, isNamePlainInDatabase);
                            files.Add(fileInfo.file);
                            mediaObjectIds.Add(mediaObjectId);
                        }
                        catch (Exception e)
                        {
                            MHStackTrace.Instance.Trace(e);
                        }
                    }
                    if (fileList.Any())
                    {
                        // Advanced over every queried file, including ones that failed above, so
                        // they are not retried in this run.
                        startKey = fileList.Last().file.PKFile;
                    }


                }, System.Windows.Threading.DispatcherPriority.Normal);


				if (!mediaObjectIds.Any())
				{
					// False ends the task once no files are left; a chunk whose ids all failed
					// moves on to the next one.
					return startKey != chunkStartKey;
				}
				//Get the corresponding MediaMetadata
				var objectMds = libraryAdapter.GlobalMetadataProvider.GetManyMetadata(mediaObjectIds,
									takenTimeKeys, files.Select(f => f.FileModificationTime));



				// Update the timeStorageSource
				libraryAdapter.Invoke(mediaLibrary =>
				{
					for (int i = 0; i < files.Count; i++)
					{
						var file = files[i];
						// Relies on the metadata coming back in the same order as mediaObjectIds.
						var md = objectMds.ElementAt(i);
						if (md != null)
						{
							if (md.GeneralMetadata.HasProperty(takenTimeKeys[0]) && IsMp4File(md.GeneralMetadata.GetString(takenTimeKeys[0])))
							{
								// Such a file stays at None and gets no file system fallback
								// either.
								continue; //skip movie if there is no EXIF
							}
							for (var j = 1; j < takenTimeKeys.Length; j++)
							{
								if (md.GeneralMetadata.HasProperty(takenTimeKeys[j]) && md.GeneralMetadata.GetTimestamp(takenTimeKeys[j]) != DateTime.MinValue)
								{
									// For example j = 2 (DateTimeOriginal) gives ExifDateTimeOriginal + 1.
									file.ItemCreationTimeSource = (byte)(ItemCreateTimeSource.ExifDateTimeOriginal + j - 1);
									break;
								}
							}
						}
						if (file.ItemCreationTimeSource == (byte)ItemCreateTimeSource.None)
						{
							// The earlier of the two file system dates is used; on equal times the
							// modification time wins.
							if (file.FileCreationTime < file.FileModificationTime)
							{
								file.ItemCreationTimeSource = (byte)ItemCreateTimeSource.CreationTime;
							}
							else
							{
								file.ItemCreationTimeSource = (byte)ItemCreateTimeSource.ModificationTime;
							}
						}
					}
					mediaLibrary.Save(true);
				}, System.Windows.Threading.DispatcherPriority.Normal);
				return true;
			}
			catch (Exception e)
			{
				MHStackTrace.Instance.Trace(e);
				// Any failure ends the task; files left at None are picked up by a later run.
				return false;
			}
		}
    }
}
