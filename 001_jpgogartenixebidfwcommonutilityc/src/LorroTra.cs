/*
 * Implements the framework's encryption utility contract with BouncyCastle and .NET cryptography.
 * Keys and certificates come from a PKCS#12 file named in configuration and opened with the
 * caller's PIN. GetCertificate and Sign load that file through LoadKeyStore and GetP12FileName,
 * then use the first alias holding a private key. Encrypt and Decrypt accept only AES and run it
 * in CBC mode with PKCS#5 padding, while GetDigest, GetSymmetricKey and Verify wrap hashing, key
 * generation and signature checks. VerifyCert checks a certificate's validity period and passes it
 * on to GartenixVerifyCert. Library exceptions are mapped to the framework's exception types.
 */
using System;
using System.IO;
using System.Collections;
using System.Text;
using System.Security.Cryptography;

using log4net;

using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Security.Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Pkcs;

using jp.or.telredor.ebidfw.common.exception;

namespace jp.go.gartenix.ebidfw.common.utility.crypto
{
    /**
     * Bouncy Castleの各処理をラップ・委譲することで、
     * 既存の暗号通信処理ライブラリと同一の処理を行う
     */
    public class LorroTra : jp.or.telredor.ebidfw.common.utility.crypto.EbEncryptionUtils
    {
        /** RSA/ECB/PKCS#1暗号化アルゴリズム */
        private static readonly string RsaPKCS1 = "RSA//PKCS1Padding";
        /** DES-EDE3/ECB/PKCS#5暗号化アルゴリズム */
        private static readonly string DesEde3EcbPKCS5 = "DESede/ECB/PKCS5Padding";
        /** CBCアルゴリズム */
        private static readonly string AesCbcPKCS5 = "AES/CBC/PKCS5Padding";
        /** DES-EDE3アルゴリズム */
        private static readonly string AlgorithmDesEde3 = "DESede3";
        /** AESアルゴリズム */
        private static readonly string AlgorithmAes = "AES";
        /** SHA1アルゴリズム生成用シード */
        private static readonly string AlgorithmSha1Prng = "SHA1PRNG";
        /** 乱数生成用シードの長さ */
        private static readonly int RandomSeedSize = 20;
        /** 証明書(PKCS#12)ファイル名を特定するためのキー */
        private static readonly string KeyP12FileName = "P12FileName";
        /** 実装クラス名 */
        private static readonly string ClassName = "LorroTra";

        // Logger for logging.
        private ILog logger = GartenixResourceManager.GetLogger();

        /**
         * 証明書を取得する。
         * 
         * @param argPin ICカード PIN
         * @param argSlot スロットまたはウィンドウハンドル
         * @return 取得した証明書を格納したバイト列
         */
        public byte[] GetCertificate(string argPin, int argSlot)
        {
            string method = "GetCertificate(string, int)";
            GartenixX509Utils.LogEntering(ClassName, method, "***, " + argSlot);

            Pkcs12Store store = null;
            try
            {
                // Login failures (wrong PIN, bad file format or a missing file) keep their type.
                // Any other load error, such as a missing file-name setting, becomes
                // EbEncryptionDeviceException.
                store = LoadKeyStore(argPin);
            }
            catch (EbEncryptionLoginFailedException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new EbEncryptionDeviceException("証明書(PKCS#12)ファイルの読み込みに失敗しました。", e);
            }

            try
            {
                // Returns the encoded certificate of the first alias that has a private key,
                // skipping certificate-only aliases. If no alias has a key, the loop ends and the
                // CertificateException below is thrown.
                IEnumerator aliases = store.Aliases.GetEnumerator();
                while (aliases.MoveNext())
                {
                    string alias = (string)aliases.Current;
                    if (!store.IsKeyEntry(alias))
                        continue;

                    X509Certificate cert = store.GetCertificate(alias).Certificate;
                    GartenixX509Utils.LogExiting(ClassName, method, cert.SubjectDN.ToString());
                    return cert.GetEncoded();
                }
            }
            catch (Exception e)
            {
                // Errors while walking aliases or reading the certificate are reported as device
                // errors.
                throw new EbEncryptionDeviceException("PKCS#12ファイルの読み込みに失敗しました。", e);

            }
            //ここまでコードが流れてきた場合は、秘密鍵がPKCS#12ファイルに含まれていなかった。
            throw new jp.or.telredor.ebidfw.common.exception.CertificateException("PKCS#12ファイルに秘密鍵が含まれていません。");
        }

