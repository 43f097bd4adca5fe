/*
 * Turns Brep–Brep intersection curves and Mesh–Mesh intersection polylines into inputs for
 * ContactPlaneFilterCore, then rebuilds the elements it keeps. A Filter method first rejects an
 * unusable tolerance, turns each element into a flat x,y,z sample run and each input face into a
 * planar polygon with orientation data, then calls Classify and logs a summary. The matching
 * Materialize method must later get the same element array and the result. Each kept element is
 * returned whole, or cut into the pieces its sample runs name, or returned whole again if cutting
 * fails. The run indices count samples made by SampleCurve or FlattenPolyline, so both phases must
 * sample each element the same way.
 */
using Rhino.Collections;
using Rhino.Geometry;

namespace DalnoRel.Server.Ops;

// Brep x Brep and Mesh x Mesh bridge between RhinoCommon geometry and the ContactPlaneFilterCore:
// intersection elements are sampled into flat coordinate runs, input faces into outward planar
// polygons, and the core decides which elements (or parts of them) are kept.
internal static class ContactPlaneFilter
{
    // A usable model tolerance is positive AND finite. A bad value is rejected at the boundary
    // before the core can run.
    private static bool IsUsableTolerance(double modelTolerance) =>
        double.IsFinite(modelTolerance) && modelTolerance > 0;

    // Shared invalid-tolerance branch for both pair families: warn with the pair kind, then
    // pass every element through unfiltered.
    private static ContactPlaneFilterResult WarnUnusableTolerance(
        string pairKind, double modelTolerance, int elementCount)
    {
        // The event tells a NaN or infinite tolerance ("non_finite") apart from a zero or negative
        // one ("non_positive"), so NaN logs non_finite and -0.001 logs non_positive.
        Log.Warn(new PluginLogEvent(
            "COLLISION_ARTIFACT_FILTER_TOLERANCE_INVALID",
            new Dictionary<string, object?>
            {
                ["pair_type"] = pairKind,
                ["tolerance_status"] = double.IsFinite(modelTolerance) ? "non_positive" : "non_finite",
                ["element_count"] = elementCount,
            }));
        // No faces are extracted and no elements are sampled; the core only gets the element
        // count.
        return ContactPlaneFilterCore.PassThrough(elementCount);
    }

    // Debug telemetry: counts of derived contact planes and split elements only; plane
    // origins and normals are not logged.
    private static void LogDerivedPlanes(
        string pairKind, ContactPlaneFilterResult result, bool orientedA, bool orientedB)
    {
        // With no derived contact planes nothing is logged, not even at debug level.
        if (result.ContactPlanes.Count == 0)
            return;

        var split = 0;
        // An element counts as split when its kept run list is non-empty, because an empty list is
        // what materialization reads as "keep the whole element".
        foreach (var runs in result.KeptRuns)
        {
            if (runs.Count > 0)
                split++;
        }

        Log.Debug(new PluginLogEvent(
            "COLLISION_CONTACT_PLANES",
            new Dictionary<string, object?>
            {
                ["pair_type"] = pairKind,
                ["contact_plane_count"] = result.ContactPlanes.Count,
                ["split_count"] = split,
                ["a_oriented"] = orientedA,
                ["b_oriented"] = orientedB,
            }));
    }

    // ------------------------------------------------------------------ Brep x Brep
    internal static ContactPlaneFilterResult FilterBrepCurves(
        Curve[] curves, Brep inputA, Brep inputB, double modelTolerance)
    {
        if (!IsUsableTolerance(modelTolerance))
            return WarnUnusableTolerance("Brep x Brep", modelTolerance, curves.Length);

        // IsSolid is the orientation flag handed to Classify next to each Brep's faces.
        var orientedA = inputA.IsSolid;
        var orientedB = inputB.IsSolid;

        // Runs are added in the same order as curves, so the indices in the result point back into
        // the curves array that MaterializeKeptCurves receives.
        var runs = new List<double[]>(curves.Length);
        foreach (var curve in curves)
            runs.Add(SampleCurve(curve));

        var result = ContactPlaneFilterCore.Classify(
            runs,
            ExtractBrepFaces(inputA, modelTolerance), orientedA,
            ExtractBrepFaces(inputB, modelTolerance), orientedB,
            modelTolerance);
        LogDerivedPlanes("Brep x Brep", result, orientedA, orientedB);
        return result;
    }

