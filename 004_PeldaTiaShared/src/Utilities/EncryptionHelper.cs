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
}
