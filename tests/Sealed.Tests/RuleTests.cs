/*
 * Checks the encoding rules beneath the licence jobs directly, with no server or checker.
 * SsCryptgram must round-trip bytes through text whose length EncodeRequire predicts, and must
 * refuse characters outside its alphabet. SsActivationCodeBuilder must strip and regroup hyphens,
 * mail lock values must ignore case, and malformed codes must not be enabled.
 */
using System.Text;
using Sealed;
using Xunit;

namespace Sealed.Tests
{
    public class RuleTests
    {
        [Fact]
        public void CryptgramEncodesAndDecodesBack()
        {
            var cryptgram = new SsCryptgram();
            byte[] plain = Encoding.UTF8.GetBytes("<License>1234</License>\0\0");
            string text = "";
            Assert.True(cryptgram.Encode(plain, ref text));
            // EncodeRequire predicts the exact text length for a given byte count.
            Assert.Equal(cryptgram.EncodeRequire(plain.Length), text.Length);

            // DecodeRequire sizes the buffer from the text length, and the decoded bytes must
            // equal the input, trailing zero bytes included.
            byte[] back = new byte[cryptgram.DecodeRequire(text.Length)];
            Assert.True(cryptgram.Decode(text, ref back));
            Assert.Equal(plain, back);
        }

        [Fact]
        public void CryptgramRefusesCharacterOutsideItsAlphabet()
        {
            var cryptgram = new SsCryptgram();
            // The buffer is sized for eight characters, so only the bad character can make the
            // decode fail.
            byte[] buffer = new byte[cryptgram.DecodeRequire(8)];
            // 'B', 'I', 'O' and 'Z' are left out of the alphabet.
            Assert.False(cryptgram.Decode("0123456B", ref buffer));
        }

        [Fact]
        public void BuilderDropsAndRegroupsHyphens()
        {
            var builder = new SsActivationCodeBuilder("AB-CDE-FGHIJ");
            Assert.Equal("ABCDEFGHIJ", builder.PlaneText);
            Assert.Equal("ABCD-EFGH-IJ", builder.ToString());
            // A code of only hyphens leaves no text, and ToString then gives null rather than an
            // empty string.
            Assert.Null(new SsActivationCodeBuilder("--").ToString());
        }

        [Fact]
        public void MailLockValueIgnoresCase()
        {
            Assert.Equal(SsActivationCode.mailLockValue("user@example.com"), SsActivationCode.mailLockValue("User@Example.COM"));
            Assert.NotEqual(SsActivationCode.mailLockValue("user@example.com"), SsActivationCode.mailLockValue("user@example.org"));
            // A null mail gives 0 instead of throwing.
            Assert.Equal(0u, SsActivationCode.mailLockValue(null));
        }

        [Fact]
        public void MalformedCodeIsNotEnabled()
        {
            Assert.False(new SsActivationCode("0000-0000-0000-0000-000").Enabled);
            Assert.False(new SsActivationCode("NOT-A-CODE").Enabled);
            Assert.False(new SsActivationCode("").Enabled);
        }
    }
}
