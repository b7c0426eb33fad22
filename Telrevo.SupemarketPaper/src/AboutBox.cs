/*
 * Modal about dialog showing the product name from the assembly's product attribute and the
 * assembly version, the same version text the update test writes into the server's version file.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace Telrevo.SupemarketPaper
{
    public class AboutBox : Form
    {
        public AboutBox()
        {
            Text = "关于";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(320, 120);
            var product = typeof(AboutBox).Assembly.GetCustomAttribute<AssemblyProductAttribute>().Product;
            Controls.Add(new Label { Text = product + "\r\n版本 " + AssemblyVersion, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
        }

        /// <summary>
        /// 程序集版本，与更新服务器上的版本比较
        /// </summary>
        public static string AssemblyVersion
        {
            get { return typeof(AboutBox).Assembly.GetName().Version.ToString(); }
        }
    }
}
