/*
 * Sets a viewport's construction plane (CPlane) from a request and manages the document's named
 * CPlanes. Execute reads "action" and dispatches to one handler. Each handler that sets a plane
 * builds a Plane from its arguments or from the current CPlane, then passes it to ApplySet.
 * ApplySet resolves the target viewport, optionally copies the plane to the other views, and
 * returns the encoded plane. Handler failures are thrown as CplaneOpException and turned into an
 * error OpResult with that exception's code. Named-CPlane save, restore and delete work on
 * doc.NamedConstructionPlanes, and only the save and delete results are marked to survive a
 * rollback.
 */
using System;
using System.Collections.Generic;
using DalnoRel.Server.Models;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;

namespace DalnoRel.Server.Ops;

/// <summary>
/// Single-verb CPlane management: set via plane / surface /
/// preset / three_point / elevation / rotate, persist/restore/delete named
/// CPlanes, list_named.
///
/// Surface origin: if the caller passes a `point`, the constructed plane's
/// origin is the closest point on the target to that point. Without a point,
/// the origin is the closest point on the target to its bounding center.
/// </summary>
public class ManageCplaneOp : IOp
{
    public string Name => "manage_cplane";

    /// <summary>
    /// Only CplaneOpException is converted to a failed result here; any other exception from a
    /// handler or argument helper propagates to the caller.
    /// </summary>
    public OpResult Execute(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var action = ArgHelper.GetString(args, "action");
        try
        {
            var result = action switch
            {
                "set_plane" => DoSetPlane(doc, args),
                "set_surface" => DoSetSurface(doc, args, refs),
                "set_preset" => DoSetPreset(doc, args),
                "set_three_point" => DoSetThreePoint(doc, args),
                "set_elevation" => DoSetElevation(doc, args),
                "set_rotate" => DoSetRotate(doc, args),
                "save_named" => DoSaveNamed(doc, args),
                "restore_named" => DoRestoreNamed(doc, args),
                "delete_named" => DoDeleteNamed(doc, args),
                "list_named" => DoListNamed(doc),
                _ => throw new CplaneOpException("BAD_ARGS", $"Unknown manage_cplane action: '{action}'"),
            };
            // save_named / delete_named are document writes that
            // NamedConstructionPlanes does NOT record in document undo.
            if (result.Ok &&
                (string.Equals(action, "save_named", StringComparison.Ordinal) ||
                 string.Equals(action, "delete_named", StringComparison.Ordinal)))
            {
                result.KeptOnRollback = true;
            }
            return result;
        }
        catch (CplaneOpException ex)
        {
            // The exception's code becomes the wire error code, for example BAD_ARGS, NOT_FOUND,
            // ALREADY_EXISTS or OP_FAILED.
            var code = ex.Code;
            return new OpResult { Ok = false, Error = new ErrorInfo { Code = code, Message = ex.Message } };
        }
    }

    /// <summary>
    /// The plane comes straight from the "plane" spec argument, so no viewport state is read before
    /// ApplySet.
    /// </summary>
    private static OpResult DoSetPlane(RhinoDoc doc, Dictionary<string, object?> args)
    {
        var plane = TransformHelper.ParsePlaneSpec(args, "plane");
        return ApplySet(doc, args, plane, "set_plane");
    }

    /// <summary>
    /// Builds a plane tangent to a single Brep or Mesh object at the point closest to a seed point.
    /// The plane's normal follows the surface there.
    /// </summary>
    private static OpResult DoSetSurface(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var ids = ArgHelper.ResolveTargetFromKey(args, refs, "target");
        if (ids.Count != 1) throw new CplaneOpException("BAD_ARGS", "'target' must reference exactly one object for set_surface");
        var rhinoObj = doc.Objects.FindId(ids[0])
            ?? throw new CplaneOpException("NOT_FOUND", $"Object {ids[0]} not found");

        // The seed is the optional "point" argument, or the center of the object's bounds when the
        // point is absent or null.
        var seedPoint = ArgHelper.HasNonNull(args, "point")
            ? ArgHelper.GetPoint3d(args, "point")
            : ObjectBounds.Of(rhinoObj).Center;

        Plane plane;
        switch (rhinoObj.Geometry)
        {
            case Brep brep:
            {
                // Passing double.MaxValue as the maximum distance means the search has no distance
                // limit. The call reports which component was hit and, for a face, its (u, v)
                // parameters.
                brep.ClosestPoint(seedPoint, out var closest, out var comp, out double u, out double v, double.MaxValue, out var normal);
                // For a face hit, FrameAt gives a plane whose axes follow the face's parameter
                // directions at (u, v). Edge and vertex hits have no usable (u, v) on a face.
                if (comp.ComponentIndexType == ComponentIndexType.BrepFace)
                {
                    brep.Faces[comp.Index].FrameAt(u, v, out var framePlane);
                    plane = framePlane;
                }
                else
                {
                    // Edge/vertex hit — plane at the closest point, oriented by
                    // the normal returned for that point.
                    plane = new Plane(closest, normal);
                }
                break;
            }
            case Mesh mesh:
            {
                // If no mesh point is found, the handler fails with OP_FAILED instead of building
                // a plane from a missing point.
                var mp = mesh.ClosestMeshPoint(seedPoint, double.MaxValue)
                    ?? throw new CplaneOpException("OP_FAILED", $"Could not find closest point on mesh {ids[0]}");
                plane = new Plane(mesh.PointAt(mp), mesh.NormalAt(mp));
                break;
            }
            // Every other geometry type is rejected, and the message reports the object's type.
            default:
                throw new CplaneOpException("BAD_ARGS", $"'target' must be a Brep or Mesh for set_surface, got {rhinoObj.ObjectType}");
        }

        return ApplySet(doc, args, plane, "set_surface");
    }

