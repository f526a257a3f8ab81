namespace Garrinia.Core.Identity;

/// <summary>
/// Protects the secrets kept in the data directory (the identity key, the pairing tokens). The
/// app hands in one bound to the user account; <see cref="PlainSecretProtector"/> is the default.
/// </summary>
public interface ISecretProtector
{
    byte[] Protect(byte[] plaintext);

    /// <summary>Throws <see cref="System.Security.Cryptography.CryptographicException"/> when the data can't be read back.</summary>
    byte[] Unprotect(byte[] protectedData);
}

/// <summary>Stores secrets as they are, for hosts that have no protection of their own.</summary>
public sealed class PlainSecretProtector : ISecretProtector
{
    public static readonly PlainSecretProtector Instance = new();

    public byte[] Protect(byte[] plaintext) => plaintext;
    public byte[] Unprotect(byte[] protectedData) => protectedData;
}
