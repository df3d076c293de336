/*
 * Carries a dispatcher notification as event arguments: a Type value names what happened, and an
 * optional untyped payload travels with it. The receiver reads the payload back through the getter
 * that casts to the type it expects for that event.
 */
using System;

namespace IpRadio.Dispatcher
{
    public class CDispatcherEvent : EventArgs
    {
        public enum Type
        {
            Initialized, DispatcherStart, DispatcherStop,

            RegistOK, RegistError,
            AuthOK, AuthError, Logout,
            NetworkConnect, NetworkDisconnect,

            MicCaptureStart, MicCaptureEnd,

            PttPush, PttRelease,
            RTPRelease, SendRelease,

            TalkbackEnd, TalkbackEndComplete,
            SendTalkbackEnd, RecvTalkbackEnd,
            SendVoiceNew, RecvVoiceNew, RecvVoiceResume, RecvChangeSrc,
            SendVoice, RecvVoice, SendVoiceEnd,

            SendMessage, RecvMessage,

            TacOk, TacBusy, TacNoResp,
            MsgOk, MsgBusy, MsgNoResp,

            ClearDown,

            UpdateSpeakerLevel,

            UpdateMicLevel,

            VoxOff, VoxOn,
            VoxAdjustComplete,
            VoxAdjustFailed,
            VoxLevelSet,

            HeadphoneStatChange,

            VoIPModeChange,
            TelCalling
        };

        private Type eventType;
        private object val;

        public CDispatcherEvent(Type type, object val = null)
        {
            eventType = type;
            this.val = val;
        }

        public Type EventType { get { return eventType; } }
        public object GetObject() { return val; }
        /// <summary>
        /// GetInt32 and GetDouble unbox the payload, so they throw when it is null or holds a
        /// different boxed type. GetString and GetCallInfo return null for a null payload but throw
        /// on a mismatched type.
        /// </summary>
        public CCallInfo GetCallInfo() { return (CCallInfo)val; }
        public Int32 GetInt32() { return (Int32)val; }
        public string GetString() { return (string)val; }
        public double GetDouble() { return (double)val; }
    }
}
