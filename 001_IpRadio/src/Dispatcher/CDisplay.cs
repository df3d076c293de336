/*
 * Holds what the screen shows for a call: a state, the send, receive and message call details, and
 * an error text. It tells subscribers through OnRefresh when these change. The setters fill the
 * held data and then queue OnRefresh on the main thread, so handlers run after the setter returns.
 * Refresh instead raises the event at once on the calling thread.
 */
using System;
using Xamarin.Forms;
using Xamarin.Essentials;

namespace IpRadio.Dispatcher
{
    public class CDisplay
    {
        /// <summary>
        /// None, Idle and Ready share the value 0, so they compare equal and StateToStr handles all
        /// three as None. Member order matters, because SetDisplayMessage treats every member after
        /// Error as an error with text.
        /// </summary>
        public enum States
        {
            None,
            Idle = None,
            Ready = None,
            Send,
            Recv,
            ManualSet,
            MsgSend,
            MsgRecv,
            SendandRecv,
            RecvandSend,
            Max,
            Error,
            Error_TacOk,
            Error_NoResponse,
            Error_Busy,
            Error_DataOk,
            Error_DataNg,
        }
        public States State { get; set; }

        /// <summary>
        /// SetDisplay and SetSendDisplay fill these through CopyTo instead of assigning new
        /// objects, so the field references stay the same after construction.
        /// </summary>
        public CCallInfo SendCallInfo = new CCallInfo();
        public CCallInfo RecvCallInfo = new CCallInfo();
        public CCallInfo MsgCallInfo = new CCallInfo();
        public string strMessageText = "";

        public class DisplayArgs : EventArgs
        {
            private CDisplay display;

            public DisplayArgs(CDisplay display)
            {
                this.display = display;
            }
            public CDisplay Display
            {
                get
                {
                    return display;
                }
                set
                {
                    display = value;
                }
            }
        }
        public delegate void DisplayHandler(object sender, DisplayArgs Args);
        public event DisplayHandler OnRefresh;

        public void Refresh()
        {
            OnRefresh?.Invoke(this, new DisplayArgs(this));
        }
        public void SetDisplay(States state, CCallInfo sendcallInfo, CCallInfo recvcallInfo, CCallInfo msgcallInfo)
        {
            States prevState = State;
            State = state;

            sendcallInfo.CopyTo(SendCallInfo);
            recvcallInfo.CopyTo(RecvCallInfo);
            msgcallInfo.CopyTo(MsgCallInfo);

            // A refresh is queued only when the state changed or when any of the three call
            // details carries a non-null message. An unchanged state with no messages is applied
            // without a refresh.
            if (State != prevState || SendCallInfo.GetMessage() != null || RecvCallInfo.GetMessage() != null || MsgCallInfo.GetMessage() != null)
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    OnRefresh?.Invoke(this, new DisplayArgs(this));
                });
            }
        }
        public void SetSendDisplay(CCallInfo sendcallInfo)
        {
            sendcallInfo.CopyTo(SendCallInfo);
            MainThread.BeginInvokeOnMainThread(() =>
            {
                OnRefresh?.Invoke(this, new DisplayArgs(this));
            });
        }
        public void SetDisplayMessage(States state)
        {
            State = state;
            MainThread.BeginInvokeOnMainThread(() =>
                {
                    // Only Error_TacOk through Error_DataNg are greater than Error, so only they
                    // replace strMessageText. For other states the previous text stays and only
                    // the state changes.
                    if (state > States.Error)
                    {
                        strMessageText = StateToStr(state);
                    }
                    OnRefresh?.Invoke(this, new DisplayArgs(this));
                });
        }
        public static string StateToStr(States val)
        {
            // Any state without a resource string, including Send, Recv and Error itself, yields a
            // single space rather than an empty string.
            string str = " ";

            switch (val)
            {
                case States.None: str = " "; break;
                case States.Send: break;
                case States.Recv: break;
                case States.MsgSend: break;
                case States.MsgRecv: break;
                case States.SendandRecv: break;
                case States.RecvandSend: break;
                case States.Error_NoResponse: str = Properties.Resources.IDS_ERROR_NO_RESPONSE; break;
                case States.Error_Busy: str = Properties.Resources.IDS_ERROR_BUSY; break;
                case States.Error_TacOk: str = Properties.Resources.IDS_ERROR_TAC_OK; break;
                case States.Error_DataOk: str = Properties.Resources.IDS_ERROR_DATA_OK; break;
                case States.Error_DataNg: str = Properties.Resources.IDS_ERROR_DATA_NG; break;
                default: break;
            }
            return str;
        }

        public void ClearSendMessage()
        {
            // Does nothing unless the current state is MsgSend; otherwise the state and the send
            // message are left as they are.
            if (State == States.MsgSend)
            {
                State = States.None;
                SendCallInfo.SetMessage("");
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    OnRefresh?.Invoke(this, new DisplayArgs(this));
                });
            }
        }
    }
}
