using System;
using System.IO;
using CyviLix;

// The app's data folder, Application.Current and the devices are one per process: tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace IpRadio.Tests.Core
{
    // One temporary data folder for the run; each test works in its own sub folder of it.
    static class Tmp
    {
        static Tmp()
        {
            string root = Path.Combine(Path.GetTempPath(), "ipradio-core-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            Xamarin.Essentials.FileSystem.AppDataDirectory = root;
            KFile.Root = root;
        }

        public static string Dir() => Guid.NewGuid().ToString("N") + "/";
    }
}
