using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Garrinia.Core.Identity;

/// <summary>
/// This device's key pair, as a self-signed certificate that the server presents. The device id is
/// derived from the public key, so anyone holding a certificate can check which id it belongs to.
/// </summary>
public sealed class DeviceIdentity(X509Certificate2 certificate) : IDisposable
{
    /// <summary>Carries the private key.</summary>
    public X509Certificate2 Certificate { get; } = certificate;
    public string DeviceId { get; } = IdOf(certificate);

    /// <summary>Lowercase hex SHA-256 of the certificate's SubjectPublicKeyInfo.</summary>
    public static string IdOf(X509Certificate2 certificate)
        => Convert.ToHexStringLower(SHA256.HashData(certificate.PublicKey.ExportSubjectPublicKeyInfo()));

    /// <summary>Signs <paramref name="data"/> with this device's private key.</summary>
    public byte[] Sign(byte[] data)
    {
        using var key = Certificate.GetECDsaPrivateKey()!;
        return key.SignData(data, HashAlgorithmName.SHA256);
    }

    public void Dispose() => Certificate.Dispose();
}
