#pragma warning disable 1591

namespace IpRadio.Droid {
    public partial class Resource {
        public partial class Style {
            static Style() {
                global::Android.Runtime.ResourceIdManager.UpdateIdValues();
            }
            private Style() {
            }
            public const int MainTheme = 0x7f0b0000;
        }
    }
}
#pragma warning restore 1591
