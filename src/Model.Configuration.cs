using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Objects.DataClasses;
using System.Data.Entity.Core.Objects;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows.Threading;
using System.Diagnostics.CodeAnalysis;
namespace Ellemex.Framework.MediaLibrary {
    [global::System.Runtime.Serialization.DataContractAttribute(IsReference=true)]
    [Serializable()]
	[SuppressMessage("Microsoft.Naming", "CA1724:TypeNamesShouldNotMatchNamespaces", Justification = "renaming would require change to DB, so keep it for now")]
	[EdmEntityType(NamespaceName="Model", Name="Configuration")]
    [global::System.CodeDom.Compiler.GeneratedCode("EdmxTool", "1.0.0.0")]
    public class Configuration : EntityBase {
        #region Factory Methods
    	
    	/// <summary>
    	/// Create a new Configuration object.
    	/// </summary>
    	/// <param name="pKConfiguration">Initial value of the PKConfiguration property.</param>
    	/// <param name="key">Initial value of the Key property.</param>
        public static Configuration CreateConfiguration(global::System.Int64 pKConfiguration, global::System.String key) {
            return new Configuration() {
				PKConfiguration = pKConfiguration,
				Key = key
            };
        }

        public static Configuration CreateConfiguration(string key) {
            return CreateConfiguration(0L, key);
        }

        public static Configuration CreateConfiguration(string key, string value) {
            Configuration configuration = CreateConfiguration(0L, key);
            configuration.Value = value;
            return configuration;
        }
        #endregion

        #region simple Properties

