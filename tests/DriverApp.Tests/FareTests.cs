/*
 * Checks the fare arithmetic of AppTripLogic.CalcPriceAsync, and one distance step of TaxiMeter,
 * against a fixed fee table. The constructor installs that table in the shared Gbl settings. Each
 * test builds a trip through Calc, which sets a noon booking time, the distance and the minutes,
 * lets the test override fields, and then runs the price calculation synchronously. xUnit builds a
 * new instance of the class for each test, so changes a test makes to Gbl, such as the holiday
 * flag or DecPre, are undone before the next test.
 */
using LantaNia.AppLogic;
using LantaNia.AppModel;
using Microsoft.Maui.Devices.Sensors;
using Phone;
using Xunit;

namespace DriverApp.Tests;

/// <summary>The fare rules of AppTripLogic.CalcPriceAsync.</summary>
public class FareTests
{
    public FareTests()
    {
        Env.Up();
        Gbl.DecPre = 2;
        // With these fees a 10 km, 20 min trip meters 10 × 1000 + 20 × 200 = 14000, which is above
        // the 6000 base; the tests below trace that figure onward.
        Gbl.FeeParams = new AppFeesModel
        {
            FeeStServPriceBase = 6000, FeeAppServPriceBase = 5000, FeeStServPriceKm = 1000, FeeStServPriceMin = 200,
            FeeCompanyFactor = 1, FeeCompanyX100 = 0.10m, FeeServiceTax = 0.19m, FeePriceSurcharge = 2000,
            FeeSurchargeBegin = "22:00:00", FeeSurchargeEnd = "06:00:00",
        };
    }

    /// <summary>
    /// gpsEnd becomes GPSEndInit, the stored drop-off point. The callback runs after the defaults,
    /// so it can replace the noon booking time or the distance.
    /// </summary>
    static AppTripLogic Calc(bool end, decimal km, decimal min, Action<AppTripModelApi> set = null, string gpsEnd = "{}")
    {
        var trip = new AppTripLogic { GPSEndInit = gpsEnd };
        trip.Props.BookingDateTime = DateTime.Today.AddHours(12);
        trip.Props.FactKm = km;
        trip.Props.FactMin = min;
        set?.Invoke(trip.Props);
        // The async calculation is waited on here, so each assertion sees the finished prices.
        trip.CalcPriceAsync(end).GetAwaiter().GetResult();
        return trip;
    }

    [Fact]
    public void SurchargeWindowRunsAcrossMidnightOrAllHoliday()
    {
        // 23.5 hours is 23:30 and 5 hours is 05:00, both inside the 22:00–06:00 window that wraps
        // past midnight. The default noon booking is outside the window until HoliDayToday is set.
        Assert.Equal(2000, Calc(false, 10, 20, p => p.BookingDateTime = DateTime.Today.AddHours(23.5)).Props.PriceSurcharge);
        Assert.Equal(2000, Calc(false, 10, 20, p => p.BookingDateTime = DateTime.Today.AddHours(5)).Props.PriceSurcharge);
        Assert.Equal(0, Calc(false, 10, 20).Props.PriceSurcharge);
        Gbl.FeeParams.HoliDayToday = true;
        Assert.Equal(2000, Calc(false, 10, 20).Props.PriceSurcharge);
    }

    [Fact]
    public void MeteredPriceAddsCompanyShareTaxDiscountAndBankCharge()
    {
        // Driver 14000; company share 10% = 1400; tax 19% of the company share = 266; total 14000
        // + 1400 + 266 = 15666.
        var p = Calc(false, 10, 20).Props;
        Assert.Equal(14000, p.PriceDriver);
        Assert.Equal(1400, p.PriceCompany);
        Assert.Equal(266, p.PriceTax);
        Assert.Equal(15666, p.PriceTotal);

        // A 10% discount of 15666 is 1566.6, which leaves 14099.4. The 3% bank charge on that is
        // 422.982, so the client pays 14099.4 + 422.982 = 14522.382.
        p = Calc(false, 10, 20, t => { t.FeeDiscountX100 = 0.10m; t.PriceBank = 1; t.FeeBankX100 = 0.03m; }).Props;
        Assert.Equal(1566.6m, p.PriceClientDiscount);
        Assert.Equal(422.982m, p.PriceBank);
        Assert.Equal(14522.382m, p.PriceClientNet);
    }

