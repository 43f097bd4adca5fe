/*
 * Turns layer, object and block-definition snapshots into nested dictionaries keyed by response
 * field names, with each collection emitted as an array. BucketObjectCountsByLayer builds a count
 * table from one layer index per object, which is the shape Assemble expects for
 * layerObjectCounts. Assemble then matches each layer to its count by LayerIndex.
 */
using System.Collections.Generic;

namespace DalnoRel.Server.Ops;

public static class ReferenceIndexAssembler
{
    public static Dictionary<int, int> BucketObjectCountsByLayer(IEnumerable<int> objectLayerIndices)
    {
        Dictionary<int, int> counts = new();
        foreach (int layerIndex in objectLayerIndices)
            counts[layerIndex] = counts.TryGetValue(layerIndex, out int current) ? current + 1 : 1;
        return counts;
    }

    public static Dictionary<string, object?> Assemble(
        IReadOnlyList<ReferenceLayerSnapshot> layers,
        IReadOnlyDictionary<int, int> layerObjectCounts,
        IReadOnlyList<ReferenceObjectSnapshot> objects,
        IReadOnlyList<string> blockDefinitionNames)
    {
        List<Dictionary<string, object?>> layerDtos = new(layers.Count);
        foreach (ReferenceLayerSnapshot layer in layers)
        {
            // A layer whose LayerIndex is missing from layerObjectCounts reports object_count 0.
            // LayerIndex itself is not copied into the output.
            layerDtos.Add(new Dictionary<string, object?>
            {
                ["layer_id"] = layer.LayerId,
                ["layer_path"] = layer.LayerPath,
                ["name"] = layer.Name,
                ["color"] = layer.ColorHex,
                ["visible"] = layer.Visible,
                ["locked"] = layer.Locked,
                ["object_count"] = layerObjectCounts.TryGetValue(layer.LayerIndex, out int n) ? n : 0,
                ["is_current"] = layer.IsCurrent,
            });
        }

        List<Dictionary<string, object?>> objectDtos = new(objects.Count);
        foreach (ReferenceObjectSnapshot obj in objects)
        {
            objectDtos.Add(new Dictionary<string, object?>
            {
                ["id"] = obj.Id,
                ["name"] = obj.Name,
                ["type"] = obj.Type,
                ["layer_id"] = obj.LayerId,
                ["layer_path"] = obj.LayerPath,
                ["visible"] = obj.Visible,
                ["locked"] = obj.Locked,
                ["is_block_instance"] = obj.IsBlockInstance,
                ["block_definition_name"] = obj.BlockDefinitionName,
            });
        }

        List<Dictionary<string, object?>> blockDtos = new(blockDefinitionNames.Count);
        foreach (string name in blockDefinitionNames)
        {
            // Each block definition becomes an entry that holds only its name.
            blockDtos.Add(new Dictionary<string, object?>
            {
                ["name"] = name,
            });
        }

        return new Dictionary<string, object?>
        {
            ["layers"] = layerDtos.ToArray(),
            ["objects"] = objectDtos.ToArray(),
            ["block_definitions"] = blockDtos.ToArray(),
        };
    }
}
