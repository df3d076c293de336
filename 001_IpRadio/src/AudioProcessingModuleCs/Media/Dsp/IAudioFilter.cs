/*
 * Declares a named filter that accepts raw sample bytes and yields frames through Read.
 */
using System;

namespace AudioProcessingModuleCs.Media.Dsp {
    public interface IAudioFilter {
        void Write(byte[] sampleData);
        bool Read(Array frame, out bool moreFrames);
        string InstanceName { get; set; }
    }
}
