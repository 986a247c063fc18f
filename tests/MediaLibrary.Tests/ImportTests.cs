namespace Ellemex.Framework.MediaLibrary.Tests
{
    using System.Linq;
    using Ellemex.Framework.SmmContracts;
    using Xunit;

    public class ImportTests
    {
        [Fact]
        public void AddFilesCreatesDriveFolderAndFiles()
        {
            var folder = TestHost.NewFolder();
            var a = TestHost.NewFile(folder, "a.jpg");
            var adapter = new TestAdapter(TestHost.NewFolder(), LibraryFeatures.FileScanner | LibraryFeatures.DriveManagement | LibraryFeatures.FolderManagement);
            try
            {
                var names = adapter.Invoke(library => library.AddFiles(new[] { new TestMediaItem(a) }).Select(f => f.FileName + f.Extension).ToList());
                Assert.Equal(new[] { "a.jpg" }, names);
            }
            finally
            {
                adapter.Close();
            }
        }
    }
}
