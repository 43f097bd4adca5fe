/*
 * Holds per-object values that Assemble copies field for field into one objects entry.
 */
namespace DalnoRel.Server.Ops;

public sealed record ReferenceObjectSnapshot(
    string Id,
    string Name,
    string Type,
    string LayerId,
    string LayerPath,
    bool Visible,
    bool Locked,
    bool IsBlockInstance,
    string BlockDefinitionName);
