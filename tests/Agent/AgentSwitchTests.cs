/*
 * Starts the built agent under mono once per call with a fresh temporary data folder. It compares
 * the exit code, and sometimes fields of the JSON output, with fixed expected values. Pairing and
 * enrollment tests first set up state in an in-process stub server: a pairing code and its
 * preview, an enrollment token, or a site API key. Run optionally writes one JSON line to the
 * agent's standard input. For the acknowledgement switches it reads the first output line before
 * it sends the answer, so the agent's question comes before the reply.
 */
using System.Diagnostics;
using System.Text.Json;
using RalreDex.Agent;
using Xunit;

namespace RalreDex.Tests;

/// <summary>
/// Ключи командной строки собранного агента (out/agent/RalreDex.Agent.exe), запущенного как отдельный процесс
/// с собственной папкой данных (XDG_DATA_HOME) и, где нужно, с заменителем-сервером на loopback.
/// </summary>
public sealed class AgentSwitchTests
{
    /// <summary>
    /// Built agent under out/agent at the repository root; the tests expect it to have been built
    /// beforehand.
    /// </summary>
    private static readonly string AgentExe = Path.Combine(StubServer.RepositoryRoot(), "out", "agent", "RalreDex.Agent.exe");

    [Theory]
    [InlineData("--smoke-test")]
    [InlineData("--local-storage-smoke-test")]
    [InlineData("--module-smoke-test")]
    [InlineData("--ui-smoke-test")]
    [InlineData("--notification-test")]
    public void SelfTestsPass(string switchName)
    {
        using var data = new TempFolder();
        // Each self-test switch must exit with 0 in an empty data folder.
        Assert.Equal(0, Run(data, switchName).ExitCode);
    }

    [Fact]
    public async Task PairingCodeIsAppliedOnlyAfterAckAndRefusedOnceUsed()
    {
        using var server = new StubServer();
        using var data = new TempFolder();
        var code = await server.IssuePairingCodeAsync();
        // The preview gives the preview token and the authority fields that the request sends back
        // as confirmed.
        var previewJson = await server.PostAsync("api/v1/pairing/preview", StubServer.Json(("code", code), ("platform", "windows"),
            ("architecture", "x64"), ("machineName", "test"), ("setupVersion", "2.0.0")));
        var request = new SecureInstallConfigurationRequest
        {
            ApiUrl = server.BaseUrl.ToString(), PairingCode = code, PreviewToken = StubServer.Field(previewJson, "previewToken")!,
            ConfirmedPairingAuthority = JsonSerializer.Deserialize<PendingPairingAuthority>(previewJson),
            Role = "workplace", SiteUrl = "https://clinic.example.test", WorkplaceMode = "shared", ExpectedEmployeeCount = 2, Channel = "stable"
        };
        var lookup = JsonSerializer.Serialize(new PendingPairingLookupRequest { ApiUrl = server.BaseUrl.ToString(), PairingCode = code });

        // Answering NO exits with 22, yet the output already reports paired true, so the pairing
        // is kept but not applied.
        var unacknowledged = Run(data, "--configure-install-json-stdin-ack", JsonSerializer.Serialize(request), "NO");
        Assert.Equal(22, unacknowledged.ExitCode);
        Assert.Equal("true", StubServer.Field(unacknowledged.Output, "paired"));
        // The pending pairing is still visible to a lookup by code, without exposing the preview
        // token.
        var pending = Run(data, "--pending-pairing-preview-json-stdin", lookup);
        Assert.Equal(0, pending.ExitCode);
        Assert.Equal("workplace", StubServer.Field(pending.Output, "role"));
        Assert.DoesNotContain("previewToken", pending.Output);

        // The resumed request carries neither preview token nor authority. With ACK it succeeds
        // and keeps the device id of the first run, so the stored pending pairing is used.
        request.PreviewToken = "";
        request.ConfirmedPairingAuthority = null;
        var resumed = Run(data, "--configure-install-json-stdin-ack", JsonSerializer.Serialize(request), "ACK");
        Assert.Equal(0, resumed.ExitCode);
        Assert.Equal(StubServer.Field(unacknowledged.Output, "deviceId"), StubServer.Field(resumed.Output, "deviceId"));
        // Once applied, the pending lookup gives 23. The pairing state and heartbeat self-tests
        // pass, and reusing the same code gives 18.
        Assert.Equal(23, Run(data, "--pending-pairing-preview-json-stdin", lookup).ExitCode);
        Assert.Equal(0, Run(data, "--pairing-state-smoke-test").ExitCode);
        Assert.Equal(0, Run(data, "--pairing-heartbeat-smoke-test").ExitCode);
        Assert.Equal(18, Run(data, "--configure-install-json-stdin-ack", JsonSerializer.Serialize(request), "ACK").ExitCode);
    }

