using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace DalnoRel.Server.Ops;

/// <summary>
/// Collects an <see cref="Rhino.DocObjects.InstanceDefinition"/>'s renderable geometry
/// for preflight measurement: definition siblings and — recursively — nested block
/// instances, all transformed into the definition's own coordinate space.
///
/// <para>Breps, meshes, extrusions, sub-Ds and curves are kept as separate lists so
/// callers can take whichever representation suits them: the axis estimator needs
/// meshes (prism boxes), the 2D-plan rule needs breps (area join) and meshes.
/// Extrusions are converted with <see cref="Surface.ToBrep()"/>; sub-Ds with
/// <see cref="Mesh.CreateFromSubD(SubD, int)"/>.</para>
///
/// <para>The recursion is bounded at <see cref="MaxNestingDepth"/> nested definition
/// levels. A cyclic or pathologically nested block — which Rhino technically allows —
/// would otherwise recurse without bound. A definition that merely appears several
/// times among one parent's objects is NOT depth-limited: it is collected once per
/// occurrence.</para>
/// </summary>
public static class InstanceGeometryCollector
{
    /// <summary>The deepest nested-definition level that still collects. Level 0 is
    /// the definition's own siblings; the (MaxNestingDepth + 1)-th nested level is not
    /// entered. Reaching it reports <see cref="DepthCutoffEventCode"/>.</summary>
    internal const int MaxNestingDepth = 10;

    internal const string DepthCutoffEventCode = "BLOCK_NESTING_DEPTH_CUTOFF";

    /// <summary>Sentinel for "no definition index" — the instance-only collection path
    /// has no enclosing definition.</summary>
    internal const int UnknownDefinitionIndex = -1;

    /// <summary>Tolerance used when joining collected breps into one.</summary>
    private const double JoinTolerance = 0.01;

    /// <summary>Display density used when a sub-D is converted to a mesh.</summary>
    internal const int SubDCollisionDensity = 2;

    /// <summary>Fast default render-mesh quality. Preflight only needs enough triangle
    /// coverage to measure the OBB and the plan area — it is never the delivered asset.</summary>
    private static MeshingParameters BrepMeshParameters => MeshingParameters.FastRenderMesh;

    /// <summary>
    /// Collects the full geometry of an instance definition — its sibling objects and
    /// every nested block, transformed into the definition's own coordinate space —
    /// then computes the outer-envelope axis offset from an OBB pass.
    ///
    /// <para>Used for blocks with no top-level instances of their own. A block that is
    /// only ever instanced inside other blocks has no global-space identity of its own,
    /// so the offset must be recovered from the definition's siblings and nested
    /// definitions directly. The measurement runs the same OBB computation the renderer
    /// uses for real instances, so the offset agrees with what the renderer would
    /// compute.</para>
    ///
    /// <para>Returns null when the definition has no usable geometry (empty, or too few
    /// vertices for a meaningful OBB).</para>
    /// </summary>
    public static double? ComputeDefinitionAxisOffset(
        InstanceDefinition def,
        RhinoDoc doc,
        Action<PluginLogEvent>? warnLogger)
    {
        var (brep, mesh) = GetDefinitionGeometry(def, doc, warnLogger);
        // These usings dispose whichever of the two is non-null once the offset is computed. A
        // null value is simply skipped.
        using var _brep = brep;
        using var _mesh = mesh;

        double absoluteTolerance = doc.ModelAbsoluteTolerance;
        // The number of decimals follows the model tolerance, so the OBB values are rounded to the
        // document's precision.
        int decimals = DisplayDecimals.LengthFor(absoluteTolerance);

        System.Collections.Generic.Dictionary<string, object>? fullObb = null;
        // CombineCollected returns at most one non-null value. The brep is used when there are no
        // meshes; otherwise everything has already been baked into the mesh.
        if (brep is not null)
            fullObb = ObbComputer.ComputeFullObbFromBrep(brep, decimals, absoluteTolerance, warnLogger);
        else if (mesh is not null)
            fullObb = ObbComputer.ComputeFullObbFromMesh(mesh, decimals, absoluteTolerance, warnLogger);

        System.Collections.Generic.Dictionary<string, object>? orientation =
            ObbComputer.ExtractOrientationFromFullObb(fullObb);
        if (orientation is null) return null;
        // The key is expected to be present once an orientation exists. A value that is not a
        // double array, or that has fewer than two components, yields null rather than an
        // exception.
        if (orientation["longest_dir"] is not double[] dir || dir.Length < 2) return null;

        return NormalizeAxisAngle(dir[0], dir[1]);
    }