    internal static ContactPlaneFilterResult FilterMeshPolylines(
        Polyline[] polylines, Mesh inputA, Mesh inputB, double modelTolerance)
    {
        if (!IsUsableTolerance(modelTolerance))
            return WarnUnusableTolerance("Mesh x Mesh", modelTolerance, polylines.Length);

        // For meshes, IsClosed plays the role that IsSolid plays for Breps.
        var orientedA = inputA.IsClosed;
        var orientedB = inputB.IsClosed;

        var runs = new List<double[]>(polylines.Length);
        foreach (var polyline in polylines)
            runs.Add(FlattenPolyline(polyline));

        var result = ContactPlaneFilterCore.Classify(
            runs,
            ExtractMeshFaces(inputA), orientedA,
            ExtractMeshFaces(inputB), orientedB,
            modelTolerance);
        LogDerivedPlanes("Mesh x Mesh", result, orientedA, orientedB);
        return result;
    }

    private static double[] SampleCurve(Curve curve)
    {
        // A polyline-shaped curve is sampled at its exact vertices, so sample index i is vertex i.
        // AppendCurveRuns makes the same test first, and that keeps run indices meaningful when
        // the curve is cut.
        if (curve.TryGetPolyline(out var polyline))
            return FlattenPolyline(polyline);

        // Any other curve gets the parameters of 33 points: 32 equal segments plus both ends.
        var parameters = SampleParameters(curve);
        if (parameters == null || parameters.Length == 0)
            return Array.Empty<double>();

        // Point i fills slots 3i, 3i+1 and 3i+2, so sample 2 sits at indices 6–8.
        var flat = new double[parameters.Length * 3];
        for (var i = 0; i < parameters.Length; i++)
        {
            var point = curve.PointAt(parameters[i]);
            flat[i * 3] = point.X;
            flat[i * 3 + 1] = point.Y;
            flat[i * 3 + 2] = point.Z;
        }

        // Only closed curves get a seam point, which may make the run one point longer than the
        // parameter array.
        return curve.IsClosed ? EnsureSeamDuplicate(flat) : flat;
    }

    // 32 segments, ends included.
    private static double[] SampleParameters(Curve curve) =>
        curve.DivideByCount(32, true);

    // A closed curve's sample chain need not repeat its start point at the end. Appending one
    // duplicate of the first sample records the seam explicitly; a chain that already ends on
    // its start point is left untouched.
    private static double[] EnsureSeamDuplicate(double[] flat)
    {
        // tail is the index of the last point's X, so a 33-point run (99 doubles) has its last
        // point at 96–98.
        var tail = flat.Length - 3;
        // The comparison is exact: a last point that differs from the first by any amount counts
        // as open and gets a duplicate.
        var open = flat[0] != flat[tail] || flat[1] != flat[tail + 1] || flat[2] != flat[tail + 2];
        if (!open)
            return flat;

        // Example: 33 points become 34, and the new sample index 33 has no entry in the parameter
        // array (see ParameterAt).
        var wrapped = new double[flat.Length + 3];
        Array.Copy(flat, wrapped, flat.Length);
        wrapped[flat.Length] = flat[0];
        wrapped[flat.Length + 1] = flat[1];
        wrapped[flat.Length + 2] = flat[2];
        return wrapped;
    }

