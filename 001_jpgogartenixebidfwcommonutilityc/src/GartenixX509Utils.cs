/*
 * Reads X.509 extensions from BouncyCastle certificates and CRLs and formats them for logging.
 * Each reader takes the extension's octet string, parses the ASN.1 inside it, and returns null
 * when the extension is absent. The key identifier and distribution point readers also return
 * null, with a warning, when parsing fails. IsSelfSigned and FormatCertificateForLog build on the
 * key identifier readers. The static logger is fetched from GartenixResourceManager on first use
 * of this class, which runs that class's property loading and log setup.
 */
using log4net;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;
using System;
using System.Linq;
using System.Text;

namespace jp.go.gartenix.ebidfw.common.utility.crypto
{
	/// <summary>
	/// MIC証明書検証共通処理
	/// </summary>
	public partial class GartenixX509Utils 
	{
		/// <summary>
		/// クラス名
		/// </summary>
		private const string ClassName = "GartenixX509Utils";

		/// <summary>
		/// MIC資源マネージャの取得
		/// </summary>
		private static ILog logger = GartenixResourceManager.GetLogger();

		/// <summary>
		/// 鍵用途
		/// </summary>
		public enum KeyUsage
		{
			/// <summary>
			/// Each value equals the bit number in the X.509 KeyUsage extension. That is also the
			/// index in the bool array returned by GetKeyUsage, so callers cast a member to int to
			/// read its flag.
			/// </summary>
			digitalSignature = 0,
			nonRepudiation = 1,
			keyEncipherment = 2,
			dataEncipherment = 3,
			keyAgreement = 4,
			keyCertSign = 5,
			cRLSign = 6,
			encipherOnly = 7,
			decipherOnly = 8
		}

		/// <summary>
		/// 発行者鍵IDを取得する
		/// </summary>
		/// <param name="argX509Object">証明書</param>
		/// <returns>発行者鍵ID</returns>
		public static byte[] GetKeyIdentifierOfAuthority(IX509Extension argX509Object)
		{
			// A missing extension and an unparseable one both give null here, so callers cannot
			// tell them apart.
			AuthorityKeyIdentifier authority = GetAuthorityKeyIdentifier(argX509Object); 
			if (authority == null)
			{
				return null;
			}
			return authority.GetKeyIdentifier();	
		}

		/// <summary>
		/// 発行者鍵IDのAuthorityKeyIdentifierを取得する
		/// </summary>
		/// <param name="argX509Object">証明書</param>
		/// <returns>発行者鍵ID</returns>
		public static AuthorityKeyIdentifier GetAuthorityKeyIdentifier(IX509Extension argX509Object)
		{
			// GetExtensionValueで拡張を取得する
			DerOctetString keyIdentifier = (DerOctetString)argX509Object.GetExtensionValue(X509Extensions.AuthorityKeyIdentifier);
			if (keyIdentifier == null)
			{
				return null;
			}
			else
			{
				AuthorityKeyIdentifier result = null;
				try 
				{
					// GetExtensionValue returns the extension wrapped in an octet string. Its
					// contents are parsed again as the AuthorityKeyIdentifier SEQUENCE.
					result = AuthorityKeyIdentifier.GetInstance((Asn1Sequence)Asn1Object.FromByteArray(keyIdentifier.GetOctets()));
				}
				catch (Exception e)
				{
					// Parse and cast errors are logged at Warn level and mapped to null, so they
					// do not reach the caller.
					logger.Warn("AuthorityKeyIdentifierの変換で例外が発生しました。AuthorityKeyIdentifierが存在しないものとして扱います。", e);
					return null;
				}
				return result;
			}
		}

		/// <summary>
		/// 対象者鍵IDを取得する
		/// </summary>
		/// <param name="argX509Object">証明書</param>
		/// <returns>対象者鍵ID</returns>
		public static byte[] GetKeyIdentifierOfSubject(IX509Extension argX509Object)
		{
			// Returns the raw key identifier bytes, or null when the extension is missing or
			// malformed.
			SubjectKeyIdentifier subject = GetSubjectKeyIdentifier(argX509Object);
			if (subject == null)
			{
				return null;
			}
			return subject.GetKeyIdentifier();
		}

