// Stand-in for the VSS server's plugin channel: a WebSocket at /plugin (basic auth as the VSS
// API). A client subscribes with an Init message and gets a Response; from then on it gets each
// plugin event pushed with POST /standin/plugin/push?type=LoginFail (the body is the event's
// extra info, e.g. {"UserName":"admin","IP":"127.0.0.1"}). The push answers with the number of
// clients reached.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace HealthMonitor.StandIn;

public static class VssPlugin
{
    public static WebApplication MapVssPlugin(this WebApplication app)
    {
        var clients = new ConcurrentDictionary<WebSocket, SemaphoreSlim>();
        var serial = new long[1];
        app.UseWebSockets();
        app.Map("/plugin", async (HttpContext context) =>
        {
            if (!context.WebSockets.IsWebSocketRequest || !VssServer.Authorized(context))
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var stopping = app.Lifetime.ApplicationStopping;
            var buffer = new byte[8192];
            try
            {
                // The first message is the client's Init; the Response confirms the subscription.
                var init = await socket.ReceiveAsync(buffer, stopping);
                // Pushes wait on the gate until the Response has gone out.
                var gate = new SemaphoreSlim(0);
                clients[socket] = gate;
                await Send(socket, new { cmd = "Subscribe", msgType = 1, serial = Interlocked.Increment(ref serial[0]), data = Encoding.UTF8.GetString(buffer, 0, init.Count) });
                gate.Release();
                while ((await socket.ReceiveAsync(buffer, stopping)).MessageType != WebSocketMessageType.Close)
                {
                }
                clients.TryRemove(socket, out _);
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            }
            catch (OperationCanceledException)
            {
            }
            catch (WebSocketException)
            {
            }
            clients.TryRemove(socket, out _);
        });
        app.MapPost("/standin/plugin/push", async (string type, HttpRequest request) =>
        {
            var extraInfo = await new StreamReader(request.Body).ReadToEndAsync();
            var data = JsonSerializer.Serialize(new
            {
                Event = new { EventType = type, EventExtraInfo = extraInfo, EventTimestamp_ms = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }
            });
            var message = new { cmd = "NotifyEvent", msgType = 2, serial = Interlocked.Increment(ref serial[0]), data };
            var reached = 0;
            foreach (var (socket, gate) in clients)
            {
                await gate.WaitAsync();
                try
                {
                    await Send(socket, message);
                    reached++;
                }
                catch (WebSocketException)
                {
                }
                finally
                {
                    gate.Release();
                }
            }
            return Results.Json(reached);
        });
        return app;
    }

    private static Task Send(WebSocket socket, object message)
    {
        return socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
    }
}
