/*
 * Frames and unframes the local dispatcher packets. Each packet has a 12-byte header (magic, size,
 * command); voice packets then carry an 8-byte voice header and audio payload, and every packet
 * ends with a UTF-8 JSON section that CPacketInfo reads and writes. On receive,
 * BufferQueueToPacketQueue joins incoming byte chunks and cuts them into packets. Parse then
 * checks the header, hands off to ParseData, ParseVoice, ParseAuthToken or ParseRemoteControl, and
 * copies the JSON fields into the CCallInfo. On send, callers set the call info, message, GPS,
 * voice or token, call one of the Set...Header methods to fill CPacketInfo, and GetPacket
 * assembles the bytes. ParseVoice keeps the last JSON bytes and their parsed result in static
 * fields that every instance shares.
 */
using System;
using System.Text;
using System.Collections.Generic;
using CyviLix;

namespace IpRadio.Dispatcher
{
	///////////////////////////////////////////////////////////////////////////
	// Local Packet Format (Little endiann)
	///////////////////////////////////////////////////////////////////////////
	//
	//
	// Magic							"ICGW"					4 bytes
	// size								uint					4 bytes
	// command							byte					1 byte
	// reserve							byte[3]					3 bytes
	// json-string
	// 　　function						"data" or "voice"
	// 　　call_type					"all", "grp", "indi" or "tel"
	// 　　dest_id						ushort
	// 　　src_id						ushort
	// 　　tac_req						"on" or "off"
	// 　　tac_resp						"ok", "ng" or "none"
	// 　　data_resp					"ok" or "ng"
	// 　　rssi							dbm		// ignored
	// 　　prio							"on" or "off"
	// 　　term_type					  // ignored
	// 　　emerg						"off" or "alart"
	// 　　presence						  // ignored
	// 　　redundancy					  // ignored
	// 　　lost							  // ignored
	// 　　telnum						
	// 　　reg_req						"on" or "off"
	// 　　reg_resp						"on" or "off"
	// 　　gps_type						"ptt" or "normal"
	// 　　msg_body				
	// voice-header
	// 　　ssrc							uint	// = callInfo.seqNo
	// 　　payload-type					byte
	// 　　marker						byte
	// 　　payload-size					ushort
	// voice-date						
	//


	///////////////////////////////////////////////////////////////////////////
	// RayPacket for ドライバ→RayDのパケット
	///////////////////////////////////////////////////////////////////////////
	public class CPacket
	{
		/// <summary>
		/// Filled from the wire by Parse and rebuilt by GetPacket on output; its size field counts
		/// every byte after the first eight.
		/// </summary>
		private CPacketHeader header = new CPacketHeader();
		/// <summary>
		/// JSON field set: the Parse methods fill it and Parse copies it into callInfo; on send the
		/// Set...Header methods fill it from callInfo before GetPacket exports it.
		/// </summary>
		private CPacketInfo Info = new CPacketInfo();
		/// <summary>
		/// Non-null only after SetVoice or ParseVoice. GetPacket uses its presence to choose the
		/// voice layout, so payload must be set whenever this is.
		/// </summary>
		private CPacketVoiceHeader voiceHeader = null;
		/// <summary>
		/// Raw received bytes; SetPacket must run before Parse, since every parse method reads from
		/// this copy.
		/// </summary>
		private byte[] packetBytes = null;
		private byte[] payload = null;
		private CCallInfo callInfo = new CCallInfo();
		private string message = null;
		private string gps = null;

		/// <summary>
		/// The last voice JSON section seen and its parsed form, static so all packets share them;
		/// ParseVoice skips re-parsing when the next voice packet repeats the same bytes.
		/// </summary>
		private static byte[] prevBytesJson = new byte[0];
		private static CPacketInfo prevPacketInfo = new CPacketInfo();


		public CPacket()
		{
		}

		public CPacketInfo GetPacketInfo()
		{
			return Info;
		}

