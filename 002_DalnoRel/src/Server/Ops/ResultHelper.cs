using DalnoRel.Server;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace DalnoRel.Server.Ops;

/// <summary>
/// Thin orchestrator that composes per-result primitives (geometry descriptors,
/// transform decomposition, axis-offset math, instance metadata) into the
/// dictionaries the op handlers return. Each helper below is one logical step in
/// the summary path; the rest of the work lives in
/// <c>FaceAnalyzer</c>, <c>DescriptorBuilder</c>, <c>ObbComputer</c>,
/// <c>InstanceGeometryCollector</c>, <c>TransformHelper</c>, and <c>ObjectBounds</c>.
/// </summary>
public static class ResultHelper
{
    /// <summary>
    /// Returns only identity, layer and rounded bounds, flagged metadata_only, so it stays cheap
    /// when geometry descriptors are not needed. Returns null when the id is no longer in the
    /// document.
    /// </summary>
    public static Dictionary<string, object>? GetObjectMetadataUpdate(RhinoDoc doc, Guid id, int lengthDecimals)
    {
        RhinoObject? obj = doc.Objects.FindId(id);
        if (obj == null) return null;

        BoundingBox bbox = ObjectBounds.Of(obj);
        int layerIndex = obj.Attributes.LayerIndex;
        // The layer is looked up by the object's layer index, so it follows whatever layer the
        // object is on now.
        Layer layer = doc.Layers[layerIndex];

        return new Dictionary<string, object>
        {
            ["id"] = id.ToString(),
            ["name"] = obj.Attributes.Name ?? "",
            ["layer_id"] = layer.Id.ToString(),
            ["layer_path"] = layer.FullPath,
            ["bounding_box"] = WireNumeric.RoundBox(bbox, lengthDecimals),
            ["metadata_only"] = true,
        };
    }

    /// <summary>
    /// Returns null when the id is not found. The geometry and significant_faces entries are added
    /// only when their builders return a value, so callers must treat both as optional.
    /// </summary>
    public static Dictionary<string, object>? GetObjectSummary(
        RhinoDoc doc,
        Guid id,
        int lengthDecimals,
        bool includeNormals = false)
    {
        RhinoObject? obj = doc.Objects.FindId(id);
        if (obj == null) return null;

        BoundingBox bbox = ObjectBounds.Of(obj);
        int layerIndex = obj.Attributes.LayerIndex;
        Layer layer = doc.Layers[layerIndex];
        var result = new Dictionary<string, object>
        {
            ["id"] = id.ToString(),
            ["name"] = obj.Attributes.Name ?? "",
            ["layer_id"] = layer.Id.ToString(),
            ["layer_path"] = layer.FullPath,
            ["bounding_box"] = WireNumeric.RoundBox(bbox, lengthDecimals)
        };

        double tol = doc.ModelAbsoluteTolerance;
        // The OBB inputs are resolved once here and passed into the descriptor, so the
        // bounding-box and mass-property work is not repeated per descriptor field.
        ObbInputs obb = ResolveObbInputs(obj, lengthDecimals, tol);

        Dictionary<string, object>? descriptor = BuildSummaryDescriptor(obj, obb, lengthDecimals, tol, includeNormals);
        if (descriptor != null) result["geometry"] = descriptor;

        List<Dictionary<string, object>>? significant = FaceAnalyzer.ComputeSignificantFaces(obj.Geometry, lengthDecimals);
        if (significant != null) result["significant_faces"] = significant;

        // This runs after geometry is set so that the placement fields can also be copied into the
        // geometry sub-dict.
        AttachBlockInstanceFields(result, obj, compact: false, lengthDecimals);
        return result;
    }

    /// <summary>
    /// OBB extents (and BRep mass props for the volume descriptor) for non-instance
    /// objects. <see cref="InstanceObject"/> descriptors need no OBB input and
    /// short-circuit to empty inputs.
    /// </summary>
    /// <remarks>
    /// BReps (and extrusions converted to BReps) go through
    /// <see cref="ObbComputer.ComputeFullObbAndExtents"/>, which returns the OBB
    /// extents together with the <see cref="AreaMassProperties"/>; solids also get
    /// <see cref="VolumeMassProperties"/>. Mesh inputs go through
    /// <see cref="ObbComputer.RawObbExtentsFromMesh"/>. Anything else yields empty inputs.
    /// </remarks>
    private static ObbInputs ResolveObbInputs(RhinoObject obj, int lengthDecimals, double tol)
    {
        if (obj is InstanceObject)
        {
            return default;
        }

        Brep? brep = obj.Geometry as Brep;
        // Extrusions are converted so they share the BRep path and get the same extents and mass
        // properties.
        brep ??= (obj.Geometry as Extrusion)?.ToBrep();
        if (brep != null)
        {
            (_, double[] extents, AreaMassProperties? amp) = ObbComputer.ComputeFullObbAndExtents(brep, lengthDecimals, tol, Log.Warn);
            // Volume mass properties are computed only for closed solids. An open BRep leaves
            // BrepVmp null.
            VolumeMassProperties? vmp = brep.IsSolid
                ? DescriptorBuilder.ComputeVolumeMassProperties(brep)
                : null;
            return new ObbInputs { Extents = extents, BrepAmp = amp, BrepVmp = vmp };
        }

        if (obj.Geometry is Mesh mesh)
        {
            return new ObbInputs
            {
                Extents = ObbComputer.RawObbExtentsFromMesh(mesh, Log.Warn),
            };
        }

        return default;
    }

