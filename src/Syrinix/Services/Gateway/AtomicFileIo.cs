namespace Syrinix.Services.Gateway;

/// <summary>Writes a file so that a reader sees either the old bytes or the new, never half of them.</summary>
internal static class AtomicFileIo
{
    /// <summary>Writes to a temporary file beside <paramref name="path"/>, then moves it over the target.</summary>
    public static void WriteAllBytesAtomic(string path, byte[] bytes)
    {
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, bytes);
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // Left only when the write or the move failed.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
