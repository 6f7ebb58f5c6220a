/*
 * Wraps Assembly.GetTypes in a method the JIT must neither inline nor optimize.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace SodApi;

internal static class SafeReflection
{
    [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    internal static Type[] Types(Assembly asm) => asm.GetTypes();
}
