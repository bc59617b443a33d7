namespace Bramemex.Core.Updates;

using Bramemex.Core.Api;

/// <summary>How much an available update matters: none, take it when convenient, or take it now.</summary>
public enum UpdateUrgency
{
    None,
    Optional,
    Mandatory,
}

/// <summary>
/// What to do with a finished check — kept apart from the transport so it's testable.
/// </summary>
public sealed class UpdateDecision
{
    public UpdateDecision(UpdateUrgency urgency, string? version, string? reason)
    {
        Urgency = urgency;
        Version = version;
        Reason = reason;
    }

    public UpdateUrgency Urgency { get; }
    public string? Version { get; }
    public string? Reason { get; }

    public static readonly UpdateDecision UpToDate = new(UpdateUrgency.None, null, null);
}

public static class UpdatePolicy
{
    /// <summary>
    /// The feed gives the version; the server config only adds what the feed can't know —
    /// the per-business floor (<c>MinVersion</c>) and whether an update is required.
    /// </summary>
    public static UpdateDecision Decide(string current, string? feedVersion, AppConfig? server)
    {
        // A feed version counts only when strictly newer than the running one; an equal or older
        // one leaves nothing on offer.
        string? available = feedVersion != null && Compare(feedVersion, current) > 0 ? feedVersion : null;
        if (available == null && server?.LatestVersion != null &&
            Compare(server.LatestVersion, current) > 0)
        {
            available = server.LatestVersion;
        }

        // A forced update or a current version below MinVersion is mandatory even when nothing
        // newer is known, so Version may be null here.
        if (server != null &&
            (server.UpdateRequired ||
             (server.MinVersion != null && Compare(current, server.MinVersion) < 0)))
        {
            return new UpdateDecision(UpdateUrgency.Mandatory, available, "This version is no longer supported.");
        }

        if (available == null)
        {
            return UpdateDecision.UpToDate;
        }

        // A major bump is breaking — every install is pointed at it.
        if (Major(available) > Major(current))
        {
            return new UpdateDecision(UpdateUrgency.Mandatory, available, "Bramemex " + Major(available) + " is a major update.");
        }

        return new UpdateDecision(UpdateUrgency.Optional, available, null);
    }

    public static int Major(string version) => Parts(version)[0];

    public static int Compare(string a, string b)
    {
        var x = Parts(a);
        var y = Parts(b);
        for (var i = 0; i < 3; i++)
        {
            if (x[i] == y[i])
            {
                continue;
            }

            return x[i].CompareTo(y[i]);
        }

        return 0;
    }

    /// <summary>
    /// Missing or non-numeric segments read as 0 and any "+" or "-" suffix is dropped, so "2.1"
    /// equals "2.1.0" and "2.1.0-beta" equals "2.1.0".
    /// </summary>
    private static int[] Parts(string v)
    {
        var parts = new int[3];
        var body = v.Split('+', '-')[0];
        var segments = body.Split('.');
        for (var i = 0; i < 3 && i < segments.Length; i++)
        {
            int.TryParse(segments[i], out parts[i]);
        }

        return parts;
    }
}