		/// <summary>
		/// Copies the array, so later reuse of the caller's buffer does not change the packet.
		/// </summary>
		public void SetPacket(byte[] bytes)
		{
			packetBytes = new byte[bytes.Length];
			Buffer.BlockCopy(bytes, 0, packetBytes, 0, bytes.Length);
		}
		/// <summary>
		/// Voice layout is header, voice header, payload, then JSON; any other packet is header
		/// then JSON.
		/// </summary>
		public byte[] GetPacket()
		{
			byte[] buffer = null;
			byte[] jsonBytes;
			bool ret;
			int workIdx = 0;

			ret = Info.Export(out jsonBytes);
			if (!ret)
			{
				DBG.MSG("CPacket.GetPacket - Info.Export failed\n");
			}

			if (voiceHeader != null)
			{
				// Example: a 12-byte header, 8-byte voice header, 160-byte payload and 100-byte
				// JSON give a 280-byte buffer and a size field of 272, the bytes after magic and
				// size.
				buffer = new byte[header.Size()+voiceHeader.Size()+payload.Length+jsonBytes.Length];
				header.Set(buffer.Length-8, CPacketHeader.Cmd.Voice);
				workIdx = 0;
				Buffer.BlockCopy(header.GetBuffer(), 0, buffer, workIdx, header.Size()); workIdx += header.Size();
				Buffer.BlockCopy(voiceHeader.GetBuffer(), 0, buffer, workIdx, voiceHeader.Size()); workIdx += voiceHeader.Size();
				Buffer.BlockCopy(payload, 0, buffer, workIdx, payload.Length); workIdx += payload.Length;
			}
			else
			{
				// The command is chosen in order: a non-empty auth token wins, then a
				// remote-control type set by a SetRemoteControl...Header method or
				// ParseRemoteControl, and otherwise plain data.
				buffer = new byte[header.Size()+jsonBytes.Length];

				if ((Info?.auth_token ?? "") != "")
				{
					header.Set(buffer.Length-8, CPacketHeader.Cmd.AuthToken);
				}
				else if (remoteControlType != RemoteControlType.None)
				{
					header.Set(buffer.Length-8, CPacketHeader.Cmd.RemoteControl);
				}
				else
				{
					header.Set(buffer.Length-8, CPacketHeader.Cmd.Data);
				}
				Buffer.BlockCopy(header.GetBuffer(), 0, buffer, 0, header.Size());
				workIdx += header.Size();
			}

			// workIdx points just past the last block written, so JSON always ends the packet.
			Buffer.BlockCopy(jsonBytes, 0, buffer, workIdx, jsonBytes.Length);

			return buffer;
		}
		/// <summary>
		/// Reads the 12-byte header, then the 8-byte voice header, then a payload of the size the
		/// voice header gives, and treats all remaining bytes as JSON.
		/// </summary>
		public bool ParseVoice()
		{
			bool ret = false;
			int payloadSize;
			int posInPacket = header.Size();

			voiceHeader = new CPacketVoiceHeader();

			if(!voiceHeader.Set(packetBytes, posInPacket))
			{
				DBG.MSG("CPacket.ParseVoice - Invalid voice header\n");
				goto FINALLY;
			}

			posInPacket += voiceHeader.Size();
			payloadSize = voiceHeader.GetPayloadSize();
			// Rejects a packet whose stated payload would run past the end of the received bytes.
			if(packetBytes.Length-posInPacket<payloadSize)
			{
				DBG.MSG("CPacket.ParseVoice - Invalid payload size\n");
				goto FINALLY;
			}

			payload = new byte[payloadSize];
			Buffer.BlockCopy(packetBytes, posInPacket, payload, 0, payload.Length);
			posInPacket += voiceHeader.GetPayloadSize();

			payloadSize = packetBytes.Length-posInPacket;
			if (payloadSize < 0)
			{
				DBG.MSG("CPacket.ParseVoice - Invalid json size\n");
				goto FINALLY;
			}
			// Identical JSON bytes reuse the cached parse. New bytes are parsed, and both caches
			// are replaced only after Import succeeds, so a bad section leaves them as they were.
			if (KBytes.IsByteEqual(packetBytes, posInPacket, payloadSize, prevBytesJson, 0, prevBytesJson.Length))
			{
				prevPacketInfo.CopyTo(ref Info);
			}
			else
			{
				if (!Info.Import(KBytes.GetByteStringUTF8(packetBytes, posInPacket, payloadSize)))
				{
					DBG.MSG("CPacket.ParseVoice - Invalid json format\n");
					goto FINALLY;
				}
				prevBytesJson = new byte[payloadSize];
				Buffer.BlockCopy(packetBytes, posInPacket, prevBytesJson, 0, payloadSize);
				Info.CopyTo(ref prevPacketInfo);
			}

			// Unlike ParseData, this path also takes the clr flag into callInfo.
			RegistResp = Info.reg_resp == "on" ? true : false;
			callInfo.Clr = Info.clr == "on" ? true : false;
			callInfo.Prio = Info.prio == "on" ? true : false;
			ret = true;

			FINALLY:;
			return ret;
		}
		/// <summary>
		/// Treats every byte after the 12-byte header as JSON and also copies msg_body into message
		/// for GetMessage.
		/// </summary>
		public bool ParseData()
		{
			bool ret = false;
			int payloadSize;
			int posInPacket = header.Size();

			payloadSize = packetBytes.Length-posInPacket;
			if (payloadSize < 0)
			{
				DBG.MSG("CPacket.ParseData - Invalid json size\n");
				goto FINALLY;
			}
			if (!Info.Import(KBytes.GetByteStringUTF8(packetBytes, posInPacket, payloadSize)))
			{
				DBG.MSG("CPacket.ParseData - Invalid json format\n");
				goto FINALLY;
			}

			RegistResp = Info.reg_resp == "on" ? true : false;
			callInfo.Prio = Info.prio == "on" ? true : false;
			SetMessage(Info.msg_body);

			ret = true;

			FINALLY:;
			return ret;
		}
		/// <summary>
		/// Set by ParseAuthToken from the JSON "result" value; authSuccessed is true only when it
		/// equals "success", so an empty or any other value counts as failure.
		/// </summary>
		public string authResp { set; get; } = "";
		public bool authSuccessed
		{
			get { return authResp == "success"; }
		}
		/// <summary>
		/// Reads only the "result" key, into a separate JSON object, and leaves Info untouched;
		/// Parse then builds callInfo from whatever Info already holds.
		/// </summary>
		public bool ParseAuthToken()
		{
			bool ret = false;
			try
			{
				int workIdx = header.Size();
				int payloadSize = packetBytes.Length - workIdx;
				if (payloadSize < 0)
				{
					throw new Exception(string.Format("Invalid json size {0}", payloadSize));
				}
				var sJson = KBytes.GetByteStringUTF8(packetBytes, workIdx, payloadSize);
				var json = new CyviLix.KJson();
				if (!json.Import(sJson))
				{
					throw new Exception("Invalid json format " + sJson);
				}
				if (!json.GetValue(null, "result", out string sResult))
				{
					throw new Exception("Invalid json format " + sJson);
				}
				authResp = sResult;
				ret = true;
			}
			catch (Exception e)
			{
				DBG.MSG("CPacket.ParseAuthToken - Exception {0}\n", e.Message);
			}
			return ret;
		}


