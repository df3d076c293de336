/*
 * Declares a named filter that works on an array of 16-bit samples.
 */
namespace AudioProcessingModuleCs.Media.Dsp
{
    public interface IAudioInplaceFilter
    {
        void Filter(short[] sampleData);

        string InstanceName { get; set; }
    }
}
