using System.IO;

namespace SolriVan.Tests;

/// Meshopt's decoders (what Glb runs on EXT_meshopt_compression views) against streams this
/// test encodes itself with the encoder below.
public class MeshoptTests
{
    /// A vertex stream whose byte columns need every group mode: constant (all-zero deltas), a slow
    /// ramp (2-bit), a ramp with jumps (escaped bytes), noise (raw bytes).
    static byte[] Vertices(int count, int stride)
    {
        var v = new byte[count * stride];
        var rnd = new Random(7);
        for (int i = 0; i < count; i++)
            for (int k = 0; k < stride; k++)
                v[i * stride + k] = (k % 4) switch
                {
                    0 => (byte)(i + k),
                    1 => 7,
                    2 => (byte)rnd.Next(256),
                    _ => (byte)(i * 3 + (i % 10 == 0 ? 90 : 0)),
                };
        return v;
    }

    [Theory]
    [InlineData(300, 12)] // block size capped at 256: the second, partial block goes on from the first
    [InlineData(200, 64)] // block size 128 from the 8 KiB rule
    public void Vertex_buffer_decodes_to_what_was_encoded(int count, int stride)
    {
        var v = Vertices(count, stride);
        Assert.Equal(v, Meshopt.DecodeVertices(MeshoptEncode.Vertices(v, count, stride), count, stride));
    }

    /// A grid (edge fifo), a strip going off to far indices (free indices, last +1 / -1), scattered
    /// triangles with large indices (multi-byte deltas) and finally 0,1,2 (a reset in codec 1).
    static uint[] Mesh(uint max)
    {
        var t = new List<uint>();
        uint o = 0;
        foreach (uint W in new uint[] { 5, 8 }) // vertex fifo hits near and far back
        {
            for (uint y = 0; y < 4; y++)
                for (uint x = 0; x < W - 1; x++)
                {
                    uint a = o + y * W + x, b = a + 1, c = a + W, d = c + 1;
                    t.AddRange(new[] { a, c, b, b, c, d });
                }
            o += 5 * W;
        }
        var order = new Dictionary<uint, uint>(); // renumbered by first use, as mesh optimisers leave it
        for (int i = 0; i < t.Count; i++) t[i] = order.TryGetValue(t[i], out var n) ? n : order[t[i]] = (uint)order.Count;
        foreach (var (start, step) in new[] { (max - 40, 1), (max - 200, -1) }) // fans around vertex 1
        {
            uint cur = start;
            t.AddRange(new[] { 0u, 1u, cur });
            for (int i = 0; i < 3; i++) { uint n = (uint)(cur + step); t.AddRange(new[] { cur, 1u, n }); cur = n; }
        }
        var rnd = new Random(3);
        for (int i = 0; i < 20; i++) t.AddRange(new[] { (uint)rnd.Next(100), (uint)rnd.Next((int)max), (uint)rnd.Next((int)max) });
        t.AddRange(new[] { 0u, 1u, 2u });
        return t.ToArray();
    }

    static uint[] Canon(uint[] t) // each triangle rotated to start at its smallest index
    {
        var r = new uint[t.Length];
        for (int i = 0; i < t.Length; i += 3)
        {
            int s = t[i] <= t[i + 1] && t[i] <= t[i + 2] ? 0 : t[i + 1] <= t[i + 2] ? 1 : 2;
            for (int k = 0; k < 3; k++) r[i + k] = t[i + (s + k) % 3];
        }
        return r;
    }

    [Theory]
    [InlineData(1, 2)] // codec 1, 16-bit indices: fec 13/14 mean last-1 / last+1
    [InlineData(0, 4)] // codec 0, 32-bit indices: fec 13/14 are vertex fifo slots
    public void Index_buffer_decodes_to_the_same_triangles(int version, int size)
    {
        var tris = Mesh(size == 2 ? 65000u : 300000u);
        var bytes = Meshopt.DecodeIndices(MeshoptEncode.Indices(tris, version), tris.Length, size);
        var got = Enumerable.Range(0, tris.Length)
            .Select(i => size == 2 ? BitConverter.ToUInt16(bytes, i * 2) : BitConverter.ToUInt32(bytes, i * 4)).ToArray();
        Assert.Equal(Canon(tris), Canon(got));
    }

