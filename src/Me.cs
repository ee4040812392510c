/*
 * Immutable record of one character's name, Cls, gender, X/Y/Z position and stats, plus optional
 * party, Look and ZoneCount data; Deposit defaults to -1.
 */
using System.Collections.Generic;

namespace SolriVan;
public sealed record Me(string Name, string Cls, string Gender,
    double X, double Y, double Z, double Health, double Stamina,
    double Hunger, double Thirst, double Growth, double? Cam,
    string Prime, bool PrimeOk, int Deposit = -1,
    IReadOnlyList<PartyMember>? Party = null,
    Look? Look = null, ZoneCount? Zones = null);
