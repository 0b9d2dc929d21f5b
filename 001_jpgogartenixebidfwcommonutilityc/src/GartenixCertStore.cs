/*
 * Finds the CA certificates needed to check an end-entity certificate and fetches the CRL that
 * goes with it. GetInstance builds the object and runs Init, which reads the CRL timeout and fills
 * an in-memory certificate store. When a CRL URL is given, the store is filled from the trustCerts
 * directory under the user home. Otherwise it is filled from the LDAP entry named by the
 * end-entity issuer DN. GetCrl fetches the CRL once, from the URL or from the certificate's LDAP
 * distribution points, and caches it in crl. GetEeIssuerCertificate and GetCrlIssuerCertificate
 * then search the store by issuer name and key identifier, and the CRL variant needs GetCrl to
 * have run first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

using log4net;

using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Security.Certificates;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;

using jp.or.telredor.ebidfw.common.exception;

namespace jp.go.gartenix.ebidfw.common.utility.crypto
{
    /**
     * CA 証明書検索クラス
     */
    public class GartenixCertStore
    {
        /** 証明書コレクションを表す CertStore タイプ */
        private static readonly string TypeCollection = "Certificate/Collection";
        /** LDAPを表す CertStore タイプ */
        private static readonly string TypeLDAP = "LDAP";

        /** 設定ファイルに記述した接続タイムアウト時間を特定するためのキー */
        protected static readonly string KeyConnectTimeout = "crl.connectTimeout";
        /** ユーザのホームディレクトリに存在する、信頼する証明書を置くディレクトリの名称 */
        protected static readonly string TrustCertsDir = "trustCerts";

        /** 検証対象証明書 */
        protected X509Certificate eeCertificate;
        /** CRL配布点 */
        protected string crlUrl;
        /** 証明書チェーン初期化時に取得した CRL */
        protected X509Crl crl;
        /** CA証明書を含む証明書ストア */
        protected IX509Store certStore;

        /** 実装クラス名 */
        private static readonly string ClassName = "GartenixCertStore";

        /** 90秒を初期値とした接続タイムアウト時間（秒） */
        protected int connectTimeout = 90;

        /** Logger for logging. */
        private ILog logger = GartenixResourceManager.GetLogger();

        /**
         * 検証対象証明書とCRL配布点を保持する。
         * 
         * @param argEeCertificate 検証対象証明書（エンドエンティティ証明書）
         * @param argCrlUrl        CRL配布点
         */
        protected GartenixCertStore(X509Certificate argEeCertificate, string argCrlUrl)
        {
            eeCertificate = argEeCertificate;
            crlUrl = argCrlUrl;
        }

        /**
         * 証明書チェーンの初期化処理を呼び出して、GartenixCertStoreのインスタンスを返す。
         * 
         * @param argEeCertificate 検証対象証明書（エンドエンティティ証明書）
         * @param argCrlUrl        CRL配布点
         * @return Mic証明書チェーンの初期化を行ったGartenixCertStoreのインスタンス
         * @throws FileNotFoundException CA 証明書を含む証明書ストア作成のために指定した ディレクトリが存在しない場合、もしくは、指定した ディレクトリ配下にCA証明書が格納されていなかった場合
         * @throws CertStoreException    CertStore の作成に失敗した場合
         */
        public static GartenixCertStore GetInstance(X509Certificate argEeCertificate, string argCrlUrl)
        {
            // The constructor is protected, so outside callers get an instance here. Init must run
            // before any search method because certStore stays null until Init assigns it.
            GartenixCertStore store = new GartenixCertStore(argEeCertificate, argCrlUrl);
            store.Init();

            return store;
        }

        /**
         * CRLを取得する。
         * 初回の参照時に一度だけ各種サーバからCRLを取得し、以降はその CRL をそのまま返す。
         * 
         * @return CRL
         * @throws IOException CRL の取得に失敗した場合
         */
        public X509Crl GetCrl()
        {
            // Returns the CRL cached by an earlier call. The fetch below runs only while crl is
            // null, so a failed fetch leaves it null and the next call tries again.
            if (crl != null)
            {
                return crl;
            }

            byte[] bytes = null;
            // A blank URL counts as absent. For example, "  " trims to length 0 and falls through
            // to the LDAP lookup driven by the CRL distribution points inside the end-entity
            // certificate.
            if (crlUrl != null && crlUrl.Trim().Length > 0)
            {
                bytes = GetCrlFromUrl(crlUrl);
            }
            else
            {
                bytes = GetCrlFromLdap(GartenixX509Utils.GetCRLDistPoint(eeCertificate));
            }

            // Parsing and assigning crl here is what makes GetCrlIssuerCertificate usable
            // afterwards. A parse failure leaves crl null.
            X509CrlParser cp = new X509CrlParser();
            crl = cp.ReadCrl(bytes);

            return crl;
        }

        /**
         * CA証明書を格納する証明書ストアから、証明書検証対象であるエンドエンティティ証明書
         * の作成元となったCA証明書（以下、「検証発行元CA証明書」）を取得する。
         * 
         * @return X509Certificate 検証対象証明書の作成元となったCA証明書。該当するCA証明書がない場合は null を返す。
         * @throws CertStoreException
         */
        public X509Certificate GetEeIssuerCertificate()
        {
            string method = "GetEeIssuerCertificate()";
            GartenixX509Utils.LogEntering(ClassName, method, string.Empty);

            X509Certificate issuerCert = null;

            //証明書が自己署名証明書の場合、「証明書検証対象証明書の作成元となったCA証明書」は
            //証明書と等しいので、証明書を返却。
            if (GartenixX509Utils.IsSelfSigned(eeCertificate))
            {

                // For a self-signed certificate the issuer is the certificate itself, so the
                // selector matches that exact certificate. This finds something only if Init
                // loaded the same certificate into the store.
                X509CertStoreSelector certSelect = new X509CertStoreSelector();
                certSelect.Certificate = eeCertificate;
                ICollection certs = certStore.GetMatches(certSelect);

                //CA証明書を格納する証明書ストアから取得できる証明書は１つのみ
                if (certs.Count > 0)
                {
                    // If the store holds several matches, only the first one the enumerator yields
                    // is returned. An empty result leaves issuerCert null.
                    IEnumerator e = certs.GetEnumerator();
                    e.MoveNext();
                    issuerCert = (X509Certificate)e.Current;
                }
            }
            else
            {
                //証明書検証対象証明書の作成元となったCA証明書を取得する。
                X509Name issuerName = eeCertificate.IssuerDN;
                // Issuer DN and authority key identifier are used together. If no key identifier
                // comes back, FindCaCertificate logs a warning and returns null rather than
                // searching by name alone.
                AuthorityKeyIdentifier aki = GartenixX509Utils.GetAuthorityKeyIdentifier(eeCertificate);

                issuerCert = FindCaCertificate(issuerName, aki);
            }

            GartenixX509Utils.LogExiting(ClassName, method, (issuerCert == null) ? "null" : issuerCert.SubjectDN.ToString());
            return issuerCert;
        }

        /**
         * CA証明書を格納する証明書ストアから、CRL作成元であるCA証明書を取得する。
         * 
         * @return X509Certificate CRL作成元であるCA証明書を返却する。見つからなければ null を返す。
         * @throws CertStoreException
         */
        public X509Certificate GetCrlIssuerCertificate()
        {
            string method = "GetCrlIssuerCertificate()";
            GartenixX509Utils.LogEntering(ClassName, method, string.Empty);

            // GetCrl must have been called first. The search uses the CRL's own issuer DN and key
            // identifier, so it finds something only when that issuer is among the CA certificates
            // Init loaded.
            if (crl == null)
            {
                throw new InvalidOperationException("CRL が取得されていません。");
            }

            //CRLの発行者を取得
            X509Name issuerName = crl.IssuerDN;
            AuthorityKeyIdentifier aki = GartenixX509Utils.GetAuthorityKeyIdentifier(crl);

            X509Certificate issuerCert = FindCaCertificate(issuerName, aki);

            GartenixX509Utils.LogExiting(ClassName, method, (issuerCert == null) ? "null" : issuerCert.SubjectDN.ToString());

            return issuerCert;
        }

        /**
         * 初期化処理
         * 
         * @throws IOException
         * @throws CertificateException
         * @throws CertStoreException
         * 
         */
        protected void Init()
        {
            // A missing key keeps the 90-second default. A non-numeric value makes int.Parse throw
            // a FormatException, which aborts GetInstance.
            string tmp = GartenixResourceManager.GetProperties().GetString(KeyConnectTimeout);
            if (tmp != null)
            {
                connectTimeout = int.Parse(tmp);
            }
            logger.Info("crl.connectTimeout : " + connectTimeout);

            //CRLの取得URL、もしくは「信頼する証明書」を格納するディレクトリ が指定された場合は、
            //指定された元から（ローカルファイル or LDAP）CA証明書を取得する。
            bool isSpecifiedFoundation = false;
            // isSpecifiedFoundation is true only for a non-blank CRL URL, and it selects the local
            // trust directory as the CA source below.
            if ((crlUrl != null && crlUrl.Trim().Length > 0))
            {
                isSpecifiedFoundation = true;
            }

            //ローカルファイルとLDAP内の何れかから「利用者証明書の発行CA証明書」を取得
            bool isFoundLocal = false;
            // isFoundLocal stays false here. So the directory branch runs only when a CRL URL is
            // given, and the LDAP branch runs only when it is not.
            ICollection<X509Certificate> caCertsFromLocal = null;

            if (isSpecifiedFoundation || isFoundLocal)
            {
                // Reads the .cer files under trustCerts in the user home and keeps those whose
                // subject is the end-entity issuer DN. A missing directory throws
                // FileNotFoundException out of GetInstance.
                string dirTrustCerts = GartenixResourceManager.GetPropertyPathFromUserHome(TrustCertsDir);
                caCertsFromLocal = CreateCertCollectionFromDirectory(dirTrustCerts, eeCertificate.IssuerDN);
            }

            if (!isSpecifiedFoundation)
            {
                if (!isFoundLocal || caCertsFromLocal.Count <= 0)
                {
                    // Without a CRL URL, the CA certificates come from the LDAP entry named by the
                    // issuer DN. With a URL, an empty local result is kept as is and no LDAP
                    // lookup happens.
                    caCertsFromLocal = CreateCertCollectionFromLdap(eeCertificate.IssuerDN);
                }
            }

            // Wraps the list in a collection-backed store that GetMatches queries by selector. An
            // empty list gives a store that matches nothing, so both issuer lookups then return
            // null.
            X509CollectionStoreParameters ecsp = new X509CollectionStoreParameters((ICollection)caCertsFromLocal);
            certStore = X509StoreFactory.Create(TypeCollection, ecsp);
        }

        /**
         * 指定したディレクトリ配下に存在するCA証明書から、指定した発行者に合致する
         * CA証明書を格納した証明書コレクションを作成する。
         * 
         * @param argDirectory          CA証明書が格納されているディレクトリ
         * @param argIssuerX500Principal 発行者
         * @return ICollection<X509Certificate> X500Principal と同じ発行者のものを格納するICollection
         *         見つからなければ、空のICollection
         *         
         * @throws IOException                指定したディレクトリが存在しない場合や、CA証明書を読み込みに失敗した場合
         * @throws CertificateException       指定したディレクトリから証明書ファイルを読み込むことができなかった場合
         */
        protected ICollection<X509Certificate> CreateCertCollectionFromDirectory(string argDirectory, X509Name argIssuerX500Principal)
        {
            //証明書Factory
            X509CertificateParser cf = new X509CertificateParser();
            List<X509Certificate> lstCaCert = new List<X509Certificate>();

            //リソース用フォルダの物理パス取得
            if (!Directory.Exists(argDirectory))
            {
                // A missing directory fails hard. An existing directory with no matching files
                // instead returns an empty list.
                throw new FileNotFoundException("信頼する証明書を格納するディレクトリが存在しません。再インストールが必要です。");
            }

            //信頼する証明書用のフォルダ内にある*.cer ファイルは全て読み込む
            foreach (string pathCrt in Directory.EnumerateFiles(argDirectory, "*.cer"))
            {
                // Skips a listed path that no longer exists when it is reached, rather than
                // letting the FileStream open throw.
                if (!File.Exists(pathCrt))
                {
                    continue;
                }

                // The stream is disposed after each file, whether or not its certificate is kept.
                // A file the parser cannot read ends the whole scan with an exception.
                using (FileStream fs = new FileStream(pathCrt, FileMode.Open, FileAccess.Read))
                {
                    //証明書オブジェクト生成
                    X509Certificate xcert = cf.ReadCertificate(fs);

                    // Only certificates whose subject DN equals the requested issuer DN are kept,
                    // so other CA certificates in the same directory are ignored.
                    if (!argIssuerX500Principal.Equals(xcert.SubjectDN))
                    {
                        continue;
                    }

                    //ログ出力
                    StringBuilder sbuf = new StringBuilder();
                    sbuf.Append(pathCrt + "を信頼します。");
                    sbuf.Append('\n');
                    sbuf.Append(GartenixX509Utils.FormatCertificateForLog(xcert));

                    logger.Debug(sbuf.ToString());

                    lstCaCert.Add(xcert);
                }
            }

            return lstCaCert;
        }

        /**
         * LDAPから、指定した発行者に合致するCA証明書を格納した証明書コレクションを作成する。
         * 
         * @param argIssuerX500Principal
         *            発行者
         * @return ICollection<X509Certificate> X500Principal と同じ発行者のものを格納するICollection
         *         見つからなければ、空のICollection
         * @throws IOException           LDAPのURLの設定に誤りがある場合や、LDAP上のCA証明書取得に失敗した場合
         * @throws CertificateException  LDAPから取得したCA証明書を読み込むことができなかった場合
         */
        protected ICollection<X509Certificate> CreateCertCollectionFromLdap(X509Name argIssuerX500Principal)
        {
            GartenixLdapUtils ldapUtil = GartenixLdapUtils.GetInstance();
            X509CertificateParser cf = new X509CertificateParser();
            ICollection<X509Certificate> caCerts = new List<X509Certificate>();
            try
            {
                // Each value of the issuer entry's CA certificate attribute is parsed as one
                // encoded certificate. An entry without that attribute, or no entry at all, yields
                // an empty list.
                foreach (byte[] encoded in ldapUtil.GetCaCertificatesFromLdap(argIssuerX500Principal))
                {
                    X509Certificate caCert = cf.ReadCertificate(encoded);
                    caCerts.Add(caCert);
                }
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                // COM errors raised by System.DirectoryServices are reported as
                // FileNotFoundException, the same type a missing local trust directory raises. Any
                // other failure, including a certificate parse error, becomes
                // EbCertificateIOException.
                throw new FileNotFoundException(e.Message, e);
            }
            catch (FileNotFoundException)
            {
                // Rethrown unchanged so the generic handler below does not wrap it.
                throw;
            }
            catch (Exception e)
            {
                throw new EbCertificateIOException(e.Message, e);
            }

            return caCerts;

        }

        /**
         * 指定したURLからバイナリデータを取得する。
         * 
         * @param argCrlUrl      取得するバイナリデータのURL
         * @return byte[] 指定したURLから取得したバイナリデータ
         * @throws IOException
         */
        protected byte[] GetCrlFromUrl(string argCrlUrl)
        {
            logger.Info("CRL取得: " + argCrlUrl);

            GartenixWebClient wc = null;
            Stream stmReadGlobal = null;

            try
            {
                // GartenixWebClient.Timeout takes milliseconds while connectTimeout holds seconds.
                // For example, the default 90 becomes 90000.
                wc = new GartenixWebClient();
                //アクセスタイムアウトの設定（ミリ秒）
                wc.Timeout = connectTimeout * 1000;

                //ストリーム取得
                stmReadGlobal = wc.OpenRead(argCrlUrl);


                // Copies the response in chunks of at most 8192 bytes until Read returns 0, so the
                // whole CRL ends up in memory. For example, a 20000-byte CRL needs at least three
                // reads.
                byte[] data = new byte[8192];
                int len = 0;
                MemoryStream msDest = new MemoryStream();
                while ((len = stmReadGlobal.Read(data, 0, data.Length)) > 0)
                {
                    msDest.Write(data, 0, len);
                }

                return msDest.ToArray();
            }
            catch (System.Net.WebException e)
            {
                // Network errors from opening or reading the URL are wrapped in
                // EbCertificateIOException.
                throw new EbCertificateIOException(e.Message, e);
            }
            catch (IOException e)
            {
                // FileNotFoundException passes through with its own type so callers can tell it
                // apart from other I/O failures, which are wrapped.
                if (e is FileNotFoundException)
                {
                    throw e;
                }
                else
                {
                    throw new EbCertificateIOException(e.Message, e);
                }
            }
            finally
            {
                if (stmReadGlobal != null)
                {
                    // Errors from closing are swallowed so they cannot replace the returned bytes
                    // or an exception already on its way out.
                    try
                    {
                        stmReadGlobal.Close();
                    }
                    catch (Exception)
                    {
                        //stmReadGlobalのCloseに失敗しても、処理は継続させる。
                    }
                }
                if (wc != null)
                {
                    // The client is disposed after the stream it opened, on both the success and
                    // failure paths.
                    wc.Dispose();
                }
            }
        }

        /**
         * LDAPからCRLのバイナリデータを取得する。
         * 
         * @param argCRLDistPoint LDAP にチェーンして格納されている CRL を特定するためのインデックス
         * @return byte[] LDAPから取得したバイナリデータ
         * @throws IOException
         */
        protected byte[] GetCrlFromLdap(CrlDistPoint argCRLDistPoint)
        {
            GartenixLdapUtils ldapUtil = GartenixLdapUtils.GetInstance();

            try
            {
                // FileNotFoundException, raised when no distribution point yields a CRL, keeps its
                // type. Anything else, such as a directory error, becomes
                // EbCertificateIOException.
                return ldapUtil.GetCrlFromLdap(argCRLDistPoint);
            }
            catch (FileNotFoundException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new EbCertificateIOException(e);
            }
        }

        /**
         * CA証明書を格納する証明書ストアから、発行者と発行者鍵識別子に該当するCA証明書を取得する。
         * 
         * @param argIssuerX500Principal 発行者
         * @param argAuthorityKeyIdentifier
         *            発行者鍵識別子
         * @return X509Certificate 条件に合致するCA証明書
         * @throws CertStoreException
         */
        protected X509Certificate FindCaCertificate(X509Name argIssuerX500Principal, AuthorityKeyIdentifier argAuthorityKeyIdentifier)
        {
            // Both issuer name and key identifier are required. Each missing one logs its own
            // warning, and then null is returned without querying the store.
            bool resultPrecondition = true;
            if (argIssuerX500Principal == null)
            {
                logger.Warn("CA証明書検索条件に発行者名が指定されていません。");
                resultPrecondition = false;
            }
            if (argAuthorityKeyIdentifier == null)
            {
                logger.Warn("CA証明書検索条件に発行者鍵識別子が指定されていません。");
                resultPrecondition = false;
            }

            if (!resultPrecondition)
            {
                return null;
            }

            X509CertStoreSelector selector = new X509CertStoreSelector();
            // The issuer's authority key identifier becomes the subject key identifier the CA
            // certificate must carry. The selector therefore matches name and key id together,
            // which tells apart CA certificates that share one name but hold different keys.
            SubjectKeyIdentifier subjectKeyIdent = SubjectKeyIdentifier.GetInstance(new DerOctetString(argAuthorityKeyIdentifier.GetKeyIdentifier()));
            selector.Subject = argIssuerX500Principal;
            selector.SubjectKeyIdentifier = subjectKeyIdent.GetDerEncoded();
            if (logger.IsDebugEnabled)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("CA証明書検索条件 :");
                sb.Append('\n');

                sb.Append("Subject = " + selector.Subject.ToString());
                sb.Append('\n');
                sb.Append("SubjectKeyIdentifier = " + GartenixX509Utils.FormatKeyIdentifier(subjectKeyIdent.GetKeyIdentifier()));
                logger.Debug(sb.ToString());
            }

            // cert ends as the first self-signed match. If none is self-signed it ends as the last
            // match, and with no match it stays null. This gives a self-signed certificate
            // priority over others with the same name and key id.
            ICollection certs = certStore.GetMatches(selector);
            X509Certificate cert = null;

            //証明書ストアから取得した証明書から自己署名されている物を取得
            foreach (object x509Cert in certs)
            {
                cert = (X509Certificate)x509Cert;
                if (GartenixX509Utils.IsSelfSigned(cert))
                {
                    break;
                }
            }

            if (logger.IsDebugEnabled)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("CA証明書検索結果 :");
                if (cert == null)
                {
                    sb.Append(" null");
                }
                else
                {
                    sb.Append('\n');
                    sb.Append(GartenixX509Utils.FormatCertificateForLog(cert));
                }
                logger.Debug(sb.ToString());
            }
            return cert;
        }
    }
}
