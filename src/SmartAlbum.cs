/*
 * Defines a smart album entity with a key, a required name, a keywords string and two integers.
 * Public properties expose those integers as the SmartAlbumType and SmartAlbumSortMode enums.
 * CreateNewSmartAlbum builds an album through the plain factory, sets its type and sort mode, adds
 * it to the context and calls Save on its MediaLibrary. GetSmartAlbum finds an album by key or by
 * name through two static query adapters shared by all instances. The Set methods write a value
 * only when it differs, because the underlying setters report a change on every assignment.
 * RemoveTag looks up the tag's album and then deletes the tag.
 */
namespace Ellemex.Framework.MediaLibrary
{
    #region Using Directives

    using System;
    using System.CodeDom.Compiler;
    using System.Data.Entity.Core.Objects.DataClasses;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Xml.Serialization;

    using Ellemex.Framework.MediaLibrary.Helper;

    #endregion

    /// <summary>
    /// No Metadata Documentation available.
    /// </summary>
    [ EdmEntityTypeAttribute(NamespaceName = "Model", Name = "SmartAlbum") ]
    [ Serializable ]
    [ DataContractAttribute(IsReference = true) ]
    [ GeneratedCodeAttribute("EdmxTool", "1.0.0.0") ]
    public class SmartAlbum : EntityBase
    {
        #region Static Members

        /// <summary>
        /// Both adapters are static and shared across every context passed to them. Each filters
        /// entities.SmartAlbum and takes FirstOrDefault, so a miss yields null.
        /// </summary>
        private static QueryAdapter1<Entities, long, SmartAlbum> SmartAlbumKeyQuery = new QueryAdapter1<Entities, long, SmartAlbum>((entities, key) => entities.SmartAlbum.Where(item => item.PKSmartAlbum == key).FirstOrDefault());
        /// <summary>
        /// Name is not the key, so when several albums share a name, only the first row the query
        /// returns comes back, in an order not fixed here.
        /// </summary>
        private static QueryAdapter1<Entities, string, SmartAlbum> SmartAlbumNameQuery = new QueryAdapter1<Entities, string, SmartAlbum>((entities, name) => entities.SmartAlbum.Where(item => item.Name == name).FirstOrDefault());
            
        #endregion

        #region Primitive Properties

        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [ EdmScalarPropertyAttribute(EntityKeyProperty = true, IsNullable = false) ]
        [ DataMemberAttribute() ]
        public long PKSmartAlbum
        {
            get
            {
                return _PKSmartAlbum;
            }
            set
            {
                // Reassigning the current key raises no notifications. The other setters report
                // even when the value is unchanged.
                if (_PKSmartAlbum != value)
                {
                    ReportPropertyChanging("PKSmartAlbum");
                    _PKSmartAlbum = StructuralObject.SetValidValue(value);
                    ReportPropertyChanged("PKSmartAlbum");
                }
            }
        }
        private long _PKSmartAlbum;
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [ EdmScalarPropertyAttribute(EntityKeyProperty = false, IsNullable = false) ]
        [ DataMemberAttribute() ]
        public string Name
        {
            get
            {
                return _Name;
            }
            set
            {
                ReportPropertyChanging("Name");
                // Passing false makes SetValidValue reject null, so Name is required both here and
                // in CreateSmartAlbum.
                _Name = StructuralObject.SetValidValue(value, false);
                ReportPropertyChanged("Name");
            }
        }
        private string _Name;
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [ EdmScalarPropertyAttribute(EntityKeyProperty = false, IsNullable = false) ]
        [ DataMemberAttribute() ]
        public int AlbumType
        {
            get
            {
                return _AlbumType;
            }
            set
            {
                ReportPropertyChanging("AlbumType");
                _AlbumType = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("AlbumType");
            }
        }
        /// <summary>
        /// A new instance starts with AlbumType 8 and SortMode 0 until a caller sets them.
        /// </summary>
        private int _AlbumType = 8;
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [ EdmScalarPropertyAttribute(EntityKeyProperty = false, IsNullable = false) ]
        [ DataMemberAttribute() ]
        public int SortMode
        {
            get
            {
                return _SortMode;
            }
            set
            {
                ReportPropertyChanging("SortMode");
                _SortMode = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("SortMode");
            }
        }
        private int _SortMode;
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [ EdmScalarPropertyAttribute(EntityKeyProperty = false, IsNullable = true) ]
        [ DataMemberAttribute() ]
        public string Keywords
        {
            get
            {
                return _Keywords;
            }
            set
            {
                ReportPropertyChanging("Keywords");
                _Keywords = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("Keywords");
            }
        }
        private string _Keywords;