    /// <summary>
    /// Normalizes a raw <c>atan2</c> angle for the <c>block_axis_offset</c> field.
    ///
    /// <para><c>atan2</c> returns a value in (-180, 180]. An axis has no sign, so the
    /// angle is folded into [0, 180): negative values gain 180, values of 180 lose it.</para>
    ///
    /// <para>A direction with no measurable XY component is not a valid angle — that
    /// also covers a zero-length direction from an extreme degenerate mesh. Returning
    /// null instead keeps the opening-orientation guard working end to end: the key is
    /// then omitted, the block is treated as orientation-insensitive, and
    /// <c>opening_match_identity_status</c> becomes <c>not_applicable_no_orientation</c>
    /// rather than <c>unresolved</c>.</para>
    /// </summary>
    internal static double? NormalizeAxisAngle(double x, double y)
    {
        // Both components under 1e-9 means no usable XY direction, so there is no angle to give. A
        // purely vertical longest direction also lands here, because only its X and Y are passed
        // in.
        if (System.Math.Abs(x) < 1e-9 && System.Math.Abs(y) < 1e-9) return null;

        double angle = System.Math.Atan2(y, x) * 180.0 / System.Math.PI;

        // This folds the angle into [0, 180). For example, a direction of (-1, -1) gives -135,
        // which becomes 45, the same axis as (1, 1). An angle of exactly 180 only comes from y = 0
        // with x < 0, and it becomes 0, matching (1, 0).
        if (angle < 0)
            angle += 180.0;
        else if (angle >= 180.0)
            angle -= 180.0;

        return angle;
    }

    /// <summary>Builds the warning a collection run emits when the recursion had to be
    /// cut off. <paramref name="definitionIndex"/> is the index of the definition being
    /// collected; -1 for an instance-only collection.</summary>
    internal static PluginLogEvent BuildDepthCutoffEvent(int definitionIndex) =>
        new(DepthCutoffEventCode, new Dictionary<string, object?>
        {
            ["depth_limit_count"] = MaxNestingDepth,
            ["definition_index"] = definitionIndex,
        });

    /// <summary>Builds the warning for geometry that could not be placed in block space
    /// and was therefore dropped.</summary>
    internal static PluginLogEvent BuildTransformFailedEvent(int definitionIndex, int failedCount) =>
        new(TransformFailedEventCode, new Dictionary<string, object?>
        {
            ["definition_index"] = definitionIndex,
            ["failed_count"] = failedCount,
        });

    /// <summary>Event codes for dropped geometry: a failed transform, and a nested block
    /// reference that points at a definition no longer in the document. Both mirror
    /// <see cref="BuildDepthCutoffEvent"/>.</summary>
    internal const string TransformFailedEventCode = "BLOCK_GEOMETRY_TRANSFORM_FAILED";
    internal const string NestedDefinitionMissingEventCode = "BLOCK_NESTED_DEFINITION_MISSING";

    internal static PluginLogEvent BuildNestedDefinitionMissingEvent(int definitionIndex, int missingCount) =>
        new(NestedDefinitionMissingEventCode, new Dictionary<string, object?>
        {
            ["definition_index"] = definitionIndex,
            ["missing_count"] = missingCount,
        });