		/// <summary>
		/// 対象者鍵IDのSubjectKeyIdentifierを取得する
		/// </summary>
		/// <param name="argX509Object">証明書</param>
		/// <returns>対象者鍵ID</returns>
		public static SubjectKeyIdentifier GetSubjectKeyIdentifier(IX509Extension argX509Object)
		{
			// GetExtensionValueで拡張を取得する
			DerOctetString keyIdentifier = (DerOctetString)argX509Object.GetExtensionValue(X509Extensions.SubjectKeyIdentifier);
			if (keyIdentifier == null)
			{
				return null;
			}
			else
			{
				SubjectKeyIdentifier result = null;
				try 
				{
					// Unlike the authority identifier, the inner value here is a bare OCTET
					// STRING, so it is cast differently.
					result = SubjectKeyIdentifier.GetInstance((DerOctetString)Asn1Object.FromByteArray(keyIdentifier.GetOctets()));
				}
				catch (Exception e)
				{
					logger.Warn("SubjectKeyIdentifierの変換で例外が発生しました。SubjectKeyIdentifierが存在しないものとして扱います。", e);
					return null;
				}
				return result;
			}
		}

		/// <summary>
		/// ＣＡ証明書のKeyUsageを取得する
		/// </summary>
		/// <param name="argCertificate">証明書</param>
		/// <returns>ＣＡ証明書のKeyUsags</returns>
		public static bool[] GetCriticalKeyUsage(X509Certificate argCertificate)
		{
			// クリティカルな拡張を取得
			Org.BouncyCastle.Utilities.Collections.ISet CriticalSet = argCertificate.GetCriticalExtensionOids();
			// Null means the certificate has no critical extensions at all.
			if (CriticalSet == null)
			{
				return null;
			}
			// A KeyUsage extension that is present but not critical also gives null, and the
			// verifier then does not enforce it.
			if (!CriticalSet.Contains(X509Extensions.KeyUsage.Id))
			{
				return null;
			}
			// 拡張からKeyUsageを取得する
			return argCertificate.GetKeyUsage();
		}

		/// <summary>
		/// CRLDistributionPointsを取得する
		/// </summary>
		/// <param name="argCertificate">証明書</param>
		/// <returns>CRLDistributionPoints</returns>
		public static CrlDistPoint GetCRLDistPoint(X509Certificate argCertificate)
		{
			// GetExtensionValueで拡張を取得する
			DerOctetString crlDistributionPoints = (DerOctetString)argCertificate.GetExtensionValue(X509Extensions.CrlDistributionPoints);
			if (crlDistributionPoints == null)
			{
				return null;
			}
			else
			{
				CrlDistPoint result = null;
				try 
				{
					// Parsed the same way as the authority key identifier. A failure is logged and
					// treated as having no distribution points.
					result = CrlDistPoint.GetInstance((Asn1Sequence)Asn1Object.FromByteArray(crlDistributionPoints.GetOctets()));
				}
				catch (Exception e)
				{
					logger.Warn("CRLDistributionPointsの変換で例外が発生しました。CRLDistributionPointsが存在しないものとして扱います。", e);
					return null;
				}
				return result;
			}
		}

		/// <summary>
		/// AuthorityInfoAccessからOCSPレスポンダのURLを取得する
		/// </summary>
		/// <param name="argCertificate">証明書</param>
		/// <returns>最初のOCSPレスポンダのURL、無ければnull</returns>
		public static string GetOcspUrl(X509Certificate argCertificate)
		{
			// GetExtensionValueで拡張を取得する
			DerOctetString authorityInfoAccess = (DerOctetString)argCertificate.GetExtensionValue(X509Extensions.AuthorityInfoAccess);
			if (authorityInfoAccess == null)
			{
				return null;
			}
			// There is no catch here, so a malformed AuthorityInfoAccess extension throws to the
			// caller.
			AuthorityInformationAccess aia = AuthorityInformationAccess.GetInstance(Asn1Object.FromByteArray(authorityInfoAccess.GetOctets()));
			foreach (AccessDescription ad in aia.GetAccessDescriptions())
			{
				// Only an OCSP access method whose location is a URI counts, and the first match
				// wins. For example, an entry listing caIssuers and then OCSP returns the OCSP
				// URL.
				if (ad.AccessMethod.Equals(AccessDescription.IdADOcsp) && ad.AccessLocation.TagNo == GeneralName.UniformResourceIdentifier)
				{
					return DerIA5String.GetInstance(ad.AccessLocation.Name).GetString();
				}
			}
			return null;
		}

