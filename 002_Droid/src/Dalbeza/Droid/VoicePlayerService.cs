/*
 * Plays 8 kHz mono 16-bit PCM voice through an Android AudioTrack and manages its routing: call
 * mode, speakerphone, Bluetooth SCO and music focus. Start builds the track once, registers a
 * broadcast receiver for Bluetooth or SCO events and starts an interval timer; Stop undoes the
 * receiver, listener and timer but keeps the track for the next Start. Write pushes frames to the
 * playing track and reports how far the queue runs ahead of the play head. The broadcast handler
 * and the timer share isScoConnected, isHeadset and skipCount to decide when to retry starting
 * SCO. The timer also restores the mode and speakerphone after a phone call and copies the ring or
 * music volume onto the voice-call stream.
 */
using System;
using System.Collections.Generic;
using Android.Bluetooth;
using Android.Content;
using Android.Media;
using Android.OS;
using Android.Runtime;
using Dalbeza.Voice.Service;
using CyviLix;
using Xamarin.Forms;

[assembly: Xamarin.Forms.Dependency(typeof(Dalbeza.Droid.VoicePlayerService))]
namespace Dalbeza.Droid
{
    public class VoicePlayerService : IVoicePlayerService
    {
        #region Properties
        /// <summary>
        /// One AudioManager is fetched when the instance is created and used by every method here
        /// for mode, SCO, speakerphone, device and volume calls.
        /// </summary>
        AudioManager audioMgr = Android.App.Application.Context.GetSystemService(Android.Content.Context.AudioService).JavaCast<AudioManager>();
        AudioTrack audioTrack = null;
        int bufferSize;
        /// <summary>
        /// Starts true, so RetryStartBluetoothSco may try SCO before any ACL broadcast has named
        /// the device class; ACL events then set it to true or false.
        /// </summary>
        private bool isHeadset = true;
        private bool isSpeakerphone;
        private bool isBluetoothScoAvailableOffCall;
        /// <summary>
        /// Set by EnableSpeakerphone; when false the interval timer copies the ring or music volume
        /// onto the voice-call stream.
        /// </summary>
        private bool isCurrentInCommunication = true;
        AudioManager.IOnAudioFocusChangeListener audioFocusListener = null;
        AudioAttributes audioAttr;
#pragma warning disable CA1416 // Validate platform compatibility
        /// <summary>
        /// Built once on the Android 8+ mute path and kept, so the later abandon call gets the same
        /// request object that asked for focus.
        /// </summary>
        AudioFocusRequestClass audioFocusReq = null;
#pragma warning restore CA1416 // Validate platform compatibility
        BluetoothBroadcastReceiver receiver;
        IntentFilter filter;
        /// <summary>
        /// Set only from SCO audio-state broadcasts and cleared on ACL disconnect;
        /// IsBluetoothConnected returns it as it stands.
        /// </summary>
        bool isScoConnected = false;
        /// <summary>
        /// Number of timer ticks to wait before the next SCO retry; 0 means retry on the next tick
        /// that gets past the call-state check.
        /// </summary>
        int skipCount = 0;
        /// <summary>
        /// The mode last applied by EnableSpeakerphone; the timer compares the live mode against it
        /// to spot a change made by a phone call.
        /// </summary>
        Android.Media.Mode currentMode = Android.Media.Mode.Normal;
        /// <summary>
        /// Start runs only from Stopped and Stop only from Running; Starting and Stopping exist
        /// only while those methods are executing.
        /// </summary>
        private VoicePlayerState state = VoicePlayerState.Stopped;
        private bool isProxyEnable = false;
        /// <summary>
        /// Cleared by EnableBluetoothHeadset(false); Start, the SCO retry and the device preference
        /// all check it.
        /// </summary>
        private bool isBtEnable = true;
        private BluetoothAdapter bluetoothAdapter;
        private BluetoothHeadsetListener listener = null;
        CyviLix.KNmTimer IntervalTimer = null;
        /// <summary>
        /// Total frames handed to the track since Start, counted as bufferSize / 2 per Write call;
        /// it is compared with the play head to measure the backlog.
        /// </summary>
        long frameCounter = 0;
        /// <summary>
        /// Ticks left in which the timer re-applies mode and speakerphone after the phone state
        /// returns to Idle; while above zero, SCO retries and volume copying are skipped.
        /// </summary>
        long speakerPhoneRetryCount = 0;