    /// <summary>
    /// Transforms a piece of collected geometry into the coordinate space that was asked for.
    ///
    /// <para>A <paramref name="xform"/> that is already the identity — every occurrence on the
    /// top-level path, and every nested reference whose accumulated transform has not yet
    /// diverged from identity — is a no-op, so the common case never risks a spurious failure.
    /// Any other transform that fails is surfaced, not ignored: <see cref="GeometryBase.Transform"/>
    /// modifies the geometry in place and reports whether it succeeded.</para>
    /// </summary>
    internal static bool TryTransform(GeometryBase geometry, Transform xform) =>
        xform.IsIdentity || geometry.Transform(xform);

    /// <summary>
    /// Gets geometry for one block instance in global (Rhino model) space — the
    /// object's own geometry plus every nested block below it, each child carried through
    /// its own <see cref="Rhino.DocObjects.InstanceObject.InstanceXform"/> chain.
    /// </summary>
    internal static (Brep? Brep, Mesh? Mesh) GetInstanceGeometry(
        InstanceObject inst,
        RhinoDoc doc,
        Action<PluginLogEvent>? warnLogger)
    {
        var def = inst.InstanceDefinition;
        var collected = CollectDefinition(def, doc, CollectKinds.SolidsAndMeshes, warnLogger);
        // The pieces are combined in definition space first, and the instance transform is applied
        // afterwards to the single result.
        var (brep, mesh) = CombineCollected(collected, warnLogger);
        var xform = inst.InstanceXform;

        // Every collected piece is stored in its owning definition's space, with nested
        // references already carried through their own transforms; the instance transform
        // is applied once at the end.
        if ((brep is null || TryTransform(brep, xform)) &&
            (mesh is null || TryTransform(mesh, xform)))
        {
            return (brep, mesh);
        }

        // Modeling geometry belongs only in the space it was asked for. Transform() modifies
        // the geometry in place and returns false when the matrix is singular or the
        // tolerance cannot be maintained, so leaving it untouched and still reporting it
        // would attach another block's geometry to this space and corrupt every extent, area,
        // volume and center downstream. Drop it, but say so.
        brep?.Dispose();
        mesh?.Dispose();
        // A failure here concerns the whole combined instance result, so it is counted as one,
        // however many pieces went into it.
        warnLogger?.Invoke(BuildTransformFailedEvent(def.Index, failedCount: 1));
        return (null, null);
    }

    /// <summary>
    /// Measures the definition's own siblings, all transformed into the definition's own
    /// coordinate space — NOT instanced anywhere. This is the original origin frame, the
    /// frame <see cref="Rhino.DocObjects.InstanceDefinition"/> geometry is stored in.
    ///
    /// <para>Reserved for definitions with NO top-level instance: for those the
    /// definition's own origin frame is the only coordinate basis available.</para>
    ///
    /// <para>Returns null when the definition has no renderable geometry.</para>
    /// </summary>
    internal static Mesh? BuildDefinitionSpaceMesh(InstanceDefinition def, RhinoDoc doc, Action<PluginLogEvent>? warnLogger = null)
    {
        var collected = CollectDefinition(def, doc, CollectKinds.SolidsAndMeshes, warnLogger);

        // Unlike the renderer path there is no instance transform to fall back on here, so a
        // transform failure means this definition-space mesh has colliding spaces — drop it
        // rather than hand back one with this whole subtree missing.
        if (collected.TransformFailures > 0)
        {
            // Every collected piece is released before returning null, so nothing allocated during
            // collection outlives this call.
            collected.DisposeGeometry();
            return null;
        }

        return CombineToMesh(collected, warnLogger);
    }

