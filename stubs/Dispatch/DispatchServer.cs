// Stands for the office's dispatch server: its HTTP API, photo folders, directions service and driver socket, on 127.0.0.1.
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Dispatch;

public record StatusEntry(long DriverId, long TripId, string Status, string StatusDate, string CancelType, string GPSLoc, string DeviceId, string AppVer);

public class DispatchServer
{
    const string CryptoKey = "CRYPTO_KEY_PLACEHOLDER_32_BYTES_";
    const string Refused = "Token no valido.";
    const string RefusedJson = "{\"success\":\"false\",\"message\":\"Token no valido.\"}";
    const string Success = "{\"success\":\"true\",\"message\":\"OK\"}";
    const double SpeedKmH = 30;
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly Regex Tags = new(@"(?=\[(?:LOGIN|GPS|ACK|AWAKE|MSGACK|ACKTURN|LOGOUT|ANY DATA RECIEVED)\])");
    // Trip and message ids keep growing across runs, so an app that kept old trips never sees an id again.
    static long lastId = (long)(DateTime.UtcNow - new DateTime(2025, 1, 1)).TotalSeconds * 10;

    class Conn { public TcpClient Client; public NetworkStream Stream; public long DriverId; }
    class Form : Dictionary<string, string>
    {
        public string FileName;
        public byte[] File;
        public new string this[string key] => TryGetValue(key, out var v) ? v : "";
    }

    readonly object sync = new();
    readonly List<string> lines = new(), errors = new(), tripAcks = new();
    readonly List<StatusEntry> statuses = new();
    readonly List<JObject> finished = new();
    readonly List<long> msgAcks = new(), turnAcks = new(), zoneQueue = new();
    readonly ConcurrentDictionary<long, Conn> conns = new();
    readonly JObject data;
    HttpListener http;
    TcpListener tcp;
    Timer keepAlive;

    public DispatchServer(int httpPort = 5080, int tcpPort = 5081, string dataFile = null)
    {
        HttpPort = httpPort;
        TcpPort = tcpPort;
        data = JObject.Parse(File.ReadAllText(dataFile ?? Path.Combine(AppContext.BaseDirectory, "dispatch-data.json")));
        foreach (JObject d in data["Drivers"]) Drivers[(long)d["Id"]] = d;
    }

    public int HttpPort { get; }
    public int TcpPort { get; }
    /// <summary>Seconds between the [GPS] requests sent to each driver on line (the app drops a socket silent for 30 s); 0 for none.</summary>
    public int KeepAliveSeconds { get; set; } = 20;
    public ConcurrentDictionary<long, JObject> Drivers { get; } = new();
    public ConcurrentDictionary<long, string> Devices { get; } = new();
    public ConcurrentDictionary<long, JObject> LastGps { get; } = new();
    public ConcurrentDictionary<long, string> DriverStatus { get; } = new();
    public ConcurrentDictionary<long, JObject> Trips { get; } = new();
    public ConcurrentDictionary<string, byte[]> Photos { get; } = new();
    public JObject Fees => (JObject)data["Fees"];
    public long[] OnLine => conns.Keys.ToArray();
    public string[] Lines { get { lock (sync) return lines.ToArray(); } }
    public string[] ErrorReports { get { lock (sync) return errors.ToArray(); } }
    public string[] TripAcks { get { lock (sync) return tripAcks.ToArray(); } }
    public StatusEntry[] Statuses { get { lock (sync) return statuses.ToArray(); } }
    public JObject[] FinishedTrips { get { lock (sync) return finished.ToArray(); } }
    public long[] MessagesAcked { get { lock (sync) return msgAcks.ToArray(); } }
    public long[] TurnsAcked { get { lock (sync) return turnAcks.ToArray(); } }
    public long[] ZoneQueue { get { lock (sync) return zoneQueue.ToArray(); } }

    public void Start()
    {
        http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{HttpPort}/");
        http.Start();
        tcp = new TcpListener(IPAddress.Loopback, TcpPort);
        tcp.Start();
        _ = Task.Run(HttpLoop);
        _ = Task.Run(TcpLoop);
        if (KeepAliveSeconds > 0)
            keepAlive = new Timer(_ => { foreach (var id in conns.Keys) RequestGps(id, DriverStatus.GetValueOrDefault(id, "")); },
                null, KeepAliveSeconds * 1000, KeepAliveSeconds * 1000);
        Log($"[start] HTTP http://127.0.0.1:{HttpPort}/ TCP 127.0.0.1:{TcpPort}, {Drivers.Count} drivers");
    }

