// Part of the stand-in for the shop's cloud server: the live-update stream (server-sent events).
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace Bramemex.Server;

public sealed partial class ServerState
{
    /// <summary>How often an idle stream gets a ": ping" comment (the client gives up after 60 s of silence).</summary>
    public TimeSpan PingEvery { get; set; } = TimeSpan.FromSeconds(15);

    private readonly List<Subscriber> _subscribers = new();
    private long _eventId;

    private sealed record Subscriber(string TenantId, string UserId, Channel<string> Queue);

    /// <summary>
    /// Tells every open stream of a business (or of one user there) that something changed.
    /// Topics used: "settings", "catalog", "permissions". The client only re-reads on any event.
    /// </summary>
    public void Publish(string tenantId, string topic, object data, string? userId = null)
    {
        lock (Gate)
        {
            var frame = "id: " + (++_eventId) + "\nevent: " + topic + "\ndata: " + JsonSerializer.Serialize(data, Wire.Json) + "\n\n";
            foreach (var s in _subscribers.Where(s => s.TenantId == tenantId && (userId is null || s.UserId == userId)))
                s.Queue.Writer.TryWrite(frame);
        }
    }

    internal async Task StreamAsync(HttpContext h, Caller c)
    {
        var sub = new Subscriber(c.Tenant.Id, c.User.Id, Channel.CreateUnbounded<string>());
        lock (Gate) _subscribers.Add(sub);
        // A stopping server ends its streams, as the tills would see when it goes down.
        using var end = CancellationTokenSource.CreateLinkedTokenSource(h.RequestAborted,
            h.RequestServices.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping);
        var ct = end.Token;
        try
        {
            h.Response.ContentType = "text/event-stream";
            h.Response.Headers.CacheControl = "no-cache";
            await Write(h, ": connected\n\n", ct);
            while (!ct.IsCancellationRequested)
            {
                using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
                wait.CancelAfter(PingEvery);
                string frame;
                try { frame = await sub.Queue.Reader.ReadAsync(wait.Token); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested) { frame = ": ping\n\n"; }
                await Write(h, frame, ct);
            }
        }
        catch (OperationCanceledException) { }
        catch (IOException) { }
        finally
        {
            lock (Gate) _subscribers.Remove(sub);
        }
    }

    private static async Task Write(HttpContext h, string text, CancellationToken ct)
    {
        await h.Response.Body.WriteAsync(Encoding.UTF8.GetBytes(text), ct);
        await h.Response.Body.FlushAsync(ct);
    }
}

public static class RealtimeRoutes
{
    public static void MapRealtime(this RouteGroupBuilder api)
    {
        // Any topics are accepted; every change of the business goes to every stream of it.
        api.MapGet("realtime", async (HttpContext h, ServerState s) =>
        {
            Caller? c;
            lock (s.Gate) c = s.Authenticate(h);
            if (c is null) return Wire.Problem(401, "UNAUTHENTICATED", "Please sign in again.");
            await s.StreamAsync(h, c);
            return Results.Empty;
        });
    }
}