    /// <summary>Measures a definition in its own coordinate space, preserving the shapes that
    /// <see cref="BuildDefinitionSpaceMesh"/> flattens to meshes: joined breps, sheet meshes, and
    /// curve skeleton geometry.</summary>
    internal static DefinitionParts? BuildDefinitionParts(
        InstanceDefinition def,
        RhinoDoc doc,
        Action<PluginLogEvent>? warnLogger)
    {
        var collected = CollectDefinition(def, doc, CollectKinds.All, warnLogger);

        // Same contract as BuildDefinitionSpaceMesh: a space that could not be maintained
        // is dropped, never reported with its children quietly missing.
        if (collected.TransformFailures > 0)
        {
            collected.DisposeGeometry();
            return null;
        }

        // The count is taken before MergeBreps runs, because MergeBreps disposes or appends the
        // collected breps. The count therefore reflects the pieces before joining, not the joined
        // result.
        int brepSourceCount = collected.Breps.Count;
        Mesh? mesh = CombineMeshes(collected.Meshes);
        Brep? brep = MergeBreps(collected.Breps); // takes ownership of the collected breps

        // The curve list is handed over as it is, so DefinitionParts.Dispose becomes responsible
        // for releasing those curves.
        return new DefinitionParts(brep, brepSourceCount, mesh, collected.Curves);
    }

    /// <summary>
    /// Builds one descriptor-scoped mesh from an arbitrary set of referenced document
    /// objects — the reconcile-verdict path, where the descriptor's references are the
    /// source of truth rather than a block definition.
    ///
    /// <para>Each object is collected together with every descendant block below it,
    /// carried through its own nested reference transform chain, starting from the
    /// identity — no per-instance transform is folded into the shared mesh.</para>
    ///
    /// <para>Returns null when the references yield no renderable geometry.</para>
    /// </summary>
    internal static Mesh? BuildCombinedMesh(
        System.Collections.Generic.IReadOnlyList<Rhino.DocObjects.RhinoObject> objects,
        RhinoDoc doc,
        Action<PluginLogEvent>? warnLogger = null)
    {
        System.ArgumentNullException.ThrowIfNull(doc);

        var collected = new CollectedGeometry(CollectKinds.SolidsAndMeshes);
        // The walk starts at identity and depth 0, so each object is measured in document space.
        // Nested references below it still go through their own transforms.
        CollectObjects(objects, doc, Transform.Identity, collected, depth: 0);
        ReportCollectionFaults(collected, UnknownDefinitionIndex, warnLogger);
        return CombineToMesh(collected, warnLogger);
    }

    private static (Brep? brep, Mesh? mesh) GetDefinitionGeometry(
        InstanceDefinition def,
        RhinoDoc doc,
        Action<PluginLogEvent>? warnLogger)
    {
        var collected = CollectDefinition(def, doc, CollectKinds.SolidsAndMeshes, warnLogger);
        return CombineCollected(collected, warnLogger);
    }

    // A definition with no collected meshes is returned as one joined Brep, which is what
    // the plan-area rule works on; as soon as meshes are present, everything is baked into
    // a single mesh instead.
    private static (Brep? brep, Mesh? mesh) CombineCollected(CollectedGeometry collected, Action<PluginLogEvent>? warnLogger = null) =>
        collected.Meshes.Count == 0
            ? (MergeBreps(collected.Breps), null)
            : (null, CombineToMesh(collected, warnLogger));

    private static CollectedGeometry CollectDefinition(
        InstanceDefinition def,
        RhinoDoc doc,
        CollectKinds kinds,
        Action<PluginLogEvent>? warnLogger)
    {
        System.ArgumentNullException.ThrowIfNull(doc);

        var collected = new CollectedGeometry(kinds);
        // The definition's objects are stored in definition space, so the walk starts at identity.
        // Nested references then carry their transforms from there.
        CollectObjects(def.GetObjects(), doc, Transform.Identity, collected, depth: 0);
        ReportCollectionFaults(collected, def.Index, warnLogger);

        return collected;
    }

