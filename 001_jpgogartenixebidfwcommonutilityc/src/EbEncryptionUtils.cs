namespace jp.or.telredor.ebidfw.common.utility.crypto
{
	/// <summary>
	/// 暗号通信処理ライブラリのインタフェース。ホストプログラムはこのインタフェースを通して実装クラスを呼び出す。
	/// </summary>
	public interface EbEncryptionUtils
	{
		/// <summary>証明書を取得する。</summary>
		byte[] GetCertificate(string argPin, int argSlot);

		/// <summary>電子署名を行う。</summary>
		byte[] Sign(byte[] argData, string argPin, int argSlot, string argAlgorithm);

		/// <summary>暗号化を行う。</summary>
		byte[] Encrypt(byte[] argDataBytes, byte[] argKey, byte[] argIV, string argAlgorithm);

		/// <summary>復号化を行う。</summary>
		byte[] Decrypt(byte[] argEncryptedBytes, byte[] argKey, byte[] argIV, string argAlgorithm);

		/// <summary>ハッシュコードを取得する。</summary>
		byte[] GetDigest(byte[] argDataBytes, string argAlgorithm);

		/// <summary>共通鍵を生成する。</summary>
		byte[] GetSymmetricKey(string argAlgorithm);

		/// <summary>鍵サイズを指定して共通鍵を生成する。</summary>
		byte[] GetSymmetricKey(string argAlgorithm, int argKeySize);

		/// <summary>バージョンを取得する。</summary>
		int GetVersion();

		/// <summary>電子署名を検証する。</summary>
		bool Verify(byte[] argDataBytes, byte[] argSignedBytes, string argAlgorithm, byte[] argSenderCert);

		/// <summary>証明書の検証を実行する。</summary>
		bool VerifyCert(byte[] argCert, string argUrlPoint);
	}
}
