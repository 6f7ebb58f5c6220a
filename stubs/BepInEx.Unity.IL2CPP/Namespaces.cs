// Stand-in for a BepInEx namespace the code imports without using a type from it.
namespace BepInEx.Unity.IL2CPP.Utils
{
    internal static class NamespaceMarker { }
}
