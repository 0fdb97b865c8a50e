/*
 * Counts distinct received appointments, keyed by feed source and id, and keeps the total and the
 * set of seen keys in two text files under the host's data directory. Initialize must run first:
 * it stores the host and file paths and reloads saved state, and until it has run, incoming
 * batches and commands do nothing. Each batch is merged under a lock, and both files are rewritten
 * only when new keys appear. The reset command clears the counter, the key set and both files.
 */
using RalreDex.Agent.Extensibility;

namespace RalreDex.Statistics;

public sealed class StatisticsModule : IRalreDexModule, IDisposable
{
    private static readonly IReadOnlyCollection<ModuleCommand> ModuleCommands = [new ModuleCommand("show-total", "Показать статистику"), new ModuleCommand("reset-total", "Сбросить счётчик")];
    private readonly object _stateLock = new();
    private readonly HashSet<string> _seenAppointments = new(StringComparer.Ordinal);
    private IModuleHost? _host;
    private string? _statePath;
    private string? _seenPath;
    private long _totalAppointments;

    public StatisticsModule() => Metadata = new ModuleMetadata("ralredex.statistics", "Локальная статистика", new Version(1, 0, 0), "Считает полученные этим компьютером записи без сохранения данных пациентов.", false);
    public ModuleMetadata Metadata { get; }
    public IReadOnlyCollection<ModuleCommand> Commands => ModuleCommands;
    public void Initialize(IModuleHost host)
    {
        _host = host;
        var directory = host.GetDataDirectory(Metadata.Id);
        _statePath = Path.Combine(directory, "total.txt");
        _seenPath = Path.Combine(directory, "seen-appointments.txt");
        // A missing or unparsable file leaves the total at 0, and a negative saved value is raised
        // to 0.
        if (File.Exists(_statePath) && long.TryParse(File.ReadAllText(_statePath), out var saved)) _totalAppointments = Math.Max(0, saved);
        // Lines are trimmed and blank lines skipped, matching the one-key-per-line format written
        // below.
        if (File.Exists(_seenPath)) foreach (var line in File.ReadLines(_seenPath)) if (!string.IsNullOrWhiteSpace(line)) _seenAppointments.Add(line.Trim());
    }
    public Task OnAppointmentsReceivedAsync(IReadOnlyList<AppointmentInfo> appointments, CancellationToken cancellationToken)
    {
        if (appointments.Count == 0 || _statePath is null || _seenPath is null) return Task.CompletedTask;
        lock (_stateLock)
        {
            var added = 0;
            foreach (var appointment in appointments)
            {
                // For example, source " Main " with id 42 becomes key "main|42". A blank source
                // becomes "unknown", so the same id from different sources counts twice.
                var source = string.IsNullOrWhiteSpace(appointment.FeedSource) ? "unknown" : appointment.FeedSource.Trim().ToLowerInvariant();
                if (_seenAppointments.Add($"{source}|{appointment.Id}")) added++;
            }
            // A batch made only of already-seen keys leaves both files untouched.
            if (added == 0) return Task.CompletedTask;
            _totalAppointments += added;
            WriteAtomically(_statePath, _totalAppointments.ToString());
            WriteAtomically(_seenPath, string.Join(Environment.NewLine, _seenAppointments.Order(StringComparer.Ordinal)));
        }
        return Task.CompletedTask;
    }
    public Task ExecuteCommandAsync(string commandId, CancellationToken cancellationToken)
    {
        if (_host is null || _statePath is null) return Task.CompletedTask;
        switch (commandId)
        {
            case "show-total":
                _host.ShowNotification("Статистика RalreDex", $"Получено записей на этом компьютере: {Interlocked.Read(ref _totalAppointments)}.");
                break;
            case "reset-total":
                lock (_stateLock)
                {
                    _totalAppointments = 0;
                    _seenAppointments.Clear();
                    WriteAtomically(_statePath, "0");
                    if (_seenPath is not null) WriteAtomically(_seenPath, string.Empty);
                }
                _host.ShowNotification("Статистика RalreDex", "Локальный счётчик сброшен.");
                break;
        }
        return Task.CompletedTask;
    }
    private static void WriteAtomically(string path, string value)
    {
        // The temp file sits beside the target under a random name, so the move replaces the
        // target in one step. The finally block deletes the temp file if the write or the move
        // failed.
        var tempPath = path + $".{Guid.NewGuid():N}.tmp";
        try { File.WriteAllText(tempPath, value); File.Move(tempPath, path, overwrite: true); }
        finally { if (File.Exists(tempPath)) File.Delete(tempPath); }
    }
}
