/*
 * Runs one LorroTra operation from the command line through the EbEncryptionUtils interface and
 * exits with 0 on success, 1 on any failure, or 2 on a usage error. The first argument picks the
 * verb. Input data, signatures and certificates are read from files, and keys and IVs are given as
 * hex strings. Byte results go through Output, which writes them to the optional trailing file or
 * prints them as hex. verify, version and verifycert print their result directly.
 */
using System;
using System.IO;
using jp.go.gartenix.ebidfw.common.utility.crypto;
using jp.or.telredor.ebidfw.common.utility.crypto;

namespace LorroTraExample
{
	/// <summary>
	/// ホストプログラムの代わりに、LorroTra を EbEncryptionUtils として生成し、コマンドラインから1回呼び出す例。
	/// 結果のバイト列は、出力ファイルの指定があればそのファイルに、無ければ16進数で表示する。
	/// </summary>
	class Program
	{
		/// <summary>
		/// The argument positions here must match the indices Main reads. For example, the sign
		/// out-file is args[4], which is the outIndex passed to Output.
		/// </summary>
		private const string Usage =
			"usage: LorroTraExample.exe <verb> <arguments>\n" +
			"  certificate <pin> [out-file]\n" +
			"  sign <data-file> <pin> <algorithm> [out-file]\n" +
			"  verify <data-file> <signature-file> <algorithm> <cert-file>\n" +
			"  encrypt|decrypt <data-file> <key-hex> <iv-hex> <algorithm> [out-file]\n" +
			"  digest <data-file> <algorithm> [out-file]\n" +
			"  symkey <algorithm> [key-size [out-file]]\n" +
			"  version\n" +
			"  verifycert <cert-file> [crl-url]";

		static int Main(string[] args)
		{
			EbEncryptionUtils utils = new LorroTra();
			try
			{
				// With no arguments the empty verb falls to the default case, so the usage text is
				// printed and the exit code is 2.
				switch (args.Length > 0 ? args[0] : "")
				{
					case "certificate":
						// The slot is always 0. The optional out-file is args[2], so "certificate
						// 1234 c.der" writes the file and "certificate 1234" prints hex.
						return Output(utils.GetCertificate(args[1], 0), args, 2);
					case "sign":
						return Output(utils.Sign(File.ReadAllBytes(args[1]), args[2], 0, args[3]), args, 4);
					case "verify":
						Console.WriteLine(utils.Verify(File.ReadAllBytes(args[1]), File.ReadAllBytes(args[2]), args[3], File.ReadAllBytes(args[4])));
						return 0;
					case "encrypt":
						return Output(utils.Encrypt(File.ReadAllBytes(args[1]), FromHex(args[2]), FromHex(args[3]), args[4]), args, 5);
					case "decrypt":
						return Output(utils.Decrypt(File.ReadAllBytes(args[1]), FromHex(args[2]), FromHex(args[3]), args[4]), args, 5);
					case "digest":
						return Output(utils.GetDigest(File.ReadAllBytes(args[1]), args[2]), args, 3);
					case "symkey":
						// A third argument selects the key-size overload. Since out-file is
						// args[3], it can only be given together with a key size.
						return Output(args.Length > 2 ? utils.GetSymmetricKey(args[1], int.Parse(args[2])) : utils.GetSymmetricKey(args[1]), args, 3);
					case "version":
						Console.WriteLine(utils.GetVersion());
						return 0;
					case "verifycert":
						// When no CRL URL is given, null is passed on to VerifyCert.
						Console.WriteLine(utils.VerifyCert(File.ReadAllBytes(args[1]), args.Length > 2 ? args[2] : null));
						return 0;
					default:
						Console.Error.WriteLine(Usage);
						return 2;
				}
			}
			catch (IndexOutOfRangeException)
			{
				Console.Error.WriteLine(Usage);
				return 2;
			}
			catch (Exception e)
			{
				// Prints the exception's full type name and message, for example a
				// NoSuchAlgorithmException from the library, and reports exit code 1.
				Console.Error.WriteLine(e.GetType().FullName + ": " + e.Message);
				return 1;
			}
		}

		/// <summary>
		/// 結果を出力ファイル（引数 outIndex）に書き込む。指定が無ければ16進数で表示する。
		/// </summary>
		private static int Output(byte[] result, string[] args, int outIndex)
		{
			// outIndex is the position of the optional file argument, so the file is written only
			// when that many arguments were given.
			if (args.Length > outIndex)
			{
				File.WriteAllBytes(args[outIndex], result);
			}
			else
			{
				// BitConverter gives "0A-FF". Removing the dashes prints "0AFF".
				Console.WriteLine(BitConverter.ToString(result).Replace("-", ""));
			}
			return 0;
		}

		/// <summary>
		/// Parses two hex digits per byte, upper or lower case. For example, "0aFF" gives { 0x0A,
		/// 0xFF }. A non-hex pair throws FormatException, which Main reports with exit code 1.
		/// </summary>
		private static byte[] FromHex(string hex)
		{
			byte[] bytes = new byte[hex.Length / 2];
			for (int i = 0; i < bytes.Length; i++)
			{
				bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
			}
			return bytes;
		}
	}
}
