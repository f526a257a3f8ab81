using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Garrinia.Core.Identity;

namespace Garrinia.Core.Protocol;

/// <summary>
/// The commit–reveal pairing. The sender commits to a secret nonce in pair/start, learns the
/// receiver's nonce, then reveals its own in pair/confirm, signed with the key behind its id. Both
/// sides derive the same short code from both ids and nonces; a device in the middle can't choose
/// its nonce to make the codes match, because the sender's was fixed before the receiver's was seen.
/// </summary>
public static class PairingProof
{
    /// <summary>The commit to a nonce: lowercase hex SHA-256, the same form as a device id.</summary>
    public static string Commit(string nonce)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("garrinia-commit\n" + nonce)));

    public static bool MatchesCommit(string nonce, string commit) => Tokens.FixedTimeEquals(Commit(nonce), commit);

    /// <summary>What the sender signs in pair/confirm.</summary>
    public static byte[] Transcript(string senderId, string receiverId, string senderNonce, string receiverNonce)
        => Encoding.UTF8.GetBytes($"garrinia-pair-v2\n{senderId}\n{receiverId}\n{senderNonce}\n{receiverNonce}");

    /// <summary>The six-digit code both people compare.</summary>
    public static string Code(string senderId, string receiverId, string senderNonce, string receiverNonce)
    {
        var hash = SHA256.HashData(Transcript(senderId, receiverId, senderNonce, receiverNonce));
        return (BitConverter.ToUInt32(hash, 0) % 1_000_000).ToString("D6");
    }

    /// <summary>
    /// Parses the sender's certificate (DER, base64) and returns it only when its public key
    /// belongs to <paramref name="deviceId"/>; the caller owns the result.
    /// </summary>
    public static X509Certificate2? SenderCertificate(string certBase64, string deviceId)
    {
        X509Certificate2 cert;
        try { cert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certBase64)); }
        catch (Exception e) when (e is FormatException or CryptographicException) { return null; }
        if (DeviceIdentity.IdOf(cert) == deviceId) return cert;
        cert.Dispose();
        return null;
    }

    /// <summary>True when <paramref name="signatureBase64"/> is the certificate's key's signature over <paramref name="transcript"/>.</summary>
    public static bool Verify(X509Certificate2 cert, byte[] transcript, string? signatureBase64)
    {
        try
        {
            using var key = cert.GetECDsaPublicKey();
            return key is not null && key.VerifyData(transcript, Convert.FromBase64String(signatureBase64 ?? ""), HashAlgorithmName.SHA256);
        }
        catch (Exception e) when (e is FormatException or CryptographicException) { return false; }
    }
}
