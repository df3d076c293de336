using System;
using System.IO;
using CyviLix;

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
