// Stand-in for Mono.Android's Android.Media: the microphone reads the host's WAV file in real time (silence when none),
// the speaker appends what is played to the host's WAV file.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Android.App;

namespace Android.Media
{
    public enum AudioFocus { GainTransientMayDuck = 3 }
    public enum AudioFocusRequest { Failed = 0, Granted = 1 }
    public enum AudioUsageKind { VoiceCommunication = 2 }
    public enum AudioContentType { Speech = 1 }
    public enum AudioTrackMode { Stream = 1 }
    public enum PlayState { Stopped = 1, Playing = 3 }
    public enum WriteMode { Blocking = 0 }
    public enum RecordState { Stopped = 1, Recording = 3 }
    public enum State { Uninitialized = 0, Initialized = 1 }
    public enum ChannelIn { Mono = 16 }
    public enum ChannelOut { Mono = 4 }
    public enum Encoding { Pcm16bit = 2 }
    public enum AudioSource { Default = 0, VoiceCommunication = 7 }
    public enum Mode { Normal = 0, InCommunication = 3 }
    public enum Stream { VoiceCall = 0, Ring = 2, Music = 3 }
    [Flags]
    public enum GetDevicesTargets { Outputs = 2 }
    public enum AudioDeviceType { BuiltinEarpiece = 1, BuiltinSpeaker = 2, WiredHeadset = 3, WiredHeadphones = 4, BluetoothSco = 7, UsbHeadset = 22 }
    public enum ScoAudioState { Disconnected = 0, Connected = 1, Connecting = 2 }

    public class AudioManager : Java.Lang.Object
    {
        public const string ExtraScoAudioState = "android.media.extra.SCO_AUDIO_STATE";
        readonly Dictionary<Stream, int> volumes = new Dictionary<Stream, int> { [Stream.VoiceCall] = 4, [Stream.Ring] = 5, [Stream.Music] = 8 };
        readonly Dictionary<Stream, int> maxVolumes = new Dictionary<Stream, int> { [Stream.VoiceCall] = 5, [Stream.Ring] = 7, [Stream.Music] = 15 };

        public Mode Mode { get; set; }
        public bool SpeakerphoneOn { get; set; }
        /// <summary>
        /// Always false here. StartBluetoothSco and StopBluetoothSco below do nothing, so no SCO
        /// link ever comes up. On Android these report and change the real headset link.
        /// </summary>
        public bool BluetoothScoOn => false;
        public bool IsBluetoothScoAvailableOffCall => false;

        /// <summary>
        /// Every focus request and abandon in this stub is granted at once. Android can answer
        /// Failed, for example while a phone call holds focus, and calls the listener on later
        /// focus changes, which never happens here.
        /// </summary>
        public AudioFocusRequest RequestAudioFocus(AudioFocusRequestClass focusRequest) => AudioFocusRequest.Granted;
        public AudioFocusRequest AbandonAudioFocusRequest(AudioFocusRequestClass focusRequest) => AudioFocusRequest.Granted;
        public AudioFocusRequest RequestAudioFocus(IOnAudioFocusChangeListener listener, Stream streamType, AudioFocus durationHint) => AudioFocusRequest.Granted;
        public AudioFocusRequest AbandonAudioFocus(IOnAudioFocusChangeListener listener) => AudioFocusRequest.Granted;
        /// <summary>
        /// Ignored here; on Android the key-value pairs go to the audio hardware layer.
        /// </summary>
        public void SetParameters(string keyValuePairs) { }
        public void StartBluetoothSco() { }
        public void StopBluetoothSco() { }
        /// <summary>
        /// The flags are ignored and only output devices are listed. The headset entry appears
        /// while Host.WiredHeadset is true, and Bluetooth or USB devices never do.
        /// </summary>
        public AudioDeviceInfo[] GetDevices(GetDevicesTargets flags) =>
            new[] { new AudioDeviceInfo(AudioDeviceType.BuiltinEarpiece, "earpiece"), new AudioDeviceInfo(AudioDeviceType.BuiltinSpeaker, "speaker"),
                    new AudioDeviceInfo(AudioDeviceType.WiredHeadset, "headset") }.Where(d => Host.WiredHeadset || d.Type != AudioDeviceType.WiredHeadset).ToArray();
        public int GetStreamMinVolume(Stream streamType) => streamType == Stream.VoiceCall ? 1 : 0;
        public int GetStreamMaxVolume(Stream streamType) => maxVolumes[streamType];
        public int GetStreamVolume(Stream streamType) { lock (volumes) return volumes[streamType]; }
        public void SetStreamVolume(Stream streamType, int index, int flags) { lock (volumes) volumes[streamType] = Math.Clamp(index, GetStreamMinVolume(streamType), maxVolumes[streamType]); }

        public interface IOnAudioFocusChangeListener
        {
            void OnAudioFocusChange(AudioFocus focusChange);
        }
    }

