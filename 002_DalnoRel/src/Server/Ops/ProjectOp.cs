/*
 * Projects the curves and points named by the target args onto Breps, Extrusions, meshes, SubDs or
 * a plane, along one shared unit direction. Execute runs three stages in order: ResolveOnto builds
 * a ProjectionTarget, ProjectAll computes every projection, and Commit writes the results to the
 * document. Each stage returns an error result that stops the run. The document is only changed in
 * Commit, so a bad argument, missing object or missed projection leaves it untouched. The plane
 * path transforms copies of the geometry with one oblique projection matrix; the other path calls
 * RhinoCommon's projection routines.
 */
using System;
using System.Collections.Generic;
using DalnoRel.Server.Models;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using RhinoObject = Rhino.DocObjects.RhinoObject;

namespace DalnoRel.Server.Ops;

/// <summary>
/// Cast curves and points onto surfaces, meshes, SubDs, or a plane along a direction.
/// One projection vector shared by every source, like the Rhino command.
/// </summary>
public class ProjectOp : IOp
{
    public string Name => "project";

    /// <summary>
    /// Below this |direction · plane normal| a parallel projection has no meaningful solution
    /// (and its matrix divides by the dot product), so it's surfaced as a bad argument.
    /// </summary>
    private const double MinDirectionDot = 1e-9;

