/*
 * Loads a properties file into a dictionary once, in the constructor, and answers lookups by key.
 * The constructor fails if the file does not exist. Changes to the file after loading are not seen
 * unless a new instance is created. Each line that contains '=' and does not start with '!' or '#'
 * becomes one pair: it is split at the first '=', both sides are trimmed, and one pair of matching
 * outer quotes is removed. Lookups can unescape the value, and they return null for a missing key
 * or an empty value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace jp.go.gartenix.ebidfw.common.utility.crypto.util
{
	/// <summary>
	/// リソースバンドルデータを提供します。
	/// </summary>
	public class ResourceBundle
    {
		/// <summary>
		/// プロパティリスト
		/// </summary>
		private Dictionary<string, string> listProperties;

		/// <summary>
		/// リソースバンドルを生成します。
		/// </summary>
		/// <param name="fileName">プロパティファイル</param>
		public ResourceBundle(string fileName) : this(fileName, null)
        {
        }

		/// <summary>
		/// プロパティをロードします。
		/// </summary>
		/// <param name="fileName">プロパティファイル</param>
		/// <param name="encoding">文字コード</param>
		public ResourceBundle(string fileName, System.Text.Encoding encoding)
		{
			if(fileName == null)
			{
				// This check runs before any file access. A path that does not exist is rejected
				// later, in BundleImpl.
				throw new System.ArgumentNullException("ファイル名");
			}
			this.BundleImpl(fileName, encoding);
		}

		/// <summary>
		/// キーに対応する値を返す。<br/>
		/// 改行(\r\n) や 復帰(\r)、改行（\n）は、改行(\r\n)に変換される。<br/>
		/// エスケープ文字列(\)は、その後続文字の文字コードを有する文字に置き換えられる。
		/// </summary>
		/// <param name="key">キー</param>
		/// <returns>キーに対応する値、無ければnull</returns>
		public string GetString(string key)
        {
            return GetString(key, true);
        }

		/// <summary>
		/// プロパティ数を取得する
		/// </summary>
		/// <returns>プロパティ数</returns>
		public int Count()
		{
			return this.listProperties.Count;
		}

		/// <summary>
		/// キーに対応する値を返す。
		/// </summary>
		/// <param name="key">キー</param>
		/// <param name="useUnescape">改行(\r\n) や 復帰(\r)、改行（\n）は、改行(\r\n)に変換する。エスケープ文字列(\)は、その後続文字の文字コードを有する文字に置き換える。</param>
		/// <returns>キーに対応する値、無ければnull</returns>
		public string GetString(string key, bool useUnescape)
		{
			String s = "";
			if (this.listProperties.ContainsKey(key))
			{
				if (useUnescape)
				{
					try
					{
						// Regex.Unescape turns escapes such as \n into the character itself. If it
						// rejects an escape, the catch below returns the stored value unchanged.
						s = System.Text.RegularExpressions.Regex.Unescape(this.listProperties[key]);
					}
					catch (System.ArgumentException)
					{
						s = this.listProperties[key];
					}
				}
				else
				{
					s = this.listProperties[key];
				}
				// An empty result is reported the same way as a missing key, so both x= and x=""
				// give null for x.
				if (s.Length == 0)
				{
					return null;
				}
				else
				{
					return s;
				}
			}
			return null;
		}

		/// <summary>
		/// プロパティのキー一覧を返却する。
		/// </summary>
		/// <returns>プロパティのキー一覧</returns>
		public Dictionary<String, string> GetKeys()
		{
			// The internal dictionary itself is returned, so changes made by the caller change
			// this bundle.
			return this.listProperties;

		}

		/// <summary>
		/// リソースバンドルを生成する。
		/// </summary>
		/// <param name="fileName">プロパティファイル名</param>
		/// <param name="encoding">文字コード</param>
		/// <exception cref="System.ArgumentNullException">ファイル情報が存在しなかった場合</exception>
		private void BundleImpl(string fileName, System.Text.Encoding encoding)
		{
			this.listProperties = new Dictionary<string, string>();
			if (File.Exists(fileName))
			{
				this.FindBundle(fileName, encoding);
			}
			else
			{
				// A missing file is reported as ArgumentNullException with the path in the
				// message.
				throw new System.ArgumentNullException("プロパティファイル（" + fileName + "）が存在しておりません");
			}
		}

		/// <summary>
		/// 指定されたファイルを解析し、リソースを生成する。
		/// </summary>
		/// <param name="fileName">ファイル名</param>
		/// <param name="encoding">文字コード</param>
		private void FindBundle(string fileName, System.Text.Encoding encoding)
		{
			//プロパティファイルを文字列配列に格納します。
			string[] _prop;
			if (encoding != null)
			{
				// Without an encoding, ReadAllLines uses its default encoding detection.
				_prop = File.ReadAllLines(fileName, encoding);
			}
			else
			{
				_prop = File.ReadAllLines(fileName);
			}
			foreach (string data in _prop)
			{
				if (this.CheckFormat(data))
				{
					//キー
					int _keyLength = data.IndexOf('=');
					// The line is split at the first '=', so "url = a=b" gives key "url" and value
					// "a=b".
					string _key = data.Substring(0, _keyLength).Trim();
					//値
					string _value = data.Substring(_keyLength + 1).Trim();

					//プロパティファイル形式チェック
					//文字列から両サイドの「" または '」を外す
					if ((_value.StartsWith("\"") && _value.EndsWith("\"")) || (_value.StartsWith("'") && _value.EndsWith("'")))
					{
						// One layer of matching quotes is removed after trimming, so 'abc' becomes
						// abc. Quotes that do not match are kept.
						_value = _value.Substring(1, _value.Length - 2);
					}
					try
					{
						// Add throws on a duplicate key, and the catch ignores it, so the first
						// occurrence in the file wins.
						this.listProperties.Add(_key, _value);
					}
					catch
					{
						//なにもしません。
					}
				}
			}
		}

		/// <summary>
		/// プロパティファイルのフォーマットの形式を判定する
		/// </summary>
		/// <param name="data">プロパティ情報</param>
		/// <returns>true:プロパティ行、false:プロパティ行でない</returns>
		private bool CheckFormat(string data)
		{
			//nullの場合はfalse
			if (!string.IsNullOrEmpty(data))
			{
				//先頭が「!」、「#」、の場合はfalse
				if (!(data.StartsWith("!") || (data.StartsWith("#"))))
				{
					//「=」を含まなければfalse
					if (data.Contains('='))
					{
						return true;
					}
				}
			}
			// Empty lines, lines starting with '!' or '#', and lines without '=' are skipped.
			return false;
		}
	}
}
