/*
 * Checks that LocalStorageService writes a dated backup once configured, and that the next
 * maintenance pass rewrites a backup older than an hour. WaitForRecordsAsync polls the backup as a
 * read-only SQLite database until its local_records count matches.
 */
using Microsoft.Data.Sqlite;
using RalreDex.Agent;
using Xunit;

namespace RalreDex.Tests;

/// <summary>
/// Ежедневная копия локального хранилища (LocalStorageService) при ежечасном обслуживании.
/// </summary>
public sealed class LocalStorageBackupTests
{
    [Fact]
    public async Task DailyBackupOlderThanAnHourIsReplacedByTheNextMaintenance()
    {
        using var data = new TempFolder();
        var config = new AppConfig
        {
            LocalStorageEnabled = true, LocalStoragePassword = "RalreDex-Local-Storage-Test-47!", LocalStorageRetentionDays = 30,
            LocalStorageDailyArchive = true, OrganizationCode = "clinic-1", SiteUrl = "https://clinic.example.test/"
        };
        using var storage = new LocalStorageService(data.Path);
        storage.Configure(config, throwOnError: true);
        // The backup folder and file name are built from the local date, not UTC.
        var backup = Path.Combine(data.Path, "Backups", DateTime.Now.ToString("yyyy-MM-dd"), $"ralredex-local-{DateTime.Now:yyyyMMdd}.fmbak");
        // The first backup holds zero records.
        Assert.True(await WaitForRecordsAsync(backup, 0));

        // The day's copy was taken two hours ago; a record arrives, and the agent starts maintenance anew.
        await storage.StoreAppointmentsAsync([new Appointment { Id = 7, PatientName = "Иванов", FeedSource = "site", CreatedAt = DateTimeOffset.UtcNow.ToString("O") }]);
        // Backdating the file by two hours makes it older than an hour. The second Configure,
        // which starts maintenance again, must then replace it with a copy holding the new record.
        File.SetLastWriteTimeUtc(backup, DateTime.UtcNow.AddHours(-2));
        storage.Configure(config, throwOnError: true);
        Assert.True(await WaitForRecordsAsync(backup, 1));
    }

    /// <summary>
    /// Polls up to 200 times with a 100 ms delay after each attempt, about 20 seconds, and returns
    /// false if the count never matches. Pooling=False makes each poll open and close the file
    /// rather than reuse a pooled connection.
    /// </summary>
    private static async Task<bool> WaitForRecordsAsync(string backup, long count)
    {
        for (var attempt = 0; attempt < 200; attempt++, await Task.Delay(100))
        {
            if (!File.Exists(backup)) continue;
            using var connection = new SqliteConnection($"Data Source={backup};Mode=ReadOnly;Pooling=False");
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM local_records";
            if ((long)command.ExecuteScalar()! == count) return true;
        }
        return false;
    }
}
