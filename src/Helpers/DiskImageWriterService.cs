/*
 * Copies an image file onto a drive in 4 MiB chunks, reporting progress to the logger, then
 * optionally reads the drive back and compares it chunk by chunk. FlashImageAsync runs the steps
 * in order (unmount if asked, copy, flush, verify), and a failing step stops the rest and makes it
 * return false. Exceptions from any step, including a umount program that cannot be started, land
 * in FlashImageAsync's catch blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using cydetra.Services;

namespace cydetra.Helpers
{
    /// <summary>
    /// Writes a raw disk image to a drive's device node (for example /dev/sdb), optionally after
    /// unmounting its partitions and with a read-back check afterwards.
    /// </summary>
    public class DiskImageWriterService
    {
        /// <summary>
        /// Used as the copy buffer size, the read size and the image stream's buffer, so every
        /// write except the last is exactly 4 MiB.
        /// </summary>
        private const int ChunkSize = 4 * 1024 * 1024;

        private readonly ILogger _logger;

        public DiskImageWriterService(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Returns true when the whole image was written and flushed (and, with verify, read back
        /// unchanged). Every failure is logged with its reason and returns false.
        /// </summary>
        public async Task<bool> FlashImageAsync(string drivePath, string imagePath, string driveName, bool verify, bool unmountFirst, CancellationToken ct)
        {
            _logger.LogInfo($"Flashing {Path.GetFileName(imagePath)} to {driveName} ({drivePath})...");
            try
            {
                if (unmountFirst && !await UnmountPartitionsAsync(drivePath, ct))
                    return false;

                long total = new FileInfo(imagePath).Length;
                long written = 0;
                byte[] buffer = new byte[ChunkSize];
                _logger.UpdateFlashProgress(0, total);

                // FileMode.Open: a drive that has gone away is an error, never a new file in /dev.
                await using (var image = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.Read, ChunkSize, FileOptions.SequentialScan))
                await using (var drive = new FileStream(drivePath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 0))
                {
                    int read;
                    // ReadAtLeastAsync fills the whole buffer unless the image ends; with
                    // throwOnEndOfStream false a short last chunk comes back as is, and 0 ends the
                    // loop. A 10 MiB image is written as 4, 4 and 2 MiB.
                    while ((read = await image.ReadAtLeastAsync(buffer, ChunkSize, false, ct)) > 0)
                    {
                        await drive.WriteAsync(buffer.AsMemory(0, read), ct);
                        written += read;
                        _logger.UpdateFlashProgress(written, total);
                    }

                    _logger.LogInfo($"Wrote {written} bytes; flushing to the drive...");
                    // Flush(true) also asks the OS to push its cached data out to the device, not
                    // just the stream's own state.
                    drive.Flush(true);
                }

                if (verify && !await VerifyAsync(drivePath, imagePath, ct))
                    return false;

                _logger.LogInfo($"Image written to {drivePath}{(verify ? " and verified" : "")}.");
                return true;
            }
            catch (UnauthorizedAccessException ex)
            {
                _logger.LogError($"Permission denied on {drivePath}: {ex.Message} Run the program as root (sudo) to write to drives.", ex);
            }
            catch (OperationCanceledException)
            {
                _logger.LogWarning("Flashing was cancelled.");
            }
            catch (Exception ex)
            {
                _logger.LogError($"Flashing {drivePath} failed: {ex.Message}", ex);
            }

            return false;
        }

        /// <summary>
        /// Reads the image and the drive in step from offset 0 and compares only as many drive
        /// bytes as the image has, so the rest of a larger drive is never checked.
        /// </summary>
        private async Task<bool> VerifyAsync(string drivePath, string imagePath, CancellationToken ct)
        {
            _logger.LogInfo("Verifying the written image...");
            byte[] expected = new byte[ChunkSize];
            byte[] actual = new byte[ChunkSize];
            long offset = 0;

            await using var image = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.Read, 0);
            await using var drive = new FileStream(drivePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 0);
            int read;
            while ((read = await image.ReadAtLeastAsync(expected, ChunkSize, false, ct)) > 0)
            {
                // A readBack below read means the drive ended before the image did, which counts
                // as a mismatch. A difference in the second 4 MiB chunk is reported as bytes
                // 4194304-8388607.
                int readBack = await drive.ReadAtLeastAsync(actual.AsMemory(0, read), read, false, ct);
                if (readBack < read || !expected.AsSpan(0, read).SequenceEqual(actual.AsSpan(0, read)))
                {
                    _logger.LogError($"Verification failed: {drivePath} differs from the image within bytes {offset}-{offset + read - 1}.");
                    return false;
                }
                offset += read;
            }

            return true;
        }

        /// <summary>
        /// Unmounts every mounted partition of the drive listed in /proc/mounts, deepest mount
        /// first. /dev/sdb matches /dev/sdb and /dev/sdb1; /dev/mmcblk0 matches /dev/mmcblk0p1.
        /// </summary>
        private async Task<bool> UnmountPartitionsAsync(string drivePath, CancellationToken ct)
        {
            if (!File.Exists("/proc/mounts"))
                return true;

            // Escaping keeps the path's characters literal; the optional group adds a partition
            // number, with or without p.
            var partition = new Regex("^" + Regex.Escape(drivePath) + @"(p?\d+)?$");
            // Each /proc/mounts line has the device first and the mount point second, separated by
            // spaces; a space inside a path is written as \040, which Regex.Unescape turns back
            // into a space. Lines are in mount order, so reversing them puts nested mounts ahead
            // of their parents.
            List<string> mountPoints = File.ReadAllLines("/proc/mounts")
                .Select(line => line.Split(' '))
                .Where(fields => fields.Length > 1 && partition.IsMatch(fields[0]))
                .Select(fields => Regex.Unescape(fields[1]))
                .Reverse()
                .ToList();

            foreach (string mountPoint in mountPoints)
            {
                _logger.LogInfo($"Unmounting {mountPoint}...");
                var startInfo = new ProcessStartInfo("umount", new[] { mountPoint }) { RedirectStandardError = true };
                using Process process = Process.Start(startInfo)!;
                // Stderr is read to the end before waiting for exit, so a full pipe cannot stall
                // the child; the text goes into the error message.
                string error = await process.StandardError.ReadToEndAsync(ct);
                await process.WaitForExitAsync(ct);
                if (process.ExitCode != 0)
                {
                    _logger.LogError($"Could not unmount {mountPoint}: {error.Trim()} (running as root may be required)");
                    return false;
                }
            }

            return true;
        }
    }
}
