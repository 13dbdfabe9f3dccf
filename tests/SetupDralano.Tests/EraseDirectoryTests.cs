/*
 * Checks that Program.EraseDirectory deletes a folder holding files and nested subfolders and
 * returns true, then returns false when called again on that now-missing folder.
 */
using System.IO;
using Xunit;

namespace SetupDralano.Tests
{
    public class EraseDirectoryTests
    {
        [Fact]
        public void RemovesANestedFolderAndReturnsFalseForAMissingOne()
        {
            // A random name under the temp path keeps test runs from colliding.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(folder, "eptools", "VerifoneUSBDrivers"));
            File.WriteAllText(Path.Combine(folder, "eptools", "VerifoneUSBDrivers", "silent_install.bat"), "rem");
            File.WriteAllText(Path.Combine(folder, "result.zip"), "zip");

            Assert.True(Program.EraseDirectory(folder, true));
            Assert.False(Directory.Exists(folder));
            Assert.False(Program.EraseDirectory(folder, true));
        }
    }
}
