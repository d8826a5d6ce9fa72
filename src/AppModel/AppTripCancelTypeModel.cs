using SQLite;

namespace LantaNia.AppModel
{
    /// <summary>
    /// A reason for dropping a trip; Type is CANCEL (at the pickup) or FORWARD (on the way).
    /// </summary>
    [Table("TripCancelTypes")]
    public class AppTripCancelTypeModel
    {
        [PrimaryKey]
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string Type { get; set; } = "";
    }
}
