/*
 * Walks a bootloader EEPROM image as a chain of 8-byte-aligned sections and reads or rewrites the
 * payload of one named file section. Each section starts with an 8-byte big-endian header holding
 * a magic word and a length. Parse checks the image size and builds the section list, and FindFile
 * picks the named file plus the offset of the next real section after it. ReadBootConfig slices
 * the payload out, while WithBootConfig copies the image and lets UpdateFile rewrite the file in
 * the copy, filling the gap up to the next section with a padding section and 0xff bytes.
 * MakeSignature only hashes the whole image.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace cydetra.Helpers
{
    /// <summary>
    /// Reader/writer for banked EEPROM images.
    ///
    /// The boot configuration ("bootconf.txt") lives in that image as a small named file entry rather
    /// than on the rootfs, so the backup/restore flow reads and rewrites it here.
    /// </summary>
    public static class EepromImage
    {
        /// <summary>
        /// Parse throws for any image whose length is not exactly one of these two sizes, before
        /// reading a single header.
        /// </summary>
        private static readonly int[] ValidImageSizes = { 512 * 1024, 2 * 1024 * 1024 };

        private const uint MAGIC = 0x55aaf00f;      // banked EEPROM section magic
        private const uint PAD_MAGIC = 0x55aafeef;  // padding section magic
        /// <summary>
        /// Masking clears bits 4 to 11, so MAGIC, PAD_MAGIC and FILE_MAGIC all reduce to MAGIC and
        /// pass the check in Parse.
        /// </summary>
        private const uint MAGIC_MASK = 0xfffff00f; // section magic mask
        private const uint FILE_MAGIC = 0x55aaf11f; // file header magic
        /// <summary>
        /// The 8-byte section header plus the 12-byte name; readers add 4 more bytes on top of this
        /// to reach the file data.
        /// </summary>
        private const int FILE_HDR_LEN = 20;
        private const int FILENAME_LEN = 12;
        private const int ERASE_ALIGN_SIZE = 4096;
        private const int READ_ONLY_SIZE = 64 * 1024;     // read-only section, first 64 KB
        /// <summary>
        /// With READ_ONLY_SIZE this bounds the window UpdateFile searches: sections starting at
        /// 65536 up to, but not including, 65536 + 1011712 = 1077248.
        /// </summary>
        private const int PARTITION_SIZE = 1011712;
        /// <summary>
        /// 4076 plus FILE_HDR_LEN is 4096, one ERASE_ALIGN_SIZE block; WithBootConfig rejects
        /// longer encoded text before the image is copied.
        /// </summary>
        private const int MAX_FILE_SIZE = 4076;

        public const string BootConfFileName = "bootconf.txt";

        /// <summary>
        /// Reads bootconf.txt from the image. Returns null when the section is missing.
        /// </summary>
        public static string? ReadBootConfig(byte[] image)
        {
            // Searches the whole image rather than the partition window UpdateFile uses, so the
            // first bootconf.txt found anywhere is read.
            var (offset, length, _, _) = FindFile(Parse(image), image.Length, BootConfFileName);
            if (offset < 0)
                return null;

            // Data sits 24 bytes past the section start, and the length field counts the 12-byte
            // name and 4 more bytes: a section of length 116 yields 100 bytes starting at offset +
            // 24.
            int start = offset + 4 + FILE_HDR_LEN;
            int fileLen = length - FILENAME_LEN - 4;
            // A length of 16 or less, or data running past the image end, is reported as a missing
            // file instead of throwing.
            if (fileLen <= 0 || start + fileLen > image.Length)
                return null;

            return Encoding.UTF8.GetString(image, start, fileLen);
        }

        /// <summary>
        /// Returns a clone of the image with bootconf.txt set to configText, padded out to the next section.
        /// </summary>
        public static byte[] WithBootConfig(byte[] image, string configText)
        {
            var src = Encoding.UTF8.GetBytes(configText);
            if (src.Length > MAX_FILE_SIZE)
                throw new InvalidOperationException(
                    $"Bootloader config is too large ({src.Length} bytes). The maximum is {MAX_FILE_SIZE} bytes.");

            // UpdateFile mutates only the clone, so the caller's array is unchanged even when it
            // throws.
            var updated = (byte[])image.Clone();
            UpdateFile(updated, BootConfFileName, src);
            return updated;
        }

        /// <summary>
        /// Text to store beside the backup: "sha256(image)\nts: timestamp\n", so a backup can be
        /// traced back to its exact contents.
        /// </summary>
        public static string MakeSignature(byte[] image, DateTimeOffset? timestamp = null)
        {
            // Lower-case hex of the 32-byte digest, 64 characters, over the image bytes exactly as
            // passed.
            var sha256 = Convert.ToHexString(SHA256.HashData(image)).ToLowerInvariant();
            // Without a timestamp the current UTC time is used, as whole seconds since the Unix
            // epoch.
            var unixTime = (timestamp ?? DateTimeOffset.UtcNow).ToUnixTimeSeconds();
            return sha256 + "\nts: " + unixTime + "\n";
        }

        /// <summary>
        /// Filename is empty for every section but FILE_MAGIC ones; Length is the raw header value
        /// and excludes the 8 header bytes.
        /// </summary>
        private sealed record Section(uint Magic, int Offset, int Length, string Filename);

        private static List<Section> Parse(byte[] image)
        {
            if (Array.IndexOf(ValidImageSizes, image.Length) < 0)
                throw new InvalidOperationException(
                    $"Unexpected EEPROM image size {image.Length} bytes (expected 512 KB or 2 MB).");

            var sections = new List<Section>();
            // Each section moves offset past its 8-byte header and length, then the increment
            // rounds up to a multiple of 8: offset 0 with length 13 gives 21, which becomes 24.
            for (int offset = 0; offset + 8 <= image.Length; offset = (offset + 7) & ~0x7)
            {
                uint type = ReadU32BE(image, offset);
                int length = (int)ReadU32BE(image, offset + 4);
                // An all-zero or all-0xff word ends the chain; nothing after it is inspected.
                if (type is 0 or 0xffffffff)
                    break;

                if ((type & MAGIC_MASK) != MAGIC)
                    throw new InvalidOperationException(
                        $"EEPROM image is corrupted (bad section magic 0x{type:x8} at offset {offset}).");

                string filename = "";
                if (type == FILE_MAGIC)
                {
                    // The name field is a fixed 12 bytes with NUL padding removed; bootconf.txt is
                    // exactly 12 characters and fills it.
                    filename = Encoding.UTF8.GetString(image, offset + 8, FILENAME_LEN).Replace("\0", "");
                }

                sections.Add(new Section(type, offset, length, filename));
                offset += 8 + length;
            }

            return sections;
        }

        // Returns offset/length of the named file section plus the offset of the next non-padding
        // section (or the end of the last erase-align block), used to size an update in place.
        private static (int offset, int length, bool isLast, int nextOffset) FindFile(
            List<Section> sections, int imageSize, string filename,
            int? partitionStart = null, int? partitionEnd = null)
        {
            int offset = -1, length = -1;
            bool isLast = false;
            // With no later section the update may run up to the start of the last 4096-byte
            // block, or to partitionEnd if that is lower.
            int nextOffset = imageSize - ERASE_ALIGN_SIZE;
            if (partitionEnd is not null)
                nextOffset = Math.Min(nextOffset, partitionEnd.Value);

            int i = 0;
            for (; i < sections.Count; i++)
            {
                var section = sections[i];
                // The bounds only filter the search; the forward scan for the next section below
                // ignores them.
                if (partitionStart is not null && section.Offset < partitionStart)
                    continue;
                if (partitionEnd is not null && section.Offset >= partitionEnd)
                    continue;

                if (section.Magic == FILE_MAGIC && section.Filename == filename)
                {
                    // Tells UpdateFile not to write a padding header after the file.
                    isLast = i == sections.Count - 1;
                    offset = section.Offset;
                    length = section.Length;
                    break;
                }
            }

            // With no match, i ends at Count (or 0 on an empty list), is set to the last index,
            // and the increment below starts the scan past the end, so nextOffset keeps its
            // default.
            if (i >= sections.Count)
                i = sections.Count - 1;

            i++;
            while (i < sections.Count)
            {
                // Padding sections after the file count as free space, so the file may grow over
                // them.
                if (sections[i].Magic == PAD_MAGIC)
                {
                    i++;
                    continue;
                }

                nextOffset = sections[i].Offset;
                break;
            }

            return (offset, length, isLast, nextOffset);
        }

        private static void UpdateFile(byte[] image, string dstFilename, byte[] src)
        {
            var sections = Parse(image);
            // Only sections from 64 KB through one PARTITION_SIZE are searched, so a copy of the
            // file in the read-only first 64 KB is never the target.
            var (dstOffset, _, dstIsLast, nextOffset) =
                FindFile(sections, image.Length, dstFilename, READ_ONLY_SIZE, READ_ONLY_SIZE + PARTITION_SIZE);
            // The data starts 4 + FILE_HDR_LEN bytes past the section, as in ReadBootConfig.
            int updateLen = src.Length + 4 + FILE_HDR_LEN;

            if (dstOffset < 0)
                throw new InvalidOperationException("Update target " + dstFilename + " not found in EEPROM image.");
            // All three checks run before any byte is written, so a failed update leaves the clone
            // unchanged.
            if (dstOffset + updateLen > image.Length - ERASE_ALIGN_SIZE)
                throw new InvalidOperationException(
                    $"No space available for {dstFilename} ({updateLen} bytes).");
            if (dstOffset + updateLen > nextOffset)
                throw new InvalidOperationException(
                    $"Update of {updateLen} bytes is larger than the section size {nextOffset - dstOffset}.");

            // The inverse of the length rule in ReadBootConfig: 100 bytes of data give a length
            // field of 116.
            int sectionLen = src.Length + FILENAME_LEN + 4;
            WriteU32BE(image, dstOffset + 4, (uint)sectionLen);
            Buffer.BlockCopy(src, 0, image, dstOffset + 4 + FILE_HDR_LEN, src.Length);

            int offset = dstOffset + 4 + FILE_HDR_LEN + src.Length;
            // Parse expects the next header on an 8-byte boundary: data ending at 65660 gets four
            // 0xff bytes up to 65664.
            while (offset % 8 != 0)
                image[offset++] = 0xff;

            // The rest of the gap becomes a padding section whose length excludes its own header,
            // so Parse steps straight to the next real section; offset 65664 with nextOffset 69632
            // gives a length of 3960. After the last section, or with under 8 bytes left, the gap
            // is only set to 0xff.
            int padSize = nextOffset - offset;
            if (padSize >= 8 && !dstIsLast)
            {
                padSize -= 8;
                WriteU32BE(image, offset, PAD_MAGIC);
                offset += 4;
                WriteU32BE(image, offset, (uint)padSize);
                offset += 4;
            }

            for (int i = 0; i < padSize; i++)
                image[offset + i] = 0xff;
        }

        /// <summary>
        /// Big-endian: bytes 55 AA F0 0F read as 0x55aaf00f.
        /// </summary>
        private static uint ReadU32BE(byte[] b, int o) =>
            ((uint)b[o] << 24) | ((uint)b[o + 1] << 16) | ((uint)b[o + 2] << 8) | b[o + 3];

        private static void WriteU32BE(byte[] b, int o, uint v)
        {
            b[o] = (byte)(v >> 24);
            b[o + 1] = (byte)(v >> 16);
            b[o + 2] = (byte)(v >> 8);
            b[o + 3] = (byte)v;
        }
    }
}