    /// <summary>
    /// Build the geometry descriptor for a summarised object: the standard descriptor
    /// when normals are requested, otherwise the compact one. Instances are described
    /// without OBB inputs; other objects pass the pre-computed extents and mass
    /// properties from <paramref name="obb"/>.
    /// </summary>
    private static Dictionary<string, object>? BuildSummaryDescriptor(
        RhinoObject obj,
        ObbInputs obb,
        int lengthDecimals,
        double tol,
        bool includeNormals)
    {
        // Instances skip the precomputed OBB inputs, since ResolveObbInputs returns an empty
        // default for them.
        if (obj is InstanceObject)
        {
            return includeNormals
                ? DescriptorBuilder.StandardDescriptor(obj, lengthDecimals, tol)
                : DescriptorBuilder.CompactDescriptor(obj, lengthDecimals, tol);
        }

        return includeNormals
            ? DescriptorBuilder.StandardDescriptor(obj, lengthDecimals, tol, obb.Extents, obb.BrepAmp, obb.BrepVmp)
            : DescriptorBuilder.CompactDescriptor(obj, lengthDecimals, tol, obb.Extents, obb.BrepAmp, obb.BrepVmp);
    }

    /// <summary>Pre-computed inputs for the OBB-derived bbox / extent / mass-props fields.</summary>
    private readonly struct ObbInputs
    {
        public double[]? Extents { get; init; }
        public AreaMassProperties? BrepAmp { get; init; }
        public VolumeMassProperties? BrepVmp { get; init; }
    }

    /// <summary>
    /// Adds <c>is_block_instance</c>, <c>definition_name</c>, <c>instance_insertion_point</c>,
    /// <c>instance_rotation_degrees</c>, and <c>definition_axis_offset</c> when the object
    /// is a Rhino block instance. Non-compact mode adds <c>instance_scale</c>,
    /// <c>instance_xform</c>, and (when present) exact transform and mirroring fields;
    /// compact mode omits those.
    ///
    /// <para>The insertion point, rotation and axis offset are also written into the
    /// object's <c>geometry</c> sub-dict when there is one, via
    /// <see cref="MirrorPlacementFieldsIntoGeometry"/>.</para>
    /// </summary>
    public static void AttachBlockInstanceFields(
        Dictionary<string, object> target,
        RhinoObject obj,
        bool compact,
        int lengthDecimals,
        Dictionary<int, object?>? axisOffsetCache = null)
    {
        if (obj is not InstanceObject inst) return;

        target["is_block_instance"] = true;
        target["definition_name"] = inst.InstanceDefinition.Name;

        // The insertion point and rotation are rounded to lengthDecimals by the decomposition.
        // Compact and full modes both read the same decomposed dictionary.
        var decomposed = TransformHelper.DecomposeInstanceTransform(inst.InstanceXform, lengthDecimals);
        target["instance_insertion_point"] = decomposed["insertion_point"];
        target["instance_rotation_degrees"] = decomposed["rotation_degrees"];

        // When no offset can be resolved, the key is left out rather than written as null.
        object? axisOffset = GetOrComputeDefinitionAxisOffset(inst, decomposed, lengthDecimals, axisOffsetCache);
        if (axisOffset != null)
        {
            target["definition_axis_offset"] = axisOffset;
        }

        MirrorPlacementFieldsIntoGeometry(target, decomposed, axisOffset);

        // Compact mode stops here, after the shared placement fields have already been copied into
        // geometry.
        if (compact) return;

        target["instance_scale"] = decomposed["scale"];
        Transform xf = inst.InstanceXform;
        // The matrix is written row-major, 16 values, M00 through M33, without rounding.
        target["instance_xform"] = new[]
        {
            xf.M00, xf.M01, xf.M02, xf.M03,
            xf.M10, xf.M11, xf.M12, xf.M13,
            xf.M20, xf.M21, xf.M22, xf.M23,
            xf.M30, xf.M31, xf.M32, xf.M33
        };

        if (decomposed.TryGetValue("transform_exact", out object? exact))
        {
            target["instance_transform_exact"] = exact;
        }

        if (decomposed.TryGetValue("is_mirrored", out object? mir))
        {
            target["instance_is_mirrored"] = mir;
        }
    }

