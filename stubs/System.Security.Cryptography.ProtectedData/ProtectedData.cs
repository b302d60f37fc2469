// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which this machine lacks: only the members SelneVex calls.
// AES-GCM under a key bound to this machine: a random secret kept once per machine, mixed with the machine's id,
// so any account here can open LocalMachine data and a copy on another machine cannot; altered data is refused.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine,
}

public static class ProtectedData
{
    private const int NonceSize = 12, TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var sealedData = new byte[NonceSize + TagSize + userData.Length];
        nonce.CopyTo(sealedData, 0);
        using var aes = new AesGcm(Key(scope), TagSize);
        aes.Encrypt(nonce, userData, sealedData.AsSpan(NonceSize + TagSize), sealedData.AsSpan(NonceSize, TagSize), optionalEntropy);
        return sealedData;
    }

    /// <summary>Throws CryptographicException for data that was altered, sealed elsewhere or with other entropy.</summary>
    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("The data is not protected data.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(scope), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    /// <summary>The machine's secret with the machine's id; CurrentUser also takes the account's name.</summary>
    private static byte[] Key(DataProtectionScope scope)
    {
        var machineId = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName;
        var info = scope == DataProtectionScope.CurrentUser ? $"{machineId}|user|{Environment.UserName}" : $"{machineId}|machine";
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, MachineSecret(), 32, salt: null, info: Text.Encoding.UTF8.GetBytes(info));
    }

    /// <summary>32 random bytes made at the first call on this machine, in the machine-wide data folder.</summary>
    private static byte[] MachineSecret()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData,
            Environment.SpecialFolderOption.Create), "dpapi-standin", "machine.key");
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var fresh = path + "." + Guid.NewGuid().ToString("N");
            File.WriteAllBytes(fresh, RandomNumberGenerator.GetBytes(32));
            try { File.Move(fresh, path); }
            catch (IOException) when (File.Exists(path)) { File.Delete(fresh); /* another process made it first */ }
        }
        return File.ReadAllBytes(path);
    }
}