        /**
         * 電子署名を行う。
         * 
         * @param argData データ
         * @param argPin ICカード PIN
         * @param argSlot スロットまたはウィンドウハンドル
         * @param argAlgorithm アルゴリズム名　例）"SHA256WITHRSA"
         * @return 取得した電子署名を格納したバイト列
         */
        public byte[] Sign(byte[] argData, string argPin, int argSlot, String argAlgorithm)
        {
            string method = "Sign(byte[], string, int, string)";
            GartenixX509Utils.LogEntering(ClassName, method, "byte[" + argData.Length + "], ***, " + argSlot + ", " + argAlgorithm);

            Pkcs12Store store = null;
            try
            {
                store = LoadKeyStore(argPin);
            }
            catch (EbEncryptionLoginFailedException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new EbEncryptionDeviceException("証明書(PKCS#12)ファイルの読み込みに失敗しました。", e);
            }

            AsymmetricKeyEntry keyEntry = null;

            try
            {
                // The first key entry is used. In a file with several keys, the signature comes
                // from whichever alias the store enumerates first.
                IEnumerator aliases = store.Aliases.GetEnumerator();
                while (aliases.MoveNext())
                {
                    string alias = (string)aliases.Current;
                    if (store.IsKeyEntry(alias))
                    {
                        keyEntry = store.GetKey(alias);
                        break;
                    }
                }
                if (keyEntry == null)
                {
                    throw new EbEncryptionDeviceException("PKCS#12ファイルに秘密鍵が含まれていません。", null);
                }
            }
            catch (Exception e)
            {
                throw new EbEncryptionDeviceException("PKCS#12ファイルの読み込みに失敗しました。", e);

            }

            // The name selects digest and key scheme together; for example, SHA256WITHRSA hashes
            // with SHA-256 and signs with RSA. An unknown name throws from SignerUtilities without
            // being wrapped.
            ISigner signer = SignerUtilities.GetSigner(argAlgorithm);
            signer.Init(true, keyEntry.Key);
            signer.BlockUpdate(argData, 0, argData.Length);

            return signer.GenerateSignature();
        }

        /**
         * 暗号化を行う。
         * @param argDataBytes データ
         * @param argKey      公開鍵
         * @param argIV       初期化ベクター
         * @param argAlgorithm アルゴリズム名　例）"RSA"
         * @return 暗号化されたバイト列
         */
        public byte[] Encrypt(byte[] argDataBytes, byte[] argKey, byte[] argIV, string argAlgorithm)
        {
            string method = "Encrypt(byte[], byte[], byte[], string)";
            string iv = (argIV == null) ? "null" : "byte[" + argIV.Length + "]";
            GartenixX509Utils.LogEntering(ClassName, method, "byte[" + argDataBytes.Length + "], byte[" + argKey.Length + "], " + iv + ", " + argAlgorithm);
            logger.Debug("共通鍵または公開鍵 : byte[" + argKey.Length + "]");

            // The name must be exactly AES, with case mattering. Mode and padding are fixed and
            // are not taken from argAlgorithm.
            if (!argAlgorithm.Equals("AES"))
            {
                throw new jp.or.telredor.ebidfw.common.exception.NoSuchAlgorithmException("アルゴリズム名が不正です。" + argAlgorithm);
            }

            byte[] retBytes = null;

            IBufferedCipher cipher = null;

            try
            {
                // The key length picks the AES variant: 16, 24 or 32 bytes. argIV must be 16
                // bytes. Any other length fails during Init and is reported as
                // InvalidKeyException.
                cipher = CipherUtilities.GetCipher(AesCbcPKCS5);
                ParametersWithIV parameterIV = new ParametersWithIV(new KeyParameter(argKey), argIV);
                cipher.Init(true, parameterIV);
            }
            catch (Exception e)
            {
                throw new jp.or.telredor.ebidfw.common.exception.InvalidKeyException(AesCbcPKCS5, e);
            }

            try
            {
                // PKCS#5 padding always adds 1 to 16 bytes. The output is the input rounded up to
                // the next multiple of 16, so 20 bytes give 32 and exactly 16 bytes also give 32.
                retBytes = cipher.DoFinal(argDataBytes);
            }
            catch (Exception e)
            {
                throw new jp.or.telredor.ebidfw.common.exception.IllegalBlockSizeException(argAlgorithm, e);
            }

            GartenixX509Utils.LogExiting(ClassName, method, "byte[" + retBytes.Length + "]");
            return retBytes;
        }