        /// <summary>
        /// The fixed rate used both for the buffer-size query and for the AudioTrack format.
        /// </summary>
        int sampleRate
        {
            get
            {
                return 8000;
            }
        }
        #endregion

        /// <summary>
        /// Gets focus changes from the focus requests made by MusicMute and only logs them.
        /// </summary>
        public class MyAudioFocusListener : Java.Lang.Object, AudioManager.IOnAudioFocusChangeListener
        {
            public void OnAudioFocusChange([GeneratedEnum] AudioFocus focusChange)
            {
                CyviLix.DBG.MSG("VoicePlayerService.OnAudioFocusChange - {0}\n", focusChange);
            }
        }
        /// <summary>
        /// Asks for or gives up transient, duckable audio focus so that other playback is ducked or
        /// paused while voice plays. The listener is created once and shared by both SDK paths.
        /// With mute true the request is made and unmute is ignored; with both false nothing
        /// happens.
        /// </summary>
        [Obsolete]
        public void MusicMute(bool mute, bool unmute)
        {
            CyviLix.DBG.MSG("VoicePlayerService.MusicMute - mute={0}, unmute={1}\n", mute, unmute);
            try
            {
                if (audioFocusListener == null)
                {
                        audioFocusListener = new MyAudioFocusListener();
                }

                if (Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.O) // Android 8以上
                {
                    MusicMute_Android_8plus(mute, unmute);
                }
                else // Android 7
                {
                    MusicMute_Android_7(mute, unmute);
                }
            }
            catch (Exception ex)
            {
                CyviLix.DBG.MSG("VoicePlayerService.MusicMute - Exception {0}\n", ex.Message);
            }
        }

