/*
 * Tests for the settings file and the server address. Most of them point Program.DataDir at a new
 * empty temp folder, write or set values there, and read them back through Settings.Get,
 * Server.Base and Server.IsInside; Normalize is checked on its own.
 */
using System.IO;
using Xunit;

namespace CampusPresense.Staff.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Each call uses a new folder, so a settings.ini left by an earlier test can't leak in.
        /// The given lines become the whole file before it is loaded.
        /// </summary>
        private static void Load(params string[] lines)
        {
            Program.DataDir = Harness.NewFolder();
            File.WriteAllLines(Path.Combine(Program.DataDir, "settings.ini"), lines);
            Settings.Load();
        }

        [Fact]
        public void LinesWithoutAKeyAreSkippedAndTheLastOfARepeatedKeyWins()
        {
            // The second server line is expected to replace the first. The empty value of "empty"
            // should give the fallback, just as an absent key does.
            Load("no equals sign", "=orphan", "server = first ", "server=second", "empty=");
            Assert.Equal("second", Settings.Get("server", "fallback"));
            Assert.Equal("fallback", Settings.Get("no equals sign", "fallback"));
            Assert.Equal("fallback", Settings.Get("", "fallback"));
            Assert.Equal("fallback", Settings.Get("empty", "fallback"));
        }

        [Fact]
        public void SetWritesTheFileThatLoadReadsBack()
        {
            Load();
            Settings.Set("bounds", "1,2,3,4");
            Settings.Set("maximized", "1");
            // The settings are loaded again from settings.ini, so these checks only pass if Set
            // wrote its values to the file.
            Settings.Load();
            Assert.Equal("1,2,3,4", Settings.Get("bounds", ""));
            Assert.Equal("1", Settings.Get("maximized", "0"));
        }
    }

    public class ServerTests
    {
        [Theory]
        [InlineData("", Program.DefaultServer)]
        [InlineData(" school.example/cp ", "https://school.example/cp/")]
        [InlineData("http://school.example/cp/", "http://school.example/cp/")]
        public void NormalizeFillsInTheDefaultSchemeAndSlash(string given, string expected)
        {
            Assert.Equal(expected, Server.Normalize(given));
        }

        [Theory]
        [InlineData(Program.OldServer)]
        [InlineData("old-attendance-server.example/CampusPresense_2.0")]
        public void TheOldServerIsMovedToTheDefaultAndWrittenBack(string saved)
        {
            Program.DataDir = Harness.NewFolder();
            Settings.Load();
            Settings.Set("server", saved);
            // Reading Server.Base should both give the default for either old address and write
            // that default back. The reload below shows it in settings.ini.
            Assert.Equal(Program.DefaultServer, Server.Base);
            Settings.Load();
            Assert.Equal(Program.DefaultServer, Settings.Get("server", ""));
        }

        [Theory]
        [InlineData("http://school.example:8080/cp/admin/dashboard.php", true)]
        [InlineData("about:blank", true)]
        [InlineData("data:text/html,hi", true)]
        [InlineData("blob:http://school.example:8080/1", true)]
        [InlineData("http://other.example:8080/cp/", false)]
        [InlineData("http://school.example:8080/other/", false)]
        [InlineData("not a url", false)]
        public void IsInsideKeepsOnlyTheServersPagesAndLocalSchemes(string url, bool inside)
        {
            Program.DataDir = Harness.NewFolder();
            Settings.Load();
            Settings.Set("server", "http://school.example:8080/cp/");
            Assert.Equal(inside, Server.IsInside(url));
        }
    }
}
