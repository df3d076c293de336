/*
 * Tracks whether this station is currently sending, receiving or in talk-back after a call, using
 * one bit field plus a send-side and a receive-side CCallInfo. Callers feed outgoing calls through
 * SetSendCallInfo and incoming calls through SetRecvCallInfo. Those calls rank competing calls by
 * the provisioned priorities and may drop the weaker side at once. A 100 ms timer detects when a
 * side goes quiet, runs the talk-back window and finally clears every flag and call type. Each
 * state change is reported through OnEvent with the affected call info. Setup loads the
 * provisioned values, and Start must run before the timer does any work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using CyviLix;

namespace IpRadio.Dispatcher
{
	/// <summary>
	/// システムセッションマネージャ
	/// </summary>
	public class CSessionManager
	{
		#region イベント
		/// <summary>
		/// イベント
		/// </summary>
		public EventHandler<CSessionManagerArgs> OnEvent;
		/// <summary>
		/// イベント発生種別
		/// </summary>
		public enum EventType
		{
			/// <summary>
			/// Each value is raised through OnEvent together with the call info it concerns;
			/// TalkbackCancel is raised with null call info.
			/// </summary>
			None,              //なし
			Recv,              //受信中
			Send,              //送信中
			NewRecv,           //新規受信
			ResumeRecv,        //受信再開
			ChangeSrcRecv,     //受信途中での送信元変更
			NewSend,           //新規送信
			EndSend,           //送信終了
			TalkbackStart,     //トークバック開始
			TalkbackCancel,    //トークバックキャンセル
			TalkbackEnd,       //トークバック終了
			TalkbackEndComplete,//トークバック終了完了
			SendTalkbackEnd,   //送信トークバック終了
			RecvTalkbackEnd,   //受信トークバック終了
			RTPRelease,        //受信RTPリリース
			SendRelease,       //送信リリース
		}
		#endregion

		#region メンバ
		/// <summary>
		/// セッションフラグ
		/// </summary>
		private uint sessionFlags;
		/// <summary>
		/// Sending and receiving use bits 4 and 5; IsTalk and Stop test only these two bits.
		/// </summary>
		private const uint Flags_Sending         = (1<<4);
		private const uint Flags_Recving         = (1<<5);

		/// <summary>
		/// A release bit means that side has gone quiet (receive) or has been ended by the caller
		/// (send); the timer then starts the talk-back window.
		/// </summary>
		private const uint Flags_RecvRelease     = (1<<0);
		private const uint Flags_SendRelease     = (1<<1);

		/// <summary>
		/// TalkbackStart latches while the talk-back window runs, and TalkbackEnd marks that the
		/// window has been closed.
		/// </summary>
		private const uint Flags_TalkbackStart   = (1<<2);
		private const uint Flags_TalkbackEnd     = (1<<3);
		/// <summary>
		/// In C# addition binds before a shift, so this is 1&lt;&lt;22, not (1&lt;&lt;4)+18.
		/// </summary>
		private const uint Flags_TalkbackForceEnd= (1<<4+18);

		/// <summary>
		/// These evaluate to bits 17, 18 and 19 because the sum is taken before the shift.
		/// </summary>
		private const uint Flags_TacReq          = (1<<0+17);
		private const uint Flags_TacResp         = (1<<1+17);
		private const uint Flags_MsgReq          = (1<<2+17);

		/// <summary>
		/// Clear-down bits only count in IsClearDown together with their own side's
		/// sending/receiving bit, and they shorten the talk-back time.
		/// </summary>
		private const uint Flags_SendClearDown   = (1<<20);
		private const uint Flags_RecvClearDown   = (1<<21);

		/// <summary>
		/// 送信側のコール情報
		/// </summary>
		private CCallInfo sendCallInfo = new CCallInfo();
		/// <summary>
		/// 受信側のコール情報
		/// </summary>
		private CCallInfo recvCallInfo = new CCallInfo();
		/// <summary>
		/// トークバック開始の時間
		/// </summary>
		private long talkbackStartTime;

		/// <summary>
		/// トークバック時間計測用のストップウォッチ
		/// </summary>
		private Stopwatch timerSw = new Stopwatch();

		/// <summary>
		/// 100msのタイマ
		/// </summary>
		private KNmTimer nm100msTimer = new KNmTimer();

		/// <summary>
		/// 受信バッファが空の場合にリリースするまでの時間
		/// </summary>
		private int recvReleaseTime = 800;

		/// <summary>
		/// トークバック時間
		/// </summary>
		private int talkBackTime = 5 * 1000;
		/// <summary>
		/// 電話コールのトークバック時間
		/// </summary>
		private int talkBackTimeTel = 15 * 1000;
		/// <summary>
		/// 自システムの確立用コール情報
		/// </summary>
		private CCallInfo registCallinfo = new CCallInfo();

		/// <summary>
		/// 衝突コールで先発着信用保持変数
		/// </summary>
		private CCallInfo firstCallinfo = new CCallInfo();
		/// <summary>
		/// 受信バッファが空かどうか
		/// </summary>
		private bool isRecvBuffEmpty = false;

		/// <summary>
		/// Holds the call that talk-back is reported against; it is a field, so a tick that assigns
		/// nothing reuses the previous tick's value.
		/// </summary>
		private CCallInfo targetCallinfo = null;

		/// <summary>
		/// Native通知の送受信処理の禁止フラグ
		/// </summary>
		private bool notReceivableFlag = false;

		/// <summary>
		/// コール優先度 - デフォルト（本パラメータはプロビジョニングデータで後から設定される。）
		/// </summary>
		private int callPriorityGroup = 252;
		/// <summary>
		/// In the level comparison a larger number ranks higher, so with these defaults Tel &gt;
		/// All &gt; Individual &gt; Group.
		/// </summary>
		private int callPriorityIndi  = 253;
		private int callPriorityAll   = 254;
		private int callPriorityTel   = 255;
		private bool isTalkbackCalling = true;
		#endregion

		#region プロパティ
		/// <summary>
		/// 自システムのID
		/// </summary>
		public ushort MySrcID { get; private set; }
		/// <summary>
		/// 自システムのトークグループ番号
		/// </summary>
		public ushort MyTalkgroup { get; private set; }
		#endregion

		#region 公開処理
		/// <summary>
		/// 起動
		/// </summary>
		public void Start()
		{
			// Stopping first removes any earlier timer subscription, so calling Start twice does
			// not attach the handler twice.
			Stop();
			sessionFlags = 0;
			SetnotReceivableFlag(false);
			// The handler must be attached before the timer starts, so that the first tick already
			// reaches it.
			nm100msTimer.OnTimer += On100msTimer;
			nm100msTimer.Start(100, "CSessionManager.On100msTimer");
			timerSw.Start();
		}
		/// <summary>
		/// 停止
		/// </summary>
		public void Stop()
		{
			// Blocking new receive notifications first keeps a new call from setting the receiving
			// bit while this loop waits.
			SetnotReceivableFlag(true);
			// Waits until the sending and receiving bits have been cleared by the timer handler or
			// by SetSendCallInfo, polling once per second.
			while(IsTalk())
			{
				Thread.Sleep(1000);		// 通話停止処理が完了するまで1秒ごとに待つ。
				DBG.MSG("sessionFlags = {0}\n", sessionFlags);
			}
			timerSw.Stop();
			nm100msTimer.Stop();
			nm100msTimer.OnTimer -= On100msTimer;
		}

		/// <summary>
		/// Native通知の送受信処理の禁止フラグ
		/// </summary>
		/// <param name="set">TRUE:禁止 FALSE:許可(初期値)</param>
		public void SetnotReceivableFlag(bool set)
		{
			notReceivableFlag = set;
		}
		/// <summary>
		/// Native通知の送受信処理の禁止フラグ
		/// </summary>
		/// <returns>TRUE:禁止 FALSE:許可</returns>
		public bool GetnotReceivableFlag()
		{
			return notReceivableFlag;
		}
		/// <summary>
		/// フラグチェック
		/// </summary>
		/// <param name="flags">フラグ</param>
		/// <returns>TRUE:フラグあり</returns>
		private bool IsFlags(uint flags)
		{
			// All requested bits must be set, so passing two flags ORed together tests that both
			// are on, not either.
			return (sessionFlags & flags) == flags;
		}
		/// <summary>
		/// フラグセット
		/// </summary>
		/// <param name="flags">フラグ</param>
		private void AddFlags(uint flags)
		{
			sessionFlags |= flags;
		}
		/// <summary>
		/// フラグリセット
		/// </summary>
		/// <param name="flags">フラグ</param>
		private void DelFlags(uint flags)
		{
			sessionFlags &= ~flags;
		}
		/// <summary>
		/// 送信側コール情報の取得
		/// </summary>
		/// <returns>送信側コール情報</returns>
		public CCallInfo GetSendCallInfo()
		{
			return sendCallInfo;
		}
		/// <summary>
		/// 受信側コール情報の取得
		/// </summary>
		/// <returns>受信側コール情報</returns>
		public CCallInfo GetRecvCallInfo()
		{
			return recvCallInfo;
		}
		/// <summary>
		/// 自システムの確立用コール情報を取得
		/// </summary>
		/// <returns>自システムの確立用コール情報</returns>
		public CCallInfo GetRegistCallInfo()
		{
			// While a received call is active and not being cleared down, the registration call
			// answers that call instead of pointing at this station.
			if ((IsReceiving()) && (!IsRecvClearDown()))
			{
				registCallinfo.CallType = recvCallInfo.CallType;
				// Group and All calls reply to the shared destination; an individual or telephone
				// call replies to the caller's own ID.
				if ((recvCallInfo.CallType == CCallInfo.CallTypes.All) ||
					(recvCallInfo.CallType == CCallInfo.CallTypes.Group))
				{
					registCallinfo.DstID = recvCallInfo.DstID;
				}
				else
				{
					registCallinfo.DstID = recvCallInfo.SrcID;
				}
			}
			else
			{
				// With no usable received call, the registration call is an individual call
				// addressed to this station itself.
				registCallinfo.CallType = CCallInfo.CallTypes.Individual;
				registCallinfo.DstID = MySrcID;
			}
			// The same registCallinfo instance is returned on every call, so its fields change
			// under any caller still holding it.
			registCallinfo.SrcID = MySrcID;
			registCallinfo.TalkGroup = MyTalkgroup;
			return registCallinfo;
		}
		/// <summary>
		/// 受信確認
		/// </summary>
		/// <returns>TRUE:受信</returns>
		public bool IsReceiving()
		{
			return IsFlags(Flags_Recving);
		}
		/// <summary>
		/// 送信確認
		/// </summary>
		/// <returns>TRUE:送信</returns>
		public bool IsSending()
		{
			return IsFlags(Flags_Sending);
		}
		/// <summary>
		/// 通話中確認
		/// </summary>
		/// <returns>TRUE:通話中</returns>
		public bool IsTalk()
		{
			return IsReceiving() || IsSending();
		}
		/// <summary>
		/// 受信側バッファ状態を更新
		/// </summary>
		public void SetRecvBufferEmpty(bool isEmpty)
		{
			isRecvBuffEmpty = isEmpty;
		}
		/// <summary>
		/// 送信側クリアダウン状態を設定
		/// </summary>
		/// <param name="isClearDown">TRUE:クリアダウン中</param>
		public void SetSendClearDown(bool isClearDown)
		{
			if (isClearDown)
			{
				// Clear-down is only recorded while a call is active; clearing it is always
				// allowed.
				if (IsSending() || IsReceiving())		// 送信中+受信中
				{
					DBG.MSG("### SET - Flags_SendClearDown\n");
					AddFlags(Flags_SendClearDown);
				}
			}
			else
			{
				DBG.MSG("### CLR - Flags_SendClearDown\n");
				DelFlags(Flags_SendClearDown);
			}
		}
		/// <summary>
		/// 受信側クリアダウン状態を設定
		/// </summary>
		/// <param name="isClearDown">TRUE:クリアダウン中</param>
		public void SetRecvClearDown(bool isClearDown)
		{
			if (isClearDown)
			{
				if (IsSending()  || IsReceiving())
				{
					DBG.MSG("### SET - Flags_RecvClearDown\n");
					AddFlags(Flags_RecvClearDown);
				}
			}
			else
			{
				DelFlags(Flags_RecvClearDown);
			}
		}
		/// <summary>
		/// Messageリクエストフラグ設定
		/// </summary>
		/// <param name="enable">TRUE:Enable</param>
		public void SetMsgReq(Boolean enable)
		{
			if (enable)
			{
				AddFlags(Flags_MsgReq);
			}
			else
			{
				DelFlags(Flags_MsgReq);
			}
		}
		
		/// <summary>
		/// Talkbackを強制終了させるためのフラグ設定
		/// </summary>
		public void setFlags_TalkbackForeceEnd()
		{
			AddFlags(Flags_TalkbackForceEnd);
		}
		
		/// <summary>
		/// Messageリクエスト状態確認
		/// </summary>
		/// <returns>TRUE:Enable</returns>
		public bool IsMsgReq()
		{
			return IsFlags(Flags_MsgReq);
		}
		/// <summary>
		/// TACリクエストフラグ設定
		/// </summary>
		/// <param name="enable">TRUE:Enable</param>
		public void SetTacReq(Boolean enable)
		{
			if (enable)
			{
				AddFlags(Flags_TacReq);
				// Enabling a TAC request restarts the send call's timing, so the talk-back window
				// counts from the request.
				sendCallInfo.NewCall();		// 送信時間更新
			}
			else
			{
				DelFlags(Flags_TacReq);
			}
		}
		/// <summary>
		/// TACリクエスト状態確認
		/// </summary>
		/// <returns>TRUE:Enable</returns>
		public bool IsTacReq()
		{
			return IsFlags(Flags_TacReq);
		}
		/// <summary>
		/// TACレスポンスフラグ設定
		/// </summary>
		/// <param name="enable">TRUE:Enable</param>
		public void SetTacResp(Boolean enable)
		{
			if (enable)
			{
				AddFlags(Flags_TacResp);
			}
			else
			{
				DelFlags(Flags_TacResp);
			}
		}
		/// <summary>
		/// TACレスポンス状態確認
		/// </summary>
		/// <returns>TRUE:Enable</returns>
		public bool IsTacResp()
		{
			return IsFlags(Flags_TacResp);
		}
		/// <summary>
		/// クリアダウン確認
		/// </summary>
		/// <returns>TRUE:クリアダウン中</returns>
		public bool IsClearDown()
		{
			// Each clear-down bit only counts while its own side is still active, so a stale send
			// clear-down bit with no sending call is ignored.
			return	(IsFlags(Flags_SendClearDown | Flags_Sending)) ||
					(IsFlags(Flags_RecvClearDown | Flags_Recving));
		}
		/// <summary>
		/// 送信側クリアダウン確認
		/// </summary>
		/// <returns>TRUE:送信側クリアダウン中</returns>
		public bool IsSendClearDown()
		{
			return IsFlags(Flags_SendClearDown);
		}
		/// <summary>
		/// 受信側クリアダウン確認
		/// </summary>
		/// <returns>TRUE:受信側クリアダウン中</returns>
		public bool IsRecvClearDown()
		{
			return IsFlags(Flags_RecvClearDown);
		}
		/// <summary>
		/// セットアップ
		/// </summary>
		/// <param name="provConfig">Provisioningデータ</param>
		public void Setup(CProvConfig provConfig)
		{
			// A missing or unparsable setting falls back to on, so talk-back calling stays enabled
			// by default.
			isTalkbackCalling = KEnum.ParseEx<CProvConfig.OffOn>(provConfig.GetStr(CProvConfig.Name.talk_back_calling), CProvConfig.OffOn.on) == CProvConfig.OffOn.on;
			callPriorityGroup = provConfig.GetInt32(CProvConfig.Name.call_priority_group);
			callPriorityIndi  = provConfig.GetInt32(CProvConfig.Name.call_priority_indi);
			callPriorityAll   = provConfig.GetInt32(CProvConfig.Name.call_priority_all);
			callPriorityTel   = provConfig.GetInt32(CProvConfig.Name.call_priority_tel);

			MySrcID = (ushort)provConfig.GetInt32(CProvConfig.Name.uid);
			// Talk-back times are provisioned in seconds and stored in milliseconds, e.g. 5
			// becomes 5000.
			talkBackTime = provConfig.GetInt32(CProvConfig.Name.talk_back_time)*1000;
			talkBackTimeTel = provConfig.GetInt32(CProvConfig.Name.talk_back_time_phone)*1000;
			// The receive release time is taken without scaling, unlike the talk-back times above.
			recvReleaseTime = provConfig.GetInt32(CProvConfig.Name.rtp_release_time);

			sendCallInfo.CallType = CCallInfo.CallTypes.None;
			recvCallInfo.CallType = CCallInfo.CallTypes.None;
			// Resetting the call types and flags here discards any call state that existed before
			// provisioning.
			sessionFlags = 0;
		}
		/// <summary>
		/// トークバックコールの拒否モード
		/// </summary>
		/// <param name="callInfo">受信コール情報</param>
		/// <returns>TRUE:拒否モード</returns>
		public bool IsTalkbackCallingReject(CCallInfo callInfo)
		{
			bool isReject = false;
			if (isTalkbackCalling)
			{
				// The new call is passed as the first argument, so the rejection happens when the
				// call already being received ranks at least as high as the new one.
				if (IsFlags(Flags_Recving) && IsRecvHighPriority(callInfo, GetRecvCallInfo()))
				{
					DBG.MSG("IsTalkbackCallingReject - recv > new call({0})\n", callInfo.SrcID);
					isReject = true;
				}
				else if (IsFlags(Flags_Sending) && IsRecvLowPriority(GetSendCallInfo(), callInfo))
				{
					DBG.MSG("IsTalkbackCallingReject - send > new call({0})\n", callInfo.SrcID);
					isReject = true;
				}
			}
			return isReject;
		}
		/// <summary>
		/// Maps a call type to its provisioned level; any type other than Group, Individual or Tel,
		/// None included, uses the All level.
		/// </summary>
		private int GetPriorityLevel(CCallInfo.CallTypes callType)
		{
			int level;
			if (callType == CCallInfo.CallTypes.Group)
			{
				level = callPriorityGroup;
			}
			else if (callType == CCallInfo.CallTypes.Individual)
			{
				level = callPriorityIndi;
			}
			else if (callType == CCallInfo.CallTypes.Tel)
			{
				level = callPriorityTel;
			}
			else
			{
				level = callPriorityAll;
			}
			return level;
		}
		/// <summary>
		/// 受信時の優先度(高)の判定
		/// </summary>
		/// <param name="sendCall">送信側コールタイプ</param>
		/// <param name="recvCall">受信側コールタイプ</param>
		/// <returns>送信側がコールタイプが高優先の場合TRUE</returns>
		public bool IsRecvHighPriority(CCallInfo sendCall, CCallInfo recvCall)
		{
			// 送信無し、受信先頭、同一コールはfalse
			if ( ((sendCall.CallType==CCallInfo.CallTypes.None) || (recvCall.CallType==CCallInfo.CallTypes.None)) || 
				sendCall.IsSameCall(recvCall))
			{
				// Both arguments must hold a real call, and they must be different calls, for any
				// ranking to apply.
				return false;
			}
			// 優先者で比較
			if (sendCall.Prio != recvCall.Prio)
			{
				// A Prio difference decides the result before group priority or call type are
				// looked at.
				if (recvCall.Prio == true)
				{
					return true;
				}
				else
				{
					return false;
				}
			}
			// グループコールは優先グループで比較
			if ( (sendCall.CallType==CCallInfo.CallTypes.Group) && (recvCall.CallType==CCallInfo.CallTypes.Group) &&
				(sendCall.GroupPrio != recvCall.GroupPrio))
			{
				// Group priority only breaks ties between two group calls.
				if (recvCall.GroupPrio == true)
				{
					return true;
				}
				else
				{
					return false;
				}
			}
			// コールタイプで比較
			if (GetPriorityLevel(sendCall.CallType) <= GetPriorityLevel(recvCall.CallType))
			{
				// Equal levels favour the second argument; e.g. with the defaults Group (252)
				// against Individual (253) gives 252 <= 253, so the result is true.
				return true;
			}
			return false;
		}
		/// <summary>
		/// 受信時の優先度(低)の判定
		/// </summary>
		/// <param name="sendCall">送信側コールタイプ</param>
		/// <param name="recvCall">受信側コールタイプ</param>
		/// <returns>送信側がコールタイプが低優先の場合TRUE</returns>
		public bool IsRecvLowPriority(CCallInfo sendCall, CCallInfo recvCall)
		{
			// As in IsRecvHighPriority, empty or identical calls are never ranked; for a real pair
			// the level step is the strict complement of that method.
			if ( ((sendCall.CallType==CCallInfo.CallTypes.None) || (recvCall.CallType==CCallInfo.CallTypes.None)) || 
				 sendCall.IsSameCall(recvCall))
			{
				return false;
			}
			// 優先者で比較
			if (sendCall.Prio != recvCall.Prio)
			{
				if (recvCall.Prio == false)
				{
					return true;
				}
				else
				{
					return false;
				}
			}
			// グループコールは優先グループで比較
			if ( (sendCall.CallType==CCallInfo.CallTypes.Group) && (recvCall.CallType==CCallInfo.CallTypes.Group) &&
				(sendCall.GroupPrio != recvCall.GroupPrio))
			{
				if (recvCall.GroupPrio == false)
				{
					return true;
				}
				else
				{
					return false;
				}
			}
			// コールタイプで比較
			if (GetPriorityLevel(sendCall.CallType) > GetPriorityLevel(recvCall.CallType))
			{
				// Only a strictly higher first-argument level wins here, so with equal levels both
				// ranking methods leave the receiving side ahead.
				return true;
			}
			return false;
		}
		/// <summary>
		/// トークバック時間の取得
		/// </summary>
		/// <param name="callInfo">コール情報</param>
		/// <returns>トークバック時間</returns>
		public int GetTalkbackTime(CCallInfo callInfo)
		{
			int time;
			// Clear-down shortens talk-back: receive clear-down leaves 100 ms, send clear-down
			// 5000 ms, and receive clear-down is checked first.
			if(IsFlags(Flags_RecvClearDown))
			{
				time = 100;
			}
			else if (IsFlags(Flags_SendClearDown))
			{
				time = 5000;
			}
			else if (callInfo.CallType == CCallInfo.CallTypes.Tel)
			{
				time = talkBackTimeTel;
				// A telephone talk-back time of 0 means no limit, since int.MaxValue milliseconds
				// is never reached in practice.
				if (time == 0)
				{
					time = int.MaxValue;
				}
			}
			else
			{
				time = talkBackTime;		// 5000(デフォ)
			}

			return time;
		}
		/// <summary>
		/// 送信中コール情報を設定(終了含む)
		/// </summary>
		/// <param name="callInfo">コール情報</param>
		public void SetSendCallInfo(CCallInfo callInfo)
		{
			// A null call info ends sending; a non-null one starts or refreshes a send call.
			if (callInfo == null)
			{
				if (IsFlags(Flags_Sending))
				{
					OnEvent?.Invoke(this, new CSessionManagerArgs(EventType.EndSend, sendCallInfo));
				}
				// The TAC request belongs to the ending send call, so it is always dropped here.
				DelFlags(Flags_TacReq);
				// If the received call has not gone quiet and outranks the ending send call,
				// sending is dropped at once and reception resumes, skipping the talk-back window.
				if ((!IsFlags(Flags_RecvRelease)) && (IsRecvHighPriority(sendCallInfo, recvCallInfo)))
				{
					DBG.MSG("CSessionManager.SetSendCallInfo - send stop now ({0}, {1}, {2})\n", sendCallInfo.CallType, sendCallInfo.SrcID, sendCallInfo.DstID);
					OnEvent?.Invoke(this, new CSessionManagerArgs(EventType.SendRelease, sendCallInfo));
					OnEvent?.Invoke(this, new CSessionManagerArgs(EventType.SendTalkbackEnd, sendCallInfo));
					DelFlags(Flags_Sending | Flags_SendRelease | Flags_SendClearDown);
					sendCallInfo.CallType = CCallInfo.CallTypes.None;
					OnEvent?.Invoke(this, new CSessionManagerArgs(EventType.ResumeRecv, recvCallInfo));
				}
				else
				{
					// Otherwise sending is only marked released, and the 100 ms timer runs the
					// talk-back window before clearing it.
					AddFlags(Flags_SendRelease);
					OnEvent?.Invoke(this, new CSessionManagerArgs(EventType.SendRelease, sendCallInfo));
				}
			}
			else
			{
				// Any send activity revives a side that was marked released.
				DelFlags(Flags_SendRelease);
				if (sendCallInfo.IsNewCall(callInfo))
				{
					DelFlags(Flags_TacReq | Flags_TacResp);
					callInfo.CopyTo(sendCallInfo);
					// The sender ID is always this station's, whatever the caller passed in.
					sendCallInfo.SrcID = MySrcID;
					sendCallInfo.NewCall();
					AddFlags(Flags_Sending);
					OnEvent?.Invoke(this, new CSessionManagerArgs(EventType.NewSend, callInfo));
					// A new send call that outranks the active received call drops the reception
					// at once and clears all of its receive-side flags.
					if (IsFlags(Flags_Recving) && (IsRecvLowPriority(callInfo, recvCallInfo)))
					{
						DBG.MSG("CSessionManager.SetSendCallInfo - recv reject ({0}, {1}, {2})\n", recvCallInfo.CallType, recvCallInfo.SrcID, recvCallInfo.DstID);
						OnEvent?.Invoke(this, new CSessionManagerArgs(EventType.RTPRelease, recvCallInfo));
						OnEvent?.Invoke(this, new CSessionManagerArgs(EventType.RecvTalkbackEnd, recvCallInfo));
						DelFlags(Flags_Recving | Flags_RecvRelease | Flags_RecvClearDown);
						recvCallInfo.CallType = CCallInfo.CallTypes.None;
					}
				}
				// The last-activity time is refreshed for every send update; the timer compares
				// elapsed times against it.
				sendCallInfo.UpdateLastTime();
			}
		}
		/// <summary>
		/// 受信中コール情報を設定
		/// </summary>
		/// <param name="callInfo">コール情報</param>
		/// <returns>TRUE:Recvフェーズ成功 FALSE:Recvフェーズ不能</returns>
		public bool SetRecvCallInfo(CCallInfo callInfo)
		{
			bool ret = true;
			// While notifications are blocked (Stop, or before Start) every incoming call is
			// refused.
			if (GetnotReceivableFlag())
			{
				ret = false;
			}
			else if(IsFlags(Flags_Sending) && (IsRecvLowPriority(sendCallInfo, callInfo)))
			{
				// A new call that ranks below the call being sent is refused, and the receive
				// state is left unchanged.
				DBG.MSG("CSessionManager.SetRecvCallInfo - low pri call reject ({0}, {1}, {2})\n", callInfo.CallType, callInfo.SrcID, callInfo.DstID);
				ret = false;
			}
			else if (IsClearDown() && (recvCallInfo.IsSameCall(callInfo)))
			{
				DBG.MSG("CSessionManager.SetRecvCallInfo - IsClearDown reject ({0}, {1}, {2})\n", callInfo.CallType, callInfo.SrcID, callInfo.DstID);
				// A repeat of the call being cleared down is refused, but its timestamp is still
				// refreshed.
				ret = false;
				recvCallInfo.UpdateLastTime();
			}
			else
			{
				if (recvCallInfo.IsNewCall(callInfo))
				{
					// The held first call is reset whenever a different call arrives.
					firstCallinfo.CallType = CCallInfo.CallTypes.None;
					if (IsTalkbackCallingReject(callInfo))
					{
						DBG.MSG("CSessionManager.SetRecvCallInfo - new call reject ({0}, {1}, {2})\n", callInfo.CallType, callInfo.SrcID, callInfo.DstID);
						ret = false;
						// This early return skips the timestamp refresh below, so a rejected call
						// leaves the receive timing untouched.
						return ret;
					}
					else
					{
						DBG.MSG("CSessionManager.SetRecvCallInfo - new call ({0}, {1}, {2})\n", callInfo.CallType, callInfo.SrcID, callInfo.DstID);
						callInfo.CopyTo(recvCallInfo);
						AddFlags(Flags_Recving);
						DelFlags(Flags_RecvRelease | Flags_RecvClearDown);
						recvCallInfo.NewCall();
						// A received call that matches the call being sent is reported as a source
						// change rather than a new reception.
						if (IsFlags(Flags_Sending) && sendCallInfo.IsSameCall(callInfo))
						{
							OnEvent?.Invoke(this, new CSessionManagerArgs(EventType.ChangeSrcRecv, callInfo));
						}
						else
						{
							OnEvent?.Invoke(this, new CSessionManagerArgs(EventType.NewRecv, callInfo));
						}
					}
				}
				else if (recvCallInfo.IsChangeCall(callInfo))
				{
					// The same call from a different source replaces the stored details and clears
					// any release or clear-down on the receive side.
					callInfo.CopyTo(recvCallInfo);
					AddFlags(Flags_Recving);
					DelFlags(Flags_RecvRelease | Flags_RecvClearDown);
					OnEvent?.Invoke(this, new CSessionManagerArgs(EventType.ChangeSrcRecv, callInfo));
				}
				else if (recvCallInfo.GetMessage() != callInfo.GetMessage())
				{
					// Only the message text changed, so the details are copied without raising an
					// event.
					callInfo.CopyTo(recvCallInfo);
				}
				// Every accepted update refreshes the timestamp, which is what keeps the timer
				// from marking the receive side released.
				recvCallInfo.UpdateLastTime();
			}
			return ret;
		}
		#endregion

		#region 内部処理

		/// <summary>
		/// 100msタイマイベントイベント
		/// </summary>
		/// <param name="sender">データソース</param>
		/// <param name="args">イベント引数</param>
		private void On100msTimer(object sender, EventArgs args)
		{
			// The receive side counts as quiet only when both the time since the last update
			// exceeds recvReleaseTime and the buffer is reported empty.
			if (IsFlags(Flags_Recving))
			{
				if ((recvCallInfo.GetElapsedTime() > recvReleaseTime) && (isRecvBuffEmpty))
				{
					// The release flag makes RTPRelease fire once per quiet period rather than on
					// every tick.
					if (!IsFlags(Flags_RecvRelease))
					{
						DBG.MSG("CSessionManager.On100msTimer - Flags_RecvRelease set\n");
						AddFlags(Flags_RecvRelease);
						OnEvent?.Invoke(this, new CSessionManagerArgs(EventType.RTPRelease, recvCallInfo));
					}
				}
				else
				{
					// New traffic after a release clears the flag and raises Recv, so the
					// talk-back logic below sees the side as active again.
					if (IsFlags(Flags_RecvRelease))
					{
						DBG.MSG("CSessionManager.On100msTimer - Flags_RecvRelease clear\n");
						DelFlags(Flags_RecvRelease);
						OnEvent?.Invoke(this, new CSessionManagerArgs(EventType.Recv, recvCallInfo));
					}
				}
			}
			bool bRelease = false;
			// This branch needs both sides active, because IsFlags needs every bit passed to it.
			if (IsFlags(Flags_Sending | Flags_Recving))
			{
				// With both sides active, talk-back starts only when both sides are released.
				bRelease = IsFlags(Flags_SendRelease | Flags_RecvRelease);
				// A smaller elapsed time means more recent activity; if the receive side is newer
				// than the released send side, talk-back follows the received call.
				if (IsFlags(Flags_SendRelease) && (recvCallInfo.GetElapsedTime() < sendCallInfo.GetElapsedTime()))
				{
					targetCallinfo = recvCallInfo;
					// Once the released send call is older than its talk-back time it is dropped,
					// leaving only the receive side.
					if (sendCallInfo.GetElapsedTime() > GetTalkbackTime(sendCallInfo))
					{
						DelFlags(Flags_Sending | Flags_SendRelease);
						OnEvent?.Invoke(this, new CSessionManagerArgs(EventType.SendTalkbackEnd, sendCallInfo));
						sendCallInfo.CallType = CCallInfo.CallTypes.None;
					}
				}
				else if (IsFlags(Flags_RecvRelease) && (recvCallInfo.GetElapsedTime() > sendCallInfo.GetElapsedTime()))
				{
					// The mirror case: if the receive side is released and the send side is newer,
					// talk-back follows the send call.
					targetCallinfo = sendCallInfo;
					if (recvCallInfo.GetElapsedTime() > GetTalkbackTime(recvCallInfo))
					{
						DelFlags(Flags_Recving | Flags_RecvRelease);
						OnEvent?.Invoke(this, new CSessionManagerArgs(EventType.RecvTalkbackEnd, recvCallInfo));
						recvCallInfo.CallType = CCallInfo.CallTypes.None;
					}
				}
			}
			else if (IsFlags(Flags_Sending))
			{
				bRelease = IsFlags(Flags_SendRelease);
				// With one side active, that side's release flag alone decides talk-back.
				targetCallinfo = sendCallInfo;
			}
			else if (IsFlags(Flags_Recving))
			{
				bRelease = IsFlags(Flags_RecvRelease);
				targetCallinfo = recvCallInfo;
			}
			if (bRelease)
			{
				// TalkbackStart is latched so the start event and start time are recorded only
				// once per window.
				if (!IsFlags(Flags_TalkbackStart))
				{
					DBG.MSG("CSessionManager.On100msTimer - TalkbackStart\n");
					AddFlags(Flags_TalkbackStart);
					OnEvent?.Invoke(this, new CSessionManagerArgs(EventType.TalkbackStart, targetCallinfo));
					// The window is measured on the stopwatch started in Start, not on the call
					// timestamps.
					talkbackStartTime = timerSw.ElapsedMilliseconds;
				}
				// When the window passes the talk-back time for the target (e.g. 5000 ms by
				// default), the session ends.
				if (IsFlags(Flags_TalkbackStart) &&
					(!IsFlags(Flags_TalkbackEnd)) &&
					((timerSw.ElapsedMilliseconds - talkbackStartTime) > GetTalkbackTime(targetCallinfo)))
				{
					DBG.MSG("CSessionManager.On100msTimer - TalkbackEnd\n");
					AddFlags(Flags_TalkbackEnd);
					OnEvent?.Invoke(this, new CSessionManagerArgs(EventType.TalkbackEnd, targetCallinfo));
					// Clearing every bit also clears TalkbackStart, so the forced-end block below
					// is skipped on the same tick.
					DelFlags(uint.MaxValue);
					sendCallInfo.CallType = CCallInfo.CallTypes.None;
					recvCallInfo.CallType = CCallInfo.CallTypes.None;
					firstCallinfo.CallType = CCallInfo.CallTypes.None;
					OnEvent?.Invoke(this, new CSessionManagerArgs(EventType.TalkbackEndComplete, targetCallinfo));
				}
				// A forced end set from outside closes an open talk-back window on the next tick,
				// without waiting for the timeout.
				if(IsFlags(Flags_TalkbackStart) &&
					IsFlags(Flags_TalkbackForceEnd))						// Talkback中のボタン連打接続問題対策
				{
					DBG.MSG("CSessionManager.On100msTimer - TalkbackForceEnd\n");
					AddFlags(Flags_TalkbackEnd);
					DelFlags(Flags_TalkbackForceEnd);						// ラッチ回路
					OnEvent?.Invoke(this, new CSessionManagerArgs(EventType.TalkbackEnd, targetCallinfo));
					DelFlags(uint.MaxValue);							// フラグオールクリア
					sendCallInfo.CallType = CCallInfo.CallTypes.None;	// コールタイプなし
					recvCallInfo.CallType = CCallInfo.CallTypes.None;
					firstCallinfo.CallType = CCallInfo.CallTypes.None;	// 通常と同じ
					OnEvent?.Invoke(this, new CSessionManagerArgs(EventType.TalkbackEndComplete, targetCallinfo));	// 完了通知
				}
			}
			else
			{
				// If activity resumed before the window closed, talk-back is cancelled and can
				// start again on a later release.
				if (IsFlags(Flags_TalkbackStart) && (!IsFlags(Flags_TalkbackEnd)))
				{
					DBG.MSG("CSessionManager.On100msTimer - TalkbackCancel\n");
					DelFlags(Flags_TalkbackStart);
					OnEvent?.Invoke(this, new CSessionManagerArgs(EventType.TalkbackCancel, null));
				}
			}
		}
		#endregion
		#region 内部使用メソッド
		/// <summary>
		/// TalkgroupIDを保存する処理
		/// </summary>
		/// <param name="new_talkgrpID"></param>
		public void SetTalkgroup(ushort new_talkgrpID)
		{
			// Only stores the value, which GetRegistCallInfo copies into each registration call.
			this.MyTalkgroup = new_talkgrpID;
		}
		#endregion
	}
}
