/*
 * Tests the updater executable end to end: option parsing refuses non-HTTPS servers, a signed
 * update replaces files and restarts the agent, a package signed by another key is refused with
 * the install untouched, and an agent that never reports ready triggers a rollback. Scenario
 * builds one install folder, a separate run folder holding only the updater, an enrolled device
 * and a published 2.1.0 package on a StubServer; Execute then runs the updater as a child process
 * while a placeholder process plays the parent agent. FakeAgent compiles the tiny agent binaries
 * once and caches them.
 */
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Microsoft.CSharp;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using RalreDex.Updater;
using Xunit;

namespace RalreDex.Tests;

public sealed class UpdaterTests
{
    [Theory]
    [InlineData("ftp://localhost/")]
    [InlineData("file:///tmp/updates")]
    [InlineData("http://updates.example")]
    public void Parse_RefusesAnythingButHttpsOrLoopbackHttp(string server)
    {
        // Every option is valid except the server address, so the ArgumentException can only come
        // from the scheme check; plain http to a non-loopback host counts as refused too.
        var exception = Assert.Throws<ArgumentException>(() => UpdateOptions.Parse(
        [
            "--server", server, "--token-file", "t", "--public-key-file", "k", "--current-version", "2.0.0",
            "--product", "ralredex-agent", "--channel", "stable", "--platform", "windows-x64", "--install-dir", ".",
            "--executable", "RalreDex.Agent.exe", "--parent-pid", "0"
        ]));
        Assert.Contains("HTTPS", exception.Message);
    }

    [Fact]
    public async Task Update_ReplacesFilesRestartsAgentAndRecordsInstalledVersion()
    {
        // The ready agent is both the installed binary and the one in the package, so the new
        // agent writes its ready file when restarted.
        using var run = await Scenario.StartAsync(FakeAgent(ready: true));
        var (exitCode, error) = run.Execute();

        Assert.True(exitCode == 0, error);
        Assert.Equal("new", File.ReadAllText(Path.Combine(run.Install.Path, "data.txt")));
        Assert.True(File.Exists(Path.Combine(run.Install.Path, "Modules", "New", "new.txt")));
        // The installed agent must be byte-identical to the packaged one.
        Assert.Equal(File.ReadAllBytes(FakeAgent(ready: true)), File.ReadAllBytes(Path.Combine(run.Install.Path, "RalreDex.Agent.exe")));
        // The updater records its result in the .ralredex-update folder that the Scenario
        // constructor creates inside the install folder.
        var state = Path.Combine(run.Install.Path, ".ralredex-update");
        var status = File.ReadAllText(Path.Combine(state, "update-status.json"));
        Assert.Contains("\"status\":\"installed\"", status);
        Assert.Contains("\"version\":\"2.1.0\"", status);
        Assert.True(DateTimeOffset.TryParse(File.ReadAllText(Path.Combine(state, "last-successful.txt")), out _));
        // The agent's post-ready file is expected to be gone once the updater has read it.
        Assert.False(File.Exists(run.PostReadyFile));
        // The run folder may hold only the updater and its ready marker, so nothing from the
        // package or the install is unpacked there.
        Assert.Equal(["RalreDex.Updater.exe", "prepared.ready"],
            Directory.EnumerateFileSystemEntries(run.RunFolder.Path).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
    }

    [Fact]
    public async Task Update_WithSignatureFromAnotherKey_IsRefusedAndTouchesNothing()
    {
        using var run = await Scenario.StartAsync(FakeAgent(ready: true));
        // Replaces the key from enrollment with a freshly generated one, so the package signature
        // made by the server's key cannot verify.
        File.WriteAllText(run.PublicKeyFile, OtherPublicKeyPem());
        var before = Snapshot(run.Install.Path);

        var (exitCode, error) = run.Execute();

        Assert.Equal(1, exitCode);
        Assert.Contains("Подпись", error);
        // No ready file means the updater stopped before the point where it signals that the
        // update is prepared.
        Assert.False(File.Exists(run.ReadyFile));
        Assert.Equal(before, Snapshot(run.Install.Path));
    }

    [Fact]
    public async Task Update_WhenNewAgentNeverSignalsReady_RollsBackToOldFiles()
    {
        using var run = await Scenario.StartAsync(FakeAgent(ready: false));
        var before = Snapshot(run.Install.Path);

        var (exitCode, error) = run.Execute();

        // Exit code 3 is what the test expects after the silent agent lets the 5 second post-ready
        // timeout pass.
        Assert.True(exitCode == 3, error);
        var status = Path.Combine(run.Install.Path, ".ralredex-update", "update-status.json");
        Assert.Contains("\"status\":\"rollback\"", File.ReadAllText(status));
        // The status file is the only expected difference, so it is removed before comparing with
        // the snapshot taken before the run.
        File.Delete(status);
        Assert.Equal(before, Snapshot(run.Install.Path));
    }

    /// <summary>
    /// Lists every file under root as its path relative to root plus a Base64 SHA-256 of its
    /// content, sorted ordinally, so two snapshots are equal only if paths and bytes all match.
    /// </summary>
    private static string Snapshot(string root) => string.Join("\n", Directory
        .EnumerateFiles(root, "*", SearchOption.AllDirectories).OrderBy(path => path, StringComparer.Ordinal)
        .Select(path => path[root.Length..] + " " + Convert.ToBase64String(SHA256.Create().ComputeHash(File.ReadAllBytes(path)))));

    private static string OtherPublicKeyPem()
    {
        var generator = new RsaKeyPairGenerator();
        // Public exponent 65537, 2048-bit modulus and a certainty of 80 for the prime tests; only
        // the public half is written out as PEM.
        generator.Init(new RsaKeyGenerationParameters(new Org.BouncyCastle.Math.BigInteger("65537"), new SecureRandom(), 2048, 80));
        using var text = new StringWriter();
        new PemWriter(text).WriteObject(generator.GenerateKeyPair().Public);
        return text.ToString();
    }

    /// <summary>
    /// Caches the compiled path per ready flag, so each variant is compiled at most once per test
    /// run.
    /// </summary>
    private static readonly Dictionary<bool, string> FakeAgents = [];

    /// <summary>
    /// A tiny console exe in place of RalreDex.Agent.exe: given --post-ready-file it writes the
    /// agent's ready JSON (or, not ready, stays silent until it is killed).
    /// </summary>
    private static string FakeAgent(bool ready)
    {
        // The lock keeps two tests from compiling into the same output path at once and guards the
        // shared dictionary.
        lock (FakeAgents)
        {
            if (FakeAgents.TryGetValue(ready, out var existing)) return existing;
            var folder = Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fake-agent", ready ? "ready" : "silent")).FullName;
            var path = Path.Combine(folder, "RalreDex.Agent.exe");
            // The ready variant writes {"state":"ready","version":"2.1.0","processId":<its pid>}
            // to the path after --post-ready-file and then lives 2 seconds; the silent one writes
            // nothing and sleeps 60 seconds until killed.
            var source = "class P { static void Main(string[] a) { int i = System.Array.IndexOf(a, \"--post-ready-file\");" +
                (ready ? " if (i >= 0) System.IO.File.WriteAllText(a[i + 1], \"{\\\"state\\\":\\\"ready\\\",\\\"version\\\":\\\"2.1.0\\\",\\\"processId\\\":\" + System.Diagnostics.Process.GetCurrentProcess().Id + \"}\");" : "") +
                " System.Threading.Thread.Sleep(" + (ready ? 2000 : 60000) + "); } }";
            var result = new CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters(["System.dll"]) { GenerateExecutable = true, OutputAssembly = path }, source);
            // A compile error fails the test here with the compiler messages, rather than later as
            // a missing executable.
            Assert.False(result.Errors.HasErrors, string.Join("\n", result.Errors.Cast<CompilerError>()));
            return FakeAgents[ready] = path;
        }
    }

