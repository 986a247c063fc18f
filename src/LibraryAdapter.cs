using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Entity.Core;
using System.Data.SQLite;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

using Ellemex.Framework.MediaLibrary.FolderManagement;
using Ellemex.Framework.MediaLibrary.Helper;
using Ellemex.Framework.MediaLibrary.Properties;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmBasics.Helper;
using Ellemex.Framework.SmmContracts;
using Ellemex.Framework.SmmContracts.MediaLibrary;

namespace Ellemex.Framework.MediaLibrary
{
	/// <summary>
	/// Base class for all LibraryAdapter Implementation like Music, Pictures und Video
	/// </summary>
	[SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "Close is more appropriate.")]
	public abstract class LibraryAdapter
	{
		readonly string fileNamePrefix;
		volatile MediaLibrary mediaLibrary;

		/// <summary>
		/// Guards the static registry, which is shared by all adapters in the process.
		/// </summary>
		static object adapterLocker = new object();
		static Dictionary<Thread, LibraryAdapter> activeAdapters = new Dictionary<Thread, LibraryAdapter>();
		TaskScheduler taskScheduler;
		static readonly DelegateProfilerArguments profilerArguments = new DelegateProfilerArguments
			{
				MaxTimeInMilliseconds = 300,
				Message = "ML.Save Callback Too Slow:",
				ShallShowAssertion = false,
			};
		static readonly DelegateProfilerArguments beginInvokeProfilerArguments = new DelegateProfilerArguments
			{
				MaxTimeInMilliseconds = 300,
				Message = "LA.BegInv Too Slow Alert:",
				ShallShowAssertion = false,
			};
		readonly ThresholdProfiler prof = new ThresholdProfiler("LA.Invoke", 300);

		ISimpleIpc ipc;
		IGlobalMetadataProvider globalMetadataProvider;
		IGlobalStreamThumbnailProvider globalThumbnailProvider;
		ISharedIndexedFolderSettings sharedIndexerSettings;
		ForegroundThreadWithDispatcher thread;
		string libraryFolder = MediaLibrary.DefaultLibraryFolder;
		bool needUpdateDrives = true;

		object syncMediaLibrary = new object();

		internal const string keyThumbnailDatabaseCorruptionCount = "ThumbnailStreamProvider.CorruptionCount";

		/// <summary>
		/// Is triggered if the <see cref="MediaLibrary"/> is loaded.
		/// </summary>
		public event EventHandler<EventArgs> MediaLibraryLoaded;

		/// <summary>
		/// is triggered if the <see cref="MediaLibrary"/> is unloaded
		/// </summary>
		public event EventHandler<EventArgs> MediaLibraryUnloading;

		/// <summary>
		/// is triggered if a <see cref="Device"/> is added or removed
		/// </summary>
		public event EventHandler<MediaLibraryDeviceChangedEventArgs> DeviceChanged;

		/// <summary>
		/// is triggered if new files are added or old files are removed from the Library
		/// </summary>
		public event EventHandler<MediaLibraryFilesChangedEventArgs> FilesChanged;

		/// <summary>
		/// is triggered if a <see cref="Folder"/> is renamed
		/// </summary>
		public event EventHandler<FolderRenameEventArgs> FolderRenamed;

		/// <summary>
		/// is triggered if a <see cref="File"/> is renamed
		/// </summary>
		public event EventHandler<FileRenameEventArgs> FileRenamed;

		/// <summary>
		/// is triggered if a <see cref="Folder"/> is added or an already added folder modifies its Folder.ExcludeTypes
		/// renaming is handled by <see cref="FolderRenamed"/>
		/// </summary>
		public event EventHandler<FolderChangedEventArgs> FolderChanged;

		/// <summary>
		/// is triggered if one PlaylistFile is added/deleted/changed
		/// </summary>
		public event EventHandler<PlaylistFileChangedEventArgs> PlaylistFileChanged;

		/// <summary>
		/// is triggered if the FileScannerSettings changed
		/// </summary>
		public event EventHandler<EventArgs> FileScannerSettingsChanged;

		/// <summary>
		/// is triggered if the indexed folders changed
		/// </summary>
		public event EventHandler<IndexedFoldersChangedEventArgs> IndexedFoldersChanged;

		/// <summary>
		/// is triggered if the Medialibrary is corrupt, and the owner of this LibraryAdapter is expected to reset the DB using <see cref="MediaLibrary.RecreateDatabase"/>
		/// </summary>
		public static event EventHandler<DispatcherUnhandledExceptionEventArgs> DatabaseCorrupt;

		/// <summary>
		/// is triggered if a <see cref="Tag"/> is modified
		/// </summary>
		public event EventHandler<TagsChangedEventArgs> TagsChanged;

		/// <summary>
		/// is triggered if the overall <see cref="Tag"/> list changed
		/// </summary>
		public event EventHandler<TagKeyListChangedEventArgs> TagKeyListChanged;

		/// <summary>
		/// is triggered if a <see cref="Face"/> is modified
		/// </summary>
		public event EventHandler<FaceChangedEventArgs> FaceChanged;

		/// <summary>
		/// is triggered if Play lists are modified
		/// </summary>
		public event EventHandler<PlaylistsChangedEventArgs> PlaylistsChanged;

		/// <summary>
		/// is triggered if a <see cref="Person"/> is modified
		/// </summary>
		public event EventHandler<PersonChangedEventArgs> PersonChanged;

		/// <summary>
		/// is triggered if the erasing of files completed, persistence of file erasing is guaranteed
		/// </summary>
		public event EventHandler<ErasingCompletedEventArgs> ErasingCompleted;

		/// <summary>
		/// is triggered if a <see cref="Tag"/> of a <see cref="SmartAlbum"/> is modified
		/// </summary>
		public event EventHandler<SmartAlbumTagsChangedEventArgs> SmartAlbumTagChanged;

		/// <summary>
		/// is triggered if the list of <see cref="SmartAlbum"/> is modified
		/// </summary>
		public event EventHandler<SmartAlbumsChangedEventArgs> SmartAlbumsChanged;

		/// <summary>
		/// Is triggered, if the state of a drive (physical, network or other) was updated.
		/// </summary>
		public event EventHandler<EventArgs> DriveStateUpdated;

		/// <summary>
		/// is triggered if the list of <see cref="Place"/> is modified.
		/// </summary>
		public event EventHandler<PlaceChangedEventArgs> PlaceChanged;

		/// <summary>
		/// is triggered if files of a <see cref="Place"/> is modified.
		/// </summary>
		public event EventHandler<PlaceFileChangedEventArgs> PlaceFileChanged;

		/// <summary>
		/// is triggered if the list of <see cref="Share"/> is modified.
		/// </summary>
		public event EventHandler<ShareChangedEventArgs> ShareChanged;

		/// <summary>
		/// is triggered if files of a <see cref="Share"/> is modified.
		/// </summary>
		public event EventHandler<ShareFileChangedEventArgs> ShareFileChanged;

		/// <summary>
		/// constructs a new LibraryAdapter
		/// </summary>
		/// <param name="fileNamePrefix">unique name of the medialibrary, like Music or Pictures</param>
		/// <param name="isReadOnly">when true, the MediaLibrary will not accept any incoming calls, no events are triggered and no database access is made</param>
		///  <param name="supportedFeatures">the supported features defined by this instance</param>
		/// <param name="ipc">A <see cref="ISimpleIpc"/> instance. This module can use an object for exchanging short informational text messages if a global IPC instance is available. (by default <c>null</c>). </param>
		/// <param name="globalMetadataProvider">A <see cref="IGlobalMetadataProvider"/> instance. This module can use central SMM tagging database in read-only mode for reading metadata separately from the metadata of its local library. (by default <c>null</c>). </param>
		/// <param name="thumbnailProvider">A <see cref="IGlobalStreamThumbnailProvider"/> instance. This module can use central SMM thumbnail cache in read-only mode for reading images and reconstructing the local library. (by default <c>null</c>). </param>
		/// <param name="objectIdPathMapper">A <see cref="IObjectIdPathMapper"/> instance that can convert local paths to other file system paths containing the same file.</param>
		/// <param name="sharedIndexerSettings">Global settings for media file indexing.</param>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage","CA2214:DoNotCallOverridableMethodsInConstructors", Justification="Part of Ellemex API. Fix cannot be released")]
		protected LibraryAdapter(string fileNamePrefix, bool isReadOnly, LibraryFeatures supportedFeatures, ISimpleIpc ipc, IGlobalMetadataProvider globalMetadataProvider, IGlobalStreamThumbnailProvider thumbnailProvider, IObjectIdPathMapper objectIdPathMapper, ISharedIndexedFolderSettings sharedIndexerSettings)
		{
			Trace.TraceInformation("LibraryAdapter(), " + fileNamePrefix);

			// One dedicated MTA thread per adapter; all database work for this library is meant to
			// run on it.
			thread = new ForegroundThreadWithDispatcher(fileNamePrefix + ".DatabaseDispatcherThread", ApartmentState.MTA);

			this.fileNamePrefix = fileNamePrefix;
			IsReadOnly = isReadOnly;
			SupportedFeatures = supportedFeatures;
			this.ipc = ipc;
			if (ipc != null)
			{
				ipc.MessageReceived += IpcMessageReceived;
			}
			this.globalMetadataProvider = globalMetadataProvider;
			globalThumbnailProvider = thumbnailProvider;
			ObjectIdPathMapper = objectIdPathMapper;
			this.sharedIndexerSettings = sharedIndexerSettings;

			// Hooked before the thread is registered, so any exception the dispatcher does not
			// handle reaches the corruption and disk-full handling below.
			thread.Dispatcher.UnhandledException += databaseDispatcherThread_UnhandledException;

			lock (adapterLocker)
			{
				// The registry is keyed by the database thread, which is how FromThread finds the
				// adapter for code that is running on that thread.
				activeAdapters[thread.Thread] = this;
			}

			SmmSyncAdapter = new SmmSyncAdapter(this);
			// Synchronization with the global store stays disabled until SmmSynchronize is called
			// explicitly.
			SmmSyncAdapter.PreventSmmSynchronize = true;
			// long.MinValue marks "no index captured"; SmmSynchronize passes the current value on
			// and resets it to this marker.
			ChangedIndexBeforeUpgrade = long.MinValue;
		}

		/// <summary>
		/// Indicates whether the library reports changes immediately.
		/// </summary>
		public abstract bool ReportImmediately
		{
			get;
		}

		/// <summary>
		/// Gets the adapter synchronizing this library with the global metadata database.
		/// </summary>
		internal SmmSyncAdapter SmmSyncAdapter
		{
			get;
			private set;
		}

		/// <summary>
		/// Indicates if the library works in read-only mode. If that's the case, events are not triggered, access is granted without locks and no GMDB access is made
		/// </summary>
		public bool IsReadOnly
		{
			get;
			private set;
		}

		/// <summary>
		/// supported features of the current library
		/// </summary>
		public LibraryFeatures SupportedFeatures
		{
			get;
			private set;
		}

		/// <summary>
		/// returns whether the underlying medialibrary is loaded
		/// </summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage","CA1806:DoNotIgnoreMethodResults")]
		public bool IsMediaLibraryLoaded
		{
			get
			{
				return mediaLibrary != null;
			}
		}

		/// <summary>
		/// Gets or sets the location where the media library database file is stored.
		/// </summary>
		/// <value>The directory containing library database file.</value>
		public string LibraryFolder
		{
			get { return libraryFolder; }
			set
			{
				// The folder is read only when the library is first built, so changing it after
				// loading has no effect until a new adapter loads it.
				if (libraryFolder != value)
				{
					libraryFolder = value;
				}
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the libraries drives should be
		/// updated on opening.
		/// </summary>
		/// <value><c>true</c> if the library should update the available drives
		/// on opening; otherwise, <c>false</c>.</value>
		public bool NeedUpdateDrives
		{
			get { return needUpdateDrives; }
			set
			{
				// Read only when the library is first built; after loading, changing it has no
				// effect on the open library.
				if (needUpdateDrives != value)
				{
					needUpdateDrives = value;
				}
			}
		}

		/// <summary>
		/// Gets information about why (and how) a media library database is not valid.
		/// <see cref="MediaLibrary.IsValid"/>.
		/// </summary>
		/// <value>An <see cref="InvalidDatabaseException"/> if the media library
		/// database could not be reused; otherwise, <c>null</c>.</value>
		public InvalidDatabaseException InvalidDatabaseException { get; set; }

		/// <summary>
		/// Get the media library. (DEPRECATED)
		/// </summary>
		/// <remarks>
		/// Use <seealso cref="BeginInvoke(Action&lt;MediaLibrary&gt;)"/> to run
		/// operations on library data from another thread.
		/// </remarks>
		public MediaLibrary GetMediaLibrary()
		{
			return MediaLibrary;
		}

		/// <summary>
		/// Get the media library from a protected method.
		/// </summary>
		[SuppressMessage(
			"Microsoft.Design",
			"CA1031:DoNotCatchGeneralExceptionTypes",
			Justification = "No code that can be backed away from in case of an exception.")]
		protected MediaLibrary MediaLibrary
		{
			get
			{
				var dispatcherThread = thread;
				if (mediaLibrary == null && dispatcherThread != null)
				{
					lock (syncMediaLibrary)
					{
						if (mediaLibrary == null)
						{
							// Subscribed only on the path that creates the library, so the handler
							// that disposes the library and drops the thread is attached once per
							// load attempt, not on every read of this property.
							dispatcherThread.Terminated += databaseDispatcherThread_Terminated;
							// The library is built through the database thread's dispatcher so
							// that this thread owns it; every later access goes through Invoke or
							// BeginInvoke on the same thread.
							mediaLibrary = dispatcherThread.Dispatcher.Invoke(() =>
								{
									try
									{
										return new MediaLibrary(LibraryFolder, fileNamePrefix, IsReadOnly, SupportedFeatures, ipc, globalMetadataProvider, globalThumbnailProvider, ObjectIdPathMapper, sharedIndexerSettings, this, OnMediaLibraryUpgrading, ReportImmediately, NeedUpdateDrives);
									}
									catch (Exception ex)
									{
										Trace.TraceError(ex.ToString());

										// These exception types mean the arguments or
										// configuration are wrong, not that the file is damaged,
										// so the method returns null at once and skips the rebuild
										// attempt below.
										if (ex is ArgumentException || ex is ConfigurationErrorsException || ex is MetadataException)
										{
											return null;
										}

										// SQLite errors are expected on a damaged file and are
										// already written to the trace above, so only other
										// exception types also get a stack trace recorded.
										if (!(ex is SQLiteException))
										{
											MHStackTrace.Instance.Trace(ex);
										}

										var invalidEx = ex as InvalidDatabaseException;
										if (invalidEx != null)
										{
											// Keeps the message and the required and current
											// versions on the adapter, so the owner can still read
											// why the database was refused after the dispatcher
											// call has returned.
											this.InvalidDatabaseException = new InvalidDatabaseException(invalidEx.Message, invalidEx.RequiredVersion, invalidEx.CurrentVersion);
										}
									}

									// Reached only when the first attempt threw an exception other
									// than the types filtered above, because a successful first
									// attempt returns from inside the try.
									Trace.TraceInformation("trying to recover from database corruption");

									// The reset is reported before the second attempt, so it is
									// reported even if that attempt also fails.
									DatabaseErrorEvents.ReportDatabaseResetOnError(this);

									try
									{
										// Same arguments as the first attempt, except that true is
										// passed where the first call passed NeedUpdateDrives.
										return new MediaLibrary(LibraryFolder, fileNamePrefix, IsReadOnly, SupportedFeatures, ipc, globalMetadataProvider, globalThumbnailProvider, ObjectIdPathMapper, sharedIndexerSettings, this, OnMediaLibraryUpgrading, ReportImmediately, true);
									}
									catch (Exception ex)
									{
										MHStackTrace.Instance.Trace(ex);
										return null;
									}
								});

							// Both attempts failed. The thread field is swapped to null
							// atomically, so only one caller can get the old thread and dispose
							// it. From then on every Invoke and BeginInvoke returns without
							// running, and this property returns null without trying to load
							// again.
							if (mediaLibrary == null)
							{
								dispatcherThread = Interlocked.Exchange(ref thread, null);
								if (dispatcherThread != null)
								{
									// Disposal is posted to the WPF application dispatcher rather
									// than done here, so this requires Application.Current to
									// exist.
									Application.Current.Dispatcher.BeginInvoke
										(new Action(() =>
										{
											dispatcherThread.Dispose();
										}));
								}
							}
							else
							{
								Trace.TraceInformation("{0} OnLoaded", this);
								// Subscriptions and the loaded notification run on the database
								// thread, the thread that owns the library, while the lock is
								// still held. That way no other caller can see the library before
								// its events are forwarded.
								dispatcherThread.Dispatcher.Invoke(new Action(() =>
								{
										mediaLibrary.DeviceChanged += mediaLibrary_DeviceChanged;
										mediaLibrary.FilesChanged += mediaLibrary_FilesChanged;
										mediaLibrary.FolderRenamed += mediaLibrary_FolderRenamed;
										mediaLibrary.FileRenamed += mediaLibrary_FileRenamed;
										mediaLibrary.FolderChanged += mediaLibrary_FolderChanged;
										mediaLibrary.PlaylistFileChanged += mediaLibrary_PlaylistFileChanged;
										mediaLibrary.TagsChanged += mediaLibrary_TagsChanged;
										mediaLibrary.TagKeyListChanged += mediaLibrary_TagKeyListChanged;
										mediaLibrary.FaceChanged += mediaLibrary_FaceChanged;
										mediaLibrary.PersonChanged += mediaLibrary_PersonChanged;
										mediaLibrary.ErasingCompleted += mediaLibrary_ErasingCompleted;
										mediaLibrary.PlaylistsChanged += mediaLibrary_PlaylistsChanged;
										mediaLibrary.SmartAlbumTagChanged += mediaLibrary_SmartAlbumTagsChanged;
										mediaLibrary.SmartAlbumsChanged += mediaLibrary_SmartAlbumsChanged;
										mediaLibrary.DriveStateUpdated += mediaLibrary_DriveStateUpdated;
										mediaLibrary.PlaceChanged += mediaLibrary_PlaceChanged;
										mediaLibrary.PlaceFileChanged += mediaLibrary_PlaceFileChanged;
										mediaLibrary.ShareChanged += mediaLibrary_ShareChanged;
										mediaLibrary.ShareFileChanged += mediaLibrary_ShareFileChanged;

										OnMediaLibraryLoaded(mediaLibrary);
								}));

								// Runs on the calling thread after loading. It compares the local
								// thumbnail corruption counter with the global one and queues a
								// thumbnail reset if they differ.
								CheckThumbnailDatabaseCorruptionCount(mediaLibrary);

								// Started only after a successful load, and at most once per load,
								// because it runs inside the lock and only when the field was
								// null.
								WriteBackMetadataTask.StartTaskMediaLibraryLoaded(this);
							}
						}
					}
				}

				// The field is volatile and is checked a second time inside the lock, so
				// concurrent first readers build the library only once and all of them get the
				// same instance.
				return mediaLibrary;
			}
		}

		/// <summary>
		/// Gets the task scheduler.
		/// </summary>
		/// <value>The task scheduler.</value>
		public TaskScheduler TaskScheduler
		{
			get
			{
				// Lazy creation without a lock. If two threads race, the compare-exchange keeps
				// the first scheduler and shuts down the surplus one, so the getter never returns
				// null.
				if (taskScheduler == null)
				{
					var newTaskScheduler = new TaskScheduler(ipc);
					if (Interlocked.CompareExchange(ref taskScheduler, newTaskScheduler, null) != null)
					{
						newTaskScheduler.Shutdown();
					}
				}

				return taskScheduler;
			}
		}

		/// <summary>
		/// Gets a <see cref="IGlobalMetadataProvider"/> instance for read-only access.
		/// </summary>
		public IGlobalMetadataProvider GlobalMetadataProvider
		{
			get
			{
				return globalMetadataProvider;
			}
		}

		/// <summary>
		/// Gets a <see cref="IGlobalStreamThumbnailProvider"/> instance for read-only access.
		/// </summary>
		public IGlobalStreamThumbnailProvider GlobalThumbnailProvider
		{
			get
			{
				return globalThumbnailProvider;
			}
		}

		/// <summary>
		/// Gets an object for mapping local file system paths to those of other programs.
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Private property")]
		public IObjectIdPathMapper ObjectIdPathMapper
		{
			get; private set;
		}

		/// <summary>
		/// Gets an optional <see cref="ISimpleIpc"/> instance.
		/// </summary>
		/// <value>The IPC or <c>null</c>.</value>
		public ISimpleIpc SimpleIpc
		{
			get
			{
				return ipc;
			}
		}

		/// <summary>
		/// 'true' if the library is available.
		/// </summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "to avoid accidentally activating the lazy initialization code")]
		public bool IsLibraryAvailable
		{
			// Reading this property triggers the lazy load of the library, including the recovery
			// attempt, so it can block and can touch the database file.
			get { return (MediaLibrary != null); }
		}

		/// <summary>
		/// Gets or sets the FileScannerSettings of the media library.
		/// </summary>
		public FileScannerSettings FileScannerSettings
		{
			get
			{
				// Both accessors go through the lazily loading property, so the first use of
				// either one opens the database.
				return MediaLibrary.FileScannerSettings;
			}
			set
			{
				MediaLibrary.FileScannerSettings = value;
			}
		}

		/// <summary>
		/// Gets or sets the change index before LibraryUpgrade.
		/// </summary>
		/// <remarks>
		/// Set to long.MinValue to reset in Shutdown method
		/// </remarks>
		public long ChangedIndexBeforeUpgrade
		{
			get;
			set;
		}

		/// <summary>
		/// Updates the network drives.
		/// </summary>
		public void BeginUpdateNetworkDrives()
		{
			BeginInvoke((library) => library.UpdateNetworkDrives(null));
		}

		/// <summary>
		/// Builds the file storage root folder.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <returns>Folder to store content related to the passed key.</returns>
		public string GetFileStorageRootFolder(string key)
		{
			return MediaLibrary.BuildFileStorageRootFolder(key);
		}

		/// <summary>
		/// Gets the file storage item path.
		/// </summary>
		/// <param name="storageKey">The key.</param>
		/// <param name="itemGuid">The item GUID.</param>
		/// <param name="extension">The extension.</param>
		/// <returns>Full path of the item.</returns>
		public string GetFileStorageItemPath(string storageKey, string itemGuid, string extension)
		{
			return MediaLibrary.BuildUniqueFilePath(storageKey, itemGuid, extension);
		}

		/// <summary>
		/// Gets all file storage folders.
		/// </summary>
		/// <value>All file storage folders.</value>
		public virtual IEnumerable<string> AllFileStorageFolders
		{
			get { return new List<string>(); }
		}

		/// <summary>
		/// is triggered if the Medialibrary is corrupt, and the owner of this LibraryAdapter is expected to reset the DB using <see cref="MediaLibrary.RecreateDatabase"/>
		/// </summary>
		/// <param name="libraryAdapter"></param>
		/// <param name="e"></param>
		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Needed for override")]
		[SuppressMessage("Microsoft.Naming", "CA1725:ParameterNamesShouldMatchBaseDeclaration", MessageId = "1", Justification = "Name inherits from base class")]
		protected virtual void OnDatabaseCorrupt(LibraryAdapter libraryAdapter, DispatcherUnhandledExceptionEventArgs e)
		{
			var handler = DatabaseCorrupt;
			if (handler != null)
			{
				handler(this, e);
			}
		}

#pragma warning disable 1591
		/// <summary>
		/// Called when media library loaded.
		/// </summary>
		/// <param name="value">The value.</param>
		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Needed for override")]
		protected virtual void OnMediaLibraryLoaded(MediaLibrary value)
		{
			// The adapter passes the library only after a successful construction, so null here
			// can only come from a direct call.
			if (value == null)
			{
				throw new ArgumentNullException("value");
			}

			value.FileScannerSettingsChanged += MediaLibrary_FileScannerSettingsChanged;
			value.IndexedFoldersChanged += IndexedFolders_IndexedFoldersChanged;

			var thread = this.thread;
			if (thread != null)
			{
				// Posted at SystemIdle priority, so the loaded event fires only after the database
				// thread has worked off its pending items. An override must call this base method,
				// or these two event forwards are never subscribed.
				thread.BeginInvoke(
					DispatcherPriority.SystemIdle,
					new Action(
					() =>
					{
						// note that this method is also invoked directly as part of 
						// assigning the mediaLibrary object, which is wrong because uses
						// of the MediaLibrary property will dead lock while the program
						// is trying to get hold of it (dead-lock avoided by the BeginInvoke).
						if (MediaLibraryLoaded != null)
						{
							MediaLibraryLoaded(this, EventArgs.Empty);
						}
					}));
			}
		}

		/// <summary>
		/// Called when [media library unloading].
		/// </summary>
		protected virtual void OnMediaLibraryUnloading()
		{
			if (MediaLibraryUnloading != null)
			{
				MediaLibraryUnloading(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Called when media library upgrading.
		/// </summary>
		/// <param name="upgradingArgument">The upgrading argument.</param>
		protected virtual void OnMediaLibraryUpgrading(MediaLibraryUpgradingEvent upgradingArgument)
		{
		}
#pragma warning restore 1591

		/// <summary>
		/// Gets the library adapter instance for currently executing thread.
		/// </summary>
		/// <param name="thread">The thread.</param>
		/// <returns>LibraryAdapter instance.</returns>
		public static LibraryAdapter FromThread(Thread thread)
		{
			LibraryAdapter library = null;

			lock (adapterLocker)
			{
				// Throws rather than returning null: the adapter is removed from the registry on
				// Close, so a lookup from the database thread can fail once shutdown has begun.
				if (!activeAdapters.TryGetValue(thread, out library))
				{
					throw new SmmException("No library adapter for the passed thread available. Maybe a shutdown has already happened.");
				}
			}

			return library;
		}

		/// <summary>
		/// Closes all active library adapters.
		/// </summary>
		public static void CloseAll()
		{
			LibraryAdapter[] allLibraries = null;
			lock (adapterLocker)
			{
				// The values are copied under the lock because Close removes entries from the
				// dictionary while this loop is running.
				allLibraries = activeAdapters.Values.ToArray();
			}

			foreach (var library in allLibraries)
			{
				library.Close();
			}
		}

		/// <summary>
		/// Shuts down this instance.
		/// </summary>
		public virtual void Shutdown()
		{
			Close();
		}

		/// <summary>
		/// Close the MediaLibrary and the underlying database. This library adapter cannot be re-used after closing.
		/// Calling MediaLibrary or GetMediaLibrary is not possible.
		/// </summary>
		public void Close()
		{
			if (mediaLibrary != null)
			{
				// Queued asynchronous work has to finish before the event forwards are removed and
				// the library is disposed; otherwise that work would run against a disposed
				// library.
				mediaLibrary.WaitAllAysncInvokeFinished();

				mediaLibrary.DeviceChanged -= mediaLibrary_DeviceChanged;
				mediaLibrary.FilesChanged -= mediaLibrary_FilesChanged;
				mediaLibrary.FolderRenamed -= mediaLibrary_FolderRenamed;
				mediaLibrary.FileRenamed -= mediaLibrary_FileRenamed;
				mediaLibrary.FolderChanged -= mediaLibrary_FolderChanged;
				mediaLibrary.PlaylistFileChanged -= mediaLibrary_PlaylistFileChanged;
				mediaLibrary.TagsChanged -= mediaLibrary_TagsChanged;
				mediaLibrary.TagKeyListChanged -= mediaLibrary_TagKeyListChanged;
				mediaLibrary.FaceChanged -= mediaLibrary_FaceChanged;
				mediaLibrary.PersonChanged -= mediaLibrary_PersonChanged;
				mediaLibrary.ErasingCompleted -= mediaLibrary_ErasingCompleted;
				mediaLibrary.PlaylistsChanged -= mediaLibrary_PlaylistsChanged;
				mediaLibrary.SmartAlbumTagChanged -= mediaLibrary_SmartAlbumTagsChanged;
				mediaLibrary.SmartAlbumsChanged -= mediaLibrary_SmartAlbumsChanged;
				mediaLibrary.DriveStateUpdated -= mediaLibrary_DriveStateUpdated;
				mediaLibrary.PlaceChanged -= mediaLibrary_PlaceChanged;
				mediaLibrary.PlaceFileChanged -= mediaLibrary_PlaceFileChanged;
				mediaLibrary.ShareChanged -= mediaLibrary_ShareChanged;
				mediaLibrary.ShareFileChanged -= mediaLibrary_ShareFileChanged;
			}

			if (taskScheduler != null)
			{
				taskScheduler.Shutdown();
			}

			if (this.SmmSyncAdapter != null)
			{
				this.SmmSyncAdapter.Dispose();
				this.SmmSyncAdapter = null;
			}

			// Raised after the scheduler and sync adapter are stopped, but while the library is
			// still open, so unloading handlers can still read library state.
			OnMediaLibraryUnloading();

			if (thread != null)
			{
				lock (adapterLocker)
				{
					activeAdapters.Remove(thread.Thread);
				}
				// The thread is disposed before the library, so no queued dispatcher item can
				// reach the library after it has been disposed.
				thread.Dispose();
				thread = null;
			}

			if (mediaLibrary != null)
			{
				mediaLibrary.Dispose();
				mediaLibrary = null;
			}

			if (ipc != null)
			{
				ipc.MessageReceived -= IpcMessageReceived;
			}

			// The adapter is left without thread or library. Later Invoke and BeginInvoke calls
			// return without running, and MediaLibrary returns null because the thread is null.
			InvalidDatabaseException = null;
		}

		/// <summary>
		/// Returns a value indicating whether the caller can access the database
		/// directly on the calling thread.
		/// </summary>
		/// <returns><c>true</c> if the caller was granted direct access; otherwise,
		/// <c>false</c>. See <see cref="BeginInvoke(Action&lt;MediaLibrary&gt;)"/>
		/// and the other <c>BeginInvoke</c> overloads for asynchronous access
		/// to database.</returns>
		/// <remarks>
		/// <para>If <c>false</c> is returned, then executing code must be refactored
		/// to run inside an action that is passed to either <c>BeginInvoke</c>
		/// (asynchronous) or <see cref="Invoke(Action&lt;MediaLibrary&gt;)"/>
		/// (synchronous) overloads.</para>
		/// <para><c>CheckAccess</c> returns <c>true</c> if the calling thread
		/// owns the <c>LibraryAdapter</c> and/or the associated media library.
		/// This ownership is acquired the first time the library is accessed
		/// (through a <c>BeginInvoke</c>/<c>Invoke</c> call) and lost when the
		/// media library is destructed after a very brief idle period (250 ms).</para>
		/// </remarks>
		public bool CheckAccess()
		{
			// safeguard against NRE on end-of-process race
			var wrappedThread = thread;
			// The field is copied to a local first, so a concurrent Close or thread termination
			// cannot null it between the check and the call.
			return (wrappedThread != null && wrappedThread.CheckAccess());
		}

		/// <summary>
		/// Registers an event sink with a specified primary key.
		/// </summary>
		/// <param name="primaryKey">The primary key.</param>
		/// <param name="eventSink">The event sink.</param>
		public void AddFileChangedEventSink(long primaryKey, IWeakEventListener eventSink)
		{
			MediaLibrary.AddFileChangedEventSink(primaryKey, eventSink);
		}

		/// <summary>
		/// Shutdowns from unit test.
		/// </summary>
		public void ShutdownFromUnitTest()
		{
			if(mediaLibrary != null)
			{
				mediaLibrary.Dispose();
				mediaLibrary = null;
			}

			if(thread != null)
			{
				thread.Dispose();
				// The replacement thread has a fixed name, is not put into the adapter registry
				// and gets no unhandled exception handler, so FromThread throws for it.
				thread = new ForegroundThreadWithDispatcher("MediaLibraryAdapter.DatabaseDispatcherThread", ApartmentState.MTA);
			}
		}

		/// <summary>
		/// SMM Synchronization of local media library and central Global
		/// Metadata Database (GMDB). This method should be used after the
		/// service library is instantiated, if applicable. One should also delay
		/// invocation by a few seconds at startup to allow a general library
		/// upgrade to complete first. The method attempts to import GMDB modifications
		/// and to export local changes in one task. Also invokes library cleanup.
		/// </summary>
		/// <param name="completedHandler">Optional callback to invoke
		/// upon completion of the SMM synchronization task.</param>
		/// <returns>SMM Synchronisation task or <c>null</c>.</returns>
		public Task SmmSynchronize(EventHandler<TaskCompletedEventArgs> completedHandler = null)
		{
			// Clears the block set in the constructor. The captured index is read and reset before
			// the task starts, so a second call passes long.MinValue instead of the same index
			// again.
			this.SmmSyncAdapter.PreventSmmSynchronize = false;
			var indexSnapShot = ChangedIndexBeforeUpgrade;
			ChangedIndexBeforeUpgrade = long.MinValue;
			return this.SmmSyncAdapter.SmmSynchronize(completedHandler, indexSnapShot);
		}

        public Task SmmThumbnailUpgrade(IGlobalThumbnailProvider oldProvider)
        {
            if (oldProvider == null)
            {
                throw new ArgumentNullException("oldProvider");
            }
            // The loaded check reads only the field, so it does not trigger the lazy load; the
            // caller has to load the library first.
            if (!IsMediaLibraryLoaded)
            {
                throw new MediaLibraryException("MediaLibrary is not loaded!");
            }
            return ThumbnailUpgrade.UpgradeThumbnailDatabase(this.GlobalThumbnailProvider, oldProvider, this);
        }

        /// <summary>
        /// Process SMM exceptions, that cannot be fixed by relaunching a task. This method checks for
        /// inconsistencies in meta data database or in thumbnail database and tries to repair.
        /// </summary>
        /// <param name="ex">Exception to check for possible repair</param>
		public void ProcessSmmException(Exception ex)
		{
			var thumbnailException = ex as ThumbnailProviderException;
			// Only invalid data inside a thumbnail provider exception counts as corruption that
			// needs the counter check; every other exception is ignored here.
			if (thumbnailException != null && thumbnailException.InnerException != null
				&& thumbnailException.InnerException is System.IO.InvalidDataException)
			{
				CheckThumbnailDatabaseCorruptionCount(mediaLibrary); // this will check for repairing the checksumm error in the GTDB counter
			}
		}

		/// <summary>
		/// Determines whether [is name plain in database] [the specified support features].
		/// </summary>
		/// <param name="supportFeatures">The support features.</param>
		/// <returns>
		///   <c>true</c> if [is name plain in database] [the specified support features]; otherwise, <c>false</c>.
		/// </returns>
		public static bool IsNamePlainInDatabase(LibraryFeatures supportFeatures)
		{
            // Names are stored plainly unless the feature flag says otherwise, so a library
            // without any flags reports true.
            return !supportFeatures.HasFlag(LibraryFeatures.NameNotPlainInDatabaseSmmSync);
		}

		/// <summary>
		/// Writes back the metadata.
		/// </summary>
		/// <param name="objectId">The object ID.</param>
		/// <param name="fileUri">The file URI.</param>
		/// <param name="metadataContainer">The metadata container.</param>
		/// <param name="fileModificationTime">The file modification time.</param>
		/// <param name="options">The options.</param>
		public void WriteBackMetadata(MediaObjectId objectId, Uri fileUri, IPropertyContainer metadataContainer, DateTime fileModificationTime, GmdpStoreOptions options)
		{
			Invoke(library =>
				{
					// The global store is written first. InvalidChangeIndex means nothing was
					// stored, and in that case the local database is not touched.
					var storeMetadataChangeIndex = GlobalMetadataProvider.StoreMetadata(objectId, metadataContainer, fileModificationTime.ToUniversalTime(), options);
					if (storeMetadataChangeIndex != GlobalMetadataProvider.InvalidChangeIndex)
					{
						var name = LibraryPathHelper.GetFileNamePart(fileUri);
						var ext = LibraryPathHelper.GetExtensionPart(fileUri);
						// The file is matched by the folder's object id plus name and extension.
						// The first match is used if there are duplicates.
						var file = (from f in library.Entities.File
								   from folder in library.Entities.Folder
									where folder.MediaObjectFolderId == objectId.FolderId
									&& f.FileName == name && f.Extension == ext && f.FKFolder == folder.PKFolder
									select f).FirstOrDefault();

						// A file unknown to the library keeps the global change, but no change
						// index is recorded for it locally.
						if (file == null)
						{
							return;
						}

						// The file size is refreshed from disk because writing back metadata
						// changes the file length. FileInfo.Length throws if the file no longer
						// exists.
						var fileInfo = new System.IO.FileInfo(fileUri.LocalPath);
						file.FileSize = fileInfo.Length;

						// The index is recorded as caused by this library, so that the next
						// synchronization does not import this change back as a foreign edit.
						library.AddToGmdsChangeIndexSetsCausedByMe(new[] { storeMetadataChangeIndex });
						library.SaveChangeIndexes();
						library.Save(true); // flush database to let ithumb change index be applied
					}
				}
				);
		}

		/// <summary>
		/// Deletes the metadata properties.
		/// </summary>
		/// <param name="objectId">The object ID.</param>
		/// <param name="fileUri">The file URI.</param>
		/// <param name="properties">The properties.</param>
		/// <param name="fileModificationTime">The file modification time.</param>
		public void DeleteMetadataProperties(MediaObjectId objectId, Uri fileUri, IEnumerable<IPropertyKey> properties, DateTime fileModificationTime)
		{
			Invoke(library =>
			{
				// The modification time is passed as given, unlike WriteBackMetadata, which
				// converts it to UTC first.
				var deletePropsChangeIndex = GlobalMetadataProvider.DeleteMetadataProperties(objectId, properties, fileModificationTime, GmdpStoreOptions.All);
				if (deletePropsChangeIndex != GlobalMetadataProvider.InvalidChangeIndex)
				{
					var name = LibraryPathHelper.GetFileNamePart(fileUri);
					var ext = LibraryPathHelper.GetExtensionPart(fileUri);
					var file = (from f in library.Entities.File
							   from folder in library.Entities.Folder
								where folder.MediaObjectFolderId == objectId.FolderId
								&& f.FileName == name && f.Extension == ext && f.FKFolder == folder.PKFolder
								select f).FirstOrDefault();

					if (file == null)
					{
						return;
					}

					var fileInfo = new System.IO.FileInfo(fileUri.LocalPath);
					file.FileSize = fileInfo.Length;

					// Marks the deletion as this library's own change, so that synchronization
					// does not import it back.
					library.AddToGmdsChangeIndexSetsCausedByMe(new[] { deletePropsChangeIndex });
					library.SaveChangeIndexes();
					library.Save(true); // flush database to let ithumb change index be applied
				}
			});
		}

		#region Invoke
		/// <summary>
		/// Invokes the specified action.
		/// </summary>
		/// <param name="action">The action.</param>
		/// <param name="priority">The priority of dispatcher.</param>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Shutdown started.")]
		public void Invoke(Action action, DispatcherPriority priority = DispatcherPriority.Normal)
		{
			if (action == null)
			{
				throw new ArgumentNullException("action");
			}

			// Once the thread is gone (after Close or termination), the action is dropped silently
			// instead of throwing.
			var wrappedThread = thread;
			if (wrappedThread == null)
			{
				return;
			}

			// Calls slower than 300 ms, including the time spent waiting for the database thread,
			// are reported by the profiler.
			using (prof.CreateSample())
			{
				// When called on the database thread itself, the action runs inline. Invoking the
				// dispatcher synchronously from its own thread would otherwise queue the action
				// behind the current one.
				if (wrappedThread.CheckAccess())
				{
					action();
				}
				else
				{
					wrappedThread.Invoke(priority, action);
				}
			}
		}

		/// <summary>
		/// Invokes the specified action.
		/// </summary>
		/// <param name="action">The action.</param>
		/// <param name="priority">The priority of dispatcher.</param>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Shutdown started.")]
		public void Invoke(Action<MediaLibrary> action, DispatcherPriority priority = DispatcherPriority.Normal)
		{
			if (action == null)
			{
				throw new ArgumentNullException("action");
			}

			var wrappedThread = thread;
			if (wrappedThread == null)
			{
				return;
			}

			using (prof.CreateSample())
			{
				if (wrappedThread.CheckAccess())
				{
					// MediaLibrary is read on the database thread at run time; the first call
					// loads the library and may return null if loading fails.
					action(MediaLibrary);
				}
				else
				{
					wrappedThread.Invoke(
						priority,
						new Action(() => action(MediaLibrary)));
				}
			}
		}

		/// <summary>
		/// Invokes the specified action.
		/// </summary>
		/// <param name="arg">The arg.</param>
		/// <param name="action">The action.</param>
		/// <param name="priority">The priority of dispatcher.</param>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Shutdown started.")]
		public void Invoke<TArgument>(TArgument arg, Action<MediaLibrary, TArgument> action, DispatcherPriority priority = DispatcherPriority.Normal)
		{
			if (action == null)
			{
				throw new ArgumentNullException("action");
			}

			var wrappedThread = thread;
			if (wrappedThread == null)
			{
				return;
			}

			using (prof.CreateSample())
			{
				if (wrappedThread.CheckAccess())
				{
					action(MediaLibrary, arg);
				}
				else
				{
					wrappedThread.Invoke(
						priority,
						new Action(() => action(MediaLibrary, arg)));
				}
			}
		}

		/// <summary>
		/// Invokes the specified func.
		/// </summary>
		/// <typeparam name="TResult">The type of the result.</typeparam>
		/// <param name="func">The func.</param>
		/// <param name="priority">The priority of dispatcher.</param>
		/// <returns>Result returned from delegate.</returns>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Shutdown started.")]
		public TResult Invoke<TResult>(Func<MediaLibrary, TResult> func, DispatcherPriority priority = DispatcherPriority.Normal)
		{
			if (func == null)
			{
				throw new ArgumentNullException("func");
			}

			var wrappedThread = thread;
			if (wrappedThread == null)
			{
				// After shutdown the caller gets default(TResult), which cannot be told apart from
				// a real default result.
				return default(TResult);
			}

			using (prof.CreateSample())
			{
				if (wrappedThread.CheckAccess())
				{
					return func(MediaLibrary);
				}

				return wrappedThread.Invoke(
					priority,
					new Func<TResult>(() => func(MediaLibrary)));
			}
		}

		/// <summary>
		/// Invokes the specified func.
		/// </summary>
		/// <typeparam name="TArgument">The type of the argument.</typeparam>
		/// <typeparam name="TResult">The type of the result.</typeparam>
		/// <param name="arg">The arg.</param>
		/// <param name="func">The func.</param>
		/// <param name="priority">The priority of dispatcher.</param>
		/// <returns>Result returned from delegate.</returns>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Shutdown started.")]
		public TResult Invoke<TArgument, TResult>(TArgument arg, Func<MediaLibrary, TArgument, TResult> func, DispatcherPriority priority = DispatcherPriority.Normal)
		{
			if (func == null)
			{
				throw new ArgumentNullException("func");
			}

			var wrappedThread = thread;
			if (wrappedThread == null)
			{
				return default(TResult);
			}

			using (prof.CreateSample())
			{
				if (wrappedThread.CheckAccess())
				{
					return func(MediaLibrary, arg);
				}

				return wrappedThread.Invoke(
					priority,
					new Func<TResult>(() => func(MediaLibrary, arg)));
			}
		}

		/// <summary>
		/// Invokes the specified func.
		/// </summary>
		/// <typeparam name="TArgument1">The type of the argument1.</typeparam>
		/// <typeparam name="TArgument2">The type of the argument2.</typeparam>
		/// <typeparam name="TResult">The type of the result.</typeparam>
		/// <param name="arg1">The arg1.</param>
		/// <param name="arg2">The arg2.</param>
		/// <param name="func">The func.</param>
		/// <param name="priority">The priority of dispatcher.</param>
		/// <returns>Result returned from delegate.</returns>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Shutdown started.")]
		public TResult Invoke<TArgument1, TArgument2, TResult>(TArgument1 arg1, TArgument2 arg2, Func<MediaLibrary, TArgument1, TArgument2, TResult> func, DispatcherPriority priority = DispatcherPriority.Normal)
		{
			if (func == null)
			{
				throw new ArgumentNullException("func");
			}

			var wrappedThread = thread;
			if (wrappedThread == null)
			{
				return default(TResult);
			}

			using (prof.CreateSample())
			{
				if (wrappedThread.CheckAccess())
				{
					return func(MediaLibrary, arg1, arg2);
				}

				return wrappedThread.Invoke(
					priority,
					new Func<TResult>(() => func(MediaLibrary, arg1, arg2)));
			}
		}
		#endregion

		#region BeginInvoke
		/// <summary>
		/// Invokes the action asynchronously in the background.
		/// </summary>
		/// <param name="action">The action.</param>
		/// <returns>The DispatcherOperation for the invocation or null when the shutdown process already started</returns>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Shutdown started.")]
		public DispatcherOperation BeginInvoke(Action<MediaLibrary> action)
		{
			if (action == null)
			{
				throw new ArgumentNullException("action");
			}

			var wrappedThread = thread;
			if (wrappedThread == null)
			{
				// Null signals that shutdown has started; callers have to check it before waiting
				// on the operation.
				return null;
			}

			// MediaLibrary is evaluated on the calling thread when the item is queued, not when it
			// runs. The first call can therefore block the caller while the library loads, and the
			// action receives null if loading failed.
			return wrappedThread.BeginInvoke(
				new DelegateProfiler<MediaLibrary>(action, MediaLibrary, beginInvokeProfilerArguments).Action);
		}

		/// <summary>
		/// Begins the invoke.
		/// </summary>
		/// <typeparam name="TArgument">The type of the argument.</typeparam>
		/// <param name="arg">The arg.</param>
		/// <param name="action">The action.</param>
		/// <returns>The DispatcherOperation for the invocation or null when the shutdown process already started</returns>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Shutdown started.")]
		public DispatcherOperation BeginInvoke<TArgument>(TArgument arg, Action<MediaLibrary, TArgument> action)
		{
			if (action == null)
			{
				throw new ArgumentNullException("action");
			}

			var wrappedThread = thread;
			if (wrappedThread == null)
			{
				return null;
			}

			return wrappedThread.BeginInvoke(
				new DelegateProfiler<MediaLibrary, TArgument>(action, MediaLibrary, arg, beginInvokeProfilerArguments).Action);
		}

		/// <summary>
		/// Invokes the action asynchronously in the background with the specified priority
		/// </summary>
		/// <param name="priority">The priority for processing the action.</param>
		/// <param name="action">The action.</param>
		/// <returns>The DispatcherOperation for the invocation or null when the shutdown process already started</returns>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Shutdown started.")]
		public DispatcherOperation BeginInvoke(DispatcherPriority priority, Action<MediaLibrary> action)
		{
			if (action == null)
			{
				throw new ArgumentNullException("action");
			}

			var wrappedThread = thread;
			if (wrappedThread == null)
			{
				return null;
			}

			return wrappedThread.BeginInvoke(
				priority,
				new DelegateProfiler<MediaLibrary>(action, MediaLibrary, beginInvokeProfilerArguments).Action);
		}

		/// <summary>
		/// Begins the invoke.
		/// </summary>
		/// <typeparam name="TArgument">The type of the argument.</typeparam>
		/// <param name="priority">The priority.</param>
		/// <param name="arg">The arg.</param>
		/// <param name="action">The action.</param>
		/// <returns>The DispatcherOperation for the invocation or null when the shutdown process already started</returns>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Shutdown started.")]
		public DispatcherOperation BeginInvoke<TArgument>(DispatcherPriority priority, TArgument arg, Action<MediaLibrary, TArgument> action)
		{
			if (action == null)
			{
				throw new ArgumentNullException("action");
			}

			var wrappedThread = thread;
			if (wrappedThread == null)
			{
				return null;
			}

			return wrappedThread.BeginInvoke(
				priority,
				new DelegateProfiler<MediaLibrary, TArgument>(action, MediaLibrary, arg, beginInvokeProfilerArguments).Action);
		}
		#endregion

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "Private method")]
		void CallHandler<TEventArgs>(EventHandler<TEventArgs> handler, object sender, TEventArgs e)
			where TEventArgs : EventArgs
		{
			// A read-only library forwards no events at all, which matches the contract of
			// IsReadOnly.
			if (IsReadOnly)
			{
				return;
			}

			var h = handler;
			if (h != null)
			{
				// Handlers taking longer than 300 ms are reported, but still run to completion.
				new EventProfiler<TEventArgs>(h, profilerArguments).Call(sender, e);
			}
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Database thread shuts down. With the reinitialization of this object, events could leak after a new dispatcher thread is instantiated. We take care they are removed then. (Regardless of whether the reinitialization is triggered by a database recovery attempt or some other event, see FW-465).")]
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "Database thread shuts down. With the reinitialization of this object, events could leak after a new dispatcher thread is instantiated. We take care they are removed then. (Regardless of whether the reinitialization is triggered by a database recovery attempt or some other event, see FW-465).")]
		void databaseDispatcherThread_UnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
		{
			var ex = e.Exception;
			// Data errors are treated as database corruption. They are passed to the owner and
			// marked handled, so the dispatcher thread keeps running until the owner recreates the
			// database.
			if(ex is DataException)
			{
				OnDatabaseCorrupt(this, e);
				e.Handled = true;
				return;
			}

			// All other exceptions stay unhandled after the disk-full check and follow the
			// dispatcher's default handling.
			DiskFullHandler.HandleIfDiskFullException(ex);
		}

		void databaseDispatcherThread_Terminated(object sender, EventArgs e)
		{
			// Runs when the database thread ends. After this, the adapter behaves as if closed:
			// invokes are dropped, and no load is attempted because the thread is null.
			if (mediaLibrary != null)
			{
				mediaLibrary.Dispose();
				mediaLibrary = null;
			}

			thread = null;
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Database thread shuts down. With the reinitialization of this object, events could leak after a new dispatcher thread is instantiated. We take care they are removed then. (Regardless of whether the reinitialization is triggered by a database recovery attempt or some other event, see FW-465).")]
		void mediaLibrary_DeviceChanged(object sender, MediaLibraryDeviceChangedEventArgs e)
		{
			CallHandler(DeviceChanged, sender, e);
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Database thread shuts down. With the reinitialization of this object, events could leak after a new dispatcher thread is instantiated. We take care they are removed then. (Regardless of whether the reinitialization is triggered by a database recovery attempt or some other event, see FW-465).")]
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "Database thread shuts down. With the reinitialization of this object, events could leak after a new dispatcher thread is instantiated. We take care they are removed then. (Regardless of whether the reinitialization is triggered by a database recovery attempt or some other event, see FW-465).")]
		void mediaLibrary_FilesChanged(object sender, MediaLibraryFilesChangedEventArgs e)
		{
			CallHandler(FilesChanged, sender, e);
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Database thread shuts down. With the reinitialization of this object, events could leak after a new dispatcher thread is instantiated. We take care they are removed then. (Regardless of whether the reinitialization is triggered by a database recovery attempt or some other event, see FW-465).")]
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "Database thread shuts down. With the reinitialization of this object, events could leak after a new dispatcher thread is instantiated. We take care they are removed then. (Regardless of whether the reinitialization is triggered by a database recovery attempt or some other event, see FW-465).")]
		void mediaLibrary_FolderRenamed(object sender, FolderRenameEventArgs e)
		{
			CallHandler(FolderRenamed, sender, e);
		}

		void mediaLibrary_FileRenamed(object sender, FileRenameEventArgs e)
		{
			CallHandler(FileRenamed, sender, e);
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Database thread shuts down. With the reinitialization of this object, events could leak after a new dispatcher thread is instantiated. We take care they are removed then. (Regardless of whether the reinitialization is triggered by a database recovery attempt or some other event, see FW-465).")]
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "Database thread shuts down. With the reinitialization of this object, events could leak after a new dispatcher thread is instantiated. We take care they are removed then. (Regardless of whether the reinitialization is triggered by a database recovery attempt or some other event, see FW-465).")]
		void mediaLibrary_FolderChanged(object sender, FolderChangedEventArgs e)
		{
			CallHandler(FolderChanged, sender, e);
		}


		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Database thread shuts down. With the reinitialization of this object, events could leak after a new dispatcher thread is instantiated. We take care they are removed then. (Regardless of whether the reinitialization is triggered by a database recovery attempt or some other event, see FW-465).")]
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "Database thread shuts down. With the reinitialization of this object, events could leak after a new dispatcher thread is instantiated. We take care they are removed then. (Regardless of whether the reinitialization is triggered by a database recovery attempt or some other event, see FW-465).")]
		void mediaLibrary_PlaylistFileChanged(object sender, PlaylistFileChangedEventArgs e)
		{
			CallHandler(PlaylistFileChanged, sender, e);
		}

		void IndexedFolders_IndexedFoldersChanged(object sender, IndexedFoldersChangedEventArgs e)
		{
			// Forwarded even in read-only mode, unlike the events routed through CallHandler.
			var h = this.IndexedFoldersChanged;
			if (h != null)
			{
				h(sender, e);
			}
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "Database thread shuts down. With the reinitialization of this object, events could leak after a new dispatcher thread is instantiated. We take care they are removed then. (Regardless of whether the reinitialization is triggered by a database recovery attempt or some other event, see FW-465).")]
		void MediaLibrary_FileScannerSettingsChanged(object sender, EventArgs e)
		{
			// Forwarded directly, so read-only mode does not suppress it and no profiling applies.
			var h = this.FileScannerSettingsChanged;
			if (h != null)
			{
				h(sender, e);
			}
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Database thread shuts down. With the reinitialization of this object, events could leak after a new dispatcher thread is instantiated. We take care they are removed then. (Regardless of whether the reinitialization is triggered by a database recovery attempt or some other event, see FW-465).")]
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "Database thread shuts down. With the reinitialization of this object, events could leak after a new dispatcher thread is instantiated. We take care they are removed then. (Regardless of whether the reinitialization is triggered by a database recovery attempt or some other event, see FW-465).")]
		void mediaLibrary_TagsChanged(object sender, TagsChangedEventArgs e)
		{
			CallHandler(TagsChanged, sender, e);
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Database thread shuts down. With the reinitialization of this object, events could leak after a new dispatcher thread is instantiated. We take care they are removed then. (Regardless of whether the reinitialization is triggered by a database recovery attempt or some other event, see FW-465).")]
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "Database thread shuts down. With the reinitialization of this object, events could leak after a new dispatcher thread is instantiated. We take care they are removed then. (Regardless of whether the reinitialization is triggered by a database recovery attempt or some other event, see FW-465).")]
		void mediaLibrary_TagKeyListChanged(object sender, TagKeyListChangedEventArgs e)
		{
			CallHandler(TagKeyListChanged, sender, e);
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Database thread shuts down. With the reinitialization of this object, events could leak after a new dispatcher thread is instantiated. We take care they are removed then. (Regardless of whether the reinitialization is triggered by a database recovery attempt or some other event, see FW-465).")]
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "Database thread shuts down. With the reinitialization of this object, events could leak after a new dispatcher thread is instantiated. We take care they are removed then. (Regardless of whether the reinitialization is triggered by a database recovery attempt or some other event, see FW-465).")]
		void mediaLibrary_PlaylistsChanged(object sender, PlaylistsChangedEventArgs e)
		{
			CallHandler(PlaylistsChanged, sender, e);
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Database thread shuts down. With the reinitialization of this object, events could leak after a new dispatcher thread is instantiated. We take care they are removed then. (Regardless of whether the reinitialization is triggered by a database recovery attempt or some other event, see FW-465).")]
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "Database thread shuts down. With the reinitialization of this object, events could leak after a new dispatcher thread is instantiated. We take care they are removed then. (Regardless of whether the reinitialization is triggered by a database recovery attempt or some other event, see FW-465).")]
		void mediaLibrary_SmartAlbumTagsChanged(object sender, SmartAlbumTagsChangedEventArgs e)
		{
			CallHandler(SmartAlbumTagChanged, sender, e);
		}

		void mediaLibrary_SmartAlbumsChanged(object sender, SmartAlbumsChangedEventArgs e)
		{
			CallHandler(SmartAlbumsChanged, sender, e);
		}

		void mediaLibrary_DriveStateUpdated(object sender, EventArgs e)
		{
			CallHandler(DriveStateUpdated, sender, e);
		}

		void IpcMessageReceived(object sender, ISimpleIpcEventArgs e)
		{
			var msg = e.Message;
			// Another process announced global thumbnail database corruption. The check compares
			// counters and resets local thumbnail state only on a mismatch.
			if (msg == SimpleIpcMessage.GlobalThumbDbCorruption) CheckThumbnailDatabaseCorruptionCount(mediaLibrary);
		}


		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Database thread shuts down. With the reinitialization of this object, events could leak after a new dispatcher thread is instantiated. We take care they are removed then. (Regardless of whether the reinitialization is triggered by a database recovery attempt or some other event, see FW-465).")]
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "Database thread shuts down. With the reinitialization of this object, events could leak after a new dispatcher thread is instantiated. We take care they are removed then. (Regardless of whether the reinitialization is triggered by a database recovery attempt or some other event, see FW-465).")]
		void mediaLibrary_FaceChanged(object sender, FaceChangedEventArgs e)
		{
			CallHandler(FaceChanged, sender, e);
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Database thread shuts down. With the reinitialization of this object, events could leak after a new dispatcher thread is instantiated. We take care they are removed then. (Regardless of whether the reinitialization is triggered by a database recovery attempt or some other event, see FW-465).")]
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "Database thread shuts down. With the reinitialization of this object, events could leak after a new dispatcher thread is instantiated. We take care they are removed then. (Regardless of whether the reinitialization is triggered by a database recovery attempt or some other event, see FW-465).")]
		void mediaLibrary_PersonChanged(object sender, PersonChangedEventArgs e)
		{
            // Checks read-only mode itself instead of using CallHandler, so this event is not
            // timed by the profiler.
            if (IsReadOnly)
            {
                return;
            }
            var h = PersonChanged;
            if (h != null)
            {
                h(sender,e);
            }
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Database thread shuts down. With the reinitialization of this object, events could leak after a new dispatcher thread is instantiated. We take care they are removed then. (Regardless of whether the reinitialization is triggered by a database recovery attempt or some other event, see FW-465).")]
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "Database thread shuts down. With the reinitialization of this object, events could leak after a new dispatcher thread is instantiated. We take care they are removed then. (Regardless of whether the reinitialization is triggered by a database recovery attempt or some other event, see FW-465).")]
		void mediaLibrary_ErasingCompleted(object sender, ErasingCompletedEventArgs e)
		{
            if (IsReadOnly)
            {
                return;
            }

            var h = ErasingCompleted;
            if (h != null)
            {
                h(sender,e);
            }
		}

        void mediaLibrary_PlaceChanged(object sender, PlaceChangedEventArgs e)
        {
            CallHandler(PlaceChanged, sender, e);
        }

        void mediaLibrary_PlaceFileChanged(object sender, PlaceFileChangedEventArgs e)
        {
            CallHandler(PlaceFileChanged, sender, e);
        }

        void mediaLibrary_ShareChanged(object sender, ShareChangedEventArgs e)
        {
            CallHandler(ShareChanged, sender, e);
        }

        void mediaLibrary_ShareFileChanged(object sender, ShareFileChangedEventArgs e)
        {
            CallHandler(ShareFileChanged, sender, e);
        }

		private void CheckThumbnailDatabaseCorruptionCount(MediaLibrary library)
		{
			// Skipped until loaded, and without a global metadata provider that holds the counter;
			// this check uses the field and never triggers a load.
			if (!IsMediaLibraryLoaded || GlobalMetadataProvider == null) return;

			var repairRequired = false;
			var globalCountText = GlobalMetadataProvider.GetConfiguration(keyThumbnailDatabaseCorruptionCount);
			var globalCount = 0;
			if (!string.IsNullOrEmpty(globalCountText))
			{
				// A global value that is not an integer forces a reset, whatever the local value
				// is.
				if (!int.TryParse(globalCountText, out globalCount))
					repairRequired = true;
			}
			else
			{
				// A missing global counter is treated as "0" and, if a repair happens, stored
				// locally as "0".
				globalCountText = "0";
			}

			library.Invoke(mediaLibrary =>
			{
				var localCount = 0;
				// A missing local entry counts as 0, so with a global counter of 0 no reset
				// happens.
				var config = mediaLibrary.Entities.Configuration.Where(c => c.Key.CompareTo(keyThumbnailDatabaseCorruptionCount) == 0).FirstOrDefault();
				if (config != null)
				{
					if (!string.IsNullOrEmpty(config.Value))
						if (!int.TryParse(config.Value, out localCount))
							repairRequired = true;
				}

				// Example: global "3", local "2" gives a reset, and the local counter becomes "3".
				// Equal counters with valid numbers leave the thumbnails untouched.
				if (localCount != globalCount || repairRequired)
				{
					// The reset task is queued first and the counter written afterwards. The flush
					// in the setter stores the new value, so the same mismatch does not queue the
					// task again.
					ResetThumbnailState(mediaLibrary);
					SetThumbnailDatabaseCorruptionCount(mediaLibrary, globalCountText);
				}
			});
		}

		private static void SetThumbnailDatabaseCorruptionCount(MediaLibrary mediaLibrary, string globalCountText)
		{
			var config = mediaLibrary.Entities.Configuration.Where(item => item.Key == keyThumbnailDatabaseCorruptionCount).FirstOrDefault();
			if (config == null)
			{
				// Created on first repair, because a library that has never seen corruption has no
				// entry for this key.
				config = Configuration.CreateConfiguration(keyThumbnailDatabaseCorruptionCount, globalCountText);
				mediaLibrary.Entities.AddToConfiguration(config);
			}
			else
			{
				config.Value = globalCountText;
			}
			mediaLibrary.Save(true); // flush this task to not run pointless Resetthumsatestask
		}

		/// <summary>
		/// There was a repair of the thumbnail database. We queue a thumbnail upgrade task to recreate all thumbnails.
		/// </summary>
		private void ResetThumbnailState(MediaLibrary library)
		{
			// The getter creates a scheduler on demand and never returns null, so this check
			// always passes and the first call creates the scheduler.
			if (TaskScheduler != null)
			{
				var resetTask = new ResetThumbnailStateTask(library);
				TaskScheduler.Add(resetTask);
			}
		}
	}
}
