/*
 * Adds a factory that creates a face group, sets its sorting mode and registers it with the
 * context, plus a typed view over the sorting mode, which is stored as an integer.
 */
namespace Ellemex.Framework.MediaLibrary
{
    using System;

    public partial class FaceGroup
    {
        #region Factory Method
        
        public static FaceGroup CreateNewFaceGroup(Entities context, string groupName, FaceGroupSortingMode sortingMode)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            FaceGroup newFaceGroup = CreateFaceGroup(0, groupName);
            newFaceGroup.FaceGroupSortingMode = sortingMode;
            context.AddToFaceGroup(newFaceGroup);
            return newFaceGroup;
        }

        #endregion

        /// <summary>
        /// Casts to and from the int SortingMode column, so setting this raises that column's
        /// change notifications; an int with no matching enum member still casts without error.
        /// </summary>
        public FaceGroupSortingMode FaceGroupSortingMode
        {
            get
            {
                return (FaceGroupSortingMode)SortingMode;
            }

            set
            {
                SortingMode = (int)value;
            }
        }
    }
}
