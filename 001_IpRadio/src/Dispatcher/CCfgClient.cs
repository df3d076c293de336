/*
 * Signs in to a configuration server over HTTPS and then fetches files with the bearer token it
 * received. Login posts the username with either a password or the stored token. A 200 reply whose
 * JSON holds a token stores that token and awaits OnLoginSuccess; any other outcome raises
 * OnLoginFailure. All requests share one static HttpClient with a 10 s timeout and certificate
 * checks delegated to KSslClient. The token is persisted through KSecureStorage in an
 * XOR-scrambled Base64 form.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using CyviLix;

namespace IpRadio.Dispatcher
{
	/// <summary>
	/// 設定サーバー(HTTPS)クライアント: ログインでトークンを取得し、Provisioning ファイルを取得する
	///   POST {server}/api/login        {"username","password"} または Bearer トークン → {"token"}
	///   GET  {server}/api/files/{username}/{filename}  Bearer トークン → ファイル
	/// </summary>
	public class CCfgClient
	{
		public string authToken = "";
		/// <summary>
		/// Set to 0 when the request threw, including on timeout.
		/// </summary>
		public HttpStatusCode loginStatus = 0;		// 0: サーバ応答なし
		public bool IsLoginFailed { get; private set; }

		public event Func<object, CCfgLoginParams, Task<bool>> OnLoginSuccess;
		public event EventHandler<CCfgLoginParams> OnLoginFailure;

		private string server;
		private string username;
		private readonly KSecureStorage storage = new KSecureStorage("CCfgClient");
		/// <summary>
		/// A 16-byte key; Scramble repeats it every 16 bytes.
		/// </summary>
		private static readonly byte[] scrambleKey = MD5.HashData(Encoding.ASCII.GetBytes("iptrx"));

		// サーバー証明書は KSslClient と同じく組み込みの CA で検証する
		private static readonly HttpClient http = new HttpClient(new HttpClientHandler
		{
			ServerCertificateCustomValidationCallback = (request, cert, chain, errors) => KSslClient.ValidateServerCertificate(request, cert, chain, errors)
		}) { Timeout = TimeSpan.FromSeconds(10) };

		/// <summary>保存用に難読化したトークン ("" でトークン破棄)</summary>
		public string ScrambleToken
		{
			// The token's UTF-8 bytes are XORed with the key and Base64 encoded; an empty token
			// stays "".
			get { return authToken == "" ? "" : Convert.ToBase64String(Scramble(Encoding.UTF8.GetBytes(authToken))); }
			// XOR is its own inverse, so decoding Base64 and scrambling again restores the text. A
			// value that is not Base64 throws FormatException.
			set { authToken = string.IsNullOrEmpty(value) ? "" : Encoding.UTF8.GetString(Scramble(Convert.FromBase64String(value))); }
		}

		private static byte[] Scramble(byte[] bytes)
		{
			for (int i = 0; i < bytes.Length; i++)
			{
				// Works in place and returns the same array it was given.
				bytes[i] ^= scrambleKey[i % scrambleKey.Length];
			}
			return bytes;
		}

		public async Task RestoreToken()
		{
			// A missing stored value becomes "", which leaves no token.
			ScrambleToken = await storage.GetAsync("token") ?? "";
		}

		public async Task SaveToken()
		{
			await storage.SetAsync("token", ScrambleToken);
		}

		/// <summary>保存済みトークンでログイン</summary>
		public Task<bool> LoginAsync(string server, string username)
		{
			return Login(server, username, null);
		}

		/// <summary>パスワードでログイン</summary>
		public Task<bool> LoginAsync(string server, string username, string password)
		{
			return Login(server, username, password);
		}

		private async Task<bool> Login(string server, string username, string password)
		{
			// Stored so RaiseLoginFailure can report the last server and user.
			this.server = server;
			this.username = username;
			HttpStatusCode status = 0;
			string token = null;
			try
			{
				KJson body = new KJson();
				body.SetValue(null, "username", username);
				if (password != null)
				{
					body.SetValue(null, "password", password);
				}
				using (var request = new HttpRequestMessage(HttpMethod.Post, server + "/api/login"))
				{
					request.Content = new StringContent(body.Export(false), Encoding.UTF8, "application/json");
					if (password == null)
					{
						request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authToken);
					}
					using (var response = await http.SendAsync(request))
					{
						status = response.StatusCode;
						KJson json = new KJson();
						// A token is read only from a 200 reply with parseable JSON; every other
						// case leaves token null and counts as a failure.
						if (status == HttpStatusCode.OK && json.Import(await response.Content.ReadAsStringAsync()))
						{
							json.GetValue(null, "token", out token);
						}
					}
				}
			}
			catch (Exception e)
			{
				DBG.INFO($"CCfgClient.Login - Exception: {e.Message}");
				status = 0;
			}

			loginStatus = status;
			IsLoginFailed = string.IsNullOrEmpty(token);
			if (IsLoginFailed)
			{
				// Only 401 and 403 discard the token; network errors and other statuses keep it so
				// a later token login can retry.
				if (status == HttpStatusCode.Unauthorized || status == HttpStatusCode.Forbidden)
				{
					authToken = "";
				}
				OnLoginFailure?.Invoke(this, new CCfgLoginParams(server, username, status));
				return false;
			}

			authToken = token;
			// The token is stored before the success handler runs, so the handler can call
			// GetFileAsync. With no handler the result is true; with several handlers only the
			// last one's result is returned.
			return OnLoginSuccess == null || await OnLoginSuccess(this, new CCfgLoginParams(server, username, status));
		}

		public async Task<CCfgContent> GetFileAsync(string server, string username, string filename)
		{
			CCfgContent content = new CCfgContent();
			try
			{
				// Username and filename are escaped so slashes or spaces stay inside one path
				// segment; server is used as given.
				using (var request = new HttpRequestMessage(HttpMethod.Get, server + "/api/files/" + Uri.EscapeDataString(username) + "/" + Uri.EscapeDataString(filename)))
				{
					request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authToken);
					using (var response = await http.SendAsync(request))
					{
						content.status = response.StatusCode;
						// content stays null unless the status is 200.
						if (content.status == HttpStatusCode.OK)
						{
							content.content = await response.Content.ReadAsByteArrayAsync();
						}
					}
				}
			}
			catch (Exception e)
			{
				DBG.INFO($"CCfgClient.GetFileAsync - Exception: {e.Message}");
				content.status = 0;
			}
			return content;
		}

		/// <summary>無線サーバーがトークンを拒否した時のログイン失敗通知</summary>
		public void RaiseLoginFailure()
		{
			// Uses the server and username from the most recent Login; both are null if Login was
			// never called.
			loginStatus = HttpStatusCode.Unauthorized;
			OnLoginFailure?.Invoke(this, new CCfgLoginParams(server, username, loginStatus));
		}
	}
}
