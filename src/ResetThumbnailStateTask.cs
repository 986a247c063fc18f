/*
 * Moves files whose stored thumbnail state is the outdated one to ExtractAsynchronously, a little
 * per call. Each ProcessChunk call runs the one step held in activeSubTask. QueryItems loads up to
 * queryChunkSize such files and hands over to UpdateMediaLibrary. UpdateMediaLibrary saves up to
 * saveChunkSize of them per call and hands back to QueryItems once the loaded batch is used up.
 * The task ends when a query finds no file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Ellemex.Framework.MediaLibrary.Extensions;
using Ellemex.Framework.MediaLibrary.Helper;
using Task = Ellemex.Framework.SmmBasics.Task;
using TaskPriority = Ellemex.Framework.SmmBasics.TaskPriority;

namespace Ellemex.Framework.MediaLibrary
{
    /// <summary>
    /// Task to reset the thumbnail state of files with outdated thumbnails.
    /// </summary>
    internal class ResetThumbnailStateTask : Task
    {
        private const int queryChunkSize = 1024;
        /// <summary>
        /// With 1024 files loaded, 32 calls each save 32 files, and the 33rd finds an empty chunk
        /// and queries again.
        /// </summary>
        private const int saveChunkSize = 32;
        private readonly MediaLibrary library;
        /// <summary>
        /// The step run by the next ProcessChunk call; null means nothing is left to do.
        /// </summary>
        private Action activeSubTask = null;
        /// <summary>
        /// Walks the files of the last query; UpdateMediaLibrary takes from it across calls, so it
        /// is state shared between the two steps.
        /// </summary>
        private IEnumerator<File> processEnumerator = null;

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public ResetThumbnailStateTask(MediaLibrary library)
              : base(TaskPriority.Low)
              {
                    try{
                        this.library = library;

                        // first subtask: query the adapter
                        activeSubTask = QueryItems;
                    }
                    catch (Exception ex){
                        MHStackTrace.Instance.Trace(ex);
                    }   
              }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        protected override bool ProcessChunk()
        {
            try{
                // do active sub task
                if (activeSubTask != null){
                    activeSubTask();
                }
            }
            catch (Exception ex){
                // A failed step is only traced; activeSubTask stays unchanged, so the same step
                // runs again on the next call.
                MHStackTrace.Instance.Trace(ex);
            }

            // False only once activeSubTask is null, which QueryItems sets when no outdated file
            // is left.
            return (activeSubTask != null);
        }

        /// <summary>
        /// Query some items whose thumbnail state is outdated.
        /// </summary>
        private void QueryItems()
        {
            List<File> fileList
                = library.Invoke(mediaLibrary => (from file in mediaLibrary.Entities.File
                    where file.ThumbnailStateInternal == (int)ThumbnailState.OutdatedThumbnailMediaLibraryState
                                                  select file).Take(queryChunkSize).ToList());

            if (fileList.Count == 0){
                // everything processed, exit!
                activeSubTask = null;
                return;
            }

            // dispose previous enumerator
            if (processEnumerator != null){
                processEnumerator.Dispose();
            }

            // remember enumerator
            processEnumerator = fileList.GetEnumerator();

            // next subtask: update problematic rows
            activeSubTask = UpdateMediaLibrary;
        }

        private void UpdateMediaLibrary()
        {
            IList<File> chunk = processEnumerator.Take(saveChunkSize);

            // everything processed?
            // query again
            if (!chunk.Any()){
                activeSubTask = QueryItems;
                return;
            }

            // Each chunk of at most 32 files is changed and saved inside one library.Invoke call.
            library.Invoke(mediaLibrary => {
                                    // reset thumbnail state
                                    foreach (File file in chunk){
                                        file.ThumbnailState = ThumbnailState.ExtractAsynchronously;
                                    }

                                    mediaLibrary.Save(true);
                               });
        }


        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing && processEnumerator != null){
                processEnumerator.Dispose();
                processEnumerator = null;
            }
        }

        public override string ToString()
        {
            // Shows the method name of the pending step, or ? once the task has finished.
            return "Smm.ResetThumbnailStateTask" + string.Format(System.Globalization.CultureInfo.CurrentCulture, " [{0}]", (activeSubTask != null ? activeSubTask.Method.Name : "?"));
        }
    }
}
