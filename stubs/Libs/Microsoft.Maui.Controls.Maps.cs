// Stands for Microsoft.Maui.Controls.Maps and Microsoft.Maui.Maps: a map that keeps its pins, elements and region, and the region geometry.
using System.Collections.ObjectModel;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Maps;

namespace Microsoft.Maui.Maps
{
    public enum MapType
    {
        Street,
        Satellite,
        Hybrid
    }

    public readonly struct Distance
    {
        public Distance(double meters)
        {
            Meters = meters;
        }

        public double Meters { get; }
        public double Kilometers => Meters / 1000;

        public static Distance FromMeters(double meters) => new Distance(meters);
        public static Distance FromKilometers(double kilometers) => new Distance(kilometers * 1000);
    }

    /// <summary>
    /// A region around a centre, as spans of latitude and longitude degrees; on the sphere of radius
    /// 6371 km a degree of latitude is 111.19 km and a degree of longitude that times cos(latitude).
    /// </summary>
    public class MapSpan
    {
        const double EarthRadiusKm = 6371;
        const double KmPerDegree = EarthRadiusKm * Math.PI / 180;

        public MapSpan(Location center, double latitudeDegrees, double longitudeDegrees)
        {
            Center = center;
            LatitudeDegrees = Math.Clamp(latitudeDegrees, 0, 90);
            LongitudeDegrees = Math.Clamp(longitudeDegrees, 0, 180);
        }

        public Location Center { get; }
        public double LatitudeDegrees { get; }
        public double LongitudeDegrees { get; }

        /// <summary>Half the smaller of the two spans, in distance.</summary>
        public Distance Radius
        {
            get
            {
                double latKm = LatitudeDegrees * KmPerDegree;
                double lonKm = LongitudeDegrees * KmPerDegree * CosLatitude(Center);
                return Distance.FromKilometers(Math.Min(latKm, lonKm) / 2);
            }
        }

        public static MapSpan FromCenterAndRadius(Location center, Distance radius)
        {
            double latDegrees = 2 * radius.Kilometers / KmPerDegree;
            double lonDegrees = 2 * radius.Kilometers / (KmPerDegree * CosLatitude(center));
            return new MapSpan(center, latDegrees, lonDegrees);
        }

        public MapSpan WithZoom(double zoomFactor)
        {
            return new MapSpan(Center, LatitudeDegrees / zoomFactor, LongitudeDegrees / zoomFactor);
        }

        static double CosLatitude(Location location) => Math.Cos(location.Latitude * Math.PI / 180);
    }
}

namespace Microsoft.Maui.Controls.Maps
{
    public enum PinType
    {
        Generic,
        Place,
        SavedPin,
        SearchResult
    }

    public class Pin : Element
    {
        public string Label { get; set; }
        public string Address { get; set; }
        public PinType Type { get; set; }
        public Location Location { get; set; }
    }

    public abstract class MapElement : Element
    {
        public Color StrokeColor { get; set; }
        public float StrokeWidth { get; set; }
    }

    public class Polyline : MapElement
    {
        public IList<Location> Geopath { get; } = new List<Location>();
    }

    public class MapClickedEventArgs : EventArgs
    {
        public MapClickedEventArgs(Location location)
        {
            Location = location;
        }

        public Location Location { get; }
    }

    /// <summary>
    /// Keeps what the app puts on it; the region it was last moved to is its visible region.
    /// </summary>
    public class Map : View
    {
        public ObservableCollection<Pin> Pins { get; } = new ObservableCollection<Pin>();
        public ObservableCollection<MapElement> MapElements { get; } = new ObservableCollection<MapElement>();
        public MapType MapType { get; set; }
        public bool IsShowingUser { get; set; }
        public bool IsZoomEnabled { get; set; }
        public bool IsTrafficEnabled { get; set; }
        public MapSpan VisibleRegion { get; private set; }

        public event EventHandler<MapClickedEventArgs> MapClicked;

        public void MoveToRegion(MapSpan mapSpan)
        {
            VisibleRegion = mapSpan;
        }

        /// <summary>A tap on the map at a location.</summary>
        public void Clicked(Location location)
        {
            MapClicked?.Invoke(this, new MapClickedEventArgs(location));
        }
    }
}
