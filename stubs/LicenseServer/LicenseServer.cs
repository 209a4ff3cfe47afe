// Stand-in for the maker's licence web server. Every licence request (license/bin/*.cgi) is
// refused with "ERROR:" and a one-line reason, always. Each request is printed to the console.
// Run: mono LicenseServer.exe http://127.0.0.1:8750/
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

namespace LicenseServer
{
    public class LicenseServer
    {
        private readonly HttpListener listener = new HttpListener();

        public LicenseServer(string prefix)
        {
            listener.Prefixes.Add(prefix);
        }

        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: LicenseServer.exe http://127.0.0.1:8750/");
                return 2;
            }
            var server = new LicenseServer(args[0]);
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

            if (request.HttpMethod == "POST" && path.StartsWith("/license/bin/") && path.EndsWith(".cgi"))
            {
                answer(response, "text/plain", "ERROR:This licence server refuses every licence request.\n");
                return;
            }
            response.StatusCode = 404;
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