    /// <summary>
    /// Collects renderable geometry from an object collection, recursing into every block
    /// instance it contains. The collection is the definition's own siblings at the top
    /// level, or a referenced definition's objects when the recursion descends — which is
    /// why nested blocks are gathered no matter how deep they sit.
    ///
    /// <para>Geometry is accumulated directly in definition space, already transformed into
    /// it. A <paramref name="depth"/> above <see cref="MaxNestingDepth"/> is not collected —
    /// without this bound a cyclic or pathologically nested block (which Rhino technically
    /// permits) would recurse without limit — and <see cref="CollectedGeometry.DepthCutoffHit"/>
    /// records that it happened, so the caller reports <see cref="DepthCutoffEventCode"/>.</para>
    /// </summary>
    private static void CollectObjects(
        IReadOnlyList<RhinoObject> objects,
        RhinoDoc doc,
        Transform xform,
        CollectedGeometry collected,
        int depth)
    {
        // The top-level collection is depth 0, and each nested definition adds 1, so depths 0
        // through 10 are collected. The first reference that would enter depth 11 only sets the
        // flag, and that subtree adds nothing. Other siblings at shallower depths are still
        // collected.
        if (depth > MaxNestingDepth)
        {
            collected.DepthCutoffHit = true;
            return;
        }

        foreach (RhinoObject obj in objects)
        {
            switch (obj.Geometry)
            {
                case Brep brep:
                    // A filtered-out kind is skipped without being copied, so nothing needs
                    // disposing.
                    if (!collected.Keeps(CollectKinds.Solids)) break;
                    AddBrep(brep, obj, xform, collected);
                    break;
                case Extrusion ext:
                    if (!collected.Keeps(CollectKinds.Solids)) break;
                    AddExtrusion(ext, obj, xform, collected);
                    break;
                case Mesh mesh:
                    if (!collected.Keeps(CollectKinds.Meshes)) break;
                    // The mesh is duplicated because TryTransform changes geometry in place.
                    // Transforming the document's own mesh would move the object in the model.
                    AddToMeshes(mesh.DuplicateMesh(), xform, collected);
                    break;
                case SubD subd:
                    if (!collected.Keeps(CollectKinds.Meshes)) break;
                    AddToMeshes(MeshFromSubD(subd), xform, collected);
                    break;
                case Curve curve:
                    if (!collected.Keeps(CollectKinds.Curves)) break;
                    AddCurve(curve, xform, collected);
                    break;
                // Nested references are followed whatever the kinds filter, because their contents
                // are filtered again by the same rules.
                case InstanceReferenceGeometry instRef:
                    CollectNestedReference(instRef, doc, xform, collected, depth);
                    break;
            }
        }
    }
    private static void AddBrep(Brep b, RhinoObject obj, Transform xform, CollectedGeometry collected)
    {
        // This copy exists for the same reason: transforming in place must never touch the
        // document's brep.
        Brep copy = b.DuplicateBrep();
        if (TransformOrDrop(copy, xform, collected)) collected.Breps.Add(new BrepPart(copy, obj, xform));
    }

    private static void AddExtrusion(Extrusion ext, RhinoObject obj, Transform xform, CollectedGeometry collected)
    {
        Brep? extBrep = ext.ToBrep();
        if (extBrep is null) return; // ToBrep allocates; a null brep never enters the list, so no leak path remains.
        if (TransformOrDrop(extBrep, xform, collected)) collected.Breps.Add(new BrepPart(extBrep, obj, xform));
    }

    private static void AddToMeshes(Mesh? mesh, Transform xform, CollectedGeometry collected)
    {
        if (mesh is null) return;
        if (TransformOrDrop(mesh, xform, collected)) collected.Meshes.Add(mesh);
    }

    private static void AddCurve(Curve curve, Transform xform, CollectedGeometry collected)
    {
        Curve copy = curve.DuplicateCurve();
        if (TransformOrDrop(copy, xform, collected)) collected.Curves.Add(copy);
    }

    private static bool TransformOrDrop(GeometryBase copy, Transform xform, CollectedGeometry collected)
    {
        if (TryTransform(copy, xform)) return true;
        // Copies that fail to transform are disposed immediately and never enter a list. Only the
        // count is kept.
        copy.Dispose();
        collected.TransformFailures++;
        return false;
    }

