/*
 * Checks PinVerifier.Verify against verifiers that For builds with the framework's PBKDF2-SHA256,
 * a fixed 16-byte salt and a chosen output length and iteration count. A missing or malformed
 * verifier must give false, the same answer as a wrong PIN, rather than throw.
 */
using System.Security.Cryptography;
using System.Text;
using Bramemex.Core.Api;
using Bramemex.Core.Offline;
using Xunit;

namespace Bramemex.Tests.Core;

public class PinVerifierTests
{
    private static readonly byte[] Salt = Encoding.ASCII.GetBytes("till-salt-16byte");

    private static OfflinePinVerifier For(string pin, int length = 32, int iterations = 1000) => new()
    {
        Alg = "pbkdf2-sha256",
        Salt = Convert.ToBase64String(Salt),
        Iterations = iterations,
        Hash = Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pin), Salt, iterations, HashAlgorithmName.SHA256, length)),
    };

    /// <summary>
    /// Verify must derive as many bytes as the stored hash holds, so a 40-byte hash matches only
    /// when both blocks are compared.
    /// </summary>
    [Theory]
    [InlineData("4821", 32, 1000, true)]
    [InlineData("4821", 40, 1000, true)]   // two blocks, the second cut to 8 bytes
    [InlineData("4821", 32, 1, true)]
    [InlineData("4822", 32, 1000, false)]
    public void Verify_matches_a_pbkdf2_sha256_verifier(string typed, int length, int iterations, bool ok) =>
        Assert.Equal(ok, PinVerifier.Verify(typed, For("4821", length, iterations)));

    [Theory]
    [InlineData("no verifier")]
    [InlineData("other alg")]
    [InlineData("no iterations")]
    [InlineData("empty pin")]
    [InlineData("bad salt")]
    [InlineData("empty hash")]
    public void Malformed_verifier_reads_as_a_wrong_pin(string what)
    {
        // Each verifier would match its PIN but for the fault: one iteration derives what zero would.
        var pin = what == "empty pin" ? "" : "4821";
        var v = For(pin, iterations: 1);
        switch (what)
        {
            // Only pbkdf2-sha256 is accepted, even though the hash would still match if the name
            // were ignored.
            case "other alg": v.Alg = "pbkdf2-sha1"; break;
            case "no iterations": v.Iterations = 0; break;
            // The salt must decode as base64.
            case "bad salt": v.Salt = "not base64!"; break;
            case "empty hash": v.Hash = ""; break;
        }

        Assert.False(PinVerifier.Verify(pin, what == "no verifier" ? null : v));
    }
}
