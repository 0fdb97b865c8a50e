using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using RalreDex.Agent.Extensibility;

namespace RalreDex.OneC;

/// <summary>
/// Передаёт записи в 1С:Предприятие через папку обмена: каждая новая запись ложится одним
/// JSON-файлом в "&lt;папка данных модуля&gt;/exchange", откуда её забирает загрузка в 1С
/// (забранный файл 1С удаляет). Запись с тем же источником и номером второй раз не пишется.
/// </summary>
public sealed class OneCIntegrationModule : IAppointmentIntegrationModule, IDisposable
{
    private static readonly DataContractJsonSerializer Serializer = new(typeof(ExchangeAppointment));
    private readonly object _stateLock = new();
    private readonly HashSet<string> _written = new(StringComparer.Ordinal);
    private IModuleHost? _host;
    private string? _exchangeDirectory;
    private string? _writtenPath;
    private string? _lastError;

    public ModuleMetadata Metadata { get; } = new(
        "ralredex.onec",
        "Интеграция с 1С",
        new Version(1, 0, 0),
        "Передаёт новые записи в 1С:Предприятие через папку обмена.");

    public IntegrationSystemMetadata IntegrationSystem { get; } = new(
        "1c-enterprise",
        "1С:Предприятие",
        "Файлы записей в формате JSON для загрузки в 1С.");

    public void Initialize(IModuleHost host)
    {
        var directory = host.GetDataDirectory(Metadata.Id);
        _exchangeDirectory = Directory.CreateDirectory(Path.Combine(directory, "exchange")).FullName;
        // The list of written keys lives outside the exchange folder, so 1C taking a file does not
        // make the agent write it again; its write time is the time of the last hand-over.
        _writtenPath = Path.Combine(directory, "written-appointments.txt");
        if (File.Exists(_writtenPath)) foreach (var line in File.ReadLines(_writtenPath)) if (!string.IsNullOrWhiteSpace(line)) _written.Add(line.Trim());
        _host = host;
    }

    public Task AcceptAppointmentsAsync(IReadOnlyList<AppointmentInfo> appointments, CancellationToken cancellationToken)
    {
        if (_exchangeDirectory is null || _writtenPath is null) return Task.CompletedTask;
        lock (_stateLock)
        {
            foreach (var appointment in appointments)
            {
                // Same key as the statistics module: trimmed lower-case source ("unknown" when
                // blank) and the id.
                var source = string.IsNullOrWhiteSpace(appointment.FeedSource) ? "unknown" : appointment.FeedSource.Trim().ToLowerInvariant();
                var key = $"{source}|{appointment.Id}";
                if (_written.Contains(key)) continue;
                try
                {
                    WriteExchangeFile(Path.Combine(_exchangeDirectory, $"appointment-{Uri.EscapeDataString(source)}-{appointment.Id}.json"), appointment, source);
                    File.AppendAllText(_writtenPath, key + Environment.NewLine);
                    _written.Add(key);
                    _lastError = null;
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    _lastError = "Не удалось записать файл обмена: " + exception.Message;
                    _host?.Log(ModuleLogLevel.Error, Metadata.Id, "Не удалось записать файл обмена для 1С.", exception);
                }
            }
        }
        return Task.CompletedTask;
    }

    public Task<IntegrationStatus> GetIntegrationStatusAsync(CancellationToken cancellationToken)
    {
        if (_exchangeDirectory is null || _writtenPath is null)
        {
            return Task.FromResult(new IntegrationStatus(IntegrationState.NotConfigured, 0, "Модуль не инициализирован."));
        }

        lock (_stateLock)
        {
            var pending = Directory.Exists(_exchangeDirectory) ? Directory.GetFiles(_exchangeDirectory, "*.json").Length : 0;
            DateTimeOffset? lastWrite = File.Exists(_writtenPath) ? new DateTimeOffset(File.GetLastWriteTimeUtc(_writtenPath), TimeSpan.Zero) : null;
            return Task.FromResult(_lastError is null
                ? new IntegrationStatus(IntegrationState.Connected, pending, "Папка обмена: " + _exchangeDirectory, lastWrite)
                : new IntegrationStatus(IntegrationState.Error, pending, _lastError, lastWrite));
        }
    }

    private static void WriteExchangeFile(string path, AppointmentInfo appointment, string source)
    {
        var record = new ExchangeAppointment
        {
            Id = appointment.Id,
            Source = source,
            PatientName = appointment.PatientName,
            Phone = appointment.Phone,
            Email = appointment.Email,
            Doctor = appointment.Doctor,
            AppointmentAt = appointment.AppointmentAt,
            Comment = appointment.Comment,
            AdminUrl = appointment.AdminUrl,
            ReceivedAt = DateTimeOffset.Now.ToString("o")
        };
        // Written under a .tmp name and then renamed, so 1C never picks up half a file.
        var tempPath = path + ".tmp";
        try
        {
            using (var stream = File.Create(tempPath))
            using (var writer = JsonReaderWriterFactory.CreateJsonWriter(stream, new UTF8Encoding(false), ownsStream: false, indent: true))
            {
                Serializer.WriteObject(writer, record);
            }
            File.Move(tempPath, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(tempPath)) File.Delete(tempPath);
        }
    }

    [DataContract]
    private sealed class ExchangeAppointment
    {
        [DataMember(Name = "id", Order = 0)] public long Id { get; set; }
        [DataMember(Name = "source", Order = 1)] public string Source { get; set; } = string.Empty;
        [DataMember(Name = "patientName", Order = 2)] public string PatientName { get; set; } = string.Empty;
        [DataMember(Name = "phone", Order = 3)] public string? Phone { get; set; }
        [DataMember(Name = "email", Order = 4)] public string? Email { get; set; }
        [DataMember(Name = "doctor", Order = 5)] public string? Doctor { get; set; }
        [DataMember(Name = "appointmentAt", Order = 6)] public string AppointmentAt { get; set; } = string.Empty;
        [DataMember(Name = "comment", Order = 7)] public string? Comment { get; set; }
        [DataMember(Name = "adminUrl", Order = 8)] public string AdminUrl { get; set; } = string.Empty;
        [DataMember(Name = "receivedAt", Order = 9)] public string ReceivedAt { get; set; } = string.Empty;
    }
}