    public class AudioDeviceInfo : Java.Lang.Object
    {
        internal AudioDeviceInfo(AudioDeviceType type, string name) { Type = type; ProductName = name; }
        public AudioDeviceType Type { get; }
        public string ProductName { get; }
        public Java.Lang.ICharSequence ProductNameFormatted => new Java.Lang.String(ProductName);
    }

    public class AudioFocusRequestClass : Java.Lang.Object
    {
        public class Builder
        {
            public Builder(AudioFocus focusGain) { }
            public Builder SetAudioAttributes(AudioAttributes attributes) => this;
            public Builder SetAcceptsDelayedFocusGain(bool accept) => this;
            public Builder SetWillPauseWhenDucked(bool pause) => this;
            public Builder SetOnAudioFocusChangeListener(AudioManager.IOnAudioFocusChangeListener listener) => this;
            public AudioFocusRequestClass Build() => new AudioFocusRequestClass();
        }
    }

    public class AudioAttributes : Java.Lang.Object
    {
        public class Builder
        {
            public Builder SetUsage(AudioUsageKind usage) => this;
            public Builder SetContentType(AudioContentType contentType) => this;
            public AudioAttributes Build() => new AudioAttributes();
        }
    }

    public class AudioFormat : Java.Lang.Object
    {
        public int SampleRate { get; private set; }
        public class Builder
        {
            readonly AudioFormat format = new AudioFormat();
            /// <summary>
            /// Encoding and channel mask are dropped here; only the sample rate is kept.
            /// </summary>
            public Builder SetEncoding(Encoding encoding) => this;
            public Builder SetSampleRate(int sampleRate) { format.SampleRate = sampleRate; return this; }
            public Builder SetChannelMask(ChannelOut channelMask) => this;
            public AudioFormat Build() => format;
        }
    }

    // スピーカー: 書かれた PCM をホストの WAV ファイルへ追記し、再生位置は実時間で進む
    public class AudioTrack : Java.Lang.Object
    {
        readonly int sampleRate;
        readonly Stopwatch clock = Stopwatch.StartNew();
        long written;
        double played, last;

        AudioTrack(int sampleRate) { this.sampleRate = sampleRate; }

        public PlayState PlayState { get; private set; } = PlayState.Stopped;
        public int PlaybackHeadPosition { get { lock (clock) { Advance(); return (int)played; } } }

        void Advance()
        {
            var now = clock.Elapsed.TotalSeconds;
            if (PlayState == PlayState.Playing) played = Math.Min(written, played + (now - last) * sampleRate);
            last = now;
        }

        /// <summary>
        /// The gain is ignored here, so samples reach the speaker WAV unscaled, while Android
        /// applies it. SetPreferredDevice reports success but routes nothing.
        /// </summary>
        public void SetVolume(float gain) { }
        public bool SetPreferredDevice(AudioDeviceInfo deviceInfo) => true;
        public void Play() { lock (clock) { Advance(); PlayState = PlayState.Playing; } }
        public void Stop() { lock (clock) { played = written; PlayState = PlayState.Stopped; } }

        public int Write(byte[] audioData, int offsetInBytes, int sizeInBytes, WriteMode writeMode)
        {
            Wav.Append(Host.SpeakerWav, sampleRate, audioData, offsetInBytes, sizeInBytes);
            lock (clock) { Advance(); written += sizeInBytes / 2; }
            // バッファ（1/4 秒）が一杯の間は待つ
            while (true)
            {
                lock (clock) { Advance(); if (PlayState != PlayState.Playing || written - played <= sampleRate / 4) break; }
                Thread.Sleep(5);
            }
            return sizeInBytes;
        }

        public class Builder
        {
            AudioFormat format;
            /// <summary>
            /// These setters return void in this stub, so they cannot be chained as with Android's
            /// AudioTrack.Builder. Attributes and transfer mode are ignored.
            /// </summary>
            public void SetAudioAttributes(AudioAttributes attributes) { }
            public void SetAudioFormat(AudioFormat format) => this.format = format;
            public void SetTransferMode(AudioTrackMode mode) { }
            public AudioTrack Build() => new AudioTrack(format?.SampleRate > 0 ? format.SampleRate : 8000);
        }
    }

    // マイク: 録音開始からの実時間ぶんだけ読め、周期通知も実時間で上がる
    public class AudioRecord : Java.Lang.Object
    {
        readonly int sampleRate;
        readonly Stopwatch clock = new Stopwatch();
        int period, generation;
        long readFrames;

        public AudioRecord(AudioSource audioSource, int sampleRateInHz, ChannelIn channelConfig, Encoding audioFormat, int bufferSizeInBytes)
        {
            sampleRate = sampleRateInHz;
            // RECORD_AUDIO の権限が無ければ初期化できない
            lock (Host.Granted) State = Host.Granted.Contains(Manifest.Permission.RecordAudio) ? State.Initialized : State.Uninitialized;
        }

        public State State { get; }

        // 40 ms 分
        public static int GetMinBufferSize(int sampleRateInHz, ChannelIn channelConfig, Encoding audioFormat) => sampleRateInHz * 2 * 40 / 1000;

