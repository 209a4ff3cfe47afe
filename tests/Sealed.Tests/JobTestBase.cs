using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sealed.Tests
{
    /// <summary>
    /// The licence-server stand-in on a free port of 127.0.0.1, started once before the first
    /// SystemInformation is made; its one release is the running version.
    /// </summary>
    internal static class TestServer
    {
        public static readonly string Prefix;
        public static readonly LicenseServer.LicenseServer Server;

        static TestServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Prefix = "http://127.0.0.1:" + port + "/";
            Environment.SetEnvironmentVariable("SEALED_SERVER_ROOT", Prefix + "license/");
            string installer = Path.Combine(Path.GetTempPath(), "SealedTestsSetup.exe");
            File.WriteAllText(installer, "installer");
            Server = new LicenseServer.LicenseServer(Prefix, JobTestBase.RunningVersion, installer);
            Server.Start();
        }
    }

    /// <summary>
    /// Makes checkers the way the example does, one product a test, and removes their files.
    /// </summary>
    public abstract class JobTestBase : IDisposable
    {
        internal static readonly Version RunningVersion = new Version(1, 0, 0, 0);

        private readonly List<LicenseChecker> made = new List<LicenseChecker>();

        protected LicenseChecker NewChecker(string product, Version version = null, Seal.Slogger.SscLogger logger = null)
        {
            Assert.NotNull(TestServer.Prefix);
            var checker = new LicenseChecker("SealedTests", "OEM-KEY", product, "PRODUCT-KEY", version ?? RunningVersion, logger);
            made.Add(checker);
            return checker;
        }

        public void Dispose()
        {
            foreach (var checker in made)
            {
                string folder = checker.getSealed().ProductPath;
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// The offline text the maker's page issues: the licence XML in SsCryptgram, its code invalid.
        /// </summary>
        protected static string OfflineText(bool enabled = true)
        {
            string xml = "<?xml version=\"1.0\"?><LicenseInformation><ActivationCode>INVALID-CODE</ActivationCode>"
                + "<Type>ELT_PERSONAL</Type><Period>PERIOD_NO_END</Period><Name>Test User</Name><Mail>user@example.com</Mail>"
                + "<Enabled>" + (enabled ? "true" : "false") + "</Enabled></LicenseInformation>";
            byte[] plain = Encoding.UTF8.GetBytes(xml);
            Array.Resize(ref plain, (plain.Length + 4) / 5 * 5);
            string text = "";
            Assert.True(new SsCryptgram().Encode(plain, ref text));
            return text;
        }

        /// <summary>
        /// Runs a job and waits for its Finished event, which may come before the call returns
        /// or later from another thread.
        /// </summary>
        protected static T Finish<T>(Action<Action<T>> subscribe, Action job) where T : class
        {
            T result = null;
            subscribe(e => result = e);
            job();
            Wait(() => result != null);
            return result;
        }

        protected static void Wait(Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(watch.Elapsed.TotalSeconds < 30, "timed out");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }
    }
}
