// Stand-in for AudioProcessingModuleCs.Media.AudioFormat: the PCM frame format handed to the echo canceller (unused by the pass-through).
namespace AudioProcessingModuleCs.Media
{
    public class AudioFormat
    {
        public AudioFormat(int samplesPerSecond = 16000, int millisecondsPerFrame = 20, int channels = 1, int bitsPerSample = 16)
        {
        }
    }
}
