/*
 * Runs a trip meter on shared static state. Set takes a starting GPS fix, loads fees and sets
 * IsSetOk. Start copies the current fees into the trip, saves it, resets the totals and launches
 * two threads, each looping once a second: one reprices the trip from elapsed time and distance
 * and raises GotLap, the other samples GPS, adds accepted steps to TotalKm and raises GotLoc. Stop
 * clears swRun so both loops end at their next check. Start relies on GpsEnd, which Set fills with
 * the first fix.
 */
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using System;
using System.Threading;
using LantaNia.AppServices;
namespace LantaNia.AppModel
{
    public static class TaxiMeter
    {
        public static bool IsRunning = false;
        private static bool swRun = false;
        // Each Start begins a new run; loops of an earlier run end at their next check.
        private static int runId = 0;
        /// <summary>
        /// Raised with a null sender from the loop threads or thread-pool continuations, never the
        /// UI thread, so handlers that update UI must marshal to it.
        /// </summary>
        public static event EventHandler GotLap;
        private static void OnLap(EventArgs e)
        {
            if (GotLap != null)
            {
                GotLap(null, e);
            }
        }
        public static event EventHandler GotLoc;
        private static void OnLoc(EventArgs e)
        {
            if (GotLoc != null)
            {
                GotLoc(null, e);
            }
        }
        public static DateTime TimeBegin { get; set; } = DateTime.Now;
        public static DateTime TimeEnd { get; set; } = DateTime.Now;
        public static double TotalSecs { get; set; } = 0;
        public static double TotalKm { get; set; } = 0;
        public static long GpsMeters { get; set; } = 0;
        public static Microsoft.Maui.Devices.Sensors.Location GpsBegin { get; set; } = new Microsoft.Maui.Devices.Sensors.Location();
        public static Microsoft.Maui.Devices.Sensors.Location GpsEnd { get; set; } = new Microsoft.Maui.Devices.Sensors.Location();
        public static Microsoft.Maui.Devices.Sensors.Location LastGpsLoc { get; set; } = new Microsoft.Maui.Devices.Sensors.Location();
        public static DateTimeOffset LastGpsTime { get; set; } = DateTimeOffset.Now;
        private static Thread ThrMain { get; set; }
        private static Thread ThrKmLoc { get; set; }
        public static bool IsSetOk { get; set; } = false;
        /// <summary>
        /// Posts the toast to the main thread because these calls come from background loops. It is
        /// fire-and-forget, and every error is swallowed.
        /// </summary>
        private static async void ToastShow(string message)
        {
            try
            {
                Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        var cts = new CancellationTokenSource();
                        var toast = CommunityToolkit.Maui.Alerts.Toast.Make(message, ToastDuration.Short, 18);
                        toast.Show(cts.Token);
                    }
                    catch (Exception x)
                    {
                    }
                });
                await Task.Run(() => true);
            }
            catch (Exception x)
            {
            }
        }
        public static async Task Set()
        {
            try
            {
                IsSetOk = false;
                Microsoft.Maui.Devices.Sensors.Location LocInit = await Microsoft.Maui.Devices.Sensors.Geolocation.GetLastKnownLocationAsync();
                // Reuses the last known fix only when it is no more than 5 s old and its accuracy
                // is under 20 m. Otherwise it asks for a fresh best-accuracy fix with a 5 s
                // timeout. A fix with null accuracy passes this test, because a comparison with
                // null is false.
                if (LocInit == null || LocInit.Timestamp < DateTimeOffset.Now.AddSeconds(-5) || LocInit.Accuracy >= 20)
                {
                    GeolocationRequest request = new GeolocationRequest(Microsoft.Maui.Devices.Sensors.GeolocationAccuracy.Best, TimeSpan.FromSeconds(5));
                    LocInit = await Microsoft.Maui.Devices.Sensors.Geolocation.GetLocationAsync(request);
                }
                if (LocInit != null)
                {
                    // LoadFees swallows its own errors, so IsSetOk still becomes true after a
                    // failed fee fetch, using the fallback factor of 1.
                    await Gbl.LoadFees();
                    GpsBegin = LocInit;
                    GpsEnd = LocInit;
                    // Sets the baseline time for the first distance step in CalcLocKm.
                    LastGpsTime = DateTimeOffset.Now;
                    IsSetOk = true;
                    ToastShow($"Factor:{Gbl.FeeParams.FeeCompanyFactor}");
                }
                else
                {
                    ToastShow("Revice Su GPS!...");
                }
            }
            catch (Exception x)
            {
                Gbl.LogErrorHttp("TaxiMeter.Set:" + x.Message);
                ToastShow("Revice Su GPS!...");
            }
        }
        public static async void Start()
        {
            try
            {
                // A trip without a positive id is replaced with a blank one; an existing trip is
                // kept and repriced.
                if (SocketTcp.Trip.Props.id <= 0)
                {
                    SocketTcp.Trip.Props = new AppTripModelApi();
                }
                // The fees are copied onto the trip here, so later changes to Gbl.FeeParams do not
                // affect a trip that is already running.
                SocketTcp.Trip.Props.FeeDiscountX100 = Gbl.FeeParams.FeeDiscountX100;
                SocketTcp.Trip.Props.FeeCompanyFactor = Gbl.FeeParams.FeeCompanyFactor;
                SocketTcp.Trip.Props.FeeServiceFQ = Gbl.FeeParams.FeeServiceFQ;
                // If this save throws, the catch logs it and the loops are never started.
                await SocketTcp.Trip.Save();
                TotalKm = 0;
                TotalSecs = 0;
                GpsMeters = 0;
                TimeBegin = DateTime.Now;
                TimeEnd = DateTime.Now;
                swRun = true;
                // Each thread captures its own run number, which lets the loop bodies compare it
                // against runId.
                int run = ++runId;
                ThrMain = null;
                ThrMain = new Thread(() => BucleMain(run));
                ThrMain.Start();
                ThrKmLoc = null;
                ThrKmLoc = new Thread(() => BucleKmLoc(run));
                ThrKmLoc.Start();
            }
            catch (Exception x)
            {
                Gbl.LogErrorHttp("TaxiMeter.Start:" + x.Message);
            }
        }
        public static async void Stop()
        {
            try
            {
                // Only clears the flag; each loop finishes its current pass, up to about a second,
                // before it exits.
                swRun=false;
                await Task.Run(() => true);
            }
            catch (Exception x)
            {
                Gbl.LogErrorHttp("TaxiMeter.Stop:" + x.Message);
            }
        }
        private static async void BucleMain(int run)
        {
            try
            {
                IsRunning = true;
                while (swRun && run == runId)
                {
                    await CalcPriceTime();
                    await Task.Delay(1000);
                }
                // Only the current run clears IsRunning, so a late-ending older loop cannot reset
                // the flag of a newer run.
                if (run == runId) IsRunning = false;
            }
            catch (Exception x)
            {
                // After an unexpected exception the loop restarts itself, but only while this run
                // is still active.
                if (swRun && run == runId)
                {
                    BucleMain(run);
                }
            }
        }
        private static async void BucleKmLoc(int run)
        {
            try
            {
                while (swRun && run == runId)
                {
                    await CalcLocKm();
                    await Task.Delay(1000);
                }
            }
            catch (Exception x)
            {
                if (swRun && run == runId)
                {
                    BucleKmLoc(run);
                }
            }
        }
        static async Task CalcPriceTime()
        {
            try
            {
                await Task.Run(() => true);
                TimeEnd = DateTime.Now;
                // Elapsed time is measured from TimeBegin on each pass, and the price gets
                // minutes. For example, 90 s gives 1.5 minutes.
                TotalSecs = (TimeEnd - TimeBegin).TotalSeconds;
                SocketTcp.Trip.CalcPrice((decimal)TotalKm, (decimal)(TotalSecs/60f));
                var argsLap = new TaxiMeterLapEventArgs
                {
                    Sec = TotalSecs,
                    Km = TotalKm
                };
                OnLap(argsLap);
            }
            catch (Microsoft.Maui.ApplicationModel.FeatureNotSupportedException fnsEx)
            {
            }
            catch (Microsoft.Maui.ApplicationModel.FeatureNotEnabledException fneEx)
            {
            }
            catch (Microsoft.Maui.ApplicationModel.PermissionException pEx)
            {
            }
            catch (Exception ex)
            {
                // Feature-support, disabled-feature and permission errors above are ignored
                // silently; everything else is logged.
                Gbl.LogErrorHttp("TaxiMeter.CalcPriceTime:" + ex.Message);
            }
        }
        public static async Task CalcLocKm()
        {
            try
            {
                var argsLoc = new TaxiMeterLocEventArgs();
                LastGpsLoc = await Microsoft.Maui.Devices.Sensors.Geolocation.GetLastKnownLocationAsync();
                // Reuses the last known fix only when it is no more than 5 s old and within 15 m
                // accuracy; otherwise it requests a fresh one.
                if (LastGpsLoc == null || LastGpsLoc.Timestamp < DateTimeOffset.Now.AddSeconds(-5) || LastGpsLoc.Accuracy > 15)
                {
                    GeolocationRequest request = new GeolocationRequest(Microsoft.Maui.Devices.Sensors.GeolocationAccuracy.Best, TimeSpan.FromSeconds(5));
                    LastGpsLoc = await Microsoft.Maui.Devices.Sensors.Geolocation.GetLocationAsync(request);
                }
                if (LastGpsLoc != null)
                {
                    // A null speed or accuracy is reported as 0. When there is no fix at all, the
                    // -1 defaults of the event args stay in place.
                    argsLoc.Speed = LastGpsLoc.Speed == null ? 0 : (double)LastGpsLoc.Speed;
                    argsLoc.Accuracy = LastGpsLoc.Accuracy == null ? 0 : (double)LastGpsLoc.Accuracy;
                    argsLoc.Seconds = (LastGpsLoc.Timestamp - LastGpsTime).TotalSeconds;
                    // Only fixes no older than 7 s with accuracy of 15 m or less are counted. A
                    // fix with null accuracy fails this test and is never counted, even though it
                    // passed the reuse check above.
                    if (LastGpsLoc.Timestamp >= DateTimeOffset.Now.AddSeconds(-7) && LastGpsLoc.Accuracy <= 15)
                    {
                        if (GpsEnd != null)
                        {
                            double distKm = Microsoft.Maui.Devices.Sensors.Location.CalculateDistance(GpsEnd, LastGpsLoc, Microsoft.Maui.Devices.Sensors.DistanceUnits.Kilometers);
                            double seconds = (LastGpsLoc.Timestamp - LastGpsTime).TotalSeconds;
                            // Without a speed there is nothing to bound the step by; with one, the
                            // step may be at most the distance that speed covers in the time since
                            // the last point counted (metres to km), plus 20% or 15% of it.
                            double maxDist = double.MaxValue;
                            if (LastGpsLoc.Speed != null)
                            {
                                if (LastGpsLoc.Accuracy <= 10)
                                {
                                    // Location.Speed is in metres per second. For example, at 10
                                    // m/s, 3 s and 8 m accuracy, the bound is 10·3·1.2/1000 =
                                    // 0.036 km. Below 2 m/s the bound is 0.003 km, which equals
                                    // the lower limit, so almost no step is counted.
                                    maxDist = LastGpsLoc.Speed < 2 ? 0.003 : (double)LastGpsLoc.Speed * seconds * 1.2 / 1000;
                                }
                                else
                                {
                                    maxDist = LastGpsLoc.Speed < 1.5 ? 0.003 : (double)LastGpsLoc.Speed * seconds * 1.15 / 1000;
                                }
                            }
                            // Steps under 3 m leave GpsEnd where it is, so small moves add up
                            // until the distance from the last counted point reaches 3 m.
                            if (distKm >= 0.003 && distKm <= maxDist)
                            {
                                // LastGpsTime advances only when a step is counted. While steps
                                // are rejected, seconds keeps growing and widens the next bound.
                                LastGpsTime = LastGpsLoc.Timestamp;
                                GpsEnd = LastGpsLoc;
                                TotalKm += distKm;
                            }
                        }
                        else
                        {
                            GpsEnd = LastGpsLoc;
                        }
                    }
                }
                // Raised on every pass, even when no fix was obtained.
                OnLoc(argsLoc);
            }
            catch (Exception x)
            {
                Gbl.LogErrorHttp("TaxiMeter.CalcLocKm:" + x.Message);
            }
        }
    }
    /// <summary>
    /// Carries the meter totals at each lap: elapsed seconds and accumulated kilometres.
    /// </summary>
    public class TaxiMeterLapEventArgs : EventArgs
    {
        public double Sec { get; set; }
        public double Km { get; set; }
    }
    public class TaxiMeterLocEventArgs : EventArgs
    {
        /// <summary>
        /// Each field stays -1 when CalcLocKm could not get a fix.
        /// </summary>
        public double Accuracy { get; set; } = -1;
        public double Speed { get; set; } = -1;
        public double Seconds { get; set; } = -1;
    }
    /// <summary>
    /// Holds data for one stop, with non-null defaults for each field.
    /// </summary>
    public class TripStopListViewItem
    {
        public string IconUrl { get; set; } = "";
        public AppLatLonAddModel StartLocation { get; set; } = new AppLatLonAddModel();
        public AppLatLonAddModel EndLocation { get; set; } = new AppLatLonAddModel();
        public string Details { get; set; } = "";
    }
}
