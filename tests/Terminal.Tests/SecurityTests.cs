/*
 * Checks that AES.EncryptString with a fixed key returns text unlike the input, and that Decrypt
 * with the returned IV restores the Cyrillic string.
 */
using Terminal.Providers.Security;
using Xunit;

namespace Terminal.Tests
{
    public class SecurityTests
    {
        [Fact]
        public void AesRoundTripRestoresTheText()
        {
            AES.Key = "0123456789abcdef0123456789abcdef";
            string cipher = AES.EncryptString("Точка 42; сумма 100.00", out string iv);

            Assert.NotEqual("Точка 42; сумма 100.00", cipher);
            Assert.Equal("Точка 42; сумма 100.00", AES.Decrypt(cipher, iv));
        }
    }
}