        /**
         * 復号化を行う。
         * @param argEncryptedBytes 暗号化されたデータ
         * @param argKey 秘密鍵
         * @param argIV       初期化ベクター
         * @param argAlgorithm アルゴリズム名　例）"RSA"
         * @return 復号化されたバイト列
         */
        public byte[] Decrypt(byte[] argEncryptedBytes, byte[] argKey, byte[] argIV, string argAlgorithm)
        {
            string method = "Decrypt(byte[], byte[], string)";
            GartenixX509Utils.LogEntering(ClassName, method, "byte[" + argEncryptedBytes.Length + "], byte[" + argKey.Length + "], " + argAlgorithm);
            logger.Debug("共通鍵または公開鍵 : byte[" + argKey.Length + "]");

            if (!argAlgorithm.Equals("AES"))
            {
                throw new jp.or.telredor.ebidfw.common.exception.NoSuchAlgorithmException("アルゴリズム名が不正です。" + argAlgorithm);
            }

            byte[] retBytes = null;

            IBufferedCipher cipher = null;

            try
            {
                cipher = CipherUtilities.GetCipher(AesCbcPKCS5);
                ParametersWithIV parameterIV = new ParametersWithIV(new KeyParameter(argKey), argIV);
                // The same mode, key and IV rules as Encrypt apply, with the cipher set to
                // decrypt.
                cipher.Init(false, parameterIV);
            }
            catch (Exception e)
            {
                throw new jp.or.telredor.ebidfw.common.exception.InvalidKeyException(argAlgorithm, e);
            }

            try
            {
                // Input must be a whole number of 16-byte blocks ending in valid padding; for
                // example, 32 bytes made from a 20-byte input come back as 20. A wrong key or IV
                // typically fails here and is reported as BadPaddingException.
                retBytes = cipher.DoFinal(argEncryptedBytes);
            }
            catch (Exception e)
            {
                throw new jp.or.telredor.ebidfw.common.exception.BadPaddingException(argAlgorithm, e);
            }

            GartenixX509Utils.LogExiting(ClassName, method, "byte[" + retBytes.Length + "]");
            return retBytes;
        }

        /**
         * ハッシュコードを取得する。
         * @param argDataBytes  データ
         * @param argAlgorithm アルゴリズム名 例）"SHA256"
         * @return ハッシュコード
         */
        public byte[] GetDigest(byte[] argDataBytes, string argAlgorithm)
        {
            string method = "GetDigest(byte[], string)";
            GartenixX509Utils.LogEntering(ClassName, method, "byte[" + argDataBytes.Length + "], " + argAlgorithm);

            byte[] bytes = null;
            try
            {
                // HashAlgorithm.Create resolves .NET names such as SHA256, which gives a 32-byte
                // result. An unknown name returns null, and the resulting NullReferenceException
                // is reported as NoSuchAlgorithmException.
                bytes = HashAlgorithm.Create(argAlgorithm).ComputeHash(argDataBytes);
            }
            catch (Exception e)
            {
                throw new jp.or.telredor.ebidfw.common.exception.NoSuchAlgorithmException(argAlgorithm, e);
            }
            GartenixX509Utils.LogExiting(ClassName, method, "byte[" + bytes.Length + "]");
            return bytes;
        }

        /**
         * 共通鍵を生成する。
         * @param argAlgorithm 鍵を生成するために使用するアルゴリズム名、HA256など
         * @return 生成した共通鍵を格納したバイト列
         */
        public byte[] GetSymmetricKey(String argAlgorithm)
        {
            string method = "GetSymmetricKey(string)";
            GartenixX509Utils.LogEntering(ClassName, method, argAlgorithm);

            byte[] bytes = null;
            try
            {
                // A size of 0 asks the generator for its default strength. Exceptions pass through
                // unchanged.
                bytes = GetSymmetricKey(argAlgorithm, 0);
            }
            catch (Exception)
            {
                throw;
            }

            GartenixX509Utils.LogExiting(ClassName, method, string.Empty);

            return bytes;
        }

