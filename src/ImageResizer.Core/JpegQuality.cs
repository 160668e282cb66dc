/*
 * Estimates the quality a JPEG file was saved with, from its bytes alone. FindLuminanceTable walks
 * the marker segments before the first scan to the first quantization table with ID 0, and
 * ReadLuminanceTable decodes it. Estimate compares each entry with a base table to recover the
 * scale. Null means no usable table was found.
 */
using System;
using System.Collections.Generic;

namespace ImageResizer.Core
{
    public static class JpegQuality
    {
        private static readonly int[] LuminanceBaseTable =
        {
            16, 11, 10, 16, 24, 40, 51, 61,
            12, 12, 14, 19, 26, 58, 60, 55,
            14, 13, 16, 24, 40, 57, 69, 56,
            14, 17, 22, 29, 51, 87, 80, 62,
            18, 22, 37, 56, 68, 109, 103, 77,
            24, 35, 55, 64, 81, 104, 113, 92,
            49, 64, 78, 87, 103, 121, 120, 101,
            72, 92, 95, 98, 112, 100, 103, 99,
        };

        /// <summary>
        /// Quantization tables are stored in zig-zag order; this maps each stored position to its
        /// row-major index in the base table.
        /// </summary>
        private static readonly int[] ZigZagToNatural =
        {
             0,  1,  8, 16,  9,  2,  3, 10,
            17, 24, 32, 25, 18, 11,  4,  5,
            12, 19, 26, 33, 40, 48, 41, 34,
            27, 20, 13,  6,  7, 14, 21, 28,
            35, 42, 49, 56, 57, 50, 43, 36,
            29, 22, 15, 23, 30, 37, 44, 51,
            58, 59, 52, 45, 38, 31, 39, 46,
            53, 60, 61, 54, 47, 55, 62, 63,
        };

        public static int? Estimate(byte[] fileBytes)
        {
            var table = FindLuminanceTable(fileBytes);
            if (table == null) return null;

            // Entries above 255 imply a 16-bit table, whose clamp ceiling is 65535 rather than
            // 255.
            var precisionMaximum = 255;
            foreach (var value in table)
            {
                if (value > 255) { precisionMaximum = 65535; break; }
            }

            var scales = new List<double>(64);
            for (var i = 0; i < 64; i++)
            {
                var value = table[i];
                // Entries at the floor of 1 or at the ceiling were clamped and no longer show the
                // scale, so they are skipped. Each remaining entry gives a percent scale: stored 8
                // against base 16 gives (800 - 50) / 16 = 46.875.
                if (value <= 1 || value >= precisionMaximum) continue;
                scales.Add(((100.0 * value) - 50.0) / LuminanceBaseTable[ZigZagToNatural[i]]);
            }

            // A table clamped to 1 throughout is what quality 100 writes.
            if (scales.Count == 0) return Array.TrueForAll(table, value => value == 1) ? 100 : (int?)null;
            scales.Sort();
            var median = scales[scales.Count / 2];
            if (median <= 0) return null;

            // Scales above 100 map back through 5000 / scale, others through (200 - scale) / 2; a
            // median of 46.875 gives 76.56, which rounds to 77.
            var quality = (int)Math.Round(median > 100 ? 5000.0 / median : (200.0 - median) / 2.0);
            if (quality < 1) return 1;
            if (quality > 100) return 100;
            return quality;
        }

        private static int[] FindLuminanceTable(byte[] bytes)
        {
            if (bytes == null || bytes.Length < 4 || bytes[0] != 0xFF || bytes[1] != 0xD8) return null;

            var i = 2;
            while (i + 3 < bytes.Length)
            {
                if (bytes[i] != 0xFF) { i++; continue; }
                var marker = bytes[i + 1];
                // These markers have no length field, so only their two bytes are skipped; SOS or
                // EOI ends the search, and tables after the first scan are never examined.
                if (marker == 0xFF || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD8)) { i += 2; continue; }
                if (marker == 0xDA || marker == 0xD9) return null;

                // The big-endian length counts its own two bytes, so the next marker sits at i + 2
                // + length.
                var segmentLength = (bytes[i + 2] << 8) | bytes[i + 3];
                if (segmentLength < 2 || i + 2 + segmentLength > bytes.Length) return null;

                if (marker == 0xDB)
                {
                    var table = ReadLuminanceTable(bytes, i + 4, i + 2 + segmentLength);
                    if (table != null) return table;
                }
                i += 2 + segmentLength;
            }
            return null;
        }

        private static int[] ReadLuminanceTable(byte[] bytes, int start, int end)
        {
            var position = start;
            while (position < end)
            {
                // Each table starts with one byte: precision in the high nibble, where 0 means
                // 8-bit entries and anything else 16-bit big-endian, and the table ID in the low
                // nibble.
                var precision = bytes[position] >> 4;
                var tableId = bytes[position] & 0x0F;
                position++;
                var valueSize = precision == 0 ? 64 : 128;
                if (position + valueSize > end) return null;

                if (tableId == 0)
                {
                    var table = new int[64];
                    for (var i = 0; i < 64; i++)
                    {
                        table[i] = precision == 0
                            ? bytes[position + i]
                            : (bytes[position + (2 * i)] << 8) | bytes[position + (2 * i) + 1];
                    }
                    return table;
                }
                position += valueSize;
            }
            return null;
        }
    }
}
