using SQLite;

namespace LantaNia.AppModel
{
    /// <summary>
    /// A trip as stored in Trips: autoid is the local key, id the server's (0 for a street fare,
    /// which idInDriver identifies). GPSBegin and GPSEnd hold AppLatLonModel JSON.
    /// </summary>
    [Table("Trips")]
    public class AppTripModel
    {
        [PrimaryKey, AutoIncrement]
        public int autoid { get; set; }
        public long id { get; set; }
        public string idInDriver { get; set; } = "";
        public string Status { get; set; } = "NONE";
        public string AppStatus { get; set; } = "NONE";
        public bool Sync { get; set; }
        public string EditSource { get; set; } = "";
        public bool IsBooking { get; set; }
        public DateTime BookingDateTime { get; set; } = DateTime.Now;
        public DateTime DateTimeDone { get; set; } = DateTime.Now;

        public int OfficeId { get; set; }
        public long DriverId { get; set; }
        public string DriverName { get; set; } = "";
        public int VehicleTypeId { get; set; }
        public string VehicleTypeName { get; set; } = "";
        public int VehicleId { get; set; }
        public string VehiclePlate { get; set; } = "";
        public string VehicleBrand { get; set; } = "";
        public string VehicleModel { get; set; } = "";
        public string VehicleColor { get; set; } = "";

        public long ClientId { get; set; }
        public string ClientName { get; set; } = "";
        public string Notes { get; set; } = "";
        public string AddressToPickup { get; set; } = "";
        public string AddressToDropOff { get; set; } = "";
        public string GPSBegin { get; set; } = "{}";
        public string GPSEnd { get; set; } = "{}";
        public bool MultiStop { get; set; }
        public bool IsFreeDropoff { get; set; }

        public decimal GuestKm { get; set; }
        public decimal GuestPriceClient { get; set; }
        public decimal GuestPriceClientNet { get; set; }
        public decimal FactKm { get; set; }
        public decimal FactMin { get; set; }

        public decimal FeeKmPrice { get; set; }
        public decimal FeeMinPrice { get; set; }
        public decimal FeeCompanyFactor { get; set; }
        public decimal FeeCompanyX100 { get; set; }
        public decimal FeeDiscountX100 { get; set; }
        public decimal FeeBankX100 { get; set; }
        public decimal FeeOthersX100 { get; set; }
        public decimal FeeDispatchPrice { get; set; }
        public decimal FeeServiceFQ { get; set; }

        public decimal PriceKm { get; set; }
        public decimal PriceTime { get; set; }
        public decimal PriceDriver { get; set; }
        public decimal PriceDrivTip { get; set; }
        public decimal PriceDrivBonus { get; set; }
        public decimal PriceDrivNet { get; set; }
        public decimal PriceSurcharge { get; set; }
        public decimal PriceCompany { get; set; }
        public decimal PriceCompNet { get; set; }
        public decimal PriceTax { get; set; }
        public decimal PriceService { get; set; }
        public decimal PriceClient { get; set; }
        public decimal PriceClientDiscount { get; set; }
        public decimal PriceClientNet { get; set; }
        public decimal PriceBank { get; set; }
        public decimal PriceInterCity { get; set; }
        public decimal PriceTolls { get; set; }
        public decimal PriceOthers { get; set; }
        public decimal PriceTotal { get; set; }
        public bool PriceFrozen { get; set; }
    }

    /// <summary>
    /// A trip as the server sends and takes it: the stored fields plus its extra fees, stops and
    /// route steps, which are not stored.
    /// </summary>
    public class AppTripModelApi : AppTripModel
    {
        [Ignore]
        public List<AppTripPriceOtherModel> FeeOthers_ { get; set; } = new List<AppTripPriceOtherModel>();
        [Ignore]
        public List<AppTripStopModel> Stops_ { get; set; } = new List<AppTripStopModel>();
        [Ignore]
        public List<AppTripStepModel> Steps_ { get; set; } = new List<AppTripStepModel>();
    }

    /// <summary>
    /// An extra fee on a trip; IsInSource marks the ones the company takes a share of.
    /// </summary>
    public class AppTripPriceOtherModel
    {
        public string FeeName { get; set; } = "";
        public decimal FeePrice { get; set; }
        public bool IsInSource { get; set; }
    }

    public class AppTripStopModel
    {
        public string Address { get; set; } = "";
    }

    /// <summary>
    /// One step of the trip's route, from its start point to its end point.
    /// </summary>
    public class AppTripStepModel
    {
        public double StartLat { get; set; }
        public double StartLng { get; set; }
        public double EndLat { get; set; }
        public double EndLng { get; set; }
    }
}
