/*
 * Tests the installer's payload unpacking, its mapping of the agent's JSON result line, and a full
 * kit-based install against a running stub server.
 */
using System.IO.Compression;
using System.Text;
using RalreDex.Setup;
using Xunit;

namespace RalreDex.Tests;

public sealed class SetupTests
{
    [Fact]
    public void PayloadInstallReplacesTheOldInstallAndAFailureMidwayKeepsIt()
    {
        using var temp = new TempFolder();
        var target = Path.Combine(temp.Path, "RalreDex");
        // The first install leaves old.txt in the target; the second payload lacks it and adds a
        // nested module file.
        SetupForm.InstallPayload(Zip(("RalreDex.Agent.exe", "1"), ("old.txt", "old")), target);
        SetupForm.InstallPayload(Zip(("RalreDex.Agent.exe", "2"), ("Modules/OneC/RalreDex.OneC.Module.dll", "m")), target);
        Assert.Equal("2", File.ReadAllText(Path.Combine(target, "RalreDex.Agent.exe")));
        // Files absent from the new payload are expected to be gone, so an install replaces the
        // folder instead of merging into it.
        Assert.False(File.Exists(Path.Combine(target, "old.txt")));
        Assert.True(File.Exists(Path.Combine(target, "Modules", "OneC", "RalreDex.OneC.Module.dll")));

        // The second entry leaves the folder, so extraction breaks off after the first; a payload
        // without the agent fails after extraction.
        Assert.Throws<InvalidDataException>(() => SetupForm.InstallPayload(Zip(("RalreDex.Agent.exe", "3"), ("../escape.txt", "x")), target));
        Assert.Throws<InvalidDataException>(() => SetupForm.InstallPayload(Zip(("readme.txt", "x")), target));
        Assert.Equal("2", File.ReadAllText(Path.Combine(target, "RalreDex.Agent.exe")));
        // The temp folder must hold only the target, so neither failed install may leave a staging
        // or backup folder beside it.
        Assert.Equal([target], Directory.GetFileSystemEntries(temp.Path));
    }

    [Fact]
    public void AgentResultLineIsMappedFromTheAgentsKeys()
    {
        // Keys are the agent's names, such as responseOrganization and profileLabel, which the
        // parser is expected to map to Organization and Label.
        const string line = "{\"paired\":true,\"deviceId\":\"5f0c7a52-3c1e-4a53-9a43-2b2f3c8d9e10\",\"responseOrganization\":\"Клиника\"," +
            "\"responseSiteName\":\"Сайт клиники\",\"siteUrl\":\"https://clinic.example.test\",\"controlUrl\":\"\",\"role\":\"workplace\"," +
            "\"profileLabel\":\"Стойка 1\",\"workplaceMode\":\"shared\",\"products\":[\"rflux\",\"lflux\"]}";
        var result = SetupForm.ParseConfigurationResult(line)!;
        Assert.True(result.Connected);
        Assert.Equal(("Клиника", "Сайт клиники", "Стойка 1"), (result.Organization, result.SiteName, result.Label));
        Assert.Equal(["rflux", "lflux"], result.Products);
        Assert.True(result.IsValid(requireProducts: true));

        // A kit's result has no products: valid only where products are not required.
        var kit = SetupForm.ParseConfigurationResult(line.Replace("[\"rflux\",\"lflux\"]", "[]"))!;
        Assert.True(kit.IsValid(requireProducts: false));
        Assert.False(kit.IsValid(requireProducts: true));
        // With paired set to false the result is invalid even when products are not required.
        Assert.False(SetupForm.ParseConfigurationResult(line.Replace("\"paired\":true", "\"paired\":false"))!.IsValid(false));
        // A JSON array and text that is not JSON both give null rather than an exception.
        Assert.Null(SetupForm.ParseConfigurationResult("[]"));
        Assert.Null(SetupForm.ParseConfigurationResult("не JSON"));
    }

    [Fact]
    public async Task KitInstallsAndConfiguresTheAgentAgainstTheServer()
    {
        using var server = new StubServer();
        using var home = new TempFolder();
        var kit = Path.Combine(home.Path, "ralredex-provisioning.json");
        // The kit is written with schema version 2, a fresh enrollment token as its activation
        // code, a new workstation GUID and an expiry one hour ahead in round-trip format.
        File.WriteAllText(kit, StubServer.Json(("schemaVersion", 2), ("role", "workplace"), ("siteUrl", "https://clinic.example.test"),
            ("updateServerUrl", server.BaseUrl.ToString()), ("organizationCode", "clinic-1"), ("activationCode", await server.IssueEnrollmentTokenAsync()),
            ("physicalWorkstationId", Guid.NewGuid()), ("expectedEmployeeCount", 2), ("activationExpiresAt", DateTimeOffset.UtcNow.AddHours(1).ToString("O"))));
        (string Name, string Value)[] settings = [("RALREDEX_PROVISIONING_PATH", kit), ("XDG_DATA_HOME", home.Path), ("RALREDEX_AGENT_TEST_DATA_MODE", "1")];
        // Previous values are captured first so the finally block can restore them; a null
        // restores the variable as unset.
        var previous = settings.Select(setting => Environment.GetEnvironmentVariable(setting.Name)).ToArray();
        try
        {
            foreach (var (name, value) in settings) Environment.SetEnvironmentVariable(name, value);
            // Building a form installs the Windows Forms context, which has no message loop here.
            var context = SynchronizationContext.Current;
            using var form = new SetupForm();
            SynchronizationContext.SetSynchronizationContext(context);
            var result = await form.RunInstallationAsync(false, string.Empty, 30, false, CancellationToken.None);
            Assert.StartsWith(home.Path, SetupForm.InstallDirectory);
            Assert.True(File.Exists(Path.Combine(SetupForm.InstallDirectory, "RalreDex.Agent.exe")));
            Assert.True(result.IsValid(requireProducts: false));
            Assert.Equal("clinic-1", result.Organization);
            // The device id the agent reported must appear in the server's device list, so the
            // registration really reached the server.
            Assert.Contains(result.DeviceId.ToString(), await server.GetAsync("stub/devices"));

            // The kit's token is used up now: the agent's definitive rejection (18) reaches the user in Russian.
            var rejected = await Assert.ThrowsAsync<AgentConfigurationException>(() => form.RunInstallationAsync(false, string.Empty, 30, false, CancellationToken.None));
            Assert.Equal(18, rejected.ExitCode);
            Assert.Contains("отклонил", rejected.Message);
        }
        finally
        {
            for (var index = 0; index < settings.Length; index++) Environment.SetEnvironmentVariable(settings[index].Name, previous[index]);
        }
    }

    /// <summary>
    /// Builds an in-memory zip whose entries hold UTF-8 text; names such as "../escape.txt" are
    /// stored exactly as given.
    /// </summary>
    private static MemoryStream Zip(params (string Name, string Text)[] entries)
    {
        var buffer = new MemoryStream();
        // leaveOpen keeps the buffer usable after the archive is disposed, which is when the zip's
        // central directory is written.
        using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, text) in entries)
                using (var writer = new StreamWriter(archive.CreateEntry(name).Open(), Encoding.UTF8)) writer.Write(text);
        // Rewinds so the reader starts at the beginning of the archive.
        buffer.Position = 0;
        return buffer;
    }
}
