// Stand-in for Xamarin.Essentials, whose served package throws on this platform: Preferences kept
// in a file of the host's data folder, and the platform hooks that MainActivity calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Xamarin.Essentials
{
    public static class Preferences
    {
        static string FilePath => Path.Combine(Android.App.Host.DataFolder, "preferences.txt");

        static Dictionary<string, string> Load() => File.Exists(FilePath)
            ? File.ReadAllLines(FilePath).Select(l => l.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p[1])
            : new Dictionary<string, string>();

        public static bool Get(string key, bool defaultValue) => Load().TryGetValue(key, out var value) ? bool.Parse(value) : defaultValue;

        public static void Set(string key, bool value)
        {
            var preferences = Load();
            preferences[key] = value.ToString();
            File.WriteAllLines(FilePath, preferences.Select(p => p.Key + "=" + p.Value));
        }
    }

    public static class Platform
    {
        public static void Init(Android.App.Activity activity, Android.OS.Bundle bundle) { }

        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults) { }
    }
}
