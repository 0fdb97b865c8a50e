/*
 * Carries whether a local appointment write succeeded and the appointments still awaiting
 * notification.
 */
using System.Collections.Generic;

namespace RalreDex.Agent
{
    internal sealed record LocalStorageAppointmentWriteResult(
        bool Success,
        IReadOnlyList<Appointment> PendingNotifications);
}
