// Stand-in for the Android runtime's app, activity, context and package manager: just the members
// that this app calls. The host (Host.cs) creates the launcher activity and runs its lifecycle.
using System;
using System.Xml.Linq;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public bool MainLauncher { get; set; }
        public Android.Content.PM.ScreenOrientation ScreenOrientation { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }

    public class Activity : Android.Content.Context
    {
        public ActionBar ActionBar { get; } = new ActionBar();

        protected virtual void OnCreate(Android.OS.Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnStop() { }
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults) { }

        /// <summary>Runs the lifecycle as Android does when it starts the activity.</summary>
        internal void Start(Android.OS.Bundle bundle)
        {
            OnCreate(bundle);
            OnStart();
            OnResume();
        }
    }

    public class ActionBar
    {
        /// <summary>
        /// SetIcon does nothing here, unlike Android's ActionBar, which shows the given drawable as
        /// the bar's icon.
        /// </summary>
        public void SetIcon(int resId) { }
    }

    public static class Application
    {
        public static Android.Content.Context Context { get; } = new Android.Content.Context();
    }
}

namespace Android.OS
{
    public class Bundle { }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute { }

    public static class ResourceIdManager
    {
        public static void UpdateIdValues() { }
    }
}

namespace Android.Content
{
    public class Context
    {
        public Context ApplicationContext => Android.App.Application.Context;
        public string PackageName => Android.Content.PM.PackageManager.Manifest.Attribute("package").Value;
        public Android.Content.PM.PackageManager PackageManager { get; } = new Android.Content.PM.PackageManager();
    }
}

namespace Android.Content.PM
{
    public enum ScreenOrientation { Unspecified, Landscape, Portrait }

    [Flags]
    public enum ConfigChanges { Orientation = 0x80, ScreenSize = 0x400 }

    public enum Permission { Denied = -1, Granted = 0 }

    public class PackageInfo
    {
        public int VersionCode { get; internal set; }
        public string VersionName { get; internal set; }
    }

    /// <summary>Reads the package's version from the AndroidManifest.xml shipped beside the program.</summary>
    public class PackageManager
    {
        static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";

        internal static XElement Manifest => XDocument.Load(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Droid", "Properties", "AndroidManifest.xml")).Root;

        /// <summary>
        /// packageName and flags are ignored and the manifest beside the program is always read,
        /// where Android looks up the named package and throws NameNotFoundException when it is not
        /// installed.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, int flags)
        {
            var manifest = Manifest;
            return new PackageInfo
            {
                VersionCode = int.Parse(manifest.Attribute(AndroidNs + "versionCode").Value),
                VersionName = manifest.Attribute(AndroidNs + "versionName").Value
            };
        }
    }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string Camera = "android.permission.CAMERA";
        }
    }

    public static class Resource
    {
        public static class Color
        {
            public const int Transparent = 17170445;
        }
    }
}

namespace Android.Support.V4.App
{
    public static class ActivityCompat
    {
        /// <summary>The host grants every permission; the answer comes through the activity, as on a device.</summary>
        public static void RequestPermissions(Android.App.Activity activity, string[] permissions, int requestCode)
        {
            var granted = Array.ConvertAll(permissions, p => Android.Content.PM.Permission.Granted);
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() => activity.OnRequestPermissionsResult(requestCode, permissions, granted));
        }
    }
}

namespace Android.Webkit
{
    public class CookieManager
    {
        public static CookieManager Instance { get; } = new CookieManager();

        /// <summary>
        /// Clears nothing in this stub, unlike Android's CookieManager, which deletes every stored
        /// cookie.
        /// </summary>
        public void RemoveAllCookie() { }
    }
}
