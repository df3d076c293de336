// Stand-in for the configuration server: token login and the provisioning files, HTTP/1.1 over TLS.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace IpRadioServer
{
	public partial class Server
	{
		void HandleHttp(SslStream ssl)
		{
			var input = new BufferedStream(ssl);
			string[] request = ReadLine(input).Split(' ');
			var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			for (string line; (line = ReadLine(input)) != "";)
			{
				int i = line.IndexOf(':');
				if (i > 0) headers[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
			}
			var body = new MemoryStream();
			if (headers.TryGetValue("Transfer-Encoding", out string te) && te.Contains("chunked"))
			{
				for (int n; (n = Convert.ToInt32(ReadLine(input).Split(';')[0].Trim(), 16)) > 0; ReadLine(input))
				{
					body.Write(ReadBytes(input, n));
				}
			}
			else if (headers.TryGetValue("Content-Length", out string length))
			{
				body.Write(ReadBytes(input, int.Parse(length)));
			}
			headers.TryGetValue("Authorization", out string auth);
			string token = auth != null && auth.StartsWith("Bearer ") ? auth.Substring(7).Trim() : null;
			User bearer = FindToken(token);

			string[] path = request[1].Split('?')[0].Split('/').Select(Uri.UnescapeDataString).ToArray();
			int status = 404;
			byte[] answer = new byte[0];
			string type = "application/json";
			if (request[0] == "POST" && request[1] == "/api/login")
			{
				status = Login(body.ToArray(), token, bearer, out answer);
			}
			else if (request[0] == "GET" && path.Length == 5 && path[1] == "api" && path[2] == "files")
			{
				status = GetFile(bearer, path[3], path[4], out answer);
				type = "application/octet-stream";
			}
			Log($"https {request[0]} {request[1]} -> {status}");

			string reason = status == 200 ? "OK" : status == 400 ? "Bad Request" : status == 401 ? "Unauthorized" : "Not Found";
			ssl.Write(Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {reason}\r\nContent-Type: {type}\r\nContent-Length: {answer.Length}\r\nConnection: close\r\n\r\n"));
			ssl.Write(answer);
			ssl.Flush();
		}

		static string ReadLine(Stream input)
		{
			var line = new MemoryStream();
			for (int b; (b = input.ReadByte()) != '\n'; line.WriteByte((byte)b))
			{
				if (b < 0) throw new EndOfStreamException();
			}
			return Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
		}

		static byte[] ReadBytes(Stream input, int count)
		{
			var bytes = new byte[count];
			input.ReadExactly(bytes);
			return bytes;
		}

		int Login(byte[] body, string token, User bearer, out byte[] answer)
		{
			answer = new byte[0];
			string username, password = null;
			try
			{
				var json = JsonDocument.Parse(body).RootElement;
				username = json.GetProperty("username").GetString() ?? throw new JsonException();
				if (json.TryGetProperty("password", out JsonElement p)) password = p.GetString();
			}
			catch (Exception)
			{
				return 400;
			}

			if (password != null)
			{
				if (!users.TryGetValue(username, out User user) || user.Password != password) return 401;
				token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
				tokens[token] = user;
			}
			else
			{
				if (bearer == null || bearer.Id != username) return 401;
			}
			answer = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string> { { "token", token } });
			return 200;
		}

		int GetFile(User bearer, string username, string filename, out byte[] answer)
		{
			answer = new byte[0];
			if (bearer == null || bearer.Id != username) return 401;
			string file = Path.Combine(dataDir, filename);
			if (filename.IndexOfAny(new[] { '/', '\\' }) >= 0 || !Path.GetFileNameWithoutExtension(filename).EndsWith("_" + username) || !File.Exists(file)) return 404;

			string text = File.ReadAllText(file);
			if (filename.StartsWith("appconfig_"))
			{
				text = SetValue(SetValue(text, "uid", bearer.Uid.ToString()), "serv_port", RadioPort.ToString());
			}
			answer = Encode(text);
			return 200;
		}

		static string SetValue(string text, string key, string value)
		{
			var line = new Regex("^" + key + "=[^\r\n]*", RegexOptions.Multiline);
			return line.IsMatch(text) ? line.Replace(text, key + "=" + value) : text.TrimEnd('\r', '\n') + "\n" + key + "=" + value + "\n";
		}

		// The container CProvBase.LoadBinary reads: UTF-16LE text with BOM, XORed with MD5("iptrx"), then the CRC-32 of the plain bytes (LE).
		public static byte[] Encode(string text)
		{
			byte[] plain = Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes(text)).ToArray();
			byte[] key = MD5.HashData(Encoding.ASCII.GetBytes("iptrx"));
			var file = new byte[plain.Length + 4];
			uint crc = 0xFFFFFFFF;
			for (int i = 0; i < plain.Length; i++)
			{
				file[i] = (byte)(plain[i] ^ key[i % key.Length]);
				crc ^= plain[i];
				for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320 & (0 - (crc & 1)));
			}
			BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(plain.Length), ~crc);
			return file;
		}
	}
}
