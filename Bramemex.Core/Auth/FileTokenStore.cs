/*
 * Two ITokenStore implementations for the refresh token that ApiClient keeps: one written to a
 * single file in the given directory, one held only in memory. On Windows the file is encrypted
 * with the platform data protection API for the current user, using fixed extra entropy; elsewhere
 * raw UTF-8 bytes are written. Save(null) deletes the file. Load turns a missing, empty or
 * undecryptable file into null, which ApiClient treats as "no saved session".
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Bramemex.Core.Api;

namespace Bramemex.Core.Auth;

/// <summary>
/// Keeps the refresh token under the user's profile — DPAPI-encrypted on Windows,
/// plain on other platforms.
/// </summary>
public sealed class FileTokenStore : ITokenStore
{
    /// <summary>
    /// Files protected with these bytes can only be unprotected with the same bytes, so changing
    /// them makes Load return null for existing files.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("bramemex-desktop-v1");
    private readonly string _path;

    public FileTokenStore(string directory)
    {
        // Created up front so Save can write without checking for the directory.
        Directory.CreateDirectory(directory);
        _path = Path.Combine(directory, "session.bin");
    }

    private static bool IsWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

    public string? Load()
    {
        if (!File.Exists(_path)) return null;
        try
        {
            var raw = File.ReadAllBytes(_path);
            var bytes = IsWindows ? ProtectedData.Unprotect(raw, Entropy, DataProtectionScope.CurrentUser) : raw;
            var token = Encoding.UTF8.GetString(bytes);
            return token.Length > 0 ? token : null;
        }
        catch (CryptographicException)
        {
            // A file that fails to decrypt counts as no session instead of an error, so the user
            // is simply asked to log in.
            return null;
        }
    }

    public void Save(string? refreshToken)
    {
        if (refreshToken is null)
        {
            if (File.Exists(_path)) File.Delete(_path);
            return;
        }
        var bytes = Encoding.UTF8.GetBytes(refreshToken);
        File.WriteAllBytes(_path, IsWindows
            ? ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser)
            : bytes);
    }
}

public sealed class MemoryTokenStore : ITokenStore
{
    /// <summary>
    /// Gone when the process ends, so ResumeAsync finds nothing after a restart.
    /// </summary>
    private string? _token;
    public string? Load() => _token;
    public void Save(string? refreshToken) => _token = refreshToken;
}
