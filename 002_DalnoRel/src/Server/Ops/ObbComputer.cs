using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Collections;

namespace DalnoRel.Server.Ops;

/// Full oriented bounding box (center, axes, half-extents) for documentation-recipe /
/// classification metrics.
///
/// Algorithm chain:
/// 1. Brep: <c>AreaMassProperties.Compute(brep)</c> supplies the centroid used as the
///    origin of the fitting plane.
/// 2. Principal plane: the normal of the largest face becomes the plane's Z-axis, and the
///    edge direction with the largest component perpendicular to it becomes the X-axis.
/// 3. Mesh: the same plane construction, using area-weighted face normals and topology
///    edges; the centroid comes from <c>AreaMassProperties.Compute(mesh)</c>. A mesh with
///    no usable faces falls back to its axis-aligned box.
/// 4. Instance: the instance's own (transformed) geometry is measured.
///
/// All failures downgrade to <c>null</c> (no OBB) rather than throwing.
public static class ObbComputer
{
	/// Above this ratio of OBB volume to AABB volume, a fitted OBB is treated as
	/// implausibly large. Used by <see cref="IsObbImplausiblyLarge"/>.
	internal const double ObbOverAabbVolumeRatio = 1.3;

	/// OBB diagonal vs largest AABB extent ratio below which an OBB is treated as
	/// implausibly small. Used by <see cref="IsObbImplausiblySmall"/>.
	internal const double ObbDiagonalSlack = 0.98;

	/// <summary>
	/// Event codes passed to warnLogger when a mesh or brep fit throws; each event carries only the
	/// exception type name.
	/// </summary>
	internal const string MeshFitFailedEventCode = "OBB_MESH_FIT_FAILED";
	internal const string BrepFitFailedEventCode = "OBB_BREP_FIT_FAILED";

	/// <summary>
	/// Volumes at or below this count as zero, so flat or degenerate boxes never trip the
	/// plausibility checks. It is also the smallest projected edge length accepted as an in-plane
	/// direction.
	/// </summary>
	private const double ZeroVolumeEpsilon = 1e-6;

	internal static PluginLogEvent BuildFitFailedEvent(string eventCode, Exception ex)
	{
		return new PluginLogEvent(
			eventCode,
			new Dictionary<string, object?> { ["error_type"] = ex.GetType().Name });
	}

	/// The rounded xyz extents of a world-axis-aligned box, sorted longest-first and padded
	/// with <paramref name="tol"/> per <c>WireNumeric.RoundExtent</c>. Null for an invalid box.
	internal static double[]? ExtentsFromBoundingBox(
		BoundingBox bb,
		int lengthDecimals,
		double tol
	)
	{
		// Extents stay unrounded until this point, so the sorted raw values can be reused without
		// rounding them twice.
		double[]? raw = RawExtentsFromBoundingBox(bb);
		return raw is null ? null : RoundExtents(raw, lengthDecimals, tol);
	}

	private static double[]? RawExtentsFromBoundingBox(BoundingBox bb)
	{
		// An invalid box returns null rather than zero extents, so callers can tell that nothing
		// was measured.
		if (!bb.IsValid)
			return null;
		// Abs keeps the extents non-negative even if Min and Max are reversed.
		Vector3d diagonal = bb.Diagonal;
		return RawSortedExtents(
			Math.Abs(diagonal.X),
			Math.Abs(diagonal.Y),
			Math.Abs(diagonal.Z)
		);
	}

	internal static double[] RawSortedExtents(double x, double y, double z)
	{
		// Ascending sort followed by Reverse gives longest-first order. For example, (2, 5, 1)
		// becomes [5, 2, 1].
		double[] sorted = [x, y, z];
		Array.Sort(sorted);
		Array.Reverse(sorted);
		return sorted;
	}

	/// Rounds each extent on its own into a new array.
	internal static double[] RoundExtents(double[] extents, int lengthDecimals, double tol) =>
		Array.ConvertAll(extents, extent => WireNumeric.RoundExtent(extent, lengthDecimals, tol));

