using System.Security.Cryptography;
using System.Text;
using Bramemex.Core.Api;

namespace Bramemex.Core.Offline;

/// <summary>
/// The PIN half of offline sign-in. The server sends only a salt and a derived hash
/// (<see cref="OfflinePinVerifier"/>), and the PIN typed at the till is checked against
/// them with PBKDF2-HMAC-SHA256. Nothing here keeps the PIN.
/// </summary>
public static class PinVerifier
{
    /// <summary>
    /// True when <paramref name="pin"/> matches. <c>false</c> for anything malformed:
    /// an unusable verifier must read as a wrong PIN, never as a way in.
    /// </summary>
    public static bool Verify(string pin, OfflinePinVerifier? v)
    {
        // A zero or negative iteration count would make the loop below derive nothing meaningful,
        // so it is rejected like any other malformed verifier.
        if (v == null || v.Alg != "pbkdf2-sha256" || v.Iterations < 1 || string.IsNullOrEmpty(pin)) return false;
        byte[] salt, expected;
        try
        {
            salt = Convert.FromBase64String(v.Salt);
            expected = Convert.FromBase64String(v.Hash);
        }
        catch (FormatException)
        {
            return false;
        }
        // An empty expected hash would derive zero bytes and compare equal, accepting any PIN.
        if (expected.Length == 0) return false;
        // The derived length follows the stored hash length, so the server's choice of key size is
        // honoured.
        var derived = Pbkdf2Sha256(Encoding.UTF8.GetBytes(pin), salt, v.Iterations, expected.Length);
        return FixedTimeEquals(derived, expected);
    }

    /// <summary>
    /// PBKDF2 with HMAC-SHA256, RFC 8018: password/salt/iterations → <paramref name="length"/>
    /// bytes.
    /// </summary>
    public static byte[] Pbkdf2Sha256(byte[] password, byte[] salt, int iterations, int length)
    {
        const int hashLen = 32; // SHA-256
        var output = new byte[length];
        using var hmac = new HMACSHA256(password);
        // Blocks are rounded up; e.g. length 40 needs 2 blocks, and the second contributes only 8
        // bytes.
        var blocks = (length + hashLen - 1) / hashLen;
        for (var block = 1; block <= blocks; block++)
        {
            var seed = new byte[salt.Length + 4];
            Buffer.BlockCopy(salt, 0, seed, 0, salt.Length);
            // The block index is appended big-endian as a 4-byte integer, as PBKDF2 requires.
            seed[salt.Length] = (byte)(block >> 24);
            seed[salt.Length + 1] = (byte)(block >> 16);
            seed[salt.Length + 2] = (byte)(block >> 8);
            seed[salt.Length + 3] = (byte)block;

            var u = hmac.ComputeHash(seed);
            var t = (byte[])u.Clone();
            for (var i = 1; i < iterations; i++)
            {
                u = hmac.ComputeHash(u);
                for (var j = 0; j < t.Length; j++) t[j] ^= u[j];
            }
            Buffer.BlockCopy(t, 0, output, (block - 1) * hashLen, Math.Min(hashLen, length - (block - 1) * hashLen));
        }
        return output;
    }

    /// <summary>Length and every byte checked, so an answer can't come back early — this is a credential.</summary>
    private static bool FixedTimeEquals(byte[] a, byte[] b)
    {
        if (a.Length != b.Length) return false;
        var difference = 0;
        // Differences are OR-ed together rather than returning at the first mismatch, so the time
        // spent does not reveal where the bytes differ.
        for (var i = 0; i < a.Length; i++) difference |= a[i] ^ b[i];
        return difference == 0;
    }
}
