/*
 * Reports the phone call state as DalbezaPhoneState in two ways. GetCurrentState queries it on
 * demand. OnStateChange pushes changes once Initialize has registered a receiver for the
 * PHONE_STATE broadcast. The nested receiver forwards every intent it gets through its OnEvent
 * event, and the service maps the state extra to the enum.
 */
using System;
using Android.Telephony;
using Android.App;
using Android.Content;       
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Media;
using Android.Telecom;
using Android.Util;
using Android.Runtime;
using Dalbeza.Voice.Service;
using CyviLix;
using DalbezaPhoneState = Dalbeza.Voice.Service.DalbezaPhoneState;


[assembly: Xamarin.Forms.Dependency(typeof(Dalbeza.Droid.PhoneStateService))]
namespace Dalbeza.Droid
{
	public class PhoneStateService : IPhoneStateService
	{
        /// <summary>
        /// BroadcastReceiver補助クラス
        /// </summary>
        public class PhoneBroadcastReceiver : BroadcastReceiver
        {
            public event EventHandler<Intent> OnEvent;
            //------------------------------------------------------------------------------------------------------------------------
            public override void OnReceive (Context context, Intent intent)
            {
                OnEvent?.Invoke (context, intent);
            }
        }

        /// <summary>
        /// Created with the service and subscribed to in Initialize; broadcasts arrive only after
        /// that call.
        /// </summary>
        PhoneBroadcastReceiver receiver = new PhoneBroadcastReceiver();
        public event EventHandler<DalbezaPhoneState> OnStateChange;

        //------------------------------------------------------------------------------------------------------------------------
		public PhoneStateService()
		{
		}

        //------------------------------------------------------------------------------------------------------------------------
        public DalbezaPhoneState GetCurrentState ()
        {
            // Idle is also what the caller gets when the query throws, since the exception is only
            // logged.
            DalbezaPhoneState result = DalbezaPhoneState.Idle;
            try
            {
                // On API 31 and later the per-subscription call state gives Idle, Ringing or
                // OffHook. Older versions use TelecomManager.IsInCall, which yields only OffHook
                // or Idle, never Ringing.
                if (Build.VERSION.SdkInt >= global::Android.OS.BuildVersionCodes.S)
                {
                    var manager = (TelephonyManager)Android.App.Application.Context.GetSystemService(Context.TelephonyService);
                    switch (manager.CallStateForSubscription)
                    {
                        case Android.Telephony.CallState.Idle:
                            result = DalbezaPhoneState.Idle;
                            break;
                        case Android.Telephony.CallState.Ringing:
                            result = DalbezaPhoneState.Ringing;
                            break;
                        case Android.Telephony.CallState.Offhook:
                            result = DalbezaPhoneState.OffHook;
                            break;
                            // Any other call-state value leaves the Idle default.
                            default:
                            break;
                    }
                }
                else
                {
                    var manager = (TelecomManager)Android.App.Application.Context.GetSystemService(Context.TelecomService);

                    if (manager.IsInCall)
                    {
                        result = DalbezaPhoneState.OffHook;
                    }
                    else
                    {
                        result = DalbezaPhoneState.Idle;
                    }
                }
            }
            catch (Exception e)
            {
                DBG.MSG("PhoneStateService.GetCurrentState - Exception {0}\n", e.Message);
            }
            return result;
        }

        //------------------------------------------------------------------------------------------------------------------------
        public void Initialize ()
        {
            var filter = new IntentFilter();
            filter.AddAction("android.intent.action.PHONE_STATE");
            // Each call adds the handler again, and each added copy raises OnStateChange once per
            // broadcast.
            receiver.OnEvent += OnPhoneStateEventReceive;
            global::Android.App.Application.Context.RegisterReceiver(receiver, filter);
        }

        private void OnPhoneStateEventReceive(object sender, Intent intent)
        {
            // The action is checked again here because the helper receiver forwards every intent
            // it receives.
            if (intent.Action == "android.intent.action.PHONE_STATE")
            {
                // The state extra is compared with the TelephonyManager constants. A missing or
                // unmatched value stays Unknown and is still raised.
                var s = intent.GetStringExtra("state");
                DalbezaPhoneState state = DalbezaPhoneState.Unknown;

                DBG.MSG("{0}, state={1}\n", intent, s);

                if (s == TelephonyManager.ExtraStateIdle)
                {
                    state = DalbezaPhoneState.Idle;
                }
                else if (s == TelephonyManager.ExtraStateRinging)
                {
                    state = DalbezaPhoneState.Ringing;
                }
                else if (s == TelephonyManager.ExtraStateOffhook)
                {
                    state = DalbezaPhoneState.OffHook;
                }
                // The sender passed to subscribers is this service, not the receiver.
                OnStateChange?.Invoke(this, state);
            }

        }
    }
}
