// Stands in for the product's relay server, which this repository does not hold.
// Start: dotnet run --project stubs/RelayServer -- --urls http://127.0.0.1:5080
// The app then reaches it with the relay URL ws://127.0.0.1:5080/ws.
namespace RemoteDesk.RelayServer;

internal static class Program
{
    private static void Main(string[] args) => RelayServerApp.Build(args).Run();
}
