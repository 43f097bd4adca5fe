namespace DalnoRel.Server.Ops;

/// <summary>
/// Diagnostic UI-thread asserter. Use it to verify callers are on the
/// Rhino UI thread.
///
/// The <see cref="_rhinoLoaded"/> flag is computed once at static
/// initialization. <see cref="Rhino.RhinoApp"/> is only referenced inside
/// <see cref="InvokeRequired"/>, which is <c>[MethodImpl(NoInlining)]</c>
/// so the JIT cannot fold the branch before loading that type. Without
/// this, calling Assert in a non-Rhino host (e.g. Tests) would fail with
/// <see cref="System.TypeLoadException"/> on first reference to RhinoApp.
/// </summary>
internal static class UiThreadGuard
{
    /// <summary>
    /// Cached once per process, so a RhinoCommon assembly loaded after this class initializes is
    /// never seen and Assert stays a no-op for the process lifetime.
    /// </summary>
    private static readonly bool _rhinoLoaded = IsRhinoCommonLoaded();

    internal static void Assert(string boundary)
    {
        // Outside a Rhino host the check is skipped entirely, so Assert never throws there.
        if (!_rhinoLoaded) return;
        if (InvokeRequired())
        {
            throw new InvalidOperationException(
                $"{boundary} must run on the Rhino UI thread");
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool InvokeRequired() => Rhino.RhinoApp.InvokeRequired;

    private static bool IsRhinoCommonLoaded()
    {
        foreach (System.Reflection.Assembly a
            in AppDomain.CurrentDomain.GetAssemblies())
        {
            // Matches the simple assembly name exactly and case-sensitively; the version and
            // public key are ignored.
            if (string.Equals(a.GetName().Name, "RhinoCommon",
                              StringComparison.Ordinal))
                return true;
        }
        return false;
    }
}
