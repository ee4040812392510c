/*
 * Reads a .glb stream into a frozen WPF mesh plus the raw first UV set. LoadBody parses the JSON
 * chunk, then pulls POSITION, optional NORMAL, indices and optional TEXCOORD_0 through the
 * Accessor helper. Accessor fetches each buffer view through ReadBufferView once, with a per-load
 * cache, and converts every component to double. Positions are then recentred and scaled, and
 * texture coordinates are synthesised from position and normal. The stream must be seekable,
 * because every buffer view is read by absolute position.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows.Media.Media3D;

namespace SolriVan;

/// <summary>Loads the first primitive of the first mesh in a .glb into a <see
/// cref="MeshGeometry3D"/>, recentred on its bounding box and scaled so its
/// longest extent is 2. Buffer views may be plain or
/// EXT_meshopt_compression-wrapped.</summary>
internal static class Glb
{
    public static (MeshGeometry3D Mesh, double[] Uv) LoadBody(Stream f)
    {
        var r = new BinaryReader(f);
        // The first four bytes must be the glb magic; the version and total length that follow are
        // skipped unchecked.
        if (r.ReadUInt32() != 0x46546C67) throw new InvalidDataException("not a .glb");
        r.ReadUInt64();                                         // version, total length
        var jsonLength = r.ReadInt32(); r.ReadUInt32();         // json chunk
        using var json = JsonDocument.Parse(r.ReadBytes(jsonLength));
        var root = json.RootElement;
        // Buffer offsets count from the start of the BIN chunk data: a 12-byte file header, an
        // 8-byte JSON chunk header, the JSON, then an 8-byte BIN header. For jsonLength 1000 this
        // gives 1028.
        var bin = 12 + 8 + jsonLength + 8;                      // glb bin chunk header

        var accessors = root.GetProperty("accessors");
        var views = root.GetProperty("bufferViews");
        var primitive = root.GetProperty("meshes")[0].GetProperty("primitives")[0];
        var attributes = primitive.GetProperty("attributes");

        // Decoded buffer views with their byte strides, by index.
        var viewCache = new Dictionary<int, (byte[] Data, int Stride)>();

        (byte[] Data, int Stride) View(int i)
        {
            // Several accessors can share one view, so each view is read or decoded only once per
            // load.
            if (viewCache.TryGetValue(i, out var cached)) return cached;
            return viewCache[i] = ReadBufferView(f, bin, views[i]);
        }

        double[] Accessor(int i, out int comps)
        {
            var a = accessors[i];
            comps = a.GetProperty("type").GetString() switch
            {
                "SCALAR" => 1, "VEC2" => 2, "VEC3" => 3, _ => 4,
            };
            var count = a.GetProperty("count").GetInt32();
            var ct = a.GetProperty("componentType").GetInt32();
            var normalized = a.TryGetProperty("normalized", out var n) && n.GetBoolean();
            // Byte widths follow the glTF componentType codes: 5120/5121 are 1 byte, 5122/5123 are
            // 2, and 5125/5126 are 4.
            var width = ct is 5120 or 5121 ? 1 : ct is 5122 or 5123 ? 2 : 4;
            var (data, stride) = View(a.GetProperty("bufferView").GetInt32());
            // A stride of 0 means tightly packed, so a float VEC3 steps 12 bytes per element.
            if (stride == 0) stride = width * comps;
            var offset = a.GetPropertyOrDefault("byteOffset");
            var values = new double[count * comps];
            for (var v = 0; v < count; v++)
                for (var c = 0; c < comps; c++)
                {
                    var p = offset + v * stride + c * width;
                    values[v * comps + c] = ct switch
                    {
                        5120 => normalized ? Math.Max(unchecked((sbyte)data[p]) / 127.0, -1) : unchecked((sbyte)data[p]),
                        5121 => normalized ? data[p] / 255.0 : data[p],
                        5122 => normalized ? Math.Max(BitConverter.ToInt16(data, p) / 32767.0, -1) : BitConverter.ToInt16(data, p),
                        5123 => normalized ? BitConverter.ToUInt16(data, p) / 65535.0 : BitConverter.ToUInt16(data, p),
                        5125 => BitConverter.ToUInt32(data, p),
                        _ => BitConverter.ToSingle(data, p), // 5126
                    };
                }
            return values;
        }

        var pos = Accessor(attributes.GetProperty("POSITION").GetInt32(), out _);
        var nrm = attributes.TryGetProperty("NORMAL", out var norm) ? Accessor(norm.GetInt32(), out _) : null;
        var idx = Accessor(primitive.GetProperty("indices").GetInt32(), out _);
        // The raw TEXCOORD_0 pairs (u, v); null where the file has none, which the view checks.
        var uv = attributes.TryGetProperty("TEXCOORD_0", out var tex) ? Accessor(tex.GetInt32(), out _) : null;

        var n = pos.Length / 3;
        var min = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
        var max = new[] { double.MinValue, double.MinValue, double.MinValue };
        for (var i = 0; i < pos.Length; i++)
        {
            min[i % 3] = Math.Min(min[i % 3], pos[i]);
            max[i % 3] = Math.Max(max[i % 3], pos[i]);
        }
        // Every axis shares one factor, so proportions are kept. For a 4 × 1 × 2 box the factor is
        // 0.5 and the longest side becomes 2.
        var scale = 2.0 / Math.Max(max[0] - min[0], Math.Max(max[1] - min[1], max[2] - min[2]));

        var mesh = new MeshGeometry3D();
        for (var v = 0; v < n; v++)
        {
            mesh.Positions.Add(new Point3D(
                (pos[v * 3] - (min[0] + max[0]) / 2) * scale,
                (pos[v * 3 + 1] - (min[1] + max[1]) / 2) * scale,
                (pos[v * 3 + 2] - (min[2] + max[2]) / 2) * scale));
            // The texture's V follows how far the normal faces up; without normals it sits mid-band.
            var y = nrm is null ? 0.0 : nrm[v * 3 + 1] / Math.Max(1e-6,
                Math.Sqrt(nrm[v * 3] * nrm[v * 3] + nrm[v * 3 + 1] * nrm[v * 3 + 1]
                    + nrm[v * 3 + 2] * nrm[v * 3 + 2]));
            if (nrm is not null) mesh.Normals.Add(new Vector3D(nrm[v * 3], nrm[v * 3 + 1], nrm[v * 3 + 2]));
            // U is the vertex's fraction of the Z extent, so the texture runs 0 to 1 along the
            // body's Z axis.
            mesh.TextureCoordinates.Add(new System.Windows.Point(
                (pos[v * 3 + 2] - min[2]) / (max[2] - min[2]), (1 - y) / 2));
        }
        foreach (var i in idx)
        {
            // Indices arrive as doubles from Accessor; any index that points past the vertex list
            // rejects the whole file.
            if (i >= n) throw new InvalidDataException("index out of range");
            mesh.TriangleIndices.Add((int)i);
        }
        mesh.Freeze();
        return (mesh, uv!);
    }

    private static int GetPropertyOrDefault(this JsonElement e, string name)
        => e.TryGetProperty(name, out var v) ? v.GetInt32() : 0;

    private static byte[] Read(Stream f, long offset, int length)
    {
        var b = new byte[length];
        // Reading seeks to an absolute position, so it depends on the stream allowing Position to
        // be set.
        f.Position = offset;
        // ReadExactly throws if the stream ends before length bytes.
        f.ReadExactly(b);
        return b;
    }

    private static (byte[] Data, int Stride) ReadBufferView(Stream f, int bin, JsonElement v)
    {
        // A compressed view takes its offset, length, count and stride from the extension, and the
        // view's own byteOffset is not used.
        if (v.TryGetProperty("extensions", out var ext) &&
            ext.TryGetProperty("EXT_meshopt_compression", out var m))
        {
            var count = m.GetProperty("count").GetInt32();
            var stride = m.GetProperty("byteStride").GetInt32();
            var input = Read(f, bin + m.GetPropertyOrDefault("byteOffset"),
                             m.GetProperty("byteLength").GetInt32());
            var mode = m.GetProperty("mode").GetString();
            var data = mode switch
            {
                "ATTRIBUTES" => Meshopt.DecodeVertices(input, count, stride),
                "TRIANGLES"  => Meshopt.DecodeIndices(input, count, stride),
                _ => throw new InvalidDataException("meshopt mode " + mode),
            };
            // The OCTAHEDRAL filter runs on the already decoded bytes, in place.
            if (m.TryGetProperty("filter", out var filter) && filter.GetString() == "OCTAHEDRAL")
                Meshopt.FilterOctahedral(data, count, stride);
            return (data, stride);
        }
        // Plain views keep their declared byteStride, or 0 when none is given. Accessor turns that
        // 0 into the packed element size.
        var s = v.TryGetProperty("byteStride", out var bs) ? bs.GetInt32() : 0;
        return (Read(f, bin + v.GetPropertyOrDefault("byteOffset"),
                     v.GetProperty("byteLength").GetInt32()), s);
    }
}
