using System.Security.Cryptography;
using System.Text;

namespace SelneVex.Services;

/// <summary>
/// Encrypts and decrypts sensitive strings (DB passwords) at rest.
/// Format stored in the database: base64(nonce(12) + ciphertext + tag(16)),
/// AES-GCM with the machine key.
/// </summary>
public class EncryptionService
{
    private readonly IMachineKeyService _keyService;

    public EncryptionService(IMachineKeyService keyService)
    {
        _keyService = keyService;
    }

    /// <summary>
    /// Null or empty input is returned as is, so an empty password is stored unencrypted.
    /// </summary>
    public string Encrypt(string plaintext)
    {
        if (string.IsNullOrEmpty(plaintext)) return plaintext;

        var key = _keyService.GetMachineKey();
        // A fresh random 12-byte nonce on each call means the same plaintext gives different
        // output every time.
        var nonce = RandomNumberGenerator.GetBytes(12); // AES-GCM standard
        var plainBytes = Encoding.UTF8.GetBytes(plaintext);
        // GCM is a stream mode, so the ciphertext is the same length as the plaintext: 5 UTF-8
        // bytes give 12 + 5 + 16 = 33 bytes, 44 base64 characters.
        var cipher = new byte[plainBytes.Length];
        var tag    = new byte[16];

        using var aesGcm = new AesGcm(key, tagSizeInBytes: 16);
        aesGcm.Encrypt(nonce, plainBytes, cipher, tag);

        // Concatenate: nonce(12) + cipher(n) + tag(16)
        var result = new byte[nonce.Length + cipher.Length + tag.Length];
        nonce.CopyTo(result, 0);
        cipher.CopyTo(result, nonce.Length);
        tag.CopyTo(result, nonce.Length + cipher.Length);
        return Convert.ToBase64String(result);
    }

    public string Decrypt(string cipherBase64)
    {
        if (string.IsNullOrEmpty(cipherBase64)) return cipherBase64;

        var key    = _keyService.GetMachineKey();
        var data   = Convert.FromBase64String(cipherBase64);

        // The shortest valid value is 28 bytes, a nonce and tag around an empty ciphertext.
        if (data.Length < 12 + 16)
            throw new CryptographicException("Invalid ciphertext: too short.");

        var nonce  = data[..12];
        var tag    = data[^16..];
        // The ranges mirror the layout written by Encrypt; changing the nonce or tag size in one
        // method needs the same change in the other.
        var cipher = data[12..^16];
        var plain  = new byte[cipher.Length];

        using var aesGcm = new AesGcm(key, tagSizeInBytes: 16);
        // Decrypt throws when the tag does not match, which covers a wrong key or altered data.
        aesGcm.Decrypt(nonce, cipher, tag, plain);
        return Encoding.UTF8.GetString(plain);
    }

    /// <summary>Returns true if the string looks like our encrypted format.</summary>
    public bool IsEncrypted(string value)
    {
        if (string.IsNullOrEmpty(value)) return false;
        // Any exception counts as not encrypted, including bad base64 and a failed key lookup.
        try { Decrypt(value); return true; } // if it decrypts cleanly it's ours
        catch { return false; }
    }

    /// <summary>
    /// Safe wrappers for nullable strings — return null if value is null.
    /// </summary>
    public string? EncryptNullable(string? value)
        => value == null ? null : Encrypt(value);

    public string? DecryptNullable(string? value)
        => value == null ? null : Decrypt(value);
}
