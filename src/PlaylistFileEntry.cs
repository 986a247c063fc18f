namespace Ellemex.Framework.MediaLibrary
{
    /// <summary>
    /// A playlist entry together with its file, as Entities.PlaylistFileEntry joins them; an
    /// entry whose file is gone has no PlaylistFileEntry.
    /// </summary>
    public class PlaylistFileEntry
    {
        public PlaylistFile PlaylistFile { get; set; }

        public File File { get; set; }
    }
}
