using System;
using System.IO;
using Xunit;

namespace ValdeVik.Tests
{
    /// <summary>
    /// Tests that write under the home folder (test.runsettings points HOME at a temp folder), use the stand-in or change
    /// static client state run one at a time in this collection.
    /// </summary>
    [CollectionDefinition("Home", DisableParallelization = true)]
    public class HomeCollection
    {
        public static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        /// <summary>Empties the test home folder so each test starts from no files at all.</summary>
        public static void Reset()
        {
            Assert.StartsWith(Path.GetTempPath().TrimEnd('/'), Home);
            if (Directory.Exists(Home)) Directory.Delete(Home, true);
            Directory.CreateDirectory(Home);
        }
    }
}
