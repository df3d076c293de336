// Stand-in for Xamarin.Essentials.SecureStorage: values kept in a file under FileSystem.AppDataDirectory.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class SecureStorage
    {
        static readonly object sync = new object();

        static string FilePath => Path.Combine(FileSystem.AppDataDirectory, "SecureStorage.json");

        static Dictionary<string, string> Load()
        {
            return File.Exists(FilePath) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) : new Dictionary<string, string>();
        }

        public static Task<string> GetAsync(string key)
        {
            lock (sync)
            {
                return Task.FromResult(Load().TryGetValue(key, out string value) ? value : null);
            }
        }

        public static Task SetAsync(string key, string value)
        {
            lock (sync)
            {
                var values = Load();
                values[key] = value;
                // Kept as plain JSON text, not encrypted as Xamarin.Essentials does through the
                // Android KeyStore.
                File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
            }
            return Task.CompletedTask;
        }
    }
}