		/// <summary>
		/// Set on receive from the JSON func value and on send by the SetRemoteControl...Header
		/// methods. Any value but None makes GetPacket send the RemoteControl command when no auth
		/// token is set.
		/// </summary>
		public enum RemoteControlType
		{
			None,
			Info,
			ReProv,
			Other,
		}

		public RemoteControlType remoteControlType = RemoteControlType.None;


		/// <summary>
		/// Fills Info from the JSON after the header, then maps func "info" to Info, "reprov" to
		/// ReProv, and anything else, including a missing func, to Other.
		/// </summary>
		public bool ParseRemoteControl()
		{
			try
			{
				int workIdx = header.Size();
				int payloadSize = packetBytes.Length - workIdx;
				if (payloadSize < 0)
				{
					throw new Exception(string.Format("Invalid json size {0}", payloadSize));
				}
				if (!Info.Import(KBytes.GetByteStringUTF8(packetBytes, workIdx, payloadSize)))
				{
					throw new Exception(string.Format("Invalid json format {0}", payloadSize));
				}
				if (Info?.func == "info")
				{
					remoteControlType = RemoteControlType.Info;
				}
				else if (Info?.func == "reprov")
				{
					remoteControlType = RemoteControlType.ReProv;
				}
				else
				{
					remoteControlType = RemoteControlType.Other;
				}
				return true;
			}
			catch (Exception e)
			{
				DBG.MSG("CPacket.ParseAuthToken - Exception {0}\n", e.Message);
				return false;
			}
		}