    /// <summary>
    /// Copies the instance insertion point, rotation and (when known) definition axis
    /// offset into <c>target["geometry"]</c> when that entry is a dictionary; does
    /// nothing otherwise.
    /// </summary>
    private static void MirrorPlacementFieldsIntoGeometry(
        Dictionary<string, object> target,
        Dictionary<string, object> decomposed,
        object? axisOffset)
    {
        if (!target.TryGetValue("geometry", out object? geomObj) || geomObj is not Dictionary<string, object> geom)
        {
            return;
        }
        geom["instance_insertion_point"] = decomposed["insertion_point"];
        geom["instance_rotation_degrees"] = decomposed["rotation_degrees"];
        if (axisOffset != null)
        {
            geom["definition_axis_offset"] = axisOffset;
        }
    }

    /// <summary>
    /// Resolves the per-definition axis offset. Uses the (cached) definition-based
    /// value when available; otherwise derives it from the instance's OBB and the
    /// decomposed rotation, rounded to two decimals. Returns null when neither works.
    /// </summary>
    private static object? GetOrComputeDefinitionAxisOffset(
        InstanceObject inst,
        Dictionary<string, object> decomposed,
        int lengthDecimals,
        Dictionary<int, object?>? cache)
    {
        InstanceDefinition def = inst.InstanceDefinition;
        object? cached = GetDefinitionAxisOffset(def, inst.Document, cache);
        // The definition-based value wins. The per-instance derivation is only a fallback when
        // that value is null.
        if (cached != null) return cached;

        double? fromDecomposed = DeriveAxisOffsetFromInstance(inst, decomposed, lengthDecimals);
        if (fromDecomposed.HasValue)
            return WireNumeric.Round(fromDecomposed.Value, 2);
        return null;
    }

    /// <summary>Cached <see cref="InstanceGeometryCollector.ComputeDefinitionAxisOffset"/>
    /// accessor — the offset depends only on the definition, so many instances of the
    /// same block compute it once and reuse it for the rest.</summary>
    private static object? GetDefinitionAxisOffset(
        InstanceDefinition def,
        RhinoDoc doc,
        Dictionary<int, object?>? cache)
    {
        // A cached null counts as a hit, so a definition whose offset failed once is not computed
        // again. It then falls through to the per-instance derivation in the caller.
        if (cache != null && cache.TryGetValue(def.Index, out object? cached))
            return cached;

        double? value = InstanceGeometryCollector.ComputeDefinitionAxisOffset(def, doc, Log.Warn);
        object? wire = value.HasValue ? WireNumeric.Round(value.Value, 2) : null;
        // TryAdd keeps the first stored value if another entry for this index already exists.
        cache?.TryAdd(def.Index, wire);
        return wire;
    }

    /// <summary>
    /// Compute the definition's axis offset by subtracting the decomposed 2D rotation
    /// from the XY angle of the instance OBB's <c>longest_dir</c>.
    /// Returns null when the OBB has no usable orientation or its longest direction
    /// has no XY component. The result is normalised to [0°, 180°).
    /// </summary>
    private static double? DeriveAxisOffsetFromInstance(
        InstanceObject inst,
        Dictionary<string, object> decomposed,
        int lengthDecimals)
    {
        Dictionary<string, object>? fullObb = ObbComputer.ComputeFullObb(inst, lengthDecimals, inst.Document.ModelAbsoluteTolerance, Log.Warn);
        Dictionary<string, object>? orientation = ObbComputer.ExtractOrientationFromFullObb(fullObb);
        if (orientation == null) return null;
        if (orientation["longest_dir"] is not double[] longestDir || longestDir.Length < 2) return null;

        double u = longestDir[0], v = longestDir[1];
        // A longest direction along Z has no XY heading, so atan2 would give an arbitrary angle.
        if (Math.Abs(u) < 1e-9 && Math.Abs(v) < 1e-9) return null;
        double cubeAngle = Math.Atan2(v, u) * 180.0 / Math.PI;
        // The axis is treated as undirected, so headings are folded into [0, 180). For example,
        // -30° becomes 150°.
        if (cubeAngle < 0) cubeAngle += 180.0;
        else if (cubeAngle >= 180.0) cubeAngle -= 180.0;

        double decomposedRot = decomposed["rotation_degrees"] is double d ? d : 0.0;
        double raw = cubeAngle - decomposedRot;
        // The C# % operator keeps the sign of the dividend, so a negative remainder is shifted up.
        // For example, 10 - 170 = -160 becomes 20.
        raw %= 180.0;
        if (raw < 0) raw += 180.0;
        if (raw >= 180.0) raw -= 180.0;
        return raw;
    }
}
