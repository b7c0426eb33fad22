// Stand-in for the separate updater program that is installed beside Telrevo.SupemarketPaper.exe:
// installs the update that the program downloaded into temp/dlls.zip, then starts the program again.
using System;
using System.Diagnostics;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace AutoUpdate
{
    static class Program
    {
        static void Main()
        {
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            var zip = Path.Combine(folder, "temp", "dlls.zip");
            new FastZip().ExtractZip(zip, folder, null);
            File.Delete(zip);
            Process.Start(Path.Combine(folder, "Telrevo.SupemarketPaper.exe"), "updated");
        }
    }
}
