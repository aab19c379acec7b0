// Stand-in for Xamarin.Essentials: Preferences, kept as JSON in shared_prefs.json under the host's
// data folder, one set of keys per shared name (the default set has the empty name).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace Xamarin.Essentials
{
    public static class Preferences
    {
        private static readonly object Lock = new object();

        private static string FilePath => Path.Combine(Directory.CreateDirectory(DeviceHost.DataDirectory).FullName, "shared_prefs.json");

        public static T Get<T>(string key, T defaultValue, string sharedName = null)
        {
            lock (Lock)
                return Load().TryGetValue(sharedName ?? "", out var set) && set.TryGetValue(key, out var value)
                    ? (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture)
                    : defaultValue;
        }

        /// <summary>
        /// A null value removes the key.
        /// </summary>
        public static void Set<T>(string key, T value, string sharedName = null)
        {
            lock (Lock)
            {
                var all = Load();
                if (!all.TryGetValue(sharedName ?? "", out var set)) all[sharedName ?? ""] = set = new Dictionary<string, string>();
                if (value == null) set.Remove(key);
                else set[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
                Save(all);
            }
        }

        /// <summary>
        /// Clears the default set only.
        /// </summary>
        public static void Clear()
        {
            lock (Lock)
            {
                var all = Load();
                all.Remove("");
                Save(all);
            }
        }

        private static Dictionary<string, Dictionary<string, string>> Load() => File.Exists(FilePath)
            ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(FilePath))
            : new Dictionary<string, Dictionary<string, string>>();

        private static void Save(Dictionary<string, Dictionary<string, string>> all) =>
            File.WriteAllText(FilePath, JsonSerializer.Serialize(all));
    }
}
