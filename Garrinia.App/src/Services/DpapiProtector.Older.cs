using System.Security.Cryptography;
using System.Text;
using Garrinia.Core.Identity;

namespace Garrinia.App.Services;

/// <summary>
/// Keeps the signing seed encrypted with the current Windows user's DPAPI credentials, so the
/// seed is never stored in the clear. Decrypting needs no application password, which is why
/// this works unattended. The entropy ties the blob to Garrinia rather than to any other DPAPI
/// caller in the same account.
/// </summary>
public sealed class DpapiProtector : ISecretProtector
{
    /// <summary>
    /// Changing these bytes makes every seed already stored unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Garrinia.v1");

    public byte[] Protect(byte[] plaintext) =>
        ProtectedData.Protect(plaintext, Entropy, DataProtectionScope.CurrentUser);

    /// <summary>
    /// This only succeeds for the same Windows user account. It throws CryptographicException for a
    /// blob from elsewhere or one that has been altered.
    /// </summary>
    public byte[] Unprotect(byte[] protectedData) =>
        ProtectedData.Unprotect(protectedData, Entropy, DataProtectionScope.CurrentUser);
}