    private static double[] FlattenPolyline(Polyline polyline)
    {
        // The repeated closing point of a closed polyline is kept here. ExtractOuterLoop drops it.
        var flat = new double[polyline.Count * 3];
        for (var i = 0; i < polyline.Count; i++)
        {
            var point = polyline[i];
            flat[i * 3] = point.X;
            flat[i * 3 + 1] = point.Y;
            flat[i * 3 + 2] = point.Z;
        }

        return flat;
    }

    // ------------------------------------------------------------------ materialization

    internal static List<Curve> MaterializeKeptCurves(
        Curve[] curves, ContactPlaneFilterResult result)
    {
        // KeptIndices and KeptRuns are read at the same position: KeptIndices[p] names the source
        // element and KeptRuns[p] its kept spans.
        var materialized = new List<Curve>(result.KeptIndices.Count);
        for (var position = 0; position < result.KeptIndices.Count; position++)
        {
            var curve = curves[result.KeptIndices[position]];
            var runs = result.KeptRuns[position];
            // An empty run list means the whole element is kept, and it is added without being
            // copied.
            if (runs.Count == 0)
            {
                materialized.Add(curve);
                continue;
            }

            var pieces = new List<Curve>(runs.Count);
            // Pieces are added only when every run of this element succeeds, so a partial split
            // never reaches the output.
            if (TryMaterializeCurveRuns(curve, runs, pieces))
            {
                materialized.AddRange(pieces);
            }
            else
            {
                // On failure the output gets the unsplit element, so an element is never dropped
                // because splitting failed.
                FallBackToWhole(curve, runs.Count, materialized);
            }
        }

        return materialized;
    }

    internal static List<Polyline> MaterializeKeptPolylines(
        Polyline[] polylines, ContactPlaneFilterResult result)
    {
        var materialized = new List<Polyline>(result.KeptIndices.Count);
        for (var position = 0; position < result.KeptIndices.Count; position++)
        {
            var polyline = polylines[result.KeptIndices[position]];
            var runs = result.KeptRuns[position];
            if (runs.Count == 0)
            {
                materialized.Add(polyline);
                continue;
            }

            var pieces = new List<Polyline>(runs.Count);
            if (TryMaterializePolylineRuns(polyline, runs, pieces))
            {
                materialized.AddRange(pieces);
            }
            else
            {
                FallBackToWhole(polyline, runs.Count, materialized);
            }
        }

        return materialized;
    }

    // A materialization failure falls back to the WHOLE original element — never less
    // geometry. Logged as one PluginLogEvent so a regression is observable.
    private static void FallBackToWhole<T>(T original, int runCount, List<T> output)
    {
        Log.Warn(new PluginLogEvent(
            "COLLISION_ARTIFACT_SPLIT_FAILED",
            new Dictionary<string, object?> { ["run_count"] = runCount }));
        output.Add(original);
    }

    // All-or-nothing materialization for a curve element: any failed trim or range
    // returns false so the caller falls back to the unsplit original whole, and the partial
    // pieces created so far are disposed.
    private static bool TryMaterializeCurveRuns(
        Curve curve, IReadOnlyList<SampleRun> runs, List<Curve> pieces)
    {
        // Success leaves the new pieces in the list for the caller to add.
        if (AppendCurveRuns(curve, runs, pieces))
            return true;

        // Pieces created before the failing run are disposed and the list cleared, so nothing
        // half-built leaks out.
        foreach (var piece in pieces)
            piece.Dispose();

        pieces.Clear();
        return false;
    }