    /// <summary>Converts a sub-D to a mesh at <see cref="SubDCollisionDensity"/>.</summary>
    internal static Mesh? MeshFromSubD(SubD subd) => Mesh.CreateFromSubD(subd, SubDCollisionDensity);

    private static void CollectNestedReference(
        InstanceReferenceGeometry instRef,
        RhinoDoc doc,
        Transform xform,
        CollectedGeometry collected,
        int depth)
    {
        // The nested reference's definition is looked up by id in the current table. A deleted
        // definition is treated the same as one that is absent.
        InstanceDefinition? nestedDef = doc.InstanceDefinitions.FindId(instRef.ParentIdefId);
        if (nestedDef is null || nestedDef.IsDeleted)
        {
            // A nested reference whose definition is no longer in the document (deleted, or
            // the definition table changed under an in-flight edit) would otherwise vanish
            // from the geometry with no signal. Count it so the run emits a warning.
            collected.MissingNestedDefinitions++;
            return;
        }

        // Rhino composes transforms right to left, so the child reference's own transform is
        // applied first and the accumulated parent transform second. Example: a child scaled by 2,
        // inside a parent moved 10 along X, maps a child point at X=1 to X=12, not X=22. The
        // identity check only skips a multiplication that would give the same result.
        Transform nestedXform = xform.IsIdentity ? instRef.Xform : xform * instRef.Xform;
        // Depth advances only here — descending into a referenced definition — never for
        // a sibling that simply appears in the same collection.
        CollectObjects(nestedDef.GetObjects(), doc, nestedXform, collected, depth + 1);
    }

    private static Mesh? TakeRenderMesh(RhinoObject obj, Transform xform)
    {
        // The render meshes are appended into a new mesh, so the transform below changes that copy
        // and not the object's cached render mesh. Null is returned when the object has no render
        // mesh yet.
        Mesh? mesh = AppendAll(obj.GetMeshes(MeshType.Render));
        if (mesh is null) return null;
        if (TryTransform(mesh, xform)) return mesh;


        mesh.Dispose();
        return null;
    }

    private static Mesh? AppendAll(System.Collections.Generic.IReadOnlyList<Mesh>? meshes)
    {
        if (meshes is null || meshes.Count == 0) return null;
        var combined = new Mesh();
        foreach (Mesh? m in meshes)
            if (m is not null) combined.Append(m);
        // A result with no vertices, for example when every entry is null or empty, counts as no
        // mesh.
        if (combined.Vertices.Count > 0) return combined;

        combined.Dispose();
        return null;
    }

    private static void ReportCollectionFaults(
        CollectedGeometry collected,
        int definitionIndex,
        Action<PluginLogEvent>? warnLogger)
    {
        // Each fault produces at most one warning per run. Counts are summed across the whole
        // recursion, and all of them are reported under the top-level definition index.
        if (collected.DepthCutoffHit) warnLogger?.Invoke(BuildDepthCutoffEvent(definitionIndex));
        if (collected.TransformFailures > 0) warnLogger?.Invoke(BuildTransformFailedEvent(definitionIndex, collected.TransformFailures));
        if (collected.MissingNestedDefinitions > 0) warnLogger?.Invoke(BuildNestedDefinitionMissingEvent(definitionIndex, collected.MissingNestedDefinitions));
    }

    /// <summary>The geometry gathered by one collection run, together with the faults
    /// it ran into.</summary>
    private sealed class CollectedGeometry
    {
        private readonly CollectKinds _kinds;

        public CollectedGeometry(CollectKinds kinds)
        {
            _kinds = kinds;
        }

        public List<BrepPart> Breps { get; } = new();
        public List<Mesh> Meshes { get; } = new();
        public List<Curve> Curves { get; } = new();

        /// <summary>True once recursion hit <see cref="MaxNestingDepth"/>.</summary>
        public bool DepthCutoffHit { get; set; }

        /// <summary>Geometry that could not be placed in block space and was dropped.</summary>
        public int TransformFailures { get; set; }

