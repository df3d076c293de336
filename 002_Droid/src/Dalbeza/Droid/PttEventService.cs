/*
 * Turns push-to-talk button broadcasts into PttEventArgs for the app. The receiver is declared in
 * the manifest for two actions and registered at runtime in Initialize for two actions. Initialize
 * also broadcasts a key-assignment request carrying the package name. Button events are raised
 * through the static OnPttButtonEvent, so receiver instances created by the system still reach
 * subscribers. The static PrevAction drops repeated actions.
 */
using Android.App;
using Android.Content;
using Android.Views;
using CyviLix;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;

using IpRadio.Services;
using PttEventArgs = IpRadio.Services.PttEventArgs;


[assembly: Xamarin.Forms.Dependency(typeof(Dalbeza.Droid.PttEventService))]
namespace Dalbeza.Droid
{
    public class PttEventService : IPttEventService
    {
        /// <summary>
        /// A handler is added to two events. The static one delivers real button presses from any
        /// receiver instance, and the instance receiver's event delivers only events injected
        /// through InvokeKeyEvent.
        /// </summary>
        public event EventHandler<PttEventArgs> OnKeyEvent
        {
            add
            {
                OnPttButtonEvent += value;
                keyReceiver.OnKeyEvent += value;
            }
            remove
            {
                OnPttButtonEvent -= value;
                keyReceiver.OnKeyEvent -= value;
            }
        }
        /// <summary>
        /// Static because the system creates its own receiver instances for the manifest entry,
        /// which have no link to this service object.
        /// </summary>
        public static event EventHandler<PttEventArgs> OnPttButtonEvent;

        /// <summary>
        /// Starts at Up, so an initial Up is dropped and the first Down passes.
        /// </summary>
        static public KeyEventActions PrevAction = KeyEventActions.Up;

        [BroadcastReceiver(Enabled = true, Exported = true)]
        [IntentFilter(new string[] {"com.kyocera.intent.action.PTT_BUTTON",
                                     "com.kodiak.intent.action.PTT_BUTTON",
         })]
        public class KeyReceiverKyocera : BroadcastReceiver
        {
            public void InvokeKeyEvent(PttEventArgs Args)
            {
                if (OnKeyEvent != null)
                    OnKeyEvent(null, Args);
            }
            public event EventHandler<PttEventArgs> OnKeyEvent;
            public override void OnReceive (Context context, Intent intent)
            {
                switch (intent.Action)
                {
                    case "com.kyocera.intent.action.PTT_BUTTON":
                    case "com.cyrus.intent.action.PTT_BUTTON":
                    case "com.kodiak.intent.action.PTT_BUTTON":
                        {
                            // Only a change of action passes. Example: Down, Down, Up gives one
                            // Down and one Up, so key repeats are ignored. PrevAction is updated
                            // even for key codes that are not accepted below.
                            var ev =(KeyEvent) intent.GetParcelableExtra(Intent.ExtraKeyEvent);
                            if (PttEventService.PrevAction != ev.Action)
                            {
                                PttEventService.PrevAction = ev.Action;
                                // Accepted PTT key codes are Refresh, ThumbsUp and the raw values
                                // 1078 and 10000.
                                if((ev.KeyCode==Keycode.Refresh) || (ev.KeyCode==Keycode.ThumbsUp) || ((int)ev.KeyCode==1078)
                                    || ((int)ev.KeyCode==10000))
                                    {
                                    var value = new PttEventArgs { keyType = PttEventArgs.KeyType.Ptt };
                                    // Any action other than Down is reported as Up.
                                    value.state = ev.Action == KeyEventActions.Down ? PttEventArgs.State.Down : PttEventArgs.State.Up;
                                    PttEventService.OnPttButtonEvent?.Invoke(null, value);
                                    }
								}
							}
                            break;
                        // Media-button and other actions are only logged and raise no event.
                        case Intent.ActionMediaButton:
                            {
                                var ev =(KeyEvent) intent.GetParcelableExtra (Intent.ExtraKeyEvent);
                                DBG.MSG("{0}\n", ev);
                            }
                            break;
                        default:
                            {
                                var ev =(KeyEvent) intent.GetParcelableExtra (Intent.ExtraKeyEvent);
                                DBG.MSG("{0} - {1}\n", intent.Action, ev);
                            }
                            break;
					}
				}
			}





		protected KeyReceiverKyocera keyReceiver = new KeyReceiverKyocera ();

		public PttEventService ()
		{
		}

		public void Initialize ()
		{
			var filter = new IntentFilter ();
			// High priority lets this receiver be among the first to get ordered broadcasts.
			filter.Priority = (int)IntentFilterPriority.HighPriority;
			filter.AddAction("com.cyrus.intent.action.PTT_BUTTON");
			filter.AddAction("com.kodiak.intent.action.PTT_BUTTON");

			global::Android.App.Application.Context.RegisterReceiver (keyReceiver, filter);
			AssignkeyPtt (Xamarin.Essentials.AppInfo.PackageName);
		}

        public void InvokeKeyEvent(PttEventArgs Args)
        {
            keyReceiver.InvokeKeyEvent(Args);
        }
        private bool IsAssignKeyPtt ()
		{
			return false;
			}

		/// <summary>
		/// Sends the assign-key broadcast with this package name and the fixed "Kyocera" value; no
		/// reply is read.
		/// </summary>
		public void AssignkeyPtt (string packageName)
		{
			var appClassName = "Kyocera";

			var intent = new Intent ("com.kyocera.intent.action.assignkey");
			intent.PutExtra (Intent.ExtraPackageName, packageName);
			intent.PutExtra ("assignKeyPtt", appClassName);  
			Xamarin.Essentials.Platform.AppContext.SendBroadcast (intent);
			}

		}

}
