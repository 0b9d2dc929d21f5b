using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using System;
using System.IO;
using System.Text;
using jp.go.gartenix.ebidfw.common.utility.crypto.util;

namespace jp.go.gartenix.ebidfw.common.utility.crypto
{
	/// <summary>
	/// MicP12ラッパーの設定読み込み処理
	/// </summary>
	public class GartenixResourceManager
	{
		/// <summary>
		/// プロパティファイル名の定数です
		/// クライアント
		/// </summary>
		private const string PropertyFileName = "LorroTraCoreRelay.properties";

		/// <summary>
		/// プロパティファイルのファイル情報
		/// </summary>
		static ResourceBundle properties;

		/// <summary>
		/// ロガー
		/// </summary>
		private static ILog logger;

		/// <summary>
		/// 静的コンストラクタ
		/// </summary>
		static GartenixResourceManager()
		{
			// プロパティ情報取得
			properties = GetProperties();
			// ロガー初期化
			InitializeLogger();
		}

		/// <summary>
		/// コンストラクタ
		/// </summary>
		private GartenixResourceManager()
		{
		}

		/// <summary>
		/// 例外通知やトランザクションログなどに使用するロガーを初期化します。
		/// </summary>
		/// <exception cref="System.Exception">処理中に予期しない例外が発生した場合。</exception>
		public static void InitializeLogger()
		{
			try
			{
				// ログ出力先(MIC\P12Wrapper\CoreRelay\logs)を設定
				String logPath = GetPropertyPathFromUserHome(@"MIC\P12Wrapper\CoreRelay\logs");
				// ログ出力先がない場合は作成
				if (!Directory.Exists(logPath))
				{
					Directory.CreateDirectory(logPath);
				}
				// ロガーオブジェクトを生成
				logger = LogManager.GetLogger("LorroTra");
				//
				// RollingFileAppenderの設定を行う。
				//     Name              ： Appender名「LorroTra」を設定します。
				//     File              ： ログファイルを設定します。
				//     AppendToFile      ： 常に「true」を設定します。
				//     RollingStyle      ： 世代切り替え方式に「Size」を設定します。
				//     MaximumFileSize   ： ログファイルの最大サイズを「1MB」に設定します。
				//     MaxSizeRollBackups： 保存世代数の最大数を「10」に設定します。
				//     CountDirection    ： ログのナンバリングは古い順に採番。
				//     Layout            ： 「[%-5level %date{yyyy/MM/dd_HH:mm:ss,fff} [%thread]] - メッセージ」に設定します。
				//
				RollingFileAppender rfaLog = new RollingFileAppender()
				{
					Name = "LorroTra",
					File = logPath + @"\lorroTra.log",
					AppendToFile = true,
					RollingStyle = RollingFileAppender.RollingMode.Size,
					MaximumFileSize = "1MB",
					CountDirection = 1,         // ログのナンバリングは古い順
					MaxSizeRollBackups = 10,
					Layout = new PatternLayout("[%-5level %date{yyyy/MM/dd_HH:mm:ss,fff} [%thread]] - %message%newline")
				};
				// Appender設定を有効にする
				rfaLog.ActivateOptions();
				// ログレベルを設定
				Logger ld = (Logger)logger.Logger;
				switch (properties.GetString("log.level"))
				{
					case "Info":
						ld.Level = Level.Info;
						break;
					case "Error":
						ld.Level = Level.Error;
						break;
					case "Debug":
						ld.Level = Level.Debug;
						break;
					case "All":
						ld.Level = Level.All;
						break;
					default:
						ld.Level = Level.Info;
						break;
				}
				// ロガーにAppenderを追加する
				ld.AddAppender(rfaLog);
				ld.Repository.Configured = true;
			}
			catch (Exception)
			{
				throw;
			}
		}

		/// <summary>
		/// プロパティ情報を取得します。
		/// </summary>
		/// <returns>プロパティリソースデータ</returns>
		public static ResourceBundle GetProperties()
		{
			return GetProperties(false);
		}

		/// <summary>
		/// プロパティ情報を取得します。
		/// </summary>
		/// <param name="argReadFlag">読み込みフラグ</param>
		/// <returns>プロパティリソースデータ</returns>
		public static ResourceBundle GetProperties(bool argReadFlag)
		{
			// 取得するか
			if (argReadFlag || properties == null)
			{
				// 取得リソースバンドルデータ
				properties = new ResourceBundle(
					// ファイルパス(プログラムデータ配下)
					GetPropertyPathFromWrapperHome(PropertyFileName),
					// エンコード
					Encoding.GetEncoding("SJIS"));
			}
			// プロパティ情報を返す
			return properties;
		}

		/// <summary>
		/// UserHome配下のリソースファイルのパスを取得します。
		/// </summary>
		/// <param name="fileName">ファイル名</param>
		/// <returns>リソースファイルのパス</returns>
		public static string GetPropertyPathFromUserHome(String fileName)
		{
			// 01.UserHome配下のMICパスを取得
			String home = Environment.GetEnvironmentVariable("USERPROFILE");
			if (!home.EndsWith("" + Path.DirectorySeparatorChar))
			{
				home = home + Path.DirectorySeparatorChar;
			}
			// 02.「UserHomeパス+ファイル名」を返す
			return home + fileName;
		}

		/// <summary>
		/// Wrapper配下のリソースファイルのパスを取得します。
		/// </summary>
		/// <param name="fileName">ファイル名</param>
		/// <returns>リソースファイルのパス</returns>
		public static string GetPropertyPathFromWrapperHome(String fileName)
		{
			// 01.プログラムデータ配下のパスを取得
			String home = Environment.GetEnvironmentVariable("PROGRAMDATA");
			if (!home.EndsWith("" + Path.DirectorySeparatorChar))
			{
				home = home + Path.DirectorySeparatorChar;
			}
			// 02.「プログラムデータパス+ファイル名」を返す
			return home + @"ebid\CoreRelay\wrapper\" + fileName;
		}

		/// <summary>
		/// ロガーを取得します。
		/// </summary>
		/// <returns>ロガー</returns>
		public static ILog GetLogger()
		{
			return logger;
		}
	}
}
