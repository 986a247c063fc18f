namespace Ellemex.Framework.MediaLibrary
{
    /// <summary>
    /// Describes face grouptype
    /// </summary>
    public enum FaceGroupSortingMode
    {
        /// <summary>
        /// Face group sort by date group
        /// </summary>
        Date = 0,

        /// <summary>
        /// Face group sort by person group
        /// </summary>
        Person = 1,

        /// <summary>
        /// Face group sort by place and date group
        /// </summary>
        PlaceDate = 2,

        /// <summary>
        /// Face group sort by place group
        /// </summary>
        Place = 3
    }
}