        [EdmScalarProperty(EntityKeyProperty=true, IsNullable=false)]
        [DataMember()]
        public global::System.Int64 PKConfiguration {
            get {
                return this._PKConfiguration;
            }
            set {
                if (this._PKConfiguration != value) {
                    this.ReportPropertyChanging("PKConfiguration");
                    this._PKConfiguration = StructuralObject.SetValidValue(value);
                    this.ReportPropertyChanged("PKConfiguration");
                }
            }
        }
        private global::System.Int64 _PKConfiguration;

        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        [DataMember()]
        public global::System.String Key {
            get {
                return this._Key;
            }
            set {
                this.ReportPropertyChanging("Key");
                this._Key = StructuralObject.SetValidValue(value, false);
                this.ReportPropertyChanged("Key");
            }
        }
        private global::System.String _Key;

        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=true)]
        [DataMember()]
        public global::System.String Value {
            get {
                return this._Value;
            }
            set {
                this.ReportPropertyChanging("Value");
                this._Value = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("Value");
            }
        }
        private global::System.String _Value;
        #endregion

        public bool ToBoolean() {
            bool bResult;

            if (bool.TryParse(this.Value, out bResult)) {
                return bResult;
            }

            return false;
        }

        public int ToInt32() {
            return Int32.Parse(this.Value, CultureInfo.InvariantCulture);
        }

        #if !(PocketSmm || PocketGmds || PocketGmm)
        /// <summary>
        /// Key for the configuration setting that controls whether small image files are excluded during scans.
        /// The corresponding value is of type bool.
        /// </summary>
        public const string ExcludeSmallImageFilesKey = "Exclude.SmallImageFiles.Bool";
        /// <summary>
        /// Key for the configuration setting that controls whether small video files are excluded during scans.
        /// The corresponding value is of type bool.
        /// </summary>
        public const string ExcludeSmallVideoFilesKey = "Exclude.SmallVideoFiles.Bool";
        /// <summary>
        /// Key for the configuration setting that controls whether small music files are excluded during scans.
        /// The corresponding value is of type bool.
        /// </summary>
        public const string ExcludeSmallMusicFilesKey = "Exclude.SmallMusicFiles.Bool";

        /// <summary>
        /// Key for the configuration setting that controls up to what size image files are considered small during scans.
        /// The corresponding value is of type int.
        /// </summary>
        public const string SmallImageSizeKey         = "SmallImageSize.Int32";
        /// <summary>
        /// Key for the configuration setting that controls up to what size video files are considered small during scans.
        /// The corresponding value is of type int.
        /// </summary>
        public const string SmallVideoSizeKey         = "SmallVideoSize.Int32";
        /// <summary>
        /// Key for the configuration setting that controls up to what size music files are considered small during scans.
        /// The corresponding value is of type int.
        /// </summary>
        public const string SmallMusicSizeKey         = "SmallMusicSize.Int32";

        /// <summary>
        /// Key for the configuration setting that controls whether Windows libraries are manually decomposed for scanning  where needed to workaround Windows API limitations. 
        /// (To use this setting, the corresponding value has to be set to "true", any other value is treated as "false".)
        /// </summary>
        public const string IncludeWindowsLibrariesKey         = "Include.WindowsLibraries.Bool";

        /// <summary>
        /// Key for the configuration setting that stores the last version of the database MH4S was able to work with.
        /// The corresponding value is of type string.
        /// </summary>
        public const string DatabaseVersionKey = "Database.Version.Version";

        /// <summary>
        /// Key for the configuration setting that stores the last path mapper import in the gmds. This allows the gmds to only request newer updates. 
        /// The corresponding value is of type int.
        /// </summary>
        public const string LastPathMapperUpdateIndexKey = "Gmds.PathMapperLastUpdate.Index";
        
        /// <summary>
        /// Key for the configuration setting that stores the last metadata-only update in the gmds. This allows the gmds to only request newer updates. 
        /// The corresponding value is of type int.
        /// </summary>
        public const string LastMetadataUpdateIndexKey = "Gmds.MetadataLastUpdate.Index";
        
        public const string LastSharedIndexerSettingsUpdateKey = "Smm.LastUpdateFromSharedIndexerSettings.Int";

        internal const string ChangeIndexSetsCausedByMe = "Smm.ChangeIndexSetsCausedByMe";

        #region all SmallXFile / Include.WindowsLibraries queries
        private static readonly QueryAdapter0<Entities, IQueryable<Configuration>>       CompiledSmallFilesExclusionQuery =
            new QueryAdapter0<Entities, IQueryable<Configuration>>(
                entities =>
                entities.Configuration.Where(
                    row =>
                    row.Key == ExcludeSmallImageFilesKey || row.Key == ExcludeSmallVideoFilesKey ||
                    row.Key == ExcludeSmallMusicFilesKey)
                );

        private static readonly QueryAdapter1<Entities, string, IQueryable<Configuration>> CompiledSmallFileExclusionQuery =
            new QueryAdapter1<Entities, string, IQueryable<Configuration>>(
                (entities, key) => entities.Configuration.Where(row => row.Key == key));

        internal static readonly QueryAdapter0<Entities, IQueryable<Configuration>>       CompiledUseWindowsLibrariesQuery =
            new QueryAdapter0<Entities, IQueryable<Configuration>>(
                entities => 
                entities.Configuration.Where(
                    row => 
                    row.Key == IncludeWindowsLibrariesKey)
                );

        private static readonly QueryAdapter1<Entities, string, Configuration>        CompiledConfigurationQuery =
            new QueryAdapter1<Entities, string, Configuration>(
                (entities, key) => entities.Configuration.FirstOrDefault(item => item.Key == key));

        #region GetEntriesForSmallFileExclusion
        /// <summary>
        /// Returns all entries needed for small file exclusion, that is for ExcludeSmallImageFiles, ExcludeSmallVideoFiles and ExcludeSmallMusicFiles.
        /// </summary>
        public static IEnumerable<Configuration> GetEntriesForSmallFileExclusion(LibraryAdapter libraryAdapter) {
            if (libraryAdapter == null) {
                throw new ArgumentNullException("libraryAdapter");
            }

            return libraryAdapter.Invoke(
                       mediaLibrary => CompiledSmallFilesExclusionQuery.Invoke(mediaLibrary.Entities).ToList(),
                       DispatcherPriority.Normal);
        }

        /// <summary>
        /// Returns all entries needed for small file exclusion, that is for ExcludeSmallImageFiles, ExcludeSmallVideoFiles and ExcludeSmallMusicFiles.
        /// </summary>
        public static IEnumerable<Configuration> GetEntriesForSmallFileExclusion(MediaLibrary mediaLibrary) {
            if (mediaLibrary is null) {
                throw new System.ArgumentNullException("mediaLibrary");
            }

            return CompiledSmallFilesExclusionQuery.Invoke(mediaLibrary.Entities).ToList();
        }
        #endregion

        public static IEnumerable<Configuration> GetConfigurations(LibraryAdapter libraryAdapter) {
            if (libraryAdapter == null) {
                throw new ArgumentNullException("libraryAdapter");
            }

            return libraryAdapter.Invoke(
                mediaLibrary => mediaLibrary.Entities.Configuration.ToArray(),
                DispatcherPriority.Normal);
        }

        public static IEnumerable<Configuration> GetConfigurations(MediaLibrary mediaLibrary) {
            if (mediaLibrary is null) {
                throw new System.ArgumentNullException("mediaLibrary");
            }

            return mediaLibrary.Entities.Configuration.ToArray();

        }

        public static Configuration GetEntryForSmallFileExclusion(Entities entities, string key) {
            return CompiledSmallFileExclusionQuery.Invoke(entities, key).FirstOrDefault();
        }

    	#region GetEntryForIncludeWindowsLibraries
        public static Configuration GetEntryForIncludeWindowsLibraries(MediaLibrary mediaLibrary) {
            if (mediaLibrary is null) {
                throw new System.ArgumentNullException("mediaLibrary");
            }
            return CompiledUseWindowsLibrariesQuery.Invoke(mediaLibrary.Entities).FirstOrDefault();
        }
        #endregion

        #region GetKeyValuePairs
        public static Configuration GetConfiguration(Entities entities, string key) {
	        if (entities == null) {
		        throw new ArgumentNullException("entities");
	        }

	        return CompiledConfigurationQuery.Invoke(entities, key);
        }
        #endregion
        #endregion

        #endif
    }
}
