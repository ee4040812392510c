using System.Windows;

namespace SolriVan;

/// <summary>Latest live player state handed to the map layers.</summary>
public sealed class LiveState
{
    public bool Have;
    public string Name = "", Cls = "";
    /// <summary>
    /// -1 means no deposit, matching the default LiveFeed parses.
    /// </summary>
    public int Deposit = -1;
    public double Lat, Lng, Rot;
    public bool HasFacing, Moving;
    public double Growth;
    public string? Prime;
    public bool PrimeOk;
    public ZoneCount? Zones;
}
