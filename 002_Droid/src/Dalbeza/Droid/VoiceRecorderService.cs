/*
 * Captures 8 kHz mono 16-bit PCM from the microphone and delivers it in roughly 40 ms buffers
 * through OnVoiceInput. Two recorders are kept, one on the voice-communication source and one on
 * the default source, and the communication mode picks which one is used. Periodic notifications
 * from the recorder signal an event that wakes a background read loop, and each wake-up reads one
 * buffer. The first three buffers after each Start are dropped.
 */
using System;
using System.Threading;
using Android.Content;
using Android.Media;
using Android.Runtime;
using CyviLix;

using Xamarin.Forms;
using Dalbeza.Voice.Service;

[assembly: Xamarin.Forms.Dependency(typeof(Dalbeza.Droid.VoiceRecorderService))]
namespace Dalbeza.Droid
{
    public class VoiceRecorderService : IVoiceRecorderService
    {
        #region Properties
        public event EventHandler<byte[]> OnVoiceInput;

        int sampleRate
        {
            get
            {
                return 8000;
            }
        }
        int bitsPerSample
        {
            get
            {
                return 16;
            }
        }
        int bytesPerSample
        {
            get
            {
                return 2;
            }
        }
        /// <summary>
        /// Overwritten by Start with the 40 ms size or the system minimum, whichever is larger.
        /// </summary>
        int BufferByteSize = 320;
        int minBufferByteSize;
        const float targetMeasurementTime = 40f;

        AudioRecord recorder = null;
        AudioRecord recorderVoIP = null;
        AudioRecord recorderMusic = null;
        bool isRecording;

        CyviLix.KTask readTask = null;
        /// <summary>
        /// Auto-reset, so each notification lets the read loop through exactly once; signals that
        /// arrive while a read is in progress are merged into one.
        /// </summary>
        EventWaitHandle readTaskEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
        bool isSpeakerphone;

        /// <summary>
        /// Buffers discarded after each Start; mCurrentFrame counts them and is reset to 0 by
        /// Start.
        /// </summary>
        static int AUDIO_FRAMES_TO_IGNORE_COUNT = 3;
        int mCurrentFrame = 0;

        bool isCurrentInCommunication = true;

        AudioManager audioMgr = Android.App.Application.Context.GetSystemService(Android.Content.Context.AudioService).JavaCast<AudioManager>();
        #endregion
        private bool isAudioFrameNeedIgnore()
        {
            return mCurrentFrame < AUDIO_FRAMES_TO_IGNORE_COUNT;
        }
        /// <summary>
        /// A change of communication mode restarts a recording in progress so that Start can switch
        /// to the other recorder; a speakerphone change alone only updates the flag.
        /// </summary>
        public void EnableSpeakerphone(bool isSpPhone, bool isInCommunication)
        {
            isSpeakerphone = isSpPhone;

            CyviLix.DBG.MSG("VoiceRecorderService.EnableSpeakerphone - sp={0}, comm={1}\n", isSpPhone, isInCommunication);

            try
            {
                if (isCurrentInCommunication != isInCommunication)
                {
                    isCurrentInCommunication = isInCommunication;
                    if (recorder != null && recorder.RecordingState == RecordState.Recording)
                    {
                        Stop();
                        Start();
                    }
                }

            }
            catch (Exception ex)
            {
                CyviLix.DBG.MSG("VoiceRecorderService.EnableSpeakerphone - Exception {0}\n", ex.Message);
            }
        }

        public void EnableBluetoothHeadset(bool enable)
        {
        }

