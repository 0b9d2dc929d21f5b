using System;
using System.Net;

namespace jp.go.gartenix.ebidfw.common.utility.crypto
{
	/// <summary>
	/// HTTPリクエスト
	/// </summary>
	public class GartenixWebClient : WebClient
	{
		/// <summary>
		/// タイムアウト時間(ミリ秒)
		/// </summary>
		public int Timeout { get; set; } = 90 * 1000;

		/// <summary>
		/// HTTPリクエストを返す
		/// </summary>
		/// <param name="address">address</param>
		/// <returns>HTTPリクエスト</returns>
		protected override WebRequest GetWebRequest(Uri address)
		{
			var result = base.GetWebRequest(address);
			result.Timeout = Timeout;
			return result;
		}
	}
}
