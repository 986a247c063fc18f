namespace Ellemex.Framework.MediaLibrary
{
	/// <summary>
	/// Defines the state of the thumbnail of MediaItem
	/// </summary>
	public enum ThumbnailState
	{
		/// <summary>
		/// Thumbnail extraction has been completed without success
		/// </summary>
		ExtractionFailed = -1,

		/// <summary>
		/// Thumbnail should be extracted asynchronously
		/// </summary>
		ExtractAsynchronously = 0,

		/// <summary>
		/// Thumbnail is stored on drive
		/// </summary>
		HasThumbnailInOldMediaLib = 1,       // compatible with Old MediaLib

		/// <summary>
		///  No thumbnail is on the drive or curpt
		/// </summary>
		NoThumbnail = 2,

		/// <summary>
		/// Thumbnail extraction crashed in a last state
		/// </summary>
		ExtractionCrashed = 3,

		/// <summary>
		/// Thumbnail is stored in smm
		/// </summary>
		HasThumbnailInSmm = 4,

		/// <summary>
		///  Thumbnail is stored in oldsmm
		/// </summary>
		HasThumbnailInOldSmmStorage = 8,      // compatible with Old SMM

		/// <summary>
		/// Thumbnail should be extracted asynchronously in the second level priority
		/// </summary>
		ExtractAsynchronouslyLevel2 = 9,

		/// <summary>
		/// Thumbnail should be extracted asynchronously in the last level priority
		/// </summary>
		ExtractAsynchronouslyLevel3 = 10,

		/// <summary>
		/// Thumbnail extraction has been failed because uri was not correct
		/// </summary>
		ExtractionFailedCannotFindUri = 11,

		/// <summary>
		/// Thumbnail is stored in smm, whose thumbnail database has since been repaired, so the
		/// thumbnail must be extracted again (the stored number of HasThumbnailInSmm)
		/// </summary>
		OutdatedThumbnailMediaLibraryState = HasThumbnailInSmm,
	}
}
