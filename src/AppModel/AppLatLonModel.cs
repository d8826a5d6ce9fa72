namespace LantaNia.AppModel
{
    public class AppLatLonModel
    {
        public double Lat { get; set; }
        public double Lng { get; set; }
    }

    public class AppLatLonAddModel
    {
        public double Lat { get; set; }
        public double Lng { get; set; }
        public string Address { get; set; } = "";
    }

    /// <summary>
    /// A driving route between two points as the directions service gives it: distance in
    /// metres, duration in seconds and the steps.
    /// </summary>
    public class AppDirectionsModel
    {
        public AppLatLonAddModel Origin { get; set; } = new AppLatLonAddModel();
        public AppLatLonAddModel Destination { get; set; } = new AppLatLonAddModel();
        public string DistanceText { get; set; } = "";
        public int DistanceValue { get; set; }
        public string DurationText { get; set; } = "";
        public int DurationValue { get; set; }
        public List<TripStopListViewItem> Steps { get; set; } = new List<TripStopListViewItem>();
    }
}
