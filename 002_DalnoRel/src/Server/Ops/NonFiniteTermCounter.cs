/*
 * Sends each value through WireNumeric.FiniteOr with fallback 0.0, counting present non-finite
 * ones so Report can pass the tally to the drop-warning helper.
 */
namespace DalnoRel.Server.Ops;

internal sealed class NonFiniteTermCounter
{
    internal int Count { get; private set; }

    internal double FiniteOr(double? raw)
    {
        if (raw.HasValue && !double.IsFinite(raw.Value)) Count++;
        return WireNumeric.FiniteOr(raw, 0.0);
    }

    internal void Report(string op, Action<PluginLogEvent>? warn)
        => MassPropertyDropWarnings.NonFiniteTermsDropped(op, Count, warn);
}
