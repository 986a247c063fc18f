namespace Ellemex.Framework.MediaLibrary
{
    using System;
    using System.Linq;
    using System.Data.Entity.Core.Objects.DataClasses;
    using System.Runtime.Serialization;
    using Ellemex.Framework.MediaLibrary.Helper;

    /// <summary>
    /// This class contains the related Place for <see cref="FileEntity" />.
    /// </summary>
    [Serializable()]
    [EdmEntityTypeAttribute(NamespaceName="Model", Name="PlaceFile")]
    [global::System.Runtime.Serialization.DataContractAttribute(IsReference=true)]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("EdmxTool", "1.0.0.0")]
    public class PlaceFile : EntityBase
    {
        #region Private Fields
        private System.Int64 _PKPlaceFile;
        private System.Int64 _FKPlace;
        private System.Int64 _FKFile;
        private System.Boolean _IsMaster;
        #endregion

        #region Factory Method
        /// <summary>
        /// Create a new PlaceFile object from a Place.
        /// </summary>
        /// <param name="place">Place used to create PlaceFile.</param>
        /// <param name="fileKey">Key of the file used to create PlaceFile.</param>
        /// <returns>A PlaceFile object that relates the file to the Place.</returns>
        public static PlaceFile CreateNewPlaceFile(Place place, long fileKey)
        {
            if (place == null)
            {
                throw new ArgumentNullException("place");
            }
            // The key starts at 0, and IsMaster is always false for links made here. FKPlace takes
            // the place's key as it stands now, so a place whose key is still 0 yields a link
            // pointing at 0. No check is made for an existing link with the same place and file.
            PlaceFile newPlaceFile = CreatePlaceFile(0, place.PKPlace, fileKey, false);
            // The link goes into the place's context, so both are written by the same save.
            // Nothing is saved here.
            place.Context.AddToPlaceFile(newPlaceFile);
            return newPlaceFile;
        }
        #endregion
        #region Delete Method
        /// <summary>
        /// Removes and deletes a PlaceFile object.
        /// </summary>
        /// <param name="placeFile">PlaceFile object to remove.</param>
        public static void Delete(PlaceFile placeFile)
        {
            // A null argument throws. Every other failure below is traced and swallowed.
            if (placeFile == null)
            {
                throw new ArgumentNullException("placeFile");
            }
            try
            {
                // A detached or already deleted link is skipped, so deleting it twice is harmless.
                if (placeFile.IsObjectAlive)
                {
                    // The tracked instance is looked up by key, so the deletion applies to the
                    // object the context holds. The change is not saved here.
                    var newPlaceFile = placeFile.Context.GetObjectByKey(placeFile.EntityKey);
                    placeFile.Context.DeleteObject(newPlaceFile);
                }
            }
            catch (Exception ex)
            {
                // The caller gets no sign that the delete failed.
                MHStackTrace.Instance.Trace(ex);
            }
        }
        #endregion

        #region Parameterized Factory Method

        /// <summary>
        /// Create a new PlaceFile object.
        /// </summary>
        /// <param name="pKPlaceFile">Initial value of the PKPlaceFile property.</param>
        /// <param name="fKPlace">Initial value of the FKPlace property.</param>
        /// <param name="fKFile">Initial value of the FKFile property.</param>
        /// <param name="isMaster">Initial value of the IsMaster property.</param>
        public static PlaceFile CreatePlaceFile(global::System.Int64 pKPlaceFile, global::System.Int64 fKPlace, global::System.Int64 fKFile, global::System.Boolean isMaster)
        {
            PlaceFile placeFile = new PlaceFile();
            placeFile.PKPlaceFile = pKPlaceFile;
            placeFile.FKPlace = fKPlace;
            placeFile.FKFile = fKFile;
            placeFile.IsMaster = isMaster;
            return placeFile;
        }
        #endregion
        #region Primitive Properties

        /// <summary>
        /// There are no comments for Property PKPlaceFile in the schema.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 PKPlaceFile
        {
            get
            {
                return _PKPlaceFile;
            }
            set
            {
                // The key reports a change only when the value differs. FKPlace, FKFile and
                // IsMaster report on every assignment.
                if (_PKPlaceFile != value)
                {
                    this.ReportPropertyChanging("PKPlaceFile");
                    _PKPlaceFile = StructuralObject.SetValidValue(value);
                    this.ReportPropertyChanged("PKPlaceFile");
                }
            }
        }
    
        /// <summary>
        /// There are no comments for Property FKPlace in the schema.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 FKPlace
        {
            get
            {
                return _FKPlace;
            }
            set
            {
                this.ReportPropertyChanging("FKPlace");
                _FKPlace = StructuralObject.SetValidValue(value);
                this.ReportPropertyChanged("FKPlace");
            }
        }
    
        /// <summary>
        /// There are no comments for Property FKFile in the schema.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 FKFile
        {
            get
            {
                return _FKFile;
            }
            set
            {
                this.ReportPropertyChanging("FKFile");
                _FKFile = StructuralObject.SetValidValue(value);
                this.ReportPropertyChanged("FKFile");
            }
        }
    
        /// <summary>
        /// There are no comments for Property IsMaster in the schema.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Boolean IsMaster
        {
            get
            {
                return _IsMaster;
            }
            set
            {
                this.ReportPropertyChanging("IsMaster");
                _IsMaster = StructuralObject.SetValidValue(value);
                this.ReportPropertyChanged("IsMaster");
            }
        }
        #endregion
    }
}
