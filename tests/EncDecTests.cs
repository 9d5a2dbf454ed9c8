using System;
using Xunit;

namespace PWSHHelpCtrl.Tests
{
    public class EncDecTests
    {
        private const string Text = "Größe: 5 €\nzweite Zeile\r\n日本語";

        [Fact]
        public void DecryptStringWithThePasswordGivesTheTextBack()
        {
            IPWSHHelp Help = new CPWSHHelp();
            string Cipher = Help.EncryptString(Text, "pa55word");
            Assert.DoesNotContain("zweite", Cipher);
            // FromBase64String throws if the cipher is not valid Base64, so the result must be
            // Base64 text.
            Convert.FromBase64String(Cipher);
            Assert.Equal(Text, Help.DecryptString(Cipher, "pa55word"));
        }

        [Fact]
        public void DecryptStringWithAnotherPasswordDoesNotGiveTheTextBack()
        {
            IPWSHHelp Help = new CPWSHHelp();
            string Cipher = Help.EncryptString(Text, "pa55word");
            string Plain = null;
            // A wrong password may throw CryptographicException or yield other text. Either
            // passes, as long as the original never comes back.
            try
            {
                Plain = Help.DecryptString(Cipher, "other");
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
            }
            Assert.NotEqual(Text, Plain);
        }
    }
}
