/*
 * Decodes meshopt-compressed vertex and index buffers into plain byte arrays, and rebuilds unit
 * normals from octahedral encoding. DecodeVertices reads the buffer one byte column at a time
 * through DecodeBytes, then undoes zigzag deltas against the previous vertex. DecodeIndices walks
 * a stream of one code byte per triangle, while a separate data cursor supplies extra bytes. Tri,
 * Push, PushVertex and ReadDelta all update one IndexState passed by ref, which holds the edge and
 * vertex fifos and the last explicit index. FilterOctahedral rewrites decoded normal data in
 * place.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace SolriVan;

/// <summary>
/// Decoders for meshopt-compressed vertex and index buffers, plus the octahedral normal filter.
/// </summary>
internal static class Meshopt
{
    public static byte[] DecodeVertices(byte[] src, int count, int stride)
    {
        // The high nibble must be 0xA and the version nibble 0; the data cursor starts just after
        // this byte.
        if ((src[0] & 0xF0) != 0xA0 || (src[0] & 0x0F) != 0) throw new InvalidDataException("meshopt vertex codec version");
        var dst = new byte[count * stride];
        var last = src.AsSpan(src.Length - stride).ToArray(); // the base values, the last stride bytes of the buffer
        // Division binds before the mask. Stride 12 gives 8192/12 = 682, which & ~0xF rounds down
        // to 672 and the cap cuts to 256; stride 48 gives 160.
        int vertexBlockSize = Math.Min(8192 / stride & ~0xF, 256); // kVertexBlockMaxSize
        var bitBuf = new byte[256];
        int data = 1;
        for (int block = 0; block < count; block += vertexBlockSize)
        {
            int blockCount = Math.Min(vertexBlockSize, count - block);
            // Rounds up to a multiple of 16 because DecodeBytes works in 16-byte groups. For
            // example, 100 vertices decode 112 bytes, and only the first 100 are used.
            int blockSize = blockCount + 0xF & ~0xF;
            for (int k = 0; k < stride; k++)
            {
                // Each byte position k of the stride is its own stream, and the returned offset is
                // where the next one starts, so the streams must be read in this order.
                data = DecodeBytes(src, data, bitBuf, blockSize);
                byte p = last[k];
                for (int i = 0; i < blockCount; i++)
                {
                    int d = bitBuf[i];
                    // Zigzag decode, then a wrap-around add: d = 3 gives -2 and d = 4 gives +2.
                    p = unchecked((byte)(p + (-(d & 1) ^ (d >> 1))));
                    dst[(block + i) * stride + k] = p;
                }
                // The running value carries into the next block, so a block cannot be decoded
                // without the ones before it.
                last[k] = p;
            }
        }
        return dst;
    }

    static int DecodeBytes(byte[] src, int p, byte[] buf, int size)
    {
        // The header packs two bits per 16-byte group, four groups per byte, lowest bits first, so
        // group 5 reads bits 2-3 of the second header byte. Mode 0 is all zeros, mode 3 is 16 raw
        // bytes, and modes 1 and 2 pack 2 or 4 bits per value.
        int groupCount = size / 16;
        int headerSize = (groupCount + 3) / 4;
        int sData = p + headerSize;
        for (int g = 0; g < groupCount; g++)
        {
            int header = (src[p + g / 4] >> ((g % 4) * 2)) & 3;
            int o = g * 16;
            if (header == 0) Array.Clear(buf, o, 16);
            else if (header == 3) { Array.Copy(src, sData, buf, o, 16); sData += 16; }
            else
            {
                int bits = header == 1 ? 2 : 4, per = 8 / bits, mask = (1 << bits) - 1;
                // Packed values take 4 or 8 bytes. A value equal to the mask (3 or 15) is an
                // escape, replaced by the next byte after the packed part, and the cursor ends
                // after the last such byte.
                int head = sData + 16 / per;
                for (int i = 0; i < 16; i++)
                {
                    // The first value of each byte sits in its top bits.
                    int v = src[sData + i / per] >> (8 - bits - i % per * bits) & mask;
                    buf[o + i] = v == mask ? src[head++] : (byte)v;
                }
                sData = head;
            }
        }
        return sData;
    }

    public static byte[] DecodeIndices(byte[] src, int count, int size)
    {
        var d = new IndexState { size = size, src = src };
        if ((d.src[0] & 0xF0) != 0xE0 || (d.src[0] & 0x0F) > 1) throw new InvalidDataException("meshopt index codec version");
        // Version 1 reserves fec 13 and 14 for the previous index minus or plus one; version 0
        // leaves them as fifo lookups.
        int fecMax = (d.src[0] & 0x0F) >= 1 ? 13 : 15;
        d.dst = new byte[count * d.size];
        d.edges = new uint[32]; d.verts = new uint[16];
        Array.Fill(d.edges, uint.MaxValue); Array.Fill(d.verts, uint.MaxValue);
        d.edgeAt = 0; d.vertAt = 0;
        // The last 16 bytes form a table that codes 0xF0 to 0xFD index by their low nibble.
        int code = 1, tail = d.src.Length - 16;
        d.data = 1 + count / 3; // the code stream is one byte per triangle
        uint next = 0; d.last = 0;
        for (int i = 0; i < count; i += 3)
        {
            int c = d.src[code++];
            if (c < 0xF0) // the edge fifo
            {
                int e = c >> 4;
                // Subtraction binds before & 15, so a negative offset wraps around the 16-entry
                // ring: edgeAt 0 with e 0 gives slot 15, the newest edge.
                int fe = d.edgeAt - 1 - e & 15;
                int fec = c & 15;
                uint a = d.edges[fe * 2], b = d.edges[fe * 2 + 1], v;
                if (fec < fecMax)
                {
                    // fec 0 mints the next new index and advances the vertex fifo; a reused vertex
                    // is written to the current slot without advancing.
                    v = fec != 0 ? d.verts[d.vertAt - 1 - fec & 15] : next++;
                    PushVertex(v, fec == 0, ref d);
                }
                else
                {
                    v = fec == 15 ? ReadDelta(ref d)
                        : (d.last += (uint)(fec - (fec ^ 3))); // last index -1 or +1
                    PushVertex(v, true, ref d);
                }
                Tri(i, a, b, v, ref d);
                // Order matters: (a, v) is pushed last, so it becomes the newest edge, at offset e
                // 0.
                Push(v, b, ref d);
                Push(a, v, ref d);
            }
            else if (c < 0xFE) // the vertex fifo
            {
                byte bb = d.src[tail + (c & 15)];
                int b0 = bb >> 4, b1 = bb & 15;
                uint n = next++;
                // Nibble 0 mints a new index; any other value counts back from the newest fifo
                // entry, with 1 being the newest.
                uint t0 = b0 != 0 ? d.verts[d.vertAt - b0 & 15] : next++;
                uint t1 = b1 != 0 ? d.verts[d.vertAt - b1 & 15] : next++;
                Tri(i, n, t0, t1, ref d);
                PushVertex(n, true, ref d); PushVertex(t0, b0 == 0, ref d); PushVertex(t1, b1 == 0, ref d);
                Push(t0, n, ref d); Push(t1, t0, ref d); Push(n, t1, ref d);
            }
            else // 0xFE and 0xFF: a full triangle, verts pulled from the fifo or minted
            {
                var s = d.src;
                byte sm = s[d.data++];
                int num = c == 0xFE ? 0 : 15, bx = sm >> 4, by = sm & 15;
                // A zero byte resets new-index numbering to 0 before any index of this triangle is
                // minted.
                if (sm == 0) next = 0;
                uint cc = num != 0 ? 0 : next++;
                uint u0 = bx != 0 ? d.verts[d.vertAt - bx & 15] : next++;
                uint u1 = by != 0 ? d.verts[d.vertAt - by & 15] : next++;
                // Explicit deltas are read for the first, second and third corner in that order,
                // each chaining on d.last, so this order must match the stream.
                if (num == 15) cc = ReadDelta(ref d);
                if (bx == 15) u0 = ReadDelta(ref d);
                if (by == 15) u1 = ReadDelta(ref d);
                Tri(i, cc, u0, u1, ref d);
                // Explicitly coded corners (15) advance the fifo like new ones.
                PushVertex(cc, true, ref d); PushVertex(u0, bx == 0 || bx == 15, ref d); PushVertex(u1, by == 0 || by == 15, ref d);
                Push(u0, cc, ref d); Push(u1, u0, ref d); Push(cc, u1, ref d);
            }
        }
        return d.dst;
    }

    public static void FilterOctahedral(byte[] data, int count, int stride)
    {
        bool wide = stride == 8; // snorm16 components, snorm8 otherwise
        double maxVal = wide ? 32767 : 127;
        for (int i = 0; i < count; i++)
        {
            int p = i * stride;
            double G(int k) => wide ? BitConverter.ToInt16(data, p + k * 2) : (sbyte)data[p + k];
            // The third component becomes w minus |x| minus |y|; a negative z marks the folded
            // lower half.
            double x = G(0), y = G(1), z = G(2) - Math.Abs(x) - Math.Abs(y);
            // Unfold the lower half of the octahedron.
            double t = Math.Min(z, 0);
            x += x >= 0 ? t : -t;
            y += y >= 0 ? t : -t;
            // For snorm8 input (64, 0, 0): z = -64 and t = -64, x becomes 0, and scaling by 127/64
            // gives (0, 0, -127). Only the first three components are rewritten.
            double s = maxVal / Math.Sqrt(x * x + y * y + z * z);
            foreach (var (k, v) in new[] { (0, x), (1, y), (2, z) })
            {
                if (wide) BitConverter.TryWriteBytes(data.AsSpan(p + k * 2), (short)Math.Round(v * s));
                else data[p + k] = unchecked((byte)(sbyte)Math.Round(v * s));
            }
        }
    }

    static void Tri(int i, uint a, uint b, uint c, ref IndexState d)
    {
        foreach (var (k, v) in new[] { (0, a), (1, b), (2, c) })
        {
            // Size 2 stores each index as 16 bits; any other size stores it as 32 bits.
            if (d.size == 2) BitConverter.TryWriteBytes(d.dst.AsSpan((i + k) * 2), (ushort)v);
            else BitConverter.TryWriteBytes(d.dst.AsSpan((i + k) * 4), v);
        }
    }

    static void Push(uint a, uint b, ref IndexState d) // the edge fifo
    { d.edges[d.edgeAt * 2] = a; d.edges[d.edgeAt * 2 + 1] = b; d.edgeAt = d.edgeAt + 1 & 15; }

    static void PushVertex(uint v, bool cond, ref IndexState d) // the vertex fifo, advanced only when cond holds
    { d.verts[d.vertAt] = v; if (cond) d.vertAt = d.vertAt + 1 & 15; }

    /// <summary>7 bits a byte, the eighth carrying on; the decoded value is a zigzag delta on the last index.</summary>
    static uint ReadDelta(ref IndexState d)
    {
        byte[] s = d.src;
        uint b = s[d.data++];
        if (b >= 128)
        {
            b &= 127;
            int sh = 7;
            // At most four more bytes follow the first.
            for (int i = 0; i < 4; sh += 7, i++) { uint m = s[d.data++]; b |= (m & 127) << sh; if (m < 128) break; }
        }
        // Zigzag: b = 3 gives 1 ^ 0xFFFFFFFF, which is -2. This is added to last with wrap-around,
        // and the sum also becomes the new last.
        return d.last += b >>> 1 ^ (uint)-(int)(b & 1);
    }

    /// <summary>
    /// size is the byte width of one output index. data is the cursor into the extra-byte stream
    /// that follows the per-triangle codes. last is the running base for explicit deltas.
    /// </summary>
    struct IndexState
    {
        public int size;
        public byte[] dst;
        public uint[] edges;
        public int edgeAt;
        public uint[] verts;
        public int vertAt;
        public byte[] src;
        public int data;
        public uint last;
    }
}