    /// <summary>
    /// One update as the agent starts it: an install folder with version 2.0.0, a device enrolled at
    /// the replacement server, version 2.1.0 published, the updater copied alone into a run folder.
    /// </summary>
    private sealed class Scenario : IDisposable
    {
        private readonly StubServer _server = new();

        public TempFolder Install { get; } = new();
        public TempFolder RunFolder { get; } = new();
        public TempFolder Secrets { get; } = new();
        public string ReadyFile => Path.Combine(RunFolder.Path, "prepared.ready");
        /// <summary>
        /// Assigned once in the constructor to a unique file name, so repeated runs never see a
        /// stale post-ready file.
        /// </summary>
        public string PostReadyFile { get; } = "";
        public string PublicKeyFile => Path.Combine(Secrets.Path, "update-public-key.pem");
        private string TokenFile => Path.Combine(Secrets.Path, "device-token.bin");

        // The agent creates the state folder before it starts the updater.
        private Scenario() => PostReadyFile = Path.Combine(Directory.CreateDirectory(Path.Combine(Install.Path, ".ralredex-update")).FullName,
            "agent-ready-" + Guid.NewGuid().ToString("N") + ".json");

        /// <summary>
        /// If preparation fails the half-built scenario is disposed here, because the caller's
        /// using never receives it.
        /// </summary>
        public static async Task<Scenario> StartAsync(string newAgent)
        {
            var run = new Scenario();
            try { await run.PrepareAsync(newAgent); }
            catch { run.Dispose(); throw; }
            return run;
        }

