using System;
using System.IO;
using CyviLix;

namespace IpRadio.Tests.Core
{
    // A test class deriving from this works in a temporary data folder, and gives the app's folder back when it is done
    // (the data folder is one per process, and the shared app of the "App" tests lives in it); each test works in its own
    // sub folder of it.
    public abstract class Tmp : IDisposable
    {
        /// <summary>
        /// Created once per process and shared by every Tmp test.
        /// </summary>
        static readonly string root = Directory.CreateTempSubdirectory("ipradio-core").FullName;
        /// <summary>
        /// Field initializers run before the constructor body, so this still holds the app's own
        /// folder.
        /// </summary>
        readonly string appFolder = Xamarin.Essentials.FileSystem.AppDataDirectory;

        protected Tmp()
        {
            Xamarin.Essentials.FileSystem.AppDataDirectory = root;
            KFile.Root = root;
        }

        public void Dispose()
        {
            KFile.Root = null;
            Xamarin.Essentials.FileSystem.AppDataDirectory = appFolder;
        }

        /// <summary>
        /// A relative name ending in "/", so a file name can be appended directly, as in dir +
        /// "missing.cfg".
        /// </summary>
        public static string Dir() => Guid.NewGuid().ToString("N") + "/";
    }
}
