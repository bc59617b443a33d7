// Part of the stand-in for the shop's cloud server: a repeated Idempotency-Key replays the first answer.
namespace Bramemex.Server;

public sealed partial class ServerState
{
    private readonly Dictionary<string, Replay> _replays = new();

    private sealed record Replay(int Status, string? ContentType, byte[] Body);

    /// <summary>
    /// Keeps the first successful answer to (method, path, key) and sends it again for a repeat.
    /// Failures are not kept, so a fixed key (e.g. "deliver-{id}") can be retried after a fix.
    /// </summary>
    internal async Task ReplayAsync(HttpContext h, Func<Task> next)
    {
        var key = h.Request.Headers["Idempotency-Key"].ToString();
        if (key.Length == 0 || HttpMethods.IsGet(h.Request.Method))
        {
            await next();
            return;
        }
        var id = h.Request.Method + " " + h.Request.Path + " " + key;
        Replay? hit;
        lock (Gate) _replays.TryGetValue(id, out hit);
        if (hit is not null)
        {
            h.Response.StatusCode = hit.Status;
            h.Response.ContentType = hit.ContentType;
            h.Response.Headers["Idempotent-Replayed"] = "true";
            await h.Response.Body.WriteAsync(hit.Body);
            return;
        }
        var original = h.Response.Body;
        using var buffer = new MemoryStream();
        h.Response.Body = buffer;
        try { await next(); }
        finally { h.Response.Body = original; }
        var bytes = buffer.ToArray();
        if (h.Response.StatusCode is >= 200 and < 300)
            lock (Gate) _replays[id] = new Replay(h.Response.StatusCode, h.Response.ContentType, bytes);
        await original.WriteAsync(bytes);
    }
}
