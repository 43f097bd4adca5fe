/*
 * Hollows out a single closed Brep solid to a given wall thickness and replaces it in the document
 * with the result. ValidateTarget checks the request and duplicates the geometry. Execute then
 * picks a strategy chain: open_face top tries CreateShell with the top face removed, then a
 * box-cut boolean difference; any other value tries three ways to build a sealed solid with an
 * internal void. FirstValidResult runs the chain in order and keeps the first output that
 * IsValidShellResult accepts. CommitResults deletes the original, adds the results with its copied
 * attributes and rebinds the short ref.
 */
using DalnoRel.Server.Models;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

namespace DalnoRel.Server.Ops;

public class ShellOp : IOp
{
    public string Name => "shell";

    public OpResult Execute(Rhino.RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
    {
        // Bad input surfaces as an ArgumentException from ValidateTarget rather than as a returned
        // OpResult.
        var target = ValidateTarget(doc, args, refs);
        List<string> attempts = [];
        string strategy;
        Brep[]? results;
        if (target.OpenTop)
        {
            (results, strategy) = FirstValidResult(
                target,
                attempts,
                ("create_shell",
                    () => ShellViaCreateShell(target.Brep, target.Thickness, target.Tolerance)),
                ("boolean_fallback",
                    () => ShellViaBoolean(target.Brep, target.Thickness, target.Tolerance)));
        }
        else
        {
            (results, strategy) = FirstValidResult(
                target,
                attempts,
                ("sealed_union",
                    () => ShellViaSealedUnion(target.Brep, target.Thickness, target.Tolerance)),
                ("sealed_append",
                    () => ShellViaSealedAppend(target.Brep, target.Thickness, target.Tolerance)),
                ("sealed_bbox_append",
                    () => ShellViaSealedBboxAppend(target.Brep, target.Thickness, target.Tolerance)));
        }

        // results is null only when every strategy returned nothing or was rejected. The attempts
        // list then reads, for example, "create_shell=null; boolean_fallback=count=1 [solid=False
        // faces=9]".
        if (results == null)
            return new OpResult
            {
                Ok = false,
                Error = new ErrorInfo
                {
                    Code = "SHELL_FAILED",
                    Message = $"Shell failed for all strategies. " +
                              $"faces={target.Brep.Faces.Count}, " +
                              $"thickness={target.Thickness}, " +
                              $"tolerance={target.Tolerance}, " +
                              $"attempts: {string.Join("; ", attempts)}. " +
                              "For curved/organic geometry, consider offsetting profile curves and lofting an inner surface instead."
                }
            };

        return CommitResults(doc, refs, target, results, strategy);
    }

    /// <summary>
    /// Strategies are passed as delegates, so a later one runs only when every earlier one has
    /// failed. Each failure appends name=null for missing or empty output, or the name plus
    /// DescribeResults for rejected output. Returns (null, "none") when all fail.
    /// </summary>
    private static (Brep[]? Results, string Strategy) FirstValidResult(
        ShellTarget target,
        List<string> attempts,
        params (string Name, Func<Brep[]?> Build)[] strategies)
    {
        foreach (var (strategyName, build) in strategies)
        {
            var results = build();
            if (results == null || results.Length == 0) { attempts.Add($"{strategyName}=null"); continue; }
            if (IsValidShellResult(results, target.Brep.Faces.Count, target.OpenTop))
                return (results, strategyName);
            attempts.Add($"{strategyName}={DescribeResults(results)}");
        }
        return (null, "none");
    }

    private static string DescribeResults(Brep[] results)
    {
        List<string> parts = [];
        foreach (var r in results)
            parts.Add(r == null ? "null" : $"[solid={r.IsSolid} faces={r.Faces.Count}]");
        return $"count={results.Length} {string.Join(" ", parts)}";
    }

    /// <summary>
    /// Requires exactly one target id, a positive thickness and a BrepObject whose geometry is a
    /// closed solid. open_face defaults to top, and any other accepted value selects the sealed
    /// chain. The strategies work on a duplicate of the brep rather than the document object, using
    /// the document's absolute model tolerance.
    /// </summary>
    private static ShellTarget ValidateTarget(Rhino.RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
    {
        var targetIds = ArgHelper.ResolveTarget(args, refs);
        if (targetIds.Count != 1)
            throw new ArgumentException("shell requires exactly one target solid");

        double thickness = ArgHelper.GetDouble(args, "thickness");
        if (thickness <= 0)
            throw new ArgumentException("thickness must be positive");

        string openFace = ArgHelper.GetOptionalEnum(args, "open_face", OpArgEnums.OpenFace, "top");
        bool openTop = openFace == "top";

        var rhinoObj = doc.Objects.FindId(targetIds[0]);
        if (rhinoObj == null)
            throw new ArgumentException($"Object {targetIds[0]} not found");

        if (rhinoObj is not BrepObject obj)
            throw new ArgumentException($"Object {targetIds[0]} is {rhinoObj.ObjectType}, expected a Brep (solid). Shell only works on closed solids.");

        if (!obj.BrepGeometry.IsSolid)
            throw new ArgumentException($"Object {targetIds[0]} is not a closed solid. Shell only works on closed solids.");

        var brep = obj.BrepGeometry.DuplicateBrep();
        double tolerance = doc.ModelAbsoluteTolerance;
        return new ShellTarget(targetIds, obj, brep, thickness, openTop, tolerance);
    }

    private sealed record ShellTarget(
        List<Guid> TargetIds,
        BrepObject Obj,
        Brep Brep,
        double Thickness,
        bool OpenTop,
        double Tolerance);

    private static OpResult CommitResults(
        Rhino.RhinoDoc doc,
        RefStore refs,
        ShellTarget target,
        Brep[] results,
        string strategy)
    {
        var targetId = target.TargetIds[0];
        // Duplicate attributes BEFORE delete; FindId returns a stale
        // attributes handle after Delete.
        var preservedAttrs = target.Obj.Attributes.Duplicate();
        // Clearing ObjectId keeps the copied attributes from carrying the deleted object's id onto
        // the new objects.
        preservedAttrs.ObjectId = Guid.Empty;

        // The original is removed before any result is added; the response lists it in
        // ConsumedIds.
        doc.Objects.Delete(targetId, true);

        var createdIds = new List<Guid>();
        var createdIdStrings = new List<string>();
        var resultInfo = new List<Dictionary<string, object?>>();

        // Every result brep gets the same preserved attributes and is reported with the name of
        // the strategy that produced the whole set.
        foreach (var resultBrep in results)
        {
            var newId = doc.Objects.AddBrep(resultBrep, preservedAttrs);
            if (newId == Guid.Empty)
                return new OpResult { Ok = false, Error = new ErrorInfo { Code = "ADD_FAILED", Message = "Failed to add shell result to document" } };

            createdIds.Add(newId);
            createdIdStrings.Add(newId.ToString());
            resultInfo.Add(new Dictionary<string, object?>
            {
                ["id"] = newId.ToString(),
                ["is_solid"] = resultBrep.IsSolid,
                ["face_count"] = resultBrep.Faces.Count,
                ["strategy"] = strategy
            });
        }

        // Single-result shell: bind the rebuilt solid to the same short ref.
        // Multi-result shells (rare) just remove the old binding; downstream
        // tools need to resolve each new ref explicitly via the returned
        // created_ids list.
        if (createdIds.Count == 1)
            refs.ReplaceId(targetId, createdIds[0]);
        else
            refs.RemoveIds(target.TargetIds);

        return new OpResult
        {
            Ok = true,
            CreatedIds = createdIdStrings,
            ConsumedIds = [targetId.ToString()],
            Data = new Dictionary<string, object?> { ["results"] = resultInfo }
        };
    }

    /// <summary>
    /// This is the primary open-top strategy: the face with the highest centroid is removed and
    /// CreateShell offsets the remaining faces by thickness. A missing top face or any exception
    /// yields null, so the chain moves on.
    /// </summary>
    private static Brep[]? ShellViaCreateShell(Brep brep, double thickness, double tolerance)
    {
        try
        {
            int topFaceIndex = FindTopFaceIndex(brep);
            if (topFaceIndex < 0) return null;
            return Brep.CreateShell(brep, new[] { topFaceIndex }, thickness, tolerance);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Builds an open-top shell first. It then builds a one-sided solid slab from the top face
    /// offset by -thickness with CreateFromOffsetFace, and unions the two so the slab fills the
    /// opening left by the removed face. The slab is disposed in finally whether or not the union
    /// succeeds.
    /// </summary>
    private static Brep[]? ShellViaSealedUnion(Brep brep, double thickness, double tolerance)
    {
        try
        {
            int topFaceIndex = FindTopFaceIndex(brep);
            if (topFaceIndex < 0) return null;
            var openShell = Brep.CreateShell(brep, new[] { topFaceIndex }, thickness, tolerance);
            if (openShell == null || openShell.Length != 1 || openShell[0] == null || !openShell[0].IsValid)
                return null;

            Brep? wellPrism = Brep.CreateFromOffsetFace(brep.Faces[topFaceIndex], -thickness, tolerance, false, true);
            try
            {
                if (wellPrism == null || !wellPrism.IsValid) return null;
                return Brep.CreateBooleanUnion(new[] { openShell[0], wellPrism }, tolerance);
            }
            finally
            {
                wellPrism?.Dispose();
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Offsets the whole solid by -thickness as a non-solid offset. It needs exactly one piece
    /// back, and AppendVoidShell then requires that piece to be a valid closed solid.
    /// </summary>
    private static Brep[]? ShellViaSealedAppend(Brep brep, double thickness, double tolerance)
    {
        try
        {
            var inner = Brep.CreateOffsetBrep(
                brep,
                -thickness,
                solid: false,
                extend: false,
                tolerance,
                out _,
                out _);

            if (inner == null || inner.Length != 1 || inner[0] == null) return null;
            return AppendVoidShell(brep, inner[0]);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Approximates the cavity with an axis-aligned box inset by thickness on all six sides of the
    /// tight bounding box. For example, a bounding box of 0..10 on every axis with thickness 2
    /// gives an inner box of 2..8. If any extent is 4 or less (thickness at least half of it), the
    /// inset collapses and null is returned.
    /// </summary>
    private static Brep[]? ShellViaSealedBboxAppend(Brep brep, double thickness, double tolerance)
    {
        var bb = brep.GetBoundingBox(true);
        double margin = thickness;
        var cutMin = new Point3d(bb.Min.X + margin, bb.Min.Y + margin, bb.Min.Z + margin);
        var cutMax = new Point3d(bb.Max.X - margin, bb.Max.Y - margin, bb.Max.Z - margin);
        if (cutMin.X >= cutMax.X || cutMin.Y >= cutMax.Y || cutMin.Z >= cutMax.Z) return null;

        var innerBox = new Box(Plane.WorldXY,
            new Interval(cutMin.X, cutMax.X),
            new Interval(cutMin.Y, cutMax.Y),
            new Interval(cutMin.Z, cutMax.Z));
        var innerBrep = Brep.CreateFromBox(innerBox);
        try
        {
            if (innerBrep == null) return null;
            try
            {
                return AppendVoidShell(brep, innerBrep);
            }
            catch
            {
                return null;
            }
        }
        finally
        {
            // AppendVoidShell flips innerBrep in place, which does not matter here because it is a
            // temporary disposed right after.
            innerBrep?.Dispose();
        }
    }

    /// <summary>
    /// Builds one brep holding a duplicate of the outer surfaces plus the inner solid flipped, so
    /// its normals face into the cavity. Flip mutates the brep passed as inner, while outer is left
    /// unchanged because only its duplicate is appended to. Returns null unless inner is a valid
    /// closed solid.
    /// </summary>
    private static Brep[]? AppendVoidShell(Brep outer, Brep inner)
    {
        if (!inner.IsValid || !inner.IsSolid) return null;

        inner.Flip();
        var combined = outer.DuplicateBrep();
        combined.Append(inner);
        combined.Compact();
        return new[] { combined };
    }

    /// <summary>
    /// Cuts a box that is inset by thickness on X, Y and the bottom but extends thickness above the
    /// top, so the difference removes the top and leaves walls and a floor. Example: a bounding box
    /// of 0..10 on each axis with thickness 1 gives a cut box of X 1..9, Y 1..9, Z 1..11, leaving
    /// 1-unit walls and floor with an open top.
    /// </summary>
    private static Brep[]? ShellViaBoolean(Brep outerBrep, double thickness, double tolerance)
    {
        var bb = outerBrep.GetBoundingBox(true);
        double margin = thickness;
        var cutMin = new Point3d(bb.Min.X + margin, bb.Min.Y + margin, bb.Min.Z + margin);
        var cutMax = new Point3d(bb.Max.X - margin, bb.Max.Y - margin, bb.Max.Z + margin);
        // Bail early when the cut box is degenerate (targets thinner than
        // `thickness`).
        if (cutMin.X >= cutMax.X || cutMin.Y >= cutMax.Y || cutMin.Z >= cutMax.Z) return null;

        var cutBox = new Box(Plane.WorldXY,
            new Interval(cutMin.X, cutMax.X),
            new Interval(cutMin.Y, cutMax.Y),
            new Interval(cutMin.Z, cutMax.Z));

        var cutBrep = Brep.CreateFromBox(cutBox);
        try
        {
            if (cutBrep == null) return null;
            try
            {
                return Brep.CreateBooleanDifference(new[] { outerBrep }, new[] { cutBrep }, tolerance);
            }
            catch
            {
                return null;
            }
        }
        finally
        {
            cutBrep?.Dispose();
        }
    }

    /// <summary>
    /// Picks the face whose area centroid has the largest Z. Ties keep the earlier index, and faces
    /// whose area properties cannot be computed are skipped. Returns -1 when no face qualifies.
    /// </summary>
    private static int FindTopFaceIndex(Brep brep)
    {
        int topFaceIndex = -1;
        double maxCentroidZ = double.MinValue;

        for (int i = 0; i < brep.Faces.Count; i++)
        {
            var massProps = AreaMassProperties.Compute(brep.Faces[i]);
            if (massProps == null) continue;
            if (massProps.Centroid.Z > maxCentroidZ)
            {
                maxCentroidZ = massProps.Centroid.Z;
                topFaceIndex = i;
            }
        }
        return topFaceIndex;
    }

    /// <summary>
    /// Accepts exactly one valid, solid brep whose tight bounding box is not flat and that has more
    /// faces than the input. A hollowed result adds inner faces, so a 6-face box must come back
    /// with at least 7. The openTop argument is not consulted here.
    /// </summary>
    private static bool IsValidShellResult(Brep[] results, int inputFaceCount, bool openTop)
    {
        if (results.Length != 1)
            return false;

        var result = results[0];
        if (result == null || !result.IsValid)
            return false;

        var bb = result.GetBoundingBox(true);
        // IsDegenerate returns 0 only for a box with extent in all three directions; any other
        // value means a flat, linear, point-like or invalid box.
        if (!bb.IsValid || bb.IsDegenerate(RhinoMath.ZeroTolerance) != 0)
            return false;

        if (!result.IsSolid)
            return false;

        return result.Faces.Count > inputFaceCount;
    }
}
