/*
 * Runs xUnit tests against the signer from Exports.GetClass, each in a fresh temporary directory
 * that the constructor creates, enters and fills with app.bin, and that Dispose leaves and
 * deletes. Each case calls GetHashSha256 before SignBCUstring. It then reads firmware.ead back to
 * check its byte layout, its RSA signature and how bad input is handled.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace BCUsignature.Tests
{
    // All in one class: each signing writes firmware.ead in the working directory.
    public class SignerTests : IDisposable
    {
        private const string Uuid = "00112233445566778899AABBCCDDEEFF";
        private readonly string previousDirectory = Directory.GetCurrentDirectory();
        private readonly string directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// UTF-16 "app.bin" is 14 bytes, so HeaderOffset comes to 14 + 32 + 14 = 60.
        /// </summary>
        private readonly byte[] name = Encoding.Unicode.GetBytes("app.bin");
        private readonly IMyClass signer;

        public SignerTests()
        {
            Directory.CreateDirectory(directory);
            Directory.SetCurrentDirectory(directory);
            File.WriteAllText("app.bin", "firmware image");
            Exports.GetClass(out signer);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(previousDirectory);
            Directory.Delete(directory, true);
        }

        private static string Key(string file) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);

        // firmware.ead: UTF-16 name, hash, UTF-16 <BEAM/>, then the header from this offset
        private int HeaderOffset => name.Length + 32 + Encoding.Unicode.GetByteCount("<BEAM/>");

        [Fact]
        public void SignBCUstringWritesSignedFirmware()
        {
            Assert.True(signer.GetHashSha256("app.bin"));
            Assert.Equal("", signer.SignBCUstring("app.bin", "1", "258", Uuid, Key("key.p12"), "secret"));

            byte[] ead = File.ReadAllBytes("firmware.ead");
            byte[] hash = SHA256.Create().ComputeHash(File.ReadAllBytes("app.bin"));
            // Byte 1 of the header holds the name length (14). After the 11 leading bytes come the
            // UUID's 16 bytes: i * 0x11 gives 0x00, 0x11 … 0xFF, matching the hex pairs of Uuid.
            byte[] header = new byte[] { 1, (byte)name.Length, 0, 32, 0, 1, 2, 1, 0, 0, 0 }
                .Concat(Enumerable.Range(0, 16).Select(i => (byte)(i * 0x11))).ToArray();
            byte[] start = name.Concat(hash).Concat(Encoding.Unicode.GetBytes("<BEAM/>")).Concat(header).ToArray();
            Assert.Equal(start, ead.Take(start.Length));

            // The bytes after the header are the signature, stored in reverse byte order. It is
            // verified as RSA PKCS#1 SHA-256 over header, name and hash, in that order, not the
            // file's order.
            byte[] signature = ead.Skip(start.Length).Reverse().ToArray();
            using (X509Certificate2 certificate = new X509Certificate2(Key("key.p12"), "secret"))
                Assert.True(certificate.GetRSAPublicKey().VerifyData(header.Concat(name).Concat(hash).ToArray(),
                    signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        [Fact]
        public void GetHashSha256HashesExistingFileOnly()
        {
            Assert.True(signer.GetHashSha256("app.bin"));
            // A missing file throws rather than returning false.
            Assert.Throws<FileNotFoundException>(() => signer.GetHashSha256("missing.bin"));
        }

        [Fact]
        public void SignBCUstringRules()
        {
            signer.GetHashSha256("app.bin");

            // a UUID of the wrong length becomes 32 F; a null password opens a key made with an empty one
            signer.SignBCUstring("app.bin", "0", "0", "0011", Key("key-nopassword.p12"), null);
            // The UUID starts at HeaderOffset + 11 = 71, so these 16 bytes must all be 0xFF.
            Assert.Equal(Enumerable.Repeat((byte)0xFF, 16), File.ReadAllBytes("firmware.ead").Skip(HeaderOffset + 11).Take(16));

            // A wrong password for a protected key fails when the key is opened.
            Assert.Throws<CryptographicException>(() => signer.SignBCUstring("app.bin", "0", "0", Uuid, Key("key.p12"), "wrong"));
        }
    }
}
