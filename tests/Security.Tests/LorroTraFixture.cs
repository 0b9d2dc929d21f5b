/*
 * Builds a small PKI with BouncyCastle and the files and services LorroTra reads. Under Root it
 * creates settings (PROGRAMDATA), a PKCS#12 file with the user's key, and a trustCerts folder
 * holding only the CA certificate (USERPROFILE). Five certificates share one user key pair and
 * differ in issuer, validity and serial. The CRL names only Revoked and is served over
 * HttpListener on loopback. A TCP listener on the LDAP port from the settings counts connections
 * and closes each at once. Two background threads serve these until Dispose closes the listeners,
 * after which Root is deleted.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;

namespace Security.Tests
{
    /// <summary>
    /// What LorroTra reads, made once for its tests: settings under PROGRAMDATA, the PKCS#12 file
    /// and trustCerts under USERPROFILE, and a CRL served over HTTP on 127.0.0.1. The library reads
    /// both variables when it is first used, so this runs before any LorroTra is created.
    /// </summary>
    public class LorroTraFixture : IDisposable
    {
        /// <summary>
        /// The PKCS#12 file is saved with this password, and the tests pass it as the PIN.
        /// </summary>
        public const string Pin = "1234";
        public readonly string Root = Path.Combine(Path.GetTempPath(), "lorrotra-" + Guid.NewGuid().ToString("N"));
        public readonly AsymmetricCipherKeyPair UserKey;
        /// <summary>
        /// All four carry UserKey's public key. Only User is stored in the PKCS#12 file.
        /// </summary>
        public readonly X509Certificate User, Revoked, Expired, Untrusted;
        public readonly string CrlUrl;
        private readonly SecureRandom random = new SecureRandom();
        private readonly HttpListener listener = new HttpListener();
        /// <summary>Where ldap.providerUrl points: no directory server answers there.</summary>
        public readonly TcpListener Ldap = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Incremented from the accept thread with Interlocked. Tests compare it before and after a
        /// call.
        /// </summary>
        public int LdapConnections;
        /// <summary>
        /// Each Issue takes the next serial. In constructor order the CA gets 1, User 2, Revoked 3,
        /// Expired 4 and Untrusted 5, so the CRL entry matches Revoked only.
        /// </summary>
        private long serial = 1;

        public LorroTraFixture()
        {
            // Set before any LorroTra exists, because the library reads both variables when it is
            // first used.
            Environment.SetEnvironmentVariable("PROGRAMDATA", Path.Combine(Root, "ProgramData"));
            Environment.SetEnvironmentVariable("USERPROFILE", Path.Combine(Root, "home"));
            Directory.CreateDirectory(Path.Combine(Root, "home", "trustCerts"));
            // Must start before WriteSettings, whose LDAP URL needs the bound port.
            Ldap.Start();
            // A background thread does not keep the test process alive.
            new Thread(AcceptLdap) { IsBackground = true }.Start();
            WriteSettings("P12FileName=user.p12");

            AsymmetricCipherKeyPair caKey = NewKey(), otherKey = NewKey();
            UserKey = NewKey();
            DateTime now = DateTime.UtcNow;
            X509Certificate ca = Issue("CN=Test CA", caKey.Public, "CN=Test CA", caKey, now.AddDays(1), true);
            User = Issue("CN=user", UserKey.Public, "CN=Test CA", caKey, now.AddDays(30), false);
            Revoked = Issue("CN=revoked", UserKey.Public, "CN=Test CA", caKey, now.AddDays(30), false);
            // notAfter is yesterday, so this certificate's validity ran from 61 days ago to 1 day
            // ago.
            Expired = Issue("CN=expired", UserKey.Public, "CN=Test CA", caKey, now.AddDays(-1), false);
            // Same subject as User, but signed by a key whose CA certificate is not in trustCerts.
            Untrusted = Issue("CN=user", UserKey.Public, "CN=Other CA", otherKey, now.AddDays(30), false);
            File.WriteAllBytes(Path.Combine(Root, "home", "trustCerts", "ca.cer"), ca.GetEncoded());

            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
            // Stores the alias "user" with its chain, the user's certificate first and then the
            // CA's.
            store.SetKeyEntry("user", new AsymmetricKeyEntry(UserKey.Private),
                new[] { new X509CertificateEntry(User), new X509CertificateEntry(ca) });
            using (FileStream fs = File.Create(Path.Combine(Root, "home", "user.p12")))
            {
                store.Save(fs, Pin.ToCharArray(), random);
            }

            X509V2CrlGenerator crlGen = new X509V2CrlGenerator();
            crlGen.SetIssuerDN(ca.SubjectDN);
            crlGen.SetThisUpdate(now.AddHours(-1));
            crlGen.SetNextUpdate(now.AddDays(1));
            // Revoked one hour ago for key compromise, inside this CRL's thisUpdate-to-nextUpdate
            // window.
            crlGen.AddCrlEntry(Revoked.SerialNumber, now.AddHours(-1), CrlReason.KeyCompromise);
            // Puts the CA key's identifier in the CRL so it can be matched to the CA certificate.
            crlGen.AddExtension(X509Extensions.AuthorityKeyIdentifier, false, new AuthorityKeyIdentifierStructure(caKey.Public));
            byte[] crl = crlGen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", caKey.Private, random)).GetEncoded();

            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // Borrows a free port from a short-lived TcpListener for the HttpListener prefix,
            // which must end with "/".
            CrlUrl = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(CrlUrl);
            listener.Start();
            // The file name is added after registering the prefix. Serve answers every path under
            // it with the same bytes.
            CrlUrl += "test.crl";
            new Thread(() => Serve(crl)) { IsBackground = true }.Start();
        }

        /// <summary>Writes the settings file with the P12FileName line given (or none).</summary>
        public void WriteSettings(string p12FileNameLine)
        {
            string dir = Path.Combine(Root, "ProgramData", "ebid", "CoreRelay", "wrapper");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "LorroTraCoreRelay.properties"),
                "log.level=Info\n" + p12FileNameLine + "\ncrl.connectTimeout=10\nldap.connectTimeout=10\nldap.providerUrl=ldap://127.0.0.1:" + ((IPEndPoint)Ldap.LocalEndpoint).Port + "\n");
        }

        /// <summary>
        /// notBefore is always 60 days before notAfter. CA certificates get critical
        /// BasicConstraints and KeyUsage, and other certificates get an authority key identifier
        /// taken from the issuer's public key.
        /// </summary>
        public X509Certificate Issue(string subject, AsymmetricKeyParameter subjectKey, string issuer, AsymmetricCipherKeyPair issuerKey, DateTime notAfter, bool isCa, Asn1Encodable authorityInfoAccess = null)
        {
            X509V3CertificateGenerator gen = new X509V3CertificateGenerator();
            gen.SetSerialNumber(BigInteger.ValueOf(serial++));
            gen.SetSubjectDN(new X509Name(subject));
            gen.SetIssuerDN(new X509Name(issuer));
            gen.SetNotBefore(notAfter.AddDays(-60));
            gen.SetNotAfter(notAfter);
            gen.SetPublicKey(subjectKey);
            gen.AddExtension(X509Extensions.SubjectKeyIdentifier, false, new SubjectKeyIdentifierStructure(subjectKey));
            if (isCa)
            {
                gen.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
                gen.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.KeyCertSign | KeyUsage.CrlSign));
            }
            else
            {
                gen.AddExtension(X509Extensions.AuthorityKeyIdentifier, false, new AuthorityKeyIdentifierStructure(issuerKey.Public));
            }
            if (authorityInfoAccess != null)
            {
                // Added only when a test passes authority-info-access data, such as the OCSP test.
                gen.AddExtension(X509Extensions.AuthorityInfoAccess, false, authorityInfoAccess);
            }
            return gen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", issuerKey.Private, random));
        }

        private AsymmetricCipherKeyPair NewKey()
        {
            RsaKeyPairGenerator gen = new RsaKeyPairGenerator();
            // Uses 1024-bit RSA keys.
            gen.Init(new KeyGenerationParameters(random, 1024));
            return gen.GenerateKeyPair();
        }

        private void Serve(byte[] crl)
        {
            try
            {
                while (true)
                {
                    // Blocks until a request arrives, and throws once Dispose closes the listener,
                    // which ends the loop.
                    HttpListenerContext context = listener.GetContext();
                    context.Response.OutputStream.Write(crl, 0, crl.Length);
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
                // The listener was closed.
            }
        }

        /// <summary>Counts each connection to ldap.providerUrl's port and closes it at once.</summary>
        private void AcceptLdap()
        {
            try
            {
                while (true)
                {
                    // Throws after Ldap.Stop, which ends the thread.
                    TcpClient client = Ldap.AcceptTcpClient();
                    Interlocked.Increment(ref LdapConnections);
                    client.Close();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        public void Dispose()
        {
            // Closes both listeners first so their threads stop before the directory is deleted.
            listener.Close();
            Ldap.Stop();
            Directory.Delete(Root, true);
        }
    }
}