        #endregion

        public SmartAlbum()
        {
        }

        #region SmartAlbum Properties

        public SmartAlbumType SmartAlbumType
        {
            get
            {
                // The stored int is cast without any check, so a value not defined in
                // SmartAlbumType comes back as an unnamed enum value rather than an error.
                return (SmartAlbumType)AlbumType;
            }
            // The setter is private, so outside code changes the type only through SetType or
            // CreateNewSmartAlbum. The same holds for the sort mode.
            private set
            {
                AlbumType = (int)value;
            }
        }

        public SmartAlbumSortMode SmartAlbumSortMode
        {
            get
            {
                return (SmartAlbumSortMode)SortMode;
            }
            private set
            {
                SortMode = (int)value;
            }
        }
        #endregion

        #region SmartAlbum Functions

        /// <summary>
        /// Unlike Share.CreateShare, a null context throws ArgumentNullException instead of
        /// returning null. Type and sort mode are set before the album is added to the context, so
        /// the first save already carries them.
        /// </summary>
        public static SmartAlbum CreateNewSmartAlbum(Entities context, string name, SmartAlbumType albumType, SmartAlbumSortMode sortMode)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            SmartAlbum newAlbum = CreateSmartAlbum(0, name);
            newAlbum.SmartAlbumType = albumType;
            newAlbum.SmartAlbumSortMode = sortMode;
            context.AddToSmartAlbum(newAlbum);
            context.MediaLibrary.Save(true);

            return newAlbum;
        }

        public static SmartAlbum GetSmartAlbum(Entities entities, long primaryKey)
        {
            if (entities == null)
            {
                throw new ArgumentNullException("entities");
            }

            // Returns null when no album has that key.
            return SmartAlbumKeyQuery.Invoke(entities, primaryKey);
        }

        public static SmartAlbum GetSmartAlbum(Entities entities, string name)
        {
            if (entities == null)
            {
                throw new ArgumentNullException("entities");
            }

            // Returns null when no album has that name. The comparison is done by the query
            // against the stored Name.
            return SmartAlbumNameQuery.Invoke(entities, name);
        }

        public static void RemoveTag(SmartAlbumTag smartAlbumTag, bool upSyncRequired = true)
        {
            // The album is looked up through the tag's own context before the tag is deleted. A
            // null tag therefore throws NullReferenceException, and a tag whose Context is null
            // throws ArgumentNullException; in both cases nothing is deleted.
            GetSmartAlbum(smartAlbumTag.Context, smartAlbumTag.FKSmartAlbum);

            // SmartAlbumTag.Delete performs the deletion, and this method makes no Save call.
            SmartAlbumTag.Delete(smartAlbumTag);
        }

        #endregion

        #region Public Methods

        public void SetName(string strName)
        {
            // Assigning Name always raises change notifications, so this comparison keeps an
            // unchanged name from being reported. The string comparison is ordinal, so a change in
            // case alone still counts as a change.
            if (this.Name != strName)
            {
                Name = strName;
            }
        }

        public void SetSortMode(SmartAlbumSortMode mode)
        {
            // Compares the enum views, so a mode equal to the stored int is not written again and
            // no notification is raised.
            if (this.SmartAlbumSortMode != mode)
            {
                this.SmartAlbumSortMode = mode;
            }
        }

        public void SetType(SmartAlbumType type)
        {
            // Same guard for the type: AlbumType is written only when the cast value differs.
            if (this.SmartAlbumType != type)
            {
                this.SmartAlbumType = type;
            }
        }
        
        #endregion

        #region Factory Method

        /// <summary>
        /// Create a new SmartAlbum object.
        /// </summary>
        /// <param name="pKSmartAlbum">Initial value of the PKSmartAlbum property.</param>
        /// <param name="name">Initial value of the Name property.</param>
        public static SmartAlbum CreateSmartAlbum(long pKSmartAlbum, string name)
        {
            // Only the key and name are set here, so AlbumType keeps its initial value of 8 and
            // SortMode stays 0. CreateNewSmartAlbum overwrites both before adding the album.
            SmartAlbum SmartAlbum = new SmartAlbum();
            SmartAlbum.PKSmartAlbum = pKSmartAlbum;
            SmartAlbum.Name = name;
            return SmartAlbum;
        }

        #endregion

    }
}
