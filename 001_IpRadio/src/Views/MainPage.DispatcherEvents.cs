/*
 * Receives dispatcher events on whatever thread raises them and hands every UI change to the main
 * thread through Device.BeginInvokeOnMainThread. It also holds helpers that size labels and
 * recolor buttons from dispatcher state and settings. The PTT image case reads registration and
 * push state from DispatcherCtrl when the posted work runs, not from the event. The VOX case reads
 * cDispatcher the same way, so a burst of events simply redraws from the latest state.
 */
using System;
using Xamarin.Forms;
using IpRadio.Dispatcher;

namespace IpRadio.Views
{
    public partial class MainPage : ContentPage
    {
        // 設定画面からの変更通知 (OnConfigChanged)
        public enum CFG_CHANGE
        {
            HANDS_FREE, PTT_TOGGLED, RECORDING, BLUETOOTH_HEADSET,
            VOICE, MICROPHONE,
            RINGER_VOLUME, RINGER_TONE, MESSAGE_RINGER_VOLUME, MESSAGE_RINGER_TONE, OTHER_RINGER_VOLUME, OTHER_RINGER_TONE,
            MASTER_RELEASE, CAL_INIT_VIB_PATTERN, MESSAGE_VIB_PATTERN,
            OUTPUT_SP_MODE, OUTPUT_SP_DELAY,
            VOX, VOX_ADJUST,
            PTT_ON_TONE_VOLUME, PTT_ON_TONE_TYPE, PTT_OFF_TONE_VOLUME, PTT_OFF_TONE_TYPE,
            DEST_IP, SRC_PORT, ACCOUNT,
        }

        /// <summary>
        /// Event types that no case lists fall through the switch and change nothing on screen.
        /// </summary>
        private void DispatcherEventHandler(object sender, CDispatcherEvent e)
        {
            switch (e.EventType)
            {
                case CDispatcherEvent.Type.UpdateMicLevel:
                    // e.GetDouble() is called inside the lambda, so the level is read from the
                    // event object when the main thread runs the posted work.
                    Device.BeginInvokeOnMainThread(() => UpdateMicLevel(e.GetDouble()));
                    break;
                case CDispatcherEvent.Type.UpdateSpeakerLevel:
                    Device.BeginInvokeOnMainThread(() => UpdateSpeakerLevel(e.GetDouble()));
                    break;
                case CDispatcherEvent.Type.RegistOK:
                case CDispatcherEvent.Type.RegistError:
                case CDispatcherEvent.Type.MicCaptureStart:
                case CDispatcherEvent.Type.MicCaptureEnd:
                case CDispatcherEvent.Type.PttPush:
                case CDispatcherEvent.Type.PttRelease:
                    // Registration, capture and PTT events all lead to the same redraw, which
                    // takes both flags from the controller, so the order in which these six events
                    // arrive does not change the final image.
                    Device.BeginInvokeOnMainThread(() => PttButtonImageChange(DispatcherCtrl.IsRegist_Disp(), DispatcherCtrl.IsPttPush()));
                    break;
                case CDispatcherEvent.Type.VoxOn:
                case CDispatcherEvent.Type.VoxOff:
                case CDispatcherEvent.Type.HeadphoneStatChange:
                    Device.BeginInvokeOnMainThread(() => SetVoxLabel());
                    break;
                case CDispatcherEvent.Type.TelCalling:      //発信中
                    // An outgoing phone call forces PTT off.
                    Device.BeginInvokeOnMainThread(() => SetPttState(CDispatcherCtrl.PttAction.Off));
                    break;
            }
        }

        private void SetMuteLabel()
        {
            // A missing master_release setting counts as false. With it on, a page 400 wide and a
            // mute label 60 wide give the receive label 400 - 60 - 40 = 300.
            if ((bool)settings.Get(CSettings.Name.master_release, false))
            {
                displayMute.IsVisible = true;
                displayRecv.WidthRequest = Width - displayMute.Width - 40;
            }
            else
            {
                displayMute.IsVisible = false;
                displayRecv.WidthRequest = Width - 40;
            }
        }

        private void SetVoxLabel()
        {
            displayVox.IsVisible = cDispatcher.IsVox();
        }

        private void SetTitleSize()
        {
            // Leaves room for two buttons the width of ReturnButton, one on each side: a page 360
            // wide with a 50-wide button gives a title 260 wide.
            MainTitle.WidthRequest = Width - (ReturnButton.Width * 2);
        }

        private void SetIdlistHistoryButton()
        {
            // Border and icon share one color key; the text uses MainBtnText when the list is
            // selected and the grey off key when it is not.
            var on = cDispatcher.idListSel ? "MainBtnOn" : "MainCdBtnOff";
            IdlistButton.BorderColor = (Color)Application.Current.Resources[on];
            IdlistButtonImage.TintColor = (Color)Application.Current.Resources[on];
            IdlistText.TextColor = (Color)Application.Current.Resources[cDispatcher.idListSel ? "MainBtnText" : "MainCdBtnOff"];

            // The history button is greyed only while provisioning apply has failed; otherwise it
            // uses the same "on" colors as a selected ID list.
            var off = cDispatcher.IsProvisioningApplyFailed;
            HistoryButton.BorderColor = (Color)Application.Current.Resources[off ? "MainCdBtnOff" : "MainBtnOn"];
            HistoryButtonImage.TintColor = (Color)Application.Current.Resources[off ? "MainCdBtnOff" : "MainBtnOn"];
            HistoryText.TextColor = (Color)Application.Current.Resources[off ? "MainCdBtnOff" : "MainBtnText"];
        }
    }
}