    public void Stop()
    {
        keepAlive?.Dispose();
        http?.Close();
        tcp?.Stop();
        foreach (var c in conns.Values) c.Client.Close();
        conns.Clear();
        Log("[stop]");
    }

    public bool WaitFor(Func<bool> condition, int timeoutMs = 10000)
    {
        var end = DateTime.Now.AddMilliseconds(timeoutMs);
        while (!condition()) { if (DateTime.Now > end) return false; Thread.Sleep(50); }
        return true;
    }

    // ---- dispatcher commands ----

    /// <summary>Offers a new trip to a driver on line; returns its id, or 0 when the driver is not on line.</summary>
    public long Offer(long driverId, double pickLat, double pickLng, double dropLat, double dropLng, decimal cost, IList<string> stops = null)
    {
        if (!conns.ContainsKey(driverId)) { Log($"[offer] driver {driverId} is not on line"); return 0; }
        stops ??= new List<string>();
        long tripId = Interlocked.Increment(ref lastId);
        var pax = (JArray)data["Passengers"];
        var client = pax[(int)(tripId % pax.Count)];
        string pickup = $"RECOGIDA {pickLat.ToString("0.00000", Inv)},{pickLng.ToString("0.00000", Inv)}";
        string dropoff = $"DESTINO {dropLat.ToString("0.00000", Inv)},{dropLng.ToString("0.00000", Inv)}";
        var trip = new JObject
        {
            ["id"] = tripId, ["Status"] = "DISPATCHED", ["EditSource"] = "WEB", ["IsBooking"] = false, ["BookingDateTime"] = DateTime.Now,
            ["OfficeId"] = 1, ["DriverId"] = driverId, ["DriverName"] = Drivers.TryGetValue(driverId, out var d) ? d["Name"] : "",
            ["ClientId"] = client["Id"], ["ClientName"] = client["Name"], ["Notes"] = stops.Count > 0 ? $"{stops.Count} parada(s)" : "Sin notas",
            ["AddressToPickup"] = pickup, ["AddressToDropOff"] = dropoff,
            ["GPSBegin"] = JsonConvert.SerializeObject(new { Lat = pickLat, Lng = pickLng }),
            ["GPSEnd"] = JsonConvert.SerializeObject(new { Lat = dropLat, Lng = dropLng }),
            ["GuestKm"] = Math.Round(Meters(pickLat, pickLng, dropLat, dropLng) / 1000, 2),
            ["GuestPriceClient"] = cost, ["GuestPriceClientNet"] = cost, ["PriceClientNet"] = cost, ["PriceTotal"] = cost,
            ["MultiStop"] = stops.Count > 0,
            ["Stops_"] = new JArray(stops.Select(s => new JObject { ["Address"] = s.Trim() })),
            ["Steps_"] = new JArray(Enumerable.Range(0, 3).Select(i => new JObject
            {
                ["StartLat"] = Mid(pickLat, dropLat, i / 3.0), ["StartLng"] = Mid(pickLng, dropLng, i / 3.0),
                ["EndLat"] = Mid(pickLat, dropLat, (i + 1) / 3.0), ["EndLng"] = Mid(pickLng, dropLng, (i + 1) / 3.0),
            })),
            ["FeeOthers_"] = new JArray(),
        };
        Trips[tripId] = trip;
        int pickM = 0;
        if (LastGps.TryGetValue(driverId, out var g))
            pickM = (int)Meters((double)g["Lat"], (double)g["Lng"], pickLat, pickLng);
        int pickMin = (int)Math.Ceiling(pickM / (SpeedKmH / 3.6) / 60);
        Log($"[offer] trip {tripId} to driver {driverId}: {pickup} -> {dropoff}, {stops.Count} stops, cost {cost.ToString(Inv)}");
        Send(driverId, $"[VIEWTRIP]{tripId}|{cost.ToString(Inv)}|{pickup}|{dropoff}|{pickM}|{pickMin}");
        return tripId;
    }

