namespace DalnoRel.Server.Ops;

/// <summary>
/// The effective collision kind of a pair side AFTER object-kind routing.
/// <see cref="Unsupported"/> marks a side whose effective geometry is outside the four routed kinds.
/// The four real kinds ARE the Point × Curve × Brep × Mesh canonical pair ordering;
/// <see cref="CollisionShaping.PairTypeFor"/> builds the result pair_type string from them.
/// </summary>
internal enum CollisionKind { Point, Curve, Brep, Mesh, Unsupported }