        private async Task PrepareAsync(string newAgent)
        {
            var updaterBin = Path.GetDirectoryName(typeof(UpdateOptions).Assembly.Location)!;
            // The updater's dependency assemblies go into the install folder, while the run folder
            // gets only the executable; they are part of every install snapshot.
            foreach (var dll in new[] { "BouncyCastle.Cryptography", "System.Text.Json", "System.Text.Encodings.Web", "System.Memory", "System.Buffers",
                         "System.Numerics.Vectors", "System.Runtime.CompilerServices.Unsafe", "System.Threading.Tasks.Extensions", "Microsoft.Bcl.AsyncInterfaces", "System.ValueTuple" })
                File.Copy(Path.Combine(updaterBin, dll + ".dll"), Path.Combine(Install.Path, dll + ".dll"));
            File.Copy(typeof(UpdateOptions).Assembly.Location, Path.Combine(RunFolder.Path, "RalreDex.Updater.exe"));
            File.Copy(FakeAgent(ready: true), Path.Combine(Install.Path, "RalreDex.Agent.exe"));
            File.WriteAllText(Path.Combine(Install.Path, "data.txt"), "old");
            // kept.txt is not in the package, so it checks which files the update leaves alone.
            File.WriteAllText(Path.Combine(Install.Path, "kept.txt"), "kept");

            var enrollment = await EnrollAsync();
            // The device token is stored DPAPI-protected for the current user, so the updater must
            // run as the same user to decrypt it.
            File.WriteAllBytes(TokenFile, ProtectedData.Protect(
                Encoding.UTF8.GetBytes(StubServer.Field(enrollment, "deviceToken")!), null, DataProtectionScope.CurrentUser));
            // The PEM comes from the enrollment reply, so the server's own key verifies the
            // package unless a test overwrites this file.
            File.WriteAllText(PublicKeyFile, StubServer.Field(enrollment, "publicKeyPem"));

            using var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                archive.CreateEntryFromFile(newAgent, "RalreDex.Agent.exe");
                // The package changes data.txt from old to new and adds a module file that the old
                // install lacks.
                using (var data = new StreamWriter(archive.CreateEntry("data.txt").Open())) data.Write("new");
                using (var added = new StreamWriter(archive.CreateEntry("Modules/New/new.txt").Open())) added.Write("added");
            }
            // Published on the default stable channel and not mandatory, matching the channel the
            // updater is started with.
            await _server.PublishUpdateAsync("2.1.0", zip.ToArray());
        }

        private async Task<string> EnrollAsync()
        {
            var token = await _server.IssueEnrollmentTokenAsync();
            using var http = new HttpClient();
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_server.BaseUrl, "api/v1/enroll"))
            {
                Content = new StringContent(StubServer.Json(("organizationCode", "clinic-1"), ("deviceName", "test"), ("platform", "windows"),
                    ("architecture", "x64"), ("channel", "stable"), ("role", "workplace"), ("workplaceMode", "shared"),
                    ("physicalWorkstationId", ""), ("profileLabel", ""), ("expectedEmployeeCount", 1)), Encoding.UTF8, "application/json")
            };
            // The enrollment token travels in this header, not in the JSON body.
            request.Headers.Add("X-RalreDex-Enrollment-Token", token);
            using var response = await http.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, body);
            return body;
        }

        /// <summary>
        /// Starts the updater like the agent does, plays the agent (a process that exits once the
        /// ready file appears) and returns the updater's exit code and stderr.
        /// </summary>
        public (int ExitCode, string Error) Execute()
        {
            // A sleeping process acts as the running agent; its pid is passed as --parent-pid and
            // it is killed once the updater signals readiness.
            using var agent = Process.Start(new ProcessStartInfo("sleep", "120") { UseShellExecute = false })!;
            var arguments = new[]
            {
                "--server", _server.BaseUrl.ToString(), "--token-file", TokenFile, "--public-key-file", PublicKeyFile,
                "--current-version", "2.0.0", "--product", "ralredex-agent", "--channel", "stable", "--platform", "windows-x64",
                "--install-dir", Install.Path, "--executable", "RalreDex.Agent.exe", "--parent-pid", agent.Id.ToString(),
                "--ready-file", ReadyFile, "--post-ready-file", PostReadyFile, "--post-ready-timeout-seconds", "5"
            };
            // Each argument is wrapped in double quotes so paths containing spaces stay a single
            // argument.
            using var updater = Process.Start(new ProcessStartInfo(Path.Combine(RunFolder.Path, "RalreDex.Updater.exe"),
                string.Join(" ", arguments.Select(value => "\"" + value + "\"")))
            {
                UseShellExecute = false,
                WorkingDirectory = RunFolder.Path,
                RedirectStandardError = true
            })!;
            // Reading stderr starts before the wait so the updater never blocks on a full pipe;
            // the text is collected when the method returns.
            var error = updater.StandardError.ReadToEndAsync();
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (!File.Exists(ReadyFile) && !updater.HasExited && DateTime.UtcNow < deadline) Thread.Sleep(100);
            // Killing the placeholder parent is the agent exiting, which the updater waits for
            // before replacing files.
            agent.Kill();
            Assert.True(updater.WaitForExit(60_000), "RalreDex.Updater.exe did not finish");
            return (updater.ExitCode, error.Result);
        }

        public void Dispose()
        {
            // The server goes first, then the three temp folders.
            _server.Dispose();
            Install.Dispose();
            RunFolder.Dispose();
            Secrets.Dispose();
        }
    }
}
