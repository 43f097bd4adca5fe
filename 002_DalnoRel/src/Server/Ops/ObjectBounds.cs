/*
 * Builds world-space axis-aligned boxes for document objects and merges them; the fold starts from
 * an empty box and unions only the valid boxes of non-null objects.
 */
using Rhino.DocObjects;
using Rhino.Geometry;

namespace DalnoRel.Server.Ops;

/// World-space axis-aligned bounding box helpers for document objects.
internal static class ObjectBounds
{
	/// <summary>
	/// A null geometry yields the empty box, which Union then drops as invalid.
	/// </summary>
	internal static BoundingBox Of(RhinoObject obj) =>
		obj.Geometry?.GetBoundingBox(true) ?? BoundingBox.Empty;

	/// Union of every valid <see cref="Of"/> - invalid boxes contribute nothing.
	internal static BoundingBox Union(IEnumerable<RhinoObject> objects) =>
		UnionOfValid(objects, Of, box => box.IsValid, UnionOfTwo, BoundingBox.Empty);

	private static BoundingBox UnionOfTwo(BoundingBox a, BoundingBox b)
	{
		// BoundingBox is a struct, so this grows only the local copy, which is returned.
		a.Union(b);
		return a;
	}

	internal static TBox UnionOfValid<TObj, TBox>(
		IEnumerable<TObj> objects,
		Func<TObj, TBox> boxOf,
		Func<TBox, bool> isValid,
		Func<TBox, TBox, TBox> union,
		TBox empty
	)
		where TObj : class
	{
		TBox acc = empty;
		foreach (TObj item in objects)
		{
			if (item is null)
				continue;
			TBox box = boxOf(item);
			if (isValid(box))
				acc = union(acc, box);
		}
		return acc;
	}
}
