/*
 * Holds a complex value as single-precision real and imaginary fields.
 */
namespace AudioProcessingModuleCs.Media.Dsp.WebRtc {

    public struct Complex {
        public float im;
        public float re;
    }
}
