// Stand-in for the maker's Common library (see README, "Stand-ins"): QScriptController imports this namespace.
namespace Common.Model
{
    /// <summary>A namespace with no type would not exist in the assembly.</summary>
    internal static class CommonModelNamespace
    {
    }
}