		/// <summary>
		/// Entry point for received packets; SetPacket must have run first. Returns false on a
		/// wrong magic, a header shorter than 12 bytes, an unknown command or a failed sub-parse.
		/// </summary>
		public bool Parse()
		{
			bool ret = false;

			// Reading the first four bytes big-endian turns the ASCII "ICGW" into 0x49434757, the
			// MAGIC constant.
			uint magic = KBytes.GetByteUInt32B(packetBytes, 0);
			if (magic != CPacketHeader.MAGIC)
			{
				goto FINALLY;
			}

			if (!header.Set(packetBytes, 0))
			{
				goto FINALLY;
			}

			switch (header.GetCommand())
			{
				case CPacketHeader.Cmd.Data:
					ret = ParseData();
					break;
				case CPacketHeader.Cmd.Voice:
					ret = ParseVoice();
					break;
				case CPacketHeader.Cmd.AuthToken:
					ret = ParseAuthToken();
					break;
				case CPacketHeader.Cmd.RemoteControl:
					ret = ParseRemoteControl();
					break;
				default:
					DBG.MSG("CPacket.Parse - unknown command({0})\n", header.GetCommand());
					break;
			}

			if (!ret)
			{
				goto FINALLY;
			}

			// Runs for every command. After an auth-token packet on a fresh instance, callInfo
			// therefore gets call type None and ids of 65535 from the -1 defaults.
			ret = Info.GetCallInfo(ref callInfo);
			if (ret)
			{
				ret = true;
			}

		FINALLY:
			return ret;
		}
		/// <summary>
		/// Builds the JSON for a voice or data packet from callInfo; call SetCallInfo, and
		/// SetRegistRequest if needed, first.
		/// </summary>
		public void SetHeader()
		{
			Info.SetCallInfo(callInfo);
			if (registRequest)
			{
				Info.term_type = Xamarin.Essentials.AppInfo.Name; 
				Info.ver = Xamarin.Essentials.AppInfo.VersionString; 
				Info.reg_req = "on";
			}
			// Flags are only ever set to "on" here and never reset to "off", so values set earlier
			// on the same Info remain.
			if (callInfo.TacReq  == true) {Info.tac_req  = "on";}
			// Busy and LogOut both become "ng"; any other response leaves tac_resp as it was.
			switch (callInfo.TacResp)
			{
				case CCallInfo.RespInfos.Ok:		Info.tac_resp = "ok";		break;
				case CCallInfo.RespInfos.Busy:		Info.tac_resp = "ng";		break;
				case CCallInfo.RespInfos.LogOut:	Info.tac_resp = "ng";		break;
			}
			switch (callInfo.DataResp)
			{
				case CCallInfo.RespInfos.Ok:		Info.data_resp = "ok";		break;
				case CCallInfo.RespInfos.Busy:		Info.data_resp = "ng";		break;
				case CCallInfo.RespInfos.LogOut:	Info.data_resp = "ng";		break;
			}
			if (callInfo.Clr == true) {Info.clr  = "on";}
			if (callInfo.Prio == true) {Info.prio  = "on";}
		}

		/// <summary>
		/// Copies only call type, ids and talk group into a fresh CCallInfo, so the telephone
		/// number held in callInfo is not used for registration.
		/// </summary>
		public void SetRegistHeader()
		{
			CCallInfo callInfoTemp = new CCallInfo();
			callInfoTemp.CallType	= callInfo.CallType;
			callInfoTemp.SrcID		= callInfo.SrcID;
			callInfoTemp.DstID 		= callInfo.DstID;
			callInfoTemp.TalkGroup	= callInfo.TalkGroup;

			Info.SetCallInfo(callInfoTemp);
			Info.term_type = Xamarin.Essentials.AppInfo.Name; 
			Info.ver = Xamarin.Essentials.AppInfo.VersionString; 
			Info.func = "reg";
		}

		/// <summary>
		/// Puts the text from SetMessage into msg_body; call SetMessage and SetCallInfo before
		/// this.
		/// </summary>
		public void SetMessageHeader()
		{
			Info.SetCallInfo(callInfo);
			Info.func = "message";
			Info.msg_body = GetMessage();
			if (callInfo.TacReq == true) { Info.tac_req = "on"; }
			switch (callInfo.TacResp)
			{
				case CCallInfo.RespInfos.Ok:		Info.tac_resp = "ok";		break;
				case CCallInfo.RespInfos.Busy:		Info.tac_resp = "ng";		break;
				case CCallInfo.RespInfos.LogOut:	Info.tac_resp = "ng";		break;
			}
			switch (callInfo.DataResp)
			{
				case CCallInfo.RespInfos.Ok:		Info.data_resp = "ok";		break;
				case CCallInfo.RespInfos.Busy:		Info.data_resp = "ng";		break;
				case CCallInfo.RespInfos.LogOut:	Info.data_resp = "ng";		break;
			}

			if (callInfo.Prio == true) { Info.prio = "on"; }
		}

		/// <summary>
		/// The GPS text from SetGps goes into msg_body; this and SetGpsPttHeader differ only in
		/// gps_type.
		/// </summary>
		public void SetGpsHeader()
		{
			Info.SetCallInfo(callInfo);
			Info.func = "gps";
			Info.gps_type = "normal";
			Info.msg_body = GetGps();
		}

		public void SetGpsPttHeader()
		{
			Info.SetCallInfo(callInfo);
			Info.func = "gps";
			Info.gps_type = "ptt";
			Info.msg_body = GetGps();
		}

		/// <summary>
		/// Answers a remote "info" request: setting remoteControlType makes GetPacket use the
		/// RemoteControl command, and the app name and version are reported.
		/// </summary>
		public void SetRemoteControlInfoHeader()
		{
			remoteControlType = RemoteControlType.Info;
			Info.func = "info";
			Info.resp = "ok";
			Info.term_type = Xamarin.Essentials.AppInfo.Name;
			Info.ver = Xamarin.Essentials.AppInfo.VersionString;
		}