	/// Projection of a full ``ComputeFullObb`` result down to the longest axis direction
	/// (sign-canonicalized) plus the axes. Returns null when the full OBB itself is unavailable.
	internal static Dictionary<string, object?>? ExtractOrientationFromFullObb(Dictionary<string, object?>? full)
	{
		if (full is null) return null;
		// The "as" casts make a missing shape or wrong element type yield null instead of
		// throwing. A missing key still throws from the indexer.
		double[][]? axes = full["axes"] as double[][];
		double[]? halfExtents = full["half_extents"] as double[];
		if (axes is null || halfExtents is null || axes.Length < 3 || halfExtents.Length < 3) return null;

		// Using >= means ties favour the lower index. Equal half-extents (3, 3, 1) pick axis 0.
		int longestIndex = (halfExtents[0] >= halfExtents[1] && halfExtents[0] >= halfExtents[2])
			? 0
			: (halfExtents[1] >= halfExtents[2] ? 1 : 2);
		double[] canonical = CanonicalizeDirection(axes[longestIndex]);
		return new Dictionary<string, object?> { ["longest_dir"] = canonical, ["axes"] = axes };
	}

	/// The same direction with its dominant-magnitude component forced positive (ties ->
	/// x wins, then y).
	internal static double[] CanonicalizeDirection(double[] dir)
	{
		if (dir.Length < 3) return dir;
		// The strict > inside the loop keeps the earlier index on ties. (-0.6, 0.6, 0) therefore
		// picks x and flips to (0.6, -0.6, -0).
		int best = 0;
		double bestAbs = Math.Abs(dir[0]);
		for (int i = 1; i < 3; i++)
		{
			double abs = Math.Abs(dir[i]);
			if (abs > bestAbs) { bestAbs = abs; best = i; }
		}
		// An already-canonical input is returned as the same array instance, not a copy.
		if (dir[best] >= 0) return dir;
		return [-dir[0], -dir[1], -dir[2]];
	}

	/// True when the OBB volume exceeds the AABB volume by more than
	/// <see cref="ObbOverAabbVolumeRatio"/>; false when either volume is (near) zero.
	internal static bool IsObbImplausiblyLarge(double obbVolume, double aabbVolume)
	{
		// Near-zero volumes make the ratio meaningless, so such boxes are never flagged.
		if (obbVolume <= ZeroVolumeEpsilon || aabbVolume <= ZeroVolumeEpsilon)
			return false;
		// With ratio 1.3, an AABB volume of 10 flags an OBB volume above 13.
		return obbVolume > aabbVolume * ObbOverAabbVolumeRatio;
	}

	/// True when the OBB diagonal spans less than <see cref="ObbDiagonalSlack"/> of the
	/// object's largest AABB extent; false when either value is not positive.
	internal static bool IsObbImplausiblySmall(double obbDiagonal, double maxAabbExtent)
	{
		// Non-positive inputs mean there is nothing to compare, so they are never flagged.
		if (obbDiagonal <= 0 || maxAabbExtent <= 0)
			return false;
		// With slack 0.98, a largest AABB extent of 100 flags an OBB diagonal under 98.
		return obbDiagonal < maxAabbExtent * ObbDiagonalSlack;
	}

	/// <summary>
	/// Full-box space diagonal. Extents (3, 4, 12) give 13.
	/// </summary>
	internal static double SpaceDiagonal(double x, double y, double z) =>
		Math.Sqrt(x * x + y * y + z * z);

