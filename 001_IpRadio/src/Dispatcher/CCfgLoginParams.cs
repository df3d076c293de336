/*
 * Data holders: login-event arguments with server, user and HTTP status (0 if no response), and a
 * fetched file whose bytes are set only on a 200 status.
 */
using System;
using System.Net;

namespace IpRadio.Dispatcher
{
	/// <summary>
	/// 設定サーバーへのログイン結果 (status 0: サーバ応答なし)
	/// </summary>
	public class CCfgLoginParams : EventArgs
	{
		public string server;
		public string username;
		public HttpStatusCode status;

		public CCfgLoginParams(string server, string username, HttpStatusCode status)
		{
			this.server = server;
			this.username = username;
			this.status = status;
		}
	}

	/// <summary>
	/// 設定サーバーから取得したファイル
	/// </summary>
	public class CCfgContent
	{
		public HttpStatusCode status;
		public byte[] content;
	}
}
