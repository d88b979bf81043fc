using System;
using System.IO;
using System.Text;

namespace PRIVIVIK.Cast
{
    /// <summary>
    /// One CastMessage envelope.
    /// </summary>
    public sealed class CastMessage
    {
        public string SourceId { get; set; }
        public string DestinationId { get; set; }
        public string Namespace { get; set; }
        public string PayloadUtf8 { get; set; }
    }

    /// <summary>
    /// The receiver's own codec for the CastMessage envelope.
    /// 
    /// The envelope is six string-or-varint fields, so it's small enough to own
    /// rather than borrowing.  Frames larger than 64 KiB are refused:
    /// accepting an arbitrary length is how a gigabyte allocation gets
    /// requested from a hostile peer.
    /// </summary>
    public static class CastMessageCodec
    {
        /// <summary>The protocol's documented ceiling, enforced both ways.</summary>
        public const int MaxFrameBytes = 64 * 1024;

        /// <summary>Complete one encoded message before writing so oversized text never reaches the channel.</summary>
        public static byte[] Frame(CastMessage m)
        {
            // Prefixes a 4-byte big-endian body length. Example: a 300-byte body gets 00 00 01 2C.
            var body = Encode(m);
            var frame = new byte[body.Length + 4];
            frame[0] = (byte)(body.Length >> 24);
            frame[1] = (byte)(body.Length >> 16);
            frame[2] = (byte)(body.Length >> 8);
            frame[3] = (byte)body.Length;
            Array.Copy(body, 0, frame, 4, body.Length);
            return frame;
        }

        public static byte[] Encode(CastMessage m)
        {
            using var s = new MemoryStream();
            // A tag is (field << 3) | wire type. Field 1 with varint wire type is 0x08.
            Varint(s, (1 << 3) | 0); Varint(s, 0);              // protocol = 0 (CASTV2_1_0)
            Str(s, 2, m.SourceId);
            Str(s, 3, m.DestinationId);
            Str(s, 4, m.Namespace);
            Varint(s, (5 << 3) | 0); Varint(s, 0);              // payload_type = STRING
            Str(s, 6, m.PayloadUtf8);
            // The limit counts the 4-byte length prefix, so the body itself may be at most
            // MaxFrameBytes - 4.
            var frameLength = s.Length + 4;
            if (frameLength > MaxFrameBytes) throw new InvalidOperationException(
                "the Cast message is " + frameLength + " bytes; the limit is " + MaxFrameBytes);
            return s.ToArray();
        }

        /// <summary>
        /// Pull complete frames off the front of a buffer, leaving any partial
        /// frame behind for the next read.
        /// </summary>
        public static bool TryReadFrame(ref byte[] buffer, ref int length, out CastMessage message)
        {
            message = null;
            if (length < 4) return false;
            // Big-endian length. A set high bit in buffer[0] makes len negative, which the next
            // check rejects.
            var len = (buffer[0] << 24) | (buffer[1] << 16) | (buffer[2] << 8) | buffer[3];
            if (len < 0 || len > MaxFrameBytes)
                throw new InvalidOperationException("Cast frame length " + len + " is not plausible");
            // A partial frame returns false and leaves buffer and length untouched for the next
            // read.
            if (length < 4 + len) return false;
            var body = new byte[len];
            Array.Copy(buffer, 4, body, 0, len);
            // Remaining bytes shift to the front in place. The array is never resized, so callers
            // keep appending after length.
            Array.Copy(buffer, 4 + len, buffer, 0, length - 4 - len);
            length -= 4 + len;
            message = Decode(body);
            return true;
        }

        public static CastMessage Decode(byte[] body)
        {
            var m = new CastMessage();
            int i = 0;
            while (i < body.Length)
            {
                var tag = ReadVarint(body, ref i);
                int field = (int)(tag >> 3), wire = (int)(tag & 7);
                // Unknown field numbers with wire type 0 or 2 are skipped. Any other wire type
                // throws.
                if (wire == 0)
                {
                    var v = ReadVarint(body, ref i);
                    // Field 5 is payload_type. Any nonzero value marks a binary payload.
                    if (field == 5 && v != 0) throw new InvalidOperationException("binary Cast payloads are not supported");
                }
                else if (wire == 2)
                {
                    int n = (int)ReadVarint(body, ref i);
                    // A huge length varint can cast to a negative int, so n < 0 is checked along
                    // with the remaining bytes.
                    if (n < 0 || n > body.Length - i) throw new InvalidOperationException("Cast field runs past the frame");
                    var v = Encoding.UTF8.GetString(body, i, n);
                    i += n;
                    switch (field)
                    {
                        case 2: m.SourceId = v; break;
                        case 3: m.DestinationId = v; break;
                        case 4: m.Namespace = v; break;
                        case 6: m.PayloadUtf8 = v; break;
                        case 7: throw new InvalidOperationException("binary Cast payloads are not supported");
                    }
                }
                else throw new InvalidOperationException("unsupported protobuf wire type " + wire);
            }
            return m;
        }

        // ---- wire primitives.  Write methods have no failure path. ----

        static void Varint(Stream s, ulong v)
        {
            // Seven bits per byte, low group first, with the high bit marking continuation.
            // Example: 300 encodes as AC 02.
            while (v >= 0x80) { s.WriteByte((byte)(v | 0x80)); v >>= 7; }
            s.WriteByte((byte)v);
        }

        static void Str(Stream s, int field, string value)
        {
            // Null is written as an empty string, so decoding returns "" rather than null.
            var b = Encoding.UTF8.GetBytes(value ?? "");
            Varint(s, (ulong)((field << 3) | 2));
            Varint(s, (ulong)b.Length);
            s.Write(b, 0, b.Length);
        }

        static ulong ReadVarint(byte[] b, ref int i)
        {
            ulong result = 0;
            int shift = 0;
            byte c;
            do
            {
                if (i >= b.Length) throw new InvalidOperationException("truncated varint");
                c = b[i++];
                result |= (ulong)(c & 0x7F) << shift;
                shift += 7;
            } while ((c & 0x80) != 0);
            return result;
        }
    }
}