	/// Full oriented bounding box (center, axes, half-extents) for any
	/// <see cref="GeometryBase"/>, formatted as ``center`` (3), ``axes`` (3 unit vectors),
	/// ``half_extents`` (3).
	///
	/// Returns null when no OBB can be computed (unsupported geometry type, or a
	/// fit that fails).
	///
	/// <param name="geometry">Geometry whose OBB to compute. Instances go through
	/// <see cref="ComputeFullObb(RhinoObject, int, double, Action{PluginLogEvent})"/>.</param>
	/// <param name="lengthDecimals">Rounding precision for center and extents.</param>
	/// <param name="tol">Extent-noise floor applied to each extent before rounding.</param>
	/// <param name="warnLogger">Warning sink used when mesh/brep OBB fitting throws. Reported
	/// as <see cref="MeshFitFailedEventCode"/> / <see cref="BrepFitFailedEventCode"/>.</param>
	public static Dictionary<string, object?>? ComputeFullObb(
		GeometryBase geometry,
		int lengthDecimals,
		double tol,
		Action<PluginLogEvent> warnLogger)
	{
		switch (geometry)
		{
			case Brep brep:
				return ComputeFullObbFromBrep(brep, lengthDecimals, tol, warnLogger);
			// Extrusion and Surface are converted to a temporary Brep so one fit path serves them
			// all. The using block disposes it once the result is formatted.
			case Extrusion extrusion:
			{
				using Brep? b = extrusion.ToBrep();
				return b is not null
					? ComputeFullObbFromBrep(b, lengthDecimals, tol, warnLogger)
					: null;
			}
			case Mesh mesh:
				return ComputeFullObbFromMesh(mesh, lengthDecimals, tol, warnLogger);
			case SubD subd:
			{
				using Mesh? m = InstanceGeometryCollector.MeshFromSubD(subd);
				return m is not null
					? ComputeFullObbFromMesh(m, lengthDecimals, tol, warnLogger)
					: null;
			}
			// Surface is matched after Extrusion and Brep, so only surfaces not already handled
			// reach this case.
			case Surface surface:
			{
				using Brep? s = surface.ToBrep();
				return s is not null
					? ComputeFullObbFromBrep(s, lengthDecimals, tol, warnLogger)
					: null;
			}
			default:
				return null;
		}
	}

	/// Object form: dispatches ``InstanceObject`` through its collected instance geometry
	/// (so the box reflects the instance rather than the source definition); other objects
	/// use their geometry directly.
	public static Dictionary<string, object?>? ComputeFullObb(
		RhinoObject obj,
		int lengthDecimals,
		double tol,
		Action<PluginLogEvent> warnLogger)
	{
		// Instance geometry is preferred as a brep and used as a mesh only when no brep was
		// collected. Both temporaries are disposed on every path.
		if (obj is InstanceObject instOwner)
		{
			(Brep? brepResult, Mesh? meshResult) =
				InstanceGeometryCollector.GetInstanceGeometry(instOwner, instOwner.Document, warnLogger);
			using Brep? brepForOwner = brepResult;
			using Mesh? meshForOwner = meshResult;
			if (brepForOwner is not null) return ComputeFullObbFromBrep(brepForOwner, lengthDecimals, tol, warnLogger);
			if (meshForOwner is not null) return ComputeFullObbFromMesh(meshForOwner, lengthDecimals, tol, warnLogger);
			return null;
		}

		GeometryBase geo = obj.Geometry;
		return ComputeFullObb(geo, lengthDecimals, tol, warnLogger);
	}

	/// Brep OBB on a principal plane centered at <c>AreaMassProperties.Compute(brep).Centroid</c>.
	/// See <see cref="ComputeFullObbAndExtents"/>.
	internal static Dictionary<string, object?>? ComputeFullObbFromBrep(
		Brep brep,
		int lengthDecimals,
		double tol,
		Action<PluginLogEvent> warnLogger
	) =>
		ComputeFullObbAndExtents(brep, lengthDecimals, tol, warnLogger).Obb;

	internal static Dictionary<string, object?>? ComputeFullObbFromMesh(
		Mesh mesh,
		int lengthDecimals,
		double tol,
		Action<PluginLogEvent> warnLogger)
	{
		// The same FitBoxFromMesh fit feeds the formatted, raw-extent and typed mesh results, so
		// all three agree.
		Box? box = FitBoxFromMesh(mesh, warnLogger);
		if (box is not { IsValid: true }) return null;
		return FormatObb(box.Value, lengthDecimals, tol);
	}

	/// Raw full-precision OBB extents (sorted longest-first) from the same fit
	/// ``ComputeFullObbFromMesh`` uses, or null when the mesh can't be fit.
	internal static double[]? RawObbExtentsFromMesh(
		Mesh mesh,
		Action<PluginLogEvent> warnLogger)
	{
		Box? box = FitBoxFromMesh(mesh, warnLogger);
		if (box is not { IsValid: true }) return null;
		return RawSortedExtents(box.Value.X.Length, box.Value.Y.Length, box.Value.Z.Length);
	}