		/// <summary>
		/// 自己署名証明書であるか判定する
		/// </summary>
		/// <param name="argCertificate">証明書</param>
		/// <returns>true:自己署名証明書、false:非自己署名証明書</returns>
		public static bool IsSelfSigned(X509Certificate argCertificate)
		{
			// 発行者と対象者が異なる場合は自己署名証明書ではない
			if (argCertificate.SubjectDN.Equals(argCertificate.IssuerDN) == false)
			{
				// 自己署名証明書ではない
				return false;
			}

			// 対象者鍵IDが存在しない場合自己署名証明書ではない
			byte[] subjectKeyIdentifier = GartenixX509Utils.GetKeyIdentifierOfSubject(argCertificate);
			// Without a subject key identifier the certificate is never treated as self-signed,
			// even when the DNs match.
			if (subjectKeyIdentifier == null)
			{
				// 対象者鍵IDが見つからない場合は自己署名証明書でない
				return false;
			}

			// 発行者鍵IDがない場合は自己署名証明書である
			byte[] authorityKeyIdentifier = GartenixX509Utils.GetKeyIdentifierOfAuthority(argCertificate);
			// The decision uses only names and key identifiers; no signature is checked. Example
			// with subject equal to issuer and SKI 01:02: no AKI gives true, AKI 01:02 gives true,
			// and AKI 03:04 gives false.
			if (authorityKeyIdentifier == null)
			{
				return true;
			}
			// 発行者鍵ID=対象者鍵ID　であれば自己署名証明書である
			if (subjectKeyIdentifier.SequenceEqual(authorityKeyIdentifier))	
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// 証明書の情報をログに出力するための文字列を作成する
		/// </summary>
		/// <param name="argCertificate">検証対象証明書</param>
		/// <returns>証明書のログ用文字列（発行者, 対象者, 発行者鍵ID, 対象者鍵ID）</returns>
		public static StringBuilder FormatCertificateForLog(X509Certificate argCertificate)
		{
			// Lines are separated by '\n', and the last line has no trailing newline.
			StringBuilder sb = new StringBuilder();

			// 発行者と対象者が異なる場合は、証明書の発行者を出力する
			if (argCertificate.IssuerDN.Equals(argCertificate.SubjectDN) == false)
			{
				// The issuer line is left out when the issuer equals the subject.
				sb.Append("Issuer = " + argCertificate.IssuerDN);
				sb.Append('\n');
			}

			// 証明書の対象者を出力する
			sb.Append("Subject = " + argCertificate.SubjectDN);
			sb.Append('\n');

			// 非自己署名証明書の場合は、証明書の発行者鍵IDを出力する
			if (!IsSelfSigned(argCertificate))
			{
				// Omitted for self-signed certificates. Otherwise it prints "null" when there is
				// no authority key ID.
				sb.Append("AuthorityKeyIdentifier = " + FormatKeyIdentifier(GetKeyIdentifierOfAuthority(argCertificate)));
				sb.Append('\n');
			}

			// 証明書の対象者鍵IDを出力する
			sb.Append("SubjectKeyIdentifier = " + FormatKeyIdentifier(GetKeyIdentifierOfSubject(argCertificate)));
			
			return sb;
		}

		/// <summary>
		/// 鍵IDをログに出力するための文字列を作成する
		/// </summary>
		/// <param name="argKeyIdentifier">作成対象の鍵ID</param>
		/// <returns>ログ用文字列（XX:XX:XX）</returns>
		public static string FormatKeyIdentifier(byte[] argKeyIdentifier)
		{
			if (argKeyIdentifier == null)
			{
				return "null";
			}
			else
			{
				// BitConverter produces uppercase hex joined by hyphens, so {0x1A, 0x2B} becomes
				// "1A-2B" and then "1A:2B".
				return BitConverter.ToString(argKeyIdentifier).Replace("-", ":");
			}
		}

		/// <summary>
		/// 処理開始ログ出力（[INFO] ENTRY クラス名 メソッド名 拡張情報）
		/// </summary>
		/// <param name="className">クラス名</param>
		/// <param name="methodName">メソッド名</param>
		/// <param name="information">ログの拡張情報</param>
		public static void LogEntering(string className, string methodName, string information)
		{
			// Written at Info level, so these lines are dropped when log.level is set to Error.
			logger.InfoFormat("ENTRY {0} {1} {2}", className, methodName, information);
		}

		/// <summary>
		/// 処理終了ログ出力（[INFO] RETURN クラス名 メソッド名 拡張情報）
		/// </summary>
		/// <param name="className">クラス名</param>
		/// <param name="methodName">メソッド名</param>
		/// <param name="information">ログの拡張情報</param>
		public static void LogExiting(string className, string methodName, string information)
		{
			// Pairs with LogEntering; VerifyCert passes its result as lowercase text.
			logger.InfoFormat("RETURN {0} {1} {2}", className, methodName, information);
		}
	}
}
