/*
 * Writes a file by filling a uniquely named temporary file beside the target, flushing it to disk
 * and then moving it over the target path. WriteText only supplies a StreamWriter, UTF-8 without a
 * byte order mark by default, over the stream that Write opens.
 */
using System.Text;

namespace EasySignature.Core;

/// <summary>
/// Atomic replacement avoids exposing partially-written configuration files.
/// </summary>
public static class AtomicFile
{
    public static void WriteText(string path, string content, Encoding? encoding = null)
    {
        Write(path, stream =>
        {
            using var writer = new StreamWriter(stream, encoding ?? new UTF8Encoding(encoderShouldEmitUTF8Identifier: false), bufferSize: 1024, leaveOpen: true);
            writer.Write(content);
        });
    }

    public static void Write(string path, Action<Stream> write)
    {
        var fullPath = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(fullPath)!;
        Directory.CreateDirectory(directory);
        // The temporary file sits in the target's directory so the final move stays within one
        // directory, and the GUID keeps concurrent writers apart.
        var temporaryPath = Path.Combine(directory, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");

        try
        {
            // CreateNew throws rather than reuse a file that already exists at the temporary path.
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                write(stream);
                stream.Flush(flushToDisk: true);
            }

            File.Move(temporaryPath, fullPath, overwrite: true);
        }
        finally
        {
            // After a successful move nothing remains here, so this only cleans up after a failed
            // write or move.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }
}