    /// <summary>Sends a message; returns its id, or 0 when the driver is not on line.</summary>
    public long SendMessage(long driverId, string text)
    {
        long id = Interlocked.Increment(ref lastId);
        return Send(driverId, $"[MSG]{id}|{text.Replace('|', '/')}|{DateTime.Now:yyyy-MM-dd HH:mm:ss}") ? id : 0;
    }

    public bool Notify(long driverId, string text) => Send(driverId, "[NOTI]" + text);

    public bool GiveTurn(long driverId, int turn) => Send(driverId, "[NEWTURN]" + turn);

    public bool RequestGps(long driverId, string status = "") => Send(driverId, "[GPS]" + status);

    public bool Awake(long driverId) => Send(driverId, "[AWAKE]");

    public bool CancelTrip(long tripId)
    {
        if (!Trips.TryGetValue(tripId, out var trip)) { Log($"[cancel] no trip {tripId}"); return false; }
        trip["Status"] = "CANCELLED";
        return Send((long)trip["DriverId"], "[CANCELTRIP]" + tripId);
    }

    public bool SetPassword(string email, string password)
    {
        var d = FindByEmail(email);
        if (d == null) { Log($"[setpw] no driver with e-mail {email}"); return false; }
        lock (sync) d["Password"] = password;
        Log($"[setpw] driver {d["Id"]} {email}: password set");
        return true;
    }

    public string List()
    {
        var sb = new StringBuilder("drivers:\n");
        foreach (var d in Drivers.Values.OrderBy(d => (long)d["Id"]))
        {
            long id = (long)d["Id"];
            string gps = LastGps.TryGetValue(id, out var g) ? $"{g["Lat"]},{g["Lng"]} at {g["Time"]}" : "-";
            sb.AppendLine($"  #{id} {d["Email"]} {d["Name"]} active={d["IsActive"]} review={d["IsDocsForReview"]} on line={conns.ContainsKey(id)} " +
                $"status={DriverStatus.GetValueOrDefault(id, "-")} gps={gps} device={Devices.GetValueOrDefault(id, "-")}");
        }
        sb.AppendLine("trips:");
        foreach (var t in Trips.Values) sb.AppendLine($"  #{t["id"]} driver {t["DriverId"]} {t["Status"]} {t["AddressToPickup"]} -> {t["AddressToDropOff"]} cost {t["PriceTotal"]}");
        sb.AppendLine("statuses:");
        foreach (var s in Statuses.TakeLast(20)) sb.AppendLine($"  {s.StatusDate} driver {s.DriverId} trip {s.TripId} {s.Status} cancel {s.CancelType}");
        sb.AppendLine("finished trips:");
        foreach (var t in FinishedTrips) sb.AppendLine($"  #{t["id"]} ({t["idInDriver"]}) driver {t["DriverId"]} km {t["FactKm"]} min {t["FactMin"]} total {t["PriceTotal"]}");
        sb.AppendLine($"trip acks: {string.Join(", ", TripAcks)}");
        sb.AppendLine($"messages acked: {string.Join(", ", MessagesAcked)}");
        sb.AppendLine($"turns acked by: {string.Join(", ", TurnsAcked)}; zone queue: {string.Join(", ", ZoneQueue)}");
        sb.AppendLine("error reports:");
        foreach (var e in ErrorReports) sb.AppendLine("  " + e);
        sb.Append($"uploads: {string.Join(", ", Photos.Select(p => $"{p.Key} ({p.Value.Length} bytes)"))}");
        return sb.ToString();
    }

    // ---- HTTP ----

    async Task HttpLoop()
    {
        while (true)
        {
            HttpListenerContext ctx;
            try { ctx = await http.GetContextAsync(); } catch { return; }
            _ = Task.Run(() => Serve(ctx));
        }
    }

