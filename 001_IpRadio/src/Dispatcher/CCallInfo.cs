/*
 * Holds one call's addressing and flags, plus start and last-update times in milliseconds from
 * Environment.TickCount64, where 0 means unset. The comparison methods decide whether an incoming
 * call is new, the same call, or the same call with a new speaker. CopyTo copies every field,
 * including the private message and times.
 */
using System;

namespace IpRadio.Dispatcher
{
	/// <summary>
	/// 呼(コール)情報
	/// </summary>
	public class CCallInfo
	{
		public enum CallTypes
		{
			None		= 0,
			Group		= 1,
			Individual	= 2,
			All			= 3,
			Tel			= 4,
		}

		public enum RespInfos
		{
			None = 0,
			Ok,
			Busy,
			LogOut,
			NoResponce,
		}

		public CallTypes CallType { get; set; } = CallTypes.None;
		public ushort SrcID { get; set; }
		public ushort DstID { get; set; }
		public ushort TalkGroup { get; set; }
		public string TelNumber { get; set; }
		public bool Prio { get; set; }
		public bool GroupPrio { get; set; }
		public bool TacReq { get; set; }
		public RespInfos TacResp { get; set; } = RespInfos.None;
		public RespInfos DataResp { get; set; } = RespInfos.None;
		public bool Clr { get; set; }
		public ushort SeqNo { get; set; }

		private string message = null;
		private long newCallTime = 0;		// 呼開始時刻(ms), 0:未設定
		private long lastTime = 0;			// 最終更新時刻(ms), 0:未設定

		public string GetMessage()
		{
			return message;
		}

		public void SetMessage(string msg)
		{
			message = msg;
		}

		public void CopyTo(CCallInfo dst)
		{
			dst.CallType	= CallType;
			dst.SrcID		= SrcID;
			dst.DstID		= DstID;
			dst.TalkGroup	= TalkGroup;
			dst.TelNumber	= TelNumber;
			dst.Prio		= Prio;
			dst.GroupPrio	= GroupPrio;
			dst.TacReq		= TacReq;
			dst.TacResp		= TacResp;
			dst.DataResp	= DataResp;
			dst.Clr			= Clr;
			dst.SeqNo		= SeqNo;
			dst.message		= message;
			dst.newCallTime	= newCallTime;
			dst.lastTime	= lastTime;
		}

		/// <summary>同一の呼か (送信と受信で送信元・送信先が入れ替わっても同一)</summary>
		public bool IsSameCall(CCallInfo o)
		{
			// The call types must match; a None call never matches anything because it falls to
			// the default case.
			if (o == null || CallType != o.CallType)
			{
				return false;
			}
			switch (CallType)
			{
				case CallTypes.Group:
				case CallTypes.All:
					// Group and All compare only the destination, so different speakers in talk
					// group 5 count as one call.
					return DstID == o.DstID;
				case CallTypes.Individual:
					// Either direction matches: 1→2 and 2→1 count as the same individual call.
					return (SrcID == o.SrcID && DstID == o.DstID) || (SrcID == o.DstID && DstID == o.SrcID);
				case CallTypes.Tel:
					// Null and empty numbers are treated as equal.
					return (TelNumber ?? "") == (o.TelNumber ?? "");
				default:
					return false;
			}
		}

		/// <summary>新規の呼か (自分が呼なし、または別の呼)</summary>
		public bool IsNewCall(CCallInfo o)
		{
			// A None call is always new; otherwise any call that IsSameCall rejects is new,
			// including a null argument.
			return CallType == CallTypes.None || !IsSameCall(o);
		}

		/// <summary>同一の呼で話者が変わったか</summary>
		public bool IsChangeCall(CCallInfo o)
		{
			// For example, group 5 with source 10 followed by group 5 with source 11 counts as a
			// speaker change.
			return IsSameCall(o) && SrcID != o.SrcID;
		}

		public void NewCall()
		{
			newCallTime = lastTime = Now();
		}

		public void UpdateLastTime()
		{
			lastTime = Now();
		}

		/// <summary>最終更新からの経過時間(ms)、未設定は 0</summary>
		public long GetElapsedTime()
		{
			// Returns 0 both when unset and immediately after an update.
			return lastTime == 0 ? 0 : Now() - lastTime;
		}

		/// <summary>呼開始からの経過時間(ms)、未設定は 0</summary>
		public long GetNewCallElapsedTime()
		{
			return newCallTime == 0 ? 0 : Now() - newCallTime;
		}

		private static long Now()
		{
			// TickCount64 is a monotonic millisecond count, so changes to the wall clock do not
			// affect the elapsed times.
			return Environment.TickCount64;
		}
	}
}
