// Stand-in for Il2CppInterop.Common: Il2CppInteropUtils and the CachedScanResults attribute of generated methods.
using System;
using System.Linq;
using System.Reflection;

namespace Il2CppInterop.Common
{
    public static class Il2CppInteropUtils
    {
        /// <summary>The static NativeMethodInfoPtr_ field a generated method reads, or null for a method that has none.</summary>
        public static FieldInfo GetIl2CppMethodInfoPointerFieldForGeneratedMethod(MethodBase method)
            => method?.DeclaringType?.GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .FirstOrDefault(f => f.Name.StartsWith("NativeMethodInfoPtr_" + method.Name + "_", StringComparison.Ordinal));
    }
}

namespace Il2CppInterop.Common.Attributes
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor, Inherited = false)]
    public class CachedScanResultsAttribute : Attribute
    {
        public int XrefRangeStart;
        public int XrefRangeEnd;
    }
}
