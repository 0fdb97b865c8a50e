/*
 * Delivers one platform desktop notification through a claim, display and acknowledge sequence.
 * DeliverAsync asks the platform to claim the item, shows it through the caller's display callback
 * when the session is interactive, then acknowledges the returned lease. A displayed but
 * unacknowledged lease is kept in _pending and written through DpapiSecretStore, so a later call
 * for the same item retries only the acknowledgment instead of displaying again. Every call runs
 * under one semaphore guarding _pending, which is loaded once in the constructor. Results come
 * back as outcomes telling the caller whether the item was delivered, displayed, held or sent to
 * the legacy path.
 */
using System.Text.Json;

namespace RalreDex.Agent;

/// <summary>
/// Delivered and Displayed are independent: an item can be delivered without being shown, or shown
/// but held while its acknowledgment is retried. Only LegacyFallback sets UseLegacyDelivery.
/// </summary>
internal sealed record DesktopNotificationDeliveryOutcome(
    bool Delivered,
    bool Displayed,
    string Reason,
    bool UseLegacyDelivery = false)
{
    public static DesktopNotificationDeliveryOutcome Hold(string reason, bool displayed = false)
        => new(false, displayed, reason);

    public static DesktopNotificationDeliveryOutcome DeliveredWithoutDisplay(string reason)
        => new(true, false, reason);

    public static DesktopNotificationDeliveryOutcome DeliveredAfterDisplay()
        => new(true, true, "displayed-and-acknowledged");

    public static DesktopNotificationDeliveryOutcome LegacyFallback()
        => new(false, false, "legacy-server", true);
}

