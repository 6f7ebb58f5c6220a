// Stand-in for a BepInEx namespace the code imports without using a type from it.
namespace BepInEx.Core.Logging.Interpolation
{
    internal static class NamespaceMarker { }
}
