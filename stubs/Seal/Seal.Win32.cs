// Stand-in for the maker's library Seal.Win32 (no registry serves it).
using System.IO;

namespace Seal.Win32
{
    public static class WinFunc
    {
        /// <summary>
        /// Joins the parts that are not null into one path; ext may come with or without its dot.
        /// </summary>
        public static string MakePath(string drive, string dir, string fname, string ext)
        {
            string path = drive ?? "";
            if (dir != null) path = Path.Combine(path, dir);
            string name = fname ?? "";
            if (!string.IsNullOrEmpty(ext)) name += ext.StartsWith(".") ? ext : "." + ext;
            return name.Length == 0 ? path : Path.Combine(path, name);
        }
    }
}