    [Fact]
    public async Task EnrollmentInstallAndSiteConnectionTest()
    {
        using var server = new StubServer();
        using var data = new TempFolder();
        var token = await server.IssueEnrollmentTokenAsync("clinic-2");
        var site = server.SiteUrl("clinic");
        // The stub site only accepts requests whose key header matches this key.
        await server.SetSiteApiKeyAsync("clinic", "site-key-1");

        // An invalid --expected-employee-count value gives 17, and the same token is still usable
        // in the next call.
        Assert.Equal(17, Run(data, $"--configure-install --update-server {server.BaseUrl} --organization-code clinic-2 --enrollment-token {token} --expected-employee-count=x").ExitCode);
        Assert.Equal(0, Run(data, $"--configure-install --update-server {server.BaseUrl} --organization-code clinic-2 --enrollment-token {token} --site-url {site} --local-storage-enabled=false").ExitCode);
        var store = new ConfigStore(Path.Combine(data.Path, "RalreDex", "Agent"));
        var config = store.Load();
        Assert.False(string.IsNullOrEmpty(config.DeviceId));
        // Connection test results: 10 with the config as installed, 11 with a wrong site key, and
        // 0 with the key the stub site holds.
        Assert.Equal(10, Run(data, "--connection-test").ExitCode);

        config.ApiKey = "wrong-key";
        store.Save(config);
        Assert.Equal(11, Run(data, "--connection-test").ExitCode);
        config.ApiKey = "site-key-1";
        store.Save(config);
        Assert.Equal(0, Run(data, "--connection-test").ExitCode);
    }

    /// <summary>
    /// Runs the agent and returns its exit code and all standard output; when an acknowledgement is
    /// given, the output includes the first line read before the answer.
    /// </summary>
    private static (int ExitCode, string Output) Run(TempFolder data, string arguments, string? input = null, string? acknowledgement = null)
    {
        // Only the data folder moves: DPAPI keys (XDG_CONFIG_HOME) stay shared with this test process.
        var start = new ProcessStartInfo("mono", $"\"{AgentExe}\" {arguments}")
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        start.EnvironmentVariables["XDG_DATA_HOME"] = data.Path;
        // Both variables are set for the child process only.
        start.EnvironmentVariables["RALREDEX_AGENT_TEST_DATA_MODE"] = "1";
        using var process = Process.Start(start)!;
        // Standard error is read and discarded so that a full error pipe cannot block the agent.
        process.ErrorDataReceived += (_, _) => { };
        process.BeginErrorReadLine();
        var output = "";
        try
        {
            if (input is not null) process.StandardInput.WriteLine(input);
            // With no acknowledgement, standard input is closed at once, so the agent sees the end
            // of input after the optional JSON line.
            if (acknowledgement is null) process.StandardInput.Close();
            else
            {
                // The JSON line is flushed first, and then the first output line is read before
                // the acknowledgement is written.
                process.StandardInput.Flush();
                output = process.StandardOutput.ReadLine() ?? "";
                process.StandardInput.WriteLine(acknowledgement);
                process.StandardInput.Close();
            }
        }
        catch (IOException) { }
        output += process.StandardOutput.ReadToEnd();
        // Waits up to two minutes and kills the agent if it is still running.
        if (!process.WaitForExit(120_000)) process.Kill();
        return (process.ExitCode, output);
    }
}
