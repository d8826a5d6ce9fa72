/*
 * Maps the Fees table through sqlite-net. id starts at 1 and is the primary key, so every instance
 * that keeps the default key points at the same row. Amounts are decimal, and the surcharge times
 * are held as text rather than TimeSpan.
 */
using SQLite;

namespace LantaNia.AppModel
{
    /// <summary>
    /// The office's fare settings, kept as the single row with id 1. FeeCompanyX100,
    /// FeeDiscountX100, FeeServiceTax and FeeBankX100 come as percents.
    /// </summary>
    [Table("Fees")]
    public class AppFeesModel
    {
        [PrimaryKey]
        public int id { get; set; } = 1;
        public decimal FeeStServPriceBase { get; set; }
        public decimal FeeStServPriceKm { get; set; }
        public decimal FeeStServPriceMin { get; set; }
        public decimal FeeAppServPriceBase { get; set; }
        public decimal FeeCompanyFactor { get; set; }
        public decimal FeeCompanyX100 { get; set; }
        public decimal FeeDiscountX100 { get; set; }
        public decimal FeeServiceTax { get; set; }
        public decimal FeeBankX100 { get; set; }
        public decimal FeeDispatchPrice { get; set; }
        public decimal FeeServiceFQ { get; set; }
        public decimal FeePriceSurcharge { get; set; }
        /// <summary>
        /// Kept as HH:mm:ss text; the defaults put the begin time after the end time.
        /// </summary>
        public string FeeSurchargeBegin { get; set; } = "22:00:00";
        public string FeeSurchargeEnd { get; set; } = "06:00:00";
        public bool HoliDayToday { get; set; }
        public bool FmtCents { get; set; }
        public bool FmtMileKm { get; set; }
        public string CCPhoneNum { get; set; } = "";
    }
}
