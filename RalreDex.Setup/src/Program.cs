/*
 * Entry point of the setup program. Command-line flags choose a self-check that reports through
 * the exit code. Without a flag, the setup window runs, limited to one instance per session by a
 * named mutex.
 */
using System.IO.Compression;
using System.Reflection;

namespace RalreDex.Setup;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Flags are tested in this order and only the first match runs. Exit code 0 means success,
        // and each check has its own failure codes: 2 to 4 payload, 5 passwords, 6 pairing, 7 UI.
        if (args.Any(static value => value.Equals("--verify-payload", StringComparison.OrdinalIgnoreCase)))
            return VerifyPayload();
        if (args.Any(static value => value.Equals("--verify-password-tools", StringComparison.OrdinalIgnoreCase)))
            return StoragePasswordGenerator.SelfTest() ? 0 : 5;
        if (args.Any(static value => value.Equals("--verify-pairing-tools", StringComparison.OrdinalIgnoreCase)))
            return PairingApiClient.SelfTestAsync().GetAwaiter().GetResult() && ProvisioningProfile.SelfTest() &&
                SetupForm.PayloadTransactionSelfTest() ? 0 : 6;
        if (args.Any(static value => value.Equals("--ui-smoke-test", StringComparison.OrdinalIgnoreCase)))
        {
            ApplicationConfiguration.Initialize();
            using var form = new SetupForm();
            return form.ValidateUiContract() ? 0 : 7;
        }

        ApplicationConfiguration.Initialize();
        // The mutex stays owned until Main returns. A second launch in the same session shows a
        // notice and exits with 0.
        using var mutex = new Mutex(true, @"Local\RalreDex.Workplace.Setup.SingleInstance", out var created);
        if (!created)
        {
            MessageBox.Show("Установщик RalreDex уже запущен.", "RalreDex Setup", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }
        Application.Run(new SetupForm());
        return 0;
    }

    private static int VerifyPayload()
    {
        try
        {
            using var resource = typeof(Program).Assembly.GetManifestResourceStream("RalreDex.Agent.Payload.zip");
            if (resource is null) return 2;
            using var archive = new ZipArchive(resource, ZipArchiveMode.Read);
            // Names are compared with forward slashes, ignoring case. Both executables must sit at
            // the archive root, while the module DLL may be at any path ending in its name.
            var names = archive.Entries.Select(static entry => entry.FullName.Replace('\\', '/')).ToHashSet(StringComparer.OrdinalIgnoreCase);
            return names.Contains("RalreDex.Agent.exe") && names.Contains("RalreDex.Updater.exe") && names.Any(name => name.EndsWith("RalreDex.OneC.Module.dll", StringComparison.OrdinalIgnoreCase))
                ? 0
                : 3;
        }
        catch { return 4; }
    }
}
