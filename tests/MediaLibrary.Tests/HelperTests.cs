namespace Ellemex.Framework.MediaLibrary.Tests
{
    using System;
    using System.IO;
    using Ellemex.Framework.MediaLibrary.Extensions;
    using Ellemex.Framework.MediaLibrary.Helper;
    using Xunit;

    public class HelperTests
    {
        private static readonly string Sep = Path.DirectorySeparatorChar.ToString();

        [Fact]
        public void TrailingSeparatorsAreCollapsedAddedAndDetected()
        {
            Assert.Equal("a" + Sep + "b", ("a" + Sep + "b" + Sep + Sep).RemoveTrailingDirectorySeparator());
            Assert.Equal("a" + Sep + "b" + Sep, ("a" + Sep + "b" + Sep + Sep).AddTrailingDirectorySeparator());
            Assert.Equal("a/b", "a/b/\\".Replace("\\", Sep).RemoveAnyTrailingDirectorySeparator());
            Assert.Equal(string.Empty, string.Empty.AddTrailingDirectorySeparator());
            Assert.True(("a" + Sep).HasAnyTrailingDirectorySeparator());
            Assert.False(string.Empty.HasAnyTrailingDirectorySeparator());
            Assert.Throws<ArgumentNullException>(() => string.Empty.RemoveTrailingDirectorySeparator());
            Assert.Equal("x", ((string)null).OrFallback("x"));
        }

        [Fact]
        public void IsInsideFolderComparesWholeFolderNames()
        {
            Assert.True(("root" + Sep + "a" + Sep + "b").IsInsideFolder("ROOT" + Sep + "a"));
            Assert.True("root/a".IsInsideFolder("root/a/"));
            Assert.False(("root" + Sep + "ab").IsInsideFolder("root" + Sep + "a"));
        }

        [Fact]
        public void VersionHelperParsesOnlyDottedNumbers()
        {
            Version version;
            Assert.True(VersionHelper.TryParse("1.14", out version));
            Assert.Equal(new Version(1, 14), version);
            Assert.False(VersionHelper.TryParse("1.x", out version));
            Assert.Null(version);
            Assert.False(VersionHelper.TryParse("5", out version));
        }
    }
}
