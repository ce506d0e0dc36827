// Stand-in for Plugin.Geolocator: the device's position comes from the DevicePosition setting
// ("latitude,longitude") and moves when the host is told "gps LAT LONG".
using System;
using System.Configuration;
using System.Globalization;
using System.Threading.Tasks;
using Plugin.Geolocator.Abstractions;

namespace Plugin.Geolocator.Abstractions
{
    public class Position
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public class PositionEventArgs : EventArgs
    {
        public PositionEventArgs(Position position)
        {
            Position = position;
        }

        public Position Position { get; }
    }
}

namespace Plugin.Geolocator
{
    public static class CrossGeolocator
    {
        public static Geolocator Current { get; } = new Geolocator();
    }

    public class Geolocator
    {
        static Position position = Read(ConfigurationManager.AppSettings["DevicePosition"] ?? "0,0");

        public event EventHandler<PositionEventArgs> PositionChanged;

        public bool IsListening { get; private set; }

        /// <summary>
        /// The timeout is ignored and the stored position comes back at once, while
        /// Plugin.Geolocator waits for a fix from the device.
        /// </summary>
        public Task<Position> GetPositionAsync(TimeSpan? timeout = null) => Task.FromResult(position);

        /// <summary>Reports the position on the main thread once listening has begun, as a device does.</summary>
        public Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance)
        {
            IsListening = true;
            Xamarin.Forms.Device.BeginInvokeOnMainThread(Report);
            return Task.FromResult(true);
        }

        internal static void MoveTo(double latitude, double longitude)
        {
            position = new Position { Latitude = latitude, Longitude = longitude };
            if (CrossGeolocator.Current.IsListening)
                CrossGeolocator.Current.Report();
        }

        void Report() => PositionChanged?.Invoke(this, new PositionEventArgs(position));

        static Position Read(string setting)
        {
            var parts = setting.Split(',');
            return new Position { Latitude = double.Parse(parts[0], CultureInfo.InvariantCulture), Longitude = double.Parse(parts[1], CultureInfo.InvariantCulture) };
        }
    }
}