    void Serve(HttpListenerContext ctx)
    {
        string path = ctx.Request.Url.AbsolutePath, type = "text/plain; charset=utf-8";
        int code = 200;
        byte[] body;
        try
        {
            if (path.StartsWith("/api/")) body = Encoding.UTF8.GetBytes(Api(path[5..], ReadForm(ctx.Request)));
            else if (path.StartsWith("/photos/") && Photos.TryGetValue(path[8..], out body)) type = "image/jpeg";
            else if (path == "/maps/api/directions/json") { body = Encoding.UTF8.GetBytes(Directions(ctx.Request.QueryString)); type = "application/json"; }
            else if (path == "/")
            {
                type = "text/html; charset=utf-8";
                body = Encoding.UTF8.GetBytes("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>LantaNia</title></head><body>" +
                    "<h1>LantaNia</h1><p>Central de despacho de taxis. Servicio 24 horas.</p>" +
                    $"<p>Conductores en línea: {conns.Count}</p><p>Teléfono: {Fees["CCPhoneNum"]}</p></body></html>");
            }
            else { code = 404; body = Encoding.UTF8.GetBytes("Not found"); Log($"[http] {path} -> 404"); }
        }
        catch (Exception ex) { code = 500; body = Encoding.UTF8.GetBytes(ex.Message); Log($"[http] {path} failed: {ex.Message}"); }
        ctx.Response.StatusCode = code;
        ctx.Response.ContentType = type;
        ctx.Response.ContentLength64 = body.Length;
        ctx.Response.OutputStream.Write(body);
        ctx.Response.Close();
    }

