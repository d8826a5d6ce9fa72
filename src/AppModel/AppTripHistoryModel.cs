using SQLite;

namespace LantaNia.AppModel
{
    /// <summary>
    /// One status change of the driver or of a trip (TripId 0 when there is none).
    /// </summary>
    [Table("TripHistory")]
    public class AppTripHistoryModel
    {
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }
        public long TripId { get; set; }
        public long DriverId { get; set; }
        public string Status { get; set; } = "";
        public string AppStatus { get; set; } = "";
        public DateTime AppStatusDate { get; set; } = DateTime.Now;
        public string GPSLoc { get; set; } = "{}";
        public bool Sync { get; set; }
    }
}
