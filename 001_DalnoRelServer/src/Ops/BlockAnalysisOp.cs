/*
 * Runs the "block_analysis" operation. It reads a list of definition names from the arguments,
 * looks each one up in the document's instance definitions, and passes the objects of each live
 * definition to DefinitionAnalyzer. Every name yields exactly one dictionary in "results": either
 * the analysis or an entry carrying an "error" message. A bad name therefore never fails the whole
 * call.
 */
using System.Collections.Generic;
using System.Linq;
using DalnoRel.Server.Models;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace DalnoRel.Server.Ops;

/// <summary>
/// BlockAnalysisOp analyzes one or more block definitions and returns per-definition
/// geometric information (significant faces, bounding box, OBB, geometry types, etc.)
/// suitable for LLM consumption.
/// </summary>
public class BlockAnalysisOp : IOp
{
    public string Name => "block_analysis";

    public OpResult Execute(RhinoDoc doc, Dictionary<string, object> args, RefStore? refs)
    {
        // 1. Extract definitions array from args
        var definitions = ArgHelper.GetStringArray(args, "definitions");

        // An empty list is the only case here that throws; unknown names are reported as per-entry
        // errors instead.
        if (definitions.Count == 0)
            throw new System.ArgumentException("'definitions' must be a non-empty array of definition names");

        // 2. For each name: find InstanceDefinition, analyze, collect result
        var results = new List<Dictionary<string, object?>>();
        foreach (var name in definitions)
        {
            var def = doc.InstanceDefinitions.Find(name);
            // A definition marked deleted is reported the same way as one that does not exist.
            if (def == null || def.IsDeleted)
            {
                results.Add(new Dictionary<string, object?>
                {
                    ["definition"] = name,
                    ["error"] = "Definition not found"
                });
                continue;
            }
            // Results follow input order, and a name listed twice is analyzed twice.
            results.Add(AnalyzeDefinition(doc, def));
        }

        // 3. Return results
        return new OpResult
        {
            Ok = true,
            Data = new Dictionary<string, object> { ["results"] = results }
        };
    }

    private static Dictionary<string, object?> AnalyzeDefinition(RhinoDoc doc, InstanceDefinition def)
    {
        var rhinoObjects = def.GetObjects();
        // A definition with no objects returns an error entry without calling the analyzer.
        if (rhinoObjects == null || rhinoObjects.Length == 0)
        {
            return new Dictionary<string, object?>
            {
                ["definition"] = def.Name,
                ["error"] = "Empty definition"
            };
        }

        var analysis = DefinitionAnalyzer.Analyze(rhinoObjects, doc);

        var dict = new Dictionary<string, object?>
        {
            ["definition"] = def.Name,
            ["object_count"] = analysis.ObjectCount,
            ["is_solid"] = analysis.IsSolid,
        };

        // The optional keys are left out of the dictionary rather than set to null when the
        // analyzer produced nothing for them.
        if (analysis.UnionBbox.HasValue)
        {
            var bbox = analysis.UnionBbox.Value;
            dict["bounding_box"] = QueryOp.FormatBbox(bbox);
        }

        if (analysis.Obb != null)
            dict["obb"] = analysis.Obb;

        if (analysis.SignificantFaces.Count > 0)
            dict["significant_faces"] = analysis.SignificantFaces;

        if (analysis.GeometryTypes.Count > 0)
            dict["geometry_types"] = analysis.GeometryTypes;

        return dict;
    }
}
