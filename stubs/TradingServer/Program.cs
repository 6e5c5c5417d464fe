// Stand-in for the broker's trading server, which can't be had here.
// A small working replacement that serves only what the BriveTra client code calls: the REST API
// (auth, accounts, symbols, orders, positions, candles, alerts, mails, news), the events WebSocket
// at /ws/stream=events and the SignalR market-data hub at /hubs/marketdata. Everything is held in
// memory: clients, accounts and symbols come from appsettings.json, prices move on a timer, and
// orders, positions, margin and history are computed here. It listens on 127.0.0.1 only.
//
// Start: dotnet run --project stubs/TradingServer [-- path/to/settings.json]
namespace TradingServer;

public static class Program
{
    public static void Main(string[] args)
    {
        string settingsFile = args.FirstOrDefault(a => a.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                              ?? Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        ServerSettings settings = ServerSettings.Load(settingsFile);
        StandIn.Create(settings.Url, settingsFile, settings.TlsUrl).Run();
    }
}
