/*
 * Runs each licence job of LicenseChecker end to end against the shared test licence server, which
 * refuses every online request, so online jobs end with its refusal and only offline jobs store a
 * licence. Each test passes its own name to NewChecker, and a second checker made with the same
 * name reads what the first one stored; that is how persistence and encryption are checked. Finish
 * is given a subscription and a job, and it hands back the arguments of the job's Finished event.
 */
using System.IO;
using System.Text;
using Seal.STranslator;
using Xunit;
using ELicenseCondition = Sealed.Sealed.ELicenseCondition;

namespace Sealed.Tests
{
    public class LicenseJobTests : JobTestBase
    {
        /// <summary>
        /// The path of the stored licence as its settings object knows it, used to check whether a
        /// job wrote or removed the file.
        /// </summary>
        private static string LicenseFile(LicenseChecker checker)
        {
            return checker.getSealed().License.FileName;
        }

        [Fact]
        public void CheckOnFreshProductIsNotEnabled()
        {
            var checker = NewChecker("Check");
            ELicenseCondition? initialized = null, changed = null;
            checker.Initialized += (s, e) => initialized = e.Condition;
            checker.ConditionChanged += (s, e) => changed = e.Condition;

            LicenseInfo info = null;
            // Check succeeds as a call even with no licence; the state shows in info and in both
            // events, all ELC_NOENTRY, and no activation code is stored.
            Assert.True(checker.Check(ref info));
            Assert.False(info.Enabled);
            Assert.Equal(ELicenseCondition.ELC_NOENTRY, info.Condition);
            Assert.Equal(ELicenseCondition.ELC_NOENTRY, initialized);
            Assert.Equal(ELicenseCondition.ELC_NOENTRY, changed);
            Assert.Null(checker.getSealed().getActivationCode());
        }

        [Fact]
        public void EntryEndsWithTheServersRefusal()
        {
            var checker = NewChecker("Entry");
            // Finish supplies a handler that takes only the arguments, so the lambda adapts the
            // two-argument event to it.
            var e = Finish<SealedEventArgs>(h => checker.EntryFinished += (s, a) => h(a),
                () => checker.EntryActivationCode("ABCD-EFGH-JKLM-NPQR-STU", "user@example.com", "Test User", null));
            // The expected message is the server's reply without its ERROR: prefix and trailing
            // newline.
            Assert.Equal("This licence server refuses every licence request.", e.Message);
            Assert.Equal(ELicenseCondition.ELC_NOENTRY, e.Condition);
            Assert.Null(checker.peekInformation());
            // A refused entry leaves nothing on disk.
            Assert.False(File.Exists(LicenseFile(checker)));
        }

        [Fact]
        public void NoConnectCodeIsEnteredLocallyWithoutARequest()
        {
            var checker = NewChecker("NoConnectEntry");
            // Its NoConnect bit is set, but it is not a valid code.
            var e = Finish<SealedEventArgs>(h => checker.EntryFinished += (s, a) => h(a),
                () => checker.EntryActivationCode("4444-4444-4444-4444-444", "user@example.com", "Test User", null));
            // The code is rejected locally, so the message is the checker's own and not the
            // server's refusal.
            Assert.Equal("Invalid activation code", e.Message);
            Assert.Equal(ELicenseCondition.ELC_NOENTRY, e.Condition);
        }

        [Fact]
        public void OfflineEntryStoresTheLicenceEncrypted()
        {
            var checker = NewChecker("OfflineEntry");
            var e = Finish<SealedEventArgs>(h => checker.EntryFinished += (s, a) => h(a),
                () => checker.OfflineEntryActivationCode(OfflineText()));
            // An empty message marks a completed offline entry; the condition stays ELC_NOENTRY
            // because the stored code is not a valid one.
            Assert.Equal("", e.Message);
            Assert.Equal(ELicenseCondition.ELC_NOENTRY, e.Condition);
            // The code text must not appear in the file's bytes, which shows the licence is not
            // stored as plain XML.
            Assert.DoesNotContain("INVALID-CODE", Encoding.UTF8.GetString(File.ReadAllBytes(LicenseFile(checker))));

            // A fresh checker with the same name must decrypt and read the same licence, so the
            // encryption round-trips for this user.
            var again = NewChecker("OfflineEntry");
            Assert.True(again.getSealed().Read());
            Assert.Equal("INVALID-CODE", again.getSealed().getActivationCode());
            Assert.Equal(ELicenseCondition.ELC_NOENTRY, again.getSealed().CheckLicense());
        }