        /// <summary>
        /// Returns OK only when the chosen recorder reports Recording; a recorder that failed to
        /// initialise yields Error.
        /// </summary>
        public Dalbeza.Voice.Service.DalbezaVoiceRecorderState Start()
        {
            bool isStart = false;
            DalbezaVoiceRecorderState result = DalbezaVoiceRecorderState.Error;
 
            CyviLix.DBG.MSG("VoiceRecorderService.Start\n");

            if (readTask == null)
            {
                // The read loop is started once and runs for the life of the instance, idle while
                // isRecording is false.
                readTask = CyviLix.KTask.Run("VoiceRecorderService.ReadTask", this.ReadTask, ThreadPriority.Normal);
            }

            // 8000 × 2 × 40 / 1000 = 640 bytes, raised to the system minimum if that is larger.
            BufferByteSize = (int)(sampleRate * bytesPerSample * targetMeasurementTime / 1000.0f); // 40mSec

            minBufferByteSize = AudioRecord.GetMinBufferSize(sampleRate, ChannelIn.Mono, Android.Media.Encoding.Pcm16bit);

            if (BufferByteSize < minBufferByteSize)
            {
                BufferByteSize = minBufferByteSize;
            }

            if (recorderVoIP == null)
            {
                recorderVoIP = new AudioRecord(AudioSource.VoiceCommunication, sampleRate, ChannelIn.Mono, Android.Media.Encoding.Pcm16bit, BufferByteSize);
                recorderVoIP.MarkerReached += OnMarkerReached;
                recorderVoIP.PeriodicNotification += OnPeriodicNotification;
                // The period is in frames: 640 bytes / 2 bytes per mono sample = 320 frames, one
                // notification per buffer.
                recorderVoIP.SetPositionNotificationPeriod(BufferByteSize / 2);
            }

            if (recorderMusic == null)
            {
                recorderMusic = new AudioRecord(AudioSource.Default, sampleRate, ChannelIn.Mono, Android.Media.Encoding.Pcm16bit, BufferByteSize);
                recorderMusic.MarkerReached += OnMarkerReached;
                recorderMusic.PeriodicNotification += OnPeriodicNotification;
                recorderMusic.SetPositionNotificationPeriod(BufferByteSize / 2);
            }

            if (isCurrentInCommunication == true)
            {
                recorder = recorderVoIP;
            }
            else
            {
                recorder = recorderMusic;
            }

            mCurrentFrame = 0;
            // 初期化できなかった録音 (マイクの権限が無い、使用中) は開始できない: Error を返す
            if (recorder.State == State.Initialized)
            {
                recorder.StartRecording();
            }
            // isRecording stays false on failure, so the read loop never reads from a recorder
            // that did not start.
            if (recorder.RecordingState == RecordState.Recording)
            {
                isStart = true;
                result = DalbezaVoiceRecorderState.OK;
            }

            isRecording = isStart;
            return result;
        }
        /// <summary>
        /// Stops the current recorder but keeps both recorders for reuse; clearing isRecording
        /// makes the read loop skip later signals.
        /// </summary>
        public void Stop()
        {
            if (recorder != null)
            {
                recorder.Stop();
            }
            isRecording = false;
        }

        private void OnMarkerReached(object sender, AudioRecord.MarkerReachedEventArgs args)
        {
            DBG.MSG("OnMarkerReached\n");
        }

        /// <summary>
        /// Runs for each notification period and wakes the read loop.
        /// </summary>
        private void OnPeriodicNotification(object sender, AudioRecord.PeriodicNotificationEventArgs args)
        {
            readTaskEvent.Set();
        }

        /// <summary>
        /// Waits for a notification, then reads one buffer and hands it on, dropping the first
        /// buffers after Start. Exceptions are logged and the loop carries on.
        /// </summary>
        private void ReadTask()
        {
            while (true)
            {
                readTaskEvent.WaitOne();

                if (isRecording == true)
                {
                    try
                    {
                        // A new array for every read, so subscribers keep a buffer that later
                        // reads will not overwrite.
                        byte[] voiceBuffer = new byte[BufferByteSize];
                        
                        var bytesread = recorder.Read(voiceBuffer, 0, BufferByteSize);
                        if (isAudioFrameNeedIgnore() == true)
                        {
                            mCurrentFrame++;
                        }
                        else
                        {
                            OnVoiceInput?.Invoke(this, voiceBuffer);
                        }

                    }
                    catch (Exception ex)
                    {
                        DBG.MSG("VoiceRecorderService.ReadTask - Exception {0}\n", ex.Message);
                    }
                }
            }
        }

    }
}
