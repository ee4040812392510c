/*
 * Immutable record pairing Migration and Patrol counts with matching need values.
 */
namespace SolriVan;
public sealed record ZoneCount(int Migration, int Patrol,
    int MigrationNeed, int PatrolNeed);
