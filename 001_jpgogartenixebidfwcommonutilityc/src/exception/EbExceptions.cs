/*
 * Exception types the crypto library throws, each keeping a message and, where given, the causing
 * exception as InnerException. Callers can catch by category. EbCertificateIOException derives
 * from IOException, and the two validity-period exceptions derive from CertificateException, so a
 * handler for the base type also receives them.
 */
using System;
using System.IO;

namespace jp.or.telredor.ebidfw.common.exception
{
	/// <summary>
	/// 証明書、CRLの取得に失敗した場合の例外
	/// </summary>
	public class EbCertificateIOException : IOException
	{
		/// <summary>
		/// Because the base is IOException, a catch for IOException also handles certificate and
		/// CRL fetch failures.
		/// </summary>
		public EbCertificateIOException(string message, Exception cause) : base(message, cause) { }
		/// <summary>
		/// Copies the cause's Message as its own message. cause must not be null, because it is
		/// dereferenced before the base constructor runs.
		/// </summary>
		public EbCertificateIOException(Exception cause) : base(cause.Message, cause) { }
	}

	/// <summary>
	/// PINが誤っている等、PKCS#12ファイルへのログインに失敗した場合の例外
	/// </summary>
	public class EbEncryptionLoginFailedException : Exception
	{
		/// <summary>
		/// The message and cause go unchanged to Exception.
		/// </summary>
		public EbEncryptionLoginFailedException(string message, Exception cause) : base(message, cause) { }
	}

	/// <summary>
	/// 証明書(PKCS#12)ファイルの読み込みに失敗した場合の例外
	/// </summary>
	public class EbEncryptionDeviceException : Exception
	{
		public EbEncryptionDeviceException(string message, Exception cause) : base(message, cause) { }
	}

	/// <summary>
	/// CRLのチェックで証明書が失効していると判定された場合の例外
	/// </summary>
	public class EbEncryptionCRLException : Exception
	{
		/// <summary>
		/// Has no inner exception, since a revocation found by the CRL check has no underlying
		/// error.
		/// </summary>
		public EbEncryptionCRLException(string message) : base(message) { }
	}

	/// <summary>
	/// 証明書が不正な場合の例外
	/// </summary>
	public class CertificateException : Exception
	{
		/// <summary>
		/// Takes a message only, for an invalid certificate found without a thrown cause.
		/// </summary>
		public CertificateException(string message) : base(message) { }
		/// <summary>
		/// Reuses the cause's message. The derived expiry types also build through this
		/// constructor.
		/// </summary>
		public CertificateException(Exception cause) : base(cause.Message, cause) { }
	}

	/// <summary>
	/// 証明書の有効期間が超過している場合の例外
	/// </summary>
	public class CertificateExpiredException : CertificateException
	{
		/// <summary>
		/// Derives from CertificateException, so a catch for that type also catches an expired
		/// certificate.
		/// </summary>
		public CertificateExpiredException(Exception cause) : base(cause) { }
	}

	/// <summary>
	/// 証明書の有効期間が開始されていない場合の例外
	/// </summary>
	public class CertificateNotYetValidException : CertificateException
	{
		public CertificateNotYetValidException(Exception cause) : base(cause) { }
	}

	/// <summary>
	/// 指定されたアルゴリズムが利用できない場合の例外
	/// </summary>
	public class NoSuchAlgorithmException : Exception
	{
		/// <summary>
		/// Message-only form, for when an algorithm name is simply not recognised.
		/// </summary>
		public NoSuchAlgorithmException(string message) : base(message) { }
		public NoSuchAlgorithmException(string message, Exception cause) : base(message, cause) { }
	}

	/// <summary>
	/// 鍵が不正な場合の例外
	/// </summary>
	public class InvalidKeyException : Exception
	{
		public InvalidKeyException(string message, Exception cause) : base(message, cause) { }
		/// <summary>
		/// Copies the cause's Message, like the other cause-only constructors in this file.
		/// </summary>
		public InvalidKeyException(Exception cause) : base(cause.Message, cause) { }
	}

	/// <summary>
	/// 暗号化するデータのブロックサイズが不正な場合の例外
	/// </summary>
	public class IllegalBlockSizeException : Exception
	{
		public IllegalBlockSizeException(string message, Exception cause) : base(message, cause) { }
	}

	/// <summary>
	/// 復号化したデータのパディングが不正な場合の例外
	/// </summary>
	public class BadPaddingException : Exception
	{
		public BadPaddingException(string message, Exception cause) : base(message, cause) { }
	}

	/// <summary>
	/// 署名の検証処理に失敗した場合の例外
	/// </summary>
	public class SignatureException : Exception
	{
		/// <summary>
		/// Only a cause-taking constructor exists, so the message always comes from the wrapped
		/// exception.
		/// </summary>
		public SignatureException(Exception cause) : base(cause.Message, cause) { }
	}
}
