/*
 * Prices and persists one trip held in Props, drawing rates from Gbl.FeeParams and the current
 * user from Gbl.User. Read copies a stored trip into Props and keeps its end GPS text in
 * GPSEndInit. CalcPriceAsync then fills the price fields in a fixed chain, from driver price
 * through company share, tax, discount and bank charge to client net and total, and may swap in
 * the guest's quoted price. SetFmtVals derives the shown distances, and Save stamps new trips,
 * writes them through AppTripData and reloads Props.
 */
using Microsoft.Maui.Devices.Sensors;
using LantaNia.AppData;
using LantaNia.AppModel;

namespace LantaNia.AppLogic
{
    public class AppTripLogic
    {
        private AppTripData Data { get; set; } = new AppTripData();
        public AppTripModelApi Props { get; set; } = new();
        public string MileKm { get; set; } = "Mi";

        public decimal GuestDistance { get; set; }
        public decimal FactDistance { get; set; }
        public string GPSEndInit { get; set; } = "";

        public AppTripLogic()
        {
            Props = new AppTripModelApi();
        }

        public void Clear()
        {
            Props = new AppTripModelApi();
        }

        /// <summary>
        /// With end true the short-trip halving, the frozen-price rule and the 250 m GPS check
        /// apply; with end false the guest price is matched only when GuestKm is above zero.
        /// </summary>
        public async Task CalcPriceAsync(bool end)
        {
            try
            {
                var location = await Geolocation.Default.GetLastKnownLocationAsync();
                // Only trips without an id get their surcharge decided here; stored trips keep
                // their PriceSurcharge.
                if (Props.id <= 0)
                {
                    bool todayForSurcharge = Gbl.FeeParams.HoliDayToday;
                    if (!todayForSurcharge)
                    {
                        TimeOnly hr = new TimeOnly(Props.BookingDateTime.Hour, Props.BookingDateTime.Minute, Props.BookingDateTime.Second);
                        TimeOnly hn = TimeOnly.Parse(Gbl.FeeParams.FeeSurchargeBegin);
                        TimeOnly hf = TimeOnly.Parse(Gbl.FeeParams.FeeSurchargeEnd);
                        // The window may cross midnight: with begin 22:00 and end 06:00, both
                        // 23:30 and 05:00 qualify but 12:00 does not. An unparsable time throws
                        // and ends the whole calculation.
                        if (hr >= hn || hr <= hf) todayForSurcharge = true;
                    }
                    Props.PriceSurcharge = todayForSurcharge ? Gbl.FeeParams.FeePriceSurcharge : 0;
                }
                decimal priceOtherNet = 0;
                decimal priceOtherTotal = 0;
                foreach (AppTripPriceOtherModel dato in Props.FeeOthers_)
                {
                    if (dato.IsInSource)
                    {
                        // Of each counted item, the FeeOthersX100 share goes to the company and
                        // the rest to the driver, e.g. price 10 at 0.2 adds 2 to priceOtherNet and
                        // 8 to priceOtherTotal.
                        decimal vbank = dato.FeePrice * Props.FeeOthersX100;
                        priceOtherNet += vbank;
                        priceOtherTotal += (dato.FeePrice - vbank);
                    }
                }
                decimal servBase = Gbl.FeeParams.FeeAppServPriceBase;
                decimal servBaseS = Gbl.FeeParams.FeeStServPriceBase;
                // A closing trip of at most 1 km and 5 minutes is charged half the base prices.
                if (end && Props.FactKm <= 1 && Props.FactMin <= 5)
                {
                    servBase = servBase / 2.0m;
                    servBaseS = servBaseS / 2.0m;
                }
                Props.PriceKm = Props.FactKm * Gbl.FeeParams.FeeStServPriceKm;
                Props.PriceTime = Props.FactMin * Gbl.FeeParams.FeeStServPriceMin;
                Props.PriceDriver = (Props.PriceKm + Props.PriceTime) * Gbl.FeeParams.FeeCompanyFactor;
                // A metered price at or below servBase is lifted to a floor, e.g. (3 km × 2 + 10
                // min × 0.5) × 1 = 11 against a base of 15; new trips take servBaseS and stored
                // ones take servBase.
                if (Props.PriceDriver <= servBase) Props.PriceDriver = Props.id <= 0 ? servBaseS : servBase;
                Props.PriceDrivNet = Props.PriceDriver + Props.PriceSurcharge + Props.PriceDrivTip + Props.PriceDrivBonus + priceOtherTotal;
                Props.PriceCompany = Props.PriceDriver * Gbl.FeeParams.FeeCompanyX100;
                if (Props.IsBooking || Props.EditSource.Contains("INTERNAL")) Props.PriceCompany += Gbl.FeeParams.FeeDispatchPrice;
                // Tax falls on the company share only: driver 20 at a 0.1 company rate gives 2,
                // tax at 0.19 gives 0.38, and the service price is 22.38.
                Props.PriceTax = Props.PriceCompany * Gbl.FeeParams.FeeServiceTax;
                Props.PriceService = Props.PriceDriver + Props.PriceCompany + Props.PriceTax;
                Props.PriceClient = Props.PriceService;
                Props.PriceClientDiscount = 0;
                Props.PriceClientNet = Props.PriceClient;

                if (Props.FeeDiscountX100 > 0)
                {//aplicar descuento
                    Props.PriceClientDiscount = Props.PriceClient * Props.FeeDiscountX100;
                    Props.PriceClientNet = Props.PriceClient - Props.PriceClientDiscount;
                }
                // PriceBank above zero acts as the switch: it is recomputed as a fraction of the
                // discounted net and added on top, while zero leaves it off.
                if (Props.PriceBank > 0)
                {
                    Props.PriceBank = Props.PriceClientNet * Props.FeeBankX100;
                    Props.PriceClientNet = Props.PriceClientNet + Props.PriceBank;
                }
                Props.PriceCompNet = Props.PriceCompany - Props.PriceClientDiscount + priceOtherNet;
                if (end)
                {
                    if (Props.id > 0 && Props.PriceFrozen)
                    {
                        Props.PriceClientNet = Props.GuestPriceClientNet;
                    }
                    else
                    {
                        if (Props.id > 0 && location != null)
                        {
                            // GPSEndInit holds JSON for a lat/lng pair, which Read fills in from the
                            // stored GPSEnd; without a readable one the metered price stands.
                            AppLatLonModel gps = await AppLibs.AppMod.JsonToClass(GPSEndInit, typeof(AppLatLonModel)) as AppLatLonModel;
                            // JsonToClass returns error text on bad JSON, and the as cast turns
                            // that into null.
                            decimal dist = gps == null ? decimal.MaxValue : (decimal)Location.CalculateDistance(new Location(gps.Lat, gps.Lng), location, DistanceUnits.Kilometers);
                            decimal maxM = 0.25m; //maximo 250 metros de dif
                            // The client pays the higher of meter and guest price: metered 18
                            // against guest 20 gives 20, while metered 22 stays 22.
                            if (dist <= maxM && Props.PriceClientNet <= Props.GuestPriceClientNet)
                            {//asignar valor del pasajero
                                Props.PriceClientNet = Props.GuestPriceClientNet;
                            }
                        }
                    }
                }
                else
                {
                    if (Props.id > 0 && Props.GuestKm > 0 && Props.PriceClientNet <= Props.GuestPriceClientNet)
                    {//asignar valor del pasajero
                        Props.PriceClientNet = Props.GuestPriceClientNet;
                    }
                }
                Props.PriceTotal = Props.PriceClientNet + Props.PriceDrivTip + Props.PriceSurcharge + Props.FeeServiceFQ + Props.PriceInterCity + Props.PriceTolls + Props.PriceOthers;
                if (Gbl.DecPre <= 0)
                {
                    // When Gbl.DecPre is zero or below, net and total each go through
                    // Gbl.RoundCeiling separately, after the total was built from the unrounded
                    // net.
                    Props.PriceClientNet = Gbl.RoundCeiling(Props.PriceClientNet, 100);
                    Props.PriceTotal = Gbl.RoundCeiling(Props.PriceTotal, 100);
                }
                await SetFmtVals();
            }
            catch (Exception exec)
            {
                // A failure part way through leaves earlier Props fields updated and later ones
                // unchanged; nothing reaches the caller.
                Gbl.LogErrorHttp("AppTripLogic.CalcPriceAsync:" + exec.Message);
            }
        }

