/*
 * Shared enums and string constants for geometry operations: collision and contact checks, block
 * content, definition mesh lookups, containment and result reporting. The string classes supply
 * fixed labels such as pair statuses, contact types and conversion names. The interface describes
 * one entry of a collision context that holds adapted geometry and a deep copy.
 */
using System;
using System.Collections.Generic;
using DalnoRel.Server.Models;
using Rhino;

namespace DalnoRel.Server.Ops
{
    /// <summary>
    /// TGeometry is restricted to reference types, so any of these properties can be null; DeepCopy
    /// is the only member with a setter.
    /// </summary>
    internal interface ICollisionContextEntry<TGeometry> where TGeometry : class
    {
        TGeometry AdaptedGeometry { get; }
        bool OwnsAdapted { get; }
        TGeometry DeepCopy { get; set; }
    }

    internal enum BlockContentKind
    {
        Meshable,
        Curve,
        NestedBlock
    }

    /// <summary>
    /// Members combine with bitwise OR, so SolidsAndMeshes is 3 and All is 7, and a member is
    /// tested with (kinds &amp; CollectKinds.Curves) != 0. No member has the value 0, so an empty
    /// set has no name.
    /// </summary>
    [Flags]
    internal enum CollectKinds
    {
        Solids = 1,
        Meshes = 2,
        Curves = 4,
        SolidsAndMeshes = Solids | Meshes,
        All = Solids | Meshes | Curves
    }

    internal enum CollisionKind
    {
        Point,
        Curve,
        Brep,
        Mesh,
        Unsupported
    }

    internal static class ContactTypes
    {
        internal const string Overlap = "overlap";
        internal const string FaceTouch = "face_touch";
        internal const string EdgeTouch = "edge_touch";
    }

    internal enum ContainmentDirection
    {
        None,
        FirstInSecond,
        SecondInFirst,
        Both
    }

    internal enum DefinitionMeshLookup
    {
        Miss,
        Hit,
        KnownEmpty
    }

    /// <summary>
    /// Extends the Hit and KnownEmpty cases of DefinitionMeshLookup with storage results; Miss has
    /// no counterpart here.
    /// </summary>
    internal enum DefinitionMeshOutcome
    {
        Hit,
        KnownEmpty,
        Stored,
        StoredEmpty,
        Oversized
    }

    internal enum DetailMode
    {
        Verdict,
        Full
    }

    public enum DisplayDecimalsBound
    {
        Min,
        Max
    }

    internal static class FullyInsideDropReasons
    {
        internal const string TransverseCrossing = "transverse_crossing";
        internal const string CrossingFailed = "crossing_failed";
        internal const string PartOutside = "part_outside";
        internal const string PartBudget = "part_budget";
    }

    internal static class GeometryConversions
    {
        internal const string ToBrep = "to_brep";
        internal const string ToMesh = "to_mesh";
        internal const string DefinitionMesh = "definition_mesh";
        internal const string ToPolyline = "to_polyline";
    }

    public enum ImageFormatKind
    {
        Png,
        Jpeg
    }

    internal enum ListApplyIdKind
    {
        Created,
        Modified
    }

    internal enum PairInput
    {
        First,
        Second
    }

    internal static class PairStatuses
    {
        internal const string Intersects = "intersects";
        internal const string Clear = "clear";
        internal const string Unsupported = "unsupported";
        internal const string NotFound = "not_found";
        internal const string Timeout = "timeout";
        internal const string Failed = "failed";
    }

    internal static class PairTypes
    {
        /// <summary>
        /// Each label names both kinds with " x " between them, and the first kind never comes
        /// later in CollisionKind order than the second: Curve comes before Brep and Mesh, and
        /// Point comes before all of them.
        /// </summary>
        internal const string BrepBrep = "Brep x Brep";
        internal const string BrepMesh = "Brep x Mesh";
        internal const string MeshMesh = "Mesh x Mesh";
        internal const string CurveBrep = "Curve x Brep";
        internal const string CurveMesh = "Curve x Mesh";
        internal const string CurveCurve = "Curve x Curve";
        internal const string PointBrep = "Point x Brep";
        internal const string PointMesh = "Point x Mesh";
        internal const string PointCurve = "Point x Curve";
        internal const string PointPoint = "Point x Point";
    }

    public enum UncheckedReason
    {
        Budget,
        PairCap,
        Abandoned
    }
}
