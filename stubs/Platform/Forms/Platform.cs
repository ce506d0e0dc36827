// Stand-in for Xamarin.Forms' Android platform (Xamarin.Forms.Platform.Android, Forms.Init, the maps
// init): the activity that loads the Forms application, and the platform services that Forms asks for.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    public class FormsApplicationActivity : Activity
    {
        /// <summary>Shows the application's main page, and each page that replaces it, on the host's screen.</summary>
        protected void LoadApplication(Application application)
        {
            application.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(Application.MainPage))
                    Host.Post(() => Host.Show(application.MainPage), true);
            };
            Host.Show(application.MainPage);
        }
    }
}

namespace Xamarin.Forms
{
    public enum AndroidTitleBarVisibility { Default, Never }

    public static class Forms
    {
        public static global::Android.Content.Context Context { get; private set; }

        /// <summary>
        /// The visibility argument is ignored; in Xamarin.Forms, AndroidTitleBarVisibility.Never
        /// hides the activity's title bar.
        /// </summary>
        public static void SetTitleBarVisibility(Activity activity, AndroidTitleBarVisibility visibility) { }

        public static void Init(global::Android.Content.Context activity, global::Android.OS.Bundle bundle)
        {
            Context = activity;
            Device.PlatformServices = new PlatformServices();
            DependencyService.RegisterSingleton<ISystemResourcesProvider>(new SystemResourcesProvider());
            DependencyService.RegisterSingleton<IDeserializer>(new Deserializer());
        }
    }

    class PlatformServices : IPlatformServices
    {
        public bool IsInvokeRequired => !Host.OnMainThread;

        /// <summary>
        /// This is always Light, while Xamarin.Forms on Android reports Dark when the device is in
        /// night mode.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => Host.Post(action, false);

        public Ticker CreateTicker() => new HostTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(input))).Replace("-", "");
        }

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 12;
                case NamedSize.Large: return 22;
                default: return 16;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            var response = await new HttpClient().GetAsync(uri, cancellationToken);
            return await response.Content.ReadAsStreamAsync();
        }

        /// <summary>
        /// This gives null, while Xamarin.Forms on Android returns a wrapper around the
        /// application's isolated storage.
        /// </summary>
        public IIsolatedStorageFile GetUserStoreForApplication() => null;

        /// <summary>A phone would open the address in its browser or store; the host shows it as a line.</summary>
        public void OpenUriAction(Uri uri) => Host.WriteLine("Opened " + uri);

        /// <summary>Calls back on the main thread after each interval for as long as the callback returns true.</summary>
        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => Host.Post(() =>
            {
                if (callback())
                    timer.Change(interval, Timeout.InfiniteTimeSpan);
                else
                    timer.Dispose();
            }, false), null, interval, Timeout.InfiniteTimeSpan);
        }

        public void QuitApplication() => Environment.Exit(0);

        /// <summary>
        /// Every view gets a fixed 100 by 20 size whatever the constraints, while Xamarin.Forms
        /// measures the native view within them.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 20));
    }

    class HostTicker : Ticker
    {
        Timer timer;

        protected override void EnableTimer()
        {
            timer = new Timer(_ => Host.Post(() => SendSignals(), false), null, 16, 16);
        }

        protected override void DisableTimer()
        {
            timer?.Dispose();
            timer = null;
        }
    }

    class SystemResourcesProvider : ISystemResourcesProvider
    {
        /// <summary>
        /// This is an empty dictionary, while Xamarin.Forms on Android fills it with the
        /// Device.Styles text styles.
        /// </summary>
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    /// <summary>Keeps Application.Properties in a file of the host's data folder, so they survive a restart.</summary>
    class Deserializer : IDeserializer
    {
        static string FilePath => Path.Combine(Host.DataFolder, "properties.xml");

        static DataContractSerializer Serializer => new DataContractSerializer(typeof(Dictionary<string, object>), new[] { typeof(byte[]) });

        public Task<IDictionary<string, object>> DeserializePropertiesAsync()
        {
            IDictionary<string, object> properties = new Dictionary<string, object>();
            if (File.Exists(FilePath))
                using (var stream = File.OpenRead(FilePath))
                    properties = (Dictionary<string, object>)Serializer.ReadObject(stream);
            return Task.FromResult(properties);
        }

        public Task SerializePropertiesAsync(IDictionary<string, object> properties)
        {
            using (var stream = File.Create(FilePath))
                Serializer.WriteObject(stream, new Dictionary<string, object>(properties));
            return Task.CompletedTask;
        }
    }
}

namespace Xamarin
{
    public static class FormsMaps
    {
        /// <summary>
        /// The body is empty, while Xamarin.FormsMaps.Init on Android initializes the Google Maps
        /// services before a map can be shown.
        /// </summary>
        public static void Init(Activity activity, global::Android.OS.Bundle bundle) { }
    }
}
