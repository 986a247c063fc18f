using System;
using System.Data.Entity.Core.Objects;
using System.ComponentModel;
using System.Data.Entity.Core.Objects.DataClasses;
using System.Runtime.Serialization;
using Ellemex.Framework.MediaLibrary.Helper;

namespace Ellemex.Framework.MediaLibrary
{
    [EdmEntityTypeAttribute(NamespaceName = "Model", Name = "Slideshow")]
    [Serializable()]
    [DataContractAttribute(IsReference = true)]
    [System.CodeDom.Compiler.GeneratedCode("EdmxTool", "1.0.0.0")]
    public class Slideshow : EntityBase
    {
        private int position = (1 << 30) - 1;

        private long _PKSlideshow;

        [EdmScalarPropertyAttribute(EntityKeyProperty = true, IsNullable = false)]
        [DataMemberAttribute()]
        public long PKSlideshow
        {
            get
            {
                return _PKSlideshow;
            }
            set
            {
                if (_PKSlideshow != value)
                {
                    ReportPropertyChanging("PKSlideshow");
                    _PKSlideshow = StructuralObject.SetValidValue(value);
                    ReportPropertyChanged("PKSlideshow");
                }
            }
        }

        private string _Name;

        [EdmScalarPropertyAttribute(EntityKeyProperty = false, IsNullable = false)]
        [DataMemberAttribute()]
        public string Name
        {
            get
            {
                return _Name;
            }
            set
            {
                ReportPropertyChanging("Name");
                _Name = StructuralObject.SetValidValue(value, false);
                ReportPropertyChanged("Name");
            }
        }

        private Nullable<long> _SlideDuration;

        [EdmScalarPropertyAttribute(EntityKeyProperty = false, IsNullable = true)]
        [DataMemberAttribute()]
        public Nullable<long> SlideDuration
        {
            get
            {
                return _SlideDuration;
            }
            set
            {
                ReportPropertyChanging("SlideDuration");
                _SlideDuration = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("SlideDuration");
            }
        }

        private Nullable<int> _VolumeMix;

        [EdmScalarPropertyAttribute(EntityKeyProperty = false, IsNullable = true)]
        [DataMemberAttribute()]
        public Nullable<int> VolumeMix
        {
            get
            {
                return _VolumeMix;
            }
            set
            {
                ReportPropertyChanging("VolumeMix");
                _VolumeMix = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("VolumeMix");
            }
        }

        private string _OpeningTitle;

        [EdmScalarPropertyAttribute(EntityKeyProperty = false, IsNullable = true)]
        [DataMemberAttribute()]
        public string OpeningTitle
        {
            get
            {
                return _OpeningTitle;
            }
            set
            {
                ReportPropertyChanging("OpeningTitle");
                _OpeningTitle = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("OpeningTitle");
            }
        }

        private string _ClosingTitle;

        [EdmScalarPropertyAttribute(EntityKeyProperty = false, IsNullable = true)]
        [DataMemberAttribute()]
        public string ClosingTitle
        {
            get
            {
                return _ClosingTitle;
            }
            set
            {
                ReportPropertyChanging("ClosingTitle");
                _ClosingTitle = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("ClosingTitle");
            }
        }

        private string _ThemeGuid;

        [EdmScalarPropertyAttribute(EntityKeyProperty = false, IsNullable = true)]
        [DataMemberAttribute()]
        public string ThemeGuid
        {
            get
            {
                return _ThemeGuid;
            }
            set
            {
                ReportPropertyChanging("ThemeGuid");
                _ThemeGuid = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("ThemeGuid");
            }
        }

        private string _TemplateLabel;

        [EdmScalarPropertyAttribute(EntityKeyProperty = false, IsNullable = true)]
        [DataMemberAttribute()]
        public string TemplateLabel
        {
            get
            {
                return _TemplateLabel;
            }
            set
            {
                ReportPropertyChanging("TemplateLabel");
                _TemplateLabel = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("TemplateLabel");
            }
        }

        private Nullable<bool> _IsPanAndZoomDisabled;

