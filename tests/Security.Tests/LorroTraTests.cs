/*
 * Exercises each EbEncryptionUtils call on a LorroTra created per test, against the PKI that
 * LorroTraFixture sets up once for the class. Expected values come independently from BouncyCastle
 * signers or .NET's Aes, or are fixed constants. Error cases assert the exact exception type the
 * library throws. One test rewrites the shared settings file, so it restores the settings in
 * finally for the tests after it.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using jp.go.gartenix.ebidfw.common.utility.crypto;
using jp.or.telredor.ebidfw.common.exception;
using jp.or.telredor.ebidfw.common.utility.crypto;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using NoSuchAlgorithmException = jp.or.telredor.ebidfw.common.exception.NoSuchAlgorithmException;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Every call of LorroTra, created as its host creates it, and the error paths they check.
    /// </summary>
    public class LorroTraTests : IClassFixture<LorroTraFixture>
    {
        private const string Pin = LorroTraFixture.Pin;
        /// <summary>
        /// The three ASCII bytes 'a', 'b', 'c'.
        /// </summary>
        private static readonly byte[] Data = Encoding.ASCII.GetBytes("abc");
        private readonly LorroTraFixture pki;
        private readonly EbEncryptionUtils utils;

        public LorroTraTests(LorroTraFixture fixture)
        {
            pki = fixture;
            // xUnit builds a new test instance per test, so each test gets a fresh LorroTra while
            // the fixture is shared.
            utils = new LorroTra();
        }

        [Fact]
        public void GetCertificate_ReturnsCertificateOfKeyEntry()
        {
            // Expects the key entry's own certificate, User, not the CA certificate stored after
            // it in the chain.
            Assert.Equal(pki.User.GetEncoded(), utils.GetCertificate(Pin, 0));
            // Another reader holds the file open, as a second call loading it at the same time does.
            using (File.OpenRead(Path.Combine(pki.Root, "home", "user.p12")))
            {
                Assert.Equal(pki.User.GetEncoded(), utils.GetCertificate(Pin, 0));
            }
        }

        [Fact]
        public void Sign_SignsWithKeyFromPkcs12File()
        {
            byte[] signature = utils.Sign(Data, Pin, 0, "SHA256WITHRSA");

            // Checks the signature with the user's public key, independent of LorroTra.
            ISigner signer = SignerUtilities.GetSigner("SHA256WITHRSA");
            signer.Init(false, pki.UserKey.Public);
            signer.BlockUpdate(Data, 0, Data.Length);
            Assert.True(signer.VerifySignature(signature));
        }

        [Fact]
        public void Verify_AcceptsOnlyMatchingData()
        {
            ISigner signer = SignerUtilities.GetSigner("SHA256WITHRSA");
            signer.Init(true, pki.UserKey.Private);
            signer.BlockUpdate(Data, 0, Data.Length);
            // Signs independently with the private key, so only Verify is under test.
            byte[] signature = signer.GenerateSignature();

            Assert.True(utils.Verify(Data, signature, "SHA256WITHRSA", pki.User.GetEncoded()));
            // Changing the last byte ("abd") must make the same signature fail.
            Assert.False(utils.Verify(Encoding.ASCII.GetBytes("abd"), signature, "SHA256WITHRSA", pki.User.GetEncoded()));
        }

        [Fact]
        public void EncryptDecrypt_AesCbcPkcs5RoundTrip()
        {
            // 20 bytes of plain text padded to whole 16-byte AES blocks give 32 bytes. Fixed seeds
            // keep the key and IV the same on every run.
            byte[] key = new byte[16], iv = new byte[16], plain = new byte[20];
            new Random(1).NextBytes(key);
            new Random(2).NextBytes(iv);
            byte[] expected;
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = iv;
                // Aes.Create defaults to CBC with PKCS7 padding. The test expects "AES" in
                // LorroTra to produce the same bytes.
                expected = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
            }

            byte[] encrypted = utils.Encrypt(plain, key, iv, "AES");

            Assert.Equal(expected, encrypted);
            Assert.Equal(plain, utils.Decrypt(encrypted, key, iv, "AES"));
        }

        [Fact]
        public void GetDigest_Sha256()
        {
            // Compares against a fixed hex digest for Data, with BitConverter's dashes removed.
            Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD",
                BitConverter.ToString(utils.GetDigest(Data, "SHA256")).Replace("-", ""));
        }

        [Fact]
        public void GetSymmetricKey_RandomKeysOfRequestedLength()
        {
            byte[] aes = utils.GetSymmetricKey("AES", 256);

            // A 256-bit request yields 32 bytes.
            Assert.Equal(32, aes.Length);
            Assert.NotEqual(aes, utils.GetSymmetricKey("AES", 256));
            // With no size given, DES-EDE3 yields a 24-byte key.
            Assert.Equal(24, utils.GetSymmetricKey("DES-EDE3").Length);
        }

        [Fact]
        public void GetVersion_Is90003()
        {
            Assert.Equal(90003, utils.GetVersion());
        }

        [Fact]
        public void VerifyCert_TrustedIssuerAndCrlOverHttp()
        {
            // User is issued by the CA in trustCerts and is absent from the CRL, so the check
            // passes.
            Assert.True(utils.VerifyCert(pki.User.GetEncoded(), pki.CrlUrl));
        }

        [Fact]
        public void VerifyCert_WithoutCrlUrl_NoDirectoryServer_IsCertificateIOError()
        {
            // Takes a snapshot, because the shared fixture's counter may already include earlier
            // connections.
            int connections = pki.LdapConnections;

            // With no CRL URL the library goes to the LDAP port, where the fixture closes the
            // connection. The test expects that to surface as EbCertificateIOException.
            Assert.Throws<EbCertificateIOException>(() => utils.VerifyCert(pki.User.GetEncoded(), null));
            // The directory was asked at the port that ldap.providerUrl names.
            Assert.True(pki.LdapConnections > connections);
        }

        [Fact]
        public void Log_WritesCallsAtConfiguredLevel()
        {
            utils.GetDigest(Data, "SHA256");
            utils.Encrypt(Data, new byte[16], new byte[16], "AES");

            string log;
            // The log lives under USERPROFILE, which the fixture pointed at Root/home.
            string path = Path.Combine(pki.Root, "home", "MIC", "P12Wrapper", "CoreRelay", "logs", "lorroTra.log");
            // Opens with ReadWrite sharing so the read succeeds while the library may still hold
            // the log open for writing.
            using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                log = reader.ReadToEnd();
            }
            Assert.Contains("ENTRY LorroTra GetDigest(byte[], string) byte[3], SHA256", log);
            // log.level=Info: Encrypt's debug line about the key is left out.
            Assert.DoesNotContain("共通鍵または公開鍵", log);
        }

        [Fact]
        public void KeyStoreErrors_WrongPinAndNoFileName()
        {
            Assert.Throws<EbEncryptionLoginFailedException>(() => utils.GetCertificate("wrong", 0));

            // Removes the P12FileName line. Sign is then expected to fail when opening the key
            // store.
            pki.WriteSettings("");
            try
            {
                Assert.Throws<EbEncryptionDeviceException>(() => utils.Sign(Data, Pin, 0, "SHA256WITHRSA"));
            }
            finally
            {
                // Restores the line even if the assertion fails, because the fixture and its
                // settings are shared.
                pki.WriteSettings("P12FileName=user.p12");
            }
        }

        [Fact]
        public void VerifyCertErrors_RevokedExpiredAndUntrustedIssuer()
        {
            // Expects one exception type per case: revoked through the served CRL, past notAfter,
            // and issuer missing from trustCerts.
            Assert.Throws<EbEncryptionCRLException>(() => utils.VerifyCert(pki.Revoked.GetEncoded(), pki.CrlUrl));
            Assert.Throws<CertificateExpiredException>(() => utils.VerifyCert(pki.Expired.GetEncoded(), pki.CrlUrl));
            Assert.Throws<FileNotFoundException>(() => utils.VerifyCert(pki.Untrusted.GetEncoded(), pki.CrlUrl));
        }

        [Fact]
        public void AlgorithmNameErrors()
        {
            // An unknown signature name, lower-case "aes", and "DES" for decryption are all
            // rejected as unknown algorithms.
            Assert.Throws<NoSuchAlgorithmException>(() => utils.Verify(Data, new byte[128], "FOO", pki.User.GetEncoded()));
            Assert.Throws<NoSuchAlgorithmException>(() => utils.Encrypt(Data, new byte[16], new byte[16], "aes"));
            Assert.Throws<NoSuchAlgorithmException>(() => utils.Decrypt(new byte[16], new byte[16], new byte[16], "DES"));
            Assert.Throws<NoSuchAlgorithmException>(() => utils.GetDigest(Data, "FOO"));
            Assert.Throws<NoSuchAlgorithmException>(() => utils.GetSymmetricKey("FOO"));
        }

        [Fact]
        public void OcspUrl_FirstOcspAccessDescriptionOrNull()
        {
            AuthorityInformationAccess aia = new AuthorityInformationAccess(new[] {
                new AccessDescription(AccessDescription.IdADCAIssuers, new GeneralName(GeneralName.UniformResourceIdentifier, "http://ca.example/ca.cer")),
                new AccessDescription(AccessDescription.IdADOcsp, new GeneralName(GeneralName.UniformResourceIdentifier, "http://ocsp.example/")) });
            // Builds an authority-info-access list with a CA-issuers entry before the OCSP entry,
            // issued under UserKey.
            var withOcsp = pki.Issue("CN=ocsp", pki.UserKey.Public, "CN=user", pki.UserKey, DateTime.UtcNow.AddDays(1), false, aia);

            // GetOcspUrl skips the CA-issuers entry and returns the OCSP URI.
            Assert.Equal("http://ocsp.example/", GartenixX509Utils.GetOcspUrl(withOcsp));
            // User has no authority-info-access extension, so the result is null.
            Assert.Null(GartenixX509Utils.GetOcspUrl(pki.User));
        }

        [Fact]
        public void CrlFromLdap_NoDistributionPoint_IsFileNotFound()
        {
            // With a null distribution point, the LDAP lookup is expected to throw
            // FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => GartenixLdapUtils.GetInstance().GetCrlFromLdap(null));
        }
    }
}
