using System.Reflection;
using System.Runtime.CompilerServices;

namespace RalreDex.Updater;

internal static class Program
{
    // Exit codes: 0 installed; 1 not installed, nothing was changed (no newer version, server,
    // download, key, hash, signature or package error, the agent did not exit); 2 bad command line;
    // 3 install failed and was rolled back (old files and agent back); 4 rollback incomplete.
    private static int Main(string[] args)
    {
        UpdateOptions options;
        try { options = UpdateOptions.Parse(args); }
        catch (ArgumentException exception) { return Fail(2, exception.Message); }
        // The agent copies only this exe into its temp run folder, so every other assembly
        // (BouncyCastle, System.Text.Json and their dependencies) comes from the install folder.
        // The hook is set before Run, the first method that touches those types.
        AppDomain.CurrentDomain.AssemblyResolve += (_, request) => Resolve(options.InstallDirectory, request.Name);
        return Run(options);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int Run(UpdateOptions options)
    {
        try
        {
            new UpdateRun(options).ExecuteAsync().GetAwaiter().GetResult();
            return 0;
        }
        catch (UpdateRolledBackException exception)
        {
            return Fail(exception.FilesRestored && exception.AgentRecoverySucceeded ? 3 : 4, exception.Message);
        }
        catch (Exception exception)
        {
            return Fail(1, "Обновление не установлено: " + exception.Message);
        }
    }

    private static Assembly? Resolve(string installDirectory, string name)
    {
        var path = Path.Combine(installDirectory, new AssemblyName(name).Name + ".dll");
        return File.Exists(path) ? Assembly.LoadFrom(path) : null;
    }

    private static int Fail(int code, string message)
    {
        Console.Error.WriteLine("RalreDex Updater: " + message);
        return code;
    }
}
