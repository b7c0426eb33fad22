/*
 * Runs the main window: on load it creates every valid plugin type found in the Plugins folder's
 * DLLs, builds the tree from plugin names and the files under Images, and starts an update check
 * in the background. Download runs all plugins one after another on a worker thread; Cancel stops
 * both that loop and the plugin under way, through a shared token source and the _running field.
 * Each plugin's Finished handler posts back to the UI thread to add its count to the status bar
 * and rebuild the tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Telrevo.SupemarketPaper.IPlugin;

namespace Telrevo.SupemarketPaper
{
    /// <summary>
    /// 主窗口：左边是插件和已下载图片的目录树，右边显示选中的图片
    /// </summary>
    public class ImageRender : Form
    {
        /// <summary>
        /// Filled once in OnLoad; later read by the worker thread in RunPlugins and by LoadTree.
        /// </summary>
        private readonly List<ISupemarketPlugin> _plugins = new List<ISupemarketPlugin>();
        private readonly TreeView _tree = new TreeView { Dock = DockStyle.Left, Width = 280 };
        private readonly PictureBox _picture = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom };
        private readonly ToolStripStatusLabel _status = new ToolStripStatusLabel();
        /// <summary>
        /// Replaced on each Download click; Cancel_Click cancels whichever source is current.
        /// </summary>
        private CancellationTokenSource _cancellation = new CancellationTokenSource();
        /// <summary>
        /// Written by the worker thread and read by Cancel_Click on the UI thread; null while no
        /// plugin runs.
        /// </summary>
        private ISupemarketPlugin _running;

        public ImageRender()
        {
            Text = "Telrevo SupemarketPaper";
            ClientSize = new System.Drawing.Size(900, 600);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            buttons.Controls.Add(NewButton("下载", Download_Click));
            buttons.Controls.Add(NewButton("取消", Cancel_Click));
            buttons.Controls.Add(NewButton("关于", (s, e) => new AboutBox().ShowDialog(this)));
            var statusStrip = new StatusStrip();
            statusStrip.Items.Add(_status);
            // Only file nodes carry a path in Tag; for plugin and folder nodes the cast gives
            // null.
            _tree.AfterSelect += (s, e) => _picture.ImageLocation = e.Node.Tag as string;
            // The Fill control is added first so it gets the space left after the later controls
            // dock to the left, top and bottom.
            Controls.AddRange(new Control[] { _picture, _tree, buttons, statusStrip });
        }

        private static Button NewButton(string text, EventHandler click)
        {
            var button = new Button { Text = text };
            button.Click += click;
            return button;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Set before any plugin can run, since saving files and building the tree both read
            // this shared static root.
            SupemarketBase.PreSavePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Images");
            //加载插件目录中所有的插件
            foreach (var file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins"), "*.dll"))
            {
                foreach (var type in Assembly.LoadFrom(file).GetExportedTypes())
                {
                    // Each concrete exported type implementing the interface is created with its
                    // parameterless constructor; one whose IsValid is false is dropped and never
                    // listed or run.
                    if (!type.IsAbstract && typeof(ISupemarketPlugin).IsAssignableFrom(type))
                    {
                        var plugin = (ISupemarketPlugin)Activator.CreateInstance(type);
                        if (plugin.IsValid)
                        {
                            plugin.Finished += Plugin_Finished;
                            _plugins.Add(plugin);
                        }
                    }
                }
            }
            LoadTree();
            // The check runs off the UI thread so the window shows without waiting on the network.
            Task.Factory.StartNew(CheckUpdate, null);
        }

        /// <summary>
        /// 后台检查更新，新版本下载到temp目录，下次启动时安装
        /// </summary>
        private void CheckUpdate()
        {
            var updateCrawler = new UpdateCrawler();
            updateCrawler.Run();
            if (updateCrawler.HasNew)
            {
                // BeginInvoke moves the label update onto the UI thread that owns it.
                BeginInvoke(new Action(() => _status.Text = "已下载更新，下次启动时安装"));
            }
        }

        /// <summary>
        /// 插件名称按“/”分层，下面是图片目录中已保存的文件
        /// </summary>
        private void LoadTree()
        {
            // Rebuilt from scratch each time, including after every finished plugin.
            _tree.Nodes.Clear();
            foreach (var plugin in _plugins)
            {
                // E.g. "肯德基/手机优惠券" gives a 肯德基 node with a 手机优惠券 child, so plugins sharing a first
                // part share one node.
                GetNode(plugin.Name.Split('/'));
            }
            if (Directory.Exists(SupemarketBase.PreSavePath))
            {
                foreach (var file in Directory.GetFiles(SupemarketBase.PreSavePath, "*", SearchOption.AllDirectories).OrderBy(f => f))
                {
                    // The part below the root is split into folders and file name: for root
                    // C:\Images and file C:\Images\京客隆\101.jpg, Substring gives \京客隆\101.jpg and
                    // the parts are 京客隆 and 101.jpg; the leaf's Tag holds the full path.
                    GetNode(file.Substring(SupemarketBase.PreSavePath.Length).Split(new[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries)).Tag = file;
                }
            }
            _tree.ExpandAll();
        }

        /// <summary>
        /// Walks down by text, reusing the first node at each level whose Text matches and adding
        /// one when none does; returns the deepest node, or null when there are no parts.
        /// </summary>
        private TreeNode GetNode(IEnumerable<string> parts)
        {
            var nodes = _tree.Nodes;
            TreeNode node = null;
            foreach (var part in parts)
            {
                node = nodes.Cast<TreeNode>().FirstOrDefault(n => n.Text == part) ?? nodes.Add(part);
                nodes = node.Nodes;
            }
            return node;
        }

        private void Download_Click(object sender, EventArgs e)
        {
            // A fresh source per click, so a cancel of an earlier run does not stop this one.
            _cancellation = new CancellationTokenSource();
            _status.Text = string.Empty;
            // The source itself is the state, so the loop checks the one from its own click even
            // after a later click replaces the field; a cancel before the task starts keeps it
            // from starting.
            Task.Factory.StartNew(RunPlugins, _cancellation, _cancellation.Token);
        }

        /// <summary>
        /// 在工作线程上依次运行插件
        /// </summary>
        private void RunPlugins(object state)
        {
            var cancellation = (CancellationTokenSource)state;
            foreach (var plugin in _plugins)
            {
                // Checked only between plugins; the plugin under way is stopped by Cancel_Click
                // through _running.
                if (cancellation.Token.IsCancellationRequested)
                {
                    break;
                }
                _running = plugin;
                plugin.Run();
            }
            _running = null;
        }

        private void Cancel_Click(object sender, EventArgs e)
        {
            // Keeps the loop from starting any further plugin.
            _cancellation.Cancel();
            // Copied to a local because the worker may set the field to null at any moment.
            var running = _running;
            if (running != null)
            {
                running.Cancel();
            }
        }

        private void Plugin_Finished(object sender, FinishedEventArgs e)
        {
            var plugin = (ISupemarketPlugin)sender;
            // Finished comes on the worker thread, so the UI work is posted; e.g. a run that saved
            // 3 images for 京客隆 appends "京客隆：3 张  ".
            BeginInvoke(new Action(() =>
            {
                _status.Text += string.Format("{0}：{1} 张  ", plugin.Name, e.ImageCount);
                LoadTree();
            }));
        }
    }
}
