using System;
using System.Data.Entity.Core.Objects.DataClasses;
using System.Runtime.Serialization;
using Ellemex.Framework.MediaLibrary.Helper;

namespace Ellemex.Framework.MediaLibrary
{
    /// <summary>
    /// One tag of a smart album's filter: the key of a tag, person or place (by TagType) that
    /// the album includes or excludes (by TagState).
    /// </summary>
    [EdmEntityTypeAttribute(NamespaceName = "Model", Name = "SmartAlbumTag")]
    [Serializable()]
    [DataContractAttribute(IsReference = true)]
    [System.CodeDom.Compiler.GeneratedCode("EdmxTool", "1.0.0.0")]
    public class SmartAlbumTag : EntityBase
    {
        private long _PKSmartAlbumTag;

        [EdmScalarPropertyAttribute(EntityKeyProperty = true, IsNullable = false)]
        [DataMemberAttribute()]
        public long PKSmartAlbumTag
        {
            get
            {
                return _PKSmartAlbumTag;
            }
            set
            {
                if (_PKSmartAlbumTag != value)
                {
                    ReportPropertyChanging("PKSmartAlbumTag");
                    _PKSmartAlbumTag = StructuralObject.SetValidValue(value);
                    ReportPropertyChanged("PKSmartAlbumTag");
                }
            }
        }

        private long _FKSmartAlbum;

        [EdmScalarPropertyAttribute(EntityKeyProperty = false, IsNullable = false)]
        [DataMemberAttribute()]
        public long FKSmartAlbum
        {
            get
            {
                return _FKSmartAlbum;
            }
            set
            {
                ReportPropertyChanging("FKSmartAlbum");
                _FKSmartAlbum = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("FKSmartAlbum");
            }
        }

        private long _FKTag;

        [EdmScalarPropertyAttribute(EntityKeyProperty = false, IsNullable = false)]
        [DataMemberAttribute()]
        public long FKTag
        {
            get
            {
                return _FKTag;
            }
            set
            {
                ReportPropertyChanging("FKTag");
                _FKTag = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("FKTag");
            }
        }

        private int _TagType;

        [EdmScalarPropertyAttribute(EntityKeyProperty = false, IsNullable = false)]
        [DataMemberAttribute()]
        public int TagType
        {
            get
            {
                return _TagType;
            }
            set
            {
                ReportPropertyChanging("TagType");
                _TagType = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("TagType");
            }
        }

        private int _TagState;

        [EdmScalarPropertyAttribute(EntityKeyProperty = false, IsNullable = false)]
        [DataMemberAttribute()]
        public int TagState
        {
            get
            {
                return _TagState;
            }
            set
            {
                ReportPropertyChanging("TagState");
                _TagState = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("TagState");
            }
        }

        public SmartAlbumTagType SmartAlbumTagType
        {
            get { return (SmartAlbumTagType)TagType; }
            set { TagType = (int)value; }
        }

        public SmartAlbumTagState SmartAlbumTagState
        {
            get { return (SmartAlbumTagState)TagState; }
            set { TagState = (int)value; }
        }

        public static SmartAlbumTag CreateSmartAlbumTag(long pKSmartAlbumTag, long fKSmartAlbum, long fKTag, int tagType, int tagState)
        {
            return new SmartAlbumTag { PKSmartAlbumTag = pKSmartAlbumTag, FKSmartAlbum = fKSmartAlbum, FKTag = fKTag, TagType = tagType, TagState = tagState };
        }

        public static void Delete(SmartAlbumTag smartAlbumTag)
        {
            if (smartAlbumTag == null)
            {
                throw new ArgumentNullException("smartAlbumTag");
            }

            var context = smartAlbumTag.Context;
            try
            {
                if (smartAlbumTag.IsObjectAlive)
                {
                    var entity = context.GetObjectByKey(smartAlbumTag.EntityKey);
                    context.DeleteObject(entity);
                }
            }
            catch (Exception e)
            {
                MHStackTrace.Instance.Trace(e);
            }
        }
    }
}
