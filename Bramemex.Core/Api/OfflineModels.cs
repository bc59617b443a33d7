namespace Bramemex.Core.Api;

/// <summary>One reserved serial number range.</summary>
public sealed class NumberBlock
{
    public string Id { get; set; } = "";
    public string SchemeId { get; set; } = "";
    public string Prefix { get; set; } = "";
    /// <summary>
    /// From and To are long, so a block can go past the int range.
    /// </summary>
    public long From { get; set; }
    public long To { get; set; }
    /// <summary>
    /// The number of digits the serial is padded to after Prefix.
    /// </summary>
    public int Digits { get; set; }
}

/// <summary>A till PIN's verifier, as the offline roster carries it — never the raw PIN</summary>
public sealed class OfflinePinVerifier
{
    public string Alg { get; set; } = "pbkdf2-sha256";

    /// <summary>base64</summary>
    public string Salt { get; set; } = "";

    /// <summary>
    /// The verifier's stretch count; re-derive with the same Alg, Salt and Iterations, then compare
    /// the result with Hash.
    /// </summary>
    public int Iterations { get; set; }

    /// <summary>base64</summary>
    public string Hash { get; set; } = "";
}