    public OpResult Execute(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
    {
        var targetIds = ArgHelper.ResolveTarget(args, refs);
        var copy = ArgHelper.GetOptionalBool(args, "copy", true);
        // The default is straight down. Unitize returns false for a zero vector, and it makes the
        // direction unit length, which ObliqueProjection relies on when it compares the dot
        // product with MinDirectionDot.
        var direction = ArgHelper.GetOptionalVector3d(args, "direction", -Vector3d.ZAxis);
        if (!direction.Unitize()) return BadArgs("'direction' must be a non-zero vector");

        var (onto, ontoError) = ResolveOnto(doc, args, refs, direction);
        if (ontoError != null) return ontoError;

        var (projections, projectError) = ProjectAll(doc, targetIds, onto, direction);
        if (projectError != null) return projectError;

        return Commit(doc, refs, projections, copy);
    }

    // "onto" is polymorphic: an object id or a group/layer ref names surfaces, meshes or SubDs,
    // while a nested object carrying an "origin" is a plane.

    private static (ProjectionTarget? target, OpResult? error) ResolveOnto(
        RhinoDoc doc, Dictionary<string, object> args, RefStore refs, Vector3d direction)
    {
        var spec = NestedObject(args, "onto");
        // NestedObject throws unless "onto" is a JSON object, even on the geometry path. The
        // presence of an "origin" key alone picks the plane form.
        return spec.ContainsKey("origin") ? PlaneTarget(spec, direction) : GeometryTarget(doc, args, refs);
    }

    private static (ProjectionTarget? target, OpResult? error) PlaneTarget(
        Dictionary<string, object> spec, Vector3d direction)
    {
        // The plane's normal comes from the x and y axes, so zero or parallel axes give an invalid
        // plane.
        var plane = new Plane(
            ArgHelper.GetPoint3d(spec, "origin"),
            ArgHelper.GetVector3d(spec, "x_axis"),
            ArgHelper.GetVector3d(spec, "y_axis"));
        if (!plane.IsValid) return (null, BadArgs("'onto' plane is not valid — x_axis and y_axis must be non-zero and non-parallel"));

        var transform = ObliqueProjection(plane, direction);
        if (transform == null) return (null, BadArgs("'direction' is parallel to the projection plane — nothing would land on it"));
        return (new ProjectionTarget { PlaneTransform = transform }, null);
    }

    private static (ProjectionTarget? target, OpResult? error) GeometryTarget(
        RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
    {
        var ontoIds = ArgHelper.ResolveTargetFromKey(args, refs, "onto");
        var target = new ProjectionTarget();
        // The first missing or unsupported object aborts the whole lookup, so no partial target is
        // ever returned.
        foreach (var id in ontoIds)
        {
            var obj = doc.Objects.FindId(id);
            if (obj == null) return (null, NotFound(id));

            switch (obj.Geometry)
            {
                case Brep brep:
                    target.Breps.Add(brep);
                    break;
                case Extrusion extrusion:
                    // Extrusions are converted so that Curve.ProjectToBrep and
                    // ProjectPointsToBreps can take them with the other Breps.
                    target.Breps.Add(extrusion.ToBrep());
                    break;
                case Mesh mesh:
                    target.Meshes.Add(mesh);
                    break;
                case SubD subd:
                    // A SubD is projected against a mesh of its limit surface rather than the SubD
                    // itself.
                    var limit = ClosestPointHelper.LimitSurfaceMesh(subd);
                    if (limit == null) return (null, new OpResult { Ok = false, Error = new ErrorInfo { Code = "OP_FAILED", Message = $"Could not mesh SubD {id} to project onto" } });
                    target.Meshes.Add(limit);
                    break;
                default:
                    return (null, BadArgs($"Object {id} is {obj.ObjectType} — 'onto' accepts Breps, Extrusions, Meshes, SubDs, or a plane"));
            }
        }

        return (target, null);
    }

    /// <summary>
    /// The matrix mapping any point onto <paramref name="plane"/> along <paramref name="direction"/>.
    /// Null when the direction is (nearly) parallel to the plane: the map then has no solution.
    /// </summary>
    private static Transform? ObliqueProjection(Plane plane, Vector3d direction)
    {
        var normal = plane.Normal;
        if (!normal.Unitize()) return null; // Plane.IsValid guarantees this; belt and braces

        // Both vectors are unit length, so dot is the cosine of the angle between the direction
        // and the normal, and the threshold rejects directions within about 1e-9 of lying in the
        // plane.
        var dot = direction * normal;
        if (Math.Abs(dot) < MinDirectionDot) return null;

        var p = new[] { direction.X, direction.Y, direction.Z };
        var n = new[] { normal.X, normal.Y, normal.Z };
        // A point x moves along p to x + s·p, where s makes n·(x + s·p) equal n·origin, so s =
        // (n·origin − n·x)/dot. This t is the constant part of that, n·origin/dot.
        var t = (plane.Origin.X * n[0] + plane.Origin.Y * n[1] + plane.Origin.Z * n[2]) / dot;

        // Starting from identity keeps the bottom row (0, 0, 0, 1); the loop only overwrites the
        // top three rows.
        var transform = Transform.Identity;
        for (var i = 0; i < 3; i++)
        {
            for (var j = 0; j < 3; j++)
                transform[i, j] = (i == j ? 1.0 : 0.0) - p[i] * n[j] / dot;
            // The translation column is t·p. In the example above, t = 5/−1 = −5, and the z
            // translation is −5·−1 = 5, so (3, 4, 9) maps to (3, 4, 5).
            transform[i, 3] = t * p[i];
        }

        return transform;
    }

    private static (List<SourceProjection> projections, OpResult? error) ProjectAll(
        RhinoDoc doc, List<Guid> targetIds, ProjectionTarget onto, Vector3d direction)
    {
        var projections = new List<SourceProjection>(targetIds.Count);
        var missed = new List<string>();

        foreach (var id in targetIds)
        {
            var obj = doc.Objects.FindId(id);
            // A missing or unprojectable source aborts at once. Sources with no hits are only
            // collected, so the error can list all of them.
            if (obj == null) return (projections, NotFound(id));

            var (results, error) = ProjectGeometry(doc, id, obj.Geometry, onto, direction);
            if (error != null) return (projections, error);

            if (results.Count == 0) missed.Add(Describe(obj, id));
            else projections.Add(new SourceProjection(obj, results));
        }

        // One miss fails the whole op, even when other sources landed, and nothing is committed.
        return missed.Count == 0
            ? (projections, null)
            : (projections, new OpResult
            {
                Ok = false,
                Error = new ErrorInfo
                {
                    Code = "PROJECTION_MISSED",
                    Message = "Nothing to project onto for: " + string.Join(", ", missed) +
                              ". The projection direction never reaches the target — check the direction vector or move the source geometry over the target.",
                },
            });
    }

    /// <remarks>
    /// Geometry the op cannot project is a bad argument; a projection that merely fails to land
    /// comes back empty and is reported as a miss by the caller.
    /// </remarks>
    private static (List<GeometryBase> results, OpResult? error) ProjectGeometry(
        RhinoDoc doc, Guid id, GeometryBase geometry, ProjectionTarget onto, Vector3d direction)
    {
        switch (geometry)
        {
            case Curve curve:
                return (ProjectCurve(doc, curve, onto, direction), null);
            case Point point:
                return (ProjectPoint(doc, point.Location, onto, direction), null);
            default:
                // The results are never read when an error is returned, because ProjectAll checks
                // the error first.
                return (null!, BadArgs($"Object {id} is {geometry.ObjectType} — project accepts Curves and Points"));
        }
    }

    private static List<GeometryBase> ProjectCurve(
        RhinoDoc doc, Curve curve, ProjectionTarget onto, Vector3d direction)
    {
        var results = new List<GeometryBase>();

        // The plane path gives at most one curve, and none only if Transform fails.
        if (onto.PlaneTransform != null)
        {
            var projected = curve.DuplicateCurve();
            if (projected.Transform(onto.PlaneTransform.Value)) results.Add(projected);
            return results;
        }

        var tolerance = doc.ModelAbsoluteTolerance;
        // When Breps and meshes are both present, both projections run and their curves are
        // concatenated. Each returned curve becomes its own object in Commit.
        if (onto.Breps.Count > 0) AddRange(results, Curve.ProjectToBrep(curve, onto.Breps, direction, tolerance));
        if (onto.Meshes.Count > 0) AddRange(results, Curve.ProjectToMesh(curve, onto.Meshes, direction, tolerance));
        return results;
    }

    private static List<GeometryBase> ProjectPoint(
        RhinoDoc doc, Point3d location, ProjectionTarget onto, Vector3d direction)
    {
        var results = new List<GeometryBase>();

        if (onto.PlaneTransform != null)
        {
            // Point3d is a value type, so this moves the local copy only; the source point object
            // is not changed.
            location.Transform(onto.PlaneTransform.Value);
            results.Add(new Point(location));
            return results;
        }

        var tolerance = doc.ModelAbsoluteTolerance;
        var points = new[] { location };
        // Every point returned becomes a separate Point result, so one source point can give
        // several.
        if (onto.Breps.Count > 0) AddPoints(results, Intersection.ProjectPointsToBreps(onto.Breps, points, direction, tolerance));
        if (onto.Meshes.Count > 0) AddPoints(results, Intersection.ProjectPointsToMeshes(onto.Meshes, points, direction, tolerance));
        return results;
    }

    // ----- Application -----
    // Copies keep the sources; moves delete the sources and patch them out of refs.

    private static OpResult Commit(
        RhinoDoc doc, RefStore refs, List<SourceProjection> projections, bool copy)
    {
        var createdIds = new List<string>();
        var consumedIds = new List<string>();
        var entries = new List<Dictionary<string, object?>>();

        foreach (var (source, results) in projections)
        {
            // Attributes are computed once per source and shared by all of its pieces.
            var attrs = GeometryHelper.DescendantAttributes(source, "projected");

            var createdHere = new List<string>(results.Count);
            foreach (var geometry in results)
            {
                var newId = doc.Objects.Add(geometry, attrs);
                // Guid.Empty is how Objects.Add signals failure; the op returns immediately with
                // ADD_FAILED.
                if (newId == Guid.Empty)
                    return new OpResult { Ok = false, Error = new ErrorInfo { Code = "ADD_FAILED", Message = "Failed to add projected geometry to document" } };
                createdHere.Add(newId.ToString());
            }

            createdIds.AddRange(createdHere);
            // "created" is a count per source, so callers can tell which created ids belong to
            // which source by order.
            entries.Add(new Dictionary<string, object?> { ["source"] = source.Id.ToString(), ["created"] = createdHere.Count });

            if (!copy)
            {
                // The source is deleted only after all of its projections have been added.
                doc.Objects.Delete(source.Id, quiet: true);
                consumedIds.Add(source.Id.ToString());
            }
        }

        // consumedIds is non-empty only when copy is false and at least one source was projected.
        // In that case every projected source was deleted, so all their ids leave refs in one
        // call.
        if (consumedIds.Count > 0)
            refs.RemoveIds(projections.ConvertAll(p => p.Source.Id));

        return new OpResult
        {
            Ok = true,
            CreatedIds = createdIds,
            ConsumedIds = consumedIds.Count > 0 ? consumedIds : null,
            Data = new Dictionary<string, object?> { ["results"] = entries, ["copy"] = copy },
        };
    }

    // ----- Helpers -----

    /// <summary>
    /// A nested-object arg as a dictionary of its properties, for the polymorphic "onto" spec.
    /// </summary>
    private static Dictionary<string, object> NestedObject(Dictionary<string, object> args, string key)
    {
        if (!args.TryGetValue(key, out var raw))
            throw new ArgumentException($"Missing required arg '{key}'");

        // Only a JSON object is accepted; its property values stay JsonElements for the ArgHelper
        // getters to read.
        if (raw is not System.Text.Json.JsonElement { ValueKind: System.Text.Json.JsonValueKind.Object } element)
            throw new ArgumentException($"Arg '{key}' must be an object");

        var spec = new Dictionary<string, object>();
        foreach (var property in element.EnumerateObject())
            spec[property.Name] = property.Value;
        return spec;
    }

    private static void AddRange(List<GeometryBase> results, Curve[]? curves)
    {
        // A null array from the projection call counts as no hits.
        if (curves == null) return;
        foreach (var curve in curves) results.Add(curve);
    }

    private static void AddPoints(List<GeometryBase> results, Point3d[]? points)
    {
        if (points == null) return;
        foreach (var point in points) results.Add(new Point(point));
    }

    private static string Describe(RhinoObject obj, Guid id)
    {
        var name = obj.Attributes.Name;
        // Unnamed objects are described by id alone, otherwise as "name (id)".
        return string.IsNullOrEmpty(name) ? id.ToString() : $"{name} ({id})";
    }

    private static OpResult BadArgs(string message) => new()
    {
        Ok = false,
        Error = new ErrorInfo { Code = "BAD_ARGS", Message = message },
    };

    private static OpResult NotFound(Guid id) => new()
    {
        Ok = false,
        Error = new ErrorInfo { Code = "NOT_FOUND", Message = $"Object {id} not found" },
    };

    private sealed record SourceProjection(RhinoObject Source, List<GeometryBase> Results);

    /// <summary>
    /// Everything the projection can land on, by kind. <see cref="PlaneTransform"/> set means the
    /// plane path: project locally by transforming the geometry; otherwise <see cref="Breps"/> and
    /// <see cref="Meshes"/> hold the target surfaces and meshes the geometry is projected against.
    /// </summary>
    private sealed class ProjectionTarget
    {
        /// <summary>
        /// Set only by PlaneTarget; when it is set, Breps and Meshes stay empty.
        /// </summary>
        public Transform? PlaneTransform { get; init; }
        public List<Brep> Breps { get; } = new();
        public List<Mesh> Meshes { get; } = new();
    }
}
