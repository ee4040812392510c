/*
 * Immutable party member entry with X/Y position, health, leader flag and Avatar.
 */
namespace SolriVan;
public sealed record PartyMember(string Name, string Cls, double X, double Y,
    double Health, bool Leader, Look? Look = null, string Avatar = "");
