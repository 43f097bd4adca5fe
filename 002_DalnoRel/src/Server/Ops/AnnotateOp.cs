/*
 * Creates or edits annotations in a Rhino document, choosing text, leader, hatch or hatch
 * modification from the "kind" argument. Text and hatches get their layer and color attributes
 * when they are added. Leaders are added first and their attributes are applied afterwards. Hatch
 * paths turn a pattern name into a pattern-table index, copying a matching built-in default into
 * the table when the document lacks it. Validation problems come back as failed OpResults with an
 * error code, while an unknown kind or justification throws ArgumentException. The multi-object
 * hatch loops stop at the first failure, and any objects already added or replaced stay in the
 * document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using DalnoRel.Server.Models;

namespace DalnoRel.Server.Ops
{
    public class AnnotateOp : IOp
    {
        /// <summary>
        /// One tolerance serves two leader checks: dropping near-coincident input points and
        /// testing whether the remaining points share a plane.
        /// </summary>
        private const double CoincidenceTolerance = 1.4901161193847656e-08;

        /// <summary>
        /// Consulted only when the document's own pattern table has no pattern with the requested
        /// name. A match here is copied into that table on demand, and FirstOrDefault takes the
        /// first case-insensitive name match in this order.
        /// </summary>
        private static readonly HatchPattern[] BuiltinHatchPatterns = new HatchPattern[]
        {
            HatchPattern.Defaults.Solid,
            HatchPattern.Defaults.Hatch1,
            HatchPattern.Defaults.Hatch2,
            HatchPattern.Defaults.Hatch3,
            HatchPattern.Defaults.HatchDash,
            HatchPattern.Defaults.Grid,
            HatchPattern.Defaults.Grid60,
            HatchPattern.Defaults.Plus,
            HatchPattern.Defaults.Squares,
        };

        public string Name => "annotate";

        public OpResult Execute(RhinoDoc doc, Dictionary<string, object> args, RefStore refs)
        {
            return LayerResolver.GuardNotFound(() => ExecuteCore(doc, args));
        }

        private static OpResult ExecuteCore(RhinoDoc doc, Dictionary<string, object> args)
        {
            // "kind" is read with GetString, and the switch matches it exactly and
            // case-sensitively, so "Text" falls through to the ArgumentException.
            string kind = ArgHelper.GetString(args, "kind");
            return kind switch
            {
                "text" => DoText(doc, args),
                "leader" => DoLeader(doc, args),
                "hatch" => DoHatch(doc, args),
                "modify_hatch" => DoModifyHatch(doc, args),
                _ => throw new ArgumentException("Unknown annotate kind: '" + kind + "'"),
            };
        }

        private static OpResult DoText(RhinoDoc doc, Dictionary<string, object> args)
        {
            // A negative current index means no dimension style is selected. Index 0 is made
            // current so that DimStyles.Current below refers to a real style.
            if (doc.DimStyles.CurrentIndex < 0)
                doc.DimStyles.SetCurrent(0, true);

            Plane plane = TransformHelper.ParsePlaneSpec(args, "plane");
            ObjectAttributes attrs = BuildCreationAttributes(doc, args);
            // The text string comes from the "text" argument and the formatting from the current
            // dimension style. Height and justification are then set on the entity afterwards, so
            // they override the style's values.
            TextEntity text = TextEntity.Create(GetTextContent(args), plane, doc.DimStyles.Current, false, 0.0, 0.0);
            if (text == null)
                return Fail("TEXT_CREATE_FAILED", "Failed to create text entity from current dimension style");

            if (ArgHelper.HasNonNull(args, "height"))
                text.TextHeight = ArgHelper.GetDouble(args, "height");

            // Justification changes only when the argument is present. An unrecognised value
            // throws from ParseJustification instead of returning a Fail result.
            string justification = ArgHelper.GetOptionalString(args, "justification", null);
            if (justification != null)
                text.Justification = ParseJustification(justification);

            // Attributes are passed at add time here, unlike DoLeader, which must patch them after
            // adding.
            Guid id = doc.Objects.AddText(text, attrs);
            if (id == Guid.Empty)
                return Fail("ADD_FAILED", "Failed to add text entity to document");

            Log.Info(new PluginLogEvent("annotate_created", new Dictionary<string, object>
            {
                ["kind"] = "text",
                ["count"] = 1,
            }));
            return new OpResult { Ok = true, CreatedIds = new List<string> { id.ToString() } };
        }

        private static OpResult DoLeader(RhinoDoc doc, Dictionary<string, object> args)
        {
            if (doc.DimStyles.CurrentIndex < 0)
                doc.DimStyles.SetCurrent(0, true);

            List<Point3d> inputPoints = ArgHelper.GetPointArray(args, "points");
            // AnnotateHelper works on plain double[] triples, so points are converted out of
            // Point3d here and back again after filtering.
            double[][] rawPoints = inputPoints.Select(p => new double[] { p.X, p.Y, p.Z }).ToArray();

            double[][] filtered;
            try
            {
                // Any ArgumentException the filter throws becomes LEADER_DEGENERATE, carrying the
                // helper's message.
                filtered = AnnotateHelper.FilterCoincidentPoints(rawPoints, CoincidenceTolerance);
            }
            catch (ArgumentException ex)
            {
                return Fail("LEADER_DEGENERATE", ex.Message);
            }

            // Coplanarity is tested on the filtered points, so removed duplicates do not count
            // toward the reported point total.
            if (!AnnotateHelper.AreCoplanar(filtered, CoincidenceTolerance))
                return Fail("LEADER_NON_COPLANAR", $"Leader points must lie on a common plane. Received {filtered.Length} points that do not.");

            List<Point3d> points = filtered.Select(p => new Point3d(p[0], p[1], p[2])).ToList();
            ObjectAttributes attrs = BuildCreationAttributes(doc, args);
            string text = ArgHelper.GetOptionalString(args, "text", null);
            // Each leader point is projected onto the derived plane and stored as its (s, t) plane
            // parameters. With a plane at origin (0,0,0), x axis (1,0,0) and y axis (0,1,0), the
            // point (3,4,0) becomes (3,4).
            Plane plane = DeriveLeaderPlane(points, doc);
            List<Point2d> planePoints = points.Select(p =>
            {
                plane.ClosestParameter(p, out double s, out double t);
                return new Point2d(s, t);
            }).ToList();

            // A missing text argument becomes an empty string. AddLeader is given no attributes,
            // which is why layer and color are applied in a second step below.
            Guid id = doc.Objects.AddLeader(text ?? string.Empty, plane, planePoints);
            if (id == Guid.Empty)
                return Fail("ADD_FAILED", "Failed to add leader to document");

            // ModifyAttributes runs only when a layer or an object color was requested, so leaders
            // with no such arguments keep the attributes AddLeader gave them.
            if (HasCustomAttributes(attrs))
                ApplyAttributes(doc, id, attrs);

            Log.Info(new PluginLogEvent("annotate_created", new Dictionary<string, object>
            {
                ["kind"] = "leader",
                ["count"] = 1,
            }));
            return new OpResult { Ok = true, CreatedIds = new List<string> { id.ToString() } };
        }

        /// <summary>
        /// Fits a plane through the points when possible. Otherwise it builds one at the first
        /// point, taking the x axis from the first-to-second point direction and the y axis from
        /// AnnotateHelper. That helper gets the active construction-plane normal, or world Z when
        /// there is no active view. The fallback reads points[1], so it relies on at least two
        /// filtered points.
        /// </summary>
        private static Plane DeriveLeaderPlane(List<Point3d> points, RhinoDoc doc)
        {
            if (Plane.FitPlaneToPoints(points, out Plane fitted) == PlaneFitResult.Success)
                return fitted;

            Vector3d direction = points[1] - points[0];
            direction.Unitize();

            Rhino.Display.RhinoView view = doc.Views.ActiveView;
            Vector3d viewNormal = view == null
                ? Vector3d.ZAxis
                : view.ActiveViewport.ConstructionPlane().Normal;

            double[] normalArr = new double[] { viewNormal.X, viewNormal.Y, viewNormal.Z };
            double[] directionArr = new double[] { direction.X, direction.Y, direction.Z };
            double[] yAxisArr = AnnotateHelper.CollinearFallbackNormal(directionArr, normalArr);
            Vector3d yAxis = new Vector3d(yAxisArr[0], yAxisArr[1], yAxisArr[2]);
            return new Plane(points[0], direction, yAxis);
        }

        /// <summary>
        /// Order of steps: validate every boundary curve, resolve the pattern, create the hatch
        /// geometry, then add it. Nothing is added to the document until all curves and the pattern
        /// are valid.
        /// </summary>
        private static OpResult DoHatch(RhinoDoc doc, Dictionary<string, object> args)
        {
            List<string> curveIds = ArgHelper.GetStringArray(args, "curve_ids");
            if (curveIds.Count == 0)
                return Fail("HATCH_NO_CURVES", "At least one closed planar curve is required");

            var (curves, curveError) = CollectBoundaryCurves(doc, curveIds);
            if (curveError != null)
                return curveError;

            var (patternIndex, patternError) = ResolvePatternArg(doc, args);
            if (patternError != null)
                return patternError;

            double scale = ArgHelper.GetOptionalDouble(args, "scale", 1.0);
            // Rotation arrives in degrees and is converted for Hatch.Create, so 90 becomes about
            // 1.5708 radians. Scale defaults to 1.0 and rotation to 0.
            double rotation = RhinoMath.ToRadians(ArgHelper.GetOptionalDouble(args, "rotation", 0.0));
            // Hatch.Create returns an array, and each element is added as its own object. That is
            // why createdIds can hold several ids.
            Hatch[] hatches = Hatch.Create(curves, patternIndex, rotation, scale, doc.ModelAbsoluteTolerance);
            if (hatches == null || hatches.Length == 0)
                return Fail("HATCH_CREATE_FAILED", "Rhino failed to create hatch from the provided curves");

            ObjectAttributes attrs = BuildCreationAttributes(doc, args);
            var (createdIds, addError) = AddHatchesToDocument(doc, hatches, attrs);
            if (addError != null)
                return addError;

            Log.Info(new PluginLogEvent("annotate_created", new Dictionary<string, object>
            {
                ["kind"] = "hatch",
                ["count"] = createdIds.Count,
                ["has_pattern"] = true,
            }));
            return new OpResult { Ok = true, CreatedIds = createdIds };
        }

        private static OpResult DoModifyHatch(RhinoDoc doc, Dictionary<string, object> args)
        {
            List<string> ids = ArgHelper.GetStringArray(args, "ids");
            if (ids.Count == 0)
                return Fail("BAD_ARGS", "At least one hatch id is required");

            // Changes are parsed and the pattern is resolved once, before any hatch is touched. A
            // bad argument therefore fails before any replacement is made.
            var (changes, parseError) = ParseHatchChanges(doc, args);
            if (parseError != null)
                return parseError;

            var (modifiedIds, applyError) = ApplyHatchChanges(doc, ids, changes);
            if (applyError != null)
                return applyError;

            Log.Info(new PluginLogEvent("annotate_modified", new Dictionary<string, object>
            {
                ["kind"] = "modify_hatch",
                ["count"] = modifiedIds.Count,
            }));
            return new OpResult { Ok = true, ModifiedIds = modifiedIds };
        }

        /// <summary>
        /// Checks run in a fixed order for each id: GUID syntax, existence, curve type, closed,
        /// then planar. The first failing id ends the whole call. The partial list returned with an
        /// error is ignored by DoHatch.
        /// </summary>
        private static (List<Curve>, OpResult) CollectBoundaryCurves(RhinoDoc doc, List<string> curveIdStrings)
        {
            var curves = new List<Curve>();
            foreach (string idString in curveIdStrings)
            {
                if (!Guid.TryParse(idString, out Guid id))
                    return (curves, Fail("BAD_ARGS", "Invalid GUID in curve_ids: '" + idString + "'"));

                RhinoObject obj = doc.Objects.FindId(id);
                if (obj == null)
                    return (curves, Fail("NOT_FOUND", $"Curve object not found: {id}"));

                if (!(obj.Geometry is Curve curve))
                    return (curves, Fail("BAD_ARGS", $"Object {id} is not a curve (type: {obj.Geometry.GetType().Name})"));

                if (!curve.IsClosed)
                    return (curves, Fail("BAD_ARGS", $"Curve {id} must be closed for hatching"));

                if (!curve.IsPlanar())
                    return (curves, Fail("BAD_ARGS", $"Curve {id} must be planar for hatching"));

                curves.Add(curve);
            }
            return (curves, null);
        }

        private static (int, OpResult) ResolvePatternArg(RhinoDoc doc, Dictionary<string, object> args)
        {
            // A missing or null pattern argument means "Solid". The failure message reports the
            // table size but not the requested name.
            string patternName = ArgHelper.GetOptionalString(args, "pattern", null) ?? "Solid";
            int index = ResolveHatchPatternIndex(doc, patternName);
            if (index < 0)
                return (-1, Fail("PATTERN_NOT_FOUND", $"Hatch pattern not found in document (count: {doc.HatchPatterns.Count})"));
            return (index, null);
        }

        /// <summary>
        /// Uses the same attributes for every hatch. If one add fails, the hatches already added
        /// stay in the document, and the message reports how many there were.
        /// </summary>
        private static (List<string>, OpResult) AddHatchesToDocument(RhinoDoc doc, Hatch[] hatches, ObjectAttributes attrs)
        {
            var createdIds = new List<string>();
            foreach (Hatch hatch in hatches)
            {
                Guid id = doc.Objects.AddHatch(hatch, attrs);
                if (id == Guid.Empty)
                    return (createdIds, Fail("ADD_FAILED", $"Failed to add hatch to document (created {createdIds.Count} so far)"));
                createdIds.Add(id.ToString());
            }
            return (createdIds, null);
        }

        /// <summary>
        /// Scale and rotation get 0.0 placeholders when absent. Only the Has* flags decide what is
        /// applied. For example, args {scale: 2} yield HasScale true with Scale 2, while
        /// PatternIndex stays -1 and is never used.
        /// </summary>
        private static (HatchChanges, OpResult) ParseHatchChanges(RhinoDoc doc, Dictionary<string, object> args)
        {
            bool hasPattern = ArgHelper.HasNonNull(args, "pattern");
            bool hasScale = ArgHelper.HasNonNull(args, "scale");
            bool hasRotation = ArgHelper.HasNonNull(args, "rotation");
            if (!hasPattern && !hasScale && !hasRotation)
                return (default, Fail("BAD_ARGS", "At least one of pattern, scale, or rotation must be provided"));

            int patternIndex = -1;
            if (hasPattern)
            {
                string patternName = ArgHelper.GetString(args, "pattern");
                // Resolving a built-in name here may already add it to the pattern table, even if
                // a later hatch id then fails.
                patternIndex = ResolveHatchPatternIndex(doc, patternName);
                if (patternIndex < 0)
                    return (default, Fail("PATTERN_NOT_FOUND", $"Hatch pattern not found in document (count: {doc.HatchPatterns.Count})"));
            }

            double scale = hasScale ? ArgHelper.GetDouble(args, "scale") : 0.0;
            double rotationRad = hasRotation ? RhinoMath.ToRadians(ArgHelper.GetDouble(args, "rotation")) : 0.0;
            return (new HatchChanges(patternIndex, hasPattern, hasScale, hasRotation, scale, rotationRad), null);
        }

        private static (List<string>, OpResult) ApplyHatchChanges(RhinoDoc doc, List<string> idStrings, HatchChanges changes)
        {
            var modifiedIds = new List<string>();
            foreach (string idString in idStrings)
            {
                if (!Guid.TryParse(idString, out Guid id))
                    return (modifiedIds, Fail("BAD_ARGS", "Invalid GUID in ids: '" + idString + "'"));

                RhinoObject obj = doc.Objects.FindId(id);
                if (obj == null)
                    return (modifiedIds, Fail("NOT_FOUND", $"Object not found: {id}"));

                if (!(obj.Geometry is Hatch hatch))
                    return (modifiedIds, Fail("BAD_ARGS", $"Object {id} is not a hatch (type: {obj.Geometry.GetType().Name})"));

                // The hatch geometry is duplicated and the copy is changed, so the document's
                // object is updated only through Replace. Hatches replaced earlier in the loop
                // stay changed if a later id fails.
                Hatch updated = (Hatch)hatch.Duplicate();
                if (changes.HasPattern)
                    updated.PatternIndex = changes.PatternIndex;
                if (changes.HasScale)
                    updated.PatternScale = changes.Scale;
                if (changes.HasRotation)
                    updated.PatternRotation = changes.RotationRad;

                if (!doc.Objects.Replace(id, updated))
                    return (modifiedIds, Fail("OP_FAILED", $"Failed to replace hatch {id}"));

                modifiedIds.Add(id.ToString());
            }
            return (modifiedIds, null);
        }

        private static string GetTextContent(Dictionary<string, object> args) => ArgHelper.GetString(args, "text");

        /// <summary>
        /// Matches lowercase names exactly, so "Left" is rejected.
        /// </summary>
        private static TextJustification ParseJustification(string value)
        {
            return value switch
            {
                "left" => TextJustification.Left,
                "center" => TextJustification.Center,
                "right" => TextJustification.Right,
                _ => throw new ArgumentException("Unknown justification '" + value + "' — expected left, center, or right"),
            };
        }

        /// <summary>
        /// LayerIndex is assigned only when a layer is given. HasCustomAttributes and
        /// ApplyAttributes treat a non-negative LayerIndex as a requested layer, and ColorSource
        /// being ColorFromObject as a requested color.
        /// </summary>
        private static ObjectAttributes BuildCreationAttributes(RhinoDoc doc, Dictionary<string, object> args)
        {
            var attrs = new ObjectAttributes();
            if (ArgHelper.HasNonNull(args, "layer"))
            {
                string layerName = ArgHelper.GetString(args, "layer");
                attrs.LayerIndex = CreationAttributeHelper.ResolveLayer(doc, layerName, "annotate").Index;
            }
            if (ArgHelper.HasNonNull(args, "color"))
            {
                string hex = ArgHelper.GetColorString(args);
                CreationAttributeHelper.ApplyColor(attrs, CreationAttributeHelper.ParseHexColor(hex));
            }
            return attrs;
        }

        private static bool HasCustomAttributes(ObjectAttributes attrs) =>
            attrs.LayerIndex >= 0 || attrs.ColorSource == ObjectColorSource.ColorFromObject;

        /// <summary>
        /// Copies the object's current attributes and overlays only the requested layer and color,
        /// leaving all other attribute values as they were. If the id cannot be found, it returns
        /// without doing anything.
        /// </summary>
        private static void ApplyAttributes(RhinoDoc doc, Guid id, ObjectAttributes desired)
        {
            RhinoObject obj = doc.Objects.FindId(id);
            if (obj == null)
                return;

            ObjectAttributes updated = obj.Attributes.Duplicate();
            if (desired.LayerIndex >= 0)
                updated.LayerIndex = desired.LayerIndex;
            if (desired.ColorSource == ObjectColorSource.ColorFromObject)
            {
                updated.ObjectColor = desired.ObjectColor;
                updated.ColorSource = ObjectColorSource.ColorFromObject;
            }
            doc.Objects.ModifyAttributes(obj, updated, true);
        }

        /// <summary>
        /// Searches the document table first, case-insensitively, skipping null entries and
        /// returning the first matching index. Only then does it fall back to the built-in
        /// defaults, adding the match to the table. Once added, later calls with that name find it
        /// in the table and do not add it again. Returns -1 when the name is unknown or the add
        /// fails.
        /// </summary>
        private static int ResolveHatchPatternIndex(RhinoDoc doc, string name)
        {
            for (int i = 0; i < doc.HatchPatterns.Count; i++)
            {
                HatchPattern existing = doc.HatchPatterns[i];
                if (existing != null && string.Equals(existing.Name, name, StringComparison.OrdinalIgnoreCase))
                    return i;
            }

            HatchPattern builtin = BuiltinHatchPatterns.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            if (builtin == null)
                return -1;

            int index = doc.HatchPatterns.Add(builtin);
            if (index < 0)
            {
                Log.Warn(new PluginLogEvent("hatch_pattern_add_failed", new Dictionary<string, object>
                {
                    ["builtin_pattern_type"] = builtin.Name,
                    ["pattern_table_count"] = doc.HatchPatterns.Count,
                }));
                return -1;
            }

            Log.Info(new PluginLogEvent("hatch_pattern_materialized", new Dictionary<string, object>
            {
                ["builtin_pattern_type"] = builtin.Name,
            }));
            return index;
        }

        /// <summary>
        /// Builds the failed result that every validation path returns, with Ok false and the given
        /// code and message.
        /// </summary>
        private static OpResult Fail(string code, string message) =>
            new OpResult { Ok = false, Error = new ErrorInfo { Code = code, Message = message } };

        /// <summary>
        /// Carries the parsed hatch edits from ParseHatchChanges to ApplyHatchChanges. Each value
        /// field is meaningful only when its Has* flag is true. RotationRad is already in radians.
        /// </summary>
        private readonly record struct HatchChanges(
            int PatternIndex,
            bool HasPattern,
            bool HasScale,
            bool HasRotation,
            double Scale,
            double RotationRad);
    }
}
