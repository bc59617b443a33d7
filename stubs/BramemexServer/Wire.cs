// Part of the stand-in for the shop's cloud server: wire helpers every area uses.
using System.Globalization;
using System.Text.Json;
using Bramemex.Core.Api;
using Bramemex.Core.Money;

namespace Bramemex.Server;

/// <summary>An error a handler throws; <see cref="ServerState.Run"/> turns it into a problem body.</summary>
public sealed class WireError(int status, string code, string message, List<FieldError>? errors = null) : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
    public List<FieldError>? Errors { get; } = errors;

    public IResult ToResult() => Wire.Problem(Status, Code, Message, Errors);

    public static WireError NotFound(string what) => new(404, "NOT_FOUND", what + " was not found.");
    public static WireError Forbidden(string permission) => new(403, "FORBIDDEN", "Your role does not allow this (" + permission + ").");
    public static WireError Conflict(string message) => new(409, "CONFLICT", message);
    public static WireError Invalid(string path, string message) => new(422, "VALIDATION_FAILED", message, [new FieldError { Path = path, Message = message }]);
}

/// <summary>Collects missing or bad fields, then throws one 422 with all of them.</summary>
public sealed class Check
{
    private readonly List<FieldError> _errors = new();

    /// <summary>A required string: blank is an error.</summary>
    public Check Need(string? value, string path, string? message = null)
    {
        if (string.IsNullOrWhiteSpace(value)) _errors.Add(new FieldError { Path = path, Message = message ?? "Enter " + path + "." });
        return this;
    }

    /// <summary>Adds an error when <paramref name="bad"/> holds.</summary>
    public Check If(bool bad, string path, string message)
    {
        if (bad) _errors.Add(new FieldError { Path = path, Message = message });
        return this;
    }

    /// <summary>A decimal string (money, qty): missing or not a number is an error.</summary>
    public Check Number(string? value, string path, bool positive = false)
    {
        if (!Wire.TryDec(value, out var v)) _errors.Add(new FieldError { Path = path, Message = "Enter a number for " + path + "." });
        else if (positive && v <= 0) _errors.Add(new FieldError { Path = path, Message = path + " must be more than 0." });
        else if (v < 0) _errors.Add(new FieldError { Path = path, Message = path + " must not be negative." });
        return this;
    }

    public void ThrowIfAny()
    {
        if (_errors.Count > 0) throw new WireError(422, "VALIDATION_FAILED", _errors[0].Message, _errors);
    }
}

public static class Wire
{
    /// <summary>The client's own JSON rules: camelCase, case-insensitive in, nulls left out.</summary>
    public static JsonSerializerOptions Json => ApiClient.Json;

    public static IResult Problem(int status, string code, string title, List<FieldError>? errors = null) =>
        Results.Json(new Problem { Title = title, Detail = title, Code = code, Errors = errors ?? new() }, Json, "application/problem+json", status);

    /// <summary>What a handler returned, as a response: an IResult as is, null as 204, anything else as JSON.</summary>
    public static IResult Ok(object? body) => body switch
    {
        IResult r => r,
        null => Results.NoContent(),
        _ => Results.Json(body, Json),
    };

    /// <summary>Money on the wire: a plain string at 2 places.</summary>
    public static string Money(decimal v) => Dec.ToMoney(v, 2);

    /// <summary>Quantities and rates on the wire: a plain string at 4 places.</summary>
    public static string Qty(decimal v) => Dec.ToMoney(v, Dec.InternalDp);

    public static decimal D(string? v) => TryDec(v, out var d) ? d : 0m;

    public static bool TryDec(string? v, out decimal d) =>
        decimal.TryParse(v, NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out d);

    /// <summary>Timestamps: one uniform ISO-8601 UTC form (lists sort on the raw string).</summary>
    public static string Stamp(DateTimeOffset t) => t.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);

    public static string Now() => Stamp(DateTimeOffset.UtcNow);

    public static string Date(DateTimeOffset t) => t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public static string Today() => Date(DateTimeOffset.UtcNow);

    /// <summary>A stale <c>If-Match: "7"</c> gives 409; no header means "overwrite".</summary>
    public static void CheckVersion(HttpContext h, int current)
    {
        var raw = h.Request.Headers.IfMatch.ToString().Trim().Trim('"');
        if (raw.Length == 0) return;
        if (!int.TryParse(raw, out var v) || v != current)
            throw WireError.Conflict("Someone else changed this. It was reloaded; make your change again.");
    }

    /// <summary>A query value, or null when absent or blank.</summary>
    public static string? Q(HttpContext h, string key)
    {
        var v = h.Request.Query[key].ToString();
        return string.IsNullOrWhiteSpace(v) ? null : v;
    }

    public static int Limit(HttpContext h, int fallback = 50) =>
        int.TryParse(Q(h, "limit"), out var n) && n > 0 ? Math.Min(n, 1000) : fallback;

    /// <summary>Offset paging: the cursor is the index of the next row as a string.</summary>
    public static Page<T> Paged<T>(IEnumerable<T> rows, HttpContext h, int fallbackLimit = 50)
    {
        var all = rows.ToList();
        var from = int.TryParse(Q(h, "cursor"), out var c) && c > 0 ? c : 0;
        var limit = Limit(h, fallbackLimit);
        var page = all.Skip(from).Take(limit).ToList();
        return new Page<T> { Data = page, NextCursor = from + page.Count < all.Count ? (from + page.Count).ToString(CultureInfo.InvariantCulture) : null };
    }

    /// <summary>Case-insensitive "contains" for search boxes.</summary>
    public static bool Has(string? text, string? q) =>
        q is null || (text ?? "").Contains(q, StringComparison.OrdinalIgnoreCase);
}
