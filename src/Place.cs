/*
 * Models a place record as an Entity Framework entity: seven nullable location strings plus a
 * required original name and display name, keyed by a 64-bit PKPlace. The context-taking
 * CreatePlace builds the object through the parameterized factory, fills the location parts, adds
 * it to the context and saves at once, while Delete and RemoveFile only mark rows for deletion and
 * issue no save. Each property setter brackets its write with ReportPropertyChanging and
 * ReportPropertyChanged so the object context's change tracker records the edit. AddFile and
 * RemoveFile hand the work of linking places to files over to PlaceFile.
 */
namespace Ellemex.Framework.MediaLibrary
{
    using System.Diagnostics.CodeAnalysis;
    using System.Data.Entity.Core.Objects.DataClasses;
    using System.Runtime.Serialization;
    using Ellemex.Framework.MediaLibrary.Helper;
    using System;

    /// <summary>
    /// This class contains the Place, based <see cref="EntityBase" />.
    /// </summary>
    [Serializable()]
    [EdmEntityTypeAttribute(NamespaceName="Model", Name="Place")]
    [global::System.Runtime.Serialization.DataContractAttribute(IsReference=true)]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("EdmxTool", "1.0.0.0")]
    public class Place : EntityBase
    {
        #region Private Fields
        /// <summary>
        /// Backing fields for the mapped properties. Writing to them directly skips the change
        /// notifications that the properties raise, so the context would not see the edit.
        /// </summary>
        private System.Int64 _PKPlace;
        private String _City;
        private String _County;
        private String _Region;
        private String _StateDistrict;
        private String _State;
        private String _Country;
        private String _CountryCode;
        private String _OriginalName;
        private String _DisplayName;
        #endregion

        #region Constructors

        /// <summary>
        /// Simple constructor.
        /// </summary>
        public Place()
        {
        }
        #endregion

        #region Factory Method
        /// <summary>
        /// Builds a place and persists it in one step. displayName seeds both OriginalName and
        /// DisplayName, any of the seven location parts may be null, and the object is added to the
        /// context and saved before it is returned. A null context throws before anything is built.
        /// Two calls with identical arguments add two separate rows, because nothing here looks for
        /// an existing match.
        /// </summary>
        public static Place CreatePlace(Entities context, string city, string county, string region, string stateDistrict, string state, string country, string countryCode, string displayName)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }
            // Passes displayName twice, so OriginalName and DisplayName start out equal. A null
            // displayName throws at this point because both properties reject null.
            Place newPlace = CreatePlace(0, displayName, displayName);
            newPlace.City = city;
            newPlace.County = county;
            newPlace.Region = region;
            newPlace.StateDistrict = stateDistrict;
            newPlace.State = state;
            newPlace.Country = country;
            newPlace.CountryCode = countryCode;
            context.AddToPlace(newPlace);
            // The save happens inside the factory, so the returned place has already gone through
            // context.MediaLibrary.Save.
            context.MediaLibrary.Save(true);
            return newPlace;
        }

        #endregion
        #region Delete Method
        /// <summary>
        /// Marks a place for deletion in the context it belongs to. No save is issued, so the row
        /// leaves the store only when that context is next saved. A null argument throws, and a
        /// place whose IsObjectAlive is false is left alone. Any exception from the lookup or the
        /// delete is traced and swallowed, so the caller gets no signal that the delete failed.
        /// </summary>
        public static void Delete(Place place)
        {
            if (place == null)
            { throw new ArgumentNullException("place"); }
            var context = place.Context;
            try
            {
                if (place.IsObjectAlive)
                {
                    // Looks the entity up again by its EntityKey in the same context and deletes
                    // the instance the context returns, not the argument itself.
                    var newPlace = context.GetObjectByKey(place.EntityKey);
                    context.DeleteObject(newPlace);
                }
            }
            catch (Exception ex)
            {
                MHStackTrace.Instance.Trace(ex);
            }
        }
        #endregion


        #region Related Entity Methods
        /// <summary>
        /// Creates the link between this place and a file through PlaceFile.CreateNewPlaceFile.
        /// FKPlace is copied from this place's PKPlace at call time, FKFile is fileKey and IsMaster
        /// is false. The link is added to this place's context but not saved, and nothing stops a
        /// second link for the same file.
        /// </summary>
        public PlaceFile AddFile(long fileKey)
        {
            return PlaceFile.CreateNewPlaceFile(this, fileKey);
        }

        /// <summary>
        /// Static pass-through to PlaceFile.Delete, which marks the link for deletion without
        /// saving and traces and swallows failures. No place instance is needed, and only a null
        /// link throws.
        /// </summary>
        public static void RemoveFile(PlaceFile placeFile)
        {
            PlaceFile.Delete(placeFile);
        }
        #endregion

        #region Parameterized Factory Method

        /// <summary>
        /// Create a new Place object.
        /// </summary>
        /// <param name="pKPlace">Initial value of the PKPlace property.</param>
        /// <param name="originalName">Initial value of the OriginalName property.</param>
        /// <param name="displayName">Initial value of the DisplayName property.</param>
        public static Place CreatePlace(global::System.Int64 pKPlace, global::System.String originalName, global::System.String displayName)
        {
            // Values are set through the properties, so each assignment raises change
            // notifications. The object is not attached to any context here.
            Place place = new Place();
            place.PKPlace = pKPlace;
            place.OriginalName = originalName;
            place.DisplayName = displayName;
            return place;
        }
        #endregion
        #region Primitive Properties

        /// <summary>
        /// There are no comments for Property PKPlace in the schema.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 PKPlace
        {
            get
            {
                return _PKPlace;
            }
            set
            {
                // The key setter skips notification when the value is unchanged. The other setters
                // report a change on every assignment, even when the new value equals the old one.
                if (_PKPlace != value)
                {
                    this.ReportPropertyChanging("PKPlace");
                    _PKPlace = StructuralObject.SetValidValue(value);
                    this.ReportPropertyChanged("PKPlace");
                }
            }
        }
    
        /// <summary>
        /// There are no comments for Property City in the schema.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String City
        {
            get
            {
                return _City;
            }
            set
            {
                this.ReportPropertyChanging("City");
                // Passing true lets City be null. The same holds for the other six location
                // strings.
                _City = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("City");
            }
        }
    
        /// <summary>
        /// There are no comments for Property County in the schema.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String County
        {
            get
            {
                return _County;
            }
            set
            {
                this.ReportPropertyChanging("County");
                _County = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("County");
            }
        }
    
        /// <summary>
        /// There are no comments for Property Region in the schema.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String Region
        {
            get
            {
                return _Region;
            }
            set
            {
                this.ReportPropertyChanging("Region");
                _Region = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("Region");
            }
        }
    
        /// <summary>
        /// There are no comments for Property StateDistrict in the schema.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String StateDistrict
        {
            get
            {
                return _StateDistrict;
            }
            set
            {
                this.ReportPropertyChanging("StateDistrict");
                _StateDistrict = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("StateDistrict");
            }
        }
    
        /// <summary>
        /// There are no comments for Property State in the schema.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String State
        {
            get
            {
                return _State;
            }
            set
            {
                this.ReportPropertyChanging("State");
                _State = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("State");
            }
        }
    
        /// <summary>
        /// There are no comments for Property Country in the schema.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String Country
        {
            get
            {
                return _Country;
            }
            set
            {
                this.ReportPropertyChanging("Country");
                _Country = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("Country");
            }
        }
    
        /// <summary>
        /// There are no comments for Property CountryCode in the schema.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String CountryCode
        {
            get
            {
                return _CountryCode;
            }
            set
            {
                this.ReportPropertyChanging("CountryCode");
                _CountryCode = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("CountryCode");
            }
        }
    
        /// <summary>
        /// There are no comments for Property OriginalName in the schema.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.String OriginalName
        {
            get
            {
                return _OriginalName;
            }
            set
            {
                this.ReportPropertyChanging("OriginalName");
                // Passing false makes a null OriginalName throw a ConstraintException instead of
                // storing null, in line with IsNullable=false.
                _OriginalName = StructuralObject.SetValidValue(value, false);
                this.ReportPropertyChanged("OriginalName");
            }
        }
    
        /// <summary>
        /// There are no comments for Property DisplayName in the schema.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty = false, IsNullable = false)]
        [DataMemberAttribute()]
        public global::System.String DisplayName
        {
            get
            {
                return _DisplayName;
            }
            set
            {
                this.ReportPropertyChanging("DisplayName");
                // DisplayName is also non-nullable, so it must be set before the place is saved.
                // Both CreatePlace overloads set it.
                _DisplayName = StructuralObject.SetValidValue(value, false);
                this.ReportPropertyChanged("DisplayName");
            }
        }
        #endregion
    }
}
