/*
 * Finds a boot file's bytes by trying four sources in a fixed order and returning the first hit,
 * so a product's overlay folder or archive entry wins over the plain file beside them. Only the
 * tar archive is read inside a try; a bad or unreadable archive is logged as a warning and the
 * search goes on to the later sources.
 */
using System;
using System.Formats.Tar;
using System.IO;
using cydetra.Services;

namespace cydetra.Helpers
{
    public static class BootFileUtils
    {
        /// <summary>
        /// Returns the first of these that exists, or null: DIR/PREFIX/NAME (an overlay), entry
        /// PREFIX/NAME of the tar DIR/archiveName, DIR/NAME, then embeddedFallback(NAME, productId).
        /// PREFIX is prefixFor(productId), such as "2712".
        /// </summary>
        public static byte[]? TryGetFileBytes(string fileName, string directory, int productId, Func<int, string> prefixFor,
            ILogger logger, bool verbose, string archiveName, Func<string, int, byte[]?>? embeddedFallback = null)
        {
            string prefix = prefixFor(productId);

            string overlayPath = Path.Combine(directory, prefix, fileName);
            if (File.Exists(overlayPath))
            {
                if (verbose) logger.LogDebug($"[EvdeTra] Using overlay file {overlayPath}");
                return File.ReadAllBytes(overlayPath);
            }

            string archivePath = Path.Combine(directory, archiveName);
            if (File.Exists(archivePath))
            {
                try
                {
                    // TarReader reads entries one after another, so the scan stops at the first
                    // match and the rest of the archive is never read.
                    using var reader = new TarReader(File.OpenRead(archivePath));
                    string entryName = prefix + "/" + fileName;
                    while (reader.GetNextEntry() is { } entry)
                    {
                        // Trimming leading dots and slashes lets "./2712/NAME" and "2712/NAME"
                        // both match; entries without a data stream, such as directories, are
                        // skipped.
                        if (entry.Name.TrimStart('.', '/') != entryName || entry.DataStream == null) continue;
                        if (verbose) logger.LogDebug($"[EvdeTra] Using {entryName} from {archiveName}");
                        using var data = new MemoryStream();
                        entry.DataStream.CopyTo(data);
                        return data.ToArray();
                    }
                }
                catch (Exception ex) when (ex is InvalidDataException or IOException)
                {
                    logger.LogWarning($"[EvdeTra] Could not read {archivePath}: {ex.Message}");
                }
            }

            string plainPath = Path.Combine(directory, fileName);
            if (File.Exists(plainPath))
            {
                if (verbose) logger.LogDebug($"[EvdeTra] Using file {plainPath}");
                return File.ReadAllBytes(plainPath);
            }

            // Null when no fallback is given or when the fallback itself gives null.
            return embeddedFallback?.Invoke(fileName, productId);
        }
    }
}
