/*
 * Shared helpers for geometry operations in a Rhino document: names and attributes for derived
 * objects, bounding-box overlap and distance, and resolving argument keys to curves or surfaces.
 * The resolvers turn a key into document ids through ArgHelper and the RefStore, then look up each
 * object and check its geometry type. A wrong count, a missing object or a wrong type throws
 * ArgumentException. MorphInPlace morphs duplicates of all targets first and commits the
 * replacements through ListApply only afterwards, so a failed morph changes nothing in the
 * document.
 */
using DalnoRel.Server.Models;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

namespace DalnoRel.Server.Ops;

public static class GeometryHelper
{
    /// <summary>
    /// Returns the absolute values largest first: for (-3, 1, 2) the result is [3, 2, 1].
    /// </summary>
    internal static double[] SortedAbsDescending(double x, double y, double z)
    {
        var values = new[] { Math.Abs(x), Math.Abs(y), Math.Abs(z) };
        Array.Sort(values);
        Array.Reverse(values);
        return values;
    }

    /// <summary>
    /// The new attributes take the source's name plus '_' and the suffix, and the source's layer;
    /// with no source, or a null or empty name, the name keeps its default.
    /// </summary>
    public static ObjectAttributes DescendantAttributes(RhinoObject? source, string suffix)
    {
        var attrs = new ObjectAttributes();
        var derived = DerivedName(source?.Attributes.Name, suffix);
        if (derived is not null)
        {
            attrs.Name = derived;
        }
        if (source is not null)
        {
            attrs.LayerIndex = source.Attributes.LayerIndex;
        }

        return attrs;
    }

    // Extracted from DescendantAttributes so the suffix-derivation logic can be tested
    // without constructing RhinoObject instances.
    internal static string? DerivedName(string? sourceName, string suffix) =>
        string.IsNullOrEmpty(sourceName) ? null : $"{sourceName}_{suffix}";

    // Drafting convention: suffix '_' + 1-based index (`tread`, `tread_2`, `tread_3`, ...).
    // Index 0 stays un-suffixed so the first item keeps the plain basename.
    internal static string IndexedName(string name, int index) =>
        index == 0 ? name : $"{name}_{index + 1}";

    /// <summary>
    /// Each axis is tested as a closed interval, so boxes that only touch at a face, edge or corner
    /// count as overlapping.
    /// </summary>
    public static bool BboxOverlaps(BoundingBox a, BoundingBox b) =>
        a.Min.X <= b.Max.X && a.Max.X >= b.Min.X &&
        a.Min.Y <= b.Max.Y && a.Max.Y >= b.Min.Y &&
        a.Min.Z <= b.Max.Z && a.Max.Z >= b.Min.Z;