        [EdmScalarPropertyAttribute(EntityKeyProperty = false, IsNullable = true)]
        [DataMemberAttribute()]
        public Nullable<bool> IsPanAndZoomDisabled
        {
            get
            {
                return _IsPanAndZoomDisabled;
            }
            set
            {
                ReportPropertyChanging("IsPanAndZoomDisabled");
                _IsPanAndZoomDisabled = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("IsPanAndZoomDisabled");
            }
        }

        private short _Kind;

        [EdmScalarPropertyAttribute(EntityKeyProperty = false, IsNullable = false)]
        [DataMemberAttribute()]
        public short Kind
        {
            get
            {
                return _Kind;
            }
            set
            {
                ReportPropertyChanging("Kind");
                _Kind = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("Kind");
            }
        }

        private long _Pages;

        [EdmScalarPropertyAttribute(EntityKeyProperty = false, IsNullable = false)]
        [DataMemberAttribute()]
        public long Pages
        {
            get
            {
                return _Pages;
            }
            set
            {
                ReportPropertyChanging("Pages");
                _Pages = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("Pages");
            }
        }

        private string _ProjectGuid;

        [EdmScalarPropertyAttribute(EntityKeyProperty = false, IsNullable = true)]
        [DataMemberAttribute()]
        public string ProjectGuid
        {
            get
            {
                return _ProjectGuid;
            }
            set
            {
                ReportPropertyChanging("ProjectGuid");
                _ProjectGuid = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("ProjectGuid");
            }
        }

        private bool _SkipIntroSlide;

        [EdmScalarPropertyAttribute(EntityKeyProperty = false, IsNullable = false)]
        [DataMemberAttribute()]
        public bool SkipIntroSlide
        {
            get
            {
                return _SkipIntroSlide;
            }
            set
            {
                ReportPropertyChanging("SkipIntroSlide");
                _SkipIntroSlide = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("SkipIntroSlide");
            }
        }

        private bool _SkipOutroSlide;

        [EdmScalarPropertyAttribute(EntityKeyProperty = false, IsNullable = false)]
        [DataMemberAttribute()]
        public bool SkipOutroSlide
        {
            get
            {
                return _SkipOutroSlide;
            }
            set
            {
                ReportPropertyChanging("SkipOutroSlide");
                _SkipOutroSlide = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("SkipOutroSlide");
            }
        }

        private Nullable<System.DateTime> _CreationTime;

        [EdmScalarPropertyAttribute(EntityKeyProperty = false, IsNullable = true)]
        [DataMemberAttribute()]
        public Nullable<System.DateTime> CreationTime
        {
            get
            {
                return _CreationTime;
            }
            set
            {
                ReportPropertyChanging("CreationTime");
                _CreationTime = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("CreationTime");
            }
        }

        private Nullable<System.DateTime> _ModificationTime;

        [EdmScalarPropertyAttribute(EntityKeyProperty = false, IsNullable = true)]
        [DataMemberAttribute()]
        public Nullable<System.DateTime> ModificationTime
        {
            get
            {
                return _ModificationTime;
            }
            set
            {
                ReportPropertyChanging("ModificationTime");
                _ModificationTime = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("ModificationTime");
            }

        }

        public Slideshow()
        {
            PropertyChanged += self_PropertyChanged;
        }

