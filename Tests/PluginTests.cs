/*
 * Runs each plugin synchronously against the shared site server, which every web request uses as
 * its proxy, and checks the files saved under a temporary Images root made per test. Run captures
 * the count from Finished, and Saved lists a folder's file names in order. Parallel runs are
 * turned off because the proxy and PreSavePath are process-wide statics that each test sets.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Jingkelong;
using KFC;
using Mcdonalds;
using NCrawler;
using Sites;
using Telrevo.SupemarketPaper.IPlugin;
using ThirdParty.Plugins;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Each plug-in downloads from the site stand-in through Run(), as the program runs it.</summary>
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// One server for all tests in the process; tests read its listening port from Port.
        /// </summary>
        internal static readonly SiteServer Sites = new SiteServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "www"), 0);

        public PluginTests()
        {
            NCrawlerModule.Setup();
            // Every request goes through the server, so the plugins' site URLs are answered from
            // its www folder.
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", Sites.Port);
            // A new GUID folder per test, since xUnit builds a new instance for each test; Images
            // itself is left uncreated so a test can assert it stays absent.
            SupemarketBase.PreSavePath = Path.Combine(Path.GetTempPath(), "SupemarketPaperTests", Guid.NewGuid().ToString(), "Images");
            Directory.CreateDirectory(Path.GetDirectoryName(SupemarketBase.PreSavePath));
        }

        public void Dispose()
        {
            // Removes the whole GUID folder, including any www folder a test wrote there.
            Directory.Delete(Path.GetDirectoryName(SupemarketBase.PreSavePath), true);
        }

        internal static int Run(ISupemarketPlugin plugin)
        {
            // Stays -1 if Finished is never raised; the result relies on plugin.Run raising
            // Finished before it returns, as SupemarketBase.Run does.
            var count = -1;
            plugin.Finished += (s, e) => count = e.ImageCount;
            plugin.Run();
            return count;
        }

        static string[] Saved(params string[] folder)
        {
            // Parts go through PathEx.Combine, so a part may hold '/' or '..'; a missing folder
            // makes GetFiles throw.
            var path = PathEx.Combine(new[] { SupemarketBase.PreSavePath }.Concat(folder).ToArray());
            return Directory.GetFiles(path).Select(Path.GetFileName).OrderBy(f => f).ToArray();
        }

        [Fact]
        public void KFCPhone_UnpacksTheMobileCouponZip()
        {
            Run(new KFCPhone());

            Assert.Equal(new[] { "手机券1.jpg", "手机券2.jpg" }, Saved("肯德基", "手机优惠券"));
        }

        [Fact]
        public void KFCYouhui_SavesEachCouponByTitle_AndSkipsThemNextTime()
        {
            var plugin = new KFCYouhui();

            Assert.Equal(2, Run(plugin));
            Assert.Equal(new[] { "早餐套餐.jpg", "香辣鸡腿堡_可乐.jpg" }, Saved("肯德基", "打印优惠券"));
            // The second run over the same folder saves nothing, so already saved pictures are
            // skipped.
            Assert.Equal(0, Run(plugin));
        }

        [Fact]
        public void Jkl_SavesTheMemberProductPicturesOfTheOfferPages_AndSkipsThemNextTime()
        {
            var plugin = new Jkl();

            Assert.Equal(3, Run(plugin));
            Assert.Equal(new[] { "101.jpg", "102.jpg", "103.jpg" }, Saved("京客隆"));
            Assert.Equal(0, Run(plugin));
        }

        [Fact]
        public void McdonaldsYouhui_SavesThePagesJpgPictures_AndSkipsThemNextTime()
        {
            var plugin = new McdonaldsYouhui();

            Assert.Equal(2, Run(plugin));
            Assert.Equal(new[] { "c1.jpg", "c2.jpg" }, Saved("麦当劳", "打印优惠券"));
            Assert.Equal(0, Run(plugin));
        }

        [Fact]
        public void Shhbm_SavesEachArticlesPictureByStoreAndPeriod_NeverOutsidePreSavePath()
        {
            var plugin = new Shhbm();

            Assert.Equal(3, Run(plugin));
            Assert.Equal(new[] { "lh1.jpg", "lh2.jpg" }, Saved("联华超市", "联华超市12月特价"));
            Assert.Equal(new[] { "hl1.jpg" }, Saved("华联超市", "华联超市周末特价"));
            // Only the two store folders exist at the root.
            Assert.Equal(2, Directory.GetDirectories(SupemarketBase.PreSavePath).Length);
            // A store name such as ../../.. must not lead writes out of the root.
            Assert.False(File.Exists(PathEx.Combine(SupemarketBase.PreSavePath, "../../..", "不明商家特价", "bad.jpg")));
            Assert.Equal(0, Run(plugin));
        }

        [Fact]
        public void KFCYouhui_PageWithNoCoupons_SavesNothing()
        {
            // Its own site root beside Images in the test's GUID folder, with one page whose
            // coupon container is empty.
            var root = Path.Combine(Path.GetDirectoryName(SupemarketBase.PreSavePath), "www");
            Directory.CreateDirectory(Path.Combine(root, "www.kfcyouhui.com"));
            File.WriteAllText(Path.Combine(root, "www.kfcyouhui.com", "index.html"), "<html><body><div id='conyouhuiall'></div></body></html>");
            using (var empty = new SiteServer(root, 0))
            {
                WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", empty.Port);

                Assert.Equal(0, Run(new KFCYouhui()));
                // When nothing is saved, not even the Images folder is created.
                Assert.False(Directory.Exists(SupemarketBase.PreSavePath));
            }
        }

        [Fact]
        public void Cancel_StopsTheCrawlUnderWay_AndFinishedIsStillRaised()
        {
            // Accepts connections but never answers, so the download hangs until cancelled.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", ((IPEndPoint)silent.LocalEndpoint).Port);
            var plugin = new McdonaldsYouhui();
            var count = -1;
            var run = new Thread(() => count = Run(plugin));
            run.Start();

            // Waits for the crawler to connect, so Cancel comes while a request is in flight.
            using (silent.AcceptTcpClient())
            {
                ((ISupemarketPlugin)plugin).Cancel();
                Assert.True(run.Join(TimeSpan.FromSeconds(20)));
            }
            silent.Stop();
            // Finished was still raised, with the count reset to 0.
            Assert.Equal(0, count);
        }
    }
}
