/*
 * Maps the Users table through sqlite-net, flattening the driver's identity, contact data,
 * document-review state and current vehicle into one row.
 */
using SQLite;

namespace LantaNia.AppModel
{
    /// <summary>
    /// The driver with the vehicle; the Users table holds at most the one logged-in driver.
    /// </summary>
    [Table("Users")]
    public class AppUserModel
    {
        /// <summary>
        /// With no AutoIncrement, Id has to be set before insert, and two records with the same Id
        /// clash on the primary key.
        /// </summary>
        [PrimaryKey]
        public long Id { get; set; }
        public int OfficeId { get; set; }
        public string Email { get; set; } = "";
        public string Password { get; set; } = "";
        public string Name { get; set; } = "";
        public string FirstName { get; set; } = "";
        public string LastName { get; set; } = "";
        public string IDNumber { get; set; } = "";
        public string Phone1 { get; set; } = "";
        public string Address1 { get; set; } = "";
        public bool IsActive { get; set; }
        public bool IsTesting { get; set; }
        public bool IsDocsForReview { get; set; }
        public string DocsNotes { get; set; } = "";
        /// <summary>
        /// These vehicle fields carry the same names and types as the vehicle fields of
        /// AppTripModel.
        /// </summary>
        public int VehicleTypeId { get; set; }
        public string VehicleTypeName { get; set; } = "";
        public int VehicleId { get; set; }
        public string VehiclePlate { get; set; } = "";
        public string VehicleBrand { get; set; } = "";
        public string VehicleModel { get; set; } = "";
        public string VehicleColor { get; set; } = "";
    }
}
