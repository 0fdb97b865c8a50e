using RalreDex.Agent;
using Xunit;
namespace RalreDex.Tests;
public sealed class ZzConn
{
    [Fact]
    public void Save()
    {
        var url = System.Environment.GetEnvironmentVariable("SITE8")!;
        new ConfigStore().Save(new AppConfig { SiteUrl = url, ApiKey = "k1", PollIntervalSeconds = 15, StartMinimized = true, StartWithWindows = false });
    }
}
