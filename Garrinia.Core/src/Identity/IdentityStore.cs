using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Garrinia.Core.Identity;

/// <summary>
/// Keeps the device identity in <c>identity.bin</c> in the data directory: the certificate and its
/// private key as PKCS#12, passed through the <see cref="ISecretProtector"/>.
/// </summary>
public sealed class IdentityStore(string directory, ISecretProtector protector)
{
    private readonly string _path = Path.Combine(directory, "identity.bin");

    /// <summary>
    /// Loads the stored identity, or creates and stores a new one. A file the protector can't read
    /// back is treated like a missing one.
    /// </summary>
    public DeviceIdentity LoadOrCreate()
    {
        Directory.CreateDirectory(directory);
        if (File.Exists(_path))
        {
            try { return Load(protector.Unprotect(File.ReadAllBytes(_path))); }
            catch (CryptographicException) { }
        }

        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=Garrinia", key, HashAlgorithmName.SHA256);
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(100));
        var pfx = created.Export(X509ContentType.Pkcs12);
        AtomicFile.WriteAllBytes(_path, protector.Protect(pfx));
        // Loaded back from PKCS#12 rather than used as created: TLS on Windows can't use the
        // ephemeral key CreateSelfSigned returns.
        return Load(pfx);
    }

    private static DeviceIdentity Load(byte[] pfx)
        => new(X509CertificateLoader.LoadPkcs12(pfx, null, X509KeyStorageFlags.Exportable));
}
