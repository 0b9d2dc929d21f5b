/*
 * Checks an X.509 certificate in three steps: its signature against the issuing CA certificate,
 * then the CRL's signature against the CRL issuer's certificate, then whether the CRL lists the
 * certificate. GartenixCertStore is built from the certificate and the CRL URL, and it supplies
 * both CA certificates and the CRL. GartenixX509Utils parses the extensions and writes the entry
 * and exit log lines. Failures are reported as exceptions, so a normal return from VerifyCert
 * always carries true.
 */
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;
using System;
using System.IO;
using log4net;
using jp.or.telredor.ebidfw.common.exception;

namespace jp.go.gartenix.ebidfw.common.utility.crypto
{
	/// <summary>
	/// 利用者設定ファイルに基づいて証明書の検証を行います。
	/// </summary>
	public class GartenixVerifyCert
	{
		/// <summary>
		/// クラス名
		/// </summary>
		private const string ClassName = "GartenixVerifyCert";

		/// <summary>
		/// ロガー
		/// </summary>
		private ILog logger;

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <exception cref="System.Exception">処理中に予期しない例外が発生した場合。</exception>
		public GartenixVerifyCert()
		{
			// プロパティ初期化
			Init();
		}
		
		/// <summary>
		/// プロパティを初期化します。
		/// </summary>
		protected void Init()
		{
			// ロガー定義取得
			logger = GartenixResourceManager.GetLogger();
		}

		/// <summary>
		///  証明書から失効情報（CRLまたはOCSP）を検索し、検証対象の証明書が失効していないことを確認するメソッドです。
		/// </summary>
		/// <param name="argCert">検証対象証明書</param>
		/// <param name="argUrlPoint">証明書失効リスト(CRL)配付ポイント</param>
		/// <returns>true</returns>
		/// <exception cref="System.Exception">処理中に予期しない例外が発生した場合。</exception>
		public bool VerifyCert(X509Certificate argCert, String argUrlPoint)
		{
			string methodName = "VerifyCert(byte[], string)";
			// argCert is used here, so a null certificate fails with NullReferenceException before
			// the store is built.
			GartenixX509Utils.LogEntering(ClassName, methodName, argCert.SubjectDN + ", " + argUrlPoint);
			
			// The store is created before any check because the issuer check and both CRL steps
			// read from it. The URL is passed on as given, even when it is null or blank.
			GartenixCertStore store = GartenixCertStore.GetInstance(argCert, argUrlPoint);
			VerifyIssuer(argCert, store);

			// OCSP is tried only when no CRL URL is supplied and the certificate names an OCSP
			// responder. In every other case control goes straight to the CRL path.
			if (argUrlPoint == null || argUrlPoint.Trim().Length == 0)
			{
				// CRLのurlの設定がない場合
				// AuthorityInfoAccessからOCSP_URLを取得する
				if (GartenixX509Utils.GetOcspUrl(argCert) != null)
				{
					// OCSPで失効情報を検索する（検証できなかった場合は、CRLで検証する）
					bool result = VerifyRevocationOcsp(argCert);
					// VerifyRevocationOcsp returns false, so this early return is skipped and the
					// CRL path below runs as the fallback.
					if (result)
					{
						GartenixX509Utils.LogExiting(ClassName, methodName, result.ToString().ToLower());
						return result;
					}
				}
			}

			// CRLによる失効検証
			X509Crl crl = store.GetCrl();
			// The CRL's own signature and issuer key usage are checked before the CRL is used to
			// decide revocation.
			VerifyCrlIssuer(crl, store);
			VerifyRevocation(argCert, crl);

			GartenixX509Utils.LogExiting(ClassName, methodName, "true");
			// Reached only when every step above has returned without throwing.
			return true;
		}

		/// <summary>
		/// 取得した証明書の発行者と利用者設定の信頼されたCA証明書を比較し、発行者があることを確認するメソッドです。
		/// </summary>
		/// <param name="argCert">証明書</param>
		/// <param name="argCertStore">証明書格納</param>
		/// <exception cref="System.Exception">処理中に予期しない例外が発生した場合。</exception>
		protected void VerifyIssuer(X509Certificate argCert, GartenixCertStore argCertStore)
		{
			// CA証明書
			X509Certificate caCertificate = null;

			try
			{
				// Store failures are rewrapped as CertificateException, so callers see one
				// exception type for lookup errors. A null result is handled separately below.
				caCertificate = argCertStore.GetEeIssuerCertificate();
			}
			catch (Exception e)
			{
				throw new CertificateException(e);
			}
			
			// <<取得したCA証明書 NUllチェック>>
			if (caCertificate == null)
			{
				// A missing issuer certificate is reported as FileNotFoundException with the
				// issuer DN and the formatted authority key ID. The ID prints as "null" when the
				// extension is absent.
				throw new FileNotFoundException("証明書を発行したCA証明書が見つかりません。" +
					"Issuer = " + argCert.IssuerDN + ", " +
					"AuthorityKeyIdentifier = " + GartenixX509Utils.FormatKeyIdentifier(GartenixX509Utils.GetKeyIdentifierOfAuthority(argCert)));
			}

			// 重要な鍵用途を取得する
			bool[] criticalKeyUsage = GartenixX509Utils.GetCriticalKeyUsage(caCertificate);

			// <<鍵用途のcriticalの存在チェック>>
			if (criticalKeyUsage == null)
			{
				// When KeyUsage is not critical, keyCertSign is not required and the method goes
				// on to the signature check.
				if (logger.IsDebugEnabled)
				{
					logger.Debug("証明書を発行したCA証明書の鍵用途は、criticalではありません。");
				}
				
			}
			else
			{
				// keyCertSignが設定されているか
				if (!criticalKeyUsage[(int)GartenixX509Utils.KeyUsage.keyCertSign])
				{
					// The KeyUsage enum value 5 indexes the keyCertSign bit.
					throw new CertificateException("証明書を発行したCA証明書の鍵用途に、keyCertSignが設定されていません。");
				}

				if (logger.IsDebugEnabled)
				{
					logger.Debug("証明書を発行したCA証明書の鍵用途に、keyCertSignが設定されています。");
				}
			}

			// <<検証対象証明書の署名チェック>>
			argCert.Verify(caCertificate.GetPublicKey());

			// Logged only after Verify returns, because Verify throws when the signature does not
			// match the CA public key.
			if (logger.IsDebugEnabled)
			{
				logger.Debug("証明書は信頼するCA証明書で署名されています。");
			}
		}

