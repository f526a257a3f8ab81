namespace Garrinia.Core;

/// <summary>
/// Writes a file by writing a sibling temp file and moving it into place, so a crash mid-write
/// can't leave a truncated file behind.
/// </summary>
internal static class AtomicFile
{
    public static void WriteAllBytes(string path, byte[] data)
    {
        // The temp file sits beside the target so the move stays on one volume; a leftover from a
        // failed write is overwritten next time.
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, data);
        File.Move(temp, path, overwrite: true);
    }
}