        [Fact]
        public void OfflineEntryOfTextOutsideTheAlphabetEndsWithInvalidText()
        {
            var checker = NewChecker("OfflineEntryBadText");
            var e = Finish<SealedEventArgs>(h => checker.EntryFinished += (s, a) => h(a),
                () => checker.OfflineEntryActivationCode("0123456B"));
            // B is outside the alphabet of the offline text, so decoding fails before anything is
            // stored.
            Assert.Equal("Invalid text", e.Message);
            Assert.False(File.Exists(LicenseFile(checker)));
        }

        [Fact]
        public void UpdateWithEmptyCodeFails()
        {
            var checker = NewChecker("Update");
            var e = Finish<SealedEventArgs>(h => checker.UpdateFinished += (s, a) => h(a),
                () => checker.UpdateActivationCode("", "user@example.com"));
            // The text is asserted exactly as the checker words it.
            Assert.Equal("To update license failed", e.Message);
            Assert.Equal(ELicenseCondition.ELC_NOENTRY, e.Condition);
        }

        [Fact]
        public void OfflineUpdateReplacesTheStoredLicence()
        {
            var checker = NewChecker("OfflineUpdate");
            var e = Finish<SealedEventArgs>(h => checker.UpdateFinished += (s, a) => h(a),
                () => checker.OfflineUpdateActivationCode(OfflineText(enabled: false)));
            Assert.Equal("", e.Message);
            Assert.Equal(ELicenseCondition.ELC_NOENTRY, e.Condition);
            // The completed update leaves this notice in the stored information.
            Assert.Equal("Finished to updated license", checker.peekInformation());
            // The offline text built with enabled: false has replaced the stored licence data.
            Assert.False(checker.getSealed().License.Data.Enabled);
        }

        [Fact]
        public void NeedUpdateAsksTheServerAndEndsWithItsRefusal()
        {
            var checker = NewChecker("NeedUpdate");
            // Stores a licence first, so the second checker has one to read and ask about.
            Finish<SealedEventArgs>(h => checker.EntryFinished += (s, a) => h(a),
                () => checker.OfflineEntryActivationCode(OfflineText()));

            var again = NewChecker("NeedUpdate");
            Assert.True(again.getSealed().Read());
            var e = Finish<CheckNeedUpdateEventArgs>(h => again.CheckNeedUpdateFinished += (s, a) => h(a),
                () => again.CheckNeedUpdate());
            Assert.Equal("This licence server refuses every licence request.", e.Message);
            // A refusal is not read as a need to update.
            Assert.False(e.NeedUpdate);
        }

        [Fact]
        public void ClearRemovesTheStoredLicence()
        {
            var checker = NewChecker("Clear");
            Finish<SealedEventArgs>(h => checker.EntryFinished += (s, a) => h(a),
                () => checker.OfflineEntryActivationCode(OfflineText()));
            Assert.True(File.Exists(LicenseFile(checker)));

            // ClearLocalLicense returns true on success; afterwards the file is gone and the check
            // falls back to ELC_NOENTRY.
            Assert.True(checker.ClearLocalLicense());
            Assert.False(File.Exists(LicenseFile(checker)));
            Assert.Equal(ELicenseCondition.ELC_NOENTRY, checker.getSealed().CheckLicense());
        }

        [Fact]
        public void MalformedCodeDoesNotPassTheCheck()
        {
            var checker = NewChecker("CodeString");
            // Both a code that fails its own rules and an empty mail make the check false.
            Assert.False(checker.CheckActivationCodeString("ABCD-EFGH-JKLM-NPQR-STU", "user@example.com"));
            Assert.False(checker.CheckActivationCodeString("0000-0000-0000-0000-000", ""));
        }

        [Fact]
        public void PostedInformationIsPeekedAndKept()
        {
            var checker = NewChecker("Information");
            string changed = null;
            checker.InformationChanged += (s, e) => changed = e.Message;
            checker.postInformation("first notice");
            checker.postInformation("second notice");
            // Each post raises InformationChanged, and the last post wins.
            Assert.Equal("second notice", changed);
            // A new checker with the same name sees the posted text, so the text is kept in
            // storage and not only in memory.
            Assert.Equal("second notice", NewChecker("Information").peekInformation());
        }

        [Fact]
        public void JapaneseTranslatorTranslatesTheNotice()
        {
            var checker = NewChecker("Japanese");
            checker.setTranslator(new XmlTranslator());
            Finish<SealedEventArgs>(h => checker.EntryFinished += (s, a) => h(a),
                () => checker.OfflineEntryActivationCode(OfflineText()));
            // With the translator set, the stored notice is the translated text, not the English
            // one.
            Assert.Equal("ライセンスの登録が完了しました", checker.peekInformation());
        }
    }
}