	/// Raw full-precision OBB extents for a SubD (meshed via
	/// ``InstanceGeometryCollector.MeshFromSubD``), or null when there's no mesh to fit.
	internal static double[]? RawObbExtentsFromSubD(
		SubD subd,
		Action<PluginLogEvent> warnLogger)
	{
		using Mesh? mesh = InstanceGeometryCollector.MeshFromSubD(subd);
		return mesh is null ? null : RawObbExtentsFromMesh(mesh, warnLogger);
	}

	/// Typed mesh OBB, or null when the mesh can't be fit.
	internal static Obb? ComputeObbFromMesh(
		Mesh mesh,
		Action<PluginLogEvent> warnLogger)
	{
		Box? box = FitBoxFromMesh(mesh, warnLogger);
		if (box is not { IsValid: true }) return null;
		return ToTypedObb(box.Value);
	}

	private static Box? FitBoxFromMesh(Mesh mesh, Action<PluginLogEvent> warnLogger)
	{
		try
		{
			// A mesh with no vertices has nothing to box, so it gives no fit and no log event.
			if (mesh.Vertices.Count == 0) return null;
			// Face normals are recomputed so the lookups below read current values. This changes
			// the passed mesh.
			mesh.FaceNormals.ComputeFaceNormals();
			var faceData = new List<FaceNormalArea>(mesh.Faces.Count);
			for (int faceIndex = 0; faceIndex < mesh.Faces.Count; faceIndex++)
			{
				Vector3f faceNormal = mesh.FaceNormals[faceIndex];
				// Faces with an invalid normal or no area are skipped so that degenerate faces
				// cannot win the largest-area choice.
				if (!faceNormal.IsValid) continue;
				MeshFace face = mesh.Faces[faceIndex];
				double area = face.IsTriangle
					? TriangleArea(mesh.Vertices[face.A], mesh.Vertices[face.B], mesh.Vertices[face.C])
					: QuadArea(mesh.Vertices[face.A], mesh.Vertices[face.B], mesh.Vertices[face.C], mesh.Vertices[face.D]);
				if (area <= 0) continue;
				faceData.Add(new FaceNormalArea(new Vector3d(faceNormal.X, faceNormal.Y, faceNormal.Z), area));
			}
			if (faceData.Count == 0)
			{
				// Degenerate mesh (no area): fall back to its AABB so OBB metrics
				// still emit rather than the whole block silently disappearing.
				BoundingBox meshBbox = mesh.GetBoundingBox(true);
				if (!meshBbox.IsValid) return null;
				var meshBox = new Box(meshBbox);
				return meshBox.IsValid ? meshBox : null;
			}
			// The plane only sets orientation. The box extents come from the mesh's bounding box
			// measured in that plane, so the centroid choice moves the origin but not the box.
			Point3d meshCentroid = ComputeMeshCentroid(mesh);
			Plane meshPlane = BuildPrincipalPlaneFromFaceData(meshCentroid, faceData, mesh);
			var obbBox = new Box(meshPlane, mesh.GetBoundingBox(meshPlane));
			return obbBox.IsValid ? obbBox : null;
		}
		catch (Exception ex)
		{
			// Failures are reported and turned into null, so one bad mesh never aborts the caller.
			warnLogger(BuildFitFailedEvent(MeshFitFailedEventCode, ex));
			return null;
		}
	}

	/// <summary>
	/// Axes are unitized because the plane axes are not assumed to be unit length. Half-extents are
	/// half the full interval lengths.
	/// </summary>
	private static Obb ToTypedObb(Box box)
	{
		Plane plane = box.Plane;
		Vector3d xAxis = plane.XAxis;
		xAxis.Unitize();
		Vector3d yAxis = plane.YAxis;
		yAxis.Unitize();
		Vector3d zAxis = plane.ZAxis;
		zAxis.Unitize();
		return new Obb(
			box.Center,
			xAxis,
			yAxis,
			zAxis,
			box.X.Length / 2.0,
			box.Y.Length / 2.0,
			box.Z.Length / 2.0);
	}

