// Stand-in for the SsdpCore library (no registry serves it): the DNS wire format as mDNS uses it.
// The Cast speaker stand-in compiles this file too.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace SsdpCore
{
    internal sealed class DnsRecord
    {
        public string Name;
        public ushort Type;
        public string Target;                        // PTR name, SRV host
        public ushort Port;                          // SRV
        public IPAddress Address;                    // A, AAAA
        public List<string> Texts = new List<string>(); // TXT
    }

    // One DNS message: names are read with compression and written without it.
    internal sealed class DnsPacket
    {
        public const ushort A = 1, Ptr = 12, Txt = 16, Aaaa = 28, Srv = 33, Any = 255;
        public ushort Id;
        public bool IsResponse;
        public readonly List<KeyValuePair<string, ushort>> Questions = new List<KeyValuePair<string, ushort>>();
        public readonly List<DnsRecord> Records = new List<DnsRecord>();

        public static DnsPacket Parse(byte[] b)
        {
            var p = new DnsPacket { Id = U16(b, 0), IsResponse = (b[2] & 0x80) != 0 };
            int i = 12, qd = U16(b, 4), rr = U16(b, 6) + U16(b, 8) + U16(b, 10);
            for (int q = 0; q < qd; q++)
            {
                string name = ReadName(b, ref i);
                p.Questions.Add(new KeyValuePair<string, ushort>(name, U16(b, i)));
                i += 4;
            }
            for (int n = 0; n < rr; n++)
            {
                var r = new DnsRecord { Name = ReadName(b, ref i), Type = U16(b, i) };
                int len = U16(b, i + 8), at = i + 10, end = at + len;
                if (end > b.Length) throw new InvalidDataException("DNS record runs past the packet");
                if (r.Type == Ptr) r.Target = ReadName(b, ref at);
                else if (r.Type == Srv) { r.Port = U16(b, at + 4); at += 6; r.Target = ReadName(b, ref at); }
                else if (r.Type == A && len == 4 || r.Type == Aaaa && len == 16) { var a = new byte[len]; Array.Copy(b, at, a, 0, len); r.Address = new IPAddress(a); }
                else if (r.Type == Txt)
                    for (int t = at; t < end; t += 1 + b[t])
                        if (b[t] > 0) r.Texts.Add(Encoding.UTF8.GetString(b, t + 1, Math.Min(b[t], end - t - 1)));
                p.Records.Add(r);
                i = end;
            }
            return p;
        }

        public byte[] ToBytes()
        {
            var s = new MemoryStream();
            Put(s, Id); Put(s, (ushort)(IsResponse ? 0x8400 : 0));
            Put(s, (ushort)Questions.Count); Put(s, (ushort)Records.Count); Put(s, 0); Put(s, 0);
            foreach (var q in Questions) { Name(s, q.Key); Put(s, q.Value); Put(s, 1); }
            foreach (var r in Records)
            {
                var d = new MemoryStream();
                if (r.Type == Ptr) Name(d, r.Target);
                else if (r.Type == Srv) { Put(d, 0); Put(d, 0); Put(d, r.Port); Name(d, r.Target); }
                else if (r.Type == A || r.Type == Aaaa) { var a = r.Address.GetAddressBytes(); d.Write(a, 0, a.Length); }
                else if (r.Type == Txt)
                    foreach (var t in r.Texts) { var tb = Encoding.UTF8.GetBytes(t); d.WriteByte((byte)tb.Length); d.Write(tb, 0, tb.Length); }
                Name(s, r.Name); Put(s, r.Type); Put(s, 1);
                Put(s, 0); Put(s, 120);                   // TTL: 120 s
                Put(s, (ushort)d.Length); d.WriteTo(s);
            }
            return s.ToArray();
        }

        static ushort U16(byte[] b, int i)
        {
            if (i + 2 > b.Length) throw new InvalidDataException("DNS packet is truncated");
            return (ushort)(b[i] << 8 | b[i + 1]);
        }

        static void Put(Stream s, ushort v) { s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }

        static void Name(Stream s, string name)
        {
            foreach (var label in name.TrimEnd('.').Split('.'))
            {
                var b = Encoding.UTF8.GetBytes(label);
                s.WriteByte((byte)b.Length); s.Write(b, 0, b.Length);
            }
            s.WriteByte(0);
        }

        static string ReadName(byte[] b, ref int i)
        {
            var labels = new List<string>();
            int at = i, jumps = 0;
            bool jumped = false;
            while (true)
            {
                if (at >= b.Length) throw new InvalidDataException("DNS name runs past the packet");
                int len = b[at];
                if (len == 0) { at++; break; }
                if ((len & 0xC0) == 0xC0)
                {
                    if (++jumps > 32) throw new InvalidDataException("DNS name pointers loop");
                    int to = (len & 0x3F) << 8 | U16(b, at) & 0xFF;
                    if (!jumped) i = at + 2;
                    jumped = true;
                    at = to;
                    continue;
                }
                if (at + 1 + len > b.Length) throw new InvalidDataException("DNS label runs past the packet");
                labels.Add(Encoding.UTF8.GetString(b, at + 1, len));
                at += 1 + len;
            }
            if (!jumped) i = at;
            return string.Join(".", labels);
        }
    }
}