        /// <summary>
        /// Does nothing until Start has built audioAttr, because the focus request needs the same
        /// attributes as the voice track.
        /// </summary>
        private void MusicMute_Android_8plus(bool mute, bool unmute)
        {
            try
            {
                AudioManager am = audioMgr;

                // audioAttr is set only in Start when the track is first built, so calling this
                // before any Start leaves focus untouched.
                if (audioAttr != null)
                {
                    // The request accepts delayed focus gain and pauses when ducked; it is reused
                    // for every later mute and unmute.
                    if (audioFocusReq == null)
                    {
#pragma warning disable CA1416 // Validate platform compatibility
                     audioFocusReq = new AudioFocusRequestClass.Builder(AudioFocus.GainTransientMayDuck)
                                    .SetAudioAttributes(audioAttr)
                                    .SetAcceptsDelayedFocusGain(true)
                                    .SetWillPauseWhenDucked(true)
                                    .SetOnAudioFocusChangeListener(audioFocusListener)
                                    .Build();
#pragma warning restore CA1416 // Validate platform compatibility
                    }

                    // mute takes precedence; unmute is checked only when mute is false.
                    if (mute)
                    {
                        AudioFocusRequest result = am.RequestAudioFocus(audioFocusReq);
                        CyviLix.DBG.MSG("VoicePlayerService.MusicMute_Android_8plus - RequestAudioFocus, result={0}\n", result);
                    }
                    else if (unmute)
                    {
                        if (audioFocusReq != null)
                        {
                            AudioFocusRequest result = am.AbandonAudioFocusRequest(audioFocusReq);
                            CyviLix.DBG.MSG("VoicePlayerService.MusicMute_Android_8plus - AbandonAudioFocusRequest, result={0}\n", result);
                            
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CyviLix.DBG.MSG("VoicePlayerService.MusicMute_Android_8plus - Exception {0}\n", ex.Message);
            }
        }

        /// <summary>
        /// Pre-Android 8 path, using the stream-based focus API on the voice-call stream with the
        /// shared listener as the key for abandoning.
        /// </summary>
        [Obsolete]
        private void MusicMute_Android_7(bool mute, bool unmute)
        {
            try
            {
                AudioManager am = audioMgr;

                if (mute)
                {
#pragma warning disable CA1422 // Validate platform compatibility
                    AudioFocusRequest result = am.RequestAudioFocus(audioFocusListener,
#pragma warning restore CA1422 // Validate platform compatibility
                     Stream.VoiceCall,
                     AudioFocus.GainTransientMayDuck);
                    CyviLix.DBG.MSG("VoicePlayerService.MusicMute_Android_7 - RequestAudioFocus, result={0}\n", result);
                }
                else if (unmute)
                {
#pragma warning disable CA1422 // Validate platform compatibility
                    AudioFocusRequest result = am.AbandonAudioFocus(audioFocusListener);
#pragma warning restore CA1422 // Validate platform compatibility
                    CyviLix.DBG.MSG("VoicePlayerService.MusicMute_Android_7 - AbandonAudioFocus, result={0}\n", result);
                }
            }
            catch (Exception ex)
            {
                CyviLix.DBG.MSG("VoicePlayerService.MusicMute_Android_7 - Exception {0}\n", ex.Message);
            }
        }
        
        /// <summary>
        /// Leaves speakerphone alone while Bluetooth SCO is on, so a speakerphone request cannot
        /// pull audio off the headset.
        /// </summary>
        private void AudioMgrSpeakerphoneOn(bool isSpPhone)
        {
            AudioManager am = audioMgr;
            if (am.BluetoothScoOn == false)
            {
                am.SpeakerphoneOn = isSpPhone;
            }
        }
        /// <summary>
        /// Records the speakerphone and communication choice, switches the audio mode only when it
        /// differs from the requested one, then applies speakerphone. The recorded values let the
        /// interval timer re-apply the same state later.
        /// </summary>
        public void EnableSpeakerphone(bool isSpPhone, bool isInCommunication)
        {
            isSpeakerphone = isSpPhone;

            CyviLix.DBG.MSG("EnableSpeakerphone - sp={0}, comm={1}, cur_mode={2}\n", isSpPhone, isInCommunication, audioMgr.Mode);

            try
            {
                AudioManager am = audioMgr;
                isCurrentInCommunication = isInCommunication;
                // Entering communication sets InCommunication before sending the vendor parameter;
                // leaving sends the parameter first and then returns to Normal.
                if (isInCommunication && am.Mode != Android.Media.Mode.InCommunication)
                {
                    am.Mode = Android.Media.Mode.InCommunication;
                    CyviLix.DBG.MSG("EnableSpeakerphone - kc_ptt_mode=multiple\n");
                    am.SetParameters("kc_ptt_mode=multiple");
                }
                else if (isInCommunication == false && am.Mode != Android.Media.Mode.Normal)
                {
                    CyviLix.DBG.MSG("EnableSpeakerphone - kc_ptt_mode=false\n");
                    am.SetParameters("kc_ptt_mode=false");
                    am.Mode = Android.Media.Mode.Normal;
                }
                // Read back from the manager rather than taken from the argument, so the stored
                // mode is whatever the system actually accepted.
                currentMode = am.Mode;

                AudioMgrSpeakerphoneOn(isSpeakerphone);
            }
            catch (Exception ex)
            {
                CyviLix.DBG.MSG("VoicePlayerService.EnableSpeakerphone - Exception {0}\n", ex.Message);
            }
        }

        /// <summary>
        /// Disabling while SCO is up stops SCO at once and returns the track to automatic routing.
        /// Enabling only sets the flag; it takes effect at the next Start or at a timer-driven SCO
        /// retry.
        /// </summary>
        public void EnableBluetoothHeadset(bool enable)
        {
            try
            {
                isBtEnable = enable;

                if (isScoConnected == true && isBtEnable == false)
                {
                    audioMgr.StopBluetoothSco();
                    SetBluetoothPreferred(false);
                }
            }
            catch (Exception ex)
            {
                CyviLix.DBG.MSG("VoicePlayerService.EnableBluetoothHeadset - Exception {0}\n", ex.Message);
            }
        }

        /// <summary>
        /// Returns true only if the track reports Playing after Play. Order matters: the receiver
        /// is registered before the track is played, and SetBluetoothPreferred runs after the track
        /// exists, because it does nothing without a track.
        /// </summary>
        public bool Start()
        {
            bool result = false;

            CyviLix.DBG.MSG("VoicePlayerService.Start - called");

            // A second Start while Running returns false without touching anything.
            if (state != VoicePlayerState.Stopped)
            {
                CyviLix.DBG.MSG("***** VoicePlayerService.Start - skip(state is {0}.)", state);
                return (result);
            }
            state = VoicePlayerState.Starting;
            frameCounter = 0;

            // Read again on each Start and used by RetryStartBluetoothSco to decide whether SCO
            // may be started outside a call.
            isBluetoothScoAvailableOffCall = audioMgr.IsBluetoothScoAvailableOffCall;

            // The timer is created only if none exists; Stop sets it back to null, so each Start
            // after Stop makes a fresh one wired to OnIntervalTimer.
            if (IntervalTimer == null)
            {
                IntervalTimer = new CyviLix.KNmTimer();
                IntervalTimer.OnTimer += OnIntervalTimer;
                IntervalTimer.Start(1000, "VoicePlayerService");
            }

            // With the proxy flag set, the headset and A2DP profile proxies are requested and
            // headset profile broadcasts are watched; otherwise only SCO audio-state and ACL
            // connect or disconnect broadcasts are watched. With Bluetooth disabled no receiver is
            // registered.
            if ((isProxyEnable == true) && (isBtEnable == true))
            {

                BluetoothManager bManager = Android.App.Application.Context.GetSystemService(Android.Content.Context.BluetoothService).JavaCast<BluetoothManager>();
                bluetoothAdapter = bManager.Adapter;

                listener = new BluetoothHeadsetListener();

                // プロファイルのプロキシオブジェクトのセットアップ
                bluetoothAdapter.GetProfileProxy(Android.App.Application.Context, listener, ProfileType.Headset); // BluetoothProfile.HEADSET
                bluetoothAdapter.GetProfileProxy(Android.App.Application.Context, listener, ProfileType.A2dp);   // BluetoothProfile.A2DP

                // Intent filter for incoming connection state change.
                filter = new IntentFilter();
                filter.AddAction("android.bluetooth.headset.profile.action.AUDIO_STATE_CHANGED");      // BluetoothHeadset.ActionAudioStateChanged
                filter.AddAction("android.bluetooth.headset.profile.action.CONNECTION_STATE_CHANGED"); // BluetoothHeadset.ActionConnectionStateChanged
                filter.AddAction("android.bluetooth.headset.action.VENDOR_SPECIFIC_HEADSET_EVENT");    // BluetoothHeadset.ActionVendorSpecificHeadsetEvent
                filter.AddAction(Intent.ActionMediaButton);

                // Registering for intent 
                receiver = new BluetoothBroadcastReceiver();
                receiver.OnEvent += OnBlutoothEventReceive;
                Android.App.Application.Context.RegisterReceiver(receiver, filter);
            }
            else if (isBtEnable == true)
            {
                // Intent filter for incoming connection state change.
                filter = new IntentFilter();
                filter.AddAction("android.media.ACTION_SCO_AUDIO_STATE_UPDATED");
                filter.AddAction(BluetoothDevice.ActionAclConnected);
                filter.AddAction(BluetoothDevice.ActionAclDisconnected);
                filter.AddAction(Intent.ActionMediaButton);

                // Registering 
                receiver = new BluetoothBroadcastReceiver();
                receiver.OnEvent += OnBlutoothEventReceive;
                Android.App.Application.Context.RegisterReceiver(receiver, filter);
            }

            // The track is built only once per instance; Stop stops it but does not release it, so
            // later Starts reuse it.
            if (audioTrack == null)
            {
                bufferSize = AudioRecord.GetMinBufferSize(sampleRate, ChannelIn.Mono, Android.Media.Encoding.Pcm16bit);

                // If the query returns 0, a 40 ms buffer is used: 8000 × 2 bytes × 40 / 1000 = 640
                // bytes.
                if (bufferSize == 0)
                {
                    bufferSize = (int)((float)sampleRate * 2.0f * (float)40 / 1000.0f); // 2/40mSec
                }

                AudioTrack.Builder builder = new AudioTrack.Builder();

                // build and initialise AudioTrack instance
                audioAttr = new AudioAttributes.Builder().SetUsage(AudioUsageKind.VoiceCommunication).SetContentType(AudioContentType.Speech).Build();
                // The same attributes are kept in audioAttr for the Android 8+ focus request.
                builder.SetAudioAttributes(audioAttr);
                builder.SetAudioFormat(new AudioFormat.Builder().SetEncoding(Android.Media.Encoding.Pcm16bit).SetSampleRate(sampleRate).SetChannelMask(ChannelOut.Mono).Build());
                builder.SetTransferMode(AudioTrackMode.Stream);
                audioTrack = builder.Build();
                audioTrack.SetVolume(1.0f);
            }

            // Chooses the first Bluetooth SCO output when Bluetooth is enabled, or automatic
            // routing when it is not.
            SetBluetoothPreferred(isBtEnable);
            audioTrack.Play();
            if (audioTrack.PlayState == PlayState.Playing)
            {
                result = true;
                
                CyviLix.DBG.MSG("OnBufferCompletedNext - audioTrack.Play {0}\n", audioTrack.PlayState);
            }

            // Reaches Running even when Play did not start playback, so Stop is still accepted
            // afterwards; only the return value shows the failure.
            state = VoicePlayerState.Running;

            CyviLix.DBG.MSG("VoicePlayerService.Start - end");
            return result;
        }
        /// <summary>
        /// Returns true only when called in Running. It unregisters and disposes the receiver and
        /// listener and stops the timer; SCO is not stopped here.
        /// </summary>
        public bool Stop()
        {
            bool result = false;

            CyviLix.DBG.MSG("VoicePlayerService.Stop - called");

            if (state != VoicePlayerState.Running)
            {
                CyviLix.DBG.MSG("***** VoicePlayerService.Stop - skip(state is {0}.)", state);
                return (result);
            }
            state = VoicePlayerState.Stopping;

            // Stopped but kept, so the next Start only needs Play.
            if (audioTrack != null)
            {
                audioTrack.Stop();
            }

            if (receiver != null)
            {
                receiver.OnEvent -= OnBlutoothEventReceive;
                Android.App.Application.Context.UnregisterReceiver(receiver);
                receiver.Dispose();
                receiver = null;
            }

            if (listener != null)
            {
                listener.Dispose();
                listener = null;
            }

            // 停止中は音量や Bluetooth の再設定をしない (Start で作り直す)
            if (IntervalTimer != null)
            {
                IntervalTimer.OnTimer -= OnIntervalTimer;
                IntervalTimer.Stop();
                IntervalTimer = null;
            }

            result = true;

            state = VoicePlayerState.Stopped;

            CyviLix.DBG.MSG("VoicePlayerService.Stop - end");
            return result;
        }
        /// <summary>
        /// Returns 0 when there is no track or it is not playing, and also when the write throws;
        /// the data is dropped in those cases.
        /// </summary>
        public int Write(byte[] VoiceBytes, int VoiceLen)
        {
            int result = 0;

            if (audioTrack != null)
            {
                if (audioTrack.PlayState == PlayState.Playing)
                {
                    try
                    {
                        // Buffers queued ahead of the play head, taken before this write is
                        // counted. Example with bufferSize 640: each call counts 320 frames; after
                        // 5 calls frameCounter is 1600, and with the head at 960 this returns
                        // (1600 − 960) / 320 = 2.
                        result = (int)(frameCounter - audioTrack.PlaybackHeadPosition) / (bufferSize / 2);
                        int written;
                        // Counted as one buffer whatever VoiceLen is.
                        frameCounter += bufferSize / 2;
                        written = audioTrack.Write(VoiceBytes, 0, VoiceLen, WriteMode.Blocking);
                    }
                    catch (Exception ex)
                    {
                        CyviLix.DBG.MSG("OnBufferCompletedNext - audioTrack.Write() :: Error: {0}\n", ex.Message);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Runs only when SCO may be started off-call, is not already on, the last ACL device was a
        /// headset, Bluetooth is enabled and the proxy path is off.
        /// </summary>
        private void RetryStartBluetoothSco()
        {
            try
            {
                AudioManager am = audioMgr;

                if (isBluetoothScoAvailableOffCall == true && audioMgr.BluetoothScoOn == false && isHeadset == true && isBtEnable == true && isProxyEnable == false)
                {
                    // Stopping first makes each retry a fresh start instead of a repeated start
                    // request.
                    am.StopBluetoothSco();
                    am.StartBluetoothSco();
                }
            }
            catch (Exception ex)
            {
                CyviLix.DBG.MSG("VoicePlayerService.RetryStartBluetoothSco - Exception {0}\n", ex.Message);
            }
        }

        /// <summary>
        /// false clears the preferred device and re-applies speakerphone; true prefers the first
        /// Bluetooth SCO output. When no SCO output is listed, the current preference is left as it
        /// is.
        /// </summary>
        private void SetBluetoothPreferred(bool enable)
        {
            if (audioTrack == null)
            {
                return;
            }

            if (enable == false)
            {
                CyviLix.DBG.MSG("VoicePlayerService.SetBluetoothPreferred - Auto");
                // null hands output routing back to the system.
                audioTrack.SetPreferredDevice(null);

                AudioMgrSpeakerphoneOn(isSpeakerphone);
            }
            else
            {
                // 接続可能なBluetoothスピーカーを検索する
                AudioDeviceInfo bluetoothDevice = null;
                // Only the first Bluetooth SCO output is used; every output is logged up to that
                // point.
                foreach (var dev in audioMgr.GetDevices(GetDevicesTargets.Outputs))
                {
                    CyviLix.DBG.MSG(string.Format("VoicePlayerService.SetBluetoothPreferred - List: {0}/{1}/{2}", dev.Type, dev.ProductName, dev.ProductNameFormatted));
                    if (dev.Type == AudioDeviceType.BluetoothSco)
                    {
                        bluetoothDevice = dev;
                        break;
                    }
                }

                // Bluetoothスピーカー
                if (bluetoothDevice != null)
                {
                    CyviLix.DBG.MSG(string.Format("VoicePlayerService.SetBluetoothPreferred - Preferred: {0}/{1}/{2}, sco={3}", bluetoothDevice.Type, bluetoothDevice.ProductName, bluetoothDevice.ProductNameFormatted, isScoConnected));

                    audioTrack.SetPreferredDevice(bluetoothDevice);
                }
            }
        }
        /// <summary>
        /// Turns Bluetooth broadcasts into the shared flags read by the timer and the routing
        /// methods; headset profile broadcasts are only logged.
        /// </summary>
        private void OnBlutoothEventReceive(object sender, Intent intent)
        {
            if (intent.Action == "android.media.ACTION_SCO_AUDIO_STATE_UPDATED")
            {
                // A missing extra gives -1, which matches no case and goes to the default log
                // branch.
                Android.Media.ScoAudioState scoState = (ScoAudioState)intent.GetIntExtra(AudioManager.ExtraScoAudioState, -1);

                switch (scoState)
                {
                    case ScoAudioState.Connected:
                        CyviLix.DBG.MSG("##### OnBlutoothEventReceive - ScoAudioState.Connected\n");
                        isScoConnected = true;
                        SetBluetoothPreferred(true);
                        break;

                    case ScoAudioState.Disconnected:
                        // Losing a connected link allows a retry on the next tick; a disconnect
                        // without a prior connection waits 3 ticks, and Connecting waits 5 to let
                        // the attempt finish.
                        if (isScoConnected == true)
                        {
                            skipCount = 0;
                        }
                        else
                        {
                            skipCount = 3;
                        }
                        isScoConnected = false;
                        break;

                    case ScoAudioState.Connecting:
                        skipCount = 5;
                        break;

                    default:
                        CyviLix.DBG.MSG("##### OnBlutoothEventReceive - ScoAudioState.{0}\n", scoState);
                        break;
                }
            }
            else if (intent.Action == BluetoothDevice.ActionAclConnected)
            {
                CyviLix.DBG.MSG("##### OnBlutoothEventReceive - ActionAclConnected\n");

                // Only hands-free and wearable-headset classes count as headsets that
                // RetryStartBluetoothSco may connect to; any other ACL device clears the flag.
                BluetoothDevice device = (BluetoothDevice)intent.GetParcelableExtra(BluetoothDevice.ExtraDevice);
                var btc = device.BluetoothClass;

                if ((btc.DeviceClass == DeviceClass.AudioVideoHandsfree) || (btc.DeviceClass == DeviceClass.AudioVideoWearableHeadset))
                {
                    isHeadset = true;
                }
                else
                {
                    isHeadset = false;
                }
            }
            else if (intent.Action == BluetoothDevice.ActionAclDisconnected)
            {
                CyviLix.DBG.MSG("##### OnBlutoothEventReceive - ActionAclDisconnected\n");

                // Flags are cleared before the SCO calls so that they stay cleared even if those
                // calls throw.
                isScoConnected = false;
                isHeadset = false;
                try
                {
                    audioMgr.StopBluetoothSco();
                    SetBluetoothPreferred(false);
                }
                catch (Exception ex)
                {
                    CyviLix.DBG.MSG("VoicePlayerService.OnBlutoothEventReceive - Exception {0}\n", ex.Message);
                }
            }
            else if (intent.Action == "android.bluetooth.headset.profile.action.AUDIO_STATE_CHANGED")
            {
                // Headset audio and connection states are logged only; no flag or route changes
                // here.
                Android.Bluetooth.HeadsetAudioState audioState = (Android.Bluetooth.HeadsetAudioState)intent.GetIntExtra(BluetoothProfile.ExtraState, -1);

                switch (audioState)
                {
                    case HeadsetAudioState.AudioConnected:
                        CyviLix.DBG.MSG("##### OnBlutoothEventReceive - HeadsetAudioState.AudioConnected\n");
                        break;

                    case HeadsetAudioState.AudioConnecting:
                        CyviLix.DBG.MSG("##### OnBlutoothEventReceive - HeadsetAudioState.AudioConnecting\n");
                        break;

                    case HeadsetAudioState.AudioDisconnected:
                        CyviLix.DBG.MSG("##### OnBlutoothEventReceive - HeadsetAudioState.AudioDisconnected\n");
                        break;

                    default:
                        CyviLix.DBG.MSG("##### OnBlutoothEventReceive - HeadsetAudioState.Unknown({0})\n", audioState);
                        break;
                }
            }
            else if (intent.Action == "android.bluetooth.headset.profile.action.CONNECTION_STATE_CHANGED")
            {
                Android.Bluetooth.ProfileState connState = (Android.Bluetooth.ProfileState)intent.GetIntExtra(BluetoothProfile.ExtraState, -1);

                switch (connState)
                {
                    case ProfileState.Connected:
                        CyviLix.DBG.MSG("##### OnBlutoothEventReceive - ProfileState.Connected\n");
                        break;

                    case ProfileState.Connecting:
                        CyviLix.DBG.MSG("##### OnBlutoothEventReceive - ProfileState.Connecting\n");
                        break;

                    case ProfileState.Disconnecting:
                        CyviLix.DBG.MSG("##### OnBlutoothEventReceive - ProfileState.Disconnecting\n");
                        break;

                    case ProfileState.Disconnected:
                        CyviLix.DBG.MSG("##### OnBlutoothEventReceive - ProfileState.Disconnected\n");
                        break;

                    default:
                        CyviLix.DBG.MSG("##### OnBlutoothEventReceive - ProfileState.Unknown({0})\n", connState);
                        break;
                }
            }
            else
            {
                CyviLix.DBG.MSG("##### OnBlutoothEventReceive - {0}\n", intent);
            }
        }

        /// <summary>
        /// Forwards each received intent to OnEvent, passing the context as the sender.
        /// </summary>
        public class BluetoothBroadcastReceiver : BroadcastReceiver
        {
            public event EventHandler<Intent> OnEvent;

            public override void OnReceive(Context context, Intent intent)
            {
                OnEvent?.Invoke(context, intent);
            }
        }
        /// <summary>
        /// Holds the headset and A2DP proxies handed back by the profile-proxy requests made in
        /// Start.
        /// </summary>
        public class BluetoothHeadsetListener : Java.Lang.Object, IBluetoothProfileServiceListener
        {
            private BluetoothHeadset bluetoothHeadset;
            private BluetoothA2dp bluetoothA2dp;

            public void OnServiceConnected([GeneratedEnum] ProfileType profile, IBluetoothProfile proxy)
            {
                if (profile == ProfileType.Headset)
                {
                    bluetoothHeadset = (BluetoothHeadset)proxy;

                    // Voice recognition is started on the first connected headset only; with no
                    // device connected nothing is started.
                    if (bluetoothHeadset.ConnectedDevices.Count > 0)
                    {
                        BluetoothDevice device = bluetoothHeadset.ConnectedDevices[0];
                        bool ret = bluetoothHeadset.StartVoiceRecognition(device);
                    }
                }
                else if (profile == ProfileType.A2dp)
                {
                    bluetoothA2dp = (BluetoothA2dp)proxy;
                }
            }

            /// <summary>
            /// Stops voice recognition on the first connected headset before dropping the proxy.
            /// </summary>
            public void OnServiceDisconnected([GeneratedEnum] ProfileType profile)
            {
                if (profile == ProfileType.Headset)
                {
                    if (bluetoothHeadset.ConnectedDevices.Count > 0)
                    {
                        BluetoothDevice device = bluetoothHeadset.ConnectedDevices[0];
                        bool ret = bluetoothHeadset.StopVoiceRecognition(device);
                    }

                    bluetoothHeadset = null;
                }
                else if (profile == ProfileType.A2dp)
                {
                    bluetoothA2dp = null;
                }
            }
        }

        /// <summary>
        /// Lifecycle of the player as checked by Start and Stop.
        /// </summary>
        enum VoicePlayerState
        {
            Starting,
            Running,
            Stopping,
            Stopped,
        }
        /// <summary>
        /// Runs on every tick of the timer made in Start. It first handles the phone-call state,
        /// then SCO retries and finally volume copying; an active or recently ended call stops the
        /// tick before the last two steps.
        /// </summary>
        void OnIntervalTimer(object sender, System.EventArgs args)
        {
            IPhoneStateService pss = DependencyService.Get<IPhoneStateService>();
            DalbezaPhoneState ics = pss.GetCurrentState();

            // Any non-idle phone state pins the counter at 10, so restoration runs for up to 10
            // ticks after the call ends.
            if (ics != DalbezaPhoneState.Idle)
            {
                speakerPhoneRetryCount = 10;
            }
            else
            {
                if (speakerPhoneRetryCount > 0)
                {
                    speakerPhoneRetryCount--;
                    // Modeを再設定する
                    if (audioMgr.Mode != currentMode || audioMgr.SpeakerphoneOn != isSpeakerphone)
                    {
                        // Re-applies the recorded state only if a call changed the mode or
                        // speakerphone, then tries SCO again.
                        EnableSpeakerphone(isSpeakerphone, currentMode == Android.Media.Mode.InCommunication);
                        RetryStartBluetoothSco();
                        CyviLix.DBG.MSG("##### SP={0}, {1} <<<<< #####\n", audioMgr.SpeakerphoneOn, audioMgr.Mode);
                    }
                }
            }

            // Returning here holds back SCO retries and volume copying until the restore window
            // has run out.
            if (speakerPhoneRetryCount > 0)
            {
                return;
            }

            // With skipCount 0 an SCO retry runs on this tick; otherwise this tick only counts
            // down, so Connecting (5) waits five ticks before the next retry.
            switch (skipCount)
            {
                case 0:
                    RetryStartBluetoothSco();
                    break;

                default:
                    skipCount--;
                    if (skipCount < 0)
                    {
                        skipCount = 0;
                    }
                    break;
            }

            if (audioTrack != null)
            {
                // Outside communication mode the voice-call stream follows the ring stream, or the
                // music stream on Android 9 and later.
                if (isCurrentInCommunication == false)
                {
                    float min, max, cur, rate = 0.0f;
                    Android.Media.Stream stream = Stream.Ring;
                    if (Build.VERSION.SdkInt >= BuildVersionCodes.P)
                    {
                        stream = Stream.Music;
                    }
                    min = audioMgr.GetStreamMinVolume(stream);
                    max = audioMgr.GetStreamMaxVolume(stream);
                    cur = audioMgr.GetStreamVolume(stream);
                    if (cur > 0.0f && max > 0.0f)
                    {
                        rate = cur / max;
                    }

                    // Example: music at 6 of 15 gives rate 0.4; with a voice-call maximum of 5 the
                    // voice-call volume becomes (int)(5 × 0.4) = 2. A current volume of 0 keeps
                    // rate at 0.
                    audioMgr.SetStreamVolume(Android.Media.Stream.VoiceCall, (int)((float)audioMgr.GetStreamMaxVolume(Android.Media.Stream.VoiceCall) * rate), 0);
                }
            }
        }

        //ヘッドフォン/ヘッドセットの接続有無を確認する
        public bool HeadphonesPluggedIn()
        {
            bool result = false;

            // Bluetooth outputs are not counted; only USB headsets, wired headphones and wired
            // headsets make this true.
            var outputDevices = audioMgr.GetDevices(GetDevicesTargets.Outputs);

            foreach (var i in outputDevices)
            {
                if (i.Type == AudioDeviceType.UsbHeadset || i.Type == AudioDeviceType.WiredHeadphones || i.Type == AudioDeviceType.WiredHeadset)
                {
                    result = true;
                    break;
                }
            }

            return (result);
        }

        /// <summary>
        /// Reflects only the last SCO broadcast, so it stays false until an SCO Connected update
        /// arrives.
        /// </summary>
        public bool IsBluetoothConnected()
        {
            return (isScoConnected);
        }

        /// <summary>
        /// Reads the live mode, which can differ from currentMode while a phone call has changed
        /// it.
        /// </summary>
        public bool IsInCommunication()
        {
            return audioMgr.Mode == Android.Media.Mode.InCommunication;
        }
    }
}
