/*
 * Builds a single Rhino geometry object from a primitive type name and an argument dictionary,
 * adds it to the document and returns the new object id. Execute reads "type" and "name",
 * dispatches through a switch to one static builder, then turns a null geometry or an empty Guid
 * from the document into a GEOMETRY_FAILED or ADD_FAILED result. Builders read values through
 * ArgHelper and GeometryHelper, and several check ranges and throw ArgumentException, as an
 * unknown type does, so such input surfaces as an exception rather than an OpResult. The builders
 * produce curves, NURBS surfaces, closed Breps and a point, and the ref store passed to Execute is
 * not read here.
 */
using DalnoRel.Server.Models;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace DalnoRel.Server.Ops;

public class CreatePrimitiveOp : IOp
{
    public string Name => "create_primitive";

    /// <summary>
    /// Values are read before dispatch, so "name" is requested for every primitive type, even
    /// though only the attributes use it.
    /// </summary>
    public OpResult Execute(RhinoDoc doc, Dictionary<string, object?> args, RefStore refs)
    {
        var type = ArgHelper.GetString(args, "type");
        var name = ArgHelper.GetString(args, "name");

        // Each arm returns a GeometryBase; a builder can still return null, as CreateTorus does
        // when ToRevSurface yields null, which the check below reports.
        var geom = type switch
        {
            "line" => CreateLine(args),
            "polyline" => CreatePolyline(args),
            "circle" => CreateCircle(args),
            "arc" => CreateArc(args),
            "ellipse" => CreateEllipse(args),
            "rectangle" => CreateRectangle(args),
            "polygon" => CreatePolygon(args),
            "spiral" => CreateSpiral(args),
            "plane_surface" => CreatePlaneSurface(args),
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

        if (geom is null)
            return new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "GEOMETRY_FAILED", Message = $"Failed to create {type} geometry" }
            };

        // The caller's name becomes the object's Name attribute; all other attributes keep their
        // defaults.
        var attrs = new ObjectAttributes { Name = name };
        var id = doc.Objects.Add(geom, attrs);

        // Objects.Add signals failure by returning Guid.Empty rather than throwing.
        if (id == Guid.Empty)
            return new OpResult
            {
                Ok = false,
                Error = new ErrorInfo { Code = "ADD_FAILED", Message = $"Failed to add {type} to document" }
            };