    static Form ReadForm(HttpListenerRequest req)
    {
        var form = new Form();
        var ms = new MemoryStream();
        req.InputStream.CopyTo(ms);
        // Latin-1 maps each byte to one char, so a file part goes back to its bytes unchanged.
        string text = Encoding.Latin1.GetString(ms.ToArray()), type = req.ContentType ?? "";
        if (type.StartsWith("multipart/form-data"))
        {
            string boundary = "--" + Regex.Match(type, "boundary=\"?([^\";]+)").Groups[1].Value;
            foreach (var part in text.Split(boundary).Skip(1))
            {
                int h = part.IndexOf("\r\n\r\n");
                if (h < 0) continue;
                string head = part[..h], content = part[(h + 4)..];
                if (content.EndsWith("\r\n")) content = content[..^2];
                var file = Regex.Match(head, "filename=\"?([^\";\r\n]+)");
                if (file.Success) { form.FileName = file.Groups[1].Value; form.File = Encoding.Latin1.GetBytes(content); }
                else form.TryAdd(Regex.Match(head, "\\bname=\"?([^\";\r\n]+)").Groups[1].Value, Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(content)));
            }
        }
        else
        {
            var q = System.Web.HttpUtility.ParseQueryString(Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(text)));
            foreach (string k in q) if (k != null) form.TryAdd(k, q[k]);
        }
        return form;
    }

    string Api(string route, Form f)
    {
        var who = ReadToken(f.ContainsKey("Token") ? f["Token"] : f["pToken"]);
        var drv = who == null ? null : FindByEmail(who[0]);
        if (drv != null && (string)drv["Password"] != who[1]) drv = null;
        long id = drv == null ? 0 : (long)drv["Id"];
        string reply;
        switch (route)
        {
            case "Driver/Test": reply = "200OK"; break;
            case "Driver/GetDriver": reply = JsonConvert.SerializeObject(new { Driver = drv }); break;
            case "Driver/SaveDriver": reply = who == null ? Refused : SaveDriver(JObject.Parse(f["Driver"]), drv); break;
            case "Driver/SetDeviceId":
                if (drv == null) { reply = Refused; break; }
                string bound = Devices.GetOrAdd(id, f["DeviceId"]);
                reply = bound == f["DeviceId"] ? id.ToString() : "Otro dispositivo está asociado a este conductor.";
                Log($"[device] driver {id} device {f["DeviceId"]} (bound: {bound})");
                break;
            case "Driver/GetPwByEmail":
                Log(who != null && FindByEmail(who[0]) != null ? $"[mail] the password of {who[0]} would be mailed to {who[0]}"
                    : $"[mail] no driver with e-mail {who?[0]}");
                reply = "{\"Driver\":null}";
                break;
            case "Driver/GetActivationStatus":
                reply = drv == null ? Refused : new JObject { ["Id"] = id, ["IsActive"] = drv["IsActive"], ["IsTesting"] = drv["IsTesting"],
                    ["IsDocsForReview"] = drv["IsDocsForReview"], ["DocsNotes"] = drv["DocsNotes"] }.ToString(Formatting.None);
                break;
            case "Driver/AskForActivation":
                if (drv == null) { reply = Refused; break; }
                lock (sync) drv["IsDocsForReview"] = true;
                Log($"[review] driver {id} asks for activation; documents in review");
                reply = "OK";
                break;
            case "Driver/UploadPhoto":
                if (drv == null || f.File == null) { reply = drv == null ? Refused : "Falta el archivo."; break; }
                Photos["drivers/" + Path.GetFileName(f.FileName)] = f.File;
                Log($"[upload] driver {id}: {Path.GetFileName(f.FileName)}, {f.File.Length} bytes");
                reply = "OK";
                break;
            case "Driver/GetZoneTurn":
                if (drv == null) { reply = Refused; break; }
                int turn;
                lock (sync) { if (!zoneQueue.Contains(id)) zoneQueue.Add(id); turn = zoneQueue.IndexOf(id) + 1; }
                reply = JsonConvert.SerializeObject(new { Turn = new { Turn = turn, ZoneName = (string)data["ZoneName"] } });
                break;
            case "Driver/DropZoneTurn":
                lock (sync) zoneQueue.Remove(id);
                reply = drv == null ? Refused : "Turno liberado.";
                break;
            case "Driver/LogError":
                string report = $"[error-report] {(drv != null ? "driver " + id : who?[0] is { Length: > 0 } e ? e : "?")}: {f["Message"]}";
                lock (sync) errors.Add(report);
                Log(report);
                reply = "OK";
                break;
            case "Fees/GetFeesParams":
                reply = DateTokenOk(f["pToken"]) ? new JObject { ["Params"] = Fees }.ToString(Formatting.None) : RefusedJson;
                break;
            case "Types/GetTripCancelTypes":
                reply = DateTokenOk(f["pToken"]) ? new JObject { ["Types"] = data["CancelTypes"] }.ToString(Formatting.None) : RefusedJson;
                break;
            case "Trip/GetTrip":
                reply = drv == null ? RefusedJson : Trips.TryGetValue(long.Parse(f["pTripId"]), out var trip)
                    ? new JObject { ["trip"] = trip }.ToString(Formatting.None) : "{\"success\":\"false\",\"message\":\"Servicio no encontrado.\"}";
                break;
            case "Trip/AckTripGot":
            case "Trip/AckTripCancel":
                if (drv == null) { reply = RefusedJson; break; }
                lock (sync) tripAcks.Add($"{route[8..]} {f["pTripId"]}");
                reply = Success;
                break;
            case "Trip/SetTripStatus":
                if (drv == null) { reply = RefusedJson; break; }
                var st = new StatusEntry(id, long.Parse(f["pTripId"]), f["pStatus"], f["pStatusDate"], f["pCancelType"], f["pGPSLoc"], f["pDeviceId"], f["pAppVer"]);
                lock (sync) statuses.Add(st);
                DriverStatus[id] = st.Status;
                if (st.TripId > 0 && Trips.TryGetValue(st.TripId, out var t)) t["Status"] = st.Status;
                reply = Success;
                break;
            case "Trip/FinishTrip":
                if (drv == null) { reply = RefusedJson; break; }
                var done = JObject.Parse(f["pTrip"]);
                lock (sync) finished.Add(done);
                if (Trips.TryGetValue((long?)done["id"] ?? 0, out var ft)) ft["Status"] = "FINISH";
                Log($"[finish] driver {id} trip {done["id"]} ({done["idInDriver"]}) km {done["FactKm"]} min {done["FactMin"]} total {done["PriceTotal"]}");
                reply = Success;
                break;
            default: reply = "Ruta desconocida."; break;
        }
        string fields = string.Concat(f.Where(kv => kv.Key is not ("Token" or "pToken" or "pTrip" or "Driver")).Select(kv => $" {kv.Key}={kv.Value}"));
        Log($"[http] {route} {(drv != null ? "driver " + id : who != null ? who[0] : "no token")}{fields} -> {(reply.Length > 200 ? reply[..200] + "..." : reply)}");
        return reply;
    }

    string SaveDriver(JObject sent, JObject drv)
    {
        string email = (string)sent["Email"] ?? "";
        if ((long?)sent["Id"] > 0)
        {
            if (drv == null || (long)drv["Id"] != (long)sent["Id"]) return Refused;
            lock (sync) drv.Merge(sent);
            Log($"[update] driver {drv["Id"]} {email}");
            return drv["Id"].ToString();
        }
        long id;
        lock (sync)
        {
            if (FindByEmail(email) != null) return "El correo ya está registrado.";
            id = Drivers.Keys.DefaultIfEmpty(0).Max() + 1;
            sent["Id"] = id;
            sent["Password"] = Random.Shared.Next(1000, 10000).ToString();
            sent["OfficeId"] = data["OfficeId"];
            Drivers[id] = sent;
        }
        Log($"[register] new driver #{id} {email} ({sent["Name"]}); password sent by e-mail/sms: {sent["Password"]}");
        return id.ToString();
    }

    /// <summary>
    /// Answers in the shape of the Google Directions API's JSON but follows no roads, unlike the
    /// real service. The distance is the great-circle distance between origin and destination. The
    /// duration assumes a steady 30 km/h, so 5 km gives 5000 / (30 / 3.6) = 600 s, shown as "10
    /// mins". The path is cut into three equal straight steps. Every query parameter except origin
    /// and destination is ignored, the key included, whereas the real service answers a request
    /// without a valid key with status REQUEST_DENIED.
    /// </summary>
    string Directions(NameValueCollection q)
    {
        // Only a "lat,lng" pair of numbers is read here. An address or place id, which the real
        // service accepts, makes double.Parse throw, and Serve then answers HTTP 500 with the
        // exception text. The real service answers HTTP 200 with a status such as NOT_FOUND in the
        // JSON.
        var a = q["origin"].Split(',').Select(s => double.Parse(s, Inv)).ToArray();
        var b = q["destination"].Split(',').Select(s => double.Parse(s, Inv)).ToArray();
        double m = Meters(a[0], a[1], b[0], b[1]);
        int secs = (int)Math.Round(m / (SpeedKmH / 3.6));
        var steps = Enumerable.Range(0, 3).Select(i => new
        {
            start_location = new { lat = Mid(a[0], b[0], i / 3.0), lng = Mid(a[1], b[1], i / 3.0) },
            end_location = new { lat = Mid(a[0], b[0], (i + 1) / 3.0), lng = Mid(a[1], b[1], (i + 1) / 3.0) },
        });
        var leg = new
        {
            distance = new { text = (m / 1000).ToString("0.0", Inv) + " km", value = (int)m },
            duration = new { text = Math.Max(1, (int)Math.Round(secs / 60.0)) + " mins", value = secs },
            steps,
        };
        Log($"[maps] {q["origin"]} -> {q["destination"]}: {(int)m} m, {secs} s");
        // The status is always OK, with exactly one route holding one leg, and there is no
        // ZERO_RESULTS case. The reply also lacks the overview polyline, bounds, summary,
        // addresses and step instructions that the real response carries.
        return JsonConvert.SerializeObject(new { status = "OK", routes = new[] { new { legs = new[] { leg } } } });
    }

    // ---- TCP ----

    async Task TcpLoop()
    {
        while (true)
        {
            TcpClient client;
            try { client = await tcp.AcceptTcpClientAsync(); } catch { return; }
            _ = Task.Run(() => Session(client));
        }
    }

    void Session(TcpClient client)
    {
        var c = new Conn { Client = client, Stream = client.GetStream() };
        var buf = new byte[8192];
        try
        {
            int n;
            bool open = true;
            while (open && (n = c.Stream.Read(buf)) > 0)
                foreach (var msg in Tags.Split(Encoding.UTF8.GetString(buf, 0, n)).Where(m => m != ""))
                {
                    try { open = Handle(c, msg); }
                    catch (Exception ex) { Log($"[tcp] bad message from {c.DriverId}: {ex.Message}"); }
                    if (!open) break;
                }
        }
        catch (Exception) { }
        finally
        {
            client.Close();
            if (c.DriverId > 0 && conns.TryGetValue(c.DriverId, out var cur) && cur == c && conns.TryRemove(c.DriverId, out _))
                Log($"[tcp] driver {c.DriverId} off line");
        }
    }

    bool Handle(Conn c, string msg)
    {
        Log($"[tcp<{c.DriverId}] {msg}");
        if (msg.StartsWith("[LOGIN]"))
        {
            var login = JObject.Parse(msg[7..]);
            var d = FindByEmail((string)login["Email"]);
            if (d == null || (string)d["Password"] != (string)login["Pw"]) { Write(c, "[ACK]Login rechazado"); return false; }
            c.DriverId = (long)d["Id"];
            if (conns.TryGetValue(c.DriverId, out var old) && old != c) old.Client.Close();
            conns[c.DriverId] = c;
            Log($"[tcp] driver {c.DriverId} {d["Name"]} on line");
            Write(c, $"[ACK]Bienvenido {d["Name"]}");
            Write(c, "[GPS]" + DriverStatus.GetValueOrDefault(c.DriverId, ""));
        }
        else if (c.DriverId == 0) return false;
        else if (msg.StartsWith("[GPS]"))
        {
            var g = JObject.Parse(msg[5..]);
            g["Time"] = DateTime.Now.ToString("HH:mm:ss");
            LastGps[c.DriverId] = g;
        }
        else if (msg.StartsWith("[AWAKE]")) Write(c, $"[ACK]Central activa {DateTime.Now:HH:mm:ss}");
        else if (msg.StartsWith("[MSGACK]")) lock (sync) msgAcks.Add(long.Parse(msg[8..]));
        else if (msg.StartsWith("[ACKTURN]")) lock (sync) turnAcks.Add(c.DriverId);
        else if (msg.StartsWith("[LOGOUT]")) return false;
        return true;
    }

    /// <summary>Sends the text to a driver on line in one write (it may hold several messages).</summary>
    public bool Send(long driverId, string msg)
    {
        if (!conns.TryGetValue(driverId, out var c)) { Log($"[tcp] driver {driverId} is not on line: {msg}"); return false; }
        try { Write(c, msg); return true; }
        catch (Exception ex) { Log($"[tcp] send to {driverId} failed: {ex.Message}"); return false; }
    }

    void Write(Conn c, string msg)
    {
        lock (c)
            c.Stream.Write(Encoding.UTF8.GetBytes(msg));
        Log($"[tcp>{c.DriverId}] {msg}");
    }

    // ---- lookups, tokens, geometry, log ----

    JObject FindByEmail(string email) =>
        Drivers.Values.FirstOrDefault(d => string.Equals((string)d["Email"], email?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>The app's token: Base64 of AES-256-CBC (zero IV) over "Email;Password;DayOfYear"; null when unreadable or not of today.</summary>
    static string[] ReadToken(string token)
    {
        try
        {
            using var aes = Aes.Create();
            aes.Key = Encoding.UTF8.GetBytes(CryptoKey);
            var p = Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(token), new byte[16])).Split(';');
            return p.Length == 3 && Math.Abs(int.Parse(p[2]) - DateTime.Now.DayOfYear) <= 1 ? p : null;
        }
        catch (Exception) { return null; }
    }

    static bool DateTokenOk(string token)
    {
        try { return new[] { 0, -1 }.Any(d => BCrypt.Net.BCrypt.Verify("#LantaNia@" + DateTime.Now.AddDays(d).ToString("yyyy-MM-dd") + "#", token)); }
        catch (Exception) { return false; }
    }

    static double Mid(double a, double b, double f) => Math.Round(a + (b - a) * f, 6);

    static double Meters(double lat1, double lng1, double lat2, double lng2)
    {
        double r = Math.PI / 180, dLat = (lat2 - lat1) * r, dLng = (lng2 - lng1) * r;
        double h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(lat1 * r) * Math.Cos(lat2 * r) * Math.Sin(dLng / 2) * Math.Sin(dLng / 2);
        return 6371000 * 2 * Math.Asin(Math.Sqrt(h));
    }

    void Log(string text)
    {
        text = $"{DateTime.Now:HH:mm:ss} {text}";
        lock (sync) lines.Add(text);
        Console.WriteLine(text);
    }
}
