// Stand-in for the maker's library Seal.General (no registry serves it).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace Seal.General
{
    public static class Common
    {
        /// <summary>
        /// Form content whose field names are the lambdas' parameter names and whose values are
        /// their results, e.g. CreatePostContent(oem => this.Oem).
        /// </summary>
        public static HttpContent CreatePostContent(params Expression<Func<object, object>>[] fields)
        {
            var pairs = new List<KeyValuePair<string, string>>();
            foreach (var field in fields)
            {
                object value = field.Compile()(null);
                pairs.Add(new KeyValuePair<string, string>(field.Parameters[0].Name, value == null ? "" : value.ToString()));
            }
            return new FormUrlEncodedContent(pairs);
        }

        /// <summary>
        /// Parses "1.2.3.4"; missing parts count as 0 and text that is not a version gives 0.0.0.0.
        /// </summary>
        public static Version CreateVersionFromString(string text)
        {
            Version v;
            if (!Version.TryParse(text, out v)) return new Version(0, 0, 0, 0);
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        }

        public static string GetFileMD5(string path)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                StringBuilder sb = new StringBuilder();
                foreach (byte b in md5.ComputeHash(stream)) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