    // Distance 0 for overlapping bboxes; otherwise 3D edge-to-edge.
    public static double BboxEdgeDistance(BoundingBox a, BoundingBox b)
    {
        // Each axis gap is the positive separation or zero. For X ranges [0,1] and [3,4] the gap
        // is 2; gaps of 3 and 4 on two axes give a distance of 5.
        var dx = Math.Max(0, Math.Max(a.Min.X - b.Max.X, b.Min.X - a.Max.X));
        var dy = Math.Max(0, Math.Max(a.Min.Y - b.Max.Y, b.Min.Y - a.Max.Y));
        var dz = Math.Max(0, Math.Max(a.Min.Z - b.Max.Z, b.Min.Z - a.Max.Z));
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    public static Plane PlaneFromCenter(Dictionary<string, object?> args, string normalKey = "normal")
    {
        var center = ArgHelper.GetPoint3d(args, "center");
        var normal = ArgHelper.GetVector3d(args, normalKey);
        return TransformHelper.FrameFromNormal(center, normal);
    }

    public static Curve ResolveCurve(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs, string key = "curve")
    {
        var ids = ArgHelper.ResolveTargetFromKey(args, refs, key);
        // Zero ids and several ids are both rejected, because exactly one curve must be returned.
        if (ids.Count != 1)
        {
            throw new ArgumentException($"'{key}' must reference exactly one object, got {ids.Count}");
        }

        var obj = doc.Objects.FindId(ids[0]);
        if (obj is null)
        {
            throw new ArgumentException($"Object {ids[0]} not found");
        }

        var geom = obj.Geometry as Curve;
        return geom is not null
            ? geom
            : throw new ArgumentException($"Object {ids[0]} is {obj.ObjectType}, expected a Curve");
    }

    public static Surface ResolveSurface(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs, string key = "surface")
    {
        var ids = ArgHelper.ResolveTargetFromKey(args, refs, key);
        if (ids.Count != 1)
        {
            throw new ArgumentException($"'{key}' must reference exactly one object, got {ids.Count}");
        }

        var obj = doc.Objects.FindId(ids[0]);
        if (obj is null)
        {
            throw new ArgumentException($"Object {ids[0]} not found");
        }

        if (obj.Geometry is Surface surf)
        {
            return surf;
        }

        // A brep with exactly one face is accepted and that face is returned as the surface; a
        // brep with more faces falls through to the error.
        if (obj.Geometry is Brep brep && brep.Faces.Count == 1)
        {
            return brep.Faces[0];
        }

        throw new ArgumentException($"Object {ids[0]} is {obj.ObjectType}, expected a Surface");
    }

    public static List<Curve> ResolveCurves(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs, string key = "profiles")
    {
        // Unlike ResolveCurve there is no count check, so an empty id list yields an empty list,
        // and the first missing or non-curve object aborts the whole call.
        var ids = ArgHelper.ResolveTargets(args, refs, key);
        var curves = new List<Curve>();
        foreach (var id in ids)
        {
            var obj = doc.Objects.FindId(id);
            if (obj is null)
            {
                throw new ArgumentException($"Object {id} not found");
            }
            var curve = obj.Geometry as Curve;
            if (curve is null)
            {
                throw new ArgumentException($"Object {id} is {obj.ObjectType}, expected a Curve");
            }
            curves.Add(curve);
        }
        return curves;
    }

    public static List<NurbsCurve> ResolveNurbsCurves(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs, string key = "profiles")
    {
        var curves = ResolveCurves(doc, args, refs, key);
        var nurbs = new List<NurbsCurve>();
        foreach (var c in curves)
        {
            // A null conversion aborts the whole list instead of skipping that curve.
            var nc = c.ToNurbsCurve();
            if (nc is null)
            {
                throw new ArgumentException("Failed to convert curve to NurbsCurve");
            }
            nurbs.Add(nc);
        }
        return nurbs;
    }

    // Consistent direction prevents spline group from twisting across sections.
    public static void AlignCurveDirections(List<Curve> curves)
    {
        if (curves.Count < 2)
        {
            return;
        }
        for (var i = 1; i < curves.Count; i++)
        {
            // Each curve is compared with the first one, not with its neighbour, so every curve
            // ends up running the same way as curves[0]; curves are reversed in place inside the
            // caller's list.
            if (!Curve.DoDirectionsMatch(curves[0], curves[i]))
            {
                curves[i].Reverse();
            }
        }
    }

    // In-place morph: temp copy → morph → commit. Refs unchanged.
    public static OpResult MorphInPlace(
        RhinoDoc doc,
        List<Guid> targets,
        SpaceMorph morph,
        RefStore refs,
        Action<PluginLogEvent>? warnLogger = null)
    {
        // Every morphed copy is collected before any replace, so a missing target or a failed
        // morph returns an error with no object changed.
        var morphed = new List<(Guid Id, GeometryBase Geom)>();
        foreach (var targetId in targets)
        {
            var rhinoObj = doc.Objects.FindId(targetId);
            if (rhinoObj is null)
            {
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Object {targetId} not found" },
                };
            }

            // The morph runs on a duplicate, so the document's object stays intact if Morph fails.
            var geom = rhinoObj.Geometry.Duplicate();
            if (!morph.Morph(geom))
            {
                // The log carries the morph and geometry types, the target id and the copy's
                // bounding-box diagonal, rounded to a decimal count derived from the model
                // tolerance.
                var bbox = geom.GetBoundingBox(accurate: true);
                var decimals = DisplayDecimals.LengthFor(doc.ModelAbsoluteTolerance);
                warnLogger?.Invoke(new PluginLogEvent("MORPH_FAILED", new Dictionary<string, object>
                {
                    ["morph_type"] = morph.GetType().Name,
                    ["geometry_type"] = geom.ObjectType.ToString(),
                    ["target_id"] = targetId.ToString(),
                    ["bbox_x"] = WireNumeric.Round(bbox.Diagonal.X, decimals),
                    ["bbox_y"] = WireNumeric.Round(bbox.Diagonal.Y, decimals),
                    ["bbox_z"] = WireNumeric.Round(bbox.Diagonal.Z, decimals),
                }));
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo { Code = "OP_FAILED", Message = $"Morph failed on object {targetId}" },
                };
            }
            morphed.Add((targetId, geom));
        }

        return ListApply.CommitAll(morphed, ListApplyIdKind.Modified, item =>
        {
            // Each replace reports either committed with the id string or failed with OP_FAILED,
            // and ListApply.CommitAll gathers these into the result.
            using var objRef = new ObjRef(doc, item.Id);
            return doc.Objects.Replace(objRef, item.Geom)
                ? ListApplyCommit.Committed(item.Id.ToString())
                : ListApplyCommit.Failed("OP_FAILED", $"Failed to replace object {item.Id} with morphed geometry");
        });
    }
}

// Thrown when a group handle resolves to no indexed entry or a missing Rhino group.
internal sealed class GroupNotFoundException : Exception
{
    /// <summary>
    /// The handle is placed in the message in single quotes exactly as passed, with no lookup or
    /// check.
    /// </summary>
    public GroupNotFoundException(string handle) : base($"Group '{handle}' not found") {}
}
