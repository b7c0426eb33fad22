/*
 * Drives the real main window: one test clicks Download and waits until the pictures of all
 * plugins are saved and listed, the other runs the program's entry point on this thread and checks
 * that an exception while painting brings up exactly one extra form.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using NCrawler;
using Telrevo.SupemarketPaper;
using Xunit;

namespace Tests
{
    public class WindowTests
    {
        static string[] Texts(TreeNodeCollection nodes)
        {
            // All node texts of the tree, depth first, each parent before its children.
            return nodes.Cast<TreeNode>().SelectMany(n => new[] { n.Text }.Concat(Texts(n.Nodes))).ToArray();
        }

        [Fact]
        public void Window_ListsThePlugins_AndDownloadSavesAndListsTheirPictures()
        {
            NCrawlerModule.Setup();
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", PluginTests.Sites.Port);
            // The same Images path OnLoad sets, cleared first so the counts start from zero.
            var images = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Images");
            if (Directory.Exists(images))
            {
                Directory.Delete(images, true);
            }
            using (var window = new ImageRender())
            {
                // Show raises Load, which loads the plugins and fills the tree.
                window.Show();
                var tree = window.Controls.OfType<TreeView>().Single();
                // Two 打印优惠券 nodes, one under 肯德基 and one under 麦当劳; sorted because the order
                // depends on plugin discovery.
                Assert.Equal(new[] { "上海打折网", "京客隆", "手机优惠券", "打印优惠券", "打印优惠券", "肯德基", "麦当劳" }, Texts(tree.Nodes).OrderBy(t => t));

                window.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().First(b => b.Text == "下载").PerformClick();
                var deadline = DateTime.Now.AddSeconds(60);
                // DoEvents pumps messages so the posted Finished handlers run here and rebuild the
                // tree; 12 is 2+2+3+2+3, the images the five plugins save in PluginTests.
                while (Texts(tree.Nodes).Count(t => t.EndsWith(".jpg")) < 12 && DateTime.Now < deadline)
                {
                    Application.DoEvents();
                }

                Assert.Equal(12, Directory.GetFiles(images, "*.jpg", SearchOption.AllDirectories).Length);
                Assert.Contains("hl1.jpg", Texts(tree.Nodes));
                Assert.Contains("上海打折网：3", window.Controls.OfType<StatusStrip>().Single().Items[0].Text);
            }
            Directory.Delete(images, true);
        }

        /// <summary>Main runs the window; an exception thrown while it paints is shown in a message box.</summary>
        [Fact]
        public void Program_ShowsAnExceptionOfTheWindowsThread()
        {
            var thrown = false;
            var shown = 0;
            // A Windows Forms timer, which ticks on this thread once Main's message loop runs.
            var timer = new Timer { Interval = 500, Enabled = true };
            timer.Tick += (s, e) =>
            {
                var window = Application.OpenForms.OfType<ImageRender>().Single();
                // First tick: hook a Paint handler that throws once, then force a repaint.
                if (!thrown)
                {
                    window.Paint += (sender, args) =>
                    {
                        if (!thrown)
                        {
                            thrown = true;
                            throw new InvalidOperationException("图片出错");
                        }
                    };
                    window.Invalidate();
                    return;
                }
                // Later ticks record and close every form other than the window.
                var boxes = Application.OpenForms.Cast<Form>().Where(f => f != window).ToList();
                if (boxes.Count > 0)
                {
                    shown = boxes.Count;
                    boxes.ForEach(f => f.Close());
                    return;
                }
                // With no other form left, stop the timer and close the window so Main returns.
                timer.Dispose();
                window.Close();
            };

            // Runs Main with the argument "test"; it returns only when its message loop ends.
            typeof(ImageRender).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "test" } });

            Assert.Equal(1, shown);
        }
    }
}