        /// <summary>Nested block references whose definition had already left the
        /// document when the reference was reached.</summary>
        public int MissingNestedDefinitions { get; set; }

        /// <summary>True when geometry of the given kind must be collected.</summary>
        public bool Keeps(CollectKinds kind) => _kinds.HasFlag(kind);

        /// <summary>Disposes every collected piece and empties the lists — for callers
        /// that must discard the whole collection after a failed transform.</summary>
        public void DisposeGeometry()
        {
            // Each collected brep is disposed through its BrepPart, since the record only holds
            // the reference.
            foreach (BrepPart b in Breps) b.Brep.Dispose();
            foreach (Mesh m in Meshes) m.Dispose();
            foreach (Curve c in Curves) c.Dispose();
            Breps.Clear();
            Meshes.Clear();
            Curves.Clear();
        }
    }

    /// <summary>A brep plus the source object and forward-mapped block transform needed
    /// to render its exact owned triangles.</summary>
    private readonly record struct BrepPart(Brep Brep, RhinoObject? Source, Transform Xform);

    private static Brep? MergeBreps(List<BrepPart> parts)
    {
        if (parts.Count == 0) return null;
        // A single part is handed back as it is, with no join, so the caller now owns that
        // collected brep.
        if (parts.Count == 1) return parts[0].Brep;

        // Join touching or nearly-touching pieces so the result is one brep wherever possible.
        var list = new List<Brep>(parts.Count);
        foreach (BrepPart p in parts) list.Add(p.Brep);
        Brep[]? joined = Brep.JoinBreps(list, JoinTolerance);
        Brep[] pieces;
        if (joined is not null && joined.Length > 0)
        {
            // The original breps are disposed only when the join produced output. Otherwise pieces
            // holds those same originals, and disposing them here would leave pieces pointing at
            // disposed breps.
            foreach (Brep old in list) old.Dispose();
            pieces = joined;
        }
        else
        {
            pieces = list.ToArray();
        }

        // Whatever did not join is appended into the first piece.
        Brep merged = pieces[0];
        for (int i = 1; i < pieces.Length; i++)
        {
            // A null entry is skipped rather than appended.
            if (pieces[i] is null) continue;
            merged.Append(pieces[i]);
            pieces[i].Dispose();
        }
        return merged;
    }

    /// <summary>
    /// Turns a piece of collected geometry into the single mesh everything downstream
    /// measures. Breps contribute their render mesh first and fall back to a fast
    /// brep mesh; collected meshes are appended as they are. This keeps property, OBB
    /// and plan measurements on one geometry source. Curves are skeleton, not shell —
    /// they carry no mesh and are ignored here.
    /// </summary>
    private static Mesh? CombineToMesh(CollectedGeometry collected, Action<PluginLogEvent>? warnLogger = null)
    {
        // A closed, watertight definition is supposed to stay watertight once its pieces
        // are welded together; a weld that leaves it open means the weld itself is the
        // thing that broke it. The flag is read BEFORE the sources are disposed below.
        bool shouldBeClosed = DefinitionShouldBeClosed(collected);

        // shouldBeClosed must be computed before DisposeGeometry below, because it reads IsSolid
        // and IsClosed from the collected pieces.
        var combined = new Mesh();

        foreach (BrepPart part in collected.Breps)
        {
            using Mesh? render = TakeRenderMesh(part.Source!, part.Xform) ?? MeshFromBrep(part.Brep);
            if (render is not null) combined.Append(render);
        }

        foreach (Mesh? m in collected.Meshes) combined.Append(m);

        // The appended copies own their data; release the collected sources now rather
        // than leaving the lifetime to the collector.
        collected.DisposeGeometry();

        // Breps that mesh to nothing, together with no meshes, produce no geometry. Null is
        // returned rather than an empty mesh.
        if (combined.Vertices.Count == 0)
        {
            combined.Dispose();
            return null;
        }

        // Sub-tolerance gaps between the appended pieces would otherwise turn the combined
        // mesh into many boundary islands. Everything downstream reads this mesh, so the
        // pieces are welded together here.
        MeshWeld.WeldCombined(combined);

        // The warning is raised only for all-closed input that stays open after the weld. Sheets
        // and mixed definitions never warn.
        if (shouldBeClosed && !combined.IsClosed)
        {
            warnLogger?.Invoke(BuildMeshNotClosedEvent(combined.Faces.Count));
        }

        return combined;
    }

