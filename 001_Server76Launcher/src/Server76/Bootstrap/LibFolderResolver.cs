/*
 * Lets the program load managed and native libraries from a lib folder next to the executable. The
 * module initializer runs before other code in this module and registers fallback handlers on the
 * default load context, but only when that folder exists. The handlers are consulted after normal
 * probing fails, and they return null or zero when no file matches.
 */
using System.Reflection;
using System.Runtime.Loader;
using System.Runtime.InteropServices;

namespace Server76.Bootstrap;

internal static class LibFolderResolver
{
    private static string _libDir = null!;

    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Init()
    {
        _libDir = Path.Combine(AppContext.BaseDirectory, "lib");
        if (!Directory.Exists(_libDir))
            return;

        AssemblyLoadContext.Default.Resolving        += ResolveManaged;
        AssemblyLoadContext.Default.ResolvingUnmanagedDll += ResolveNative;
    }

    private static Assembly? ResolveManaged(AssemblyLoadContext ctx, AssemblyName name)
    {
        var path = Path.Combine(_libDir, name.Name + ".dll");
        return File.Exists(path) ? ctx.LoadFromAssemblyPath(path) : null;
    }

    private static nint ResolveNative(Assembly assembly, string libraryName)
    {
        foreach (var candidate in NativeCandidates(libraryName))
        {
            var path = Path.Combine(_libDir, candidate);
            if (File.Exists(path) && NativeLibrary.TryLoad(path, out var handle))
                return handle;
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Lists the file names to try on each platform, e.g. "foo" on Linux gives foo, foo.so and
    /// libfoo.so.
    /// </summary>
    private static string[] NativeCandidates(string name)
    {
        if (OperatingSystem.IsWindows())
            return [name, name + ".dll"];
        if (OperatingSystem.IsMacOS())
            return [name, name + ".dylib", "lib" + name + ".dylib"];
        return [name, name + ".so", "lib" + name + ".so"];
    }
}
