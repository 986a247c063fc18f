/*
 * Keeps one SQLite-backed Entity Framework context per library instance and serves as the hub
 * through which the rest of the media library reads, writes and reports database changes. The
 * constructor builds the database path and opens the context. It runs the versioned SQL upgrade
 * scripts under a machine-wide mutex, registers the context for the creating thread, and then
 * checks drive connectivity on pool threads, applying each drive update it finds back on the
 * Dispatcher thread. Save results come back through the Report methods, which raise typed events
 * and call weak per-file listeners. The Invoke and BeginInvoke overloads let other threads run
 * work on the owning thread, because ActiveContext and VerifyAccess reject calls from threads
 * without a registered context.
 */
namespace Ellemex.Framework.MediaLibrary
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Entity.Core;
    using System.Data.Common;
    using System.Data.Entity.Core.EntityClient;
    using System.Data.Entity.Core.Objects;
    using System.Data.SQLite;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Text;
    using System.Threading;
    using System.Windows;
    using System.Windows.Threading;
    using Ellemex.Framework.MediaLibrary.FolderManagement;
    using Ellemex.Framework.MediaLibrary.Helper;
    using Ellemex.Framework.MediaLibrary.Properties;
    using Ellemex.Framework.SmmBasics;
    using Ellemex.Framework.SmmBasics.Extensions;
    using Ellemex.Framework.SmmContracts;
    using Ellemex.Framework.SmmContracts.MediaLibrary;

    [SuppressMessage("Microsoft.Naming", "CA1724:TypeNamesShouldNotMatchNamespaces", Justification = "Keep for compatibility")]
    [SuppressMessage("Microsoft.Maintainability", "CA1506")]
    public class MediaLibrary : DispatcherObject, IDisposable
    {
        /// <summary>
        /// Entity Framework connection string for the SQLite provider. BuildConnectionString fills
        /// {0} with the database file path, and because the path sits inside a single-quoted
        /// provider string, any single quote in it has to be doubled first.
        /// </summary>
        private const string ConnectionStringTemplate = "metadata=res://*/MediaLibrary.csdl|res://*/MediaLibrary.ssdl|res://*/MediaLibrary.msl;provider=System.Data.SQLite;provider connection string='data source=\"{0}\";cache size=16000'";

        /// <summary>
        /// Lower-case names of the MediaKind values, for example MediaKind.Picture becomes
        /// "picture", computed once with the invariant culture so the text does not depend on the
        /// current locale.
        /// </summary>
        public static readonly string MediaKindPictureString = MediaKind.Picture.ToString().ToLowerInvariant();

        public static readonly string MediaKindMusicString = MediaKind.Music.ToString().ToLowerInvariant();

        public static readonly string MediaKindVideoString = MediaKind.Video.ToString().ToLowerInvariant();

        /// <summary>
        /// Prefix shared by the database file name (prefix + ".1.db") and by every storage root
        /// folder built in BuildFileStorageRootFolder.
        /// </summary>
        protected string FileNamePrefix
        {
            get { return fileNamePrefix; }
        }

        /// <summary>
        /// Initialized from the constructor argument; it is not read anywhere in this class.
        /// </summary>
        public bool ReportImmediately { get; set; }

        /// <summary>
        /// Ordered list of schema steps. UpgradeDatabase runs every entry whose Version is above
        /// the stored version, in ascending order: first the embedded SQL script, then the optional
        /// CustomSetupAction. EndVersion takes the last entry, while RequiredDataStoreSchemeVersion
        /// takes the highest one, so a new step must be appended at the end with a higher version
        /// and a matching embedded resource. Example: a database at 1.22 runs the 1.23, 1.24 and
        /// 2.0 entries, in that order.
        /// </summary>
        private static readonly List<DatabaseVersion> databaseVersions = new List<DatabaseVersion>
        {
            new DatabaseVersion
            {
                // The 1.0 entry's custom action is the empty SampleCustomSetupAction, so a new
                // database gets only the script at this step.
                SetupScriptResource = "Ellemex.Framework.MediaLibrary.Resources.Scripts.DBScheme1.sql",
                CustomSetupAction = SampleCustomSetupAction,
                Version = new Version(1, 0)
            },
            new DatabaseVersion
            {
                SetupScriptResource = "Ellemex.Framework.MediaLibrary.Resources.Scripts.DBScheme1.1.sql",
                Version = new Version(1, 1)
            },
            new DatabaseVersion
            {
                SetupScriptResource = "Ellemex.Framework.MediaLibrary.Resources.Scripts.DBScheme1.2.sql",
                Version = new Version(1, 2)
            },
            new DatabaseVersion
            {
                SetupScriptResource = "Ellemex.Framework.MediaLibrary.Resources.Scripts.DBScheme1.3.sql",
                Version = new Version(1, 3)
            },
            new DatabaseVersion
            {
                SetupScriptResource = "Ellemex.Framework.MediaLibrary.Resources.Scripts.DBScheme1.4.sql",
                Version = new Version(1, 4)
            },
            new DatabaseVersion
            {
                SetupScriptResource = "Ellemex.Framework.MediaLibrary.Resources.Scripts.DBScheme1.5.sql",
                Version = new Version(1, 5)
            },
            new DatabaseVersion
            {
                SetupScriptResource = "Ellemex.Framework.MediaLibrary.Resources.Scripts.DBScheme1.6.sql",
                Version = new Version(1, 6)
            },
            new DatabaseVersion
            {
                SetupScriptResource = "Ellemex.Framework.MediaLibrary.Resources.Scripts.DBScheme1.7.sql",
                Version = new Version(1, 7)
            },
            new DatabaseVersion
            {
                SetupScriptResource = "Ellemex.Framework.MediaLibrary.Resources.Scripts.DBScheme1.8.sql",
                Version = new Version(1, 8)
            },
            new DatabaseVersion
            {
                SetupScriptResource = "Ellemex.Framework.MediaLibrary.Resources.Scripts.DBScheme1.9.sql",
                Version = new Version(1, 9)
            },
            new DatabaseVersion
            {
                SetupScriptResource = "Ellemex.Framework.MediaLibrary.Resources.Scripts.DBScheme1.10.sql",
                Version = new Version(1, 10)
            },
            new DatabaseVersion
            {
                SetupScriptResource = "Ellemex.Framework.MediaLibrary.Resources.Scripts.DBScheme1.11.sql",
                Version = new Version(1, 11)
            },
            new DatabaseVersion
            {
                SetupScriptResource = "Ellemex.Framework.MediaLibrary.Resources.Scripts.DBScheme1.12.sql",
                Version = new Version(1, 12)
            },
            new DatabaseVersion
            {
                SetupScriptResource = "Ellemex.Framework.MediaLibrary.Resources.Scripts.DBScheme1.13.sql",
                Version = new Version(1, 13)
            },
            new DatabaseVersion
            {
                SetupScriptResource = "Ellemex.Framework.MediaLibrary.Resources.Scripts.DBScheme1.14.sql",
                CustomSetupAction = CustomSetupAction_1_14,
                Version = new Version(1, 14)
            },
            new DatabaseVersion
            {
                SetupScriptResource = "Ellemex.Framework.MediaLibrary.Resources.Scripts.DBScheme1.15.sql",
                CustomSetupAction = CustomSetupAction_1_15,
                Version = new Version(1, 15)
            },
            new DatabaseVersion
            {
                SetupScriptResource = "Ellemex.Framework.MediaLibrary.Resources.Scripts.DBScheme1.16.sql",
                Version = new Version(1, 16)
            },
            new DatabaseVersion
            {
                SetupScriptResource = "Ellemex.Framework.MediaLibrary.Resources.Scripts.DBScheme1.17.sql",
                Version = new Version(1, 17)
            },
            new DatabaseVersion
            {
                SetupScriptResource = "Ellemex.Framework.MediaLibrary.Resources.Scripts.DBScheme1.18.sql",
                Version = new Version(1, 18)
            },
            new DatabaseVersion
            {
                SetupScriptResource = "Ellemex.Framework.MediaLibrary.Resources.Scripts.DBScheme1.19.sql",
                Version = new Version(1, 19)
            },
            new DatabaseVersion
            {
                SetupScriptResource = "Ellemex.Framework.MediaLibrary.Resources.Scripts.DBScheme1.20.sql",
                Version = new Version(1, 20)
            },
            new DatabaseVersion
            {
                SetupScriptResource = "Ellemex.Framework.MediaLibrary.Resources.Scripts.DBScheme1.21.sql",
                Version = new Version(1, 21)
            },
            new DatabaseVersion
            {
                SetupScriptResource = "Ellemex.Framework.MediaLibrary.Resources.Scripts.DBScheme1.22.sql",
                Version = new Version(1, 22)
            },
            new DatabaseVersion
            {
                SetupScriptResource = "Ellemex.Framework.MediaLibrary.Resources.Scripts.DBScheme1.23.sql",
                Version = new Version(1, 23)
            },
            new DatabaseVersion
            {
                SetupScriptResource = "Ellemex.Framework.MediaLibrary.Resources.Scripts.DBScheme1.24.sql",
                Version = new Version(1, 24)
            },
            new DatabaseVersion
            {
                SetupScriptResource = "Ellemex.Framework.MediaLibrary.Resources.Scripts.DBScheme2.0.sql",
                Version = new Version(2, 0)
            }
        };

        /// <summary>
        /// Per-file listeners keyed by PKFile. They are held as weak references so that registering
        /// does not keep a listener alive. Dead entries are pruned on add and on report, and both
        /// paths call VerifyAccess, so the dictionary is touched only on the owning thread.
        /// </summary>
        private readonly Dictionary<long, List<WeakReference>> changeNotificationTargets = new Dictionary<long, List<WeakReference>>();

        private readonly string fileNamePrefix;

        /// <summary>
        /// Root folder that holds the database file and the prefixed storage folders; it is also
        /// written to traces when drive queries fail.
        /// </summary>
        private string libraryFolder;

        /// <summary>
        /// Full database path, "&lt;libraryFolder&gt;\&lt;prefix&gt;.1.db"; ResetDatabase renames
        /// this file, and the disk-full handler reports it.
        /// </summary>
        internal readonly string dataStoreFilePath;

        /// <summary>
        /// Manual-reset event that is signaled while no BeginAysncInvoke is outstanding. It starts
        /// signaled, so WaitAllAysncInvokeFinished returns at once if nothing was begun.
        /// </summary>
        private EventWaitHandle allAsycInvokeFinishedHanlder = new ManualResetEvent(true);

        /// <summary>
        /// Counts offline-drive probes on pool threads plus their queued Dispatcher follow-ups.
        /// Whichever decrement brings it to zero triggers the optional volume-id refresh and
        /// ReportDriveStateUpdated.
        /// </summary>
        private int pendingDriveUpdateThreadCount;

        private bool disposed;

        /// <summary>
        /// Static lock guarding contextDictionary, which all library instances in the process
        /// share.
        /// </summary>
        private static object libraryLock = new object();

        /// <summary>
        /// Maps each thread to the single context registered for it, which is what the static
        /// ActiveContext getter returns. A thread can hold at most one entry.
        /// </summary>
        private static readonly Dictionary<Thread, Entities> contextDictionary = new Dictionary<Thread, Entities>();

        /// <summary>
        /// Thread that registered this instance's context, recorded so Dispose can remove the right
        /// entry even when it runs on another thread.
        /// </summary>
        private Thread dispatherThread;

        /// <summary>
        /// Settings loaded in the constructor after InitDatabase; the FileScannerSettings getter
        /// falls back to them when InitDatabase did not load fileScannerSettings.
        /// </summary>
        private FileScannerSettings fileScannerSettingsDefault;

        private FileScannerSettings fileScannerSettings;

        private SharedIndexerSettingsSync sharedSettingsSync;

        private ISimpleIpc defaultIpc;

        private ISharedIndexedFolderSettings sharedIndexerSettings;

        /// <summary>
        /// These three providers are static but assigned by every constructor, so the most recently
        /// constructed library sets them for all instances and for the static accessors.
        /// </summary>
        private static IGlobalMetadataProvider globalMetadataProvider;

        private static IGlobalStreamThumbnailProvider globalThumbnailProvider;

        private static IObjectIdPathMapper objectIdPathMapper;

        /// <summary>
        /// Number of outstanding BeginAysncInvoke calls, changed only through Interlocked and
        /// paired with allAsycInvokeFinishedHanlder.
        /// </summary>
        private int asycInvokeCount;

        private Action<MediaLibraryUpgradingEvent> databseUpgradingCallback;

        /// <summary>
        /// Set by UpgradeDatabase; the 1.14 and 1.15 custom actions read it through
        /// entities.MediaLibrary and skip their data migration on a fresh database.
        /// </summary>
        private bool isBrandNewDatabase;

        private DateTime lastUpdate = DateTime.MinValue;

        /// <summary>
        /// Lazily loaded cache of the serialized configuration value; once loaded it is not re-read
        /// from the store.
        /// </summary>
        private ChangeIndexSet changeIndexes;

        /// <summary>
        /// Fires after 11000 ms and then every 11000 ms; its callback checks disposed and asks
        /// LibraryAdapter to update network drives.
        /// </summary>
        private Timer networkDriveUpdateTimer;

        private const int networkDriveUpdateMilliseconds = 11000;

        /// <summary>
        /// Created on first access of IndexedFolders, and only when FolderManagement is supported.
        /// </summary>
        private IndexedFolderCollection indexedFolders;

        /// <summary>
        /// The order of steps matters. dataStoreFilePath must be set before InitDatabase, which may
        /// throw an SQLiteException or InvalidDatabaseException out of the constructor. The default
        /// scanner settings are loaded after the database is ready, and sharedSettingsSync after
        /// them. LibraryAdapter is assigned before the timer and the drive monitor are hooked, so
        /// their callbacks find it set.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1026:DefaultParametersShouldNotBeUsed")]
        public MediaLibrary(
            string libraryFolder,
            string fileNamePrefix,
            bool isReadOnly,
            LibraryFeatures features,
            ISimpleIpc ipc,
            IGlobalMetadataProvider metadataProvider,
            IGlobalStreamThumbnailProvider thumbnailProvider,
            IObjectIdPathMapper pathMapper,
            ISharedIndexedFolderSettings sharedIndexerSettings,
            LibraryAdapter libraryAdapter,
            Action<MediaLibraryUpgradingEvent> upgradingCallback = null,
            bool reportImmediately = false,
            bool needUpdateDrives = true)
        {
            Trace.TraceInformation("MediaLibrary(), " + fileNamePrefix);
            this.ReportImmediately = reportImmediately;

            this.IsReadOnly = isReadOnly;
            this.SupportedFeatures = features;
            // Static fields overwritten per instance; see their declarations.
            globalMetadataProvider = metadataProvider;
            globalThumbnailProvider = thumbnailProvider;
            objectIdPathMapper = pathMapper;
            this.sharedIndexerSettings = sharedIndexerSettings;
            this.defaultIpc = ipc;
            this.databseUpgradingCallback = upgradingCallback;
            this.libraryFolder = libraryFolder;
            this.fileNamePrefix = fileNamePrefix;
            this.dataStoreFilePath = BuildDatabaseFilePath(libraryFolder, fileNamePrefix);
            FileChangeCompressor.CreateInstance(libraryAdapter);
            // Opens, upgrades and registers the context for the current thread, which becomes the
            // owning thread for VerifyAccess-checked calls.
            this.InitDatabase(needUpdateDrives);
            // Features are bit flags, so each optional part is tested with a mask.
            if ((this.SupportedFeatures & LibraryFeatures.FileScanner) != 0)
            {
                this.fileScannerSettingsDefault = Ellemex.Framework.MediaLibrary.FileScannerSettings.Load(this);
            }

            if (this.sharedIndexerSettings != null)
            {
                // Do it after settingsdefault;
                this.sharedSettingsSync = new SharedIndexerSettingsSync(this);
            }

            this.LibraryAdapter = libraryAdapter;
            this.FileEraser = new FileEraser(libraryAdapter);
            this.FileEraser.ErasingCompleted += this.FileEraser_ErasingCompleted;

            // Periodic network-drive polling with a first due time equal to the period.
            this.networkDriveUpdateTimer = new Timer(this.TimerCallbackUpdateNetworkDrives, null, networkDriveUpdateMilliseconds, networkDriveUpdateMilliseconds);
            DriveDeviceMonitor.Instance.DriveDeviceChangedEvent += this.DriveDeviceChanged;
            DiskFullHandler.DetectDiskFullException += this.DiskFullHandler_DetectDiskFullException;
        }

        /// <summary>
        /// Drive device notifications only trigger an asynchronous network-drive update, and
        /// nothing happens after Dispose.
        /// </summary>
        private void DriveDeviceChanged(object sender, DriveDeviceEventArgs args)
        {
            if (!this.disposed)
            {
                this.LibraryAdapter.BeginUpdateNetworkDrives();
            }
        }

        /// <summary>
        /// Timer callback on a pool thread; the disposed check stops updates once Dispose has run,
        /// even if a tick is already queued.
        /// </summary>
        private void TimerCallbackUpdateNetworkDrives(object state)
        {
            if (!this.disposed)
            {
                this.LibraryAdapter.BeginUpdateNetworkDrives();
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void InitDatabase(bool needUpdateDrives)
        {
            try
            {
                // CreateObjectContext traces its own failure and returns null instead of throwing.
                this.Entities = this.CreateObjectContext();

                this.UpgradeDatabase();
                // Registers the context for this thread; the setter throws
                // InvalidOperationException if the thread already holds a context.
                ActiveContext = this.Entities;

                this.dispatherThread = Thread.CurrentThread;
              
                // if anything is wrong, no need to handle the device
                if (HighestVersion != null && HighestVersion != EndVersion)
                {
                    return;
                }

                // Hooked only after a successful upgrade; Dispose unhooks it.
                DeviceChangeMonitor.DeviceChanged += this.DeviceChangeMonitor_DeviceChanged;

                if ((this.SupportedFeatures & LibraryFeatures.DriveManagement) != 0)
                {
                    if (needUpdateDrives)
                    {
                        // Probes all stored drives on a pool thread; the DriveStateUpdated event
                        // comes later from the probing code.
                        this.BeginUpdateAllDrives();
                    }
                    else
                    {
                        // Keeps stored connectivity as is and only raises DriveStateUpdated
                        // asynchronously.
                        this.ReportDriveStateUpdated();
                    }
                }
                else
                {
                    // Without drive management no connectivity is tracked, so every stored drive
                    // is marked disconnected and saved before the state is reported.
                    this.Entities.Drive.Where(drive => drive.IsConnected).ToList().ForEach(
                        driveToUpdate => { driveToUpdate.IsConnected = false; });
                    this.Save();
                    this.ReportDriveStateUpdated();
                }

                if ((this.SupportedFeatures & LibraryFeatures.FileScanner) != 0)
                {
                    this.fileScannerSettings = Ellemex.Framework.MediaLibrary.FileScannerSettings.Load(this);
                }
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
                // Removes this thread's registration first so no other code finds a context that
                // is about to be disposed.
                ActiveContext = null;
                if (this.Entities != null)
                {
                    this.Entities.Dispose();
                    this.Entities = null;
                }

                // An SQLite failure moves the file aside and reaches the caller, whose next attempt
                // creates a fresh database. Other exceptions are only traced and leave Entities null.
                if (ex is SQLiteException)
                {
                    Trace.TraceError("Fatal media database error, will attempt to reset the database: " + ex);
                    this.ResetDatabase();
                    throw;
                }

                // A version mismatch reaches the caller too; every other failure leaves a library
                // without a context.
                if (ex is InvalidDatabaseException)
                {
                    // throw the error
                    throw;
                }
            }
        }

        private void ResetDatabase()
        {
            SafeRenameDatabaseFile(this.dataStoreFilePath);
        }
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private static void SafeRenameDatabaseFile(string path)
        {
            try
            {
                if (System.IO.File.Exists(path))
                {
                    string backupFilePath = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + ".bk");
                    if (System.IO.File.Exists(backupFilePath))
                    {
                        System.IO.File.Delete(backupFilePath);
                    }

                    System.IO.File.Move(path, backupFilePath);
                }
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
            }
        }

        /// <summary>
        /// Disk-full detection hook. It claims the exception only if no other handler has already
        /// flagged it and an SQLiteException with the Full result code is found inside it, then
        /// reports the database path as the full location.
        /// </summary>
        private void DiskFullHandler_DetectDiskFullException(object sender, DetectDiskFullExceptionEventArgs e)
        {
            if (!e.IsDiskFull)
            {
                var ex = DiskFullHandler.FindException<SQLiteException>(e.Exception);
                if (ex != null && ex.ResultCode == SQLiteErrorCode.Full)
                {
                    e.IsDiskFull = true;
                    e.Path = this.dataStoreFilePath;
                }
            }
        }

        /// <summary>
        /// Internal events raised by the Report methods below, in the order those methods choose;
        /// handlers run on the thread that calls the Report method.
        /// </summary>
        internal event EventHandler<PlaylistFileChangedEventArgs> PlaylistFileChanged;

        internal event EventHandler<MediaLibraryFilesChangedEventArgs> FilesChanged;

        internal event EventHandler<MediaLibraryDeviceChangedEventArgs> DeviceChanged;

        internal event EventHandler<TagsChangedEventArgs> TagsChanged;

        internal event EventHandler<PlaylistsChangedEventArgs> PlaylistsChanged;

        internal event EventHandler<FileRenameEventArgs> FileRenamed;

        internal event EventHandler<FolderRenameEventArgs> FolderRenamed;

        internal event EventHandler<DriveRenameEventArgs> DriveRenamed;

        internal event EventHandler<FolderChangedEventArgs> FolderChanged;

        internal event EventHandler<TagKeyListChangedEventArgs> TagKeyListChanged;

        internal event EventHandler<FaceChangedEventArgs> FaceChanged;

        internal event EventHandler<PersonChangedEventArgs> PersonChanged;

        internal event EventHandler<SmartAlbumTagsChangedEventArgs> SmartAlbumTagChanged;

        internal event EventHandler<SmartAlbumsChangedEventArgs> SmartAlbumsChanged;

        internal event EventHandler<EventArgs> DriveStateUpdated;

        internal event EventHandler<PlaceChangedEventArgs> PlaceChanged;

        internal event EventHandler<PlaceFileChangedEventArgs> PlaceFileChanged;

        internal event EventHandler<ShareChangedEventArgs> ShareChanged;

        internal event EventHandler<ShareFileChangedEventArgs> ShareFileChanged;

        internal event EventHandler<ErasingCompletedEventArgs> ErasingCompleted;

        /// <summary>
        /// Registers a weak listener for one file key on the owning thread. A listener already
        /// present for that key, compared by target identity, is not added twice. Each call also
        /// prunes collected targets from that key's list.
        /// </summary>
        public void AddFileChangedEventSink(long primaryKey, IWeakEventListener eventSink)
        {
            this.VerifyAccess();

            List<WeakReference> listeners;
            if (this.changeNotificationTargets.ContainsKey(primaryKey))
            {
                listeners = this.changeNotificationTargets[primaryKey];
            }
            else
            {
                listeners = new List<WeakReference>();
                this.changeNotificationTargets[primaryKey] = listeners;
            }

            if (listeners.Find(value => value.Target == eventSink) == null)
            {
                listeners.Add(new WeakReference(eventSink));
            }

            // Cleanup dead references
            foreach (var toRemove in listeners.Where(value => value.IsAlive == false).ToList())
            {
                listeners.Remove(toRemove);
            }
		}

        /// <summary>
        /// Calls ReceiveWeakEvent on each live listener of the file. It iterates a copy of the
        /// list, so a listener that registers another sink during the callback does not change the
        /// collection being enumerated. Dead references found on the way are removed after the
        /// loop.
        /// </summary>
        private void ReportChanges(File file)
        {
            this.VerifyAccess();

            if (file == null)
            {
                return;
            }

            if (this.changeNotificationTargets.ContainsKey(file.PKFile))
            {
                var storedListeners = this.changeNotificationTargets[file.PKFile];
                var listeners = storedListeners.ToList();
                var reportedListeners = new List<WeakReference>();
                foreach (var listener in listeners)
                {
                    var target = listener.Target as IWeakEventListener;
                    if (target == null)
                    {
                        reportedListeners.Add(listener);
                        continue;
                    }

                    target.ReceiveWeakEvent(typeof(File), file, EventArgs.Empty);
                }

                // Cleanup dead references
                foreach (var reportedListener in reportedListeners)
                {
                    storedListeners.Remove(reportedListener);
                }
            }
        }

        /// <summary>
        /// Uses the LibraryFolder setting and falls back to the application-data base directory
        /// when the setting is null or empty.
        /// </summary>
        public static string DefaultLibraryFolder
        {
            get
            {
                string baseFolder = Settings.Default.LibraryFolder;
                if (String.IsNullOrEmpty(baseFolder))
                {
                    baseFolder = DefaultSettings.BaseDirectoryForAppData;
                }

                return baseFolder;
            }
        }

        /// <summary>
        /// Highest version in databaseVersions, 2.0 with the current list; UpgradeDatabase expects
        /// the store to report it unless HighestVersion caps the upgrade.
        /// </summary>
        public static Version RequiredDataStoreSchemeVersion
        {
            get
            {
                return databaseVersions.OrderByDescending(v => v.Version).First().Version;
            }
        }

        public Entities Entities { get; private set; }

        /// <summary>
        /// On first call, the Configuration set is refreshed from the store so values written
        /// through other contexts are seen. The value stored under the key is then parsed, or a
        /// fixed default serialized value when the key is absent. Later calls return the cached set
        /// unchanged.
        /// </summary>
        internal ChangeIndexSet GetChangeIndexes()
        {
            if (this.changeIndexes == null)
            {
                this.Entities.Refresh(RefreshMode.StoreWins, this.Entities.Configuration);
                var config = Configuration.GetConfiguration(this.Entities, "Smm.ChangeIndexSetsCausedByMe");
                var value = config != null ? config.Value : "P:S:";
                this.changeIndexes = new ChangeIndexSet();
                this.changeIndexes.Deserialize(value);
            }

            return this.changeIndexes;
        }

        /// <summary>
        /// Writes the serialized set into the Configuration entity only; it reaches the database
        /// with the next Save of this context.
        /// </summary>
        internal void SaveChangeIndexes()
        {
            this.WriteConfigurationValue("Smm.ChangeIndexSetsCausedByMe", this.GetChangeIndexes().Serialize());
        }

        /// <summary>
        /// Adds the given indexes to the cached set and stages it in the configuration. A null
        /// sequence throws, and the sentinel LastUpdateIndexFromSmm (-1) is skipped. For example, {
        /// 5, -1, 7 } adds 5 and 7.
        /// </summary>
        public void AddToGmdsChangeIndexSetsCausedByMe(IEnumerable<long> newChangeIndexes)
        {
            if (newChangeIndexes == null)
            {
                throw new ArgumentNullException(nameof(newChangeIndexes));
            }

            var changeIndexes = this.GetChangeIndexes();
            foreach (var changeIndex in newChangeIndexes)
            {
                if (changeIndex != LastUpdateIndexFromSmm)
                {
                    changeIndexes.Add(changeIndex);
                }
            }

            this.SaveChangeIndexes();
        }

        /// <summary>
        /// Per-thread context lookup that any static caller can use. The getter throws
        /// InvalidOperationException on a thread with no registered context. The setter removes the
        /// entry for null and refuses a second registration on the same thread.
        /// </summary>
        public static Entities ActiveContext
        {
            get
            {
                var currentThread = Thread.CurrentThread;
                lock (libraryLock)
                {
                    if (!contextDictionary.ContainsKey(currentThread))
                    {
                        throw new InvalidOperationException("Calling library from invalid thread!");
                    }

                    return contextDictionary[currentThread];
                }
            }

            private set
            {
                var currentThread = Thread.CurrentThread;
                lock (libraryLock)
                {
                    if (value == null)
                    {
                        contextDictionary.Remove(currentThread);
                        return;
                    }

                    if (contextDictionary.ContainsKey(currentThread))
                    {
                        throw new InvalidOperationException("Creating library from invalid thread!");
                    }

                    contextDictionary[currentThread] = value;
                }
            }
        }

        /// <summary>
        /// Removes by dispatherThread rather than the current thread, so Dispose called from
        /// elsewhere still clears this instance's registration; the null check makes a second call
        /// harmless.
        /// </summary>
        private void RemoveFromActiveContext()
        {
            if (this.dispatherThread != null)
            {
                lock (libraryLock)
                {
                    contextDictionary.Remove(this.dispatherThread);
                    this.dispatherThread = null;
                }
            }
        }

        internal LibraryAdapter LibraryAdapter { get; set; }

        public static IGlobalMetadataProvider GlobalMetadataProvider
        {
            get { return globalMetadataProvider; }
        }

        public static IGlobalStreamThumbnailProvider GlobalThumbnailProvider
        {
            get { return globalThumbnailProvider; }
        }

        public static IObjectIdPathMapper ObjectIdPathMapper
        {
            get { return objectIdPathMapper; }
        }

        public ISimpleIpc SimpleIpc
        {
            get { return this.defaultIpc; }
        }

        public ISharedIndexedFolderSettings SharedIndexedFolderSettings
        {
            get { return this.sharedIndexerSettings; }
        }

        public DateTime LastUpdate
        {
            get { return this.lastUpdate; }
            set
            {
                this.lastUpdate = value;
            }
        }

        public bool IsReadOnly { get; private set; }

        public LibraryFeatures SupportedFeatures { get; private set; }

        /// <summary>
        /// The getter falls back to the defaults loaded in the constructor and then lets
        /// sharedSettingsSync merge the shared settings into them. The setter throws unless
        /// FileScanner is supported, ignores the same reference, queues SaveConfiguration on the
        /// Dispatcher and raises FileScannerSettingsChanged at once on the caller's thread, before
        /// that save has run.
        /// </summary>
        public FileScannerSettings FileScannerSettings
        {
            get
            {
                if (this.fileScannerSettings == null)
                {
                    this.fileScannerSettings = this.fileScannerSettingsDefault;
                    if (this.sharedSettingsSync != null)
                    {
                        this.sharedSettingsSync.SyncFileScannerSettings();
                    }
                }

                return this.fileScannerSettings;
            }

            set
            {
                if ((this.SupportedFeatures & LibraryFeatures.FileScanner) == 0)
                {
                    throw new InvalidOperationException("This library does not support file scanner settings");
                }

                if (value != this.fileScannerSettings)
                {
                    this.fileScannerSettings = value;
                    this.BeginInvoke(
                        () => { this.fileScannerSettings.SaveConfiguration(this); });

                    var handler = this.FileScannerSettingsChanged;
                    if (handler != null)
                    {
                        handler(this, EventArgs.Empty);
                    }
                }
            }
        }

        public event EventHandler<EventArgs> FileScannerSettingsChanged;

        public event EventHandler<IndexedFoldersChangedEventArgs> IndexedFoldersChanged;

        /// <summary>
        /// Returns null unless FolderManagement is supported. On first access it builds the
        /// collection, forwards its change event and lets sharedSettingsSync synchronize it, so
        /// those steps run once per instance.
        /// </summary>
        public IndexedFolderCollection IndexedFolders
        {
            get
            {
                if ((this.SupportedFeatures & LibraryFeatures.FolderManagement) != 0 && this.indexedFolders == null)
                {
                    this.indexedFolders = new IndexedFolderCollection(this);
                    this.indexedFolders.IndexedFoldersChanged += this.indexedFolders_IndexedFoldersChanged;
                    if (this.sharedSettingsSync != null)
                    {
                        this.sharedSettingsSync.SyncIndexedFolders(this.indexedFolders);
                    }
                }
                return this.indexedFolders;
            }
        }

        /// <summary>
        /// Without folder management, a DeviceIndexedFolder wrapping the drive stands in for the
        /// indexed folder, so callers get a non-null folder in that case.
        /// </summary>
        public IIndexedFolder TryGetWatchedFolder(IMediaPath mediaPath, Drive drive)
        {
            IIndexedFolder folder = null;
            if (this.IndexedFolders != null)
            {
                folder = this.IndexedFolders.TryGetWatchedFolder(mediaPath, drive);
            }
            else
            {
                folder = new DeviceIndexedFolder(drive);
            }

            return folder;
        }

        /// <summary>
        /// Re-raises the collection's event with the original sender.
        /// </summary>
        private void indexedFolders_IndexedFoldersChanged(object sender, IndexedFoldersChangedEventArgs e)
        {
            var handler = this.IndexedFoldersChanged;
            if (handler != null)
            {
                handler.Invoke(sender, e);
            }
        }

        public bool IsDriveStateUpdated { get; private set; }

        public FileEraser FileEraser { get; private set; }

        /// <summary>
        /// All three arguments must be non-null, and guid needs at least two characters for the
        /// insertions to succeed. The root comes from BuildFileStorageRootFolder, so the key rules
        /// apply too. GetGuidFromPath reverses this layout.
        /// </summary>
        internal string BuildUniqueFilePath(string key, string guid, string extension)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            if (guid == null)
            {
                throw new ArgumentNullException(nameof(guid));
            }

            if (extension == null)
            {
                throw new ArgumentNullException(nameof(extension));
            }

            var rootFolder = this.BuildFileStorageRootFolder(key);

            var sb = new StringBuilder(guid);
            // Inserting at index 2 before index 1 keeps the second index valid. For example, a
            // guid of "abcdef" with extension "jpg" gives "a\b\cdef.jpg" (on Windows) under the root folder.
            sb.Insert(2, Path.DirectorySeparatorChar);
            sb.Insert(1, Path.DirectorySeparatorChar);
            sb.Append(".");
            sb.Append(extension);
            return Path.Combine(rootFolder, sb.ToString());
        }

        /// <summary>
        /// Rejects keys containing '.' or characters invalid in a file name, then returns
        /// "&lt;libraryFolder&gt;\&lt;prefix&gt;.&lt;key&gt;". For example, prefix "media" and key
        /// "thumbs" give "&lt;libraryFolder&gt;\media.thumbs".
        /// </summary>
        internal string BuildFileStorageRootFolder(string key)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            if (key.Contains('.'))
            {
                throw new ArgumentException("Key must not contain '.'", nameof(key));
            }

            if (key.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                throw new ArgumentException("Key must be a valid file name", nameof(key));
            }

            return Path.Combine(this.libraryFolder, this.fileNamePrefix + "." + key);
        }

        /// <summary>
        /// Public form of BuildDatabaseFilePath, so callers can locate the file without
        /// constructing a library.
        /// </summary>
        public static string GetCurrentDatabaseFilePath(string libraryFolder, string fileNamePrefix)
        {
            return BuildDatabaseFilePath(libraryFolder, fileNamePrefix);
        }

        /// <summary>
        /// Splits on the directory separator and joins the last two folder segments with the file
        /// name without extension. For example "...\a\b\cdef.jpg" gives "abcdef". A path with fewer
        /// than three segments is traced and yields null.
        /// </summary>
        public static string GetGuidFromPath(string filePath)
        {
            if (filePath == null)
            {
                throw new ArgumentNullException(nameof(filePath));
            }

            var pathArray = filePath.Split(Path.DirectorySeparatorChar);
            int length = pathArray.Count();
            if (length < 3)
            {
                Trace.TraceError("Not a unique file path");
                return null;
            }

            return pathArray[length - 3] + pathArray[length - 2] + Path.GetFileNameWithoutExtension(pathArray[length - 1]);
        }

        /// <summary>
        /// "N" format: 32 hexadecimal digits without hyphens.
        /// </summary>
        public static string GenerateGuid()
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Builds "&lt;ticks hex&gt;/&lt;size hex&gt;/&lt;name&gt;" with the invariant culture
        /// after percent-unescaping the name; a name that cannot be unescaped is used as given. For
        /// example, ticks 0x10, size 255 and "a%20b.jpg" give "10/FF/a b.jpg".
        /// </summary>
        public static string GenerateFileHashValueForImport(string fileName, long fileSize, DateTime lastModificationTime)
        {
            var unscapedFileName = fileName;
            try
            {
                unscapedFileName = Uri.UnescapeDataString(unscapedFileName);
            }
            catch (UriFormatException)
            {
                // unable to unscape the escaped file name
            }

            return string.Format(CultureInfo.InvariantCulture, "{0:X}/{1:X}/{2}", lastModificationTime.Ticks, fileSize, unscapedFileName);
        }

        /// <summary>
        /// Returns the folder with this drive key and exact name, or creates it. For a new folder,
        /// the path is built in the plain or the escaped form depending on the library features,
        /// its folder id comes from the static path mapper, and the row is saved at once. The Drive
        /// navigation is set on both paths.
        /// </summary>
        public Folder ForceFolder(Drive drive, string folderName)
        {
            if (drive == null)
            {
                throw new ArgumentNullException(nameof(drive));
            }

            var folder = this.Entities.Folder.FirstOrDefault(item => item.FKDrive == drive.PKDrive && item.FolderName == folderName);
            if (folder == null)
            {
                var volumeDescriptor = VolumeDescriptor.Deserialize(drive.VolumeId);
                IMediaPath path = null;
                if (LibraryAdapter.IsNamePlainInDatabase(this.SupportedFeatures))
                {
                    path = MediaPath.CreateFromWindowsPath(volumeDescriptor, folderName, true);
                }
                else
                {
                    path = new MediaPath(volumeDescriptor, folderName, true);
                }

                var objectId = ObjectIdPathMapper.GetObjectId(path);

                folder = Folder.CreateFolder(
                    0,
                    drive.PKDrive,
                    folderName,
                    objectId.FolderId);
                this.Entities.AddToFolder(folder);
                this.Save();
            }

            folder.Drive = drive;
            return folder;
        }

        /// <summary>
        /// Runs on the owning thread. Items whose local file no longer exists are dropped first,
        /// and an empty result returns an empty array. The rest are grouped by directory, ignoring
        /// case, and each group is added through AddFilesOfFolder. Union removes files returned
        /// twice, and the indexed folders and the context are saved once at the end.
        /// </summary>
        public IEnumerable<File> AddFiles(IEnumerable<IMediaItem> mediaItems)
        {
            this.VerifyAccess();

            if (mediaItems == null)
            {
                throw new ArgumentNullException(nameof(mediaItems));
            }

            mediaItems = mediaItems.Where(item => System.IO.File.Exists(item.Uri.LocalPath)).ToList();
            if (mediaItems.Count() <= 0)
            {
                return new File[0];
            }

            var results = mediaItems.GroupBy(item => Path.GetDirectoryName(item.Uri.LocalPath), StringComparer.CurrentCultureIgnoreCase).Aggregate(
                (IEnumerable<File>)new File[0],
                (target, items) => target.Union(
                    this.AddFilesOfFolder(items.Key, items, this.IndexedFolders))).ToList();

            this.IndexedFolders?.SaveChanges(false);
            this.Save();
            return results;
        }

        /// <summary>
        /// Registers the folder with the indexed collection when there is one, then resolves the
        /// drive, preferring a connected drive of that name, and the folder. Existing files are
        /// keyed by name plus extension, which matches FileInfo.Name. An empty array comes back
        /// when the drive cannot be resolved.
        /// </summary>
        private IEnumerable<File> AddFilesOfFolder(string folderPath, IEnumerable<IMediaItem> mediaItems, IndexedFolderCollection folderCollection)
        {
            IEnumerable<File> results = null;
            var localDriveName = LibraryPathHelper.GetLocalDriveNamePart(folderPath);
            var localFolderName = LibraryPathHelper.GetLocalFolderNamePart(folderPath);

            folderCollection?.TryAdd(folderPath);

            var drive = this.ForceDrive(localDriveName, true);
            if (drive != null)
            {
                var folder = this.ForceFolder(drive, localFolderName);
                if (folder != null)
                {
                    var filesDictionary = folder.Files.ToDictionary(
                        file => file.FileName + file.Extension);

                    var localizedFolderName = ShellHelper.GetLocalizedFolderName(folderPath);
                    results = mediaItems.Select(item => this.AddFile(folder, item, filesDictionary, localizedFolderName)).Where(
                        file => file != null).ToList();
                }
            }

            return results ?? new File[0];
        }

        /// <summary>
        /// An existing file is only made visible again. A new File gets key 0, the localized folder
        /// name, a new guid and the current local time. It takes metadata from the item, falls back
        /// to the file name as title, is queued for asynchronous thumbnail extraction, and is added
        /// to the dictionary so a repeat of the same name in this batch reuses it. Exceptions are
        /// traced and the file obtained so far, possibly null, is returned.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private File AddFile(Folder folder, IMediaItem item, IDictionary<string, File> filesDictionary, string localizedFolderName)
        {
            if (folder == null)
            {
                throw new ArgumentNullException(nameof(folder));
            }

            if ((object) item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            if (filesDictionary == null)
            {
                throw new ArgumentNullException(nameof(filesDictionary));
            }

            if (localizedFolderName == null)
            {
                throw new ArgumentNullException(nameof(localizedFolderName));
            }

            File file = null;
            try
            {
                var fileObj = new FileInfo(item.Uri.LocalPath);
                if (filesDictionary.TryGetValue(fileObj.Name, out file))
                {
                    if (file.IsHidden.Value)
                    {
                        file.IsHidden = false;
                    }
                }
                else
                {
                    var fileName = LibraryPathHelper.GetLocalFileNamePart(fileObj.Name);

                    file = File.CreateFile(
                        0,
                        folder.PKFolder,
                        fileName,
                        fileObj.Extension,
                        fileObj.Length,
                        fileObj.SafeLastWriteTimeUtc(),
                        fileObj.SafeCreationTimeUtc(),
                        item.MediaKind.ToString(),
                        localizedFolderName,
                        MediaLibrary.GenerateGuid(),
                        DateTime.Now);

                    file.Folder = folder;
                    file.UpdateMetadataFrom(item);
                    if (String.IsNullOrEmpty(file.Title))
                    {
                        file.Title = fileName;
                    }

                    file.ThumbnailState = ThumbnailState.ExtractAsynchronously;
                    if (item.IsFileRemoved != file.IsRemoved)
                    {
                        file.IsRemoved = item.IsFileRemoved;
                    }

                    this.Entities.AddToFile(file);
                    filesDictionary.Add(fileObj.Name, file);
                }
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
            }

            return file;
        }

        /// <summary>
        /// Forwards the eraser's completion event with the eraser as sender.
        /// </summary>
        private void FileEraser_ErasingCompleted(object sender, ErasingCompletedEventArgs args)
        {
            if(ErasingCompleted != null)
            {
                ErasingCompleted(sender, args);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1026:DefaultParametersShouldNotBeUsed")]
        public void Save(bool reportImmediately = true)
        {
            this.VerifyAccess();
            this.Entities.Save(true, StartWriteBack.No, reportImmediately);
        }

        public void SaveAndStartWriteBack(StartWriteBack startWriteBack)
        {
            this.VerifyAccess();
            this.Entities.Save(true, startWriteBack, true);
        }

        public void SaveNotReport()
        {
            this.VerifyAccess();
            this.Entities.Save(false, StartWriteBack.No, true);
        }

        /// <summary>
        /// Probes one drive on a pool thread and counts itself in updateNetworkDrivesThreads while
        /// it runs, so UpdateNetworkDrives skips new rounds until it finishes. A drive counts as
        /// connected when its current descriptor scores above Invalid against the stored one. A
        /// change is applied through a synchronous Dispatcher.Invoke, so the worker waits until the
        /// save and notifications are done.
        /// </summary>
        private void BeginUpdateOneDrive(Drive drive, VolumeDescriptor dataBaseVolumeDescriptor)
        {
            ThreadPool.QueueUserWorkItem(
                a =>
                {
                    Interlocked.Increment(ref this.updateNetworkDrivesThreads);
                    try
                    {
                        var currentVolumeDescriptor = VolumeDescriptor.TryFromDriveName(drive.DriveName);
                        bool isConnected = currentVolumeDescriptor != null
                                           && currentVolumeDescriptor.CompareTo(dataBaseVolumeDescriptor) > MatchingScore.Invalid;
                        if (drive.IsConnected != isConnected)
                        {
                            this.Dispatcher.Invoke(
                                new Action<Drive>(driveToUpdate =>
                                {
                                    driveToUpdate.IsConnected = isConnected;
                                    this.Save();
                                    this.UpdateFilesOnChangedVolume(driveToUpdate);
                                    this.ReportDeviceChanged(driveToUpdate);
                                }), drive);
                        }
                    }
                    catch (Exception ex)
                    {
                        MHStackTrace.Instance.Trace(ex);
                    }
                    finally
                    {
                        Interlocked.Decrement(ref this.updateNetworkDrivesThreads);
                    }
                });
        }

        /// <summary>
        /// Gate counter shared by UpdateNetworkDrives and BeginUpdateOneDrive; networkDrives caches
        /// the queried remote drives until ReportDriveChanges sets isDrivesChanged.
        /// </summary>
        private int updateNetworkDrivesThreads = 0;
        private IEnumerable<Drive> networkDrives;
        private bool isDrivesChanged;

        /// <summary>
        /// Re-queries drives whose VolumeId contains "drv_remote" only when none are cached or a
        /// drive change was reported. A failed query is traced, and the previous cache, possibly
        /// null, stays in use. The worker then rechecks each drive's exact DriveType property
        /// before probing it.
        /// </summary>
        internal void UpdateNetworkDrives(object state)
        {
            if (disposed)
            {
                return;
            }

            // The counter admits one run at a time. Every path through this method decrements
            // exactly once: directly on skip or on an empty or unread list, otherwise at the end
            // of the queued worker.
            if (Interlocked.Increment(ref updateNetworkDrivesThreads) <= 1)
            {
                if (isDrivesChanged || networkDrives == null)
                {
                    isDrivesChanged = false;
                    try
                    {
                        networkDrives = this.Entities.Drive.Where(d => d.VolumeId.Contains("drv_remote")).ToArray();
                    }
                    catch (EntityException ex)
                    {
                        MHStackTrace.Instance.TraceInformation("UpdateNetworkDrives", this.libraryFolder);
                        MHStackTrace.Instance.Trace(ex);
                    }
                }

                if (networkDrives != null && networkDrives.Any())
                {
                    ThreadPool.QueueUserWorkItem(
                        a =>
                            {
                                foreach (var drive in networkDrives)
                                {
                                    var volumeDescriptor = VolumeDescriptor.Deserialize(drive.VolumeId);
                                    if (volumeDescriptor == null)
                                    {
                                        continue;
                                    }

                                    var driveType = volumeDescriptor.GetPropertyValue("NMDS.Vid.DriveType");
                                    if (String.IsNullOrEmpty(driveType) || !driveType.Equals("drv_remote"))
                                    {
                                        continue;
                                    }

                                    BeginUpdateOneDrive(drive, volumeDescriptor);
                                }
                                Interlocked.Decrement(ref updateNetworkDrivesThreads);
                            });
                }
                else
                {
                    Interlocked.Decrement(ref updateNetworkDrivesThreads);
                }
            }
            else
            {
                Interlocked.Decrement(ref updateNetworkDrivesThreads);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void BeginUpdateAllDrives()
        {
            IList<Drive> allDrives;
            try
            {
                allDrives = this.Entities.Drive.ToArray();
            }
            catch (EntityException ex)
            {
                MHStackTrace.Instance.TraceInformation("BeginUpdateAllDrives", this.libraryFolder);
                MHStackTrace.Instance.Trace(ex);
                return;
            }

            ThreadPool.QueueUserWorkItem(delegate
                {
                    foreach (var drive in allDrives)
                    {
                        var dataBaseVolumeDescriptor = VolumeDescriptor.Deserialize(drive.VolumeId);

                        var currentVolumeDescriptor = VolumeDescriptor.TryFromDriveName(drive.DriveName);

                        bool isConnected = currentVolumeDescriptor != null
                                           && currentVolumeDescriptor.CompareTo(dataBaseVolumeDescriptor) > MatchingScore.Invalid;

                        if (drive.IsConnected != isConnected)
                        {
                            this.Dispatcher.BeginInvoke(
                                new Action<Drive>(driveToUpdate =>
                                {
                                    driveToUpdate.IsConnected = isConnected;
                                    try
                                    {
                                        this.Save();
                                        this.UpdateFilesOnChangedVolume(driveToUpdate);
                                        this.ReportDeviceChanged(driveToUpdate);
                                    }
                                    catch (Exception ex)
                                    {
                                        MHStackTrace.Instance.Trace(ex);
                                    }
                                }), drive);
                        }
                    }

                    this.Dispatcher.BeginInvoke(
                        new Action(() =>
                            {
                                var connectedDrives = allDrives.Where(drive => drive.IsConnected).ToArray();
                                var disconnectedDrives = allDrives.Where(drive => !drive.IsConnected).ToArray();
                                this.BeginUpdateOfflineDrives(allDrives, connectedDrives, disconnectedDrives);
                            }), new object[0]);
                });
        }

        /// <summary>
        /// Scans the system's drives only when some stored drive is disconnected; otherwise it
        /// reports the drive state at once.
        /// </summary>
        private void BeginUpdateOfflineDrives(IList<Drive> allDrives, IList<Drive> connectedDrives, IList<Drive> disconnectedDrives)
        {
            if (disconnectedDrives.Any())
            {
                var drives = DriveInfo.GetDrives();
                foreach (var driveInfo in drives)
                {
                    BeginUpdateOfflineDrive(allDrives, connectedDrives, driveInfo);
                }
            }
            else
            {
                this.ReportDriveStateUpdated();
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void BeginUpdateOfflineDrive(IList<Drive> allDrives, IEnumerable<Drive> connectedDrives, DriveInfo driveInfo)
        {
            Interlocked.Increment(ref this.pendingDriveUpdateThreadCount);
            ThreadPool.QueueUserWorkItem(
                delegate
                    {
                        try
                        {
                            // Drives that are not ready, or whose name already belongs to a
                            // connected stored drive (compared case-insensitively in the current
                            // culture), are left alone.
                            if (!driveInfo.IsReady)
                            {
                                return;
                            }

                            var driveName = LibraryPathHelper.GetLocalDriveNamePart(driveInfo.Name);
                            if (connectedDrives.Any(c => string.Compare(c.DriveName, driveName, StringComparison.CurrentCultureIgnoreCase) == 0))
                            {
                                return;
                            }

                            VolumeDescriptor physicalVolumeDescriptor = null;

                            try
                            {
                                physicalVolumeDescriptor = VolumeDescriptor.FromDriveInfo(driveInfo);
                            }
                            catch(Exception ex)
                            {
                                MHStackTrace.Instance.Trace(ex);
                            }

                            if (physicalVolumeDescriptor != null)
                            {
                                // Only a matched drive that is still disconnected is taken over:
                                // it is reconnected and renamed, and its stored descriptor is
                                // replaced by the current one.
                                var drive = Drive.BestMatch(allDrives, physicalVolumeDescriptor);

                                if (drive != null && drive.IsConnected == false)
                                {
                                    Interlocked.Increment(ref this.pendingDriveUpdateThreadCount);
                                    this.Dispatcher.BeginInvoke(
                                        new Action(
                                            delegate
                                                {
                                                    try
                                                    {
                                                        drive.IsConnected = true;
                                                        drive.DriveName = driveName;
                                                        drive.VolumeId = physicalVolumeDescriptor.Serialize();
                                                        this.Save();
                                                        this.UpdateFilesOnChangedVolume(drive);
                                                        this.ReportDeviceChanged(drive);
                                                    }
                                                    finally
                                                    {
                                                        if (Interlocked.Decrement(ref this.pendingDriveUpdateThreadCount) == 0)
                                                        {
                                                            if (Settings.Default.UpdateVolumeIDAutomatically)
                                                            {
                                                                this.Dispatcher.BeginInvoke(new Action(() =>
                                                                    {
                                                                        var disconnectedDrives = allDrives.Where(item => !item.IsConnected).ToArray();
                                                                        this.UpdateVolumeId(disconnectedDrives);
                                                                    }), new object[0]);
                                                            }

                                                            this.ReportDriveStateUpdated();
                                                        }
                                                    }
                                                }), new object[0]);
                                }
                            }
                        }
                        finally
                        {
                            if (Interlocked.Decrement(ref this.pendingDriveUpdateThreadCount) == 0)
                            {
                                if (Settings.Default.UpdateVolumeIDAutomatically)
                                {
                                    this.Dispatcher.BeginInvoke(new Action(() =>
                                        {
                                            var disconnectedDrives = allDrives.Where(item => !item.IsConnected).ToArray();
                                            this.UpdateVolumeId(disconnectedDrives);
                                        }), new object[0]);
                                }

                                this.ReportDriveStateUpdated();
                            }
                        }
                    });
        }

        /// <summary>
        /// Runs when the last offline probe finishes and the UpdateVolumeIDAutomatically setting is
        /// on. A disconnected drive whose stored and current descriptors both report "drv_fixed"
        /// adopts the current descriptor under its stored name and is reconnected. Other drive
        /// types and unreadable descriptors are skipped.
        /// </summary>
        private void UpdateVolumeId(IList<Drive> disconnectedDrives)
        {
            if (!disconnectedDrives.IsNullOrEmpty())
            {
                foreach (var drive in disconnectedDrives)
                {
                    var dbVolumeDescriptor = VolumeDescriptor.Deserialize(drive.VolumeId);
                    var physicalVolumeDescriptor = VolumeDescriptor.TryFromDriveName(drive.DriveName);

                    if (dbVolumeDescriptor != null && physicalVolumeDescriptor != null)
                    {
                        var dbDriveType = dbVolumeDescriptor.GetPropertyValue("NMDS.Vid.DriveType");
                        var physicalDriveType = physicalVolumeDescriptor.GetPropertyValue("NMDS.Vid.DriveType");

                        if (dbDriveType == "drv_fixed" && physicalDriveType == "drv_fixed")
                        {
                            this.Dispatcher.BeginInvoke(
                                new Action<Drive>(driveToUpdate =>
                                    {
                                        driveToUpdate.VolumeId = physicalVolumeDescriptor.Serialize();
                                        driveToUpdate.IsConnected = true;
                                        this.Save();
                                        this.UpdateFilesOnChangedVolume(driveToUpdate);
                                        this.ReportDeviceChanged(driveToUpdate);
                                    }), drive);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Posted to the Dispatcher so handlers run on the owning thread; IsDriveStateUpdated
        /// becomes true only after the handlers return.
        /// </summary>
        private void ReportDriveStateUpdated()
        {
            this.Dispatcher.BeginInvoke(
                new Action(
                    () =>
                        {
                            var handler = this.DriveStateUpdated;
                            if (handler != null)
                            {
                                handler(this, new EventArgs());
                            }

                            this.IsDriveStateUpdated = true;
                        }),
                new object[0]);
        }

        /// <summary>
        /// With findByNameFirstly, a connected drive with exactly this name is returned without
        /// probing the volume. Otherwise, or when none matches, the volume is probed; an unreadable
        /// volume yields null, and a readable one is matched or added as connected.
        /// </summary>
        public Drive ForceDrive(string driveName, bool findByNameFirstly)
        {
            if (driveName == null)
            {
                throw new ArgumentNullException(nameof(driveName));
            }

            var context = this.Entities;
            if(findByNameFirstly)
            {
                var connectedDriveWithSameName = context.Drive.Where(item => item.IsConnected).Where(
                    item => item.DriveName == driveName).FirstOrDefault();
                if (connectedDriveWithSameName != null)
                {
                    return connectedDriveWithSameName;
                }
            }

            var volumeDescriptor = VolumeDescriptor.TryFromDriveName(driveName);
            if(volumeDescriptor == null)
            {
                return null;
            }

            return this.ForceDrive(driveName, volumeDescriptor, true);
        }

        /// <summary>
        /// replace ForceDrive's enter param string by a volumeDescriptor
        /// ready for the descritor in (MediaLibrary)Folder and (MediaHomeDrive)Drive
        /// </summary>
        public Drive ForceDrive(string driveName, IVolumeDescriptor volumeDescriptor)
        {
            if (driveName == null)
            {
                throw new ArgumentNullException(nameof(driveName));
            }

            if (volumeDescriptor == null)
            {
                throw new ArgumentNullException(nameof(volumeDescriptor));
            }

            return this.ForceDrive(driveName, volumeDescriptor, null);
        }

        /// <summary>
        /// A best match across all stored drives is renamed if needed, with its files' folder links
        /// refreshed and listeners notified, and given the requested connectivity. It is saved only
        /// when something changed. Without a match, a new drive is added, and unknown connectivity
        /// is derived by probing the name: a score of at least Match counts as connected, and an
        /// unreadable volume as disconnected.
        /// </summary>
        private Drive ForceDrive(string driveName, IVolumeDescriptor volumeDescriptor, bool? isConnected)
        {
            var context = this.Entities;

            //the sequance should be iterated before using enumerate each condition
            Drive bestMatchedDrive = Drive.BestMatch(context.Drive.ToList(), volumeDescriptor);
            if (bestMatchedDrive != null)
            {
                bool needSaveChange = false;
                if (bestMatchedDrive.DriveName != driveName)
                {
                    bestMatchedDrive.DriveName = driveName;
                    this.UpdateFilesOnChangedVolume(bestMatchedDrive);
                    needSaveChange = true;
                }

                if (isConnected.HasValue)
                {
                    if (bestMatchedDrive.IsConnected != isConnected.Value)
                    {
                        bestMatchedDrive.IsConnected = isConnected.Value;
                        needSaveChange = true;
                    }
                }

                if (needSaveChange)
                {
                    // only if changes in it, save it
                    context.Save(true, StartWriteBack.No, true);
                }

                return bestMatchedDrive;
            }

            if (isConnected == null)
            {
                var currentDescriptor = VolumeDescriptor.TryFromDriveName(driveName);
                if (currentDescriptor == null)
                {
                    isConnected = false;
                }
                else
                {
                    var score = volumeDescriptor.CompareTo(currentDescriptor);

                    isConnected = score >= MatchingScore.Match;
                }
            }

            Drive drive = AddNewDriveToContext(context, volumeDescriptor, driveName, isConnected.Value);
            return drive;
        }

        /// <summary>
        /// The new drive gets key 0 and the serialized descriptor, and is saved at once through the
        /// back-reference, so it runs under that library's VerifyAccess.
        /// </summary>
        private static Drive AddNewDriveToContext(Entities context, IVolumeDescriptor volumeDescriptor, string driveName, bool connected)
        {
            var newDrive = Drive.CreateDrive(0, driveName, connected, false);
            newDrive.VolumeId = volumeDescriptor.Serialize();
            context.AddToDrive(newDrive);
            context.MediaLibrary.Save();
            return newDrive;
        }

        /// <summary>
        /// Exact name match among connected drives; the first one found is returned, or null.
        /// </summary>
        internal static Drive FindConnectedDrive(Entities context, string driveName)
        {
            return context.Drive.Where(item => item.IsConnected).Where(item => item.DriveName == driveName).FirstOrDefault();
        }

        public Drive FindConnectedDrive(string driveName)
        {
            return FindConnectedDrive(this.Entities, driveName);
        }

        /// <summary>
        /// The Report methods are called with a save's modification sets and raise the matching
        /// event only when there are subscribers.
        /// </summary>
        internal void ReportPlaylistFilesChanged(Modifications<PlaylistFile> mods)
        {
            var handler = this.PlaylistFileChanged;
            if (handler != null)
            {
                handler(this, new PlaylistFileChangedEventArgs(mods.Added, mods.Deleted));
            }
        }

        private static readonly File[] EmptyFileArray = new File[0];

        internal void ReportFilesChanged(Modifications<File> mods, DateTime timeStamp)
        {
            this.ReportFilesChanged(mods.Added, mods.Modified, mods.Deleted, timeStamp);
        }

        /// <summary>
        /// Deleted files are flagged and their listeners called first. Modified files notify
        /// listeners and then raise FileRenamed when OldName is set; OldName is cleared so a later
        /// report does not repeat the rename. The bulk event follows, and the changed-property
        /// lists are cleared only after all handlers have run, so handlers can still read them.
        /// </summary>
        internal void ReportFilesChanged(IEnumerable<File> newFiles, IEnumerable<File> modifiedFiles, IEnumerable<File> deletedFiles, DateTime timeStamp)
        {
            if (newFiles == null)
            {
                newFiles = EmptyFileArray;
            }

            if (deletedFiles == null)
            {
                deletedFiles = EmptyFileArray;
            }

            if (modifiedFiles == null)
            {
                modifiedFiles = EmptyFileArray;
            }

            foreach (var file in deletedFiles)
            {
                file.IsDeleted = true;
                this.ReportChanges(file);
            }

            foreach (var file in modifiedFiles)
            {
                this.ReportChanges(file);
                if (file.OldName != null)
                {
                    this.ReportFileRenamed(file);
                    file.OldName = null;
                }
            }

            var handler = this.FilesChanged;

            if (handler != null)
            {
                handler(
                    this,
                    new MediaLibraryFilesChangedEventArgs(
                        newFiles,
                        modifiedFiles,
                        deletedFiles,
                        timeStamp));
            }

            ClearFileChangedList(newFiles);
            ClearFileChangedList(modifiedFiles);
            ClearFileChangedList(deletedFiles);
        }

        private static void ClearFileChangedList(IEnumerable<File> files)
        {
            foreach (var file in files)
            {
                file.ClearLastChangedPropertiesList();
            }
        }

        private void ReportFileRenamed(File file)
        {
            var handler = this.FileRenamed;
            if (handler != null)
            {
                handler(
                    this,
                    new FileRenameEventArgs(
                        file,
                        file.OldName,
                        file.FileName));
            }
        }

        internal void ReportPlaylistsChanged(Modifications<Playlist> mods)
        {
            var handler = this.PlaylistsChanged;
            if (handler != null)
            {
                handler(
                    this,
                    new PlaylistsChangedEventArgs(
                        mods.Added,
                        mods.Modified,
                        mods.Deleted));
            }
        }

        /// <summary>
        /// Tag.OnTagChanged handles deleted tags before TagsChanged subscribers are told about
        /// them.
        /// </summary>
        internal void ReportTagsChanged(Modifications<Tag> mods)
        {
            if (mods.Deleted != null && mods.Deleted.Any())
            {
                Tag.OnTagChanged(this, mods.Deleted);
            }

            var handler = this.TagsChanged;
            if (handler != null)
            {
                handler(
                    this,
                    new TagsChangedEventArgs(
                        mods.Added,
                        mods.Deleted,
                        mods.ModifiedWModifications));
            }
        }

        internal void ReportTagkeyListChanged(TagKeyListChangedEventArgs eventArg)
        {
            var handler = this.TagKeyListChanged;
            if (handler != null)
            {
                handler(this, eventArg);
            }
        }

        /// <summary>
        /// Modified folders with an OldName raise FolderRenamed, refresh their files' folder links
        /// and notify file listeners, then lose their OldName. Added and deleted folders raise
        /// FolderChanged; modified folders without a rename raise nothing.
        /// </summary>
        internal void ReportFolderChanges(Modifications<Folder> mods)
        {
            var modifiedFolders = mods.Modified.Where(folder => folder.OldName != null).ToArray();
            var folderRenamed = FolderRenamed;
            foreach (var folder in modifiedFolders)
            {
                if (folderRenamed != null)
                {
                    folderRenamed(this, new FolderRenameEventArgs(folder, folder.OldName, folder.FolderName));
                }

                this.UpdateFilesOnChangedFolder(folder);
                folder.OldName = null;
            }

            foreach (var folder in mods.Added)
            {
                if (this.FolderChanged != null)
                {
                    this.FolderChanged(this, new FolderChangedEventArgs(folder, FolderChangedType.Added));
                }
            }

            foreach (var folder in mods.Deleted)
            {
                if (this.FolderChanged != null)
                {
                    this.FolderChanged(this, new FolderChangedEventArgs(folder, FolderChangedType.Deleted));
                }
            }
        }

        /// <summary>
        /// Every modified drive refreshes its files and notifies their listeners, and a rename
        /// event is raised only when OldName is set. The flag makes the next UpdateNetworkDrives
        /// re-query the remote drive list.
        /// </summary>
        internal void ReportDriveChanges(Modifications<Drive> mods)
        {
            var driveRenamed = this.DriveRenamed;
            foreach (var drive in mods.Modified)
            {
                if (driveRenamed != null && drive.OldName != null)
                {
                    driveRenamed(this, new DriveRenameEventArgs(drive, drive.OldName, drive.DriveName));
                }

                this.UpdateFilesOnChangedVolume(drive);
                drive.OldName = null;
            }

            isDrivesChanged = true;
        }

        /// <summary>
        /// Person, face, place, share and their file links pass ModifiedWModifications rather than
        /// Modified to their event arguments, like TagsChanged.
        /// </summary>
        internal void ReportPersonChanged(Modifications<Person> mods)
        {
            var handler = this.PersonChanged;
            if (handler != null)
            {
                handler(
                    this,
                    new PersonChangedEventArgs(
                        mods.Added,
                        mods.ModifiedWModifications,
                        mods.Deleted));
            }
        }

        internal void ReportFaceChanged(Modifications<Face> mods)
        {
            var handler = this.FaceChanged;
            if (handler != null)
            {
                handler(
                    this,
                    new FaceChangedEventArgs(
                        mods.Added,
                        mods.ModifiedWModifications,
                        mods.Deleted));
            }
        }

        internal void ReportSmartAlbumTagsChanged(Modifications<SmartAlbumTag> mods)
        {
            var handler = this.SmartAlbumTagChanged;
            if (handler != null)
            {
                handler(
                    this,
                    new SmartAlbumTagsChangedEventArgs(
                        mods.Added,
                        mods.Deleted));
            }
        }

        internal void ReportSmartAlbumsChanged(Modifications<SmartAlbum> mods)
        {
            var handler = this.SmartAlbumsChanged;
            if (handler != null)
            {
                handler(
                    this,
                    new SmartAlbumsChangedEventArgs(
                        mods.Added,
                        mods.Modified,
                        mods.Deleted));
            }
        }

        internal void ReportPlaceChanged(Modifications<Place> mods)
        {
            var handler = this.PlaceChanged;
            if (handler != null)
            {
                handler(
                    this,
                    new PlaceChangedEventArgs(
                        mods.Added,
                        mods.ModifiedWModifications,
                        mods.Deleted));
            }
        }

        internal void ReportPlaceFileChanged(Modifications<PlaceFile> mods)
        {
            var handler = this.PlaceFileChanged;
            if (handler != null)
            {
                handler(
                    this,
                    new PlaceFileChangedEventArgs(
                        mods.Added,
                        mods.ModifiedWModifications,
                        mods.Deleted));
            }
        }

        internal void ReportShareChanged(Modifications<Share> mods)
        {
            var handler = this.ShareChanged;
            if (handler != null)
            {
                handler(
                    this,
                    new ShareChangedEventArgs(
                        mods.Added,
                        mods.ModifiedWModifications,
                        mods.Deleted));
            }
        }

        internal void ReportShareFileChanged(Modifications<ShareFile> mods)
        {
            var handler = this.ShareFileChanged;
            if (handler != null)
            {
                handler(
                    this,
                    new ShareFileChangedEventArgs(
                        mods.Added,
                        mods.ModifiedWModifications,
                        mods.Deleted));
            }
        }

        /// <summary>
        /// Creates the database folder as a side effect, then doubles single quotes. For example, a
        /// folder named "it's" appears as "it''s" inside the connection string.
        /// </summary>
        private static string BuildConnectionString(string filePath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            var escapedPath = filePath.Replace("'", "''");
            return String.Format(CultureInfo.InvariantCulture, ConnectionStringTemplate, escapedPath);
        }

        /// <summary>
        /// For example, prefix "media" gives "&lt;libraryFolder&gt;\media.1.db"; the ".1" is part
        /// of the fixed name, not a schema version.
        /// </summary>
        private static string BuildDatabaseFilePath(string libraryFolder, string fileNamePrefix)
        {
            return Path.Combine(libraryFolder, fileNamePrefix + ".1.db");
        }

        /// <summary>
        /// One schema step: the embedded script resource name, an optional action run after the
        /// script with the context and this version, and the version it moves the store to.
        /// </summary>
        private struct DatabaseVersion
        {
            public string SetupScriptResource;

            public Action<Entities, Version> CustomSetupAction;

            public Version Version;
        }

        /// <summary>
        /// Optional static cap on upgrades: UpgradeDatabase stops before steps above it and expects
        /// the store to report exactly it, and InitDatabase skips device handling when it differs
        /// from EndVersion. Null means no cap.
        /// </summary>
        internal static Version HighestVersion { get; set; }

        internal static Version EndVersion
        {
            get
            {
                return databaseVersions.Last().Version;
            }
        }

        private static void SampleCustomSetupAction(Entities entities, Version version)
        {
        }

        /// <summary>
        /// Rejects any version other than 1.14. It does nothing on a brand-new database; otherwise
        /// it migrates file tags directly over the raw store connection.
        /// </summary>
        private static void CustomSetupAction_1_14(Entities entities, Version version)
        {
            if (version.Major != 1 || version.Minor != 14)
            {
                throw new ArgumentException("version should be 1.14", nameof(version));
            }

            if (entities.MediaLibrary.isBrandNewDatabase)
            {
                return;
            }

            FileTag2.UpgradeFromOldFileTag(((EntityConnection)entities.Connection).StoreConnection);
        }

        /// <summary>
        /// Rejects any version other than 1.15. On an existing database it first fills missing
        /// folder ids and then groups unnamed faces under persons, both over the raw SQLite
        /// connection.
        /// </summary>
        private static void CustomSetupAction_1_15(Entities entities, Version version)
        {
            if (version.Major != 1 || version.Minor != 15)
            {
                throw new ArgumentException("version should be 1.15", nameof(version));
            }

            if (entities.MediaLibrary.isBrandNewDatabase)
            {
                return;
            }

            var poseConnection = ((EntityConnection)entities.Connection).StoreConnection as SQLiteConnection;

            entities.MediaLibrary.CramFolderMediaObjectId(poseConnection);
            entities.MediaLibrary.UprgradeUnnamedFaces(poseConnection);
        }

        private static Version GetCurrentDataStoreSchemeVersion(SQLiteConnection storeConnection)
        {
            if (storeConnection.State != ConnectionState.Open)
            {
                storeConnection.Open();
            }

            using (var cmd = new SQLiteCommand(storeConnection))
            {
                var dataStoreSchemeVersion = new Version();
                cmd.CommandText = "PRAGMA user_version;";
                using (var reader = cmd.ExecuteReader(CommandBehavior.SingleRow))
                {
                    if (reader.Read())
                    {
                        dataStoreSchemeVersion = new Version((int)(long)reader[0], 0);
                    }
                }

                if (dataStoreSchemeVersion.Major == 0)
                {
                    return dataStoreSchemeVersion;
                }

                cmd.CommandText = "SELECT value FROM Configuration WHERE key=@key";
                cmd.Parameters.Add(new SQLiteParameter("key", "Database.Version.Version"));
                using (var reader = cmd.ExecuteReader(CommandBehavior.SingleRow))
                {
                    Version configDataStoreSchemeVersion;
                    if (reader.Read() &&
                        VersionHelper.TryParse(reader[0] as string, out configDataStoreSchemeVersion))
                    {
                        dataStoreSchemeVersion = configDataStoreSchemeVersion;
                    }
                }

                return dataStoreSchemeVersion;
            }
        }

        /// <summary>
        /// Reads an embedded resource of this assembly as text; a missing resource yields an empty
        /// string.
        /// </summary>
        private static string GetSqlScriptFromResources(string resourceName)
        {
            var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
            if (stream == null)
            {
                return string.Empty;
            }

            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private Entities CreateObjectContext()
        {
            try
            {
                return new Entities(BuildConnectionString(this.dataStoreFilePath))
                {
                    MediaLibrary = this
                };
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
            }

            return null;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        [SuppressMessage("Microsoft.Security", "CA2100:Review SQL queries for security vulnerabilities", Justification = "Query is a static resource.")]
        public void RunSqlCommand(IEnumerable<string> sqlCommands)
        {
            if(sqlCommands == null)
            {
                return;
            }

            try
            {
                var connection = (SQLiteConnection)((EntityConnection)this.Entities.Connection).StoreConnection;

                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }

                using (var transaction = connection.BeginTransaction())
                {
                    using (var command = connection.CreateCommand())
                    {
                        foreach (string sqlCommand in sqlCommands)
                        {
                            command.CommandText = sqlCommand;
                            command.ExecuteNonQuery();
                        }
                    }

                    transaction.Commit();
                }
            }
            catch(Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
            }
        }
        [SuppressMessage("Microsoft.Security", "CA2100:Review SQL queries for security vulnerabilities")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public IList<string> QuerySqlCommand(IEnumerable<string> sqlCommands)
        {
            List<string> retList = new List<string>();

            if (sqlCommands == null)
            {
                return retList;
            }

            try
            {
                var connection = (SQLiteConnection)((EntityConnection)this.Entities.Connection).StoreConnection;

                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }

                using (var transaction = connection.BeginTransaction())
                {
                    using (var command = connection.CreateCommand())
                    {
                        foreach (string sqlCommand in sqlCommands)
                        {
                            command.CommandText = sqlCommand;
                            using (var reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    int totalFieldCount = (int)reader.FieldCount;
                                    string rowString = string.Empty;
                                    for (int i = 0; i < totalFieldCount; i++)
                                    {
                                        if (i == 0)
                                        {
                                            rowString += reader.GetValue(i);
                                        }
                                        else
                                        {
                                            rowString += "|" + reader.GetValue(i);
                                        }
                                    }

                                    retList.Add(rowString);
                                }
                            }
                        }
                    }

                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
            }

            return retList;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        [SuppressMessage("Microsoft.Security", "CA2100:Review SQL queries for security vulnerabilities", Justification = "Query is a static resource.")]
        private void UpgradeDatabase()
        {
            bool mutexAcquired = false;
            using (var mutex = new Mutex(false, "MediaHomeInitDatabase"))
            {
                try
                {
                    try
                    {
                        if (!mutex.WaitOne(30000))
                        {
                            var application = Application.Current;
                            if (application != null)
                            {
                                application.Dispatcher.BeginInvoke(
                                    new Action(() => { Application.Current.Shutdown(); }),
                                    new object[0]);
                            }

                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        MHStackTrace.Instance.Trace(ex);
                    }

                    mutexAcquired = true;
                    var connection = (SQLiteConnection)((EntityConnection)this.Entities.Connection).StoreConnection;
                    var dataStoreSchemeVersion = GetCurrentDataStoreSchemeVersion(connection);
                    // A deferred query, so it is evaluated again at each use against the version
                    // read above.
                    var pendingVersions = databaseVersions.Where(v => dataStoreSchemeVersion < v.Version).OrderBy(v => v.Version);

                    MediaLibraryUpgradingEvent upgradingEvent;
                    // A store at 0.0, or one with nothing pending, is flagged brand new, and the
                    // callback then gets EndVersion as both start and end. A store with pending
                    // steps gets its current version and the last pending version.
                    if (dataStoreSchemeVersion.Major != 0 && pendingVersions.Any())
                    {
                        this.isBrandNewDatabase = false;
                        upgradingEvent = new MediaLibraryUpgradingEvent(dataStoreSchemeVersion, pendingVersions.Last().Version);
                    }
                    else
                    {
                        this.isBrandNewDatabase = true;
                        upgradingEvent = new MediaLibraryUpgradingEvent(databaseVersions.Last().Version, databaseVersions.Last().Version);
                    }

                    if (this.databseUpgradingCallback != null)
                    {
                        this.databseUpgradingCallback(upgradingEvent);
                    }

                    foreach (var databaseVersion in pendingVersions)
                    {
                        // Steps above HighestVersion are not run; because the list is ordered, the
                        // loop can stop at the first one.
                        if (HighestVersion != null && databaseVersion.Version > HighestVersion)
                        {
                            break;
                        }

                        if (databaseVersion.SetupScriptResource != null)
                        {
                            if (connection.State != ConnectionState.Open)
                            {
                                connection.Open();
                            }

                            using (var cmd = new SQLiteCommand(connection))
                            {
                                try
                                {
                                    cmd.CommandText = GetSqlScriptFromResources(databaseVersion.SetupScriptResource);
                                    cmd.ExecuteNonQuery();
                                }
                                catch (Exception ex)
                                {
                                    MHStackTrace.Instance.Trace(ex);
                                }
                            }
                        }

                        if (databaseVersion.CustomSetupAction != null)
                        {
                            databaseVersion.CustomSetupAction(this.Entities, databaseVersion.Version);
                        }
                    }

                    // The version is read back from the store rather than written here, so each
                    // step's script or action has to record its own version. If the result differs
                    // from the expected one, InvalidDatabaseException is thrown, for example when
                    // a step was capped or a script failed.
                    var expectedVersion = RequiredDataStoreSchemeVersion;
                    if (HighestVersion != null)
                    {
                        expectedVersion = HighestVersion;
                    }

                    var foundVersion = GetCurrentDataStoreSchemeVersion(connection);
                    if (expectedVersion != foundVersion)
                    {
                        throw new InvalidDatabaseException(
                            string.Format(
                                CultureInfo.InvariantCulture,
                                "Incompatible database version found in \"{0}\".\nExpected version: {1}\nFound version: {2}",
                                this.dataStoreFilePath,
                                expectedVersion,
                                foundVersion),
                            expectedVersion,
                            foundVersion);
                    }
                }
                finally
                {
                    if (mutexAcquired)
                    {
                        mutex.ReleaseMutex();
                    }
                }
            }
        }

        /// <summary>
        /// Public entry point for an external watcher. It updates the drive on the Dispatcher and,
        /// unlike the DeviceChangeMonitor handler, raises DeviceChanged whatever the supported
        /// features.
        /// </summary>
        public void OnDeviceWatcherDeviceChanged(string driveName, bool isOffline)
        {
            var args = new DeviceChangedEventArgs { IsOffline = isOffline, DeviceName = driveName };
            var operation = this.BeginUpdateDeviceState(args);
            operation.Completed += (s, args1) =>
            {
                var result = operation.Result as Drive;
                if (result != null)
                {
                    this.ReportDeviceChanged(result);
                }
            };
        }

        /// <summary>
        /// Drive state is updated for every device notification, but DeviceChanged is raised only
        /// when DriveManagement is supported.
        /// </summary>
        private void DeviceChangeMonitor_DeviceChanged(object sender, DeviceChangedEventArgs e)
        {
            var operation = this.BeginUpdateDeviceState(e);
            if ((this.SupportedFeatures & LibraryFeatures.DriveManagement) != 0)
            {
                operation.Completed += (s, args) =>
                {
                    var result = operation.Result as Drive;
                    if (result != null)
                    {
                        this.ReportDeviceChanged(result);
                    }
                };
            }
        }

        private void ReportDeviceChanged(Drive changedDevice)
        {
            var deviceChanged = this.DeviceChanged;
            if (deviceChanged != null)
            {
                deviceChanged(this, new MediaLibraryDeviceChangedEventArgs(changedDevice));
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private Drive UpdateDeviceState(DeviceChangedEventArgs e)
        {
            this.VerifyAccess();
            Drive updatedDrive = null;

            try
            {
                if (e.IsOffline)
                {
                    updatedDrive = this.Entities.Drive.FirstOrDefault(
                        drive => drive.IsConnected && drive.DriveName == e.DeviceName);

                    if (updatedDrive != null)
                    {
                        updatedDrive.IsConnected = false;
                    }
                }
                else
                {
                    var newVolumeDescriptor = VolumeDescriptor.TryFromDriveName(e.DeviceName);
                    if (newVolumeDescriptor != null)
                    {
                        updatedDrive = Drive.BestMatch(this.Entities.Drive.ToList(), newVolumeDescriptor);
                        if (updatedDrive != null)
                        {
                            updatedDrive.IsConnected = true;
                            updatedDrive.DriveName = e.DeviceName;
                        }
                    }
                }

                this.Save();
            }
            catch (Exception ex)
            {
                if (ex is EntityException)
                {
                    MHStackTrace.Instance.TraceInformation("UpdateDeviceState DBPATH=>", this.libraryFolder);
                }
                MHStackTrace.Instance.Trace(ex);
            }

            return updatedDrive;
        }

        /// <summary>
        /// The operation's Result is the Drive from UpdateDeviceState, or null.
        /// </summary>
        private DispatcherOperation BeginUpdateDeviceState(DeviceChangedEventArgs e)
        {
            return this.Dispatcher.BeginInvoke(
                new Func<DeviceChangedEventArgs, Drive>(
                    args =>
                        {
                            return this.UpdateDeviceState(args);
                        }), e);
        }

        /// <summary>
        /// Reattaches each folder to the drive and each file to its folder, and calls ReportChanges
        /// so per-file listeners see paths that now derive from the updated drive.
        /// </summary>
        private void UpdateFilesOnChangedVolume(Drive updatedDrive)
        {
            foreach (var folder in updatedDrive.Folders)
            {
                folder.Drive = updatedDrive;
                foreach (var file in folder.Files)
                {
                    file.Folder = folder;
                    this.ReportChanges(file);
                }
            }
        }

        private void UpdateFilesOnChangedFolder(Folder updatedFolder)
        {
            foreach (var file in updatedFolder.Files)
            {
                file.Folder = updatedFolder;
                this.ReportChanges(file);
            }
        }

        /// <summary>
        /// Refreshes the Configuration set from the store before reading, so values saved through
        /// other contexts are seen. A missing key returns defaultValue.
        /// </summary>
        public long ReadConfigurationValue(string key, long defaultValue)
        {
            long value = defaultValue;
            this.Entities.Refresh(RefreshMode.StoreWins, this.Entities.Configuration);

            var config = Configuration.GetConfiguration(this.Entities, key);
            if (config != null)
            {
                if (!long.TryParse(config.Value, out value))
                {
                    Toolkit.Logger.Error("Wrong configuration format from MediaLib");
                }
            }

            return value;
        }
        private void WriteConfigurationValue(string key, long value)
        {
            var stringValue = value.ToString(CultureInfo.InvariantCulture);
            this.WriteConfigurationValue(key, stringValue);
        }

        /// <summary>
        /// Inserts the key or updates its value only when it differs, without saving; the caller's
        /// Save persists it.
        /// </summary>
        private void WriteConfigurationValue(string key, string value)
        {
            var config = Configuration.GetConfiguration(this.Entities, key);
            if (config == null)
            {
                config = Configuration.CreateConfiguration(key, value.ToString(CultureInfo.InvariantCulture));
                this.Entities.AddToConfiguration(config);
            }
            else if (config.Value != value)
            {
                config.Value = value;
            }
        }

        /// <summary>
        /// Sentinel index meaning "use the global provider's current index". For example,
        /// StoreLastMetadataUpdateIndex(-1) stores LastChangeMetadataIndex instead of -1.
        /// </summary>
        internal const long LastUpdateIndexFromSmm = -1;
        internal void StoreLastMetadataUpdateIndex(long updateIndex)
        {
            this.WriteLastMetadataUpdateIndex(updateIndex);
            // Saved without raising change reports.
            this.SaveNotReport(); // No one is interested in this information
        }

        internal void StoreLastPathmapperUpdateIndex(long updateIndex)
        {
            this.WriteLastPathmapperUpdateIndex(updateIndex);
            this.Save(); // FolderId must be stored
        }

        private void WriteLastPathmapperUpdateIndex(long updateIndex)
        {
            if (updateIndex == MediaLibrary.LastUpdateIndexFromSmm)
            {
                updateIndex = MediaLibrary.globalMetadataProvider.LastChangePathMapperIndex;
            }

            this.WriteConfigurationValue("Gmds.PathMapperLastUpdate.Index", updateIndex);
        }

        private void WriteLastMetadataUpdateIndex(long updateIndex)
        {
            if (updateIndex == MediaLibrary.LastUpdateIndexFromSmm)
            {
                updateIndex = MediaLibrary.globalMetadataProvider.LastChangeMetadataIndex;
            }

            this.WriteConfigurationValue("Gmds.MetadataLastUpdate.Index", updateIndex);
        }

        public void Invoke(Action action)
        {
            this.Dispatcher.Invoke(action);
        }

        public void Invoke(Action<MediaLibrary> action)
        {
            this.Dispatcher.Invoke(
                new Action(() =>
                    {
                        action(this);
                    }));
        }

        public void Invoke<TArgument>(TArgument arg, Action<MediaLibrary, TArgument> action)
        {
            this.Dispatcher.Invoke(
                new Action(() =>
                    {
                        action(this, arg);
                    }));
        }

        public TResult Invoke<TResult>(Func<TResult> func)
        {
            return this.Dispatcher.Invoke(func);
        }

        public TResult Invoke<TResult>(Func<MediaLibrary, TResult> func)
        {
            return this.Dispatcher.Invoke(
                new Func<TResult>(() =>
                    {
                        return func(this);
                    }));
        }

        public TResult Invoke<TArgument, TResult>(TArgument arg, Func<MediaLibrary, TArgument, TResult> func)
        {
            return this.Dispatcher.Invoke(
                    new Func<TResult>(
                        () =>
                        {
                            return func(this, arg);
                        }));
        }

        /// <summary>
        /// The BeginInvoke overloads queue the work on the Dispatcher, at normal or the given
        /// priority, and return the operation at once.
        /// </summary>
        public DispatcherOperation BeginInvoke(Action action)
        {
            return this.Dispatcher.BeginInvoke(action);
        }

        public DispatcherOperation BeginInvoke(Action<MediaLibrary> action)
        {
            return this.Dispatcher.BeginInvoke(
                new Action(() =>
                    {
                        action(this);
                    }));
        }

        public DispatcherOperation BeginInvoke<TArgument>(TArgument arg, Action<MediaLibrary, TArgument> action)
        {
            return this.Dispatcher.BeginInvoke(
                new Action(() =>
                    {
                        action(this, arg);
                    }));
        }

        public DispatcherOperation BeginInvoke(DispatcherPriority priority, Action action)
        {
            return this.Dispatcher.BeginInvoke(priority, action);
        }

        public DispatcherOperation BeginInvoke(DispatcherPriority priority, Action<MediaLibrary> action)
        {
            return this.Dispatcher.BeginInvoke(
                priority,
                new Action(() =>
                    {
                        action(this);
                    }));
        }

        public DispatcherOperation BeginInvoke<TArgument>(DispatcherPriority priority, TArgument arg, Action<MediaLibrary, TArgument> action)
        {
            return this.Dispatcher.BeginInvoke(
                priority,
                new Action(() =>
                    {
                        action(this, arg);
                    }));
        }

        /// <summary>
        /// Row id of the most recent insert, captured by the SQLite update hook during
        /// UprgradeUnnamedFaces.
        /// </summary>
        private long addId;

        private void SQLiteUpdateEventHandler(object sender, UpdateEventArgs e)
        {
            if (e.Event == UpdateEventType.Insert)
            {
                this.addId = e.RowId;
            }
        }

        /// <summary>
        /// Works only while SQLiteUpdateEventHandler is hooked, because the new Person's key is
        /// read back from addId after the insert.
        /// </summary>
        private long CreateUnnamedPerson(DbCommand cmd, long faceKey)
        {
            cmd.CommandText = string.Format(
                CultureInfo.InvariantCulture,
                "INSERT INTO Person (FKKeyFace, PersonName) VALUES ({0}, \"\")",
                faceKey);
            cmd.ExecuteNonQuery();
            return this.addId;
        }

        private static void UpdateUnnamedFace(DbCommand cmd, PartialFace face)
        {
            cmd.CommandText = string.Format(
                CultureInfo.InvariantCulture,
                "UPDATE Face SET FKPerson={0} WHERE PKFace={1}",
                face.PersonKey,
                face.FaceKey);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Sets State to 2, the state that GetUnnamedRootFaces selects on.
        /// </summary>
        private static void UpdateUnnamedFaceState(DbCommand cmd, PartialFace face)
        {
            cmd.CommandText = string.Format(
                CultureInfo.InvariantCulture,
                "UPDATE Face SET State=2 WHERE PKFace={0}",
                face.FaceKey);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Rows from the Face table in the upgrade; instances compare by FaceKey so sorted lists
        /// can be searched with BinarySearch.
        /// </summary>
        private class PartialFace : IComparable<PartialFace>
        {
            public long FaceKey
            {
                get;
                set;
            }

            public long MatchingFaceKey
            {
                get;
                set;
            }

            public long PersonKey
            {
                get;
                set;
            }

            public int CompareTo(PartialFace other)
            {
                if (other == null)
                {
                    return 1;
                }

                return (int)(this.FaceKey - other.FaceKey);
            }
        }

        /// <summary>
        /// Reads the face key from column 0 and, when readMore is set, the matching face key from
        /// column 1.
        /// </summary>
        private static List<PartialFace> GetFaces(DbCommand queryCmd, string cmdText, bool readMore = true)
        {
            var result = new List<PartialFace>();

            queryCmd.CommandText = cmdText;

            using (var reader = queryCmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    var mdr = new PartialFace
                                  {
                                      FaceKey = reader.GetInt64(0)
                                  };
                    if (readMore)
                    {
                        mdr.MatchingFaceKey = reader.GetInt64(1);
                    }

                    result.Add(mdr);
                }
            }

            return result;
        }

        /// <summary>
        /// Root faces have State 2 and no person, ordered by key, which keeps them valid for
        /// BinarySearch.
        /// </summary>
        private static List<PartialFace> GetUnnamedRootFaces(DbCommand queryCmd)
        {
            const string QueryCmdText = "SELECT PKFace,FKMatchingFace FROM Face WHERE State == 2 AND FKPerson <= 0 ORDER BY PKFace";
            return GetFaces(queryCmd, QueryCmdText);
        }

        /// <summary>
        /// Child faces have any other state and no person; they are ordered by their matching face
        /// key, not their own key.
        /// </summary>
        private static List<PartialFace> GetUnnamedChildFaces(DbCommand queryCmd)
        {
            const string QueryCmdText = "SELECT PKFace,FKMatchingFace FROM Face WHERE State != 2 AND FKPerson <= 0 ORDER BY FKMatchingFace ASC";
            return GetFaces(queryCmd, QueryCmdText);
        }

        /// <summary>
        /// Faces that belong to a person with an empty name but do not have State 2.
        /// </summary>
        private static List<PartialFace> GetUnnnamedPersonFaces(DbCommand queryCmd)
        {
            const string QueryCmdText = "SELECT PKFace FROM Face, Person WHERE Face.FKPerson == Person.PKPerson AND Person.PersonName == '' AND Face.State != 2";
            return GetFaces(queryCmd, QueryCmdText, false);
        }

        /// <summary>
        /// Follows MatchingFaceKey links through first, which is sorted by FaceKey, until a key is
        /// not found there. It then looks that key up in second and returns its PersonKey, or 0
        /// when it is not there. Example: child 7 matches 5, child 5 matches 3, and 3 is no child;
        /// root 3 has person 40, so the result is 40.
        /// </summary>
        private static long GetRootPersonKey(long matchingFaceKey, List<PartialFace> first, List<PartialFace> second)
        {
            long result = 0;
            var item = new PartialFace() { FaceKey = matchingFaceKey };

            while (true)
            {
                var index = first.BinarySearch(item);
                if (index < 0)
                {
                    break;
                }

                item.FaceKey = first[index].MatchingFaceKey;
            }

            var index2 = second.BinarySearch(item);
            if (index2 >= 0)
            {
                item.FaceKey = second[index2].MatchingFaceKey;
                result = second[index2].PersonKey;
            }

            return result;
        }

        /// <summary>
        /// In one transaction: each unnamed root face gets a new unnamed Person and is linked to
        /// it; each child face is linked to the person of the root at the end of its matching
        /// chain; faces of unnamed persons get State 2. sortedRoots holds the child faces re-sorted
        /// by their own key so the chain can be followed. The update hook is removed after the
        /// commit.
        /// </summary>
        private void UprgradeUnnamedFaces(SQLiteConnection connection)
        {
            connection.Update += this.SQLiteUpdateEventHandler;
            using (var transaction = connection.BeginTransaction())
            {
                using (var updateCmd = connection.CreateCommand())
                {
                    var rootFaces = GetUnnamedRootFaces(updateCmd);

                    foreach (var face in rootFaces)
                    {
                        face.PersonKey = this.CreateUnnamedPerson(updateCmd, face.FaceKey);
                        if (face.PersonKey > 0)
                        {
                            UpdateUnnamedFace(updateCmd, face);
                        }
                    }

                    var childFaces = GetUnnamedChildFaces(updateCmd);

                    var sortedRoots = new List<PartialFace>(childFaces);
                    sortedRoots.Sort();

                    foreach (var face in childFaces)
                    {
                        var personKey = GetRootPersonKey(face.MatchingFaceKey, sortedRoots, rootFaces);
                        face.PersonKey = personKey;
                        if (personKey > 0)
                        {
                            UpdateUnnamedFace(updateCmd, face);
                        }
                    }

                    var unnamedPersons = GetUnnnamedPersonFaces(updateCmd);

                    foreach (var face in unnamedPersons)
                    {
                        UpdateUnnamedFaceState(updateCmd, face);
                    }
                }

                transaction.Commit();
            }

            connection.Update -= this.SQLiteUpdateEventHandler;
        }

        /// <summary>
        /// Row from the Folder and Drive tables used while filling in folder ids.
        /// </summary>
        internal class PartialFolder
        {
            public long FolderKey { get; set; }

            public string FolderName { get; set; }

            public string VolumeId { get; set; }
        }

        /// <summary>
        /// Folders without a positive folder id, together with their drive's VolumeId, ordered by
        /// folder key.
        /// </summary>
        private static List<PartialFolder> GetFoldersWithoutMediaObjectId(DbCommand queryCmd)
        {
            var result = new List<PartialFolder>();

            queryCmd.CommandText = "SELECT PKFolder, FolderName, VolumeId FROM Folder, Drive WHERE Folder.FKDrive == Drive.PKDrive AND Folder.MediaObjectFolderId <= 0 ORDER BY Folder.PKFolder";

            using (var reader = queryCmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    var mdr = new PartialFolder
                    {
                        FolderKey = reader.GetInt64(0),
                        FolderName = reader.GetString(1),
                        VolumeId = reader.GetString(2)
                    };

                    result.Add(mdr);
                }
            }

            return result;
        }

        /// <summary>
        /// Pairs folders and ids by position, so both lists must line up; null ids and ids of 0 or
        /// less are skipped.
        /// </summary>
        private static void StoreFolderMediaObjectIds(DbCommand cmd, List<PartialFolder> folderList, IEnumerable<IMediaObjectId> midList)
        {
            for (int i = 0; i < folderList.Count; i++)
            {
                var mid = midList.ElementAt(i);
                if (mid?.FolderId > 0)
                {
                    cmd.CommandText = string.Format(CultureInfo.InvariantCulture, "UPDATE Folder SET MediaObjectFolderId = {0} WHERE PKFolder = {1}", mid.FolderId, folderList[i].FolderKey);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void CramFolderMediaObjectId(SQLiteConnection connection)
        {
            List<PartialFolder> folderList = null;
            var midList = new List<IMediaPath>();
            var removeCacheID = new Stack<int>();
            using (var queryCmd = connection.CreateCommand())
            {
                folderList = GetFoldersWithoutMediaObjectId(queryCmd);
                var volumeDes = new SortedList<string, IVolumeDescriptor>();
                int totalCount = 0;

                foreach (var folder in folderList)
                {
                    totalCount++;
                    if (string.IsNullOrEmpty(folder.VolumeId))
                    {
                        // Old migrated database may have pathmapper cache here. It must not be slowly regenerated.
                        removeCacheID.Push(totalCount - 1);
                        continue;
                    }

                    IVolumeDescriptor des;
                    if (!volumeDes.TryGetValue(folder.VolumeId, out des))
                    {
                        des = VolumeDescriptor.Deserialize(folder.VolumeId);

                        volumeDes.Add(folder.VolumeId, des);
                    }

                    if (!LibraryAdapter.IsNamePlainInDatabase(this.SupportedFeatures))
                    {
                        try
                        {
                            folder.FolderName = Uri.UnescapeDataString(folder.FolderName);
                        }
                        catch (Exception ex)
                        {
                            MHStackTrace.Instance.Trace(ex);
                            removeCacheID.Push(totalCount - 1);
                            Toolkit.Logger.ErrorFormat("{0}\'s FolderName(i.e. {1}) in device db can not be Unescaped", folder.FolderKey, folder.FolderName);
                            continue;
                        }
                    }

                    midList.Add(MediaPath.CreateFromWindowsPath(des, folder.FolderName, true));
                }
            }

            // Indices were pushed in ascending order, so popping removes the highest first and the
            // rest stay valid. Example: skipping 1 and 3 of 5 removes 3, then 1, leaving folders
            // 0, 2 and 4, which line up with the three paths.
            while (removeCacheID.Count > 0)
            {
                folderList.RemoveAt(removeCacheID.Pop());
            }

            if (ObjectIdPathMapper != null && midList.Any())
            {
                var objectIds = ObjectIdPathMapper.GetObjectIds(midList);
                if (!objectIds.Any())
                {
                    return;
                }

                if (folderList.Count != objectIds.Count())
                {
                    Toolkit.Logger.ErrorFormat("Fatal error, all FolderMediaObjectIds cannot be upgraded");
                    return;
                }

                using (var transaction = connection.BeginTransaction())
                {
                    using (var updateCmd = connection.CreateCommand())
                    {
                        StoreFolderMediaObjectIds(updateCmd, folderList, objectIds);
                    }

                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Standard dispose pattern; there is no finalizer here, so disposing is true whenever this
        /// runs.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            try
            {
                if (!this.disposed)
                {
                    if (disposing)
                    {
                        if (this.allAsycInvokeFinishedHanlder != null)
                        {
                            this.allAsycInvokeFinishedHanlder.Dispose();
                            this.allAsycInvokeFinishedHanlder = null;
                        }

                        if (this.sharedSettingsSync != null)
                        {
                            this.sharedSettingsSync.Dispose();
                            this.sharedSettingsSync = null;
                        }

                        DeviceChangeMonitor.DeviceChanged -= this.DeviceChangeMonitor_DeviceChanged;
                        this.RemoveFromActiveContext();

                        if (this.Entities != null)
                        {
                            this.Entities.Dispose();
                            this.Entities = null;
                        }

                        DiskFullHandler.DetectDiskFullException -= this.DiskFullHandler_DetectDiskFullException;
                        if (this.FileEraser != null)
                        {
                            this.FileEraser.ErasingCompleted -= this.FileEraser_ErasingCompleted;
                        }

                        DriveDeviceMonitor.Instance.DriveDeviceChangedEvent -= this.DriveDeviceChanged;

                        if (this.networkDriveUpdateTimer != null)
                        {
                            this.networkDriveUpdateTimer.Dispose();
                            this.networkDriveUpdateTimer = null;
                        }
                    }
                }
            }
            finally
            {
                this.disposed = true;
            }
        }

        /// <summary>
        /// Blocks until every begun asynchronous invoke has ended; it returns at once when none is
        /// outstanding.
        /// </summary>
        internal void WaitAllAysncInvokeFinished()
        {
            this.allAsycInvokeFinishedHanlder.WaitOne();
        }

        /// <summary>
        /// The first outstanding begin resets the event and the last end sets it again. Example:
        /// two begins take the count to 2 with one reset; the ends take it to 1 and then 0, which
        /// sets it.
        /// </summary>
        internal void BeginAysncInvoke()
        {
            if (Interlocked.Increment(ref this.asycInvokeCount) == 1)
            {
                this.allAsycInvokeFinishedHanlder.Reset();
            }
        }

        internal void EndAysncInvoke()
        {
            if (Interlocked.Decrement(ref this.asycInvokeCount) == 0)
            {
                this.allAsycInvokeFinishedHanlder.Set();
            }
        }
    }
}
