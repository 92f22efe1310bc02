using System.Text;

namespace Elsewhere.Core.Storage;

/// <summary>
/// Writes a file so that it is complete or absent - never half of either.
/// </summary>
public static class AtomicFile
{

    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);

    // A reader may hold the target open for an instant. Retrying the move rides that out;
    // a target locked for longer is left to the caller.
    private const int MoveAttempts = 5;
    private const int MoveRetryDelayMs = 50;

    public static void WriteAllText(string path, string contents)
    {
        var full = Path.GetFullPath(path);
        var dir = Path.GetDirectoryName(full);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        // Same directory as the target, so the final move stays on one volume and replaces the
        // file in one step.
        var tmp = full + ".tmp";
        // Tells the finally block whether the temp file still exists and needs deleting.
        var moved = false;
        try
        {
            File.WriteAllText(tmp, contents, Utf8NoBom);
            // Gives up after five tries, about 200 ms of waiting in total; the last failure is
            // rethrown to the caller.
            for (var attempt = 1; ; attempt++)
            {
                try { File.Move(tmp, full, overwrite: true); moved = true; return; }
                catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && attempt < MoveAttempts)
                { Thread.Sleep(MoveRetryDelayMs); }
            }
        }
        finally
        {
            // Runs when the write or every move failed, so no stray ".tmp" is left beside the
            // target.
            if (!moved)
            {
                try { File.Delete(tmp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }

    /// Reads the whole file, or null when it or its folder is missing
    public static string? ReadAllTextOrNull(string path)
    {
        // Other failures, such as access denied or a locked file, still throw.
        try { return File.ReadAllText(path); }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
    }
}
