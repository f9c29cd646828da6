// Stand-in for Windows DPAPI (ProtectedData, DataProtectionScope) on macOS and Linux, where the
// real package only throws. Only the members TokenProtectionService calls. The bytes are really
// encrypted with AES-GCM under a random per-user key kept in the user's local data folder, readable
// by that user only; foreign or damaged data fails to decrypt and throws.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser
}

public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private static readonly string KeyPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        ".protected-data.key");

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var result = new byte[NonceSize + TagSize + userData.Length];
        var nonce = result.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);

        using var aes = new AesGcm(GetKey(), TagSize);
        aes.Encrypt(nonce, userData, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize), optionalEntropy);
        return result;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("Die Daten sind nicht geschützt oder beschädigt.");

        var result = new byte[encryptedData.Length - NonceSize - TagSize];

        using var aes = new AesGcm(GetKey(), TagSize);
        aes.Decrypt(
            encryptedData.AsSpan(0, NonceSize),
            encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize),
            result,
            optionalEntropy);
        return result;
    }

    private static byte[] GetKey()
    {
        if (File.Exists(KeyPath))
            return File.ReadAllBytes(KeyPath);

        var key = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(KeyPath, key);
        File.SetUnixFileMode(KeyPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        return key;
    }
}
