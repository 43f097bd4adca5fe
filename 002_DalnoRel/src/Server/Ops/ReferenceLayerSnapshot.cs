/*
 * Holds per-layer values that Assemble copies into one layers entry.
 */
namespace DalnoRel.Server.Ops;

public sealed record ReferenceLayerSnapshot(
    string LayerId,
    string LayerPath,
    string Name,
    string ColorHex,
    bool Visible,
    bool Locked,
    bool IsCurrent,
    int LayerIndex);