    [Theory]
    [InlineData(4)] // snorm8
    [InlineData(8)] // snorm16
    public void Octahedral_normals_come_back_as_unit_vectors(int stride)
    {
        var normals = new (double x, double y, double z)[] { (0, 0, 1), (0, 0, -1), (0.6, -0.8, 0), (-0.48, 0.6, -0.64), (0.36, 0.48, 0.8), (-1, 0, 0) };
        var raw = MeshoptEncode.Octahedral(normals, stride);
        // As Glb does it: decode the view, then run the filter over it.
        var data = Meshopt.DecodeVertices(MeshoptEncode.Vertices(raw, normals.Length, stride), normals.Length, stride);
        Meshopt.FilterOctahedral(data, normals.Length, stride);
        double max = stride == 8 ? 32767 : 127;
        for (int i = 0; i < normals.Length; i++)
        {
            double G(int k) => (stride == 8 ? BitConverter.ToInt16(data, i * stride + k * 2) : (sbyte)data[i * stride + k]) / max;
            var (x, y, z) = normals[i];
            Assert.True(Math.Abs(G(0) - x) + Math.Abs(G(1) - y) + Math.Abs(G(2) - z) < 4 / max, $"normal {i}: {G(0)} {G(1)} {G(2)}");
            Assert.Equal(0, stride == 8 ? BitConverter.ToInt16(data, i * 8 + 6) : data[i * 4 + 3]); // w untouched
        }
    }

    [Theory]
    [InlineData(true, 0xA1)]  // vertex codec version 1
    [InlineData(true, 0xE0)]  // an index stream
    [InlineData(false, 0xE2)] // index codec version 2
    [InlineData(false, 0xA0)] // a vertex stream
    public void Unknown_header_is_refused(bool vertex, byte header)
    {
        var src = new byte[64];
        src[0] = header;
        Assert.Throws<InvalidDataException>(() => vertex ? Meshopt.DecodeVertices(src, 3, 4) : Meshopt.DecodeIndices(src, 3, 2));
    }
}

/// Test-side encoders for vertex codec 0, index codecs 0 and 1 and the octahedral filter, written
/// from the stream formats (group modes, fifos, aux table) that the decoders read.
static class MeshoptEncode
{
    public static byte[] Vertices(byte[] v, int count, int stride)
    {
        var o = new List<byte> { 0xA0 };
        int block = Math.Min(8192 / stride & ~15, 256);
        var last = v[..stride]; // the first vertex is the starting base
        for (int b0 = 0; b0 < count; b0 += block)
        {
            int n = Math.Min(block, count - b0);
            for (int k = 0; k < stride; k++)
            {
                var deltas = new byte[(n + 15) & ~15];
                for (int i = 0; i < n; i++)
                {
                    byte c = v[(b0 + i) * stride + k];
                    int d = (sbyte)(byte)(c - last[k]);
                    deltas[i] = (byte)((d << 1) ^ (d >> 7)); // zigzag
                    last[k] = c;
                }
                Groups(o, deltas);
            }
        }
        o.AddRange(new byte[Math.Max(0, 32 - stride)]); // tail: padding, then the base vertex
        o.AddRange(v[..stride]);
        return o.ToArray();
    }

    static void Groups(List<byte> o, byte[] buf)
    {
        int groups = buf.Length / 16, head = o.Count;
        o.AddRange(new byte[(groups + 3) / 4]);
        for (int g = 0; g < groups; g++)
        {
            var s = buf.Skip(g * 16).Take(16).ToArray();
            int Cost(int bits) => 2 * bits + s.Count(x => x >= (1 << bits) - 1);
            int mode = s.All(x => x == 0) ? 0 : Cost(2) <= Cost(4) && Cost(2) < 16 ? 1 : Cost(4) < 16 ? 2 : 3;
            o[head + g / 4] |= (byte)(mode << (g % 4 * 2));
            if (mode == 3) o.AddRange(s);
            if (mode is 1 or 2)
            {
                int bits = mode * 2, per = 8 / bits, mask = (1 << bits) - 1;
                for (int i = 0; i < 16; i += per)
                {
                    int b = 0;
                    for (int j = 0; j < per; j++) b = b << bits | Math.Min(s[i + j], mask);
                    o.Add((byte)b);
                }
                o.AddRange(s.Where(x => x >= mask));
            }
        }
    }

    // The aux table travels in the stream; this one differs from any built-in table on purpose.
    static readonly byte[] Aux = { 0x00, 0x01, 0x10, 0x11, 0x02, 0x20, 0x12, 0x21, 0x22, 0x13, 0x31, 0x03, 0x30, 0x23, 0, 0 };