    private static bool AppendCurveRuns(
        Curve curve, IReadOnlyList<SampleRun> runs, List<Curve> pieces)
    {
        // Same branch test as SampleCurve, so a run's sample indices are read as vertex indices
        // here too.
        if (curve.TryGetPolyline(out var polyline))
        {
            foreach (var run in runs)
            {
                var runPolyline = BuildRunPolyline(polyline, run);
                if (runPolyline == null)
                    return false;

                // Each run becomes a new PolylineCurve built from its own point list.
                pieces.Add(new PolylineCurve(runPolyline));
            }

            return true;
        }

        // Resampling with the same 32-segment split maps sample index i to the same parameter
        // SampleCurve used.
        var parameters = SampleParameters(curve);
        if (parameters == null || parameters.Length == 0)
            return false;

        foreach (var run in runs)
        {
            // Example: a run from sample 30 to seam sample 33 trims from parameters[30] to
            // Domain.Max.
            var startParameter = ParameterAt(curve, parameters, run.StartSample);
            var endParameter = ParameterAt(curve, parameters, run.EndSample);
            // A null Trim fails the whole element, and it falls back to the unsplit original.
            var trimmed = curve.Trim(startParameter, endParameter);
            if (trimmed == null)
                return false;
            pieces.Add(trimmed);
        }

        return true;
    }

    private static double ParameterAt(Curve curve, double[] parameters, int sampleIndex)
    {
        // An index past the sampled parameters (the appended seam duplicate) maps to the
        // domain end.
        return sampleIndex < parameters.Length ? parameters[sampleIndex] : curve.Domain.Max;
    }

    private static bool TryMaterializePolylineRuns(
        Polyline polyline, IReadOnlyList<SampleRun> runs, List<Polyline> pieces)
    {
        foreach (var run in runs)
        {
            var runPolyline = BuildRunPolyline(polyline, run);
            if (runPolyline == null)
                return false;

            pieces.Add(runPolyline);
        }

        return true;
    }

    private static Polyline? BuildRunPolyline(Polyline polyline, SampleRun run)
    {
        // A run index outside the polyline makes the run unusable, and the caller falls back to
        // the whole element.
        if (run.StartSample < 0 || run.StartSample >= polyline.Count
            || run.EndSample < 0 || run.EndSample >= polyline.Count)
        {
            return null;
        }

        var indices = new List<int>();
        // Forward span example: start 2, end 5 on a 10-point polyline takes vertices 2, 3, 4, 5.
        if (run.StartSample <= run.EndSample)
        {
            for (var i = run.StartSample; i <= run.EndSample; i++)
                indices.Add(i);
        }
        else
        {
            // A span running past the seam: take the tail of the polyline, then wrap and
            // continue to the span's end.
            for (var i = run.StartSample; i < polyline.Count; i++)
                indices.Add(i);
            // Example: start 7, end 2 on a 10-point polyline gives 7, 8, 9, 1, 2. Index 0 is
            // skipped on the wrap, so on a closed polyline whose last point repeats its first the
            // seam point is not taken twice.
            for (var i = 1; i <= run.EndSample; i++)
                indices.Add(i);
        }

        // A run with start equal to end yields one point, which cannot form a segment, so it
        // counts as a failure.
        if (indices.Count < 2)
            return null;

        var points = new List<Point3d>(indices.Count);
        foreach (var i in indices)
            points.Add(polyline[i]);

        return new Polyline(points);
    }

    // ------------------------------------------------------------------ outward planes

    private static List<PlanarFacePolygon> ExtractBrepFaces(Brep brep, double modelTolerance)
    {
        var faces = new List<PlanarFacePolygon>(brep.Faces.Count);
        // Worked out once per Brep; the core combines it with each face's reversal flag to decide
        // whether that face's plane normal points inward.
        var solidOrientationOutward = brep.SolidOrientation == BrepSolidOrientation.Inward;
        foreach (var face in brep.Faces)
        {
            // Faces that are not planar within the model tolerance are skipped and give no
            // polygon.
            if (!face.TryGetPlane(out var plane, modelTolerance))
            {
                continue;
            }

            // Faces whose outer loop can't be turned into a polygon of three or more vertices are
            // skipped as well.
            var polygon = ExtractOuterLoop(face, modelTolerance);
            if (polygon == null)
            {
                continue;
            }

            var normal = plane.Normal;
            // A normal that can't be unitized (zero length) gives no usable plane, so the face is
            // skipped.
            if (!normal.Unitize())
            {
                continue;
            }

            var normalPointsInward = ContactPlaneFilterCore.BrepFaceNormalPointsInward(
                face.OrientationIsReversed, solidOrientationOutward);
            faces.Add(ContactPlaneFilterCore.OutwardFace(
                normal.X, normal.Y, normal.Z,
                plane.Origin.X, plane.Origin.Y, plane.Origin.Z,
                normalPointsInward, polygon));
        }

        return faces;
    }

