using System.Collections.Generic;

namespace Bramemex.Core.Api;

/// <summary>GET /sync/snapshot body — the login bootstrap.</summary>
public sealed class SyncSnapshot
{
    /// <summary>
    /// Store this and use it as the starting cursor for the first pull.
    /// </summary>
    public long Cursor { get; set; }

    public string? Next { get; set; }

    public List<PosItem> Items { get; set; } = [];

    public List<ContactItem> Customers { get; set; } = [];
}

/// <summary>GET /sync/pull body — the changes since the caller's cursor.</summary>
public sealed class SyncPull
{
    public long NextCursor { get; set; }
    /// <summary>
    /// While this is true, pull again from NextCursor to get the rest.
    /// </summary>
    public bool HasMore { get; set; }
    public List<PosItem> Items { get; set; } = [];

    public List<ContactItem> Contacts { get; set; } = [];

    /// <summary>
    /// Never null by default; remove the listed records from the local cache.
    /// </summary>
    public SyncDeleted Deleted { get; set; } = new();

    /// <summary>True when the payment methods changed since the cursor.</summary>
    public bool PaymentMethodsChanged { get; set; }
}
