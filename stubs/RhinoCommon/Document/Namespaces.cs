// Stand-in for the Rhino.FileIO and Rhino.Input namespaces, which DalnoRel imports but whose
// members it does not call; these markers only make the namespaces exist.
namespace Rhino.FileIO { internal static class NamespaceMarker { } }
namespace Rhino.Input { internal static class NamespaceMarker { } }
