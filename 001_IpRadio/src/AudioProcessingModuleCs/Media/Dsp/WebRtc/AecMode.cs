/*
 * Lists three NLP levels, from conservative to aggressive, with fixed integer values.
 */
namespace AudioProcessingModuleCs.Media.Dsp.WebRtc
{
    public enum AecNlpMode
    {
        KAecNlpConservative = 0,
        KAecNlpModerate = 1,
        KAecNlpAggressive = 2
    }
}
