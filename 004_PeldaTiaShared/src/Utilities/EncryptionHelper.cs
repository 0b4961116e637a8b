using System.Security.Cryptography;

namespace PeldaTia.Shared.Utilities;

/// <summary>
/// Helper class for encrypting and decrypting sync data
/// </summary>
public static class EncryptionHelper
{
    /// <summary>
    /// Sizes are in bits: a 32-byte key and a 16-byte block.
    /// </summary>
    private const int KeySize = 256;
    private const int BlockSize = 128;
    /// <summary>
    /// The number of key-derivation rounds, used when turning a password into a key.
    /// </summary>
    private const int Iterations = 10000;

    private const int SaltSize = BlockSize / 8;
    private const int NonceSize = 12;
    private const int TagSize = BlockSize / 8;

    /// <summary>
    /// A new random key, as base64 text.
    /// </summary>
    public static string GenerateKey() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(KeySize / 8));

    /// <summary>
    /// AES-GCM with a key derived from <paramref name="key"/> (PBKDF2, random salt).
    /// Output: salt | nonce | tag | cipher text.
    /// </summary>
    public static byte[] Encrypt(byte[] data, string key)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var output = new byte[SaltSize + NonceSize + TagSize + data.Length];
        using var aes = new AesGcm(DeriveKey(key, salt), TagSize);
        aes.Encrypt(nonce, data, output.AsSpan(SaltSize + NonceSize + TagSize), output.AsSpan(SaltSize + NonceSize, TagSize));
        salt.CopyTo(output, 0);
        nonce.CopyTo(output, SaltSize);
        return output;
    }

    /// <summary>
    /// Reverses <see cref="Encrypt"/>; throws <see cref="CryptographicException"/> for another key
    /// or altered data.
    /// </summary>
    public static byte[] Decrypt(byte[] data, string key)
    {
        if (data.Length < SaltSize + NonceSize + TagSize)
        {
            throw new CryptographicException("Encrypted data is too short.");
        }
        var salt = data.AsSpan(0, SaltSize).ToArray();
        var output = new byte[data.Length - SaltSize - NonceSize - TagSize];
        using var aes = new AesGcm(DeriveKey(key, salt), TagSize);
        aes.Decrypt(data.AsSpan(SaltSize, NonceSize), data.AsSpan(SaltSize + NonceSize + TagSize), data.AsSpan(SaltSize + NonceSize, TagSize), output);
        return output;
    }

    private static byte[] DeriveKey(string key, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(key, salt, Iterations, HashAlgorithmName.SHA256, KeySize / 8);
}
