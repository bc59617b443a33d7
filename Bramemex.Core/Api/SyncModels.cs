using System.Collections.Generic;

namespace Bramemex.Core.Api;

/// <summary>The offline mirror of the server's staff PINs.</summary>
public sealed class PosRoster
{
    /// <summary>
    /// Empty until a roster is loaded from the server; the roster is tied to this device and
    /// branch.
    /// </summary>
    public string DeviceId { get; set; } = "";
    public string BranchId { get; set; } = "";
    public string IssuedAt { get; set; } = "";
    public string ExpiresAt { get; set; } = "";
    /// <summary>
    /// Defaults to five when the roster payload omits the field.
    /// </summary>
    public int MaxPinAttempts { get; set; } = 5;
    public List<PosRosterUser> Users { get; set; } = new();
}

/// <summary>A sale captured offline — a SaleCreate plus the client document number and id.</summary>
public sealed class OfflineSale : SaleCreate
{
    public string? Number { get; set; }
    /// <summary>
    /// Client-generated id, so a retried push refers to the same sale rather than creating a second
    /// one.
    /// </summary>
    public string SaleId { get; set; } = "";
    /// <summary>
    /// Kept as a string so the client's computed total is carried exactly, without floating-point
    /// rounding.
    /// </summary>
    public string? ClientTotal { get; set; }
}

/// <summary>One command in the sync envelope. Id is the idempotency key.</summary>
public sealed class SyncCommand
{
    /// <summary>
    /// Reusing an Id on retry lets the server recognise a command it has already applied.
    /// </summary>
    public string Id { get; set; } = "";
    public string Type { get; set; } = "sale.create";
    public string CreatedAt { get; set; } = "";
    public string? ActorUserId { get; set; }
    /// <summary>
    /// Typed as object so any payload shape is serialized by its runtime type; for "sale.create"
    /// this is the sale.
    /// </summary>
    public object Payload { get; set; } = new();
}

public sealed class SyncCommandResult
{
    public string Id { get; set; } = "";
    /// <summary>
    /// A rejected result carries its reason in Code and Message; an applied one may carry EntityId
    /// and Number.
    /// </summary>
    public string Status { get; set; } = "";      // applied | rejected
    public string? Code { get; set; }
    public string? Message { get; set; }
    public string? EntityId { get; set; }
    public string? Number { get; set; }
    public List<string> Flags { get; set; } = new();
}

public sealed class SyncPushResponse
{
    public List<SyncCommandResult> Results { get; set; } = new();
}
