/*
 * Bundles a summary dictionary with the visible-object count, nearby candidate and kept counts,
 * and a nearby-degraded flag.
 */
namespace DalnoRel.Server.Ops;

internal readonly struct SceneSummaryComposition
{
    public Dictionary<string, object> Summary { get; init; }
    public int VisibleObjectCount { get; init; }
    public bool NearbyDegraded { get; init; }
    public int NearbyCandidateCount { get; init; }
    public int NearbyKeptCount { get; init; }
}
