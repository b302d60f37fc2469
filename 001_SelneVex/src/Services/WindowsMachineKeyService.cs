using System.Security.Cryptography;
using Microsoft.Extensions.Configuration;

namespace SelneVex.Services;

/// <summary>
/// Reads the 256-bit AES key from the key file (Security:EncryptionKeyPath, default the path the
/// health check probes), creating the file with a random key on first use.
/// </summary>
public class WindowsMachineKeyService : IMachineKeyService
{
    private const string DefaultKeyPath = @"C:\selnevex.com\data\encryption.key";

    private static readonly object _lock = new();
    private static string? _cachedPath;
    private static byte[]? _cachedKey;

    private readonly string _keyPath;

    public WindowsMachineKeyService(IConfiguration config)
    {
        var configured = config["Security:EncryptionKeyPath"];
        _keyPath = string.IsNullOrWhiteSpace(configured) ? DefaultKeyPath : configured;
    }

    public byte[] GetMachineKey()
    {
        lock (_lock)
        {
            if (_cachedKey != null && _cachedPath == _keyPath) return (byte[])_cachedKey.Clone();

            byte[] key;
            if (File.Exists(_keyPath))
            {
                key = ParseKey(File.ReadAllBytes(_keyPath));
            }
            else
            {
                // The key file is written once; later starts must read the same key, or every
                // stored secret becomes unreadable.
                key = RandomNumberGenerator.GetBytes(32);
                var dir = Path.GetDirectoryName(Path.GetFullPath(_keyPath));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                using (var fs = new FileStream(_keyPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var writer = new StreamWriter(fs))
                    writer.Write(Convert.ToBase64String(key));
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(_keyPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }

            _cachedPath = _keyPath;
            _cachedKey = key;
            return (byte[])key.Clone();
        }
    }

    /// <summary>
    /// Accepts base64 text or raw bytes; AES-GCM needs 16, 24 or 32 bytes.
    /// </summary>
    private byte[] ParseKey(byte[] content)
    {
        byte[] key;
        var text = System.Text.Encoding.ASCII.GetString(content).Trim();
        try { key = Convert.FromBase64String(text); }
        catch (FormatException) { key = content; }

        if (key.Length is not (16 or 24 or 32))
            throw new CryptographicException(
                $"Encryption key in {_keyPath} is {key.Length} bytes; expected 16, 24 or 32.");
        return key;
    }
}
