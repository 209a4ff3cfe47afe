// Stand-in for the maker's licence web server. Every licence request (license/bin/*.cgi) is
// refused with "ERROR:" and a one-line reason, always. Each request is printed to the console.
// Given VERSION and INSTALLER, it has that one release: check_version.cgi answers whether a
// posted version is lower, and download/<name> serves the installer.
// Run: mono LicenseServer.exe http://127.0.0.1:8750/ [VERSION INSTALLER]
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml.Linq;
using Seal.General;

namespace LicenseServer
{
    public class LicenseServer
    {
        private readonly HttpListener listener = new HttpListener();

        /// <summary>
        /// The one release, or null when there is none.
        /// </summary>
        public Version Release { get; set; }

        /// <summary>
        /// The release's installer file.
        /// </summary>
        public string Installer { get; set; }

        public LicenseServer(string prefix, Version release = null, string installer = null)
        {
            listener.Prefixes.Add(prefix);
            Release = release;
            Installer = installer;
        }

        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: LicenseServer.exe http://127.0.0.1:8750/ [VERSION INSTALLER]");
                return 2;
            }
            var server = args.Length < 3 ? new LicenseServer(args[0]) : new LicenseServer(args[0], new Version(args[1]), Path.GetFullPath(args[2]));
            server.Start();
            Console.WriteLine("Listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        /// <summary>
        /// Starts answering requests on a background thread.
        /// </summary>
        public void Start()
        {
            listener.Start();
            new Thread(serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        private void serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (HttpListenerException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                try
                {
                    handle(context.Request, context.Response);
                }
                catch (Exception e)
                {
                    Console.WriteLine("error: " + e.Message);
                }
                finally
                {
                    context.Response.Close();
                }
            }
        }

        private void handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = request.Url.AbsolutePath;
            NameValueCollection form;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                form = HttpUtility.ParseQueryString(reader.ReadToEnd());
            }
            Console.WriteLine(request.HttpMethod + " " + path + " fields: " + string.Join(", ", form.AllKeys));

            if (request.HttpMethod == "POST" && path == "/license/bin/check_version.cgi")
            {
                answer(response, "text/xml", checkVersion(form["version"], request.Url.GetLeftPart(UriPartial.Authority)));
                return;
            }
            if (request.HttpMethod == "GET" && Installer != null && Uri.UnescapeDataString(path) == "/download/" + Path.GetFileName(Installer))
            {
                byte[] bytes = File.ReadAllBytes(Installer);
                response.ContentType = "application/octet-stream";
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
                return;
            }
            if (request.HttpMethod == "POST" && path.StartsWith("/license/bin/") && path.EndsWith(".cgi"))
            {
                answer(response, "text/plain", "ERROR:This licence server refuses every licence request.\n");
                return;
            }
            response.StatusCode = 404;
        }

        /// <summary>
        /// The release as AddinVersionChecker reads it; text values are URL-encoded, as it decodes them.
        /// </summary>
        private string checkVersion(string posted, string root)
        {
            Version version;
            if (Release == null || !Version.TryParse(posted, out version))
            {
                string reason = Release == null ? "No release is published" : "Invalid version: " + posted;
                return new XElement("ProductVersionInfo", new XElement("ErrorCode", 1),
                    new XElement("ErrorMessage", HttpUtility.UrlEncode(reason))).ToString();
            }
            string name = Path.GetFileName(Installer);
            string md5 = Common.GetFileMD5(Installer);
            return new XElement("ProductVersionInfo",
                new XElement("ErrorCode", 0),
                new XElement("NeedUpdate", version < Release ? 1 : 0),
                new XElement("CurrentVersion", Release.ToString()),
                new XElement("FileName", HttpUtility.UrlEncode(name)),
                new XElement("MD5", md5),
                new XElement("DownloadUrl", HttpUtility.UrlEncode(root + "/download/" + Uri.EscapeDataString(name)))).ToString();
        }

        private static void answer(HttpListenerResponse response, string contentType, string text)
        {
            byte[] body = Encoding.UTF8.GetBytes(text);
            response.ContentType = contentType + "; charset=utf-8";
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