        private void self_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "PKSlideshow")
            {
                Property.TryGet(Context, GetScopeOf(this), IsOwnMusicEnabledKey, out isOwnMusicEnabledProperty);
                Property.TryGet(Context, GetScopeOf(this), IsUseNoMusicKey, out isUseNoMusicProperty);
            }
        }

        private const string IsOwnMusicEnabledKey = "IsOwnMusicEnabled";
        private const string IsUseNoMusicKey = "IsUseNoMusic";
        private const string IsOwnMusicEnabledPropertyName = "IsOwnMusicEnabled";
        private const string IsUseNoMusicPropertyName = "IsUseNoMusic";

        private Property isOwnMusicEnabledProperty;
        private Property isUseNoMusicProperty;
        
        public bool IsOwnMusicEnabled
        {
            get
            {
                return isOwnMusicEnabledProperty != null && (bool)isOwnMusicEnabledProperty.Value;
            }
            set
            {
                if (value)
                {
                    if (isOwnMusicEnabledProperty == null)
                    {
                        isOwnMusicEnabledProperty = Property.GetOrCreate(Context, GetScopeOf(this), IsOwnMusicEnabledKey);
                    }

                    isOwnMusicEnabledProperty.Value = value;
                    OnPropertyChanged(IsOwnMusicEnabledPropertyName);
                }
                else if (isOwnMusicEnabledProperty != null && (bool)isOwnMusicEnabledProperty.Value)
                {
                    isOwnMusicEnabledProperty.Value = value;
                    OnPropertyChanged(IsOwnMusicEnabledPropertyName);
                }
            }
        }

        public bool IsUseNoMusic
        {
            get
            {
                return isUseNoMusicProperty!= null && (bool)isUseNoMusicProperty.Value;
            }
            set
            {
                if (value)
                {
                    if (isUseNoMusicProperty == null)
                    {
                        isUseNoMusicProperty = Property.GetOrCreate(Context, GetScopeOf(this), IsUseNoMusicKey);
                    }

                    isUseNoMusicProperty.Value = value;
                    OnPropertyChanged(IsUseNoMusicPropertyName);
                }
                else if (isUseNoMusicProperty != null && (bool)isUseNoMusicProperty.Value)
                {
                    isUseNoMusicProperty.Value = value;
                    OnPropertyChanged(IsUseNoMusicPropertyName);
                }
            }
        }

        public static Slideshow CreatePhotobook(Entities context, string name, long pages, Guid projectId)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            Slideshow slideshow = CreateSlideshow(0, name, (short)SlideshowKind.Photobook, pages, projectId.ToString(), null, null);
            context.AddToSlideshow(slideshow);
            context.MediaLibrary.Save(true);
            return slideshow;
        }

        public static Slideshow CreateSlideshow(Entities context, string name)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            Slideshow slideshow = CreateSlideshow(
                keySlideshow: 0,
                name: name,
                kind: (short)SlideshowKind.Slideshow,
                pages: 0,
                projectGuid: Guid.Empty.ToString(),
                creationTime: null,
                modificationTime: null);
            slideshow.OpeningTitle = name;
            context.AddToSlideshow(slideshow);
            context.MediaLibrary.Save(true);
            return slideshow;
        }

        public static Slideshow CreateSlideshow(long pKSlideshow, string name, short kind, long pages)
        {
            return new Slideshow { PKSlideshow = pKSlideshow, Name = name, Kind = kind, Pages = pages };
        }

        public static Slideshow CreateSlideshow(long keySlideshow, string name, short kind, long pages, string projectGuid, System.Nullable<System.DateTime> creationTime, System.Nullable<System.DateTime> modificationTime)
        {
            return new Slideshow { PKSlideshow = keySlideshow, Name = name, Kind = kind, Pages = pages, ProjectGuid = projectGuid, CreationTime = creationTime, ModificationTime = modificationTime };
        }

        public SlideshowFile AddFile(File newItem)
        {
            if (newItem == null)
            {
                throw new ArgumentNullException("newItem");
            }

            return SlideshowFile.CreateNewSlideshowFile(Context, this, newItem.PKFile, position++);
        }

        public static void Delete(Slideshow slideshow)
        {
            if (slideshow == null)
            {
                throw new ArgumentNullException("slideshow");
            }

            var context = slideshow.Context;
            try
            {
                if (slideshow.IsObjectAlive)
                {
                    var entity = context.GetObjectByKey(slideshow.EntityKey);
                    context.DeleteObject(entity);
                }
            }
            catch (Exception e)
            {
                MHStackTrace.Instance.Trace(e);
            }
        }

        public static void RemoveFile(SlideshowFile slideshowFile)
        {
            SlideshowFile.Delete(slideshowFile);
        }
    }
}
