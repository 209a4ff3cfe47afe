/*
 * Exercises CheckVersion and the periodic-flag setting against the shared TestServer. The cases
 * are a release equal to the running version, an exception on the check's worker thread, a stopped
 * server, and the settings dialog driven by a timer. The periodic flag is stored, so each test
 * reads it back through a fresh AddinVersionChecker over the checker's Sealed object.
 */
using System.Linq;
using System.Windows.Forms;
using Seal.Slogger;
using Sealed.Forms;
using Xunit;

namespace Sealed.Tests
{
    public class VersionJobTests : JobTestBase
    {
        [Fact]
        public void ReleaseEqualToTheRunningVersionNeedsNoUpdate()
        {
            var checker = NewChecker("Version");
            EVersionCheckResult result;
            // An equal release counts as no update needed, and the call still returns true.
            Assert.True(checker.CheckVersion("TestApp", 1, false, out result));
            Assert.Equal(EVersionCheckResult.NONEED_UPDATE, result);
        }

        [Fact]
        public void ExceptionInsideTheWorkerThreadIsCaughtThereAndGivesError()
        {
            // A two-part version makes AddinVersionChecker throw on the check's own thread. A plain
            // program ends on an unhandled one, the test host does not: the log shows it was caught.
            string log = System.IO.Path.GetTempFileName();
            // A logger on a temporary file lets the test read the logged exception once the check
            // has returned.
            var checker = NewChecker("VersionThread", new System.Version(1, 0), new SscLogger(new SscKeepLastLimitLogFileAdapter(log, 5120L, 10240L)));
            EVersionCheckResult result;
            // The exception becomes a false return with ERROR instead of ending the test host.
            Assert.False(checker.CheckVersion("TestApp", 1, false, out result));
            Assert.Equal(EVersionCheckResult.ERROR, result);
            Assert.Contains("Version check exception occured", System.IO.File.ReadAllText(log));
            System.IO.File.Delete(log);
        }

        [Fact]
        public void StoppedServerGivesErrorWhileADisabledPeriodicCheckAsksNothing()
        {
            var checker = NewChecker("VersionStopped");
            // Turns the stored periodic flag off before the server is stopped.
            new AddinVersionChecker(checker.getSealed(), "TestApp", 1).PeriodicFlag = false;
            // The server is shared by all tests, so the finally block always restarts it.
            TestServer.Server.Stop();
            try
            {
                EVersionCheckResult result;
                // With the flag off, the periodic check gives true and DISABLED although the
                // server is down, which shows it sends no request.
                Assert.True(checker.CheckVersion("TestApp", 1, true, out result));
                Assert.Equal(EVersionCheckResult.DISABLED, result);
                // A direct check does send a request, and with no server it gives false and ERROR.
                Assert.False(checker.CheckVersion("TestApp", 1, false, out result));
                Assert.Equal(EVersionCheckResult.ERROR, result);
            }
            finally
            {
                TestServer.Server.Start();
            }
        }

        [Fact]
        public void SettingsDialogOkStoresTheFlag()
        {
            var checker = NewChecker("VersionSettings");
            // The flag starts on for a fresh product.
            Assert.True(new AddinVersionChecker(checker.getSealed(), "TestApp", 1).PeriodicFlag);
            // A WinForms timer ticks on this thread while the modal dialog's loop runs, so it can
            // find and answer the dialog that VersionCheckSettings opens.
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    var form = Application.OpenForms.OfType<FormPeriodicVersionCheck>().FirstOrDefault();
                    // The dialog may not be open yet on an early tick; later ticks try again.
                    if (form == null) return;
                    // The timer is stopped first, so the click happens only once.
                    timer.Stop();
                    form.Controls.OfType<CheckBox>().Single().Checked = false;
                    ((Button)form.AcceptButton).PerformClick();
                };
                timer.Start();
                checker.VersionCheckSettings("TestApp", 1);
            }
            // The new value is read back through a fresh checker, so pressing OK must have stored
            // it.
            Assert.False(new AddinVersionChecker(checker.getSealed(), "TestApp", 1).PeriodicFlag);
        }
    }
}
