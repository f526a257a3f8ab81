/*
 * Wraps the Windows data protection API so the device's secret key is encrypted to the current
 * user account, with a fixed entropy value used in both directions.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Garrinia.Core.Identity;

namespace Garrinia.App.Services;

/// Protects the device key with DPAPI for the current user on this machine: the OS
/// holds the key, not a file anyone can copy between machines (which would also copy
/// the identity along with them).
[SupportedOSPlatform("windows")]
public sealed class DpapiProtector : ISecretProtector
{
    /// <summary>
    /// Unprotect must be given the same entropy bytes as Protect or decryption fails, so changing
    /// this string makes already stored keys unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Garrinia.v1");

    public byte[] Protect(byte[] plaintext)
    {
        return ProtectedData.Protect(plaintext, Entropy, DataProtectionScope.CurrentUser);
    }

    public byte[] Unprotect(byte[] protectedData)
    {
        // A profile that moved machines can no longer decrypt it.
        return ProtectedData.Unprotect(protectedData, Entropy, DataProtectionScope.CurrentUser);
    }
}
