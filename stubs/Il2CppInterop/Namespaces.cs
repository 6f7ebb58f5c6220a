// Stand-in for Il2CppInterop namespaces the code imports without using a type from them.
namespace Il2CppInterop.Runtime.Runtime
{
    internal static class NamespaceMarker { }
}

namespace Il2CppInterop.Runtime.Attributes
{
    internal static class NamespaceMarker { }
}

namespace Il2CppInterop.Runtime.InteropTypes.Fields
{
    internal static class NamespaceMarker { }
}
