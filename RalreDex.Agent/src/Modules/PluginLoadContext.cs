using System.Reflection;
using System.Runtime.Loader;
using RalreDex.Agent.Extensibility;

namespace RalreDex.Agent.Modules;

/// <summary>
/// Collectible load context that resolves each plugin's own dependencies. Shares
/// RalreDex.Agent.Abstractions with the agent so the plugin's module type is assignable
/// to IRalreDexModule.
/// </summary>
internal sealed class PluginLoadContext(string pluginPath) : AssemblyLoadContext(isCollectible: true)
{
    private static readonly string SharedAssemblyName = typeof(IRalreDexModule).Assembly.GetName().Name!;
    private readonly AssemblyDependencyResolver _resolver = new(pluginPath);

    protected override Assembly? Load(AssemblyName assemblyName)
    {
        // Returning null lets the default context supply the contract assembly. A second copy
        // loaded here would make the plugin's module type unassignable to IRalreDexModule.
        if (string.Equals(assemblyName.Name, SharedAssemblyName, StringComparison.Ordinal))
        {
            return null; // share the contract with the agent
        }

        // Names the plugin's deps file cannot resolve return null, so the default context resolves
        // them, for example framework assemblies.
        var path = _resolver.ResolveAssemblyToPath(assemblyName);
        return path is null ? null : LoadFromAssemblyPath(path);
    }

    protected override IntPtr LoadUnmanagedDll(string unmanagedDllName)
    {
        var path = _resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
        // Returning IntPtr.Zero falls back to default native library probing.
        return path is null ? IntPtr.Zero : LoadUnmanagedDllFromPath(path);
    }
}
