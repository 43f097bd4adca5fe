/*
 * Holds one pair's analysis result as an immutable value set only through object initializers; any
 * property left unset reads as false or null, the struct's defaults.
 */
using System.Collections.Generic;

namespace DalnoRel.Server.Ops;

/// <summary>The result of analysing one pair.</summary>
internal readonly struct PairOutcome
{
    public bool Intersects { get; init; }
    public bool Timeout { get; init; }
    public bool Failed { get; init; }
    public FailedConversion? FailedConversion { get; init; }
    public string? ContactType { get; init; }
    public double[]? RegionBbox { get; init; }
    public Dictionary<string, object?>? Enrichment { get; init; }
    public double? RawDistance { get; init; }
    public PairInput? FullyContained { get; init; }
}