        /**
         * 共通鍵を生成する。
         * @param argAlgorithm 鍵を生成するために使用するアルゴリズム名、HA256など
         * @param argKeySize 生成する鍵サイズ
         * @return 生成した共通鍵を格納したバイト列
         */
        public byte[] GetSymmetricKey(string argAlgorithm, int argKeySize)
        {
            string method = "GetSymmetricKey(string, int)";
            GartenixX509Utils.LogEntering(ClassName, method, argAlgorithm + ", " + argKeySize);

            // Only DES-EDE3 and AES are renamed; any other name goes to GeneratorUtilities as
            // given.
            string algorithm = argAlgorithm;

            //アルゴリズム名を鍵生成用の名称に変換する。
            if (algorithm.Equals("DES-EDE3"))
            {
                algorithm = AlgorithmDesEde3;
            }
            else if (algorithm.Equals("AES"))
            {
                algorithm = AlgorithmAes;
            }

            CipherKeyGenerator kg = null;
            KeyGenerationParameters keyGenParam = null;
            byte[] bytes = null;
            try
            {
                // Any failure in lookup, seeding or generation, such as an unknown name or an
                // unsupported size, is reported as NoSuchAlgorithmException with the caller's
                // original name.
                kg = GeneratorUtilities.GetKeyGenerator(algorithm);
                int ks = 0;
                // argKeySize is in bits, and 0 selects the generator default. For example, 256
                // yields a 32-byte key.
                if (argKeySize == 0)
                {
                    ks = kg.DefaultStrength;
                }
                else
                {
                    ks = argKeySize;
                }
                // The random source is seeded with 20 bytes from its own GenerateSeed before the
                // generator uses it.
                SecureRandom random = SecureRandom.GetInstance(AlgorithmSha1Prng);
                random.SetSeed(random.GenerateSeed(RandomSeedSize));
                keyGenParam = new KeyGenerationParameters(random, ks);
                kg.Init(keyGenParam);
                bytes = kg.GenerateKey();
            }
            catch (Exception e)
            {
                throw new jp.or.telredor.ebidfw.common.exception.NoSuchAlgorithmException(argAlgorithm, e);
            }
            GartenixX509Utils.LogExiting(ClassName, method, algorithm);

            return bytes;
        }

        /**
         * バージョンを取得する。
         * 
         * @return バージョン
         */
        public int GetVersion()
        {
            return 90003;
        }

        /**
         * 署名につかう SignatureオブジェクトのverifyString()メソッドと同じ。
         * 
         * @param argDataBytes     検証付きの付けるデータ文字列
         * @param argSignedBytes   署名付きデータ文字列、Signature
         * @param argAlgorithm    利用する署名アルゴリズム、 MD5withRSA、 SHA1withRSA 、 SHA256withRSA 、 MD2withRSA など
         * @param argSenderCert   送信者証明書
         * @return boolean  検証結果、 true の場合は検証成功
         * @throws jp.or.telredor.ebidfw.common.exception.EbEncryptionDeviceException 
         */
        public bool Verify(byte[] argDataBytes, byte[] argSignedBytes, string argAlgorithm, byte[] argSenderCert)
        {
            string method = "Verify(byte[], byte[], string, byte[])";
            GartenixX509Utils.LogEntering(ClassName, method, "byte[" + argDataBytes.Length + "], byte[" + argSignedBytes.Length + "], " + argAlgorithm + ", byte[" + argSenderCert.Length + "]");

            bool verifyResult = false;

            ISigner signer = null;
            try
            {
                // An unknown algorithm name is reported as NoSuchAlgorithmException before the
                // certificate is read.
                signer = SignerUtilities.GetSigner(argAlgorithm);
            }
            catch (Exception e)
            {
                throw new jp.or.telredor.ebidfw.common.exception.NoSuchAlgorithmException(argAlgorithm, e);
            }

            try
            {
                // argSenderCert holds the encoded sender certificate, and its public key checks
                // the signature. Parse or key-type errors become InvalidKeyException.
                X509Certificate cert = new X509CertificateParser().ReadCertificate(argSenderCert);
                signer.Init(false, cert.GetPublicKey());
                signer.BlockUpdate(argDataBytes, 0, argDataBytes.Length);
            }
            catch (Exception e)
            {
                throw new jp.or.telredor.ebidfw.common.exception.InvalidKeyException(e);
            }

            try
            {
                // A mismatched signature returns false rather than throwing. Only an exception
                // raised inside the check becomes SignatureException.
                verifyResult = signer.VerifySignature(argSignedBytes);
            }
            catch (Exception e)
            {
                throw new jp.or.telredor.ebidfw.common.exception.SignatureException(e);
            }

            GartenixX509Utils.LogExiting(ClassName, method, verifyResult.ToString());

            return verifyResult;
        }

