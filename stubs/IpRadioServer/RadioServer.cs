// Stand-in for the radio server: ICGW packets over TLS (size little-endian), auth token, registration,
// relay of voice/messages/TAC replies by destination, GPS log, remote control to a radio.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Text;
using System.Text.Json;

namespace IpRadioServer
{
	public partial class Server
	{
		class Connection
		{
			public SslStream Ssl;
			public User User;
			public HashSet<int> Groups = new HashSet<int>();
			public int TalkGroup = -1;
			public bool Registered;
			public string LastVoice;
			public DateTime LastVoiceTime;

			public void Send(byte[] packet)
			{
				try
				{
					lock (this) Ssl.Write(packet);
				}
				catch (Exception)
				{
					// the reader of this connection sees it closed
				}
			}

			public void Close()
			{
				Ssl.Close();
			}
		}

		readonly ConcurrentDictionary<Connection, bool> connections = new ConcurrentDictionary<Connection, bool>();

		void HandleRadio(SslStream ssl)
		{
			var conn = new Connection { Ssl = ssl };
			connections[conn] = true;
			try
			{
				var header = new byte[8];
				while (ssl.ReadAtLeast(header, 8, false) == 8)
				{
					int size = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
					if (!header.AsSpan(0, 4).SequenceEqual("ICGW"u8) || size < 4 || size > 0x100000)
					{
						throw new InvalidDataException("broken packet header");
					}
					var packet = new byte[8 + size];
					header.CopyTo(packet, 0);
					ssl.ReadExactly(packet, 8, size);
					Handle(conn, packet);
				}
			}
			finally
			{
				connections.TryRemove(conn, out _);
				Log($"radio {Name(conn)} disconnected");
			}
		}

		static string Name(Connection conn)
		{
			return conn.User == null ? "(not authorized)" : $"{conn.User.Id}/{conn.User.Uid}";
		}

		void Handle(Connection conn, byte[] packet)
		{
			byte cmd = packet[8];
			int jsonAt = 12;
			if (cmd == 0x81)
			{
				jsonAt = 20 + (packet.Length >= 20 ? packet[18] | packet[19] << 8 : 0);
			}
			JsonElement json;
			try
			{
				json = JsonDocument.Parse(packet.AsMemory(Math.Min(jsonAt, packet.Length))).RootElement;
				if (json.ValueKind != JsonValueKind.Object) throw new JsonException();
			}
			catch (Exception)
			{
				Log($"radio {Name(conn)}: bad packet 0x{cmd:x2} dropped");
				return;
			}
			string func = Str(json, "func");

			if (cmd == 0x82)
			{
				conn.User = FindToken(Str(json, "token"));
				conn.Groups = conn.User == null ? new HashSet<int>() : GroupsOf(conn.User);
				Log($"radio auth token -> {(conn.User == null ? "failure" : "success " + Name(conn))}");
				conn.Send(Packet(0x82, $"{{\"result\":\"{(conn.User == null ? "failure" : "success")}\"}}"));
				return;
			}
			if (conn.User == null)
			{
				Log($"radio {Name(conn)}: packet 0x{cmd:x2} ignored");
				return;
			}
			if (cmd == 0x83)
			{
				Log($"radio {Name(conn)} remote control reply: {json.GetRawText()}");
				return;
			}
			if (func == "reg" || Str(json, "reg_req") == "on")
			{
				conn.TalkGroup = Int(json, "talkgrp");
				conn.Registered = true;
				Log($"radio {Name(conn)} registration talkgrp={conn.TalkGroup} term_type={Str(json, "term_type")} ver={Str(json, "ver")}");
				conn.Send(Packet(0x80, "{\"func\":\"reg\",\"reg_resp\":\"on\"}"));
			}
			if (func == "gps")
			{
				Log($"radio {Name(conn)} gps {Str(json, "gps_type")}: {Str(json, "msg_body")?.Trim()}");
				return;
			}
			if ((func != null && func != "message") || (cmd != 0x80 && cmd != 0x81))
			{
				return;
			}

			string callType = Str(json, "call_type");
			int dest = Int(json, "dest_id");
			var to = connections.Keys.Where(other => other != conn && other.User != null && (
				callType == "all" ||
				callType == "grp" && (other.Groups.Contains(dest) || other.TalkGroup == dest) ||
				callType == "indi" && other.User.Uid == dest)).ToList();
			string what = $"{(cmd == 0x81 ? "voice" : func ?? "reply")} {callType}/{dest} to [{string.Join(",", to.Select(Name))}]";
			if (cmd == 0x80 || what != conn.LastVoice || DateTime.Now - conn.LastVoiceTime > TimeSpan.FromSeconds(1))
			{
				Log($"radio {Name(conn)} {what} {(cmd == 0x80 ? json.GetRawText() : "")}");
			}
			if (cmd == 0x81)
			{
				conn.LastVoice = what;
				conn.LastVoiceTime = DateTime.Now;
			}
			foreach (var other in to)
			{
				other.Send(packet);
			}
		}

		HashSet<int> GroupsOf(User user)
		{
			var groups = new HashSet<int>();
			string file = Path.Combine(dataDir, "iptrxidlist_" + user.Id + ".csv");
			foreach (var line in File.Exists(file) ? File.ReadAllLines(file) : new string[0])
			{
				var cols = line.Split(',');
				if (cols.Length > 5 && cols[4].Trim() == "1" && int.TryParse(cols[5], out int id)) groups.Add(id);
			}
			return groups;
		}

		static string Str(JsonElement json, string key)
		{
			return json.TryGetProperty(key, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
		}

		static int Int(JsonElement json, string key)
		{
			if (!json.TryGetProperty(key, out JsonElement v)) return -1;
			if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n)) return n;
			return v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out n) ? n : -1;
		}

		static byte[] Packet(byte cmd, string json)
		{
			byte[] body = Encoding.UTF8.GetBytes(json);
			var packet = new byte[12 + body.Length];
			"ICGW"u8.CopyTo(packet);
			BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(4), packet.Length - 8);
			packet[8] = cmd;
			body.CopyTo(packet, 12);
			return packet;
		}

		// Sends a remote control ("info" or "reprov") to the radios logged in with this uid; returns how many.
		public int SendRemoteControl(int uid, string func)
		{
			var to = connections.Keys.Where(c => c.User?.Uid == uid).ToList();
			foreach (var conn in to)
			{
				conn.Send(Packet(0x83, $"{{\"func\":\"{func}\"}}"));
			}
			return to.Count;
		}

		public string[] List()
		{
			return connections.Keys.Select(c => $"{Name(c)} talkgrp={c.TalkGroup} registered={c.Registered} groups={string.Join(",", c.Groups)}").ToArray();
		}
	}
}
