// Stand-in for Xamarin.Essentials: AppInfo, DeviceInfo and FileSystem (values the host may set).
using System;
using System.IO;

namespace Xamarin.Essentials
{
    public static class AppInfo
    {
        public static string Name { get; set; } = "IpRadio";
        public static string VersionString { get; set; } = "1.0";
        public static string PackageName { get; set; } = "ipradio.android";
    }

    public static class DeviceInfo
    {
        public static string Model { get; set; } = "Headless";
    }

    public static class FileSystem
    {
        static string appDataDirectory;

        // アプリのデータフォルダ (既定: LocalApplicationData/IpRadio)
        public static string AppDataDirectory
        {
            // Settable here, and each read creates the folder if it is missing; in
            // Xamarin.Essentials the property is read-only.
            get
            {
                string dir = appDataDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IpRadio");
                Directory.CreateDirectory(dir);
                return dir;
            }
            set { appDataDirectory = value; }
        }
    }
}
