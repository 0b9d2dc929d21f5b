using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Security.Cryptography.X509Certificates;

using log4net;

using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Math;

namespace jp.go.gartenix.ebidfw.common.utility.crypto
{
    /// <summary>
    /// MIC用LDAPユーティリティクラス（Bouncy Castle使用版）
    /// </summary>
    public class GartenixLdapUtils
    {
        /** 設定ファイルに記述した接続タイムアウト時間を特定するためのキー */
        private static readonly string KeyConnectTimeout = "ldap.connectTimeout";
        /** 設定ファイルに記述したデフォルトプロバイダURLを特定するためのキー */
        private static readonly string KeyDefaultProviderUrl = "ldap.providerUrl";
        /** 設定ファイルに記述したデバッグモードを表すキー */
        private static readonly string KeyDebug = "ldap.debug";
        /** CA証明書を取得する属性ID */
        private static readonly string PkiCaCa = "cACertificate;binary";
        /** 失効リストを取得する属性ID */
        private static readonly string PkiCaCrl = "certificateRevocationList;binary";

        /** 90秒を初期値とした接続タイムアウト時間（秒） */
        private int connectTimeout = 90;
        /** 常時「ldap://dir.gpki.go.jp」を初期値とした、GPKIリポジトリのプロバイダーURL文字列 */
        private String defaultProviderUrl = "ldap://dir.gpki.go.jp";
        /** 実装クラス名 */
        private static readonly string ClassName = "GartenixLdapUtils";
        /** Logger for logging. */
        private ILog logger = GartenixResourceManager.GetLogger();

        /**
         * GartenixLdapUtilsクラスのインスタンスを返す。
         * 
         * @return GartenixLdapUtilsクラスのインスタンス
         */
        public static GartenixLdapUtils GetInstance()
        {
            // No instance is shared. Each call runs Init again, so settings are applied per
            // instance.
            GartenixLdapUtils util = new GartenixLdapUtils();
            util.Init();

            return util;
        }

        /**
         * 指定したLDAPに格納されている、指定した発行者、発行者鍵識別子に合致するCA証明書を取得する。
         * 
         * @param argIssuerX500Principal
         *            CA証明書の発行者 (例)CN=test,O=asserss
         *            LDAP検索時は発行者のスペース区切りが と れている場合は、発行者名 スペース区切りが 
         *            証明書発行者名、ディレクトリパスの表記順と逆順になる点に注意。
         * @return CACertificates Collection of Certificate 見つからなければ 、 空のCollection
         * @throws IOException
         *             LDAP に接続できない場合
         * @throws CertificateException
         *             CRL　取得処理内で例外が発生した場合
         */
        public ICollection<byte[]> GetCaCertificatesFromLdap(X509Name argIssuerX500Principal)
        {
            string method = "GetCaCertificatesFromLdap(X509Name)";
            GartenixX509Utils.LogEntering(ClassName, method, argIssuerX500Principal.ToString());

            // The DN is reversed into RFC 2253 order for the directory path. For example, a name
            // C=JP, O=Org, CN=CA1 becomes CN=CA1,O=Org,C=JP. Only the CA certificate attribute is
            // requested, and it always comes from the configured server.
            Dictionary<string, PropertyValueCollection> response = GetAttributes(defaultProviderUrl, argIssuerX500Principal.ToString(true, X509Name.RFC2253Symbols), new string[] {
                             PkiCaCa
            });

            //CA証明書を返却
            ICollection<byte[]> caCertCandidates = new List<byte[]>();
            // A missing entry (empty dictionary) and an entry without the attribute both give an
            // empty result rather than an error. Each value is cast to byte[], one encoded
            // certificate per value.
            PropertyValueCollection pvcCa = response.ContainsKey(PkiCaCa) ? response[PkiCaCa] : null;
            if (pvcCa != null)
            {
                foreach (byte[] caCert in pvcCa)
                {
                    caCertCandidates.Add(caCert);
                }
            }

            GartenixX509Utils.LogExiting(ClassName, method, "Collection size = " + caCertCandidates.Count + "]");
            return caCertCandidates;
        }

