// Stand-in for AudioProcessingModuleCs.Media.Dsp.WebRtc.WebRtcFilter: a pass-through in place of the WebRTC echo canceller
// (each microphone frame written comes back once from Read; played frames are not used).
using System;
using System.Collections.Generic;

namespace AudioProcessingModuleCs.Media.Dsp.WebRtc
{
    public class WebRtcFilter : IAudioTwoWayFilter
    {
        private readonly Queue<byte[]> frames = new Queue<byte[]>();

        public string InstanceName { get; set; }

        public WebRtcFilter(int expectedAudioLatency, int filterLength, AudioFormat recordedAudioFormat, AudioFormat playedAudioFormat,
            bool enableAec = true, bool enableDenoise = true, bool enableAgc = true, bool enableAs = false)
        {
        }

        public void Write(byte[] sampleData)
        {
            lock (frames)
            {
                frames.Enqueue((byte[])sampleData.Clone());
            }
        }

        public bool Read(Array frame, out bool moreFrames)
        {
            lock (frames)
            {
                bool ok = frames.Count > 0;
                if (ok)
                {
                    byte[] pcm = frames.Dequeue();
                    Buffer.BlockCopy(pcm, 0, frame, 0, Math.Min(pcm.Length, Buffer.ByteLength(frame)));
                }
                moreFrames = frames.Count > 0;
                return ok;
            }
        }

        /// <summary>
        /// Speaker frames are dropped; the library filter uses them as echo reference.
        /// </summary>
        public void RegisterFramePlayed(byte[] speakerSample)
        {
        }
    }
}