        /// <summary>
        /// Being async void, this returns before the calculation completes if that calculation
        /// suspends, and callers cannot await it.
        /// </summary>
        public async void CalcPrice(decimal km, decimal min)
        {
            Props.FactKm = km;
            Props.FactMin = min;
            await CalcPriceAsync(false);
        }

        public async Task SetFmtVals()
        {
            try
            {
                if (Gbl.FeeParams.FmtMileKm)
                {
                    FactDistance = Props.FactKm;
                    GuestDistance = Props.GuestKm;
                    MileKm = "Km";
                }
                else
                {
                    // When FmtMileKm is false, kilometres are divided by 1.609, so 16.09 km shows
                    // as 10 mi.
                    FactDistance = Props.FactKm / 1.609m;
                    GuestDistance = Props.GuestKm / 1.609m;
                    MileKm = "Mi";
                }
                await Task.Run(() => true);
            }
            catch (Exception exc)
            {
                Gbl.LogErrorHttp("AppTripLogic.SetFmtVals:" + exc.Message);
            }
        }

        public async Task<string> Read(string id)
        {
            string resp = "";
            try
            {
                AppTripModel rec = await Data.Read(id);
                // Data.Read gives a blank model when no trip matches, so Props takes empty values
                // instead of an error.
                AppLibs.AppMod.CopyObjectProperties(rec, Props);
                GPSEndInit = rec.GPSEnd;
                await SetFmtVals();
            }
            catch (Exception exc)
            {
                Gbl.LogErrorHttp("AppTripLogic.Read:" + exc.Message);
                resp = exc.Message;
            }
            return resp;
        }

