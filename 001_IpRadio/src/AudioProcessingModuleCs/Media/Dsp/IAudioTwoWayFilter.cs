/*
 * Extends the byte filter contract with a call reporting speaker samples already played.
 */
namespace AudioProcessingModuleCs.Media.Dsp {

    public interface IAudioTwoWayFilter : IAudioFilter {

        void RegisterFramePlayed(byte[] speakerSample);
    }
}
