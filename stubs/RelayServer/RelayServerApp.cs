// Stands in for the product's relay server, which this repository does not hold: hosts register
// under their device ID, viewers ask for a host by ID, the relay brokers the password or consent
// handshake and then forwards the session's traffic; the main window asks it which hosts are online.
namespace RemoteDesk.RelayServer;

public static class RelayServerApp
{
    /// <summary>
    /// The WebSocket endpoint /ws and GET api/hosts/status?ids=a,b. Arguments are the usual ASP.NET
    /// Core ones (e.g. --urls http://127.0.0.1:5080); the caller runs or starts the app.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var relay = new Relay();

        app.UseWebSockets();
        app.Map("/ws", async (HttpContext context) =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }

            await using var socket = new RemoteDesk.Protocol.Transport.FramedWebSocket(await context.WebSockets.AcceptWebSocketAsync());
            await relay.RunConnectionAsync(socket, context.RequestAborted);
        });
        app.MapGet("/api/hosts/status", (string? ids) => relay.GetPresence(ids));
        return app;
    }
}