		/// <summary>
		/// OCSPレスポンダによる証明書の失効検証を行います。
		/// OCSPによる失効検証は行わないため、常にfalse（検証できない）を返します。
		/// </summary>
		/// <param name="argCert">検証対象の証明書</param>
		/// <returns>false</returns>
		protected bool VerifyRevocationOcsp(X509Certificate argCert)
		{
			// Always reports that OCSP could not decide, which leaves revocation to the CRL.
			return false;
		}

		/// <summary>
		/// CRLとCRLのIssuerの証明書で、署名を検証する。
		/// </summary>
		/// <param name="argCrl">CRL</param>
		/// <param name="argCertStore">証明書格納</param>
		/// <exception cref="System.Exception">処理中に予期しない例外が発生した場合。</exception>
		protected void VerifyCrlIssuer(X509Crl argCrl, GartenixCertStore argCertStore)
		{
			// CA証明書
			X509Certificate caCertificate = null;

			try
			{
				// The wrapping is the same as in VerifyIssuer, but this asks for the certificate
				// that signed the CRL.
				caCertificate = argCertStore.GetCrlIssuerCertificate();
			}
			catch (Exception e)
			{
				throw new CertificateException(e);
			}
			
			// <<取得したCA証明書 NUllチェック>>
			if (caCertificate == null)
			{
				throw new FileNotFoundException("CRLを発行したCA証明書が見つかりません。" +
					"Issuer = " + argCrl.IssuerDN + ", " +
					"AuthorityKeyIdentifier = " + GartenixX509Utils.FormatKeyIdentifier(GartenixX509Utils.GetKeyIdentifierOfAuthority(argCrl)));
			}

			// 重要な鍵用途を取得する
			bool[] criticalKeyUsage = GartenixX509Utils.GetCriticalKeyUsage(caCertificate);

			// <<鍵用途のcriticalの存在チェック>>
			if (criticalKeyUsage == null)
			{
				if (logger.IsDebugEnabled)
				{
					logger.Debug("CRLを発行したCA証明書の鍵用途は、criticalではありません。");
				}
				
			}
			else
			{
				// cRLSignが設定されているか
				if (!criticalKeyUsage[(int)GartenixX509Utils.KeyUsage.cRLSign])
				{
					// When KeyUsage is critical, the CRL issuer must have cRLSign (bit 6) set.
					throw new CertificateException("CRLを発行したCA証明書の鍵用途に、cRLSignが設定されていません。");
				}

				if (logger.IsDebugEnabled)
				{
					logger.Debug("CRLを発行したCA証明書の鍵用途に、cRLSignが設定されています。");
				}
			}

			// <<CRLの署名チェック>>
			argCrl.Verify(caCertificate.GetPublicKey());

			if (logger.IsDebugEnabled)
			{
				logger.Debug("CRLは信頼するCA証明書で署名されています。");
			}
		}

		/// <summary>
		/// CRLのチェックを行います。
		/// </summary>
		/// <param name="argCert">検証対象の証明書</param>
		/// <param name="argCrl">CRL</param>
		/// <exception cref="EbEncryptionCRLException">証明書失効リスト(CRL)のチェックで証明書が失効したと判定された場合。</exception>
		/// <exception cref="System.Exception">処理中に予期しない例外が発生した場合。</exception>
		protected void VerifyRevocation(X509Certificate argCert, X509Crl argCrl)
		{
			// A certificate that the CRL does not list passes and reaches the debug log below.
			if (argCrl.IsRevoked(argCert))
			{
				X509CrlEntry entry = argCrl.GetRevokedCertificate(argCert.SerialNumber);
				String s = null;
				// If no entry is found by serial number, the message leaves out the revocation
				// date.
				if (entry == null)
				{
					s = "証明書は失効しています。";
				}
				else
				{
					s = "証明書は " + entry.RevocationDate + " に失効しました。";
				}
				// Revocation is reported only through this exception, since the method returns
				// nothing.
				throw new EbEncryptionCRLException(s);
			}

			if (logger.IsDebugEnabled)
			{
				logger.Debug("証明書は有効です。");
			}
		}

	}
}