	/// Formatted OBB, raw extents and area-mass properties for a Brep.
	/// ``AreaMass`` is returned alongside the OBB so callers can read its values without
	/// recomputing it. ``RawExtents`` carries the OBB's raw (un-rounded, sorted longest-first)
	/// full extents, or - on a failed fit - the raw extents of the brep's own axis-aligned bbox;
	/// null only when that bbox is invalid too.
	internal static (
		Dictionary<string, object?>? Obb,
		double[]? RawExtents,
		AreaMassProperties? AreaMass
	) ComputeFullObbAndExtents(
		Brep brep,
		int lengthDecimals,
		double tol,
		Action<PluginLogEvent> warnLogger)
	{
		try
		{
			AreaMassProperties? massProps = AreaMassProperties.Compute(brep);
			// Each failure branch still returns the axis-aligned extents, so size metrics survive
			// a failed orientation fit.
			if (massProps is null) return (null, RawFallbackObbExtents(brep), null);

			List<FaceNormalArea> faceData = CollectFaceNormalsAndAreas(brep);
			Plane plane = BuildPrincipalPlane(brep, massProps.Centroid, faceData);

			// This Box constructor sizes the box to the brep as seen in the given plane.
			var principalBox = new Box(plane, brep);

			if (!principalBox.IsValid) return (null, RawFallbackObbExtents(brep), null);
			Dictionary<string, object?>? formatted = FormatObb(principalBox, lengthDecimals, tol);
			double[] rawExtents = RawSortedExtents(principalBox.X.Length, principalBox.Y.Length, principalBox.Z.Length);
			return (formatted, rawExtents, massProps);
		}
		catch (Exception ex)
		{
			warnLogger(BuildFitFailedEvent(BrepFitFailedEventCode, ex));
			return (null, RawFallbackObbExtents(brep), null);
		}
	}

	private static List<FaceNormalArea> CollectFaceNormalsAndAreas(Brep brep)
	{
		var faceData = new List<FaceNormalArea>(brep.Faces.Count);
		foreach (BrepFace face in brep.Faces)
		{
			Interval uDomain = face.Domain(0);
			Interval vDomain = face.Domain(1);
			double uMid = uDomain.Mid;
			double vMid = vDomain.Mid;
			Vector3d normal = face.NormalAt(uMid, vMid);
			if (!normal.IsValid) continue;

			// This is an area proxy from the parameter domain, not the real surface area. It only
			// ranks faces, so a face with a large parameter range can win over a physically larger
			// one.
			double faceArea = Math.Sqrt(Math.Abs(uDomain.Length * vDomain.Length));
			if (!double.IsFinite(faceArea) || faceArea <= 0)
			{
				continue;
			}
			faceData.Add(new FaceNormalArea(normal, faceArea));
		}
		return faceData;
	}

	private static Plane BuildPrincipalPlane(
		Brep brep,
		Point3d centroid,
		List<FaceNormalArea> faceData
	)
	{
		// Precedence for the Z-axis: the largest-face normal, else world Z. For the X-axis: the
		// most perpendicular edge, else an arbitrary perpendicular.
		Vector3d dominantNormal = FindDominantDirection(faceData);
		if (!dominantNormal.IsValid || dominantNormal.IsTiny(1e-9))
			dominantNormal = Vector3d.ZAxis;
		dominantNormal.Unitize();

		Vector3d primaryInPlane = FindPrimaryInPlaneDirection(brep, dominantNormal);
		if (!primaryInPlane.IsValid || primaryInPlane.IsTiny(1e-9))
			primaryInPlane = FindPerpendicularAxis(dominantNormal);
		primaryInPlane.Unitize();

		// Crossing twice re-orthogonalizes the axes. This keeps X exactly perpendicular to the
		// normal even when the chosen edge direction was slightly off.
		Vector3d perpendicular = Vector3d.CrossProduct(dominantNormal, primaryInPlane);
		if (!perpendicular.IsValid || perpendicular.IsTiny(1e-9))
			perpendicular = FindPerpendicularAxis(dominantNormal);

		perpendicular.Unitize();
		primaryInPlane = Vector3d.CrossProduct(perpendicular, dominantNormal);
		if (!primaryInPlane.IsValid || primaryInPlane.IsTiny(1e-9))
			primaryInPlane = FindPerpendicularAxis(dominantNormal);
		primaryInPlane.Unitize();
		// Plane(origin, x, y) derives Z as x cross y. With Y = n cross X, that cross product
		// recovers the dominant normal.
		return new Plane(centroid, primaryInPlane, perpendicular);
	}