    private static double[]? ExtractOuterLoop(BrepFace face, double modelTolerance)
    {
        // A face without an outer loop yields null; the loop curve is disposed when the method
        // returns.
        using var loopCurve = face.OuterLoop?.To3dCurve();
        if (loopCurve == null)
            return null;

        if (!loopCurve.TryGetPolyline(out var polyline))
        {
            // A loop that is not already a polyline is approximated with the model tolerance as
            // both distance and angle tolerance; a failed approximation drops the face.
            using var approximation = loopCurve.ToPolyline(modelTolerance, modelTolerance, 0, 0);
            polyline = approximation?.ToPolyline();
            if (polyline == null)
                return null;
        }

        // Drop the repeated closing point of a closed loop polyline.
        var vertexCount = polyline.IsClosed ? polyline.Count - 1 : polyline.Count;
        // Example: a closed 4-point polyline (a triangle with its start repeated) gives 3 vertices
        // and is accepted; anything under 3 is dropped.
        if (vertexCount < 3)
            return null;

        var flat = new double[vertexCount * 3];
        for (var i = 0; i < vertexCount; i++)
        {
            var point = polyline[i];
            flat[i * 3] = point.X;
            flat[i * 3 + 1] = point.Y;
            flat[i * 3 + 2] = point.Z;
        }

        return flat;
    }

    private static List<PlanarFacePolygon> ExtractMeshFaces(Mesh mesh)
    {
        var faces = new List<PlanarFacePolygon>(mesh.Faces.Count);
        // Worked out once per mesh from the SolidOrientation result and passed unchanged for every
        // face.
        var solidOrientationOutward = mesh.SolidOrientation() == -1;
        for (var i = 0; i < mesh.Faces.Count; i++)
        {
            var face = mesh.Faces[i];
            // Mesh vertices are converted to Point3d so the vector math below runs in double
            // precision.
            var a = new Point3d(mesh.Vertices[face.A]);
            var b = new Point3d(mesh.Vertices[face.B]);
            var c = new Point3d(mesh.Vertices[face.C]);
            // A quad's normal is the cross product of its diagonals (A→C and B→D); a triangle's is
            // AB × AC. Winding order sets the sign: A=(0,0,0), B=(1,0,0), C=(0,1,0) gives +Z.
            var normal = face.IsQuad
                ? Vector3d.CrossProduct(c - a, new Point3d(mesh.Vertices[face.D]) - b)
                : Vector3d.CrossProduct(b - a, c - a);
            if (!normal.Unitize())
            {
                continue;
            }

            // Vertex A serves as the plane origin because it lies on the face for both triangles
            // and quads.
            faces.Add(ContactPlaneFilterCore.OutwardFace(
                normal.X, normal.Y, normal.Z, a.X, a.Y, a.Z,
                solidOrientationOutward, FlattenMeshFace(mesh, face)));
        }

        return faces;
    }

    private static double[] FlattenMeshFace(Mesh mesh, MeshFace face)
    {
        // Vertices go in face order, so a quad gives 12 doubles and a triangle 9, with no repeated
        // closing point.
        var indices = face.IsQuad
            ? new[] { face.A, face.B, face.C, face.D }
            : new[] { face.A, face.B, face.C };
        var flat = new double[indices.Length * 3];
        for (var i = 0; i < indices.Length; i++)
        {
            var point = mesh.Vertices[indices[i]];
            flat[i * 3] = point.X;
            flat[i * 3 + 1] = point.Y;
            flat[i * 3 + 2] = point.Z;
        }

        return flat;
    }

}
