namespace Bramemex.Core.Offline;

/// <summary>What a flush of the outbox did, for status lines.</summary>
public sealed class FlushResult
{
    public int Applied { get; set; }
    public int Rejected { get; set; }
    public int Pending { get; set; }
    public bool Offline { get; set; }
}