    [Fact]
    public void ShortTripsTakeTheBaseFloorAndHalfOfItAtTheEnd()
    {
        // 1 km and 2 min meter only 1400, so the 6000 street base applies. A trip with an id takes
        // the 5000 app base. At the end, 0.5 km and 3 min (1100) are raised to 3000, half of the
        // 6000 base.
        Assert.Equal(6000, Calc(false, 1, 2).Props.PriceDriver);
        Assert.Equal(5000, Calc(false, 1, 2, t => t.id = 7).Props.PriceDriver);
        Assert.Equal(3000, Calc(true, 0.5m, 3).Props.PriceDriver);
    }

    [Fact]
    public void FrozenPriceAndDropOffNearTheAgreedPointKeepThePassengersPrice()
    {
        // A frozen price keeps the passenger's agreed net, whatever the meter says.
        Assert.Equal(12345, Calc(true, 10, 20, t => { t.id = 7; t.PriceFrozen = true; t.GuestPriceClientNet = 12345; }).Props.PriceClientNet);

        // 0.001° of latitude is about 110 m from the phone and 0.01° about 1.1 km. The near
        // drop-off keeps the agreed 20000, while the far one falls back to the metered 15666.
        string near = $"{{\"Lat\":{Env.Lat + 0.001},\"Lng\":{Env.Lng}}}";
        string far = $"{{\"Lat\":{Env.Lat + 0.01},\"Lng\":{Env.Lng}}}";
        Assert.Equal(20000, Calc(true, 10, 20, t => { t.id = 7; t.GuestPriceClientNet = 20000; }, near).Props.PriceClientNet);
        Assert.Equal(15666, Calc(true, 10, 20, t => { t.id = 7; t.GuestPriceClientNet = 20000; }, far).Props.PriceClientNet);
        // Without a stored drop-off point the metered price stands, and the total is made.
        Assert.Equal(15666, Calc(true, 10, 20, t => { t.id = 7; t.GuestPriceClientNet = 20000; }, "").Props.PriceTotal);
    }

    [Fact]
    public void TheMeterCountsAStepItsSpeedCoversButNotAJump()
    {
        // The phone moves some 22 m in a second: its fix reports about 22 m/s.
        PhoneDevice.SetLocation(Env.Lat - 0.0002, Env.Lng);
        // The pause puts the two fixes a second apart, so the phone's reported speed matches the
        // 22 m step.
        Thread.Sleep(1000);
        PhoneDevice.SetLocation(Env.Lat, Env.Lng);
        try
        {
            double Step(double fromLat)
            {
                TaxiMeter.TotalKm = 0;
                TaxiMeter.GpsEnd = new Location(fromLat, Env.Lng);
                TaxiMeter.LastGpsTime = DateTimeOffset.Now.AddSeconds(-1);
                TaxiMeter.CalcLocKm().GetAwaiter().GetResult();
                return TaxiMeter.TotalKm;
            }
            // 0.0002° of latitude is about 22 m in the one second set on LastGpsTime, so 0.022 km
            // is counted. 0.009° is about 1 km in that same second, far beyond what the fix's
            // speed covers, so it adds nothing.
            Assert.Equal(0.022, Step(Env.Lat - 0.0002), 3);
            Assert.Equal(0, Step(Env.Lat - 0.009));
        }
        finally
        {
            // The position is restored even when an assertion fails, so the next test starts from
            // the shared point.
            PhoneDevice.SetLocation(Env.Lat, Env.Lng);
        }
    }

    [Fact]
    public void WithoutCentsPricesRoundUpToHundreds()
    {
        Gbl.DecPre = 0;
        var p = Calc(false, 10, 20).Props;
        // With DecPre 0 the total of 15666 rounds up to the next hundred, 15700.
        Assert.Equal(15700, p.PriceClientNet);
        Assert.Equal(15700, p.PriceTotal);
    }
}