/// <summary>
/// Coordinates platform notification delivery without coupling it to one UI
/// implementation. Local acknowledgment failure retains the displayed lease
/// so a transient post-display error cannot produce a repeated toast for the
/// same notification.
/// </summary>
internal sealed class DesktopNotificationDeliveryCoordinator
{
    /// <summary>
    /// Caps how many leases are written to and read from the state file. The in-memory map itself
    /// is not trimmed.
    /// </summary>
    private const int MaximumPendingLeases = 2_000;
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false
    };

    private readonly Func<AppConfig> _configProvider;
    private readonly string _statePath;
    /// <summary>
    /// Allows one delivery at a time, so the Dictionary is never touched concurrently and two calls
    /// for the same item cannot both display it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Keyed by Key(kind, itemId), e.g. "rflux|42". An entry means the item was displayed and its
    /// acknowledgment has not yet succeeded.
    /// </summary>
    private readonly Dictionary<string, PendingDisplayedLease> _pending;

    public DesktopNotificationDeliveryCoordinator(Func<AppConfig> configProvider)
        : this(configProvider, DefaultStatePath())
    {
    }

    internal DesktopNotificationDeliveryCoordinator(
        Func<AppConfig> configProvider,
        string statePath)
    {
        _configProvider = configProvider;
        _statePath = statePath;
        // Loading never throws: a missing, blank or unreadable state file gives an empty map.
        _pending = LoadPending(statePath);
    }

    public async Task<DesktopNotificationDeliveryOutcome> DeliverAsync(
        DesktopNotificationItem item,
        bool interactiveSession,
        Func<Task<bool>> display,
        CancellationToken cancellationToken = default)
    {
        // Invalid items are rejected before taking the gate and before any network call.
        var normalized = Normalize(item);
        if (normalized is null)
        {
            return DesktopNotificationDeliveryOutcome.Hold("unsupported-or-invalid-item");
        }

        // Waiting happens outside the try, so the finally releases the semaphore only after it was
        // acquired. Cancellation while waiting escapes as an exception.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var key = Key(normalized.Kind, normalized.ItemId);
            // A recorded lease means the item was already shown, so only the acknowledgment is
            // retried. Unlike the fresh-display path, Unavailable here switches to legacy delivery
            // and leaves the lease in the map.
            if (_pending.TryGetValue(key, out var pending))
            {
                var ack = await TryAckAsync(pending, cancellationToken);
                switch (ack)
                {
                    case AckDisposition.Delivered:
                        RemovePending(key);
                        return DesktopNotificationDeliveryOutcome.DeliveredAfterDisplay();
                    case AckDisposition.Unavailable:
                        return DesktopNotificationDeliveryOutcome.LegacyFallback();
                    default:
                        return DesktopNotificationDeliveryOutcome.Hold(
                            "retry-local-acknowledgment",
                            displayed: true);
                }
            }

            // Configuration is read on each call, so later settings changes are picked up.
            var config = _configProvider();
            using var client = new PlatformApiClient(config);
            var response = await client.ClaimDesktopNotificationsAsync(
                interactiveSession,
                new[] { normalized },
                cancellationToken);

            // The response is matched to the request by kind, ignoring case, and by exact item id.
            var claimed = response.Items.FirstOrDefault(result =>
                string.Equals(result.Kind, normalized.Kind, StringComparison.OrdinalIgnoreCase)
                && string.Equals(
                    result.ItemId,
                    normalized.ItemId,
                    StringComparison.Ordinal));

            // No claim means one of three cases. The server runs legacy mode; notifications are
            // off or hidden by user preference, which counts as delivered without display; or the
            // server did not select this item.
            if (claimed is null)
            {
                if (string.Equals(response.DeliveryMode, "legacy", StringComparison.Ordinal))
                {
                    return DesktopNotificationDeliveryOutcome.LegacyFallback();
                }

                if (string.Equals(response.DeliveryMode, "off", StringComparison.Ordinal)
                    || string.Equals(response.Reason, "user_preference_hidden", StringComparison.Ordinal))
                {
                    return DesktopNotificationDeliveryOutcome.DeliveredWithoutDisplay(
                        "preference-hidden");
                }

                return DesktopNotificationDeliveryOutcome.Hold("not-selected-by-server");
            }

            // In a non-interactive session a successful claim counts as delivered with nothing
            // shown.
            if (interactiveSession)
            {
                var wasDisplayed = await display();
                // A failed display records no lease, so the next call claims the item again from
                // the start.
                if (!wasDisplayed)
                {
                    return DesktopNotificationDeliveryOutcome.Hold("display-failed");
                }
                pending = new PendingDisplayedLease
                {
                    LeaseId = claimed.LeaseId,
                    Kind = claimed.Kind,
                    ItemId = claimed.ItemId,
                    DisplayedAt = DateTimeOffset.Now
                };
                // The lease is stored and saved before acknowledging. If the acknowledgment then
                // fails, the next call retries it instead of showing the toast again.
                _pending[key] = pending;
                SavePendingBestEffort();

                var ack = await TryAckAsync(pending, cancellationToken);
                if (ack == AckDisposition.Delivered)
                {
                    RemovePending(key);
                    return DesktopNotificationDeliveryOutcome.DeliveredAfterDisplay();
                }

                // Both RetryLater and Unavailable end here, with the lease still stored and the
                // outcome marked as displayed.
                return DesktopNotificationDeliveryOutcome.Hold(
                    "retry-local-acknowledgment",
                    displayed: true);
            }

            return DesktopNotificationDeliveryOutcome.DeliveredWithoutDisplay(
                "claimed-by-platform");
        }
        catch (PlatformApiException ex) when (
            ex.StatusCode is 404 or 405 or 501)
        {
            // A 404, 405 or 501 from the claim request sends the item to the legacy delivery path.
            return DesktopNotificationDeliveryOutcome.LegacyFallback();
        }
        catch (Exception ex)
        {
            // Any other failure is held with an error code in the reason. This includes an
            // exception from the display callback or a cancellation after the gate was taken.
            return DesktopNotificationDeliveryOutcome.Hold(
                "claim-unavailable:" + UpdateCheckLog.ErrorCode(ex));
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Never throws: every exception is mapped to a disposition, so acknowledgment errors never
    /// reach DeliverAsync's catch blocks.
    /// </summary>
    private async Task<AckDisposition> TryAckAsync(
        PendingDisplayedLease pending,
        CancellationToken cancellationToken)
    {
        try
        {
            var config = _configProvider();
            using var client = new PlatformApiClient(config);
            var response = await client.AckDesktopNotificationsAsync(
                new[]
                {
                    new DesktopNotificationAckItem
                    {
                        Kind = pending.Kind,
                        ItemId = pending.ItemId,
                        LeaseId = pending.LeaseId
                    }
                },
                cancellationToken);

            // The status is trimmed and lowercased, with null becoming empty. So " Delivered "
            // counts as delivered, a missing status as Unavailable, and any other value is retried
            // later.
            var status = NormalizeStatus(response.Status);
            if (status is "current" or "delivered")
                return AckDisposition.Delivered;

            if (status is "unknown" or "")
            {
                return AckDisposition.Unavailable;
            }

            return AckDisposition.RetryLater;
        }
        catch (PlatformApiException ex) when (
            ex.StatusCode is 404 or 405 or 501)
        {
            return AckDisposition.Unavailable;
        }
        catch (Exception ex)
        {
            UpdateCheckLog.Write(
                "desktop-notification-ack-error code=" +
                UpdateCheckLog.ErrorCode(ex));
            return AckDisposition.RetryLater;
        }
    }

    private void RemovePending(string key)
    {
        // Saves only when an entry was actually removed, so unchanged state is not rewritten.
        if (!_pending.Remove(key))
        {
            return;
        }

        SavePendingBestEffort();
    }

    private void SavePendingBestEffort()
    {
        try
        {
            // Sorted newest first, so when the cap is hit the oldest leases are the ones dropped.
            var newest = _pending.Values
                .OrderByDescending(item => item.DisplayedAt)
                .Take(MaximumPendingLeases)
                .ToArray();
            // An empty map is written as an empty string, which LoadPending reads back as no
            // state.
            var payload = newest.Length == 0
                ? string.Empty
                : JsonSerializer.Serialize(newest, JsonOptions);
            DpapiSecretStore.Write(_statePath, payload);
        }
        catch (Exception ex)
        {
            // Failures are logged, not rethrown, so a delivery never fails because the file could
            // not be written. The lease then lives only in memory.
            UpdateCheckLog.Write(
                "desktop-notification-state-error code=" +
                UpdateCheckLog.ErrorCode(ex));
        }
    }

    private static Dictionary<string, PendingDisplayedLease> LoadPending(string path)
    {
        try
        {
            // A missing file or blank payload starts with an empty map.
            if (!DpapiSecretStore.TryRead(path, out var raw) || string.IsNullOrWhiteSpace(raw))
            {
                return new Dictionary<string, PendingDisplayedLease>(StringComparer.Ordinal);
            }

            var values = JsonSerializer.Deserialize<PendingDisplayedLease[]>(raw, JsonOptions)
                ?? Array.Empty<PendingDisplayedLease>();
            // Drops entries with an empty LeaseId or an unsupported kind or id, then keeps the
            // newest 2,000. Because ordering comes before grouping, duplicate keys keep the newest
            // entry: of two rflux|42 leases, the later DisplayedAt wins.
            return values
                .Where(item => item.LeaseId != Guid.Empty
                    && Normalize(new DesktopNotificationItem
                    {
                        Kind = item.Kind,
                        ItemId = item.ItemId
                    }) is not null)
                .OrderByDescending(item => item.DisplayedAt)
                .Take(MaximumPendingLeases)
                .GroupBy(item => Key(item.Kind, item.ItemId), StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        }
        catch
        {
            // Any exception, including malformed JSON or a bad entry, discards the whole file
            // rather than part of it.
            return new Dictionary<string, PendingDisplayedLease>(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Trims both fields and lowercases the kind, accepting only rflux or lflux with an id of 1 to
    /// 128 characters and no control characters. Returns a new item and leaves the input unchanged,
    /// e.g. " RFLUX " becomes "rflux".
    /// </summary>
    private static DesktopNotificationItem? Normalize(DesktopNotificationItem item)
    {
        var kind = item.Kind.Trim().ToLowerInvariant();
        var itemId = item.ItemId.Trim();
        if ((kind != "rflux" && kind != "lflux")
            || itemId.Length is 0 or > 128
            || itemId.Any(char.IsControl))
        {
            return null;
        }

        return new DesktopNotificationItem
        {
            Kind = kind,
            ItemId = itemId
        };
    }

    private static string NormalizeStatus(string? value) =>
        value?.Trim().ToLowerInvariant() ?? string.Empty;

    /// <summary>
    /// Normalizes again so keys built from loaded leases match keys from normalized items. The id
    /// part stays case-sensitive, so "Ab" and "ab" are different keys.
    /// </summary>
    private static string Key(string kind, string itemId) =>
        kind.Trim().ToLowerInvariant() + "|" + itemId.Trim();

    private static string DefaultStatePath()
    {
        var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // The state file lives in the per-user local application data folder.
        return Path.Combine(root, "RalreDex", "Agent", "desktop-notification-deliveries.bin");
    }

    internal static bool ValidateContractSmoke()
    {
        // Checks kind normalization, that one id under rflux and lflux yields distinct keys, that
        // unknown kinds are rejected, and that statuses are normalized.
        var lower = Normalize(new DesktopNotificationItem
        {
            Kind = " RFLUX ",
            ItemId = "42"
        });
        var second = Normalize(new DesktopNotificationItem
        {
            Kind = "lflux",
            ItemId = "42"
        });
        var rejected = Normalize(new DesktopNotificationItem
        {
            Kind = "unknown",
            ItemId = "42"
        });

        return lower is not null
            && lower.Kind == "rflux"
            && lower.ItemId == "42"
            && second is not null
            && second.Kind == "lflux"
            && second.ItemId == "42"
            && Key(lower.Kind, lower.ItemId) != Key(second.Kind, second.ItemId)
            && rejected is null
            && NormalizeStatus(" DELIVERED ") == "delivered";
    }

    /// <summary>
    /// The persisted shape of a displayed lease. DisplayedAt orders entries when saving and
    /// loading.
    /// </summary>
    private sealed class PendingDisplayedLease
    {
        public Guid LeaseId { get; set; }
        public string Kind { get; set; } = string.Empty;
        public string ItemId { get; set; } = string.Empty;
        public DateTimeOffset DisplayedAt { get; set; }
    }

    /// <summary>
    /// Delivered removes the lease. Unavailable covers a 404, 405 or 501 and an empty or unknown
    /// status. RetryLater keeps the lease for another attempt.
    /// </summary>
    private enum AckDisposition
    {
        Delivered,
        Unavailable,
        RetryLater
    }
}
