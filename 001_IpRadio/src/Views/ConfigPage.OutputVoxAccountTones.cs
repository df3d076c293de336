/*
 * Handlers for the configuration page's streaming output, VOX, account and PTT tone controls. Each
 * handler writes its control's value into the shared settings object with settings.Set, passing
 * false as the third argument. The start page is told through OnConfigChanged, with a change code
 * for that setting, only when Set returns true. The output mode handler also enables or dims the
 * output delay controls, and the adjust and drag-completed handlers notify without storing
 * anything.
 */
using System;
using IpRadio.Dispatcher;
using CyviLix;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace IpRadio.Views
{
    public partial class ConfigPage : ContentPage
    {
        /* Streaming output config */
        #region STREAMINGOUTPUT CONFIG
        private void OnOutputModeChanged(object sender, EventArgs e)
        {
            // The cast requires the sender to be a Picker; any other control would throw
            // InvalidCastException.
            Picker picker = (Picker)sender;
            // SelectedItem is null when the selection is cleared, so nothing is stored or
            // announced then.
            if(picker.SelectedItem != null)
            {
                if(settings.Set(CSettings.Name.output_mode, (string)picker.SelectedItem, false))
                    (Application.Current as App).startPage.OnConfigChanged(MainPage.CFG_CHANGE.OUTPUT_SP_MODE, null);

                // 스트림 아웃풋 딜레이 피커 변경
                if (KEnum.ParseEx<CSettings.OutputMode>((string)settings.Get(CSettings.Name.output_mode, true), CSettings.OutputMode.auto) == CSettings.OutputMode.auto)
                {
                    // 스트림 아웃풋 딜레이 활성화
                    outputDelayPicker.IsEnabled = true;
                    // The mode is read back from settings rather than from the picker, so the
                    // delay controls follow the stored value even when Set returned false.
                    outputDelayPicker.Opacity = 1;
                    outputDelayLabel.Opacity = 1;
                }
                else
                {
                    // 스트림 아웃풋 딜레이 비활성화
                    outputDelayPicker.IsEnabled = false;
                    // In any mode other than auto, the delay picker and its label are disabled and
                    // drawn at 30% opacity.
                    outputDelayPicker.Opacity = 0.3;
                    outputDelayLabel.Opacity = 0.3;
                }
            }
        }

        private void OnOutputDelayChanged(object sender, EventArgs e)
        {
            // Same pattern as the mode handler, but the delay change triggers no other UI updates.
            Picker picker = (Picker)sender;

            if (picker.SelectedItem != null)
            {
                if (settings.Set(CSettings.Name.output_delay, (string)picker.SelectedItem, false))
                    (Application.Current as App).startPage.OnConfigChanged(MainPage.CFG_CHANGE.OUTPUT_SP_DELAY, null);
            }
        }
        #endregion
        /* Vox config */
        #region VOX CONFIG
        private void VoxSw_Toggled(object sender, ToggledEventArgs e)
        {
            // The switch state is read from VoxSw itself rather than from the event arguments.
            if (settings.Set(CSettings.Name.vox_sw, VoxSw.IsToggled, false))
                (Application.Current as App).startPage.OnConfigChanged(MainPage.CFG_CHANGE.VOX, null);
        }

        /// <summary>
        /// Stores nothing and only asks the start page to begin VOX adjustment.
        /// </summary>
        private void VoxAdjustClicked(object sender, EventArgs e)
        {
            (Application.Current as App).startPage.OnConfigChanged(MainPage.CFG_CHANGE.VOX_ADJUST, null);
        }
        #endregion
        /* Account config */
        #region TEXT ACCOUNT CONFIG
        private void AccountSW_Toggled(object sender, ToggledEventArgs e)
        {
            // A true result from Set sends the ACCOUNT change code.
            if (settings.Set(CSettings.Name.account_sw, accountSw.IsToggled, false))
                (Application.Current as App).startPage.OnConfigChanged(MainPage.CFG_CHANGE.ACCOUNT, null);
        }
        #endregion
        /* PTT tone config */
        #region PTT TONE CONFIG
        private void OnPttOnVolumeValueChanged(object sender, EventArgs e)
        {
            // Slider ValueChanged can fire on every step while dragging, and each step that Set
            // accepts sends a volume notification.
            if (settings.Set(CSettings.Name.ptt_on_volume, pttOnVolumeSlider.Value, false))
                (Application.Current as App).startPage.OnConfigChanged(MainPage.CFG_CHANGE.PTT_ON_TONE_VOLUME, null);
        }
        /// <summary>
        /// On drag end the tone-type code is sent, not the volume code, whether or not the value
        /// changed.
        /// </summary>
        private void OnPttOnVolumeDragCompleted(object sender, EventArgs e)
        {
            (Application.Current as App).startPage.OnConfigChanged(MainPage.CFG_CHANGE.PTT_ON_TONE_TYPE, null);
        }

        private void OnPttOnToneValueChanged(object sender, EventArgs e)
        {
            // Same null-guarded flow as the output pickers, storing the selected tone name.
            Picker picker = (Picker)sender;
            if (picker.SelectedItem != null)
            {
                if(settings.Set(CSettings.Name.ptt_on_tone, (string)picker.SelectedItem, false))
                    (Application.Current as App).startPage.OnConfigChanged(MainPage.CFG_CHANGE.PTT_ON_TONE_TYPE, null);
            }
        }

        private void OnPttOffVolumeValueChanged(object sender, EventArgs e)
        {
            // Mirrors the PTT-on volume handler, using the off slider, setting and change code.
            if (settings.Set(CSettings.Name.ptt_off_volume, pttOffVolumeSlider.Value, false))
                (Application.Current as App).startPage.OnConfigChanged(MainPage.CFG_CHANGE.PTT_OFF_TONE_VOLUME, null);
        }
        /// <summary>
        /// Like the PTT-on drag handler, this sends the off tone-type code unconditionally.
        /// </summary>
        private void OnPttOffVolumeDragCompleted(object sender, EventArgs e)
        {
            (Application.Current as App).startPage.OnConfigChanged(MainPage.CFG_CHANGE.PTT_OFF_TONE_TYPE, null);
        }

        private void OnPttOffToneValueChanged(object sender, EventArgs e)
        {
            // The sender must be a Picker, and a cleared selection is ignored.
            Picker picker = (Picker)sender;
            if (picker.SelectedItem != null)
            {
                if (settings.Set(CSettings.Name.ptt_off_tone, (string)picker.SelectedItem, false))
                    (Application.Current as App).startPage.OnConfigChanged(MainPage.CFG_CHANGE.PTT_OFF_TONE_TYPE, null);
            }
        }
        #endregion
    }
}
