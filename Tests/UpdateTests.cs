/*
 * Tests UpdateCrawler's version check against update pages on a site server: a newer version on
 * the server must leave the update zip in TempPath, and the same version must leave nothing.
 * UpdateCrawler's paths are statics, so the fixture saves them at construction and restores them
 * in Dispose.
 */
using System;
using System.IO;
using System.Net;
using NCrawler;
using Sites;
using Telrevo.SupemarketPaper;
using Xunit;

namespace Tests
{
    /// <summary>UpdateCrawler against the update server's pages in the site stand-in.</summary>
    public class UpdateTests : IDisposable
    {
        /// <summary>
        /// GUID folder per test instance that holds the test's temp path and any site files it
        /// writes.
        /// </summary>
        readonly string _folder = Path.Combine(Path.GetTempPath(), "SupemarketPaperTests", Guid.NewGuid().ToString());
        /// <summary>
        /// Field initializers run before the constructor body, so these capture the values it then
        /// overwrites.
        /// </summary>
        readonly string _tempPath = UpdateCrawler.TempPath;
        readonly string _autoUpdateExe = UpdateCrawler.AutoUpdateExe;

        public UpdateTests()
        {
            NCrawlerModule.Setup();
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", PluginTests.Sites.Port);
            // The test host is not the program's folder: point the paths at a test folder and the built AutoUpdate.exe.
            UpdateCrawler.TempPath = Path.Combine(_folder, "temp");
            UpdateCrawler.AutoUpdateExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AutoUpdate.exe");
        }

        public void Dispose()
        {
            UpdateCrawler.TempPath = _tempPath;
            UpdateCrawler.AutoUpdateExe = _autoUpdateExe;
            // Absent when a run downloaded nothing.
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        [Fact]
        public void Run_NewerVersionOnTheServer_DownloadsDllsZipIntoTemp()
        {
            var updateCrawler = new UpdateCrawler();

            updateCrawler.Run();

            Assert.True(updateCrawler.HasNew);
            Assert.True(File.Exists(Path.Combine(UpdateCrawler.TempPath, UpdateCrawler.UpdateZip)));
        }

        [Fact]
        public void Run_SameVersionOnTheServer_DownloadsNothing()
        {
            var server = Path.Combine(_folder, "www", "updates.example");
            Directory.CreateDirectory(server);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "www", "updates.example", "dlls.zip"), Path.Combine(server, "dlls.zip"));
            // First line is the server's version and the second the zip's URL; using the running
            // assembly's version makes the server's version not newer.
            File.WriteAllText(Path.Combine(server, "version.ver"), AboutBox.AssemblyVersion + Environment.NewLine + "http://updates.example/dlls.zip");
            using (var sites = new SiteServer(Path.Combine(_folder, "www"), 0))
            {
                WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", sites.Port);
                var updateCrawler = new UpdateCrawler();

                updateCrawler.Run();

                Assert.False(updateCrawler.HasNew);
                // Without an update, TempPath is not even created.
                Assert.False(Directory.Exists(UpdateCrawler.TempPath));
            }
        }
    }
}
