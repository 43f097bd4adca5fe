using System.Collections.Concurrent;
using Rhino;

namespace DalnoRel.Server;

/// <summary>
/// Live plugin undo records, keyed by the undo record serial number Rhino hands out, holding
/// the label and step number to emit when that record is undone. Entries leave via TryRemove.
/// </summary>
internal sealed class UndoRecordSet
{
    private readonly ConcurrentDictionary<uint, (string Label, int? StepNumber)> _records = new();

    /// <summary>
    /// Adding an existing serial overwrites its label and step.
    /// </summary>
    public void Add(uint serialNumber, string label, int? stepNumber) => _records[serialNumber] = (label, stepNumber);

    public bool TryRemove(uint serialNumber, out (string Label, int? StepNumber) record) => _records.TryRemove(serialNumber, out record);

    /// <summary>Records still on the stack at serial numbers >= anchorSerial (i.e. not yet undone).</summary>
    public int CountFrom(uint anchorSerial)
    {
        var count = 0;
        // The scan is linear over a concurrent snapshot, so entries added or removed during it may
        // or may not be counted.
        foreach (var serial in _records.Keys)
            if (serial >= anchorSerial) count++;
        return count;
    }
}
