/*
 * Carries an op index and its bounds array, which defaults to empty.
 */
namespace DalnoRel.Server.Ops;

public class OpNearbyContext
{
    public int OpIndex { get; init; }
    public double[] Bounds { get; init; } = Array.Empty<double>();
}
