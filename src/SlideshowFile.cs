using System;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Core.Objects.DataClasses;
using System.Runtime.Serialization;
using Ellemex.Framework.MediaLibrary.Helper;

namespace Ellemex.Framework.MediaLibrary
{
    [EdmEntityTypeAttribute(NamespaceName = "Model", Name = "SlideshowFile")]
    [Serializable()]
    [DataContractAttribute(IsReference = true)]
    [System.CodeDom.Compiler.GeneratedCode("EdmxTool", "1.0.0.0")]
    public class SlideshowFile : EntityBase
    {

        private long _PKSlideshowFile;

        [EdmScalarPropertyAttribute(EntityKeyProperty = true, IsNullable = false)]
        [DataMemberAttribute()]
        public long PKSlideshowFile
        {
            get
            {
                return _PKSlideshowFile;
            }
            set
            {
                if (_PKSlideshowFile != value)
                {
                    ReportPropertyChanging("PKSlideshowFile");
                    _PKSlideshowFile = StructuralObject.SetValidValue(value);
                    ReportPropertyChanged("PKSlideshowFile");
                }
            }
        }

        private long _FKSlideshow;

        [EdmScalarPropertyAttribute(EntityKeyProperty = false, IsNullable = false)]
        [DataMemberAttribute()]
        public long FKSlideshow
        {
            get
            {
                return _FKSlideshow;
            }
            set
            {
                ReportPropertyChanging("FKSlideshow");
                _FKSlideshow = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("FKSlideshow");
            }
        }

        private long _FKFile;

        [EdmScalarPropertyAttribute(EntityKeyProperty = false, IsNullable = false)]
        [DataMemberAttribute()]
        public long FKFile
        {
            get
            {
                return _FKFile;
            }
            set
            {
                ReportPropertyChanging("FKFile");
                _FKFile = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("FKFile");
            }
        }

        private int _Position;

        [EdmScalarPropertyAttribute(EntityKeyProperty = false, IsNullable = false)]
        [DataMemberAttribute()]
        public int Position
        {
            get
            {
                return _Position;
            }
            set
            {
                ReportPropertyChanging("Position");
                _Position = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("Position");
            }
        }

        private Nullable<long> _TrimBegin;

        [EdmScalarPropertyAttribute(EntityKeyProperty = false, IsNullable = true)]
        [DataMemberAttribute()]
        public Nullable<long> TrimBegin
        {
            get
            {
                return _TrimBegin;
            }
            set
            {
                ReportPropertyChanging("TrimBegin");
                _TrimBegin = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("TrimBegin");
            }
        }

        private Nullable<long> _TrimEnd;

        [EdmScalarPropertyAttribute(EntityKeyProperty = false, IsNullable = true)]
        [DataMemberAttribute()]
        public Nullable<long> TrimEnd
        {
            get
            {
                return _TrimEnd;
            }
            set
            {
                ReportPropertyChanging("TrimEnd");
                _TrimEnd = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("TrimEnd");
            }
        }

        public static SlideshowFile CreateSlideshowFile(long pKSlideshowFile, long fKSlideshow, long fKFile, int position)
        {
            return new SlideshowFile { PKSlideshowFile = pKSlideshowFile, FKSlideshow = fKSlideshow, FKFile = fKFile, Position = position };
        }

        public static SlideshowFile CreateNewSlideshowFile(Entities context, Slideshow slideshow, long fileKey, int pos)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }
            if (slideshow == null)
            {
                throw new ArgumentNullException("slideshow");
            }
            SlideshowFile slideshowFile = CreateSlideshowFile(0, slideshow.PKSlideshow, fileKey, pos);
            context.AddToSlideshowFile(slideshowFile);
            return slideshowFile;
        }

        public static void Delete(SlideshowFile slideshowFile)
        {
            if (slideshowFile == null)
            {
                throw new ArgumentNullException("slideshowFile");
            }

            var context = slideshowFile.Context;
            try
            {
                if (slideshowFile.IsObjectAlive)
                {
                    var entity = context.GetObjectByKey(slideshowFile.EntityKey);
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