    public static byte[] Indices(uint[] idx, int version)
    {
        var edges = new (uint, uint)[16];
        var verts = new uint[16];
        Array.Fill(edges, (uint.MaxValue, uint.MaxValue));
        Array.Fill(verts, uint.MaxValue);
        int edgeAt = 0, vertAt = 0, fecMax = version >= 1 ? 13 : 15;
        uint next = 0, last = 0;
        var codes = new List<byte>();
        var data = new List<byte>();
        void PushE(uint a, uint b) { edges[edgeAt] = (a, b); edgeAt = edgeAt + 1 & 15; }
        void PushV(uint v) { verts[vertAt] = v; vertAt = vertAt + 1 & 15; }
        int Fifo(uint v) { for (int i = 0; i < 16; i++) if (verts[vertAt - 1 - i & 15] == v) return i; return -1; }
        void Delta(uint v)
        {
            int d = (int)(v - last);
            uint z = (uint)(d << 1 ^ d >> 31);
            do { data.Add((byte)(z & 127 | (z > 127 ? 128u : 0))); z >>= 7; } while (z != 0);
            last = v;
        }

        for (int i = 0; i < idx.Length; i += 3)
        {
            int fe = -1, rot = 0;
            for (int e = 0; e < 15 && fe < 0; e++)
            {
                var (e0, e1) = edges[edgeAt - 1 - e & 15];
                for (int r = 0; r < 3; r++)
                    if (e0 == idx[i + r] && e1 == idx[i + (r + 1) % 3]) { fe = e; rot = r; break; }
            }
            if (fe < 0)
                rot = idx[i + 1] == next ? 1 : idx[i + 2] == next ? 2 : 0;
            uint a = idx[i + rot], b = idx[i + (rot + 1) % 3], c = idx[i + (rot + 2) % 3];

            if (fe >= 0)
            {
                int fc = Fifo(c);
                int fec = fc >= 1 && fc < fecMax ? fc : c == next ? 0 : 15;
                if (fec == 0) next++;
                if (fec == 15 && version >= 1 && c + 1 == last) { fec = 13; last = c; }
                if (fec == 15 && version >= 1 && c == last + 1) { fec = 14; last = c; }
                codes.Add((byte)(fe << 4 | fec));
                if (fec == 15) Delta(c);
                if (fec == 0 || fec >= fecMax) PushV(c);
                PushE(c, b); PushE(a, c);
                continue;
            }

            bool reset = version >= 1 && a == 0 && b == 1 && c == 2 && next > 0;
            if (reset) { next = 0; Array.Fill(verts, uint.MaxValue); }
            int fb = Fifo(b), fcc = Fifo(c);
            int fea = a == next ? 0 : 15;
            if (fea == 0) next++;
            int feb = fb >= 0 && fb < 14 ? fb + 1 : b == next ? 0 : 15;
            if (feb == 0) next++;
            int fec2 = fcc >= 0 && fcc < 14 ? fcc + 1 : c == next ? 0 : 15;
            if (fec2 == 0) next++;
            byte aux = (byte)(feb << 4 | fec2);
            int at = Array.IndexOf(Aux, aux);
            if (fea == 0 && at is >= 0 and < 14 && !reset) codes.Add((byte)(0xF0 | at));
            else { codes.Add((byte)(0xFE | (fea == 15 ? 1 : 0))); data.Add(aux); }
            if (fea == 15) Delta(a);
            if (feb == 15) Delta(b);
            if (fec2 == 15) Delta(c);
            PushV(a);
            if (feb is 0 or 15) PushV(b);
            if (fec2 is 0 or 15) PushV(c);
            PushE(b, a); PushE(c, b); PushE(a, c);
        }
        return new[] { (byte)(0xE0 | version) }.Concat(codes).Concat(data).Concat(Aux).ToArray();
    }

    /// Unit normals to octahedral x, y with z holding 1.0 at the same scale, w zero.
    public static byte[] Octahedral((double x, double y, double z)[] n, int stride)
    {
        int max = stride == 8 ? 32767 : 127;
        var o = new byte[n.Length * stride];
        for (int i = 0; i < n.Length; i++)
        {
            var (x, y, z) = n[i];
            double l = Math.Abs(x) + Math.Abs(y) + Math.Abs(z), u = x / l, v = y / l;
            if (z < 0) (u, v) = ((1 - Math.Abs(v)) * (u >= 0 ? 1 : -1), (1 - Math.Abs(u)) * (v >= 0 ? 1 : -1));
            var c = new[] { (int)Math.Round(u * max), (int)Math.Round(v * max), max };
            for (int k = 0; k < 3; k++)
                if (stride == 8) BitConverter.TryWriteBytes(o.AsSpan(i * 8 + k * 2), (short)c[k]);
                else o[i * 4 + k] = (byte)(sbyte)c[k];
        }
        return o;
    }
}