    /// <summary>
    /// The "preset" argument defaults to "top". Every preset plane has its origin at the world
    /// origin. The second and third vectors are the CPlane's X and Y axes, and the normal is their
    /// cross product. For example, "bottom" uses X and -Y, which gives a normal of -Z, and "right"
    /// uses Y and Z, which gives a normal of +X.
    /// </summary>
    private static OpResult DoSetPreset(RhinoDoc doc, Dictionary<string, object?> args)
    {
        var preset = ArgHelper.GetOptionalEnum(args, "preset", OpArgEnums.CplanePreset, "top");
        Plane plane = preset switch
        {
            "top"    => Plane.WorldXY,
            "bottom" => new Plane(Point3d.Origin, Vector3d.XAxis, -Vector3d.YAxis),
            "front"  => new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.ZAxis),
            "back"   => new Plane(Point3d.Origin, -Vector3d.XAxis, Vector3d.ZAxis),
            "right"  => new Plane(Point3d.Origin, Vector3d.YAxis, Vector3d.ZAxis),
            "left"   => new Plane(Point3d.Origin, -Vector3d.YAxis, Vector3d.ZAxis),
            _        => throw new CplaneOpException("BAD_ARGS", "Unknown preset '" + preset + "'. Valid: top, bottom, front, back, left, right"),
        };
        return ApplySet(doc, args, plane, "set_preset");
    }

    /// <summary>
    /// X is the unit direction from origin to x_point. The y_point only chooses the side of the
    /// plane and its tilt, so the final Y is rebuilt to be exactly perpendicular to X.
    /// </summary>
    private static OpResult DoSetThreePoint(RhinoDoc doc, Dictionary<string, object?> args)
    {
        var origin = ArgHelper.GetPoint3d(args, "origin");
        var xPoint = ArgHelper.GetPoint3d(args, "x_point");
        var yPoint = ArgHelper.GetPoint3d(args, "y_point");
        var xDir = xPoint - origin;
        if (!xDir.Unitize()) throw new CplaneOpException("BAD_ARGS", "'origin' and 'x_point' must differ");
        var rawY = yPoint - origin;
        // Example: origin (0,0,0), x_point (2,0,0), y_point (1,3,0). xDir becomes (1,0,0), and the
        // cross product with (1,3,0) is (0,0,3), which unitizes to (0,0,1).
        var zDir = Vector3d.CrossProduct(xDir, rawY);
        if (!zDir.Unitize()) throw new CplaneOpException("BAD_ARGS", "The three points are collinear — cannot determine a CPlane");
        // Continuing the example, Z×X = (0,0,1)×(1,0,0) = (0,1,0). This replaces the slanted
        // (1,3,0) with a perpendicular Y axis.
        var yDir = Vector3d.CrossProduct(zDir, xDir);
        var plane = new Plane(origin, xDir, yDir);
        return ApplySet(doc, args, plane, "set_three_point");
    }

    /// <summary>
    /// Shifts the resolved viewport's current CPlane along its own normal and keeps both in-plane
    /// axes.
    /// </summary>
    private static OpResult DoSetElevation(RhinoDoc doc, Dictionary<string, object?> args)
    {
        var elevation = ArgHelper.GetDouble(args, "elevation");
        var vp = ResolveViewport(doc, args);
        var current = vp.GetConstructionPlane().Plane;
        // Example: origin (0,0,0), Z axis (0,0,1) and elevation 5 give origin (0,0,5). A negative
        // elevation moves the plane down the normal.
        var plane = new Plane(current.Origin + current.ZAxis * elevation, current.XAxis, current.YAxis);
        // The viewport already resolved here is passed on, so ApplySet writes to the same viewport
        // whose plane was read.
        return ApplySet(doc, args, plane, "set_elevation", vp);
    }

    /// <summary>
    /// Rotates the current CPlane about one of its own axes ("z" by default), through its own
    /// origin.
    /// </summary>
    private static OpResult DoSetRotate(RhinoDoc doc, Dictionary<string, object?> args)
    {
        var angleDeg = ArgHelper.GetDouble(args, "angle_degrees");
        var axisStr = ArgHelper.GetOptionalEnum(args, "axis", OpArgEnums.CplaneAxis, "z");
        var vp = ResolveViewport(doc, args);
        var cur = vp.GetConstructionPlane().Plane;
        Vector3d axisVector = axisStr switch
        {
            "x" => cur.XAxis,
            "y" => cur.YAxis,
            "z" => cur.ZAxis,
            _   => throw new CplaneOpException("BAD_ARGS", "Unknown axis '" + axisStr + "'. Use 'x', 'y', or 'z'"),
        };
        // Degrees are converted to radians for Transform.Rotation. For example, 90 becomes π/2.
        var angleRad = angleDeg * Math.PI / 180.0;
        var xform = Transform.Rotation(angleRad, axisVector, cur.Origin);
        var newOrigin = cur.Origin;
        var newX = cur.XAxis;
        var newY = cur.YAxis;
        // The rotation center is the origin itself, so the origin stays fixed. Rotating about Z by
        // 90° turns X (1,0,0) into (0,1,0) and Y (0,1,0) into (-1,0,0).
        newOrigin.Transform(xform);
        newX.Transform(xform);
        newY.Transform(xform);
        var plane = new Plane(newOrigin, newX, newY);
        return ApplySet(doc, args, plane, "set_rotate", vp);
    }

    /// <summary>
    /// Common path for every "set" action: resolve viewport, set its CPlane,
    /// optionally propagate to all viewports, and return the wire-level result.
    ///
    /// <paramref name="preResolvedViewport"/> lets callers that already had to
    /// resolve the viewport (elevation/rotate, which construct the new plane
    /// from the current CPlane and therefore need the resolved viewport *before*
    /// ApplySet) pass it down instead of resolving again. Without it, the same
    /// "viewport" arg goes through name-matching twice and a cached
    /// <c>doc.Views.ActiveView</c> may return two different viewports across the
    /// two calls. Callers without a prior resolution (set_plane, set_surface,
    /// set_preset, set_three_point) leave it null and ApplySet resolves once.
    /// </summary>
    private static OpResult ApplySet(RhinoDoc doc, Dictionary<string, object?> args, Plane plane, string action, RhinoViewport? preResolvedViewport = null)
    {
        var vp = preResolvedViewport ?? ResolveViewport(doc, args);
        vp.SetConstructionPlane(plane);

        // With "universal_cplane" true, the same plane is also written to the active viewport of
        // every other view. Without it, only the resolved viewport changes.
        var universal = ArgHelper.GetOptionalBool(args, "universal_cplane", false);
        if (universal)
        {
            foreach (var view in doc.Views)
            {
                if (view?.ActiveViewport is null) continue;
                if (ReferenceEquals(view.ActiveViewport, vp)) continue; // already set above
                view.ActiveViewport.SetConstructionPlane(plane);
            }
        }

        // Only the length of the viewport name is logged, not the name itself.
        Log.Info(new PluginLogEvent("CPLANE_SET", new Dictionary<string, object?>
        {
            ["action"] = action,
            ["viewport_name_length"] = vp.Name?.Length ?? 0,
        }));
        return new OpResult
        {
            Ok = true,
            Data = new Dictionary<string, object?>
            {
                ["cplane"] = EncodePlane(plane),
                ["viewport"] = vp.Name ?? "",
                ["undo_supported"] = false,
            },
        };
    }

    /// <summary>
    /// Stores the resolved viewport's current CPlane under "name". The plane is not built from
    /// arguments.
    /// </summary>
    private static OpResult DoSaveNamed(RhinoDoc doc, Dictionary<string, object?> args)
    {
        var name = ArgHelper.GetString(args, "name");
        var vp = ResolveViewport(doc, args);
        var plane = vp.GetConstructionPlane().Plane;
        // An existing name is rejected before Add, so a duplicate never overwrites the stored
        // plane. This failed result is not marked KeptOnRollback.
        if (doc.NamedConstructionPlanes.Find(name) >= 0)
        {
            // Length only — the name is a caller-controlled opaque key
            // and must not reach the plugin log.
            Log.Info(new PluginLogEvent("CPLANE_SAVE_COLLISION", new Dictionary<string, object?>
            {
                ["name_length"] = name.Length,
            }));
            throw new CplaneOpException("ALREADY_EXISTS", $"Named CPlane '{name}' already exists");
        }
        doc.NamedConstructionPlanes.Add(name, plane);
        Log.Info(new PluginLogEvent("CPLANE_SAVED", new Dictionary<string, object?>
        {
            ["name_length"] = name.Length,
            ["viewport_name_length"] = vp.Name?.Length ?? 0,
        }));
        return new OpResult { Ok = true, Data = new Dictionary<string, object?> { ["name"] = name } };
    }

    /// <summary>
    /// Writes the stored plane to the resolved viewport only. "universal_cplane" is not consulted
    /// here.
    /// </summary>
    private static OpResult DoRestoreNamed(RhinoDoc doc, Dictionary<string, object?> args)
    {
        var name = ArgHelper.GetString(args, "name");
        var vp = ResolveViewport(doc, args);
        var idx = doc.NamedConstructionPlanes.Find(name);
        if (idx < 0) throw new CplaneOpException("NOT_FOUND", $"Named CPlane '{name}' not found");
        var plane = doc.NamedConstructionPlanes[idx].Plane;
        vp.SetConstructionPlane(plane);
        Log.Info(new PluginLogEvent("CPLANE_RESTORED", new Dictionary<string, object?>
        {
            ["name_length"] = name.Length,
            ["viewport_name_length"] = vp.Name?.Length ?? 0,
        }));
        return new OpResult
        {
            Ok = true,
            Data = new Dictionary<string, object?>
            {
                ["cplane"] = EncodePlane(plane),
                ["viewport"] = vp.Name ?? "",
                ["undo_supported"] = false,
            },
        };
    }

    /// <summary>
    /// Deleting needs no viewport, so no "viewport" argument is resolved.
    /// </summary>
    private static OpResult DoDeleteNamed(RhinoDoc doc, Dictionary<string, object?> args)
    {
        var name = ArgHelper.GetString(args, "name");
        var idx = doc.NamedConstructionPlanes.Find(name);
        if (idx < 0) throw new CplaneOpException("NOT_FOUND", $"Named CPlane '{name}' not found");
        doc.NamedConstructionPlanes.Delete(idx);
        Log.Info(new PluginLogEvent("CPLANE_DELETED", new Dictionary<string, object?>
        {
            ["name_length"] = name.Length,
        }));
        return new OpResult { Ok = true, Data = new Dictionary<string, object?> { ["name"] = name } };
    }

    /// <summary>
    /// Returns the names in table index order, and an empty list when no named CPlanes exist.
    /// </summary>
    private static OpResult DoListNamed(RhinoDoc doc)
    {
        var names = new List<string>(doc.NamedConstructionPlanes.Count);
        for (int i = 0; i < doc.NamedConstructionPlanes.Count; i++) names.Add(doc.NamedConstructionPlanes[i].Name);
        return new OpResult { Ok = true, Data = new Dictionary<string, object?> { ["named_cplanes"] = names } };
    }

    /// <summary>
    /// Encodes origin, X and Y as three-element arrays. The normal is not sent, because it follows
    /// from X×Y.
    /// </summary>
    private static Dictionary<string, object?> EncodePlane(Plane plane) => new()
    {
        ["origin"] = new double[] { plane.Origin.X, plane.Origin.Y, plane.Origin.Z },
        ["x_axis"] = new double[] { plane.XAxis.X, plane.XAxis.Y, plane.XAxis.Z },
        ["y_axis"] = new double[] { plane.YAxis.X, plane.YAxis.Y, plane.YAxis.Z },
    };

    /// <summary>
    /// Viewport resolution. With `viewport` set, matches by Name; otherwise
    /// uses the active viewport.
    /// </summary>
    private static RhinoViewport ResolveViewport(RhinoDoc doc, Dictionary<string, object?> args)
    {
        // With a "viewport" argument, the name is compared case-insensitively against each view's
        // active viewport. The first match wins, and if nothing matches the result is NOT_FOUND,
        // with no fallback to the active view.
        if (ArgHelper.HasNonNull(args, "viewport"))
        {
            var name = ArgHelper.GetString(args, "viewport");
            foreach (var view in doc.Views)
            {
                var vp = view.ActiveViewport;
                if (string.Equals(vp.Name, name, StringComparison.OrdinalIgnoreCase)) return vp;
            }
            throw new CplaneOpException("NOT_FOUND", $"Viewport '{name}' not found");
        }
        // Without a "viewport" argument, the active view's active viewport is used. If there is no
        // active view, the result is NOT_FOUND.
        var active = doc.Views.ActiveView?.ActiveViewport;
        if (active is null)
        {
            throw new CplaneOpException("NOT_FOUND", "No active viewport — cannot resolve CPlane target");
        }
        return active;
    }
}
