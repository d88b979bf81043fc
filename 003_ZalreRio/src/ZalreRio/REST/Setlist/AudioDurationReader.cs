/*
 * Reads a track's duration in milliseconds from the file header without decoding any audio. Only
 * .flac files are parsed: an optional ID3v2 tag is skipped, then the fLaC marker and the
 * STREAMINFO block supply the sample rate and total sample count. Every failure, from a missing
 * file to a short read or an I/O exception, returns false with durationMs left at 0.
 */
using System;
using System.IO;

namespace ZalreRio.REST.Setlist
{
    internal static class AudioDurationReader
    {
        public static bool TryReadDurationMs(string filePath, out int durationMs)
        {
            durationMs = 0;
            if (string.IsNullOrEmpty(filePath)) return false;
            if (!File.Exists(filePath)) return false;

            string ext = Path.GetExtension(filePath);
            if (string.IsNullOrEmpty(ext)) return false;

            switch (ext.ToLowerInvariant())
            {
                case ".flac":
                    return TryReadFlac(filePath, out durationMs);
                default:
                    return false;
            }
        }

        private static bool TryReadFlac(string filePath, out int durationMs)
        {
            durationMs = 0;
            try
            {
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096))
                {
                    byte[] header = new byte[4];
                    if (fs.Read(header, 0, 4) != 4) return false;

                    // An ID3v2 header is 10 bytes, and its last four hold a syncsafe size using 7
                    // bits per byte. For example, size bytes 00 00 02 01 give (2 << 7) | 1 = 257,
                    // so the FLAC marker is read at offset 267.
                    if (header[0] == (byte)'I' && header[1] == (byte)'D' && header[2] == (byte)'3')
                    {
                        byte[] idRest = new byte[6];
                        if (fs.Read(idRest, 0, 6) != 6) return false;
                        int size = ((idRest[2] & 0x7F) << 21)
                                 | ((idRest[3] & 0x7F) << 14)
                                 | ((idRest[4] & 0x7F) << 7)
                                 | (idRest[5] & 0x7F);
                        fs.Position = 10 + size;
                        if (fs.Read(header, 0, 4) != 4) return false;
                    }

                    if (header[0] != (byte)'f' || header[1] != (byte)'L' ||
                        header[2] != (byte)'a' || header[3] != (byte)'C')
                        return false;

                    byte[] metaHdr = new byte[4];
                    if (fs.Read(metaHdr, 0, 4) != 4) return false;

                    // The first metadata block must be STREAMINFO (type 0, at least 18 bytes). Its
                    // top bit, the last-block flag, is masked off before the type check.
                    int blockType = metaHdr[0] & 0x7F;
                    int blockLength = (metaHdr[1] << 16) | (metaHdr[2] << 8) | metaHdr[3];

                    if (blockType != 0 || blockLength < 18) return false;

                    byte[] si = new byte[18];
                    if (fs.Read(si, 0, 18) != 18) return false;

                    // The sample rate is the 20 bits starting at byte 10. The total sample count
                    // is a 36-bit value built from the low nibble of byte 13 and bytes 14 to 17.
                    int sampleRate = (si[10] << 12) | (si[11] << 4) | ((si[12] & 0xF0) >> 4);
                    if (sampleRate <= 0) return false;

                    long totalSamples = ((long)(si[13] & 0x0F) << 32)
                                      | ((long)si[14] << 24)
                                      | ((long)si[15] << 16)
                                      | ((long)si[16] << 8)
                                      | si[17];

                    if (totalSamples <= 0) return false; // 0 = unknown (streaming FLAC)

                    // For example, 13,230,000 samples at 44,100 Hz give 300,000 ms. Results above
                    // int.MaxValue are rejected.
                    long ms = totalSamples * 1000L / sampleRate;
                    if (ms <= 0 || ms > int.MaxValue) return false;

                    durationMs = (int)ms;
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
