namespace RalreDex.Agent;

internal sealed partial class StomFreeSlotsControl
{
    /// <summary>
    /// Enables the slot actions that fit the selected slot's stage: a published slot can be
    /// unpublished; a reserved one taken; one being called back marked as called and then confirmed
    /// or refused; a reserved, in-progress or refused slot returned to the site. Nothing is enabled
    /// while an operation runs, in view-only mode or without a selected slot.
    /// </summary>
    private void ApplySelectedSlotState()
    {
        var slot = _busy || !_operatorActions.CanMutate ? null : SelectedSlot();
        var status = slot?.Status?.Trim().ToLowerInvariant() ?? string.Empty;
        var hasRequest = slot?.ReservationLeadId is not null;
        var called = slot?.CallbackCompletedAt is not null;
        _cancelButton.Enabled = status is "published" or "available" or "draft";
        _takeButton.Enabled = status == "reserved" && hasRequest;
        _callbackButton.Enabled = status == "callback_in_progress" && hasRequest && !called;
        _bookButton.Enabled = status == "callback_in_progress" && hasRequest && called;
        _refuseButton.Enabled = _bookButton.Enabled;
        _reopenButton.Enabled = status is "reserved" or "callback_in_progress" or "refused";
    }
}
