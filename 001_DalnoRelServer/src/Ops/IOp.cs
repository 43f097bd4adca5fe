/*
 * Declares a named operation run on a RhinoDoc with arguments and a RefStore.
 */
using System.Collections.Generic;
using DalnoRel.Server.Models;
using Rhino;

namespace DalnoRel.Server.Ops;

public interface IOp
{
    string Name { get; }

    OpResult Execute(RhinoDoc doc, Dictionary<string, object> args, RefStore refs);
}