		public void SetRemoteControlRespHeader()
		{
			remoteControlType = RemoteControlType.ReProv;
			Info.func = "reprov";
			Info.resp = "ok";
		}

		public byte[] GetVoice()
		{
			return payload;
		}

		/// <summary>
		/// Copies len bytes from offset and builds the voice header from callInfo.SeqNo, so
		/// SetCallInfo must come first for the sequence number to be current. Lengths above 65535
		/// keep only their low 16 bits in the size field.
		/// </summary>
		public void SetVoice(byte[ ] bytes, int offset, int len)
		{
			payload = new byte[len];
			Buffer.BlockCopy(bytes, offset, payload, 0, len);

			voiceHeader = new CPacketVoiceHeader();
			voiceHeader.Set((int)callInfo.SeqNo, CPacketVoiceHeader.PayloadType.g711, payload.Length);
		}

		public void SetCallInfo(CCallInfo CallInfo)
		{
			CallInfo.CopyTo(this.callInfo);
		}

		public void SetMessage(string msg)
		{
			message = msg;
		}
		public string GetMessage()
		{
			return message;
		}

		public void SetGps(string gps)
		{
			this.gps = gps;
		}
		public string GetGps()
		{
			return gps;
		}

		public bool RegistResp { get; set; }
		private bool registRequest = false;
		public void SetRegistRequest(bool request)
		{
			registRequest = request;
		}
		/// <summary>
		/// long.MinValue means no reading. It matches the value that makes Export leave rssi out,
		/// and the network type goes out under the key "nw".
		/// </summary>
		public void SetRssi(long rssi, Dalbeza.Shared.Services.RssiNetworkType networkType)
		{
			if (rssi == long.MinValue)
			{
				return;
			}
			Info.rssi = rssi;
			Info.network = networkType.ToString();
		}
		public void SetAuthToken(string token)
		{
			Info.auth_token = token;
		}

		public CCallInfo GetCallInfo()
		{
			return callInfo;
		}

		/// <summary>
		/// Gathers exactly length bytes, starting with remineBytes and then dequeuing chunks. If
		/// the queue runs dry first, everything gathered goes back into remineBytes and null is
		/// returned. Example: length 50, 20 leftover bytes and a 40-byte chunk give 60 bytes, cut
		/// to 50 with 10 kept in remineBytes.
		/// </summary>
		static private CPacket FetchPacket(Queue<byte[]> byteQueue, int length, ref byte[] remineBytes)
		{
			CPacket ret = null;
			byte[] temp;
			byte[] buffer = new byte[0];
			int nowLength = 0;

			if (remineBytes != null && remineBytes.Length != 0)
			{
				Array.Resize(ref buffer, nowLength + remineBytes.Length);
				Buffer.BlockCopy(remineBytes, 0, buffer, nowLength, remineBytes.Length);
				nowLength += remineBytes.Length;
				remineBytes = null;
			}

			while (nowLength < length)
			{
				if (byteQueue.Count == 0)
				{
					remineBytes = buffer;
					buffer = null;
					break;
				}

				temp = byteQueue.Dequeue();
				Array.Resize(ref buffer, nowLength + temp.Length);
				Buffer.BlockCopy(temp, 0, buffer, nowLength, temp.Length);
				nowLength += temp.Length;
			}

			if (buffer != null)
			{
				if (buffer.Length > length)
				{
					remineBytes = new byte[buffer.Length - length];
					Buffer.BlockCopy(buffer, length, remineBytes, 0, remineBytes.Length);
					Array.Resize(ref buffer, length);
				}

				ret = new CPacket();
				ret.SetPacket(buffer);
			}
			return ret;
		}