        public async Task<string> Save()
        {
            string resp;
            try
            {
                // A trip with neither id nor idInDriver is new: it takes the current user's
                // office, driver and vehicle, the current fee rates, and a 14-digit local
                // timestamp as idInDriver.
                if (Props.id <= 0 && string.IsNullOrEmpty(Props.idInDriver))
                {
                    Props.OfficeId = Gbl.User.OfficeId;
                    Props.DriverId = Gbl.User.Id;
                    Props.DriverName = Gbl.User.Name;
                    Props.VehicleTypeId = Gbl.User.VehicleTypeId;
                    Props.VehicleTypeName = Gbl.User.VehicleTypeName;
                    Props.VehicleId = Gbl.User.VehicleId;
                    Props.VehiclePlate = Gbl.User.VehiclePlate;
                    Props.VehicleBrand = Gbl.User.VehicleBrand;
                    Props.VehicleModel = Gbl.User.VehicleModel;
                    Props.VehicleColor = Gbl.User.VehicleColor;
                    Props.FeeBankX100 = Gbl.FeeParams.FeeBankX100;
                    Props.FeeCompanyX100 = Gbl.FeeParams.FeeCompanyX100;
                    Props.FeeDispatchPrice = Gbl.FeeParams.FeeDispatchPrice;
                    Props.FeeMinPrice = Gbl.FeeParams.FeeStServPriceMin;
                    Props.FeeKmPrice = Gbl.FeeParams.FeeStServPriceKm;
                    Props.idInDriver = DateTime.Now.ToString("yyyyMMddHHmmss");
                }
                if (Props.GuestKm <= 0)
                {
                    Props.IsFreeDropoff = true;
                }
                AppTripModel rec = new AppTripModel();
                AppLibs.AppMod.CopyObjectProperties(Props, rec);
                rec.GPSBegin = Props.GPSBegin.ToString();
                // This GPSEnd text is what Read later places in GPSEndInit for CalcPriceAsync to
                // parse as JSON.
                rec.GPSEnd = Props.GPSEnd.ToString();
                resp = await Data.Save(rec);
                // Reloading pulls back values set by the database, such as autoid; new trips are
                // found by idInDriver because their id is still zero or below.
                if (Props.id <= 0)
                {
                    AppLibs.AppMod.CopyObjectProperties(await Data.Read(Props.idInDriver), Props);
                }
                else
                {
                    AppLibs.AppMod.CopyObjectProperties(await Data.Read(Props.id.ToString()), Props);
                }
                await SetFmtVals();
            }
            catch (Exception exc)
            {
                resp = exc.Message;
                Gbl.LogErrorHttp("AppTripLogic.Save:" + exc.Message);
            }
            return resp;
        }
    }
}
