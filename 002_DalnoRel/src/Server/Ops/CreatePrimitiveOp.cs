/*
 * Turns a requested primitive type and its arguments into Rhino geometry and adds the result to
 * the document as one new object, or several for interpolated curves. ExecuteCore dispatches on
 * "type": "curve" goes to the interpolation path, where points are split into one or more ordered
 * chains, and each chain becomes its own curve. Every other type goes to one creator that reads
 * its own arguments and builds one GeometryBase. Both paths build name, layer and color attributes
 * with BuildCreationAttributes, and report failures as OpResult error codes. Invalid arguments
 * surface as thrown ArgumentExceptions instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalnoRel.Server.Models;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace DalnoRel.Server.Ops;

/// <summary>
/// Because "create_primitive" is listed in CreationStampName.OpsThatNameOutputs,
/// StampCreationAttributes never stamps a name for this op, and the naming done here in AddChains
/// is the only naming applied.
/// </summary>
public class CreatePrimitiveOp : IOp
{
    public string Name => "create_primitive";

    /// <summary>
    /// Upper bound for the curve "degree" argument, so valid degrees run from 1 to 11 inclusive;
    /// for example 12 or 0 is rejected before any interpolation.
    /// </summary>
    private const int MaxCurveDegree = 11;

    /// <summary>
    /// The whole op runs inside LayerResolver.GuardNotFound, so a layer resolved in
    /// BuildCreationAttributes can throw out of ExecuteCore and still reach that wrapper.
    /// </summary>
    public OpResult Execute(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs) =>
        LayerResolver.GuardNotFound(() => ExecuteCore(doc, args));

    private static OpResult ExecuteCore(RhinoDoc doc, Dictionary<string, object?> args)
    {
        string type = ArgHelper.GetString(args, "type");
        string? name = ArgHelper.GetOptionalString(args, "name");

        // Curves leave early because they can produce several objects and return their own result
        // with a chain_count entry, which the single-object path below does not build.
        if (type == "curve")
            return CreateInterpolatedCurves(doc, args, name);

        // An unknown type throws instead of returning an OpResult, so a bad type is reported
        // through the exception path rather than as GEOMETRY_FAILED.
        GeometryBase? geometry = type switch
        {
            "line" => CreateLine(args),
            "polyline" => CreatePolyline(args),
            "circle" => CreateCircle(args),
            "arc" => CreateArc(args),
            "ellipse" => CreateEllipse(args),
            "rectangle" => CreateRectangle(args),
            "polygon" => CreatePolygon(args),
            "spiral" => CreateSpiral(args),
            "rectangle_surface" => CreateRectangleSurface(args),
            "sphere_surface" => CreateSphereSurface(args),
            "cone_surface" => CreateConeSurface(args),
            "cylinder_surface" => CreateCylinderSurface(args),
            "torus_surface" => CreateTorusSurface(args),
            "box" => CreateBox(args),
            "sphere" => CreateSphere(args),
            "cone" => CreateCone(args),
            "cylinder" => CreateCylinder(args),
            "torus" => CreateTorus(args),
            "point" => CreatePoint(args),
            _ => throw new ArgumentException($"Unknown primitive type: '{type}'")
        };

        // A null here comes from creators typed to return GeometryBase?, such as CreateTorus when
        // the revolved surface cannot be made.
        if (geometry == null)
        {
            return new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "GEOMETRY_FAILED", Message = $"Failed to create {type} geometry" }
            };
        }

        // Attributes are built only after the geometry exists, so argument errors in the creator
        // are reported before a bad layer or color is.
        var attrs = BuildCreationAttributes(doc, args, name);

        Guid id = doc.Objects.Add(geometry, attrs);
        // Objects.Add signals failure by returning Guid.Empty instead of throwing.
        if (id == Guid.Empty)
        {
            return new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "ADD_FAILED", Message = $"Failed to add {type} to document" }
            };
        }

        return new OpResult
        {
            Ok = true,
            CreatedIds = new List<string> { id.ToString() }
        };
    }

    /// <summary>
    /// Builds the ObjectAttributes for a creation op from the optional name,
    /// layer and color arguments. The layer is resolved before any geometry is
    /// added, so a bad layer fails the whole call.
    /// </summary>
    private static ObjectAttributes BuildCreationAttributes(
        RhinoDoc doc, Dictionary<string, object?> args, string? name)
    {
        var attrs = new ObjectAttributes();

        if (!string.IsNullOrEmpty(name))
            attrs.Name = name;

        if (ArgHelper.HasNonNull(args, "layer"))
        {
            string reference = ArgHelper.GetString(args, "layer");
            attrs.LayerIndex = CreationAttributeHelper.ResolveLayer(
                doc, reference, "create_primitive").Index;
        }

        if (ArgHelper.HasNonNull(args, "color"))
        {
            string hex = ArgHelper.GetColorString(args);
            CreationAttributeHelper.ApplyColor(
                attrs, CreationAttributeHelper.ParseHexColor(hex));
        }

        return attrs;
    }

    /// <summary>
    /// Interpolated curves through a point set. With order:"given" the points
    /// form one curve in the given sequence, optionally closed. With
    /// order:"auto" the point order is reconstructed into one or more chains,
    /// each becoming its own curve.
    /// </summary>
    private static OpResult CreateInterpolatedCurves(
        RhinoDoc doc, Dictionary<string, object?> args, string? name)
    {
        // For order "given" these points are used in list order; for order "auto" they are indexed
        // by the chains that the reconstruction returns.
        List<Point3d> points = ArgHelper.GetPointArray(args, "points");

        int degree = ArgHelper.GetOptionalInt(args, "degree", 3);
        // The default degree is 3, so leaving out "degree" yields a cubic interpolation.
        if (degree < 1 || degree > MaxCurveDegree)
            throw new ArgumentException(
                $"Curve degree must be between 1 and {MaxCurveDegree}, got {degree}");

        // The null-forgiving operator relies on the default "given" being returned when "order" is
        // absent.
        string order = ArgHelper.GetOptionalEnum(args, "order", OpArgEnums.PointOrder, "given")!;
        // Any non-null "closed" is rejected with order "auto", even closed:false, because the
        // reconstruction reports its own closed flag per chain.
        if (order == "auto" && ArgHelper.HasNonNull(args, "closed"))
            throw new ArgumentException(
                "'closed' is only valid with order:\"given\" — order:\"auto\" derives " +
                "closure from the reconstruction");

        double tolerance = doc.ModelAbsoluteTolerance;
        // The closed flag is read even for order "auto", but ResolveChains ignores it on that
        // path.
        ChainReconstruction chains = ResolveChains(points, order,
            ArgHelper.GetOptionalBool(args, "closed", false), tolerance);

        // A failed reconstruction becomes AMBIGUOUS_ORDER with the reconstruction's own failure
        // text embedded, and no curve is added.
        if (!chains.Ok)
        {
            return new OpResult
            {
                Ok = false,
                Error = new ErrorInfo
                {
                    Code = "AMBIGUOUS_ORDER",
                    Message = $"Cannot reconstruct point order: {chains.Failure}. " +
                              "Pass the points in sequence with order:\"given\", " +
                              "or supply denser samples."
                }
            };
        }

        return AddChains(doc, args, name, points, chains, degree);
    }

    private static ChainReconstruction ResolveChains(
        List<Point3d> points, string order, bool closed, double tolerance)
    {
        // Given order is the identity chain, for example 4 points giving one chain [0,1,2,3], with
        // the caller's closed flag as its only Closed entry.
        if (order != "auto")
        {
            var one = new int[points.Count];
            for (int i = 0; i < points.Count; i++) one[i] = i;
            return new ChainReconstruction { Chains = new[] { one }, Closed = new[] { closed } };
        }

        // Points are flattened to [X,Y,Z] arrays for CurveReconstruction.Order, whose chains are
        // index lists back into the original points list.
        var doubles = new List<double[]>(points.Count);
        foreach (Point3d p in points) doubles.Add(new[] { p.X, p.Y, p.Z });
        return CurveReconstruction.Order(doubles, tolerance);
    }

    private static OpResult AddChains(
        RhinoDoc doc, Dictionary<string, object?> args, string? name,
        List<Point3d> points, ChainReconstruction chains, int degree)
    {
        // Attributes are built once before the loop, so a bad layer or color fails before the
        // first curve is added.
        var baseAttrs = BuildCreationAttributes(doc, args, name);
        var createdIds = new List<string>();
        // Chains and Closed are read with the same index, so the reconstruction must return one
        // closed flag per chain.
        for (int runIndex = 0; runIndex < chains.Chains.Count; runIndex++)
        {
            Curve? curve = BuildInterpolatedCurve(
                points, chains.Chains[runIndex], chains.Closed[runIndex], degree);
            if (curve == null)
            {
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo
                    {
                        Code = "GEOMETRY_FAILED",
                        Message = $"Interpolation failed for chain {runIndex + 1} of " +
                                  $"{chains.Chains.Count}"
                    }
                };
            }

            // Each chain gets its own copy so that renaming a later chain does not change the
            // attributes of curves already added.
            var attrs = baseAttrs.Duplicate();
            // The first chain keeps the plain name, and only chains from index 1 on get
            // GeometryHelper.IndexedName; an absent or empty name leaves every chain unnamed.
            if (runIndex > 0 && !string.IsNullOrEmpty(name))
                attrs.Name = GeometryHelper.IndexedName(name, runIndex);

            Guid id = doc.Objects.AddCurve(curve, attrs);
            if (id == Guid.Empty)
            {
                return new OpResult
                {
                    Ok = false,
                    Error = new ErrorInfo
                    {
                        Code = "ADD_FAILED",
                        Message = "Failed to add interpolated curve to document"
                    }
                };
            }

            // Ids are collected in chain order, so CreatedIds[i] corresponds to chain i.
            createdIds.Add(id.ToString());
        }

        return new OpResult
        {
            Ok = true,
            CreatedIds = createdIds,
            // Present on every result, single chain included.
            Data = new Dictionary<string, object?> { ["chain_count"] = chains.Chains.Count }
        };
    }

    private static Curve? BuildInterpolatedCurve(
        List<Point3d> points, int[] chain, bool closed, int degree)
    {
        // The capacity leaves room for the extra closing point that may be appended below.
        var chainPoints = new List<Point3d>(chain.Length + 1);
        foreach (int pointIndex in chain) chainPoints.Add(points[pointIndex]);

        // Closing repeats the first point at the end so the interpolation returns to its start,
        // for example A,B,C becoming A,B,C,A. This needs more than two points and an end that is
        // not already exactly at the start. With two points the closed flag has no effect.
        if (closed && chainPoints.Count > 2 &&
            chainPoints[0].DistanceTo(chainPoints[^1]) > 0)
        {
            chainPoints.Add(chainPoints[0]);
        }

        // A null result from the interpolation is reported by AddChains as GEOMETRY_FAILED for
        // that chain.
        return Curve.CreateInterpolatedCurve(chainPoints, degree);
    }

    // MARK: - Geometry creators

    private static bool IsCornerCentered(Dictionary<string, object?> args) =>
        ArgHelper.GetOptionalEnum(args, "anchor", OpArgEnums.CornerAnchor, "corner") == "center";

    /// <summary>
    /// A centered interval straddles zero, and a corner interval starts at zero; for example size
    /// 10 gives [-5,5] or [0,10]. A negative size such as -4 gives [0,-4] at a corner, which runs
    /// against the axis.
    /// </summary>
    private static Interval AxisInterval(double size, bool centered) =>
        centered ? new Interval(-size / 2, size / 2) : new Interval(0.0, size);

    /// <summary>
    /// Resolves the base point of a base/height primitive from the anchor enum
    /// (base | center): a centered anchor moves the base down half the height
    /// along the plane's Z axis.
    /// </summary>
    private static Point3d AnchoredBase(
        Dictionary<string, object?> args, Point3d basePoint, double height, Plane basePlane)
    {
        // For example a base at (0,0,0) with height 10 and anchor "center" yields (0,0,-5) along
        // the plane's Z axis, so the solid is centered on the given point.
        string anchor = ArgHelper.GetOptionalEnum(args, "anchor", OpArgEnums.BaseAnchor, "base")!;
        return anchor == "center"
            ? basePoint - basePlane.ZAxis * (height / 2)
            : basePoint;
    }

    private static GeometryBase CreateLine(Dictionary<string, object?> args)
    {
        Point3d from = ArgHelper.GetPoint3d(args, "from");
        Point3d to = ArgHelper.GetPoint3d(args, "to");
        return new LineCurve(from, to);
    }

    private static GeometryBase CreatePolyline(Dictionary<string, object?> args)
    {
        List<Point3d> points = ArgHelper.GetPointArray(args, "points");
        // Two points are the minimum for a single segment, and fewer is rejected before a
        // PolylineCurve is built.
        if (points.Count < 2)
            throw new ArgumentException("Polyline requires at least 2 points");
        return new PolylineCurve(points);
    }

    private static GeometryBase CreateCircle(Dictionary<string, object?> args)
    {
        Plane plane = GeometryHelper.PlaneFromCenter(args, "normal");
        double radius = ArgHelper.GetDouble(args, "radius");
        // Zero and negative radii are both rejected.
        if (radius <= 0)
            throw new ArgumentException("Circle radius must be positive");

        var circle = new Circle(plane, radius);
        return circle.ToNurbsCurve();
    }

    private static GeometryBase CreateArc(Dictionary<string, object?> args)
    {
        // start_angle/end_angle are measured from the plane's local X axis.
        Point3d center = ArgHelper.GetPoint3d(args, "center");
        // The requested center becomes the origin of the parsed frame, so the arc's rotation below
        // pivots about that center.
        Plane plane = TransformHelper.ParseAxesFrame(args, "plane", center);

        double radius = ArgHelper.GetDouble(args, "radius");
        if (radius <= 0)
            throw new ArgumentException("Arc radius must be positive");

        double startAngle = ArgHelper.GetDouble(args, "start_angle");
        double endAngle = ArgHelper.GetDouble(args, "end_angle");
        // Equal angles are rejected because the span would be zero; a span of exactly 360 passes
        // and becomes a full circle.
        if (Math.Abs(endAngle - startAngle) < 1e-10)
            throw new ArgumentException("Arc must have non-zero angular span (start_angle == end_angle)");

        // Normalize: if the span is negative, wrap by +360.
        double angleDiff = endAngle - startAngle;
        // Wrapping makes the arc always run counterclockwise from start to end; for example start
        // 300 and end 30 give -270, which becomes a 90 degree span.
        if (angleDiff < 0) angleDiff += 360;

        // The arc is built starting at the plane's X axis and then rotated by
        // the start angle about the plane normal through the plane origin.
        double startRad = startAngle * Math.PI / 180.0;
        double spanRad = angleDiff * Math.PI / 180.0;

        var arc = new Arc(plane, radius, spanRad);
        // The rotation is skipped when the start angle is zero, since the unrotated arc already
        // starts on the X axis; for example start 90 and end 180 build a 90 degree arc from X and
        // then turn it to run from +Y to -X.
        if (Math.Abs(startAngle) > 1e-10)
        {
            NurbsCurve nurbsArc = arc.ToNurbsCurve();
            Transform xform = Transform.Rotation(startRad, plane.Normal, plane.Origin);
            nurbsArc.Transform(xform);
            return nurbsArc;
        }
        return arc.ToNurbsCurve();
    }

    private static GeometryBase CreateEllipse(Dictionary<string, object?> args)
    {
        Point3d center = ArgHelper.GetPoint3d(args, "center");
        Plane plane = TransformHelper.ParseAxesFrame(args, "plane", center);

        double radiusX = ArgHelper.GetDouble(args, "radius_x");
        double radiusY = ArgHelper.GetDouble(args, "radius_y");
        // Each radius is checked separately so the error names the failing axis.
        if (radiusX <= 0) throw new ArgumentException("Ellipse radius_x must be positive");
        if (radiusY <= 0) throw new ArgumentException("Ellipse radius_y must be positive");

        var ellipse = new Ellipse(plane, radiusX, radiusY);
        return ellipse.ToNurbsCurve();
    }

    private static GeometryBase CreateRectangle(Dictionary<string, object?> args)
    {
        Point3d origin = ArgHelper.GetPoint3d(args, "origin");
        Plane plane = TransformHelper.ParseAxesFrame(args, "plane", origin);

        double width = ArgHelper.GetDouble(args, "width");
        double height = ArgHelper.GetDouble(args, "height");
        if (width <= 0) throw new ArgumentException("Rectangle width must be positive");
        if (height <= 0) throw new ArgumentException("Rectangle height must be positive");

        // With anchor "center" the rectangle is centered on origin; otherwise origin is its corner
        // and the rectangle extends along +X and +Y.
        bool centered = IsCornerCentered(args);
        var rect = new Rectangle3d(plane,
            AxisInterval(width, centered),
            AxisInterval(height, centered));
        // The rectangle is returned as a closed polyline curve rather than a surface.
        return rect.ToPolyline().ToPolylineCurve();
    }

    private static GeometryBase CreatePolygon(Dictionary<string, object?> args)
    {
        Point3d center = ArgHelper.GetPoint3d(args, "center");
        Plane plane = TransformHelper.ParseAxesFrame(args, "plane", center);

        double radius = ArgHelper.GetDouble(args, "radius");
        if (radius <= 0) throw new ArgumentException("Polygon radius must be positive");

        int sides = ArgHelper.GetInt(args, "sides");
        // Fewer than three sides cannot enclose an area, so they are rejected.
        if (sides < 3) throw new ArgumentException("Polygon requires at least 3 sides");

        var points = new List<Point3d>();
        // The loop runs to i == sides so the last vertex repeats the first and closes the polygon;
        // for example 4 sides produce 5 points at 0, 90, 180, 270 and 360 degrees.
        for (int i = 0; i <= sides; i++)
        {
            double angle = 2 * Math.PI * i / sides;
            Point3d pt = center + radius * Math.Cos(angle) * plane.XAxis
                         + radius * Math.Sin(angle) * plane.YAxis;
            points.Add(pt);
        }
        return new PolylineCurve(points);
    }

    private static GeometryBase CreateSpiral(Dictionary<string, object?> args)
    {
        Point3d axisStart = ArgHelper.GetPoint3d(args, "axis_start");
        Point3d axisEnd = ArgHelper.GetPoint3d(args, "axis_end");
        Vector3d axis = axisEnd - axisStart;
        // Unitize returns false for a zero-length vector, so coincident axis points are rejected
        // here.
        if (!axis.Unitize())
            throw new ArgumentException("Spiral axis_start and axis_end must differ");

        Point3d radiusPoint = ArgHelper.GetPoint3d(args, "radius_point");
        double turns = ArgHelper.GetDouble(args, "turns");
        if (turns <= 0) throw new ArgumentException("Spiral turns must be positive");

        // The starting radius is the distance from axis_start to radius_point, and end_radius
        // defaults to it, which gives a helix of constant radius.
        double startRadius = axisStart.DistanceTo(radiusPoint);
        double endRadius = ArgHelper.GetOptionalDouble(args, "end_radius", startRadius);

        // pitch (rise per turn) and height (total rise) are two ways to state
        // the same rise; height is converted to a pitch and wins when both are given.
        bool heightGiven = ArgHelper.HasNonNull(args, "height");
        bool pitchGiven = ArgHelper.HasNonNull(args, "pitch");
        double totalHeight = ArgHelper.GetOptionalDouble(args, "height", 0.0);
        double pitch;
        // Height is divided across the turns, for example height 30 over 3 turns giving a pitch of
        // 10, and a given pitch is then ignored.
        if (heightGiven)
            pitch = totalHeight / turns;
        else if (pitchGiven)
            pitch = ArgHelper.GetDouble(args, "pitch");
        else
            throw new ArgumentException(
                "Spiral requires either 'pitch' (rise per turn) or 'height' (total rise)");

        return NurbsCurve.CreateSpiral(axisStart, axis, radiusPoint,
            pitch, turns, startRadius, endRadius);
    }

    // MARK: - Surface primitives

    private static GeometryBase CreateRectangleSurface(Dictionary<string, object?> args)
    {
        // The sign of width/height gives the direction from the anchor
        // (positive = along +X/+Y, negative = against).
        Point3d origin = ArgHelper.GetPoint3d(args, "origin");
        // Unlike the curve rectangle, width and height are not checked here, so their sign picks
        // the direction from the anchor through AxisInterval.
        Plane plane = TransformHelper.ParseAxesFrame(args, "plane", origin);

        double width = ArgHelper.GetDouble(args, "width");
        double height = ArgHelper.GetDouble(args, "height");

        bool centered = IsCornerCentered(args);
        var xInterval = AxisInterval(width, centered);
        var yInterval = AxisInterval(height, centered);

        return new PlaneSurface(plane, xInterval, yInterval);
    }

    private static GeometryBase CreateSphereSurface(Dictionary<string, object?> args)
    {
        Point3d center = ArgHelper.GetPoint3d(args, "center");
        // The radius is passed to Sphere unchecked.
        double radius = ArgHelper.GetDouble(args, "radius");

        var sphere = new Sphere(center, radius);
        return NurbsSurface.CreateFromSphere(sphere);
    }

    private static GeometryBase CreateConeSurface(Dictionary<string, object?> args)
    {
        Point3d basePoint = ArgHelper.GetPoint3d(args, "base");
        Plane plane = TransformHelper.ParseAxesFrame(args, "plane", basePoint);
        double radius = ArgHelper.GetDouble(args, "radius");
        double height = ArgHelper.GetDouble(args, "height");

        // Cone puts its apex at the plane origin and extends along the plane normal by the height.
        // Aiming that normal down -Z from an apex one height above the anchored base places the
        // base circle on the anchored base; for example base (0,0,0), height 10 and anchor
        // "center" put the apex at (0,0,5).
        Point3d apex = AnchoredBase(args, basePoint, height, plane) + plane.ZAxis * height;
        var basePlane = new Plane(apex, -plane.ZAxis);

        var cone = new Cone(basePlane, height, radius);
        return NurbsSurface.CreateFromCone(cone);
    }

    private static GeometryBase CreateCylinderSurface(Dictionary<string, object?> args)
    {
        Point3d basePoint = ArgHelper.GetPoint3d(args, "base");
        Plane plane = TransformHelper.ParseAxesFrame(args, "plane", basePoint);
        double radius = ArgHelper.GetDouble(args, "radius");
        double height = ArgHelper.GetDouble(args, "height");

        // The base circle lies in a plane through the anchored bottom with the frame's Z axis as
        // normal, and the cylinder rises from it by height along that axis.
        Point3d bottom = AnchoredBase(args, basePoint, height, plane);
        var circle = new Circle(new Plane(bottom, plane.ZAxis), radius);
        var cylinder = new Cylinder(circle, height);
        return NurbsSurface.CreateFromCylinder(cylinder);
    }

    private static GeometryBase CreateTorusSurface(Dictionary<string, object?> args)
    {
        Point3d center = ArgHelper.GetPoint3d(args, "center");
        Plane plane = TransformHelper.ParseAxesFrame(args, "plane", center);
        double majorRadius = ArgHelper.GetDouble(args, "major_radius");
        double minorRadius = ArgHelper.GetDouble(args, "minor_radius");

        // The torus lies in the parsed frame centered on center, with both radii passed through
        // unchecked.
        var torus = new Torus(plane, majorRadius, minorRadius);
        return NurbsSurface.CreateFromTorus(torus);
    }

    // MARK: - Solid primitives

    private static GeometryBase CreateBox(Dictionary<string, object?> args)
    {
        // The sign of each size component gives the direction from the anchor
        // (positive = along +X/+Y/+Z, negative = against).
        Point3d origin = ArgHelper.GetPoint3d(args, "origin");
        Plane plane = TransformHelper.ParseAxesFrame(args, "plane", origin);
        // The three size components map in order to the frame's X, Y and Z intervals.
        double[] size = ArgHelper.GetVec3(args, "size");

        bool centered = IsCornerCentered(args);

        var box = new Box(plane,
            AxisInterval(size[0], centered),
            AxisInterval(size[1], centered),
            AxisInterval(size[2], centered));
        // The box is returned as a brep, which makes it a closed solid rather than a surface.
        return box.ToBrep();
    }

    private static GeometryBase CreateSphere(Dictionary<string, object?> args)
    {
        Point3d center = ArgHelper.GetPoint3d(args, "center");
        double radius = ArgHelper.GetDouble(args, "radius");

        var sphere = new Sphere(center, radius);
        // As a brep the sphere is added as a solid, unlike sphere_surface, which returns a NURBS
        // surface.
        return sphere.ToBrep();
    }

    private static GeometryBase CreateCone(Dictionary<string, object?> args)
    {
        Point3d basePoint = ArgHelper.GetPoint3d(args, "base");
        Plane plane = TransformHelper.ParseAxesFrame(args, "plane", basePoint);
        double radius = ArgHelper.GetDouble(args, "radius");
        double height = ArgHelper.GetDouble(args, "height");

        Point3d apex = AnchoredBase(args, basePoint, height, plane) + plane.ZAxis * height;
        var basePlane = new Plane(apex, -plane.ZAxis);

        var cone = new Cone(basePlane, height, radius);
        // The apex and base plane match CreateConeSurface, and this version also caps the base
        // circle.
        return cone.ToBrep(true); // capped
    }

    private static GeometryBase CreateCylinder(Dictionary<string, object?> args)
    {
        Point3d basePoint = ArgHelper.GetPoint3d(args, "base");
        Plane plane = TransformHelper.ParseAxesFrame(args, "plane", basePoint);
        double radius = ArgHelper.GetDouble(args, "radius");
        double height = ArgHelper.GetDouble(args, "height");

        Point3d bottom = AnchoredBase(args, basePoint, height, plane);
        var circle = new Circle(new Plane(bottom, plane.ZAxis), radius);
        var cylinder = new Cylinder(circle, height);
        // Unlike cylinder_surface, this version is capped at both ends.
        return cylinder.ToBrep(true, true); // capped both ends
    }

    private static GeometryBase? CreateTorus(Dictionary<string, object?> args)
    {
        Point3d center = ArgHelper.GetPoint3d(args, "center");
        Plane plane = TransformHelper.ParseAxesFrame(args, "plane", center);
        double majorRadius = ArgHelper.GetDouble(args, "major_radius");
        double minorRadius = ArgHelper.GetDouble(args, "minor_radius");

        var torus = new Torus(plane, majorRadius, minorRadius);
        // ToRevSurface can return null, and the null then travels through ExecuteCore and is
        // reported as GEOMETRY_FAILED.
        Surface? surface = torus.ToRevSurface();
        return surface?.ToBrep();
    }

    // MARK: - Reference geometry

    private static GeometryBase CreatePoint(Dictionary<string, object?> args)
    {
        Point3d location = ArgHelper.GetPoint3d(args, "location");
        // A bare point object is added with no geometry checks besides reading "location".
        return new Point(location);
    }
}
