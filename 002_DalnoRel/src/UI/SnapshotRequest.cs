namespace DalnoRel.UI;

/// <summary>
/// A queued viewport-snapshot request: the index of the turn to label and the
/// trigger that fired it.
/// </summary>
public readonly record struct SnapshotRequest(int TurnIndex, SnapshotTrigger Trigger);
