/*
 * Turns metadata tokens from the first module of the containing assembly into runtime type and
 * field handles. The static constructor stores that module's handle in a shared static field
 * before any lookup runs, and every member is marked not to be inlined.
 */
namespace MetadataResolution
{
  using System;
  using System.Reflection;
  using System.Runtime.CompilerServices;

  internal partial class MetadataTokenResolver
  {
    /// <summary>
    /// Set once by the static constructor and read by both token lookups.
    /// </summary>
    internal static ModuleHandle CurrentModule;

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static RuntimeTypeHandle GetTypeHandle(int token)
    {
      // The token must name a type in this module, or the lookup throws.
      return CurrentModule.GetRuntimeTypeHandleFromMetadataToken(token);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static RuntimeFieldHandle GetFieldHandle(int token)
    {
      return CurrentModule.GetRuntimeFieldHandleFromMetadataToken(token);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public MetadataTokenResolver()
    {
      // InitializeInstance has an empty body, so construction does nothing more.
      InitializeInstance(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void InitializeInstance(object instance)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static MetadataTokenResolver()
    {
      // GetModules returns a Module array, so the cast holds; index 0 takes its first module.
      CurrentModule = GetModuleHandle(((object[])GetAssemblyModules(ToType(typeof(MetadataTokenResolver).TypeHandle).Assembly))[0]);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static bool AlwaysTrue()
    {
      return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static bool AlwaysFalse()
    {
      return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static Type ToType(RuntimeTypeHandle handle)
    {
      return Type.GetTypeFromHandle(handle);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetAssemblyModules(object assembly)
    {
      return ((Assembly)assembly).GetModules();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static ModuleHandle GetModuleHandle(object module)
    {
      return ((Module)module).ModuleHandle;
    }
  }
}
