/*
 * Two plain data holders. One pairs a File with an array of primary keys, optional tag names and
 * an enumerator. The other bundles a start key, a maximum key and a task scheduler.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data.Entity.Core.Objects.DataClasses;
using System.Windows;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;

namespace Ellemex.Framework.MediaLibrary {
    class FileKeyList {
        public FileKeyList(File file, int[] keyList) {
            this.File = file;
            PrimaryKeys = keyList;
        }
        public File File { get; set; }
        public int[] PrimaryKeys { get; set; }
        /// <summary>
        /// The constructor does not set this, so it stays null until a caller assigns it.
        /// </summary>
        public List<string> TagNames { get; set; }

        public IEnumerator tagKeysIt { get; set; }
    }

    class CreateTaskParameter {
        public CreateTaskParameter(long startKey, long maxKey, TaskScheduler scheduler) {
            StartKey = startKey;
            MaxKey = maxKey;
            Scheduler = scheduler;
        }
        /// <summary>
        /// StartKey and Scheduler are fixed at construction, while MaxKey can still be changed
        /// afterwards.
        /// </summary>
        public long StartKey { get; private set; }
        public long MaxKey { get; set; }
        public TaskScheduler Scheduler { get; private set; }
    }
}
