/*
 * Handles TOTP two-factor setup and checks, plus single-use backup codes. A new secret is
 * Base32-encoded and put into an otpauth URI, and that URI is rendered as a PNG data URI for
 * scanning. ValidateTotp expects the secret in the form EncryptionService.Decrypt accepts. Backup
 * codes are made in pairs of plain and hashed. The hashed list must be stored as a JSON string
 * array in MfaBackupCodesJson, which ValidateBackupCodeAsync reads and then shortens.
 */
using Microsoft.AspNetCore.Identity;
using OtpNet;
using QRCoder;
using System.Security.Cryptography;
using System.Text.Json;
using SelneVex.Models;

namespace SelneVex.Services;

public class MfaService
{
    private readonly EncryptionService _encryption;
    private readonly UserManager<AppUser> _userManager;

    public MfaService(EncryptionService encryption, UserManager<AppUser> userManager)
    {
        _encryption = encryption;
        _userManager = userManager;
    }

    /// <summary>
    /// Generate a new TOTP secret key
    /// </summary>
    public string GenerateSecretKey()
    {
        // Twenty random bytes give 160 bits, which Base32 writes as exactly 32 characters with no
        // padding.
        var key = KeyGeneration.GenerateRandomKey(20);
        return Base32Encoding.ToString(key);
    }

    /// <summary>
    /// Generate QR code URI for authenticator apps
    /// Format: otpauth://totp/Label?secret=SECRET&issuer=Issuer
    /// </summary>
    public string GenerateQrCodeUri(string email, string secret)
    {
        var issuer = Uri.EscapeDataString("SelneVex");
        var label = Uri.EscapeDataString(email);
        // The algorithm, digits and period here must match the Totp settings in ValidateTotp
        // (SHA1, 6, 30), or authenticator codes would never verify.
        return $"otpauth://totp/{issuer}:{label}?secret={secret}&issuer={issuer}&algorithm=SHA1&digits=6&period=30";
    }

    /// <summary>
    /// Generate QR code as base64 PNG
    /// </summary>
    public string GenerateQrCodeBase64(string qrUri)
    {
        using var qrGenerator = new QRCodeGenerator();
        var qrCodeData = qrGenerator.CreateQrCode(qrUri, QRCodeGenerator.ECCLevel.Q);
        using var qrCode = new PngByteQRCode(qrCodeData);
        var qrCodeBytes = qrCode.GetGraphic(10);
        return "data:image/png;base64," + Convert.ToBase64String(qrCodeBytes);
    }

    /// <summary>
    /// Validate TOTP code (allow ±1 time step for clock skew)
    /// </summary>
    public bool ValidateTotp(string encryptedSecret, string code)
    {
        try
        {
            var secret = _encryption.Decrypt(encryptedSecret);
            var secretBytes = Base32Encoding.ToBytes(secret);
            
            var totp = new Totp(secretBytes, step: 30, mode: OtpHashMode.Sha1, totpSize: 6);
            // One step either side means codes from the previous, current and next 30-second
            // windows pass, about 90 seconds in all.
            return totp.VerifyTotp(code, out _, new VerificationWindow(previous: 1, future: 1));
        }
        catch
        {
            // A failed decrypt or an invalid Base32 secret gives false instead of an exception.
            return false;
        }
    }

    /// <summary>
    /// Generate 10 backup codes
    /// </summary>
    public (List<string> PlainCodes, List<string> HashedCodes) GenerateBackupCodes(string userId)
    {
        var plainCodes = new List<string>();
        var hashedCodes = new List<string>();

        for (int i = 0; i < 10; i++)
        {
            // Each code is 12 characters drawn from 62 letters and digits.
            var code = RandomNumberGenerator.GetString(
                "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789", 12);
            
            plainCodes.Add(code);
            // Both lists share the same order. Only the hashed list is what
            // ValidateBackupCodeAsync compares against.
            hashedCodes.Add(HashBackupCode(code, userId));
        }

        return (plainCodes, hashedCodes);
    }

    /// <summary>
    /// Validate a backup code (single-use)
    /// </summary>
    public async Task<bool> ValidateBackupCodeAsync(AppUser user, string inputCode)
    {
        if (string.IsNullOrEmpty(user.MfaBackupCodesJson))
            return false;

        var hashedCodes = JsonSerializer.Deserialize<List<string>>(user.MfaBackupCodesJson) ?? new List<string>();
        // The user Id is the salt, so this matches only if it equals the userId passed to
        // GenerateBackupCodes.
        var inputHash = HashBackupCode(inputCode, user.Id);

        // Constant-time comparison
        for (int i = 0; i < hashedCodes.Count; i++)
        {
            var storedHash = hashedCodes[i];
            // The UTF-8 bytes of two 64-character hex strings are compared. The loop stops at the
            // first match.
            if (CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.UTF8.GetBytes(inputHash),
                System.Text.Encoding.UTF8.GetBytes(storedHash)))
            {
                // Remove the used code
                hashedCodes.RemoveAt(i);
                // The matched hash is removed and the shortened list is saved back, which makes
                // each code single-use.
                user.MfaBackupCodesJson = JsonSerializer.Serialize(hashedCodes);
                var result = await _userManager.UpdateAsync(user);
                return result.Succeeded;
            }
        }

        return false;
    }

    /// <summary>
    /// Hash a backup code with userId salt
    /// </summary>
    private static string HashBackupCode(string code, string userId)
    {
        // The code and user Id are joined with no separator, hashed with SHA-256, and returned as
        // 64 uppercase hex characters.
        var salted = System.Text.Encoding.UTF8.GetBytes(code + userId);
        var hash = SHA256.HashData(salted);
        return Convert.ToHexString(hash);
    }
}