        return new OpResult { Ok = true, CreatedIds = [id.ToString()] };
    }

    // --- Curve primitives ---

    private static GeometryBase CreateLine(Dictionary<string, object?> args)
    {
        var from = ArgHelper.GetPoint3d(args, "from");
        var to = ArgHelper.GetPoint3d(args, "to");
        return new LineCurve(from, to);
    }

    private static GeometryBase CreatePolyline(Dictionary<string, object?> args)
    {
        var points = ArgHelper.GetPointArray(args, "points");
        // Fewer than two points cannot form a segment, so the call is rejected before building the
        // curve.
        if (points.Count < 2)
            throw new ArgumentException("Polyline requires at least 2 points");
        return new PolylineCurve(points);
    }

    private static GeometryBase CreateCircle(Dictionary<string, object?> args)
    {
        // The circle lies in the plane built from the center and "normal" arguments, and it is
        // returned as a NURBS curve rather than a Circle struct.
        var plane = GeometryHelper.PlaneFromCenter(
            args,
            "normal"
        );
        var radius = ArgHelper.GetDouble(args, "radius");
        if (radius <= 0) throw new ArgumentException("Circle radius must be positive");
        var circle = new Circle(plane, radius);
        return circle.ToNurbsCurve();
    }

    private static GeometryBase CreateArc(Dictionary<string, object?> args)
    {
        var plane = GeometryHelper.PlaneFromCenter(args, "normal");
        var radius = ArgHelper.GetDouble(args, "radius");
        if (radius <= 0) throw new ArgumentException("Arc radius must be positive");
        var startAngle = ArgHelper.GetDouble(args, "start_angle");
        var endAngle = ArgHelper.GetDouble(args, "end_angle");

        // Angles are in degrees, and a negative span wraps to run forward: start 300 and end 60
        // give -240, then 120 degrees through 0. Equal angles are rejected, since they would give
        // an empty arc.
        var sweepDeg = endAngle - startAngle;
        if (Math.Abs(sweepDeg) < 1e-10)
            throw new ArgumentException("Arc must have non-zero angular span (start_angle == end_angle)");
        if (sweepDeg < 0) sweepDeg += 360.0;

        const double DegToRad = Math.PI / 180.0;
        var startRad = startAngle * DegToRad;
        var sweepRad = sweepDeg * DegToRad;

        // Example: start 90, end 180 gives a 90 degree arc from the plane's XAxis to its YAxis,
        // and the rotation below turns it to run from YAxis to -XAxis.
        var arc = new Arc(plane, radius, sweepRad);
        // Rhino's Arc(plane, radius, angle) sweeps from the plane's XAxis.
        // Rotate the resulting curve so it starts at the requested angle.
        if (Math.Abs(startAngle) > 1e-10)
        {
            var curve = arc.ToNurbsCurve();
            // The rotation is about the plane normal through the plane origin, so the arc stays on
            // the same circle and only its start point moves.
            var xform = Transform.Rotation(startRad, plane.Normal, plane.Origin);
            curve.Transform(xform);
            return curve;
        }
        return arc.ToNurbsCurve();
    }

    private static GeometryBase CreateEllipse(Dictionary<string, object?> args)
    {
        var plane = GeometryHelper.PlaneFromCenter(
            args,
            "normal"
        );

        // In Rhino's Ellipse, rx lies along the plane's XAxis and ry along its YAxis; both must be
        // positive.
        var rx = ArgHelper.GetDouble(args, "rx");
        var ry = ArgHelper.GetDouble(args, "ry");
        if (rx <= 0) throw new ArgumentException("Ellipse rx must be positive");
        if (ry <= 0) throw new ArgumentException("Ellipse ry must be positive");

        var ellipse = new Ellipse(plane, rx, ry);
        return ellipse.ToNurbsCurve();
    }

    private static GeometryBase CreateRectangle(Dictionary<string, object?> args)
    {
        // The rectangle has one corner at the plane origin and extends width along the plane's
        // XAxis and height along its YAxis, and it is returned as a closed polyline curve.
        var plane = GeometryHelper.PlaneFromArgs(args, "origin", "normal");
        var width = ArgHelper.GetDouble(args, "width");
        var height = ArgHelper.GetDouble(args, "height");
        if (width <= 0) throw new ArgumentException("Rectangle width must be positive");
        if (height <= 0) throw new ArgumentException("Rectangle height must be positive");

        var rect = new Rectangle3d(plane, width, height);
        return rect.ToPolyline().ToPolylineCurve();
    }

    private static GeometryBase CreatePolygon(Dictionary<string, object?> args)
    {
        var plane = GeometryHelper.PlaneFromCenter(
            args,
            "normal"
        );
        var radius = ArgHelper.GetDouble(args, "radius");
        if (radius <= 0) throw new ArgumentException("Polygon radius must be positive");
        var sides = ArgHelper.GetInt(args, "sides");
        if (sides < 3) throw new ArgumentException("Polygon requires at least 3 sides");

        var points = new List<Point3d>();
        // The loop runs sides + 1 times, so the last point, at angle 2π, repeats the first and
        // closes the polyline. Example: sides = 4 gives angles 0, 90, 180, 270 and 360 degrees,
        // five points forming a square whose vertices lie on the circle of the given radius.
        for (var i = 0; i <= sides; i++)
        {
            var angle = 2 * Math.PI * i / sides;
            var pt = plane.Origin
                     + radius * Math.Cos(angle) * plane.XAxis
                     + radius * Math.Sin(angle) * plane.YAxis;
            points.Add(pt);
        }

        return new PolylineCurve(points);
    }

    private static GeometryBase CreateSpiral(Dictionary<string, object?> args)
    {
        var axisStart = ArgHelper.GetPoint3d(
            args,
            "axis_start"
        );
        var axisDir = ArgHelper.GetVector3d(
            args,
            "axis_dir"
        );
        var radiusPoint = ArgHelper.GetPoint3d(args, "radius_point");
        var turns = ArgHelper.GetDouble(args, "turns");
        if (turns <= 0) throw new ArgumentException("Spiral turns must be positive");

        // The start radius is the straight distance from axis_start to radius_point, and
        // end_radius defaults to it, which keeps the radius constant over all turns.
        var startRadius = axisStart.DistanceTo(radiusPoint);
        var endRadius = ArgHelper.GetOptionalDouble(args, "end_radius", startRadius);

        // When height is present it takes priority over pitch and is spread over the turns: height
        // 10 with 4 turns gives pitch 2.5. With neither key the pitch is 0, so the spiral stays
        // flat.
        var hasHeight = args.ContainsKey("height");
        var hasPitch = args.ContainsKey("pitch");
        var height = ArgHelper.GetOptionalDouble(args, "height", 0);

        double pitch;
        if (hasHeight) pitch = height / turns;
        else if (hasPitch) pitch = ArgHelper.GetDouble(args, "pitch");
        else pitch = 0;

        return NurbsCurve.CreateSpiral(axisStart, axisDir, radiusPoint,
            pitch, turns, startRadius, endRadius);
    }

    // --- Surface primitives ---

    private static GeometryBase CreatePlaneSurface(Dictionary<string, object?> args)
    {
        var plane = GeometryHelper.PlaneFromArgs(args, "origin", "normal");
        var width = ArgHelper.GetDouble(args, "width");
        var height = ArgHelper.GetDouble(args, "height");

        // The surface spans from the plane origin to width along the plane's XAxis and to height
        // along its YAxis.
        var intervalX = new Interval(0, width);
        var intervalY = new Interval(0, height);
        return new PlaneSurface(plane, intervalX, intervalY);
    }

    private static GeometryBase CreateSphereSurface(Dictionary<string, object?> args)
    {
        var center = ArgHelper.GetPoint3d(args, "center");
        var radius = ArgHelper.GetDouble(args, "radius");

        var sphere = new Sphere(center, radius);
        return NurbsSurface.CreateFromSphere(sphere);
    }

    private static GeometryBase CreateConeSurface(Dictionary<string, object?> args)
    {
        var basePt = ArgHelper.GetPoint3d(args, "base");
        var radius = ArgHelper.GetDouble(args, "radius");
        var height = ArgHelper.GetDouble(args, "height");

        // The cone plane's origin is the apex, placed height above the base and pointing down -Z,
        // so the base circle lands on the base point. Example: base (0,0,0), height 5 puts the
        // apex at (0,0,5) and the base circle at z = 0. The axis is always world Z.
        var plane = new Plane(basePt + Vector3d.ZAxis * height, -Vector3d.ZAxis);
        var cone = new Cone(plane, height, radius);
        return NurbsSurface.CreateFromCone(cone);
    }

    private static GeometryBase CreateCylinderSurface(Dictionary<string, object?> args)
    {
        var basePt = ArgHelper.GetPoint3d(args, "base");
        var radius = ArgHelper.GetDouble(args, "radius");
        var height = ArgHelper.GetDouble(args, "height");

        // Cylinder axis runs along Z from base to base+height.
        var plane = new Plane(basePt, Vector3d.ZAxis);
        // The base circle lies in a world-Z plane through the base point, and the cylinder runs
        // height along that normal.
        var circle = new Circle(plane, radius);
        var cyl = new Cylinder(circle, height);
        return NurbsSurface.CreateFromCylinder(cyl);
    }

    private static GeometryBase CreateTorusSurface(Dictionary<string, object?> args)
    {
        var center = ArgHelper.GetPoint3d(args, "center");
        var majorRadius = ArgHelper.GetDouble(args, "major_radius");
        var minorRadius = ArgHelper.GetDouble(args, "minor_radius");

        // The torus always lies in a plane through the center parallel to the world XY plane.
        var plane = new Plane(center, Vector3d.ZAxis);
        var torus = new Torus(plane, majorRadius, minorRadius);
        return NurbsSurface.CreateFromTorus(torus);
    }

    // --- Solid box ---

    private static GeometryBase CreateBox(Dictionary<string, object?> args)
    {
        var origin = ArgHelper.GetPoint3d(args, "origin");
        // Size is read by index as x, y and z extents. Example: origin (1,1,0) with size [2,3,4]
        // gives a box whose opposite corner is (3,4,4), aligned with the world axes.
        var size = ArgHelper.GetVec3(args, "size");

        var plane = new Plane(origin, Vector3d.ZAxis);
        var box = new Box(plane, new Interval(0, size[0]), new Interval(0, size[1]), new Interval(0, size[2]));
        return box.ToBrep();
    }

    // --- Solid primitives ---

    private static GeometryBase CreateSphere(Dictionary<string, object?> args)
    {
        var center = ArgHelper.GetPoint3d(args, "center");
        var radius = ArgHelper.GetDouble(args, "radius");

        var sphere = new Sphere(center, radius);
        // Unlike sphere_surface, this returns a Brep built from the same Sphere.
        return sphere.ToBrep();
    }

    private static GeometryBase CreateCone(Dictionary<string, object?> args)
    {
        var basePt = ArgHelper.GetPoint3d(args, "base");
        var radius = ArgHelper.GetDouble(args, "radius");
        var height = ArgHelper.GetDouble(args, "height");

        // The apex and axis are set up as in CreateConeSurface, so the base circle sits on the
        // base point.
        var plane = new Plane(basePt + Vector3d.ZAxis * height, -Vector3d.ZAxis);
        var cone = new Cone(plane, height, radius);
        // The argument caps the base circle, so the cone comes back as a closed solid.
        return cone.ToBrep(true);
    }

    private static GeometryBase CreateCylinder(Dictionary<string, object?> args)
    {
        var basePt = ArgHelper.GetPoint3d(args, "base");
        var radius = ArgHelper.GetDouble(args, "radius");
        var height = ArgHelper.GetDouble(args, "height");

        var plane = new Plane(basePt, Vector3d.ZAxis);
        var circle = new Circle(plane, radius);
        var cyl = new Cylinder(circle, height);
        // Both caps are added, giving a closed solid between base and base + height along Z.
        return cyl.ToBrep(true, true);
    }

    private static GeometryBase CreateTorus(Dictionary<string, object?> args)
    {
        var center = ArgHelper.GetPoint3d(args, "center");
        var majorRadius = ArgHelper.GetDouble(args, "major_radius");
        var minorRadius = ArgHelper.GetDouble(args, "minor_radius");

        var plane = new Plane(center, Vector3d.ZAxis);
        var torus = new Torus(plane, majorRadius, minorRadius);
        // When ToRevSurface returns null, the null-conditional passes null on to Execute, which
        // reports GEOMETRY_FAILED.
        return torus.ToRevSurface()?.ToBrep();
    }

    private static GeometryBase CreatePoint(Dictionary<string, object?> args)
    {
        var location = ArgHelper.GetPoint3d(args, "location");
        // The point is stored as Point geometry so it can go through the same Objects.Add path as
        // the other primitives.
        return new Point(location);
    }
}