        /// <summary>
        /// MarkerReached is never raised in this stub.
        /// </summary>
        public event EventHandler<MarkerReachedEventArgs> MarkerReached;
        public event EventHandler<PeriodicNotificationEventArgs> PeriodicNotification;
        public RecordState RecordingState { get; private set; } = RecordState.Stopped;

        public void SetPositionNotificationPeriod(int periodInFrames) => period = periodInFrames;

        public void StartRecording()
        {
            if (State != State.Initialized) throw new Java.Lang.IllegalStateException("startRecording() called on an uninitialized AudioRecord.");
            int gen;
            lock (clock)
            {
                if (RecordingState == RecordState.Recording) return;
                RecordingState = RecordState.Recording;
                clock.Restart();
                readFrames = 0;
                gen = ++generation;
            }
            if (period <= 0) return;
            new Thread(() =>
            {
                for (long n = 1; ; n++)
                {
                    var wait = TimeSpan.FromSeconds((double)n * period / sampleRate) - clock.Elapsed;
                    if (wait > TimeSpan.Zero) Thread.Sleep(wait);
                    lock (clock) if (gen != generation || RecordingState != RecordState.Recording) return;
                    PeriodicNotification?.Invoke(this, new PeriodicNotificationEventArgs());
                }
            }) { IsBackground = true, Name = "AudioRecord" }.Start();
        }

        public void Stop() { lock (clock) RecordingState = RecordState.Stopped; }

        public int Read(byte[] audioData, int offsetInBytes, int sizeInBytes)
        {
            if (RecordingState != RecordState.Recording) return -3; // ERROR_INVALID_OPERATION
            var frames = sizeInBytes / 2;
            var wait = TimeSpan.FromSeconds((double)(readFrames + frames) / sampleRate) - clock.Elapsed;
            if (wait > TimeSpan.Zero) Thread.Sleep(wait);
            readFrames += frames;
            Microphone.Read(audioData, offsetInBytes, frames * 2);
            return frames * 2;
        }

        public class MarkerReachedEventArgs : EventArgs { }
        public class PeriodicNotificationEventArgs : EventArgs { }
    }

    internal static class Microphone
    {
        static readonly object sync = new object();
        static byte[] pcm;
        static int position;

        internal static void Load(string path)
        {
            var data = path == null ? null : Wav.ReadPcm(path);
            lock (sync) { pcm = data; position = 0; }
        }

        internal static void Read(byte[] buffer, int offset, int count)
        {
            lock (sync)
            {
                var n = pcm == null ? 0 : Math.Clamp(pcm.Length - position, 0, count);
                if (n > 0) Buffer.BlockCopy(pcm, position, buffer, offset, n);
                Array.Clear(buffer, offset + n, count - n);
                position += n;
            }
        }
    }

    internal static class Wav
    {
        static readonly object sync = new object();
        // 8 kHz 16-bit モノラル PCM のデータ部分
        internal static byte[] ReadPcm(string path)
        {
            using var r = new BinaryReader(File.OpenRead(path));
            if (new string(r.ReadChars(4)) != "RIFF") throw new InvalidDataException(path + ": not a WAV file");
            r.ReadInt32();
            if (new string(r.ReadChars(4)) != "WAVE") throw new InvalidDataException(path + ": not a WAV file");
            bool formatOk = false;
            while (r.BaseStream.Position + 8 <= r.BaseStream.Length)
            {
                var id = new string(r.ReadChars(4));
                var size = r.ReadInt32();
                var body = r.ReadBytes(size + (size & 1));
                if (id == "fmt ")
                    formatOk = BitConverter.ToInt16(body, 0) == 1 && BitConverter.ToInt16(body, 2) == 1 && BitConverter.ToInt32(body, 4) == 8000 && BitConverter.ToInt16(body, 14) == 16;
                else if (id == "data")
                {
                    if (!formatOk) throw new InvalidDataException(path + ": the microphone takes 8 kHz 16-bit mono PCM");
                    return body.AsSpan(0, Math.Min(size, body.Length)).ToArray();
                }
            }
            throw new InvalidDataException(path + ": no data chunk");
        }

        internal static void Append(string path, int sampleRate, byte[] data, int offset, int count)
        {
            if (path == null) return;
            lock (sync)
            {
                using var f = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                var w = new BinaryWriter(f);
                if (f.Length < 44)
                {
                    f.SetLength(0);
                    w.Write("RIFF".ToCharArray()); w.Write(36); w.Write("WAVEfmt ".ToCharArray()); w.Write(16);
                    w.Write((short)1); w.Write((short)1); w.Write(sampleRate); w.Write(sampleRate * 2); w.Write((short)2); w.Write((short)16);
                    w.Write("data".ToCharArray()); w.Write(0);
                }
                f.Seek(0, SeekOrigin.End);
                w.Write(data, offset, count);
                var length = (int)f.Length;
                f.Seek(4, SeekOrigin.Begin); w.Write(length - 8);
                f.Seek(40, SeekOrigin.Begin); w.Write(length - 44);
                w.Flush();
            }
        }
    }
}