        /**
         * 証明書の検証を実行する。
         * 
         * 有効期間のチェック、証明書チェーンの初期化、証明書チェーンの検証、証明書パスの検証を行う。
         * 
         * @param argCert 検証対象の証明書 
         * @param argUrlPoint 失効リストサーバURL
         * @return true:検証成功 false:検証失敗
         * @throws IOException 
         * @throws jp.or.telredor.ebidfw.common.exception.EbEncryptionDeviceException 
         */
        public bool VerifyCert(byte[] argCert, string argUrlPoint)
        {
            string method = "VerifyCert(byte[], string)";
            GartenixX509Utils.LogEntering(ClassName, method, "byte[" + argCert.Length + "], " + argUrlPoint);

            if (logger.IsDebugEnabled)
            {
                // The hex dump is built only at debug level. For example, bytes 0x30 0x82 log as
                // 3082.
                logger.Debug("検証対象の証明書 :\n" + BitConverter.ToString(argCert).Replace("-", ""));
            }

            X509Certificate cert = null;
            try
            {
                // CheckValidity compares the certificate's period with the current time and throws
                // when the certificate falls outside it.
                cert = new X509Certificate(X509CertificateStructure.GetInstance(argCert));
                logger.Debug("検証対象の証明書 :\n" + cert.ToString());

                //有効期間が超過している場合は、CertificateExpiredExceptionが発生する。
                cert.CheckValidity();
            }
            catch (Org.BouncyCastle.Security.Certificates.CertificateExpiredException e)
            {
                // The two validity failures keep distinct framework types. Any other parse or
                // check error becomes a generic CertificateException, so GartenixVerifyCert is
                // only called with a parsed, currently valid certificate.
                throw new jp.or.telredor.ebidfw.common.exception.CertificateExpiredException(e);
            }
            catch (Org.BouncyCastle.Security.Certificates.CertificateNotYetValidException e)
            {
                throw new jp.or.telredor.ebidfw.common.exception.CertificateNotYetValidException(e);
            }
            catch(Exception e)
            {
                throw new jp.or.telredor.ebidfw.common.exception.CertificateException(e);
            }

            bool verifyResult = false;
            GartenixVerifyCert verifier = new GartenixVerifyCert();
            // Chain and revocation checks are left to GartenixVerifyCert; this method only parses
            // and checks the validity period.
            verifyResult = verifier.VerifyCert(cert, argUrlPoint);

            GartenixX509Utils.LogExiting(ClassName, method, verifyResult.ToString());

            return verifyResult;
        }

        /**
         * 証明書を格納した証明書(PKCS#12)ファイルから、KeyStoreインスタンスを作成する。
         * @return KeyStoreインスタンス
         * @throws EbEncryptionLoginFailedException
         */
        private Pkcs12Store LoadKeyStore(string argPin)
        {
            try
            {
                // Read-only with shared read access. The stream is closed as soon as the store is
                // built, because the Pkcs12Store constructor reads the whole file.
                using (FileStream f = new FileStream(GetP12FileName(), FileMode.Open, FileAccess.Read, FileShare.Read))
                    return new Pkcs12Store(f, argPin.ToCharArray());
            }
            catch (IOException e)
            {
                // Every IOException maps to a login failure, including FileNotFoundException for a
                // missing file, since it derives from IOException. A null PIN instead throws from
                // ToCharArray.
                throw new EbEncryptionLoginFailedException("PINが誤っているか、PKCS#12ファイルの形式が誤っています。", e);
            }
        }

        /**
         * 設定ファイルから、証明書(PKCS#12)ファイル名を返す。
         * @return 証明書(PKCS#12)ファイル名
         * @throws EbEncryptionDeviceException 証明書(PKCS#12)ファイル名が設定されていない場合
         */
        private string GetP12FileName()
        {
            // A missing or blank setting throws EbEncryptionDeviceException before any file is
            // opened.
            string fileName = GartenixResourceManager.GetProperties(true).GetString(KeyP12FileName, false);
            if (fileName == null || fileName.Trim().Length == 0)
            {
                throw new EbEncryptionDeviceException("設定ファイルに証明書(PKCS#12)ファイル名が設定されていません。", null);
            }
            else
            {
                // A name starting with a slash or backslash, or with a drive letter such as C:, is
                // used as is. Any other name is resolved against the user home, so certs\key.p12
                // becomes a path under that directory.
                if (fileName[0] != '\\' && fileName[0] != '/')
                {
                    if (!(fileName.Length > 1 && fileName[1] == ':'))
                    {
                        fileName = GartenixResourceManager.GetPropertyPathFromUserHome(fileName);
                    }
                }
            }
            return fileName;
        }
    }
}