		/// <summary>
		/// Turns a queue of arbitrary chunks into whole packets. Each round appends one chunk to
		/// the leftover bytes, waits for at least 8 bytes (magic and size), then asks FetchPacket
		/// for 8 + size bytes. Leftover bytes without the magic, or with a negative size, are
		/// dropped as a whole.
		/// </summary>
		static public void BufferQueueToPacketQueue(Queue<byte[]> byteQueue, Queue<CPacket> packetQueue)
		{
			byte[] remineBytes = null;
			CPacket wrkPacket;
			byte[] temp;

			while (byteQueue.Count > 0 || remineBytes != null)
			{
				wrkPacket = null;
				temp = null;

				if (byteQueue.Count > 0)
				{
					temp = byteQueue.Dequeue();
					// remineBytes と結合。
					if(remineBytes!=null && remineBytes.Length!=0)
					{
						int i = remineBytes.Length;
						Array.Resize(ref remineBytes, remineBytes.Length + temp.Length);
						Buffer.BlockCopy(temp, 0, remineBytes, i, temp.Length);
					}
					else
					{
						remineBytes = temp;
					}
				}

				if (remineBytes == null)
				{
					// パケットがない
					break;
				}

				if (remineBytes.Length < 8)
				{
					//残り物が中途半端な時。。。
					DBG.MSG("CPacket.BufferQueueToPacketQueue - Length is short {0}\n", (remineBytes.Length<8));

					if (byteQueue.Count == 0)
					{
						break;
					}

					// Goes back to append the next chunk until magic and size can be read.
					continue;
				}

				UInt32 magic = KBytes.GetByteUInt32B(remineBytes, 0);
				// サイズが負のヘッダーは壊れたパケット
				if (magic == CPacketHeader.MAGIC && KBytes.GetByteInt32L(remineBytes, 4) >= 0)
				{
					// Example: a size field of 272 makes FetchPacket collect 280 bytes, the whole
					// packet including magic and size.
					wrkPacket = FetchPacket(byteQueue, 8 + KBytes.GetByteInt32L(remineBytes, 4), ref remineBytes);
				}
				else
				{
					DBG.MSG("CPacket.BufferQueueToPacketQueue - Broken packet \n");
					DBG.DUMP(remineBytes);
					remineBytes = null;
				}

				if (wrkPacket != null)
				{
					packetQueue.Enqueue(wrkPacket);
				}
				else
				{
					// パケットが足りない
					if (byteQueue.Count == 0)
					{
						break;
					}
				}
			}

			// Unused bytes are put back at the end of byteQueue, so the next call resumes with
			// them.
			if (remineBytes != null && remineBytes.Length != 0)
			{
				//Trashboxにしまっておく
				byteQueue.Enqueue(remineBytes);
			}
		}

	}


	///////////////////////////////////////////////////////////////////////////
	// RayPacketInfo
	///////////////////////////////////////////////////////////////////////////
	public class CPacketInfo
	{
		/// <summary>
		/// Reads each known key from a JSON object. "token", "resp" and "nw" are not read, so those
		/// fields keep earlier values. Returns false only when the text fails to parse.
		/// </summary>
		public bool Import(string strJson)
		{
			bool ret = false;
			var json = new CyviLix.KJson();

			if (!json.Import(strJson))
			{
				goto FINALLY;
			}
			json.GetValue(null, "func", out func);
			json.GetValue(null, "call_type", out call_type);
			json.GetValue(null, "dest_id", out dest_id);
			json.GetValue(null, "src_id", out src_id);
			json.GetValue(null, "talkgrp", out talkgrp);
			json.GetValue(null, "tac_req", out tac_req);
			json.GetValue(null, "tac_resp", out tac_resp);
			json.GetValue(null, "data_resp", out data_resp);
			json.GetValue(null, "rssi", out rssi);
			json.GetValue(null, "prio", out prio);
			json.GetValue(null, "term_type", out term_type);
			json.GetValue(null, "emerg", out emerg);
			json.GetValue(null, "presence", out presence);
			json.GetValue(null, "redundancy", out redundancy);
			json.GetValue(null, "lost", out lost);
			json.GetValue(null, "telnum", out telnum);
			json.GetValue(null, "reg_req", out reg_req);
			json.GetValue(null, "reg_resp", out reg_resp);
			json.GetValue(null, "gps_type", out gps_type);
			json.GetValue(null, "msg_body", out msg_body);
			json.GetValue(null, "ver", out ver);
			json.GetValue(null, "clr", out clr);
			ret = true;

		FINALLY:;
			return ret;
		}

		public bool Export(out byte[ ] output)
		{
			bool ret = false;
			string str;
			output = null;

			ret = Export(out str);
			if (ret)
			{
				output = Encoding.UTF8.GetBytes(str);
				ret = true;
			}
			return ret;
		}

