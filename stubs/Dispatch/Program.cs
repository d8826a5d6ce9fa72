// Stands for the office's dispatch server: the dispatcher's console, taking commands on standard input.
using System.Globalization;

namespace Dispatch;

public static class Program
{
    const string Help = """
        commands:
          offer DRIVERID PICKUP_LAT,LNG DROPOFF_LAT,LNG COST [stop address;stop address...]
          msg DRIVERID TEXT        noti DRIVERID TEXT       turn DRIVERID N
          cancel TRIPID            gps DRIVERID [STATUS]    awake DRIVERID
          setpw EMAIL PASSWORD     list                     help      quit
        """;

    public static void Main(string[] args)
    {
        int httpPort = 5080, tcpPort = 5081;
        string dataFile = null;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--http": httpPort = int.Parse(args[i + 1]); break;
                case "--tcp": tcpPort = int.Parse(args[i + 1]); break;
                case "--data": dataFile = args[i + 1]; break;
            }
        }
        var server = new DispatchServer(httpPort, tcpPort, dataFile);
        server.Start();
        Console.WriteLine(Help);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            if (line.Trim() == "quit") { server.Stop(); return; }
            try { Run(server, line.Trim()); }
            catch (Exception ex) { Console.WriteLine($"? {ex.Message}\n{Help}"); }
        }
        // No more input (started in the background): keep serving until the process is ended.
        Thread.Sleep(Timeout.Infinite);
    }

    static void Run(DispatchServer server, string line)
    {
        var w = line.Split(' ', 6, StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return;
        var rest = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        string result = w[0] switch
        {
            "offer" => Offer(server, w),
            "msg" => "message id " + server.SendMessage(long.Parse(w[1]), rest[2]),
            "noti" => "sent " + server.Notify(long.Parse(w[1]), rest[2]),
            "turn" => "sent " + server.GiveTurn(long.Parse(w[1]), int.Parse(w[2])),
            "cancel" => "sent " + server.CancelTrip(long.Parse(w[1])),
            "gps" => "sent " + server.RequestGps(long.Parse(w[1]), rest.Length > 2 ? rest[2] : ""),
            "awake" => "sent " + server.Awake(long.Parse(w[1])),
            "setpw" => "set " + server.SetPassword(w[1], w[2]),
            "list" => server.List(),
            _ => Help,
        };
        Console.WriteLine(result);
    }

    static string Offer(DispatchServer server, string[] w)
    {
        var pick = w[2].Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
        var drop = w[3].Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
        var stops = w.Length > 5 ? w[5].Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList() : null;
        long id = server.Offer(long.Parse(w[1]), pick[0], pick[1], drop[0], drop[1], decimal.Parse(w[4], CultureInfo.InvariantCulture), stops);
        return id > 0 ? "trip id " + id : "not offered";
    }
}
