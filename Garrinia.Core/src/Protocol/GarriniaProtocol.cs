namespace Garrinia.Core.Protocol;

/// <summary>Constants and format rules shared by both ends of the wire.</summary>
public static class GarriniaProtocol
{
    /// <summary>How long a prompt (a transfer or a pairing) may wait for the person to answer.</summary>
    public static readonly TimeSpan DecisionTimeout = TimeSpan.FromMinutes(2);

    /// <summary>How long an accepted transfer may sit idle before its partial files are dropped.</summary>
    public static readonly TimeSpan TransferExpiry = TimeSpan.FromMinutes(10);

    /// <summary>A device id (and a pairing commit) is a lowercase hex SHA-256: 64 characters.</summary>
    public static bool IsValidDeviceId(string? id)
        => id is { Length: 64 } && id.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// A relative path inside a sent folder, with '/' between parts: not rooted, no backslash, no
    /// empty, "." or ".." parts, no control characters. A file's path always has a folder part.
    /// </summary>
    public static bool IsValidRelativePath(string? path, bool isFile)
    {
        if (string.IsNullOrEmpty(path) || path.Length > 4096) return false;
        if (path.Contains('\\') || path.Contains(':') || path.Any(char.IsControl)) return false;
        var parts = path.Split('/');
        if (isFile && parts.Length < 2) return false;
        return parts.All(p => p.Length > 0 && p != "." && p != "..");
    }
}
