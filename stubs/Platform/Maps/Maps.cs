// Stand-in for Xamarin.Forms.Maps: the map view with its pins and region, without drawing a map;
// the host lists the pins and a typed number taps one.
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace Xamarin.Forms.Maps
{
    public enum MapType { Street, Satellite, Hybrid }

    public enum PinType { Generic, Place, SavedPin, SearchResult }

    public struct Position
    {
        /// <summary>
        /// Latitude and longitude are kept as given, while Xamarin.Forms.Maps clamps latitude to
        /// -90..90 and longitude to -180..180.
        /// </summary>
        public Position(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }
        public double Longitude { get; }

        public static bool operator ==(Position left, Position right) => left.Equals(right);
        public static bool operator !=(Position left, Position right) => !left.Equals(right);
        public override bool Equals(object obj) => obj is Position other && other.Latitude == Latitude && other.Longitude == Longitude;
        public override int GetHashCode() => Latitude.GetHashCode() ^ Longitude.GetHashCode();
    }

    public struct Distance
    {
        public double Meters { get; private set; }

        public static Distance FromMiles(double miles) => new Distance { Meters = miles * 1609.344 };
        public static Distance FromKilometers(double kilometers) => new Distance { Meters = kilometers * 1000 };
    }

    public class MapSpan
    {
        public Position Center { get; private set; }
        public Distance Radius { get; private set; }

        /// <summary>
        /// Only the centre and radius are stored, while Xamarin.Forms.Maps also derives the span's
        /// latitude and longitude degrees from the radius.
        /// </summary>
        public static MapSpan FromCenterAndRadius(Position center, Distance radius) => new MapSpan { Center = center, Radius = radius };
    }

    public class Pin : Element
    {
        public string Label { get; set; }
        public string Address { get; set; }
        public PinType Type { get; set; }
        public Position Position { get; set; }

        public event EventHandler Clicked;

        internal void SendClicked() => Clicked?.Invoke(this, EventArgs.Empty);
    }

    public class Map : View
    {
        public Map(MapSpan region)
        {
            VisibleRegion = region;
        }

        public bool IsShowingUser { get; set; }
        public bool HasZoomEnabled { get; set; }
        public bool HasScrollEnabled { get; set; }
        public MapType MapType { get; set; }
        public MapSpan VisibleRegion { get; private set; }
        public IList<Pin> Pins { get; } = new List<Pin>();

        public void MoveToRegion(MapSpan region) => VisibleRegion = region;
    }
}
