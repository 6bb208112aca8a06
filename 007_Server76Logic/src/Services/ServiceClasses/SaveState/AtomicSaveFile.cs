using System.Text;

namespace Server76.Logic.Services.ServiceClasses.SaveState;

internal static class AtomicSaveFile
{
    /// <summary>
    /// The destination is never partly written: it is either untouched or fully replaced.
    /// </summary>
    internal static void Write(string path, string contents, bool keepBackup = true)
    {
        // Stage in the same directory so the flush + replace stays on one volume, then flush with write-through
        // so the bytes are durable before the rename.
        var tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";

        try
        {
            // CreateNew fails rather than overwrites if the temp name already exists; the GUID
            // makes a clash unlikely.
            using (var tempStream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                // No BOM is written. Invalid UTF-16, such as a lone surrogate, throws here, before
                // the destination is touched.
                var bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetBytes(contents);
                tempStream.Write(bytes, 0, bytes.Length);
                tempStream.Flush(flushToDisk: true);
            }

            // Keep a .bak of the previous file when requested; otherwise move the new file over the destination.
            if (keepBackup && File.Exists(path))
            {
                // The previous file becomes the .bak, overwriting any older backup.
                File.Replace(tempPath, path, path + ".bak");
            }
            else
            {
                File.Move(tempPath, path, overwrite: true);
            }
        }
        finally
        {
            // Never leave a stranded .tmp behind.
            if (File.Exists(tempPath))
            {
                // After a successful move or replace the temp file is gone, so this only removes
                // leftovers from a failed write.
                File.Delete(tempPath);
            }
        }
    }
}
