/*
 * Shows and edits the app's configuration screen, binding switches, sliders, pickers and a VOX
 * level entry to the shared App.Settings store. The constructor loads switch and slider values
 * once, while OnAppearing refills the pickers, reloads the VOX level, relabels the page from
 * resources and subscribes to dispatcher events that OnDisappearing removes again. Each control
 * handler writes its value with settings.Set and, only when Set returns true, tells the start page
 * which setting changed through OnConfigChanged. Provisioning updates show or hide the recording
 * row, and dispatcher events update the VOX fields, turn PTT off, or jump to the start page on an
 * incoming call.
 */
using System;
using IpRadio.Dispatcher;
using IpRadio.Properties;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace IpRadio.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ConfigPage : ContentPage
    {
        /// <summary>
        /// Shared settings store taken from App.Settings; every handler reads and writes through
        /// it, and OnAppearing reassigns it on each appearance.
        /// </summary>
        CSettings settings;

        /// <summary>
        /// Dispatcher taken from App, used for provisioning data, display call info and the event
        /// subscriptions made in OnAppearing.
        /// </summary>
        CDispatcher cDispatcher;

        public ConfigPage()
        {
            InitializeComponent();

            // Both references are taken after InitializeComponent and before any control is
            // loaded, because the loading lines below read from settings.
            cDispatcher = App.cDispatcher;
            settings = App.Settings;

            // Each cast must match the stored type: a value of another type, or null for the bool
            // and double casts, throws while the page is built. Switches and sliders are loaded
            // only here, not again when the page reappears.
            pttTogglSw.IsToggled = (bool)settings.Get(CSettings.Name.ptt_toggle_sw);
            RecordingSw.IsToggled = (bool)settings.Get(CSettings.Name.recording_sw);
            BluetoothHeadsetSw.IsToggled = (bool)settings.Get(CSettings.Name.bluetooth_headset_sw);
            voiceSlider.Value = (double)settings.Get(CSettings.Name.voice);
            pttOnVolumeSlider.Value = (double)settings.Get(CSettings.Name.ptt_on_volume);
            pttOffVolumeSlider.Value = (double)settings.Get(CSettings.Name.ptt_off_volume);
            microphoneSlider.Value = (double)settings.Get(CSettings.Name.microphone);
            ringerSettingSlider.Value = (double)settings.Get(CSettings.Name.ringer_setting);
            messageringerSettingSlider.Value = (double)settings.Get(CSettings.Name.message_ringer_setting);
            otherringerSettingSlider.Value = (double)settings.Get(CSettings.Name.other_ringer_setting);
            masterReleaseSw.IsToggled = (bool)settings.Get(CSettings.Name.master_release);
            VoxSw.IsToggled = (bool)settings.Get(CSettings.Name.vox_sw);
            // vox_level is kept as a string and shown as text as is; OnAppearing and the VOX
            // events reload it the same way.
            voxLevelEntry.Text = (string)settings.Get(CSettings.Name.vox_level);
            accountSw.IsToggled = (bool)settings.Get(CSettings.Name.account_sw);
        }
        /// <summary>
        /// Shows the four recording row elements only when the provisioning value disp_rec parses
        /// to on, and hides them for any other result.
        /// </summary>
        private void RecordingConfigScreen()
        {
            CyviLix.DBG.MSG("ConfigPage.RecordingScreen\n");
            // The provisioning string is read fresh on every call, so each run reflects the latest
            // provisioning the dispatcher holds.
            CProvConfig.OffOn rec = CyviLix.KEnum.ParseEx(cDispatcher.GetProvConfig().
                                        GetStr(CProvConfig.Name.disp_rec), CProvConfig.OffOn.on);
            if (rec != CProvConfig.OffOn.on)
            {
                RecordingSw.IsVisible = false;
                Recording.IsVisible = false;
                RecordingSLine.IsVisible = false;
                RecordingSpace.IsVisible = false;
            }
            else
            {
                RecordingSw.IsVisible = true;
                Recording.IsVisible = true;
                RecordingSLine.IsVisible = true;
                RecordingSpace.IsVisible = true;
            }
        }
        /// <summary>
        /// Runs on every appearance, so the subscriptions here are paired with removals in
        /// OnDisappearing; without them a second appearance would add the handlers twice and each
        /// event would be handled twice.
        /// </summary>
        protected override void OnAppearing()
        {
            CyviLix.DBG.MSG("ConfigPage.OnAppearing\n");
            base.OnAppearing();

            // Recording visibility is set from current provisioning before subscribing, and
            // OnUpdateProvisioning keeps it current afterwards.
            RecordingConfigScreen();

            settings = App.Settings;
            cDispatcher.OnEventUpdateProvisioning += OnUpdateProvisioning;
            cDispatcher.DispatcherEventHandler += DispatcherEventHandler;

            // ItemsSource is set before SelectedItem so the stored value is looked up in the
            // freshly assigned list.
            ringerBeepTypePicker.ItemsSource = settings.GetArray(CSettings.Name.ringer_tone);
            ringerBeepTypePicker.SelectedItem = settings.Get(CSettings.Name.ringer_tone);

            pttOnTonePicker.ItemsSource = settings.GetArray(CSettings.Name.ptt_on_tone);
            pttOnTonePicker.SelectedItem = settings.Get(CSettings.Name.ptt_on_tone);

            pttOffTonePicker.ItemsSource = settings.GetArray(CSettings.Name.ptt_off_tone);
            pttOffTonePicker.SelectedItem = settings.Get(CSettings.Name.ptt_off_tone);

            callinitvibPatternPicker.ItemsSource = settings.GetArray(CSettings.Name.call_init_vib_pattern);
            callinitvibPatternPicker.SelectedItem = settings.Get(CSettings.Name.call_init_vib_pattern);

            messagevibPatternPicker.ItemsSource = settings.GetArray(CSettings.Name.message_vib_pattern);
            messagevibPatternPicker.SelectedItem = settings.Get(CSettings.Name.message_vib_pattern);

            // The output mode and delay pickers are filled only on Android; on other platforms
            // this method leaves them without items.
            if (Device.RuntimePlatform == "Android")
            {
                outputModePicker.ItemsSource = settings.GetArray(CSettings.Name.output_mode);
                outputModePicker.SelectedItem = settings.Get(CSettings.Name.output_mode);

                outputDelayPicker.ItemsSource = settings.GetArray(CSettings.Name.output_delay);
                outputDelayPicker.SelectedItem = settings.Get(CSettings.Name.output_delay);
            }

            // The entry is enabled only while the page is shown and disabled again in
            // OnDisappearing.
            voxLevelEntry.IsEnabled = true;
            voxLevelEntry.Text = (string)settings.Get(CSettings.Name.vox_level);
            // Also restores the plain VOX adjust label that a completion or failure event may have
            // extended.
            UpdateLabel();
        }
        protected void UpdateLabel()
        {
            // Three labels share IDS_CONFIG_LABEL_TONE_TYPE; the separate volume labels are what
            // tell the ringer, PTT on and PTT off groups apart.
            pttToggl.Text = Properties.Resources.IDS_CONFIG_LABEL_ONE_TOUCH;
            Recording.Text = Properties.Resources.IDS_CONFIG_LABEL_RECORDING;
            BluetoothHeadset.Text = Properties.Resources.IDS_CONFIG_LABEL_BLUETOOTH_HEADSET;
            Account.Text = Properties.Resources.IDS_CONFIG_LABEL_ACCOUNT;

            soundTitle.Text = Properties.Resources.IDS_CONFIG_LABEL_SOUND;
            voiceVolume.Text = Properties.Resources.IDS_CONFIG_LABEL_VOICE_VOL;
            micVolume.Text = Properties.Resources.IDS_CONFIG_LABEL_MIC_VOL;
            ringerVolume.Text = Properties.Resources.IDS_CONFIG_LABEL_RINGER_VOL;
            ringerBeepTypeLabel.Text = Properties.Resources.IDS_CONFIG_LABEL_TONE_TYPE;
            callInitVibPt.Text = Properties.Resources.IDS_CONFIG_LABEL_CALL_INITATION_VIB;
            pttOnToneLabel.Text = Properties.Resources.IDS_CONFIG_LABEL_TONE_TYPE;
            pttOnVolumeLabel.Text = Properties.Resources.IDS_CONFIG_LABEL_PTT_ON_LABEL;
            pttOffToneLabel.Text = Properties.Resources.IDS_CONFIG_LABEL_TONE_TYPE;
            pttOffVolumeLabel.Text = Properties.Resources.IDS_CONFIG_LABEL_PTT_OFF_LABEL;
            msgLabel.Text = Properties.Resources.IDS_CONFIG_LABEL_MSG_RINGER_VOL;
            messageVibrationSw.Text = Properties.Resources.IDS_CONFIG_LABEL_MSG_VIB;
            otherringerVolume.Text = Properties.Resources.IDS_CONFIG_LABEL_OTHER_NOTICE;

            masterRelease.Text = Properties.Resources.IDS_CONFIG_LABEL_MASTER_RELEASE;
            outputModeSw.Text = Properties.Resources.IDS_CONFIG_LABEL_OUTPUT_MODE;
            outputDelayLabel.Text = Properties.Resources.IDS_CONFIG_LABEL_OUTPUT_DELAY;
            Vox.Text = Properties.Resources.IDS_CONFIG_LABEL_VOX;
            VoxLevel.Text = Properties.Resources.IDS_CONFIG_LABEL_VOX_THRESH;
            Vox2.Text = Properties.Resources.IDS_CONFIG_LABEL_VOX_ADJUST;
            VoxSw2.Text = Properties.Resources.IDS_CONFIG_LABEL_VOX_EXECUTE;
        }
        protected override void OnDisappearing()
        {
            CyviLix.DBG.MSG("ConfigPage.OnDisappearing\n");
            base.OnDisappearing();
            cDispatcher.OnEventUpdateProvisioning -= OnUpdateProvisioning;
            cDispatcher.DispatcherEventHandler -= DispatcherEventHandler;
            voxLevelEntry.IsEnabled = false;
        }
        protected override void OnSizeAllocated(double width, double height)
        {
            CyviLix.DBG.MSG("ConfigPage.OnSizeAllocated({0}, {1})\n", width, height);
            base.OnSizeAllocated(width, height); //must be called
            // Stretches the box view to the full allocated page width each time the size changes.
            dalbezaBoxView.WidthRequest = width;
        }
        protected override bool OnBackButtonPressed()
        {
            // Returning true stops the default back navigation, so Back leads to the menu page
            // just as the return button does.
            App.SetMainPage(((App)Application.Current).menuPage);
            return true;
        }
        private void OnReturnButtonClick(object sender, EventArgs e)
        {
            App.SetMainPage(((App)Application.Current).menuPage);
        }
        private void OnUpdateProvisioning(object sender, CProvConfig cfg)
        {
            CyviLix.DBG.MSG("ConfigPage.OnUpdateProvisioning\n");
            // The handler touches UI elements, so the visibility update is queued to the main
            // thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                RecordingConfigScreen();
            });
        }
        private void DispatcherEventHandler(object sender, CDispatcherEvent e)
        {
            // Each handled case queues its UI work to the main thread; the headphone and VoIP mode
            // changes, and any type not listed, are ignored.
            switch (e.EventType)
            {
                case CDispatcherEvent.Type.RecvVoiceNew:    //着信
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        RecvTel();
                    });
                    break;
                case CDispatcherEvent.Type.VoxAdjustComplete:   //Vox調整完了（成功）
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // Appends the completion text to the adjust label and shows the vox_level
                        // now held in settings; the label stays extended until UpdateLabel runs on
                        // the next appearance.
                        Vox2.Text = Properties.Resources.IDS_CONFIG_LABEL_VOX_ADJUST + Properties.Resources.IDS_CONFIG_LABEL_VOX_COMPLETE;
                        voxLevelEntry.Text = (string)settings.Get(CSettings.Name.vox_level);
                    });
                    break;
                case CDispatcherEvent.Type.VoxAdjustFailed:     //Vox調整失敗
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // Same as completion but with the failure text; the entry is still
                        // reloaded so it shows whatever vox_level the settings now hold.
                        Vox2.Text = Properties.Resources.IDS_CONFIG_LABEL_VOX_ADJUST + Properties.Resources.IDS_CONFIG_LABEL_VOX_FAIL;
                        voxLevelEntry.Text = (string)settings.Get(CSettings.Name.vox_level);
                    });
                    break;
                case CDispatcherEvent.Type.VoxLevelSet:     // VOXレベルが更新された時のコールバック
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        voxLevelEntry.Text = (string)settings.Get(CSettings.Name.vox_level);
                    });
                    break;
                case CDispatcherEvent.Type.TelCalling:      //発信中
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // While an outgoing call is in progress, PTT is switched off.
                        App.DispatcherCtrl.SetPttState(CDispatcherCtrl.PttAction.Off);
                    });
                    break;
                case CDispatcherEvent.Type.HeadphoneStatChange:     // Headphone 抜き差し変化を検出
                case CDispatcherEvent.Type.VoIPModeChange:      // VoIP Mode 変化を検出
                    break;
            }
        }
        private void OnVoxLevelCompleted(object sender, EventArgs e)
        {
            // Saves the entry text exactly as typed once the user completes the entry; the start
            // page hears of the VOX change only when Set returns true.
            if (settings.Set(CSettings.Name.vox_level, voxLevelEntry.Text))
            {
                ((App)Application.Current).startPage.OnConfigChanged(MainPage.CFG_CHANGE.VOX);
            }
        }
        private void OnPttToggled(object sender, ToggledEventArgs e)
        {
            // Pattern shared by the switch and slider handlers below: the control's current value
            // is saved, and OnConfigChanged on the start page runs only when Set returns true.
            if (settings.Set(CSettings.Name.ptt_toggle_sw, pttTogglSw.IsToggled))
            {
                ((App)Application.Current).startPage.OnConfigChanged(MainPage.CFG_CHANGE.PTT_TOGGLED);
            }
        }
        private void OnRecording(object sender, ToggledEventArgs e)
        {
            if (settings.Set(CSettings.Name.recording_sw, RecordingSw.IsToggled))
            {
                ((App)Application.Current).startPage.OnConfigChanged(MainPage.CFG_CHANGE.RECORDING);
            }
        }
        private void OnVoiceValueChanged(object sender, EventArgs e)     //スライドバーで音量を設定します。
        {
            // Every value change goes through Set, so the start page gets one VOICE notice per
            // change that Set accepts.
            if (settings.Set(CSettings.Name.voice, voiceSlider.Value))
            {
                ((App)Application.Current).startPage.OnConfigChanged(MainPage.CFG_CHANGE.VOICE);
            }
        }
        private void OnMicrophoneValueChanged(object sender, EventArgs e)
        {
            if (settings.Set(CSettings.Name.microphone, microphoneSlider.Value))
            {
                ((App)Application.Current).startPage.OnConfigChanged(MainPage.CFG_CHANGE.MICROPHONE);
            }
        }
        private void OnRingerVolumeSettingValueChanged(object sender, EventArgs e)  //スライドバーで音量を設定します。
        {
            if (settings.Set(CSettings.Name.ringer_setting, ringerSettingSlider.Value))
            {
                ((App)Application.Current).startPage.OnConfigChanged(MainPage.CFG_CHANGE.RINGER_VOLUME);
            }
        }
        /// <summary>
        /// Writes nothing: the volume was already saved by OnRingerVolumeSettingValueChanged, so
        /// this only sends the RINGER_TONE notice once the drag ends.
        /// </summary>
        private void OnRingerVolumeSettingDragCompleted(object sender, EventArgs e)    //スライドバーを話したら効果音を鳴らします
        {
            ((App)Application.Current).startPage.OnConfigChanged(MainPage.CFG_CHANGE.RINGER_TONE);
        }
        private void OnRingerTypeSettingValueChanged(object sender, EventArgs e)
        {
            Picker picker = (Picker)sender;
            // SelectedItem is null when nothing is selected; the handler then saves nothing and
            // the stored tone is kept.
            if (picker.SelectedItem != null)
            {
                if (settings.Set(CSettings.Name.ringer_tone, (string)picker.SelectedItem))
                {
                    ((App)Application.Current).startPage.OnConfigChanged(MainPage.CFG_CHANGE.RINGER_TONE);
                }
            }
        }
        private void OnMessageRingerSettingValueChanged(object sender, EventArgs e)
        {
            if (settings.Set(CSettings.Name.message_ringer_setting, messageringerSettingSlider.Value))
            {
                ((App)Application.Current).startPage.OnConfigChanged(MainPage.CFG_CHANGE.MESSAGE_RINGER_VOLUME);
            }
        }
        /// <summary>
        /// Like the ringer drag handler, this only sends a tone notice; the message volume itself
        /// is saved in OnMessageRingerSettingValueChanged.
        /// </summary>
        private void OnMessageRingerVolumeDragCompleted(object sender, EventArgs e)
        {
            ((App)Application.Current).startPage.OnConfigChanged(MainPage.CFG_CHANGE.MESSAGE_RINGER_TONE);
        }
        private void OnOtherRingerSettingValueChanged(object sender, EventArgs e)
        {
            if (settings.Set(CSettings.Name.other_ringer_setting, otherringerSettingSlider.Value))
            {
                ((App)Application.Current).startPage.OnConfigChanged(MainPage.CFG_CHANGE.OTHER_RINGER_VOLUME);
            }
        }
        /// <summary>
        /// Notice only; the volume is saved by OnOtherRingerSettingValueChanged.
        /// </summary>
        private void OnOtherRingerVolumeDragCompleted(object sender, EventArgs e)
        {
            ((App)Application.Current).startPage.OnConfigChanged(MainPage.CFG_CHANGE.OTHER_RINGER_TONE);
        }
        private void OnMasterRelease(object sender, ToggledEventArgs e)
        {
            if (settings.Set(CSettings.Name.master_release, masterReleaseSw.IsToggled))
            {
                ((App)Application.Current).startPage.OnConfigChanged(MainPage.CFG_CHANGE.MASTER_RELEASE);
            }
        }
        private void OnCallInitVibPattern(object sender, EventArgs e)
        {
            Picker picker = (Picker)sender;
            // Same null guard as the ringer picker; the selected pattern is saved as its string.
            if (picker.SelectedItem != null)
            {
                if (settings.Set(CSettings.Name.call_init_vib_pattern, (string)picker.SelectedItem))
                {
                    ((App)Application.Current).startPage.OnConfigChanged(MainPage.CFG_CHANGE.CAL_INIT_VIB_PATTERN);
                }
            }
        }
        private void OnMessageVibPattern(object sender, EventArgs e)
        {
            Picker picker = (Picker)sender;
            // Same null guard again; the message pattern is saved and notified only when an item
            // is selected.
            if (picker.SelectedItem != null)
            {
                if (settings.Set(CSettings.Name.message_vib_pattern, (string)picker.SelectedItem))
                {
                    ((App)Application.Current).startPage.OnConfigChanged(MainPage.CFG_CHANGE.MESSAGE_VIB_PATTERN);
                }
            }
        }
        private void TitleSize(object sender, EventArgs e)
        {
            // Title width is the page width minus two return button widths, e.g. a 400 wide page
            // with an 80 wide button gives 240.
            float titleWidth = (float)(Width - (ReturnButton.Width * 2));
            ConfigTitle.WidthRequest = titleWidth;
        }
        /// <summary>
        /// Only a telephone call switches the page to the start page; other call types leave the
        /// config page in place.
        /// </summary>
        private void RecvTel()
        {
            //着信中に画面遷移させる
            if (cDispatcher.GetDisplay().RecvCallInfo.CallType == CCallInfo.CallTypes.Tel)
            {
                App.SetMainPage(((App)Application.Current).startPage);
            }
        }
        private void BluetoothHeadsetSw_Toggled(object sender, ToggledEventArgs e)
        {
            // Same save-then-notify pattern as the other switches, reporting BLUETOOTH_HEADSET to
            // the start page.
            if (settings.Set(CSettings.Name.bluetooth_headset_sw, BluetoothHeadsetSw.IsToggled))
            {
                ((App)Application.Current).startPage.OnConfigChanged(MainPage.CFG_CHANGE.BLUETOOTH_HEADSET);
            }
        }
    }
}
