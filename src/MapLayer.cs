/*
 * Describes one map filter entry: its key, name, group, glyph and colour; flags for default
 * visibility, zones, labels, live and nearby data; plus lists of points and named polygon zones
 * that are filled in after construction.
 */
using System.Windows.Media;

namespace SolriVan;

/// <summary>
/// One filter entry on the map, holding its points and zones.
/// </summary>
public sealed class MapLayer
{
    public required string Key { get; init; }
    public required string Name { get; init; }
    public required string Group { get; init; }
    public required string Glyph { get; init; }
    public required Color Color { get; init; }
    public bool DefaultOn { get; init; }
    public bool IsZone { get; init; }
    public bool IsLabel { get; init; }
    public bool IsLive { get; init; }
    public bool IsNear { get; init; }
    public string? Note { get; init; }
    public List<MapPoint> Points { get; } = new();
    public List<(string Name, System.Windows.Point[] Poly)> Zones { get; } = new();
}
