/*
 * Turns a batch of received appointments into one Windows notification through the module host.
 * Initialize must run first to store the host; until then, and for an empty batch, nothing is
 * shown. Only the last appointment is described, by service, phone and a shortened message, and a
 * count of the others is appended. The notification carries an action URL built from that
 * appointment's feed source and id.
 */
using RalreDex.Agent.Extensibility;

namespace RalreDex.Agent.Modules;

internal sealed partial class DesktopNotificationsModule : IRalreDexModule, IDisposable
{
    public DesktopNotificationsModule()
    {
        Metadata = new ModuleMetadata(
            "ralredex.desktop-notifications",
            "Уведомления Windows",
            new Version(1, 0, 0),
            "Показывает системные уведомления о новых записях.",
            EnabledByDefault: false);
    }

    public void Initialize(IModuleHost host) => _host = host;

    public Task OnAppointmentsReceivedAsync(IReadOnlyList<AppointmentInfo> appointments, CancellationToken cancellationToken)
    {
        if (_host is null || appointments.Count == 0)
        {
            return Task.CompletedTask;
        }

        // The last element is used; for three appointments the text describes the third and adds
        // "Ещё новых заявок: 2".
        var appointment = appointments[^1];
        var problem = NotificationProblem(appointment.Comment);
        // A blank source becomes "unknown"; others are trimmed, lowercased and then URL-escaped so
        // they stay one path segment.
        var source = string.IsNullOrWhiteSpace(appointment.FeedSource) ? "unknown" : appointment.FeedSource.Trim().ToLowerInvariant();
        var actionUrl = $"{AppointmentActionPrefix}{Uri.EscapeDataString(source)}/{appointment.Id}";
        var message = $"Услуга: {ServiceName(appointment)}\nТелефон: {Phone(appointment)}\nСообщение: {problem}";
        if (appointments.Count > 1)
        {
            message += $"\nЕщё новых заявок: {appointments.Count - 1}";
        }

        _host.ShowNotification(_host.BrandNotificationTitle, message, actionUrl);
        return Task.CompletedTask;
    }

    private static string NotificationProblem(string comment)
    {
        var problem = string.IsNullOrWhiteSpace(comment)
            ? "Клиент не оставил сообщение."
            : comment.Trim();

        // Everything from a blank line followed by "Источник:" onward is dropped, ignoring case.
        var sourceIndex = problem.IndexOf("\n\nИсточник:", StringComparison.OrdinalIgnoreCase);
        if (sourceIndex >= 0)
        {
            problem = problem[..sourceIndex];
        }

        problem = problem.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // Text over 140 characters becomes its first 139 plus an ellipsis, so the result never
        // exceeds 140 characters.
        return problem.Length > 140 ? $"{problem[..139]}…" : problem;
    }

    private static string ServiceName(AppointmentInfo appointment)
    {
        var service = appointment.Doctor?.Trim();
        if (!string.IsNullOrWhiteSpace(service))
        {
            return service!;
        }

        // Without a doctor value, the patient name decides between the quick-consultation label
        // and the generic site label.
        return string.Equals(appointment.PatientName?.Trim(), "Быстрая консультация", StringComparison.OrdinalIgnoreCase)
            ? "Быстрая консультация"
            : "Запись с сайта";
    }

    private static string Phone(AppointmentInfo appointment)
    {
        var phone = appointment.Phone?.Trim();
        return string.IsNullOrWhiteSpace(phone) ? "не указан" : phone!;
    }
}