        /**
         * 証明書のCRL配布点が示すLDAPのエントリから、CRLを取得する。
         * ディレクトリ名の配布点は設定ファイルのプロバイダURLで、ldap:// のURIの配布点はそのホストとDNで検索する。
         * 
         * @param argCRLDistPoint 検証対象証明書のCRL配布点
         * @return 最初に見つかったCRLのバイナリデータ
         * @throws FileNotFoundException CRL配布点が無い場合、もしくは、CRLが見つからない場合
         * @throws IOException LDAP に接続できない場合
         */
        public byte[] GetCrlFromLdap(CrlDistPoint argCRLDistPoint)
        {
            string method = "GetCrlFromLdap(CrlDistPoint)";
            GartenixX509Utils.LogEntering(ClassName, method, (argCRLDistPoint == null) ? "null" : argCRLDistPoint.ToString());

            // A null distribution point list is treated as empty, so control falls straight
            // through to the FileNotFoundException at the end.
            foreach (DistributionPoint dp in (argCRLDistPoint == null) ? new DistributionPoint[0] : argCRLDistPoint.GetDistributionPoints())
            {
                // Only full names are searched. Points without a name, or with a name relative to
                // the CRL issuer, are skipped.
                if (dp.DistributionPointName == null || dp.DistributionPointName.PointType != DistributionPointName.FullName)
                {
                    continue;
                }
                foreach (GeneralName gn in GeneralNames.GetInstance(dp.DistributionPointName.Name).GetNames())
                {
                    // Each general name starts from the configured server, and only a URI name
                    // replaces it.
                    string providerUrl = defaultProviderUrl;
                    string name = null;
                    if (gn.TagNo == GeneralName.DirectoryName)
                    {
                        // ディレクトリパスの表記順（逆順）に変換する
                        name = X509Name.GetInstance(gn.Name).ToString(true, X509Name.RFC2253Symbols);
                    }
                    else if (gn.TagNo == GeneralName.UniformResourceIdentifier)
                    {
                        providerUrl = DerIA5String.GetInstance(gn.Name).GetString();
                        // URIs with any scheme other than ldap are skipped. The prefix check
                        // ignores case.
                        if (!providerUrl.StartsWith("ldap://", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        // Percent escapes in the path are decoded, for example %20 becomes a
                        // space, and the leading slash is removed.
                        name = Uri.UnescapeDataString(new Uri(providerUrl).AbsolutePath.TrimStart('/'));
                    }
                    else
                    {
                        // Other general name types, such as DNS names or email addresses, are
                        // skipped.
                        continue;
                    }

                    // A directory failure here propagates and ends the whole search instead of
                    // moving on to the next name or distribution point.
                    Dictionary<string, PropertyValueCollection> response = GetAttributes(providerUrl, name, new string[] {
                             PkiCaCrl
                    });
                    PropertyValueCollection pvcCrl;
                    // The first entry with a non-empty CRL attribute wins. Its first value is
                    // returned, and later values, names and distribution points are not consulted.
                    if (response.TryGetValue(PkiCaCrl, out pvcCrl) && pvcCrl != null && pvcCrl.Count > 0)
                    {
                        byte[] crl = (byte[])pvcCrl[0];
                        GartenixX509Utils.LogExiting(ClassName, method, "byte[" + crl.Length + "]");
                        return crl;
                    }
                }
            }

            // Reached when no name in any distribution point produced a CRL. For a null argument
            // the concatenation appends nothing after the label.
            throw new FileNotFoundException("LDAPからCRLを取得できませんでした。CRL配布点 = " + argCRLDistPoint);
        }

        /**
         * 初期化処理
         * 
         * @throws IOException
         */
        private void Init()
        {
            //ResourceBundle
            util.ResourceBundle bundle = GartenixResourceManager.GetProperties();

            // Missing keys keep the defaults, 90 seconds and the built-in server URL. A
            // non-numeric timeout throws from int.Parse, which aborts GetInstance.
            string tmp = bundle.GetString(KeyConnectTimeout);
            if (tmp != null)
            {
                connectTimeout = int.Parse(tmp);
            }
            logger.Info("ldap.connectTimeout:" + connectTimeout);

            tmp = bundle.GetString(KeyDefaultProviderUrl);
            if (tmp != null)
            {
                defaultProviderUrl = tmp;
            }
            logger.Info("ldap.providerUrl : " + defaultProviderUrl);
        }

        /**
         *
         * 指定したLDAPクエリを発行し、属性を取得する。
         * 
         * @param providerUrl
         *            LDAPのURL
         * @param name
         *            クエリ対象° 例) "CN=Interm CA Cert,O=Digi Sign" 
         *            バックスラッシュでのエスケープは必要ない
         * @param attrIds
         *            属性ID
         * @return 属性IDと属性値のDictionary
         * @throws IOException
         *             LDAPに接続できない場合 or 指定したノードが存在しない場合
         */
        private Dictionary<string, PropertyValueCollection> GetAttributes(string argProviderUrl, string argName, string[] argAttrIds)
        {
            logger.Info("LDAP通信: " + argProviderUrl + ", " + argName + ", " + argAttrIds);

            Dictionary<string, PropertyValueCollection> response = new Dictionary<string, PropertyValueCollection>();

            DirectoryEntry root = null;
            DirectoryEntry entryFound = null;
            try
            {
                Uri uri = new Uri(argProviderUrl);

                //認証は行わない
                root = new DirectoryEntry(uri.Scheme.ToUpper() + "://" + uri.Authority + "/" + argName, "", "", AuthenticationTypes.None);

                //DirectoryEntry クラスで参照を追跡するために必要な ReferralChasing プロパティ を指定
                DirectorySearcher searcher = new DirectorySearcher(root)
                {
                    ReferralChasing = ReferralChasingOption.All,
                    ClientTimeout = System.TimeSpan.FromSeconds(connectTimeout)
                };
                // With no filter set, the searcher matches any object class in subtree scope, so
                // FindOne returns the first entry at or below the path. ClientTimeout caps the
                // wait at connectTimeout seconds.
                SearchResult results = searcher.FindOne();

                //取得できない場合は、空のDictionaryを返す。
                if (results == null)
                {
                    // No entry yields an empty dictionary, which both callers treat as not found.
                    return response;
                }
                else
                {
                    //検索結果のDNから値（バイナリー）をDictionaryにセットして返す。
                    entryFound = results.GetDirectoryEntry();
                    foreach (string attrid in argAttrIds)
                    {
                        // Every requested id gets a key even when the entry lacks the attribute,
                        // in which case its collection is empty. This is why callers iterate or
                        // check Count.
                        response.Add(attrid, entryFound.Properties[attrid]);
                    }
                }

            }
            finally
            {
                // Both entries are closed even when the search throws. Nothing is caught here, so
                // COM errors reach the caller.
                if (entryFound != null)
                {
                    entryFound.Close();
                }

                if (root != null)
                {
                    root.Close();
                }
            }

            return response;
        }
    }
}