	/// <summary>
	/// This is the mesh counterpart of BuildPrincipalPlane; only the edge source differs.
	/// </summary>
	private static Plane BuildPrincipalPlaneFromFaceData(
		Point3d centroid,
		List<FaceNormalArea> faceData,
		Mesh mesh
	)
	{
		Vector3d dominantNormal = FindDominantDirection(faceData);
		if (!dominantNormal.IsValid || dominantNormal.IsTiny(1e-9))
			dominantNormal = Vector3d.ZAxis;
		dominantNormal.Unitize();

		Vector3d primaryInPlane = FindPrimaryInPlaneDirectionFromMesh(mesh, dominantNormal);
		if (!primaryInPlane.IsValid || primaryInPlane.IsTiny(1e-9))
			primaryInPlane = FindPerpendicularAxis(dominantNormal);
		primaryInPlane.Unitize();

		Vector3d perpendicular = Vector3d.CrossProduct(dominantNormal, primaryInPlane);
		if (!perpendicular.IsValid || perpendicular.IsTiny(1e-9))
			perpendicular = FindPerpendicularAxis(dominantNormal);

		perpendicular.Unitize();
		primaryInPlane = Vector3d.CrossProduct(perpendicular, dominantNormal);
		if (!primaryInPlane.IsValid || primaryInPlane.IsTiny(1e-9))
			primaryInPlane = FindPerpendicularAxis(dominantNormal);
		primaryInPlane.Unitize();
		return new Plane(centroid, primaryInPlane, perpendicular);
	}

	private readonly record struct FaceNormalArea(Vector3d Normal, double Area);

	/// The unitized normal of the face with the largest area; the world Z-axis when there
	/// are no faces or that normal is invalid or tiny.
	private static Vector3d FindDominantDirection(List<FaceNormalArea> faceData)
	{
		if (faceData.Count == 0)
			return Vector3d.ZAxis;

		// On equal areas, the stable OrderByDescending keeps the first face listed.
		FaceNormalArea largestFace = faceData.OrderByDescending(fd => fd.Area).First();
		Vector3d normal = largestFace.Normal;
		if (!normal.IsValid || normal.IsTiny(1e-9))
			return Vector3d.ZAxis;
		normal.Unitize();
		return normal;
	}

	/// The unitized edge direction with the largest component perpendicular to
	/// <paramref name="normal"/>, projected into the plane; <see cref="Vector3d.Unset"/>
	/// when no edge has such a component.
	private static Vector3d FindPrimaryInPlaneDirection(Brep brep, Vector3d normal)
	{
		Vector3d best = Vector3d.Unset;
		double bestAlign = 0.0;

		foreach (BrepEdge edge in brep.Edges)
		{
			Curve curve = edge.EdgeCurve;
			if (curve is null) continue;
			// Curved edges are reduced to their chord, so a closed edge has zero chord and is
			// skipped.
			Vector3d edgeDir = curve is LineCurve lc ? lc.Line.Direction : curve.PointAtEnd - curve.PointAtStart;
			// This removes the component along the unit normal, leaving the in-plane part. The
			// edge length is kept, so longer edges win.
			Vector3d dir = edgeDir - edgeDir * normal * normal;
			double mag = dir.Length;
			// Only a strictly longer projection replaces the current best, so the first of two
			// equal edges wins.
			if (mag <= bestAlign || mag < ZeroVolumeEpsilon) continue;
			dir.Unitize();
			best = dir;
			bestAlign = mag;
		}

		return bestAlign > 0 ? best : Vector3d.Unset;
	}

	/// Mesh counterpart of <see cref="FindPrimaryInPlaneDirection(Brep, Vector3d)"/> -
	/// uses each topological mesh edge rather than Brep edge curves.
	private static Vector3d FindPrimaryInPlaneDirectionFromMesh(Mesh mesh, Vector3d normal)
	{
		Vector3d best = Vector3d.Unset;
		double bestAlign = 0.0;
		MeshTopologyEdgeList topEdges = mesh.TopologyEdges;

		for (int i = 0; i < topEdges.Count; i++)
		{
			Vector3d edgeDir = topEdges.EdgeLine(i).Direction;
			Vector3d dir = edgeDir - edgeDir * normal * normal;
			double mag = dir.Length;
			if (mag <= bestAlign || mag < ZeroVolumeEpsilon) continue;
			dir.Unitize();
			best = dir;
			bestAlign = mag;
		}

		return bestAlign > 0 ? best : Vector3d.Unset;
	}

