/*
 * Result codes a pending preview lookup can report, covering success and several failure kinds.
 */
namespace RalreDex.Setup;

internal enum PendingPreviewLookupStatus
{
    Found,
    NotFound,
    Busy,
    Unavailable,
    Cancelled
}