		/// <summary>
		/// Writes only fields that differ from their unset value: null for strings, -1 for ids and
		/// counters, long.MinValue for rssi. auth_token and network go out under "token" and "nw".
		/// A failed SetValue is only logged, and the method still returns true.
		/// </summary>
		public bool Export(out string output)
		{
			bool ret = false;
			CyviLix.KJson json = new CyviLix.KJson();

			if (func != null && !json.SetValue(null, "func", func)) { DBG.MSG("CPacketInfo.Export - json.SetValue (\"func\") failed.\n"); }
			if (call_type != null && !json.SetValue(null, "call_type", call_type)) { DBG.MSG("CPacketInfo.Export - json.SetValue (\"call_type\") failed.\n"); }
			if (dest_id != -1 && !json.SetValue(null, "dest_id", dest_id)) { DBG.MSG("CPacketInfo.Export - json.SetValue (\"dest_id\") failed.\n"); }
			if (src_id != -1 && !json.SetValue(null, "src_id", src_id)) { DBG.MSG("CPacketInfo.Export - json.SetValue (\"src_id\") failed.\n"); }
			if (talkgrp != -1 && !json.SetValue(null, "talkgrp", talkgrp)) { DBG.MSG("CPacketInfo.Export - json.SetValue (\"talkgrp\") failed.\n"); }
			if (tac_req != null && !json.SetValue(null, "tac_req", tac_req)) { DBG.MSG("CPacketInfo.Export - json.SetValue (\"tac_req\") failed.\n"); }
			if (tac_resp != null && !json.SetValue(null, "tac_resp", tac_resp)) { DBG.MSG("CPacketInfo.Export - json.SetValue (\"tac_resp\") failed.\n"); }
			if (data_resp != null && !json.SetValue(null, "data_resp", data_resp)) { DBG.MSG("CPacketInfo.Export - json.SetValue (\"data_resp\") failed.\n"); }
			if (rssi != long.MinValue && !json.SetValue(null, "rssi", rssi)) { DBG.MSG("CPacketInfo.Export - json.SetValue (\"rssi\") failed.\n"); }
			if (prio != null && !json.SetValue(null, "prio", prio)) { DBG.MSG("CPacketInfo.Export - json.SetValue (\"prio\") failed.\n"); }
			if (term_type != null && !json.SetValue(null, "term_type", term_type)) { DBG.MSG("CPacketInfo.Export - json.SetValue (\"term_type\") failed.\n"); }
			if (emerg != null && !json.SetValue(null, "emerg", emerg)) { DBG.MSG("CPacketInfo.Export - json.SetValue (\"emerg\") failed.\n"); }
			if (presence != -1 && !json.SetValue(null, "presence", presence)) { DBG.MSG("CPacketInfo.Export - json.SetValue (\"presence\") failed.\n"); }
			if (redundancy != null && !json.SetValue(null, "redundancy", redundancy)) { DBG.MSG("CPacketInfo.Export - json.SetValue (\"redundancy\") failed.\n"); }
			if (lost != -1 && !json.SetValue(null, "lost", lost)) { DBG.MSG("CPacketInfo.Export - json.SetValue (\"lost\") failed.\n"); }
			if (telnum != null && !json.SetValue(null, "telnum", telnum)) { DBG.MSG("CPacketInfo.Export - json.SetValue (\"telnum\") failed.\n"); }
			if (reg_req != null && !json.SetValue(null, "reg_req", reg_req)) { DBG.MSG("CPacketInfo.Export - json.SetValue (\"reg_req\") failed.\n"); }
			if (reg_resp != null && !json.SetValue(null, "reg_resp", reg_resp)) { DBG.MSG("CPacketInfo.Export - json.SetValue (\"reg_resp\") failed.\n"); }
			if (gps_type != null && !json.SetValue(null, "gps_type", gps_type)) { DBG.MSG("CPacketInfo.Export - json.SetValue (\"gps_type\") failed.\n"); }
			if (msg_body != null && !json.SetValue(null, "msg_body", msg_body)) { DBG.MSG("CPacketInfo.Export - json.SetValue (\"msg_body\") failed.\n"); }
			if (ver != null && !json.SetValue(null, "ver", ver)) { DBG.MSG("CPacketInfo.Export - json.SetValue (\"ver\") failed.\n"); }
			if (clr != null && !json.SetValue(null, "clr", clr)) { DBG.MSG("CPacketInfo.Export - json.SetValue (\"clr\") failed.\n"); }
			if (auth_token != null && !json.SetValue(null, "token", auth_token)) { DBG.MSG("CPacketInfo.Export - json.SetValue (\"auth_token\") failed.\n"); }
			if (resp != null && !json.SetValue(null, "resp", resp)) { DBG.MSG("CPacketInfo.Export - json.SetValue (\"resp\") failed.\n"); }
			if (network != null && !json.SetValue(null, "nw", network)) { DBG.MSG("CPacketInfo.Export - json.SetValue (\"nw\") failed.\n"); }

			output = json.Export(false);
			ret = true;

			return ret;
		}

