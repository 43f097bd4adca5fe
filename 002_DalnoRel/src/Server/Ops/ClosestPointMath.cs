namespace DalnoRel.Server.Ops;

/// <summary>
/// Pure arithmetic seam for helpers that return coordinates the host serializes via
/// <c>.ToString()</c> (round-trip-safe <c>"R"</c> form): non-finite values would leak
/// <c>"∞"</c>/<c>"NaN"</c> into the server response.
/// </summary>
internal static class ClosestPointMath
{
    internal static double SafeDistance(
        double ax,
        double ay,
        double az,
        double bx,
        double by,
        double bz)
    {
        var dx = ax - bx;
        var dy = ay - by;
        var dz = az - bz;
        var distance = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        // Non-finite results, for example from coordinates near double.MaxValue whose squares
        // overflow, become 0.0 so the serialized distance stays numeric.
        return double.IsFinite(distance) ? distance : 0.0;
    }
}