	private static Vector3d FindPerpendicularAxis(Vector3d axis)
	{
		// A helper axis nearly parallel to the input would give a near-zero cross product, so Y is
		// used when |axis·X| is 0.9 or more.
		Vector3d unitX = Math.Abs(axis * Vector3d.XAxis) < 0.9 ? Vector3d.XAxis : Vector3d.YAxis;
		Vector3d perp = Vector3d.CrossProduct(axis, unitX);
		perp.Unitize();
		return perp;
	}

	/// Raw extents for the brep's own axis-aligned bbox when its OBB can't be computed, or
	/// null when the bbox is invalid too.
	private static double[]? RawFallbackObbExtents(Brep brep) =>
		RawExtentsFromBoundingBox(brep.GetBoundingBox(true));

	/// AreaMassProperties centroid, falling back to the bbox center for
	/// meshes where area-mass computation fails. Returns the world origin
	/// if both fail.
	private static Point3d ComputeMeshCentroid(Mesh mesh)
	{
		// The centroid falls back to the bbox center, then to the world origin. Only the box
		// origin depends on it.
		AreaMassProperties? area = AreaMassProperties.Compute(mesh);
		if (area is not null) return area.Centroid;
		// Fallback for meshes where AreaMassProperties fails.
		BoundingBox bb = mesh.GetBoundingBox(true);
		return bb.IsValid ? bb.Center : Point3d.Origin;
	}

	/// Triangle area = ½ * |cross(b-a, c-a)|. Used to weight per-face normals
	/// in <see cref="FitBoxFromMesh"/> so larger faces dominate the dominant-normal estimate.
	private static double TriangleArea(Point3f a, Point3f b, Point3f c)
	{
		var v1 = new Vector3d(b.X - a.X, b.Y - a.Y, b.Z - a.Z);
		var v2 = new Vector3d(c.X - a.X, c.Y - a.Y, c.Z - a.Z);
		return Vector3d.CrossProduct(v1, v2).Length * 0.5;
	}

	/// <summary>
	/// The split along diagonal a–c is exact for planar convex quads and an estimate otherwise.
	/// </summary>
	private static double QuadArea(Point3f a, Point3f b, Point3f c, Point3f d)
	{
		// Split into two triangles for the estimate.
		return TriangleArea(a, b, c) + TriangleArea(a, c, d);
	}

	private static Dictionary<string, object?> FormatObb(Box box, int lengthDecimals, double tol)
	{
		Point3d center = box.Center;
		Plane plane = box.Plane;
		return new Dictionary<string, object?>
		{
			["center"] = WireNumeric.RoundComponents(center.X, center.Y, center.Z, lengthDecimals),
			// Axes are unit-vector components, rounded to a fixed six decimals.
			["axes"] = new[]
			{
				WireNumeric.RoundComponents(plane.XAxis.X, plane.XAxis.Y, plane.XAxis.Z, 6),
				WireNumeric.RoundComponents(plane.YAxis.X, plane.YAxis.Y, plane.YAxis.Z, 6),
				WireNumeric.RoundComponents(plane.ZAxis.X, plane.ZAxis.Y, plane.ZAxis.Z, 6),
			},
			["half_extents"] = new[]
			{
				WireHalfExtent(box.X.Length, lengthDecimals, tol),
				WireHalfExtent(box.Y.Length, lengthDecimals, tol),
				WireHalfExtent(box.Z.Length, lengthDecimals, tol),
			},
		};
	}

	/// Wire half-extent for one OBB axis: the full extent rounded with the <c>tol</c> noise floor
	/// by <see cref="WireNumeric.RoundExtent"/>, then halved - the value <see cref="FormatObb"/>
	/// emits in ``half_extents``.
	internal static double WireHalfExtent(double fullLength, int lengthDecimals, double tol) =>
		WireNumeric.RoundExtent(fullLength, lengthDecimals, tol) / 2.0;
}