		public string func;
		public string call_type;
		/// <summary>
		/// -1 means absent: Export skips it, and GetCallInfo turns it into 65535.
		/// </summary>
		public long dest_id = -1;
		public long src_id = -1;
		public long talkgrp = -1;
		public string tac_req;
		public string tac_resp;
		public string data_resp;
		public long rssi = long.MinValue;
		public string prio;
		public string term_type;
		public string emerg;
		public long presence = -1;
		public string redundancy;
		public long lost = -1;
		public string telnum;
		public string reg_req;
		public string reg_resp;
		public string gps_type;
		public string msg_body;
		public string ver;
		public string clr;
		public string auth_token;
		public string resp;
		public string network;


		/// <summary>
		/// Copies every field, including those Import never reads, into an existing object; the
		/// strings are shared, not duplicated.
		/// </summary>
		public void CopyTo(ref CPacketInfo packetInfo)
		{
			packetInfo.func			= func;
			packetInfo.call_type	= call_type;
			packetInfo.dest_id		= dest_id;
			packetInfo.src_id		= src_id;
			packetInfo.talkgrp		= talkgrp;
			packetInfo.tac_req		= tac_req;
			packetInfo.tac_resp		= tac_resp;
			packetInfo.data_resp	= data_resp;
			packetInfo.rssi			= rssi;
			packetInfo.prio			= prio;
			packetInfo.term_type	= term_type;
			packetInfo.emerg		= emerg;
			packetInfo.presence		= presence;
			packetInfo.redundancy	= redundancy;
			packetInfo.lost			= lost;
			packetInfo.telnum		= telnum;
			packetInfo.reg_req		= reg_req;
			packetInfo.reg_resp		= reg_resp;
			packetInfo.gps_type		= gps_type;
			packetInfo.msg_body		= msg_body;
			packetInfo.ver			= ver;
			packetInfo.clr			= clr;
			packetInfo.auth_token = auth_token;
			packetInfo.resp			= resp;
			packetInfo.network		= network;
		}

		/// <summary>
		/// Maps the JSON strings onto callInfo and always returns true. Ids are cut to 16 bits, so
		/// 70000 becomes 4464. Unknown call types and unknown tac_resp values map to None.
		/// </summary>
		public bool GetCallInfo(ref CCallInfo callInfo)
		{
			bool ret = false;

			switch (call_type)
			{
				case "all":			callInfo.CallType = CCallInfo.CallTypes.All; break;
				case "grp":			callInfo.CallType = CCallInfo.CallTypes.Group; break;
				case "indi":		callInfo.CallType = CCallInfo.CallTypes.Individual; break;
				case "tel":			callInfo.CallType = CCallInfo.CallTypes.Tel; break;

				default:			callInfo.CallType = CCallInfo.CallTypes.None; break;
			}

			callInfo.DstID = (ushort)dest_id;
			callInfo.SrcID = (ushort)src_id;
			callInfo.TalkGroup = (ushort)talkgrp;
			callInfo.TelNumber = telnum;

			callInfo.TacReq = (tac_req == "on");
			// "ng" maps to Busy. "no_resp" is accepted only for tac_resp; data_resp knows just
			// "ok" and "ng".
			if(tac_resp=="ok")			callInfo.TacResp = CCallInfo.RespInfos.Ok;
			else if (tac_resp == "ng")	callInfo.TacResp = CCallInfo.RespInfos.Busy;
			else if (tac_resp == "no_resp")	callInfo.TacResp = CCallInfo.RespInfos.NoResponce;
			else						callInfo.TacResp = CCallInfo.RespInfos.None;

			if (data_resp == "ok")		callInfo.DataResp = CCallInfo.RespInfos.Ok;
			else if(data_resp=="ng")	callInfo.DataResp = CCallInfo.RespInfos.Busy;
			else						callInfo.DataResp = CCallInfo.RespInfos.None;


			
			ret = true;

			return ret;
		}

		/// <summary>
		/// Reverse of GetCallInfo for these fields. A CallType outside the four mapped values
		/// leaves call_type unchanged, and telnum is replaced only by a non-empty number.
		/// </summary>
		public bool SetCallInfo(CCallInfo callInfo)
		{
			bool ret = false;

			switch(callInfo.CallType)
			{
				case CCallInfo.CallTypes.All :			call_type = "all"; break;
				case CCallInfo.CallTypes.Group :		call_type = "grp"; break;
				case CCallInfo.CallTypes.Individual :	call_type = "indi"; break;
				case CCallInfo.CallTypes.Tel :			call_type = "tel"; break;
			}

			dest_id = callInfo.DstID;
			src_id = callInfo.SrcID;
			talkgrp = callInfo.TalkGroup;
			if(callInfo.TelNumber!=string.Empty)
			{
				telnum = callInfo.TelNumber;
			}

			ret = true;

			return ret;
		}
	}

}
