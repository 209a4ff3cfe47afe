using System.Linq;
using System.Windows.Forms;
using Sealed.Forms;
using Xunit;

namespace Sealed.Tests
{
    public class VersionJobTests : JobTestBase
    {
        [Fact]
        public void J11_ReleaseEqualToTheRunningVersionNeedsNoUpdate()
        {
            var checker = NewChecker("J11");
            EVersionCheckResult result;
            Assert.True(checker.CheckVersion("TestApp", 1, false, out result));
            Assert.Equal(EVersionCheckResult.NONEED_UPDATE, result);
        }

        [Fact]
        public void J11_StoppedServerGivesErrorWhileADisabledPeriodicCheckAsksNothing()
        {
            var checker = NewChecker("J11b");
            new AddinVersionChecker(checker.getSealed(), "TestApp", 1).PeriodicFlag = false;
            TestServer.Server.Stop();
            try
            {
                EVersionCheckResult result;
                Assert.True(checker.CheckVersion("TestApp", 1, true, out result));
                Assert.Equal(EVersionCheckResult.DISABLED, result);
                Assert.False(checker.CheckVersion("TestApp", 1, false, out result));
                Assert.Equal(EVersionCheckResult.ERROR, result);
            }
            finally
            {
                TestServer.Server.Start();
            }
        }

        [Fact]
        public void J12_SettingsDialogOkStoresTheFlag()
        {
            var checker = NewChecker("J12");
            Assert.True(new AddinVersionChecker(checker.getSealed(), "TestApp", 1).PeriodicFlag);
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    var form = Application.OpenForms.OfType<FormPeriodicVersionCheck>().FirstOrDefault();
                    if (form == null) return;
                    timer.Stop();
                    form.Controls.OfType<CheckBox>().Single().Checked = false;
                    ((Button)form.AcceptButton).PerformClick();
                };
                timer.Start();
                checker.VersionCheckSettings("TestApp", 1);
            }
            Assert.False(new AddinVersionChecker(checker.getSealed(), "TestApp", 1).PeriodicFlag);
        }
    }
}
