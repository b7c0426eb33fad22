/*
 * Combines path parts, turning each '/' inside a part into the platform's separator so one part
 * can name nested folders.
 */
using System.IO;
using System.Linq;

namespace Telrevo.SupemarketPaper.IPlugin
{
    public static class PathEx
    {
        /// <summary>
        /// 合并路径，名称中的“/”成为子目录，如“肯德基/手机优惠券”
        /// </summary>
        public static string Combine(params string[] paths)
        {
            // A null part becomes an empty string, and Path.Combine leaves empty parts out.
            return Path.Combine(paths.Select(p => (p ?? string.Empty).Replace('/', Path.DirectorySeparatorChar)).ToArray());
        }
    }
}