    /// <summary>
    /// Combines collected meshes into one welded mesh. Each source mesh is disposed once
    /// it has been appended, and the list is cleared afterwards. Returns null when there
    /// is nothing to combine.
    /// </summary>
    private static Mesh? CombineMeshes(List<Mesh> meshes)
    {
        if (meshes.Count == 0) return null;

        var combined = new Mesh();
        foreach (Mesh m in meshes)
        {
            // The appended data is copied into combined, so the source can be disposed straight
            // away.
            combined.Append(m);
            m.Dispose();
        }
        // The list is cleared so that the disposed meshes cannot be reached through it afterwards.
        meshes.Clear();

        if (combined.Vertices.Count == 0)
        {
            combined.Dispose();
            return null;
        }

        // Welding closes sub-tolerance gaps between the appended pieces, as in CombineToMesh.
        MeshWeld.WeldCombined(combined);
        return combined;
    }

    /// <summary>
    /// Meshes a brep with the uniform fast render-mesh quality; used when the source
    /// object has no render mesh of its own.
    /// </summary>
    private static Mesh? MeshFromBrep(Brep brep) => AppendAll(Mesh.CreateFromBrep(brep, BrepMeshParameters));

    /// <summary>Only a definition that is wholly closed bodies — every brep a solid,
    /// every mesh closed — is expected to stay closed after the weld. An open sheet
    /// is never reported.</summary>
    private static bool DefinitionShouldBeClosed(CollectedGeometry collected)
    {
        // An empty collection is not expected to be closed. Curves alone therefore never trigger
        // the warning.
        if (collected.Breps.Count == 0 && collected.Meshes.Count == 0) return false;
        foreach (BrepPart p in collected.Breps)
            if (!p.Brep.IsSolid) return false;
        foreach (Mesh m in collected.Meshes)
            if (!m.IsClosed) return false;
        return true;
    }

    /// <summary>
    /// Builds the warning raised when a closed definition stays open after its pieces
    /// are welded together.
    /// </summary>
    internal static PluginLogEvent BuildMeshNotClosedEvent(int faceCount) =>
        new(MeshNotClosedEventCode, new Dictionary<string, object?>
        {
            ["face_count"] = faceCount,
        });

    internal const string MeshNotClosedEventCode = "DEFINITION_MESH_NOT_CLOSED_AFTER_WELD";
}

/// <summary>Independent shape ownership for a definition measured in its own space.</summary>
internal sealed class DefinitionParts : IDisposable
{
    internal DefinitionParts(Brep? brep, int brepSourceCount, Mesh? mesh, IReadOnlyList<Curve> curves)
    {
        Brep = brep;
        BrepSourceCount = brepSourceCount;
        Mesh = mesh;
        Curves = curves;
    }

    internal Brep? Brep { get; }
    internal int BrepSourceCount { get; }
    internal Mesh? Mesh { get; }
    internal IReadOnlyList<Curve> Curves { get; }
    /// <summary>
    /// Empty means no shape of any kind. Curves alone keep a definition from counting as empty.
    /// </summary>
    internal bool IsEmpty => Brep is null && Mesh is null && Curves.Count == 0;

    public void Dispose()
    {
        // DefinitionParts owns all three shape kinds, so disposing it releases the merged brep,
        // the welded mesh and every curve.
        Brep?.Dispose();
        Mesh?.Dispose();
        foreach (Curve curve in Curves) curve.Dispose();
    }
}
