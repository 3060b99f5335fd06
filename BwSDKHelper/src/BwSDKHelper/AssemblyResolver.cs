using System;
using System.IO;
using System.Reflection;

namespace BwSDKHelper;

/// <summary>
/// Resolves assembly dependencies from the plugin's own directory.
/// Required when plugin DLLs are loaded into Security Center processes
/// whose working directories differ from the plugin DLL location.
/// Without this, .NET cannot locate transitive dependencies.
/// </summary>
public static class AssemblyResolver
{
    /// <summary>
    /// Registers the <see cref="AppDomain.AssemblyResolve"/> handler.
    /// Call once during plugin initialization, before any framework types load.
    /// </summary>
    public static void Register()
    {
        AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
    }

    /// <summary>
    /// Removes the <see cref="AppDomain.AssemblyResolve"/> handler.
    /// </summary>
    public static void Unregister()
    {
        AppDomain.CurrentDomain.AssemblyResolve -= OnAssemblyResolve;
    }

    /// <summary>
    /// Only a file named after the requested simple name with a .dll extension is tried, in the
    /// directory of this assembly; version and culture are ignored. Returning null lets the normal
    /// load failure go ahead.
    /// </summary>
    private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
    {
        var requestedAssembly = new AssemblyName(args.Name);
        string pluginDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        string candidatePath = Path.Combine(pluginDir, requestedAssembly.Name + ".dll");
        if (File.Exists(candidatePath))
        {
            // LoadFrom loads into the load-from context from that exact path.
            return Assembly.LoadFrom(candidatePath);
        }
        return null;
    }
}
