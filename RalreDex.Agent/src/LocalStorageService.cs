/*
 * Keeps appointments, chat conversations and their messages in a local SQLite database for one
 * configuration scope. Each record is encrypted with AES-GCM and found by an HMAC lookup key, and
 * the database also holds retention rules, a notification outbox and optional daily backups. The
 * outer service runs all database work through one semaphore on the thread pool and turns failures
 * into logged empty, null or false results, so Configure must succeed before anything is kept. The
 * nested database class unwraps a random data key with a password-derived key from its key_slots
 * table, derives the encryption and index subkeys from it, and binds each record's metadata into
 * the authenticated data. Record batches are written in one transaction and followed by a purge,
 * while a background task queued after Configure and after each store runs hourly retention and
 * backup work. RunSmokeTest drives this whole path in a temporary directory and then scans the
 * files it leaves for plaintext.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace RalreDex.Agent;

internal sealed class LocalStorageService : IDisposable
{
    /// <summary>
    /// Every payload is serialized and deserialized with these options, and the payload hash is
    /// taken over the serialized bytes. If they change, an unchanged object produces new bytes, so
    /// the conditional UPDATE in WriteRecords sees a different hash and rewrites each such record
    /// on its next write.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// A single-permit semaphore. Configure, Dispose, the test hook, every database call of the
    /// public methods and the background maintenance task all hold it. Because it stays held across
    /// the awaited Task.Run, one LocalStorageDatabase never runs two operations at once, and the
    /// nested class's unsynchronized fields, such as its maintenance timestamp, depend on that.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// When set, it replaces the per-scope folder under the local application data directory, so
    /// every scope configured on this instance uses the same directory. A later Configure with a
    /// different scope then meets the stored scope hash in that file and throws a
    /// CryptographicException instead of sharing it.
    /// </summary>
    private readonly string? _storageRootOverride;
    /// <summary>
    /// Replaced on every Configure and set to null on failure or on Dispose. Methods read it only
    /// through DatabaseOrThrow while they hold the gate.
    /// </summary>
    private LocalStorageDatabase? _database;
    /// <summary>
    /// Keeps the last configured flag even when opening the database failed afterwards. The public
    /// methods can then pass their enabled check and still meet a null database in DatabaseOrThrow,
    /// which they log as an ordinary error.
    /// </summary>
    private bool _enabled;
    private bool _disposed;
    /// <summary>
    /// Holds zero or one and is changed only with Interlocked operations. One means a maintenance
    /// task is queued or running, and ScheduleMaintenance returns without queuing another while it
    /// is set.
    /// </summary>
    private int _maintenanceScheduled;

    /// <summary>
    /// A blank or whitespace override counts as none. A non-blank one is made absolute against the
    /// process's current directory at construction time, so a later change of current directory
    /// does not move the store.
    /// </summary>
    public LocalStorageService(string? storageRootOverride = null)
    {
        _storageRootOverride = string.IsNullOrWhiteSpace(storageRootOverride)
            ? null
            : Path.GetFullPath(storageRootOverride);
    }

    /// <summary>
    /// True only after a successful Configure with storage turned on. The public methods test the
    /// plain _enabled flag instead, which can be true while the database is null.
    /// </summary>
    public bool IsEnabled => _enabled && _database is not null;

    /// <summary>
    /// Empty while no database is open, which includes the time after a failed Configure and after
    /// Dispose.
    /// </summary>
    public string StorageDirectory => _database?.RootDirectory ?? string.Empty;

    /// <summary>
    /// Opens or creates the encrypted database for the scope described by config and replaces any
    /// earlier one. Errors are logged and swallowed unless throwOnError is true. In that case the
    /// original exception reaches the caller, for example a CryptographicException for a wrong
    /// password or a file from another scope. The synchronous wait blocks the calling thread until
    /// any running operation or maintenance pass releases the gate.
    /// </summary>
    public void Configure(AppConfig config, bool throwOnError = false)
    {
        // Checked before the gate is taken, so Configure on a disposed service throws instead of
        // quietly reopening a store.
        ObjectDisposedException.ThrowIf(_disposed, this);
        _gate.Wait();
        try
        {
            // The previous database is always dropped first, so a failed reconfigure leaves the
            // service disabled rather than on the old store.
            _database?.Dispose();
            _database = null;
            _enabled = config.LocalStorageEnabled;
            if (!_enabled)
            {
                return;
            }
            if (string.IsNullOrEmpty(config.LocalStoragePassword))
            {
                // An empty password is rejected rather than deriving a key from it.
                throw new InvalidOperationException("Не найден пароль локального хранилища.");
            }

            // The scope hash is computed once here. It names the folder and is also passed into
            // the database, where it is checked against the stored scope and bound into every
            // record's associated data.
            var scopeHash = LocalStorageDatabase.ComputeScopeHash(config);
            // The folder name is the first 8 of the 32 hash bytes written as 16 lower-case hex
            // characters. Different scopes therefore normally get different folders, and the full
            // hash is still compared inside the database.
            var root = _storageRootOverride ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RalreDex",
                "Agent",
                "Storage",
                Convert.ToHexString(scopeHash.AsSpan(0, 8)).ToLowerInvariant());
            // The constructor creates the schema and unwraps or creates the data key, so the
            // PBKDF2 run with the slot's iteration count happens here while the gate is held. A
            // wrong password or a foreign scope throws from this call into the catch below.
            _database = new LocalStorageDatabase(
                root,
                scopeHash,
                config.LocalStoragePassword,
                config.LocalStorageRetentionDays,
                config.LocalStorageDailyArchive);
            // The queued task waits for the gate that Configure still holds, so it starts once
            // this method releases it. A freshly opened store is then purged and, when daily
            // archives are on and a backup is due, backed up without waiting for the first write.
            ScheduleMaintenance();
        }
        catch (Exception ex)
        {
            // Clears any database that was assigned before the failure, so a half-configured store
            // is never left open behind the service.
            _database?.Dispose();
            _database = null;
            UpdateCheckLog.Write("local-storage-config-error code=" + UpdateCheckLog.ErrorCode(ex));
            if (throwOnError)
            {
                throw;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Upserts the appointments, optionally queues each one for notification, purges expired rows
    /// and returns every notification that is still pending, up to 5000. That list is not limited
    /// to this batch. On cancellation or any error the result is unsuccessful with an empty list.
    /// </summary>
    public async Task<LocalStorageAppointmentWriteResult> StoreAppointmentsAsync(
        IReadOnlyList<Appointment> appointments,
        bool enqueueNotifications = false,
        CancellationToken cancellationToken = default)
    {
        if (!_enabled)
        {
            // With storage off, the input itself is returned as "pending", so callers still notify
            // without an outbox.
            return new LocalStorageAppointmentWriteResult(true, appointments.ToArray());
        }
        try
        {
            // If this wait is cancelled the gate was never taken. That is why the matching Release
            // sits in the inner try rather than around the wait.
            await _gate.WaitAsync(cancellationToken);
            try
            {
                var database = DatabaseOrThrow();
                // Database work runs off the caller's thread while the gate is held, so writes,
                // reads and maintenance never overlap on one database.
                var result = await Task.Run(() =>
                {
                    // With enqueueNotifications false the records are still written and
                    // deduplicated, but no outbox rows are added. Existing outbox rows keep their
                    // state either way.
                    database.UpsertAppointments(appointments, enqueueNotifications);
                    // The purge runs before the pending read, so only rows retention still keeps
                    // are returned. Pending outbox rows are never purged.
                    database.PurgeExpiredRecords();
                    // The pending list covers the whole outbox. Appointments queued by an earlier
                    // call are therefore returned again on every store until they are marked
                    // delivered or quarantined.
                    var pending = database.ReadPendingAppointmentNotifications(5000);
                    return new LocalStorageAppointmentWriteResult(true, pending);
                }, cancellationToken).ConfigureAwait(false);
                // Called while the gate is still held. The queued task waits for the Release in
                // the finally block below, so maintenance never overlaps this call's database
                // work.
                ScheduleMaintenance();
                return result;
            }
            finally
            {
                _gate.Release();
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The filter catches only cancellation of this caller's token. An
            // OperationCanceledException from any other source falls through to the general catch
            // below and is logged there.
            return new LocalStorageAppointmentWriteResult(false, Array.Empty<Appointment>());
        }
        catch (Exception ex)
        {
            UpdateCheckLog.Write("local-storage-write-error kind=appointments code=" +
                UpdateCheckLog.ErrorCode(ex));
            // Other errors, including a null database after a failed Configure, are logged by
            // error code only and reported as failure with no pending items.
            return new LocalStorageAppointmentWriteResult(false, Array.Empty<Appointment>());
        }
    }

    /// <summary>
    /// Records a delivery time on the outbox rows that match each appointment's source and id. An
    /// empty list, or storage turned off, returns true without touching the gate. Appointments that
    /// were never queued or are already marked update nothing and do not make the call fail.
    /// </summary>
    public async Task<bool> MarkAppointmentNotificationsDeliveredAsync(
        IReadOnlyList<Appointment> appointments,
        CancellationToken cancellationToken = default)
    {
        if (appointments.Count == 0 || !_enabled)
        {
            return true;
        }
        try
        {
            await _gate.WaitAsync(cancellationToken);
            try
            {
                var database = DatabaseOrThrow();
                await Task.Run(() =>
                {
                    database.MarkAppointmentNotificationsDelivered(appointments);
                }, cancellationToken).ConfigureAwait(false);
                return true;
            }
            finally
            {
                _gate.Release();
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return false;
        }
        catch (Exception ex)
        {
            UpdateCheckLog.Write("local-storage-write-error kind=appointment-notifications code=" +
                UpdateCheckLog.ErrorCode(ex));
            return false;
        }
    }

    /// <summary>
    /// Stores the conversation list and returns the conversations whose thread should be fetched
    /// again, judged by the sync row that StoreLFluxThreadAsync writes. An empty list, storage
    /// turned off, cancellation or an error all give an empty result, the same as when nothing
    /// changed.
    /// </summary>
    public async Task<IReadOnlyList<LFluxConversation>> StoreLFluxConversationsAsync(
        IReadOnlyList<LFluxConversation> conversations,
        CancellationToken cancellationToken = default)
    {
        if (conversations.Count == 0 || !_enabled)
        {
            return Array.Empty<LFluxConversation>();
        }
        try
        {
            await _gate.WaitAsync(cancellationToken);
            try
            {
                var database = DatabaseOrThrow();
                var result = await Task.Run(() =>
                {
                    // Each list item replaces the stored conversation record as it is, without the
                    // merge with stored fields that UpsertThread applies.
                    var changed = database.UpsertConversations(conversations);
                    database.PurgeExpiredRecords();
                    return changed;
                }, cancellationToken).ConfigureAwait(false);
                ScheduleMaintenance();
                return result;
            }
            finally
            {
                _gate.Release();
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return Array.Empty<LFluxConversation>();
        }
        catch (Exception ex)
        {
            UpdateCheckLog.Write("local-storage-write-error kind=lflux-list code=" +
                UpdateCheckLog.ErrorCode(ex));
            return Array.Empty<LFluxConversation>();
        }
    }

    /// <summary>
    /// Stores one conversation thread and records its sync point. With storage off it returns true
    /// as if the write had succeeded. False means cancellation or an error that was logged.
    /// </summary>
    public async Task<bool> StoreLFluxThreadAsync(
        LFluxConversationThread thread,
        CancellationToken cancellationToken = default)
    {
        if (!_enabled)
        {
            return true;
        }
        try
        {
            await _gate.WaitAsync(cancellationToken);
            try
            {
                var database = DatabaseOrThrow();
                await Task.Run(() =>
                {
                    // UpsertThread writes the merged conversation, the messages and the sync row.
                    // The purge that follows can already remove messages whose own retention has
                    // passed.
                    database.UpsertThread(thread);
                    database.PurgeExpiredRecords();
                }, cancellationToken).ConfigureAwait(false);
                ScheduleMaintenance();
                return true;
            }
            finally
            {
                _gate.Release();
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return false;
        }
        catch (Exception ex)
        {
            UpdateCheckLog.Write("local-storage-write-error kind=lflux-thread code=" +
                UpdateCheckLog.ErrorCode(ex));
            return false;
        }
    }

    /// <summary>
    /// Returns up to limit decrypted appointments, newest activity first. The database layer clamps
    /// the limit to 1..5000 and skips records that fail to decrypt, so fewer than limit items may
    /// come back.
    /// </summary>
    public async Task<IReadOnlyList<Appointment>> GetRecentAppointmentsAsync(
        int limit,
        CancellationToken cancellationToken = default)
    {
        if (!_enabled)
        {
            return Array.Empty<Appointment>();
        }
        try
        {
            await _gate.WaitAsync(cancellationToken);
            try
            {
                var database = DatabaseOrThrow();
                return await Task.Run(() => database.ReadRecentAppointments(limit), cancellationToken)
                    .ConfigureAwait(false);
            }
            finally
            {
                _gate.Release();
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return Array.Empty<Appointment>();
        }
        catch (Exception ex)
        {
            UpdateCheckLog.Write("local-storage-read-error kind=appointments code=" +
                UpdateCheckLog.ErrorCode(ex));
            return Array.Empty<Appointment>();
        }
    }

    /// <summary>
    /// Works like GetRecentAppointmentsAsync but for conversation records. Messages are not
    /// included here and are read only through GetLFluxThreadAsync.
    /// </summary>
    public async Task<IReadOnlyList<LFluxConversation>> GetRecentLFluxConversationsAsync(
        int limit,
        CancellationToken cancellationToken = default)
    {
        if (!_enabled)
        {
            return Array.Empty<LFluxConversation>();
        }
        try
        {
            await _gate.WaitAsync(cancellationToken);
            try
            {
                var database = DatabaseOrThrow();
                return await Task.Run(() => database.ReadRecentConversations(limit), cancellationToken)
                    .ConfigureAwait(false);
            }
            finally
            {
                _gate.Release();
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return Array.Empty<LFluxConversation>();
        }
        catch (Exception ex)
        {
            UpdateCheckLog.Write("local-storage-read-error kind=lflux-list code=" +
                UpdateCheckLog.ErrorCode(ex));
            return Array.Empty<LFluxConversation>();
        }
    }

    /// <summary>
    /// Returns null when storage is off, the conversation is unknown or purged, the call is
    /// cancelled or any error occurs. A conversation record that fails authentication or parsing
    /// throws inside ReadThread and also ends here as a logged null.
    /// </summary>
    public async Task<LFluxConversationThread?> GetLFluxThreadAsync(
        Guid conversationId,
        CancellationToken cancellationToken = default)
    {
        if (!_enabled)
        {
            return null;
        }
        try
        {
            await _gate.WaitAsync(cancellationToken);
            try
            {
                var database = DatabaseOrThrow();
                return await Task.Run(() => database.ReadThread(conversationId), cancellationToken)
                    .ConfigureAwait(false);
            }
            finally
            {
                _gate.Release();
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception ex)
        {
            UpdateCheckLog.Write("local-storage-read-error kind=lflux-thread code=" +
                UpdateCheckLog.ErrorCode(ex));
            return null;
        }
    }

    /// <summary>
    /// Test hook that forces a maintenance pass with a backup. Unlike the background path it calls
    /// RunMaintenance directly, so errors reach the caller, and it throws when no database is
    /// configured. The backup itself is taken only when daily archives are enabled.
    /// </summary>
    internal async Task ForceBackupForTestAsync()
    {
        await _gate.WaitAsync();
        try
        {
            var database = DatabaseOrThrow();
            await Task.Run(() => database.RunMaintenance(forceBackup: true)).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Runs an end-to-end check in a fresh temporary directory and returns true only when every
    /// step behaves as expected. Any unexpected exception counts as failure. The directory is
    /// removed in finally when it passes the path checks there.
    /// </summary>
    internal static bool RunSmokeTest()
    {
        // The N format gives 32 hex digits without hyphens, so each run gets its own directory and
        // the prefix check in the cleanup below matches it.
        string directory = Path.Combine(Path.GetTempPath(),
            $"ralredex-local-storage-test-{Guid.NewGuid():N}");
        try
        {
            var now = DateTimeOffset.UtcNow;
            const string password = "RalreDex-Local-Storage-Smoke-47!";
            var config = new AppConfig
            {
                LocalStorageEnabled = true,
                LocalStorageRetentionDays = 1,
                LocalStorageDailyArchive = true,
                LocalStoragePassword = password,
                OrganizationCode = "smoke-organization",
                UpdateServerUrl = "https://api.example.test/root",
                SiteUrl = "https://clinic.example.test/branch-a/"
            };
            // One variant changes the site path and the other the server URL. If either hash
            // equals the original, scope isolation is broken and the test fails before any file is
            // created.
            var scopeHash = LocalStorageDatabase.ComputeScopeHash(config);
            var otherSite = config.Clone(includeSecrets: true);
            otherSite.SiteUrl = "https://clinic.example.test/branch-b/";
            var otherServer = config.Clone(includeSecrets: true);
            otherServer.UpdateServerUrl = "https://sandbox-api.example.test/root";
            if (scopeHash.SequenceEqual(LocalStorageDatabase.ComputeScopeHash(otherSite)) ||
                scopeHash.SequenceEqual(LocalStorageDatabase.ComputeScopeHash(otherServer)))
            {
                return false;
            }

            // The self-test checks scope isolation, dedup across sources, retention, outbox
            // idempotence, delivery marking, and thread round-trip. It then scans every file,
            // including the backup, for plaintext, and finally checks that a wrong password is
            // rejected.
            using (var service = new LocalStorageService(directory))
            {
                // throwOnError makes a failed open surface as an exception, which the outer catch
                // turns into false.
                service.Configure(config, throwOnError: true);
                var siteAppointment = new Appointment
                {
                    FeedSource = "site",
                    Id = 42,
                    CreatedAt = now.ToString("O"),
                    PatientName = "Тестовый пациент",
                    Phone = "+7(900)555-01-01",
                    Comment = "unique-sensitive-tooth-message-4782"
                };
                // It was created three days ago and retention is one day, so its retain-until time
                // lies two days in the past. It is never enqueued, so no active outbox row can
                // keep it from the purge.
                var staleAppointment = new Appointment
                {
                    FeedSource = "platform",
                    Id = 43,
                    CreatedAt = now.AddDays(-3).ToString("O"),
                    PatientName = "Старая заявка",
                    Phone = "+70000000000",
                    Comment = "expired-sensitive-record"
                };
                // Its CreatedAt is one second later than the site record's. When both are queued
                // in the same second the outbox returns the site record first, while recent reads,
                // which sort newest first, put this one first.
                var platformAppointment = new Appointment
                {
                    FeedSource = "platform",
                    Id = 42,
                    CreatedAt = now.AddSeconds(1).ToString("O"),
                    PatientName = "Platform smoke patient",
                    Phone = "+7(900)555-02-02",
                    Comment = "unique-sensitive-platform-message-2167"
                };
                // The first store does not enqueue anything. The three-day-old record with one
                // day's retention is purged at once, leaving two appointments.
                var first = service.StoreAppointmentsAsync(
                    new[] { siteAppointment, platformAppointment, staleAppointment }).GetAwaiter().GetResult();
                // No outbox rows exist yet, so the pending list must be empty even though two
                // appointments were written.
                if (!first.Success || first.PendingNotifications.Count != 0)
                {
                    return false;
                }
                var second = service.StoreAppointmentsAsync(
                    new[] { siteAppointment, platformAppointment }, enqueueNotifications: true)
                    .GetAwaiter().GetResult();
                // Both appointments are now queued and the stale one is already gone, so exactly
                // two must be pending.
                if (!second.Success || second.PendingNotifications.Count != 2)
                {
                    return false;
                }
                // Resending already queued appointments must not add outbox rows.
                var duplicate = service.StoreAppointmentsAsync(
                    new[] { siteAppointment, platformAppointment }, enqueueNotifications: true)
                    .GetAwaiter().GetResult();
                if (!duplicate.Success || duplicate.PendingNotifications.Count != 2)
                {
                    return false;
                }

                var conversationId = Guid.NewGuid();
                var conversation = new LFluxConversation
                {
                    Id = conversationId,
                    Name = "Клиент из чата",
                    Contact = "+7(900)555-01-01",
                    Status = "open",
                    CreatedAt = now,
                    UpdatedAt = now,
                    LastMessageAt = now,
                    LastMessage = "unique-sensitive-chat-message-9104",
                    MessageCount = 1
                };
                // A new conversation has no sync row yet, so it must be reported as changed.
                var changedConversations = service.StoreLFluxConversationsAsync(new[] { conversation })
                    .GetAwaiter().GetResult();
                if (changedConversations.Count != 1)
                {
                    return false;
                }
                // The single message repeats the conversation summary text, so the later plaintext
                // scan covers both the conversation record and the message record.
                service.StoreLFluxThreadAsync(new LFluxConversationThread
                {
                    Conversation = conversation,
                    Messages =
                    [
                        new LFluxMessage
                        {
                            Id = 1,
                            Sender = "visitor",
                            Text = "unique-sensitive-chat-message-9104",
                            CreatedAt = now
                        }
                    ]
                }).GetAwaiter().GetResult();

                // Two records are expected: the site and the platform appointment with id 42, each
                // with its own phone and comment. This shows that decryption returns the right
                // payload for each lookup key.
                var appointments = service.GetRecentAppointmentsAsync(20).GetAwaiter().GetResult();
                if (appointments.Count != 2 ||
                    !appointments.Any(item => item.FeedSource == "site" && item.Id == 42 &&
                        item.Phone == "+7(900)555-01-01" &&
                        item.Comment == "unique-sensitive-tooth-message-4782") ||
                    !appointments.Any(item => item.FeedSource == "platform" && item.Id == 42 &&
                        item.Phone == "+7(900)555-02-02" &&
                        item.Comment == "unique-sensitive-platform-message-2167"))
                {
                    return false;
                }
                // Marks both as delivered. The outbox rows stay in place with a delivery time
                // rather than being deleted.
                if (!service.MarkAppointmentNotificationsDeliveredAsync(
                    new[] { siteAppointment, platformAppointment }).GetAwaiter().GetResult())
                {
                    return false;
                }
                // An empty batch writes nothing but still purges and reads the outbox, so here it
                // works as a plain pending check.
                var afterDelivery = service.StoreAppointmentsAsync(Array.Empty<Appointment>())
                    .GetAwaiter().GetResult();
                if (!afterDelivery.Success || afterDelivery.PendingNotifications.Count != 0)
                {
                    return false;
                }
                // Marking as delivered must hold across a resend, so no renotification follows.
                var afterRestart = service.StoreAppointmentsAsync(
                    new[] { siteAppointment, platformAppointment }, enqueueNotifications: true)
                    .GetAwaiter().GetResult();
                if (!afterRestart.Success || afterRestart.PendingNotifications.Count != 0)
                {
                    return false;
                }

                // Reads the thread back through the conversation record and its child message
                // rows, which checks that the parent keys link them.
                var thread = service.GetLFluxThreadAsync(conversationId).GetAwaiter().GetResult();
                if (thread?.Messages.Count != 1 ||
                    thread.Messages[0].Text != "unique-sensitive-chat-message-9104")
                {
                    return false;
                }
                // Forces a backup file so that the scan below also covers a snapshot, not just the
                // live database. The using block then disposes the service before any file is
                // read.
                service.ForceBackupForTestAsync().GetAwaiter().GetResult();
            }

            // Any plaintext fragment found in any file, WAL or backup counts as a failure.
            foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
            {
                // Each file is read whole and searched byte by byte for the UTF-8 form of every
                // sensitive value stored above.
                var bytes = File.ReadAllBytes(file);
                if (Contains(bytes, Encoding.UTF8.GetBytes("+7(900)555-01-01")) ||
                    Contains(bytes, Encoding.UTF8.GetBytes("unique-sensitive-tooth-message-4782")) ||
                    Contains(bytes, Encoding.UTF8.GetBytes("+7(900)555-02-02")) ||
                    Contains(bytes, Encoding.UTF8.GetBytes("unique-sensitive-platform-message-2167")) ||
                    Contains(bytes, Encoding.UTF8.GetBytes("unique-sensitive-chat-message-9104")))
                {
                    return false;
                }
            }

            try
            {
                using var service = new LocalStorageService(directory);
                // The second service opens the same directory with the same scope but a different
                // password. The scope check therefore passes, and the key unwrap is the step that
                // must fail.
                config.LocalStoragePassword = "Wrong-Local-Storage-Password-98!";
                service.Configure(config, throwOnError: true);
                return false;
            }
            catch (CryptographicException)
            {
                // Only a CryptographicException counts as success. Any other exception from
                // Configure falls to the outer catch and yields false.
                return true;
            }
        }
        catch
        {
            return false;
        }
        finally
        {
            try
            {
                // TrimEnd removes the trailing separator that GetTempPath returns, so the parent's
                // full name can be compared as a plain string.
                var info = new DirectoryInfo(directory);
                // Only a directory created by this test directly under the temp path is deleted,
                // so a bad path cannot remove anything else.
                if (info.Exists && info.Parent is not null && string.Equals(info.Parent.FullName,
                        Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar),
                        StringComparison.OrdinalIgnoreCase) &&
                    info.Name.StartsWith("ralredex-local-storage-test-", StringComparison.Ordinal))
                {
                    info.Delete(recursive: true);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Plain sliding comparison. For a 10-byte haystack and a 4-byte needle it tests the 7 offsets
    /// 0 through 6.
    /// </summary>
    private static bool Contains(byte[] haystack, byte[] needle)
    {
        // An empty needle or one longer than the haystack counts as not found.
        if (needle.Length == 0 || haystack.Length < needle.Length)
        {
            return false;
        }
        for (var index = 0; index <= haystack.Length - needle.Length; index++)
        {
            if (haystack.AsSpan(index, needle.Length).SequenceEqual(needle))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Queues at most one maintenance pass on the thread pool and returns at once. Callers hold the
    /// gate when they call it and the queued task then waits for that gate, so maintenance runs
    /// after the current operation and never alongside another one.
    /// </summary>
    private void ScheduleMaintenance()
    {
        // The CompareExchange allows at most one background maintenance task to be queued at once.
        // Later requests return until the flag is cleared in finally.
        if (!_enabled || _disposed ||
            Interlocked.CompareExchange(ref _maintenanceScheduled, 1, 0) != 0)
        {
            return;
        }
        // The task is not awaited. Its failures are handled inside it, through the logging in
        // TryRunMaintenance and the catch below.
        _ = Task.Run(async () =>
        {
            try
            {
                await _gate.WaitAsync().ConfigureAwait(false);
                try
                {
                    // The database is re-read under the gate, because Configure or Dispose may
                    // have replaced it after the task was queued.
                    if (!_disposed && _database is not null)
                    {
                        TryRunMaintenance(_database, forceBackup: false);
                    }
                }
                finally
                {
                    _gate.Release();
                }
            }
            catch (ObjectDisposedException)
            {
                // Фоновое обслуживание могло запуститься во время завершения приложения.
            }
            finally
            {
                // The flag is cleared in every outcome, so a failed or skipped pass does not block
                // later scheduling.
                Interlocked.Exchange(ref _maintenanceScheduled, 0);
            }
        });
    }

    /// <summary>
    /// No caller awaits the background task, so maintenance failures are logged and swallowed here.
    /// </summary>
    private static void TryRunMaintenance(LocalStorageDatabase database, bool forceBackup)
    {
        try
        {
            database.RunMaintenance(forceBackup);
        }
        catch (Exception ex)
        {
            UpdateCheckLog.Write("local-storage-maintenance-error code=" + UpdateCheckLog.ErrorCode(ex));
        }
    }

    /// <summary>
    /// Every database path goes through this. It throws when Configure has not opened a database,
    /// and the public methods log that like any other error.
    /// </summary>
    private LocalStorageDatabase DatabaseOrThrow()
    {
        return _database ?? throw new InvalidOperationException("Локальное хранилище не готово.");
    }

    /// <summary>
    /// Waits for any running operation or maintenance pass to release the gate before the database
    /// keys are wiped, so no Task.Run body still uses the database while it is disposed. A
    /// maintenance task that gets the gate later sees _disposed and skips its work.
    /// </summary>
    public void Dispose()
    {
        // A second Dispose returns without touching the gate.
        if (_disposed)
        {
            return;
        }
        _gate.Wait();
        try
        {
            _database?.Dispose();
            _database = null;
            _enabled = false;
            _disposed = true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Owns one SQLite file and its keys for a single scope. Every method opens its own short-lived
    /// connection and the class has no locking of its own, so the outer service serializes access
    /// through its gate. Records of all three kinds share one table and are found by HMAC lookup
    /// keys and sealed with AES-GCM.
    /// </summary>
    private sealed class LocalStorageDatabase : IDisposable
    {
        /// <summary>
        /// Fixed domain-separation labels. Two of them derive the encryption and index subkeys from
        /// the data key, and the third goes into the key-wrap associated data. Changing any of them
        /// makes existing databases unreadable.
        /// </summary>
        private static readonly byte[] KeyWrapLabel =
            Encoding.UTF8.GetBytes("RalreDex.LocalStorage/key-wrap/v1");
        private static readonly byte[] EncryptionLabel =
            Encoding.UTF8.GetBytes("RalreDex.LocalStorage/encryption/v1");
        private static readonly byte[] IndexLabel =
            Encoding.UTF8.GetBytes("RalreDex.LocalStorage/index/v1");

        /// <summary>
        /// Both versions are written into local_meta when a file is first opened.
        /// </summary>
        private const int SchemaVersion = 1;
        private const int CryptoVersion = 1;
        /// <summary>
        /// Used only when a new key slot is created. Existing slots keep the count stored with
        /// them.
        /// </summary>
        private const int KdfIterations = 600_000;
        /// <summary>
        /// Kind numbers are stored in the kind column and bound into each record's associated data.
        /// The schema's CHECK accepts exactly 1, 2 and 3.
        /// </summary>
        private const int AppointmentKind = 1;
        private const int ConversationKind = 2;
        private const int MessageKind = 3;
        /// <summary>
        /// Stored with each record and bound into its associated data next to the kind.
        /// </summary>
        private const int PayloadVersion = 1;

        private readonly string _databasePath;
        private readonly string _backupRoot;
        /// <summary>
        /// A private copy of the scope hash. It is used in the associated data of the records and
        /// of the key slot, and it is wiped on Dispose.
        /// </summary>
        private readonly byte[] _scopeHash;
        /// <summary>
        /// A 32-byte AES-256-GCM key for record payloads. It is derived once in the constructor and
        /// wiped on Dispose.
        /// </summary>
        private readonly byte[] _encryptionKey;
        /// <summary>
        /// A 32-byte HMAC key for lookup keys and payload hashes, wiped on Dispose.
        /// </summary>
        private readonly byte[] _indexKey;
        private readonly int _retentionDays;
        private readonly bool _dailyArchive;
        private bool _disposed;
        /// <summary>
        /// Starts at MinValue, so the first RunMaintenance on a new instance always runs. It
        /// belongs to this instance only, so every Configure starts the hourly window afresh.
        /// </summary>
        private DateTimeOffset _lastMaintenanceUtc = DateTimeOffset.MinValue;

        /// <summary>
        /// Opens or creates the database file, its schema and its key slot, then keeps only the two
        /// derived subkeys. The unwrapped data key is wiped before the constructor returns, whether
        /// it succeeds or throws.
        /// </summary>
        public LocalStorageDatabase(
            string rootDirectory,
            byte[] scopeHash,
            string password,
            int retentionDays,
            bool dailyArchive)
        {
            // The root is resolved to an absolute path and created if missing. The database file
            // and the Backups folder both sit directly under it.
            RootDirectory = Path.GetFullPath(rootDirectory);
            Directory.CreateDirectory(RootDirectory);
            _databasePath = Path.Combine(RootDirectory, "ralredex-local.db");
            _backupRoot = Path.Combine(RootDirectory, "Backups");
            // Copied so that wiping it on Dispose does not clear the caller's array.
            _scopeHash = scopeHash.ToArray();
            // Retention is clamped to 1..3650 days. A configured 0 or a negative value still keeps
            // records for one day.
            _retentionDays = Math.Clamp(retentionDays, 1, 3650);
            _dailyArchive = dailyArchive;

            // Declared outside the try so the finally can wipe the unwrapped key even when subkey
            // derivation fails after it was returned.
            byte[]? dataKey = null;
            try
            {
                using var connection = OpenConnection();
                CreateSchema(connection);
                dataKey = LoadOrCreateDataKey(connection, password);
                // The encryption and index keys come from separate HMAC labels, so the lookup keys
                // and payload hashes never reuse the AES key.
                _encryptionKey = DeriveSubkey(dataKey, EncryptionLabel);
                _indexKey = DeriveSubkey(dataKey, IndexLabel);
            }
            finally
            {
                if (dataKey is not null)
                {
                    CryptographicOperations.ZeroMemory(dataKey);
                }
            }
        }

        public string RootDirectory { get; }

        /// <summary>
        /// Builds a scope string from the configuration, taking the first branch that applies, and
        /// hashes it with SHA-256 into 32 bytes. The organization branch wins even when a site URL
        /// is also set.
        /// </summary>
        public static byte[] ComputeScopeHash(AppConfig config)
        {
            // The scope combines the server, organization and site. The same organization against
            // a different server or site path gets a different hash, and with it a different
            // directory and database; the self-test checks both cases.
            var server = NormalizeScopeUri(config.UpdateServerUrl);
            var site = NormalizeScopeUri(config.SiteUrl);
            string scope;
            if (!string.IsNullOrWhiteSpace(config.OrganizationCode))
            {
                // The organization code is trimmed and lower-cased, so " Smoke " and "smoke" give
                // the same scope. Server and site appear in normalized form, or as "none" when
                // absent.
                scope = $"platform:{server}|organization:{config.OrganizationCode.Trim().ToLowerInvariant()}|site:{site}";
            }
            else if (Uri.TryCreate(config.SiteUrl, UriKind.Absolute, out var siteUri) &&
                !string.IsNullOrWhiteSpace(siteUri.Host))
            {
                // Without an organization code, only the normalized site URL defines the scope.
                // The server URL plays no part in this branch.
                scope = "site:" + NormalizeScopeUri(siteUri.ToString());
            }
            else if (!string.IsNullOrWhiteSpace(config.DeviceId))
            {
                // Device-bound scope, used only when there is neither an organization code nor a
                // site URL with a host. The server part may be "none".
                scope = "platform:" + server + "|device:" + config.DeviceId.Trim().ToLowerInvariant();
            }
            else
            {
                // With no organization, site or device id, every such configuration shares the
                // single "standalone" database.
                scope = "standalone";
            }
            return SHA256.HashData(Encoding.UTF8.GetBytes(scope));
        }

        /// <summary>
        /// Reduces an absolute URL to scheme, lower-cased host, non-default port and path, dropping
        /// query, fragment, the default port and the trailing slash. For example, an https URL that
        /// names port 443, has the path /branch-a/ and carries a query string gives the same text
        /// as one with the path /branch-a, no port and no query.
        /// </summary>
        private static string NormalizeScopeUri(string? value)
        {
            if (!Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var uri) ||
                string.IsNullOrWhiteSpace(uri.Host))
            {
                // Missing, relative or hostless URLs all map to "none", so they share one scope
                // value.
                return "none";
            }
            // IdnHost gives the ASCII form of an internationalized host, so a Unicode spelling and
            // a punycode spelling of one host give the same scope.
            var builder = new UriBuilder(uri.Scheme.ToLowerInvariant(), uri.IdnHost.ToLowerInvariant())
            {
                Port = uri.IsDefaultPort ? -1 : uri.Port,
                Path = string.IsNullOrWhiteSpace(uri.AbsolutePath) ? "/" :
                    uri.AbsolutePath.TrimEnd('/') + "/",
                Query = string.Empty,
                Fragment = string.Empty
            };
            // The path keeps its case, so paths that differ only in case give different scopes.
            return builder.Uri.GetComponents(
                UriComponents.Scheme | UriComponents.Host | UriComponents.Port | UriComponents.Path,
                UriFormat.UriEscaped).TrimEnd('/');
        }

        /// <summary>
        /// Turns each appointment into a record keyed by source and id, with its activity taken
        /// from CreatedAt and its retention counted from that activity, and writes them all in one
        /// batch.
        /// </summary>
        public void UpsertAppointments(IReadOnlyList<Appointment> appointments, bool enqueueNotifications)
        {
            var records = appointments
                .Select(appointment => new StorageRecord(
                    AppointmentKind,
                    AppointmentCanonicalKey(appointment),
                    null,
                    ParseTimestamp(appointment.CreatedAt),
                    RetainUntil(ParseTimestamp(appointment.CreatedAt)),
                    appointment))
                .ToArray();
            WriteRecords(records, enqueueNotifications);
        }

        /// <summary>
        /// Reads outbox entries that are neither delivered nor quarantined, joined to their records
        /// with the oldest queued first, and decrypts them. A row that fails authentication or JSON
        /// parsing is logged, left out of the result and counted toward quarantine, so one bad row
        /// does not block the others.
        /// </summary>
        public IReadOnlyList<Appointment> ReadPendingAppointmentNotifications(int limit)
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT records.lookup_key,
                       records.parent_key,
                       records.activity_utc,
                       records.payload_version,
                       records.nonce,
                       records.ciphertext,
                       records.tag
                FROM appointment_notification_outbox AS outbox
                INNER JOIN local_records AS records ON records.lookup_key = outbox.lookup_key
                WHERE records.kind = $kind
                  AND outbox.delivered_utc IS NULL
                  AND outbox.quarantined_utc IS NULL
                ORDER BY outbox.queued_utc, records.activity_utc
                LIMIT $limit
                """;
            command.Parameters.AddWithValue("$kind", AppointmentKind);
            // The limit is clamped to 1..5000. A caller passing 0 or a negative value still gets
            // at most one row rather than an error.
            command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 5000));
            using var reader = command.ExecuteReader();
            var items = new List<Appointment>();
            var quarantine = new List<byte[]>();
            while (reader.Read())
            {
                try
                {
                    var appointment = DecryptRecord<Appointment>(
                        AppointmentKind,
                        (byte[])reader[0],
                        reader.IsDBNull(1) ? null : (byte[])reader[1],
                        reader.GetInt64(2),
                        reader.GetInt32(3),
                        (byte[])reader[4],
                        (byte[])reader[5],
                        (byte[])reader[6]);
                    // A payload that deserializes to null is skipped without counting toward
                    // quarantine.
                    if (appointment is not null)
                    {
                        items.Add(appointment);
                    }
                }
                catch (Exception ex) when (ex is CryptographicException or JsonException)
                {
                    UpdateCheckLog.Write("local-storage-record-error kind=appointment-pending code=" +
                        UpdateCheckLog.ErrorCode(ex));
                    // The key bytes are copied because the array belongs to the current reader
                    // row.
                    quarantine.Add(((byte[])reader[0]).ToArray());
                }
            }
            // The reader must be closed before the UPDATEs run on the same connection. That is why
            // the failing keys are first copied into a list.
            reader.Close();
            // No transaction is open on this connection, so each update commits on its own.
            foreach (var key in quarantine)
            {
                using var update = connection.CreateCommand();
                // Each failed decrypt increments error_count. On the third failure (error_count +
                // 1 >= 3) the row is quarantined, which drops it from the pending query and lets
                // retention purge the record.
                update.CommandText = """
                    UPDATE appointment_notification_outbox
                    SET error_count = error_count + 1,
                        quarantined_utc = CASE WHEN error_count + 1 >= 3 THEN $now ELSE quarantined_utc END
                    WHERE lookup_key = $lookup
                    """;
                update.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                update.Parameters.AddWithValue("$lookup", key);
                update.ExecuteNonQuery();
            }
            return items;
        }

        /// <summary>
        /// Only FeedSource and Id of each appointment matter here. The lookup key is recomputed
        /// from them, so a copy with different other fields still marks the right row.
        /// </summary>
        public void MarkAppointmentNotificationsDelivered(IReadOnlyList<Appointment> appointments)
        {
            using var connection = OpenConnection();
            // All marks share one transaction, so an error on any appointment leaves every row in
            // the list unmarked.
            using var transaction = connection.BeginTransaction();
            foreach (var appointment in appointments)
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                // The delivered_utc IS NULL condition keeps the first delivery time when an
                // appointment is marked a second time.
                command.CommandText = """
                    UPDATE appointment_notification_outbox
                    SET delivered_utc = $delivered
                    WHERE lookup_key = $lookup AND delivered_utc IS NULL
                    """;
                command.Parameters.AddWithValue("$lookup", LookupKey(AppointmentCanonicalKey(appointment)));
                command.Parameters.AddWithValue("$delivered", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                command.ExecuteNonQuery();
            }
            transaction.Commit();
        }

        /// <summary>
        /// Writes the conversation records, then compares each conversation against its
        /// lflux_thread_sync row in a second pass on a new connection. The comparison reads only
        /// the sync table, so having just overwritten the conversation record does not change which
        /// conversations are returned.
        /// </summary>
        public IReadOnlyList<LFluxConversation> UpsertConversations(IReadOnlyList<LFluxConversation> conversations)
        {
            // Activity is the last message time, or the update time when no message time is set,
            // and the current time when both are unset. Retention is counted from that activity.
            var records = conversations
                .Select(conversation => new StorageRecord(
                    ConversationKind,
                    ConversationCanonicalKey(conversation.Id),
                    null,
                    ToUnix(conversation.LastMessageAt == default ? conversation.UpdatedAt : conversation.LastMessageAt),
                    RetainUntil(ToUnix(conversation.LastMessageAt == default ? conversation.UpdatedAt : conversation.LastMessageAt)),
                    conversation))
                .ToArray();
            WriteRecords(records, enqueueAppointmentNotifications: false);
            using var connection = OpenConnection();
            var changed = new List<LFluxConversation>();
            for (var index = 0; index < conversations.Count; index++)
            {
                var conversation = conversations[index];
                var lookup = LookupKey(ConversationCanonicalKey(conversation.Id));
                using var command = connection.CreateCommand();
                // Example: a sync row holding 4 messages and the same activity, compared with an
                // incoming MessageCount of 5, marks the conversation as changed.
                command.CommandText = "SELECT synced_message_count, synced_activity_utc FROM lflux_thread_sync WHERE parent_key = $parent";
                command.Parameters.AddWithValue("$parent", lookup);
                using var reader = command.ExecuteReader();
                // A conversation counts as changed when no thread has been synced yet, or when its
                // message count or last activity differs from the last sync. Only these are
                // returned, so that their threads get fetched.
                if (!reader.Read() || reader.GetInt32(0) != conversation.MessageCount ||
                    reader.GetInt64(1) != ToUnix(conversation.LastMessageAt == default ? conversation.UpdatedAt : conversation.LastMessageAt))
                {
                    changed.Add(conversation);
                }
            }
            return changed;
        }

        /// <summary>
        /// Merges the thread's conversation with the stored one, folds the newest message into its
        /// summary, writes the conversation and every message as one batch, then records the sync
        /// point that UpsertConversations compares against.
        /// </summary>
        public void UpsertThread(LFluxConversationThread thread)
        {
            // The stored conversation is merged first, so fields missing from the thread's copy
            // keep their earlier values.
            var stored = ReadByCanonicalKey<LFluxConversation>(ConversationKind, ConversationCanonicalKey(thread.Conversation.Id));
            // ReadByCanonicalKey throws when the stored conversation fails authentication or
            // parsing, so a damaged conversation record stops the whole thread write.
            var conversation = MergeConversation(stored, thread.Conversation);
            // With no messages, the summary fields and the count come only from the merge.
            if (thread.Messages.Count > 0)
            {
                // The newest message is chosen by highest id. It replaces the summary only if it
                // is later than the stored LastMessageAt, so an older partial page cannot roll the
                // preview back.
                var lastMessage = thread.Messages.MaxBy(message => message.Id)!;
                // The count never decreases when a thread page holds fewer messages than the
                // server count.
                conversation.MessageCount = Math.Max(conversation.MessageCount, thread.Messages.Count);
                // Example: a stored LastMessageAt of 10:05 and a newest-by-id message created at
                // 10:00 leave the stored preview and sender as they are.
                if (conversation.LastMessageAt == default || lastMessage.CreatedAt > conversation.LastMessageAt)
                {
                    conversation.LastMessageAt = lastMessage.CreatedAt;
                    conversation.LastMessage = lastMessage.Text;
                    conversation.LastSender = lastMessage.Sender;
                }
            }
            // The parent timestamp is taken after the merge, so it reflects the newest message
            // whenever that message replaced the summary.
            var parentTimestamp = conversation.LastMessageAt == default ? conversation.UpdatedAt : conversation.LastMessageAt;
            var parentCanonical = ConversationCanonicalKey(conversation.Id);
            var records = new List<StorageRecord>
            {
                new(
                    ConversationKind,
                    parentCanonical,
                    null,
                    ToUnix(parentTimestamp),
                    RetainUntil(ToUnix(parentTimestamp)),
                    conversation)
            };
            // Each message becomes a child record whose parent is the conversation's canonical
            // key. Its own key includes the conversation id, so message ids only have to be unique
            // within one conversation.
            records.AddRange(thread.Messages.Select(message => new StorageRecord(
                MessageKind,
                MessageCanonicalKey(conversation.Id, message.Id),
                parentCanonical,
                ToUnix(message.CreatedAt),
                RetainUntil(ToUnix(message.CreatedAt)),
                message)));
            // The conversation record is first in the batch. WriteRecords commits before the sync
            // insert below, so the foreign key from lflux_thread_sync to local_records finds the
            // parent row.
            WriteRecords(records, enqueueAppointmentNotifications: false);
            var parentKey = LookupKey(parentCanonical);
            using var connection = OpenConnection();
            using var syncCommand = connection.CreateCommand();
            // The sync row is upserted by the conversation's lookup key, outside the record
            // transaction.
            syncCommand.CommandText = """
                INSERT INTO lflux_thread_sync
                    (parent_key, synced_message_count, synced_activity_utc, synced_utc)
                VALUES
                    ($parent, $count, $activity, $synced)
                ON CONFLICT(parent_key) DO UPDATE SET
                    synced_message_count = excluded.synced_message_count,
                    synced_activity_utc = excluded.synced_activity_utc,
                    synced_utc = excluded.synced_utc
                """;
            syncCommand.Parameters.AddWithValue("$parent", parentKey);
            // The sync row records the same count and activity that UpsertConversations compares
            // against, so an unchanged conversation is not reported again.
            syncCommand.Parameters.AddWithValue("$count", Math.Max(conversation.MessageCount, thread.Messages.Count));
            syncCommand.Parameters.AddWithValue("$activity", ToUnix(parentTimestamp));
            syncCommand.Parameters.AddWithValue("$synced", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            syncCommand.ExecuteNonQuery();
        }

        public IReadOnlyList<Appointment> ReadRecentAppointments(int limit)
        {
            return ReadRecent<Appointment>(AppointmentKind, limit);
        }

        public IReadOnlyList<LFluxConversation> ReadRecentConversations(int limit)
        {
            return ReadRecent<LFluxConversation>(ConversationKind, limit);
        }

        /// <summary>
        /// Returns null when the conversation record is absent. Otherwise it returns the
        /// conversation together with every child message that decrypts.
        /// </summary>
        public LFluxConversationThread? ReadThread(Guid conversationId)
        {
            var conversation = ReadByCanonicalKey<LFluxConversation>(
                ConversationKind,
                ConversationCanonicalKey(conversationId));
            if (conversation is null)
            {
                return null;
            }
            var parent = LookupKey(ConversationCanonicalKey(conversationId));
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            // Messages are selected by kind and parent key, which the parent index serves. The id
            // sort below replaces this SQL order in the result.
            command.CommandText = """
                SELECT lookup_key, parent_key, activity_utc, payload_version, nonce, ciphertext, tag
                FROM local_records
                WHERE kind = $kind AND parent_key = $parent
                ORDER BY activity_utc, saved_utc
                """;
            command.Parameters.AddWithValue("$kind", MessageKind);
            command.Parameters.AddWithValue("$parent", parent);
            using var reader = command.ExecuteReader();
            var messages = new List<LFluxMessage>();
            while (reader.Read())
            {
                try
                {
                    var message = DecryptRecord<LFluxMessage>(
                        MessageKind,
                        (byte[])reader[0],
                        reader.IsDBNull(1) ? null : (byte[])reader[1],
                        reader.GetInt64(2),
                        reader.GetInt32(3),
                        (byte[])reader[4],
                        (byte[])reader[5],
                        (byte[])reader[6]);
                    if (message is not null)
                    {
                        messages.Add(message);
                    }
                }
                catch (Exception ex) when (ex is CryptographicException or JsonException)
                {
                    UpdateCheckLog.Write("local-storage-record-error kind=lflux-message code=" +
                        UpdateCheckLog.ErrorCode(ex));
                }
            }
            // Messages are ordered by id, the same key UpsertThread uses to pick the newest one.
            return new LFluxConversationThread
            {
                Conversation = conversation,
                Messages = messages.OrderBy(message => message.Id).ToList()
            };
        }

        /// <summary>
        /// Runs the retention and backup steps in a fixed order for the background task and the
        /// test hook. A step that throws stops every step after it.
        /// </summary>
        public void RunMaintenance(bool forceBackup)
        {
            var now = DateTimeOffset.UtcNow;
            // Maintenance runs at most once per hour per database instance unless a backup is
            // forced. The timestamp is updated only after every step succeeds, so a failure lets
            // the next call retry.
            if (!forceBackup && now - _lastMaintenanceUtc < TimeSpan.FromHours(1))
            {
                return;
            }
            // Live rows are purged first, so a backup taken at the end of this pass already lacks
            // them.
            PurgeExpiredRecords();
            // Backups are pruned before a new one is taken, so records that have just expired are
            // not carried into older copies.
            PurgeExpiredRecordsFromBackups();
            CleanupExpiredBackups();
            // With daily archives off no backup is created, but existing backups are still purged
            // and expired backup folders are still deleted.
            if (_dailyArchive)
            {
                CreateBackupIfDue(forceBackup);
            }
            _lastMaintenanceUtc = now;
        }

        /// <summary>
        /// Deletes expired records from the live file. It runs after each record store as well as
        /// in maintenance, so retention does not wait for the hourly pass. Example: with one day of
        /// retention, a record with three-day-old activity has a retain-until time two days ago and
        /// is deleted unless an active outbox entry holds it.
        /// </summary>
        public void PurgeExpiredRecords()
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            // Expired rows stay while they still have an outbox entry that is neither delivered
            // nor quarantined, so a pending notification is never lost to retention. Deleting a
            // row cascades to its outbox and thread-sync rows through the foreign keys, which
            // OpenConnection turns on.
            command.CommandText = """
                DELETE FROM local_records
                WHERE retain_until_utc IS NOT NULL
                  AND retain_until_utc <= $now
                  AND NOT EXISTS (
                      SELECT 1
                      FROM appointment_notification_outbox AS outbox
                      WHERE outbox.lookup_key = local_records.lookup_key
                        AND outbox.delivered_utc IS NULL
                        AND outbox.quarantined_utc IS NULL
                  )
                """;
            command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Encrypts and upserts every record in one transaction and returns, for each input index,
        /// whether a new row was inserted. A rewrite of an existing key leaves its entry false even
        /// when the row was updated. An empty list returns at once without opening a connection.
        /// </summary>
        private bool[] WriteRecords(IReadOnlyList<StorageRecord> records, bool enqueueAppointmentNotifications)
        {
            var changed = new bool[records.Count];
            if (records.Count == 0)
            {
                return changed;
            }
            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();
            // One AesGcm instance with a 16-byte tag serves the whole batch, and only the nonce
            // changes from record to record.
            using var aes = new AesGcm(_encryptionKey, 16);
            for (var index = 0; index < records.Count; index++)
            {
                var record = records[index];
                // Lookup keys are HMACs of the canonical key, so the same canonical key always
                // lands on the same 32-byte primary key under this data key.
                var lookup = LookupKey(record.CanonicalKey);
                byte[]? parent = record.ParentCanonicalKey is null
                    ? null
                    : LookupKey(record.ParentCanonicalKey);
                // The payload is serialized by its runtime type, so the stored JSON carries the
                // properties of the concrete object passed in.
                byte[] plain = JsonSerializer.SerializeToUtf8Bytes(record.Payload, record.Payload.GetType(), JsonOptions);
                // The hash is an HMAC over the plaintext under the index key, so equal payloads
                // can be detected without keeping a plain digest that could confirm guessed
                // content.
                var payloadHash = HMACSHA256.HashData(_indexKey, plain);
                // A fresh 12-byte nonce is drawn on every write, including rewrites of an existing
                // key, so a nonce is never reused under the same encryption key.
                var nonce = RandomNumberGenerator.GetBytes(12);
                // GCM adds no padding, so the ciphertext is as long as the plaintext and the
                // 16-byte tag is kept in its own column.
                var cipher = new byte[plain.Length];
                var tag = new byte[16];
                // The metadata columns are bound into the AEAD associated data. Moving a
                // ciphertext to another lookup key, parent, kind, activity time or scope makes
                // Decrypt throw CryptographicException instead of returning the wrong payload.
                var aad = BuildRecordAad(record.Kind, lookup, parent, record.ActivityUtc, PayloadVersion);
                try
                {
                    aes.Encrypt(nonce, plain, cipher, tag, aad);
                    using var insert = connection.CreateCommand();
                    insert.Transaction = transaction;
                    insert.CommandText = """
                        INSERT OR IGNORE INTO local_records
                            (lookup_key, kind, parent_key, activity_utc, retain_until_utc, payload_version, nonce, ciphertext, tag, payload_hash, saved_utc)
                        VALUES
                            ($lookup, $kind, $parent, $activity, $retain, $version, $nonce, $ciphertext, $tag, $hash, $saved)
                        """;
                    AddRecordParameters(insert, lookup, record, parent, nonce, cipher, tag, payloadHash);
                    // INSERT OR IGNORE affects one row only for a new lookup key. A zero count
                    // means the key already exists and falls through to the conditional update.
                    changed[index] = insert.ExecuteNonQuery() == 1;
                    if (!changed[index])
                    {
                        using var update = connection.CreateCommand();
                        update.Transaction = transaction;
                        // The WHERE clause skips the rewrite when payload, activity and retention
                        // are all unchanged. Resending identical data therefore keeps the old
                        // nonce, ciphertext and saved_utc, and the fresh encryption is discarded.
                        // COALESCE maps a null retention to -1, so null compared with null counts
                        // as equal.
                        update.CommandText = """
                            UPDATE local_records
                            SET activity_utc = $activity,
                                retain_until_utc = $retain,
                                payload_version = $version,
                                nonce = $nonce,
                                ciphertext = $ciphertext,
                                tag = $tag,
                                payload_hash = $hash,
                                saved_utc = $saved
                            WHERE lookup_key = $lookup
                              AND (payload_hash <> $hash
                                   OR activity_utc <> $activity
                                   OR COALESCE(retain_until_utc, -1) <> COALESCE($retain, -1))
                            """;
                        AddRecordParameters(update, lookup, record, parent, nonce, cipher, tag, payloadHash);
                        update.ExecuteNonQuery();
                    }
                    // Outbox rows are added with INSERT OR IGNORE. An appointment that is already
                    // queued, delivered or quarantined keeps its state, so a resend after delivery
                    // is not notified twice.
                    if (enqueueAppointmentNotifications && record.Kind == AppointmentKind)
                    {
                        using var outbox = connection.CreateCommand();
                        outbox.Transaction = transaction;
                        outbox.CommandText = """
                            INSERT OR IGNORE INTO appointment_notification_outbox
                                (lookup_key, queued_utc, delivered_utc)
                            VALUES
                                ($lookup, $queued, NULL)
                            """;
                        outbox.Parameters.AddWithValue("$lookup", lookup);
                        outbox.Parameters.AddWithValue("$queued", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                        outbox.ExecuteNonQuery();
                    }
                }
                finally
                {
                    // The plaintext and AAD buffers are wiped even when encryption or SQL throws.
                    // The transaction is then disposed uncommitted, so none of the batch is
                    // written.
                    CryptographicOperations.ZeroMemory(plain);
                    CryptographicOperations.ZeroMemory(aad);
                }
            }
            transaction.Commit();
            return changed;
        }

        /// <summary>
        /// Binds one parameter set that serves both the insert and the update. A null parent or a
        /// null retention is bound as DBNull, and $saved takes the current Unix time at bind time.
        /// </summary>
        private static void AddRecordParameters(
            SqliteCommand command,
            byte[] lookupKey,
            StorageRecord record,
            byte[]? parentKey,
            byte[] nonce,
            byte[] cipher,
            byte[] tag,
            byte[] payloadHash)
        {
            command.Parameters.AddWithValue("$lookup", lookupKey);
            command.Parameters.AddWithValue("$kind", record.Kind);
            command.Parameters.AddWithValue("$parent", parentKey is null ? DBNull.Value : parentKey);
            command.Parameters.AddWithValue("$activity", record.ActivityUtc);
            command.Parameters.AddWithValue("$retain", record.RetainUntilUtc.HasValue
                ? record.RetainUntilUtc.Value : DBNull.Value);
            command.Parameters.AddWithValue("$version", PayloadVersion);
            command.Parameters.AddWithValue("$nonce", nonce);
            command.Parameters.AddWithValue("$ciphertext", cipher);
            command.Parameters.AddWithValue("$tag", tag);
            command.Parameters.AddWithValue("$hash", payloadHash);
            command.Parameters.AddWithValue("$saved", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        }

        /// <summary>
        /// Shared reader for recent appointments and conversations. It sorts by newest activity,
        /// then newest save, and applies the limit, clamped to 1..5000, before decryption. Rows
        /// that fail authentication or parsing are logged with their kind number and skipped.
        /// </summary>
        private IReadOnlyList<T> ReadRecent<T>(int kind, int limit)
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT lookup_key, parent_key, activity_utc, payload_version, nonce, ciphertext, tag
                FROM local_records
                WHERE kind = $kind
                ORDER BY activity_utc DESC, saved_utc DESC
                LIMIT $limit
                """;
            command.Parameters.AddWithValue("$kind", kind);
            command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 5000));
            using var reader = command.ExecuteReader();
            var items = new List<T>();
            while (reader.Read())
            {
                try
                {
                    var item = DecryptRecord<T>(
                        kind,
                        (byte[])reader[0],
                        reader.IsDBNull(1) ? null : (byte[])reader[1],
                        reader.GetInt64(2),
                        reader.GetInt32(3),
                        (byte[])reader[4],
                        (byte[])reader[5],
                        (byte[])reader[6]);
                    if (item is not null)
                    {
                        items.Add(item);
                    }
                }
                catch (Exception ex) when (ex is CryptographicException or JsonException)
                {
                    UpdateCheckLog.Write($"local-storage-record-error kind={kind} code=" +
                        UpdateCheckLog.ErrorCode(ex));
                }
            }
            return items;
        }

        /// <summary>
        /// Returns the one record with this canonical key and kind, or default when there is none.
        /// The computed lookup key goes straight into the associated data, since the WHERE clause
        /// makes it equal to the row's key.
        /// </summary>
        private T? ReadByCanonicalKey<T>(int kind, string canonicalKey)
        {
            var key = LookupKey(canonicalKey);
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT parent_key, activity_utc, payload_version, nonce, ciphertext, tag
                FROM local_records WHERE lookup_key = $lookup AND kind = $kind
                """;
            command.Parameters.AddWithValue("$lookup", key);
            command.Parameters.AddWithValue("$kind", kind);
            using var reader = command.ExecuteReader();
            // A tampered or undecryptable record throws to the caller here. Unlike list reads, it
            // is not skipped.
            return reader.Read()
                ? DecryptRecord<T>(
                    kind,
                    key,
                    reader.IsDBNull(0) ? null : (byte[])reader[0],
                    reader.GetInt64(1),
                    reader.GetInt32(2),
                    (byte[])reader[3],
                    (byte[])reader[4],
                    (byte[])reader[5])
                : default;
        }

        /// <summary>
        /// Rebuilds the associated data from the row's columns plus the scope hash and decrypts
        /// into a buffer that is wiped afterwards. The returned object holds its own copies of the
        /// values. Authentication failures surface as CryptographicException.
        /// </summary>
        private T? DecryptRecord<T>(
            int kind,
            byte[] lookupKey,
            byte[]? parentKey,
            long activityUtc,
            int payloadVersion,
            byte[] nonce,
            byte[] cipher,
            byte[] tag)
        {
            var plain = new byte[cipher.Length];
            var aad = BuildRecordAad(kind, lookupKey, parentKey, activityUtc, payloadVersion);
            try
            {
                // A new AesGcm instance is made for each record from the current encryption key.
                using var aes = new AesGcm(_encryptionKey, 16);
                aes.Decrypt(nonce, cipher, tag, plain, aad);
                // Json errors and authentication failures both reach the callers, which log them
                // and skip the record instead of failing the whole read.
                return JsonSerializer.Deserialize<T>(plain, JsonOptions);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(plain);
                CryptographicOperations.ZeroMemory(aad);
            }
        }

        /// <summary>
        /// Returns the raw 32-byte data key. It either unwraps the active slot with the password
        /// or, on first use, creates both the key and the slot. The caller owns the returned array
        /// and has to wipe it.
        /// </summary>
        private byte[] LoadOrCreateDataKey(SqliteConnection connection, string password)
        {
            // The first open stamps the scope hash and versions. A later open with a different
            // scope throws before any key is derived. FixedTimeEquals keeps the comparison time
            // independent of where the hashes differ.
            var storedScope = ReadMeta(connection, "scope_hash");
            if (storedScope is null)
            {
                // On a fresh file the scope hash and versions are written before the key slot is
                // created, so the file is bound to this scope from its first open.
                WriteMeta(connection, "scope_hash", _scopeHash);
                WriteMeta(connection, "schema_version", BitConverter.GetBytes(SchemaVersion));
                WriteMeta(connection, "crypto_version", BitConverter.GetBytes(CryptoVersion));
            }
            else if (!CryptographicOperations.FixedTimeEquals(storedScope, _scopeHash))
            {
                throw new CryptographicException("Локальная база принадлежит другой организации.");
            }

            using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT kdf_salt, kdf_iterations, wrap_nonce, wrapped_dek, wrap_tag
                FROM key_slots WHERE slot_id = 'active'
                """;
            using var reader = command.ExecuteReader();
            // No active slot means this is a new database.
            if (!reader.Read())
            {
                reader.Close();
                // This is a new random 32-byte data key, wrapped by a PBKDF2-SHA256 key (600 000
                // iterations, 16-byte salt) derived from the password. Changing the password later
                // only needs re-wrapping this slot, not re-encrypting the records.
                var dataKey = RandomNumberGenerator.GetBytes(32);
                var salt = RandomNumberGenerator.GetBytes(16);
                var kek = Rfc2898DeriveBytes.Pbkdf2(
                    password, salt, KdfIterations, HashAlgorithmName.SHA256, 32);
                var nonce = RandomNumberGenerator.GetBytes(12);
                var wrapped = new byte[dataKey.Length];
                var tag = new byte[16];
                // The wrap's associated data is the scope hash followed by the key-wrap label, so
                // a slot only unwraps under the scope it was created for.
                var aad = BuildKeyWrapAad();
                try
                {
                    using var aes = new AesGcm(kek, 16);
                    aes.Encrypt(nonce, dataKey, wrapped, tag, aad);
                    using var insert = connection.CreateCommand();
                    insert.CommandText = """
                        INSERT INTO key_slots (slot_id, kdf_salt, kdf_iterations, wrap_nonce, wrapped_dek, wrap_tag, created_utc)
                        VALUES ('active', $salt, $iterations, $nonce, $wrapped, $tag, $created)
                        """;
                    insert.Parameters.AddWithValue("$salt", salt);
                    insert.Parameters.AddWithValue("$iterations", KdfIterations);
                    insert.Parameters.AddWithValue("$nonce", nonce);
                    insert.Parameters.AddWithValue("$wrapped", wrapped);
                    insert.Parameters.AddWithValue("$tag", tag);
                    insert.Parameters.AddWithValue("$created", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                    insert.ExecuteNonQuery();
                    // Ownership of dataKey passes to the caller, which wipes it after deriving the
                    // subkeys. It is zeroed here only on failure.
                    return dataKey;
                }
                catch
                {
                    CryptographicOperations.ZeroMemory(dataKey);
                    throw;
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(kek);
                    CryptographicOperations.ZeroMemory(aad);
                }
            }

            var storedSalt = (byte[])reader[0];
            // Iterations are read from the slot rather than taken from KdfIterations, so a slot
            // created with another count still opens.
            var iterations = reader.GetInt32(1);
            var wrapNonce = (byte[])reader[2];
            var wrappedKey = (byte[])reader[3];
            var wrapTag = (byte[])reader[4];
            reader.Close();
            // The key-encryption key is derived again from the password and the stored salt on
            // every open.
            var activeKek = Rfc2898DeriveBytes.Pbkdf2(
                password, storedSalt, iterations, HashAlgorithmName.SHA256, 32);
            var output = new byte[wrappedKey.Length];
            var activeAad = BuildKeyWrapAad();
            try
            {
                using var aes = new AesGcm(activeKek, 16);
                // A wrong password or a slot from another scope fails GCM authentication here with
                // CryptographicException. The self-test relies on exactly that exception.
                aes.Decrypt(wrapNonce, wrappedKey, wrapTag, output, activeAad);
                // The unwrapped key goes to the caller, which wipes it once the subkeys are
                // derived.
                return output;
            }
            catch
            {
                CryptographicOperations.ZeroMemory(output);
                throw;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(activeKek);
                CryptographicOperations.ZeroMemory(activeAad);
            }
        }

        /// <summary>
        /// Copies the live database into a dated folder with SQLite's online backup, checks the
        /// copy, then moves it over the day's backup file. If a step fails, the day's earlier
        /// backup file is left as it was and the temporary copy is deleted.
        /// </summary>
        private void CreateBackupIfDue(bool force)
        {
            // Local time names the folder and the file, matching the local-date arithmetic in
            // CleanupExpiredBackups.
            var now = DateTimeOffset.Now;
            var dateDirectory = Path.Combine(_backupRoot, now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            Directory.CreateDirectory(dateDirectory);
            // The backup is one file per local day. Within the hour after its last write the
            // existing file is kept; after that it is replaced by a fresh snapshot.
            var target = Path.Combine(dateDirectory, $"ralredex-local-{now.ToString("yyyyMMdd", CultureInfo.InvariantCulture)}.fmbak");
            if (!force && File.Exists(target) &&
                DateTime.UtcNow - File.GetLastWriteTimeUtc(target) < TimeSpan.FromHours(1))
            {
                return;
            }
            // The temporary name starts with a dot and ends in .snapshot.db, so the backup purge,
            // which opens only files matching the .fmbak pattern, never picks up a half-written
            // copy.
            var temporary = Path.Combine(dateDirectory, "." + Guid.NewGuid().ToString("N") + ".snapshot.db");
            try
            {
                using var source = OpenConnection();
                // Pooling is off, so disposing the destination connection closes its file before
                // File.Move renames it.
                var builder = new SqliteConnectionStringBuilder
                {
                    DataSource = temporary,
                    Mode = SqliteOpenMode.ReadWriteCreate,
                    Pooling = false
                };
                using (var destination = new SqliteConnection(builder.ToString()))
                {
                    destination.Open();
                    // The copy carries the same key slot and scope hash, so a backup opens with
                    // the same password as the live database and its records stay encrypted.
                    source.BackupDatabase(destination);
                    using var check = destination.CreateCommand();
                    // integrity_check returns a single row reading ok when the copy is sound. Any
                    // other first row aborts the backup.
                    check.CommandText = "PRAGMA integrity_check";
                    if (!string.Equals(check.ExecuteScalar()?.ToString(), "ok", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("Резервная копия SQLite не прошла проверку целостности.");
                    }
                }
                // Overwrite replaces any earlier backup of the same day.
                File.Move(temporary, target, overwrite: true);
            }
            finally
            {
                // After a successful move the temporary file no longer exists and this does
                // nothing. After a failure it removes the partial copy.
                TryDeleteFile(temporary);
            }
        }

        /// <summary>
        /// Deletes whole dated backup folders that fall outside the retention window.
        /// </summary>
        private void CleanupExpiredBackups()
        {
            if (!Directory.Exists(_backupRoot))
            {
                return;
            }
            // Directories are dated by local day. With 7 days' retention on the 10th, folders
            // dated before the 3rd are deleted.
            var oldest = DateOnly.FromDateTime(DateTime.Today).AddDays(-_retentionDays);
            var root = Path.GetFullPath(_backupRoot);
            foreach (var directory in Directory.EnumerateDirectories(root, "*", SearchOption.TopDirectoryOnly))
            {
                var info = new DirectoryInfo(directory);
                // Reparse points and names that are not yyyy-MM-dd are skipped, so a link or a
                // foreign folder under Backups is never deleted recursively.
                if (info.Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    continue;
                }
                if (!string.Equals(info.Parent?.FullName, root, StringComparison.OrdinalIgnoreCase) ||
                    !DateOnly.TryParseExact(info.Name, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out var date) ||
                    date >= oldest)
                {
                    continue;
                }
                // The recursive delete removes every file in the folder, not only the .fmbak
                // files.
                info.Delete(recursive: true);
            }
        }

        /// <summary>
        /// Applies record retention inside every existing backup, so expired data does not outlive
        /// its retention in older copies. Each backup is handled on its own: a failure is logged
        /// and the loop moves on to the next file.
        /// </summary>
        private void PurgeExpiredRecordsFromBackups()
        {
            if (!Directory.Exists(_backupRoot))
            {
                return;
            }
            var root = Path.GetFullPath(_backupRoot);
            // One cutoff time serves every backup in this pass.
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            foreach (var directory in Directory.EnumerateDirectories(root, "*", SearchOption.TopDirectoryOnly))
            {
                var info = new DirectoryInfo(directory);
                if (info.Attributes.HasFlag(FileAttributes.ReparsePoint) ||
                    !string.Equals(info.Parent?.FullName, root, StringComparison.OrdinalIgnoreCase) ||
                    !DateOnly.TryParseExact(info.Name, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out _))
                {
                    continue;
                }
                foreach (var backup in Directory.EnumerateFiles(
                    info.FullName,
                    "ralredex-local-*.fmbak",
                    SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        // Captured before the file is opened, since the delete, the vacuum and the
                        // close below all alter it.
                        var snapshotWrittenUtc = File.GetLastWriteTimeUtc(backup);
                        // ReadWrite mode, unlike ReadWriteCreate, fails when the file has
                        // disappeared instead of creating an empty database in its place.
                        var builder = new SqliteConnectionStringBuilder
                        {
                            DataSource = backup,
                            Mode = SqliteOpenMode.ReadWrite,
                            Pooling = false,
                            DefaultTimeout = 5
                        };
                        using var connection = new SqliteConnection(builder.ToString());
                        connection.Open();
                        using (var pragmas = connection.CreateCommand())
                        {
                            pragmas.CommandText = """
                                PRAGMA foreign_keys=ON; PRAGMA secure_delete=ON; PRAGMA busy_timeout=5000;
                                """;
                            pragmas.ExecuteNonQuery();
                        }
                        using (var delete = connection.CreateCommand())
                        {
                            // This is the same retention rule as PurgeExpiredRecords, applied
                            // inside each backup file. VACUUM then rebuilds the file, so deleted
                            // pages do not keep old ciphertext.
                            delete.CommandText = """
                                DELETE FROM local_records
                                WHERE retain_until_utc IS NOT NULL
                                  AND retain_until_utc <= $now
                                  AND NOT EXISTS (
                                      SELECT 1
                                      FROM appointment_notification_outbox AS outbox
                                      WHERE outbox.lookup_key = local_records.lookup_key
                                        AND outbox.delivered_utc IS NULL
                                        AND outbox.quarantined_utc IS NULL
                                  )
                                """;
                            delete.Parameters.AddWithValue("$now", now);
                            delete.ExecuteNonQuery();
                        }
                        // VACUUM must run outside a transaction, and none is open on this
                        // connection.
                        using var vacuum = connection.CreateCommand();
                        vacuum.CommandText = "VACUUM";
                        vacuum.ExecuteNonQuery();
                        // The purge is not a new snapshot: CreateBackupIfDue judges the age by this time.
                        // The connection is closed first, because its closing checkpoint writes the file.
                        connection.Close();
                        File.SetLastWriteTimeUtc(backup, snapshotWrittenUtc);
                    }
                    catch (Exception ex)
                    {
                        UpdateCheckLog.Write("local-storage-backup-retention-error code=" +
                            UpdateCheckLog.ErrorCode(ex));
                    }
                }
            }
        }

        /// <summary>
        /// Opens a new, unpooled connection to the live file on every call, and the caller disposes
        /// it. Foreign keys are a per-connection setting in SQLite, so they are switched on here
        /// every time, and the cascade deletes depend on that. secure_delete overwrites deleted
        /// content, and temp_store keeps temporary data in memory instead of in temporary files.
        /// </summary>
        private SqliteConnection OpenConnection()
        {
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = _databasePath,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Pooling = false,
                DefaultTimeout = 5
            };
            var connection = new SqliteConnection(builder.ToString());
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = """
                PRAGMA foreign_keys=ON; PRAGMA secure_delete=ON; PRAGMA busy_timeout=5000; PRAGMA temp_store=MEMORY;
                """;
            command.ExecuteNonQuery();
            return connection;
        }

        /// <summary>
        /// Creates the tables and indexes if they are missing and switches the file to WAL
        /// journaling, a setting SQLite keeps in the file itself. The CHECK constraints pin the
        /// sizes the code writes: 32-byte lookup keys and payload hashes, 12-byte nonces, and
        /// 16-byte tags and salts.
        /// </summary>
        private static void CreateSchema(SqliteConnection connection)
        {
            using var command = connection.CreateCommand();
            // The kind and activity index serves ReadRecent, the parent index serves ReadThread,
            // and the partial expiry index serves the retention DELETE.
            command.CommandText = """
                PRAGMA journal_mode=WAL;
                PRAGMA synchronous=FULL;
                CREATE TABLE IF NOT EXISTS local_meta (
                    key TEXT PRIMARY KEY,
                    value BLOB NOT NULL
                );
                CREATE TABLE IF NOT EXISTS key_slots (
                    slot_id TEXT PRIMARY KEY,
                    kdf_salt BLOB NOT NULL CHECK(length(kdf_salt) = 16),
                    kdf_iterations INTEGER NOT NULL,
                    wrap_nonce BLOB NOT NULL CHECK(length(wrap_nonce) = 12),
                    wrapped_dek BLOB NOT NULL,
                    wrap_tag BLOB NOT NULL CHECK(length(wrap_tag) = 16),
                    created_utc INTEGER NOT NULL
                );
                CREATE TABLE IF NOT EXISTS local_records (
                    lookup_key BLOB PRIMARY KEY CHECK(length(lookup_key) = 32),
                    kind INTEGER NOT NULL CHECK(kind IN (1, 2, 3)),
                    parent_key BLOB,
                    activity_utc INTEGER NOT NULL,
                    retain_until_utc INTEGER,
                    payload_version INTEGER NOT NULL,
                    nonce BLOB NOT NULL CHECK(length(nonce) = 12),
                    ciphertext BLOB NOT NULL,
                    tag BLOB NOT NULL CHECK(length(tag) = 16),
                    payload_hash BLOB NOT NULL CHECK(length(payload_hash) = 32),
                    saved_utc INTEGER NOT NULL
                ) WITHOUT ROWID;
                CREATE TABLE IF NOT EXISTS appointment_notification_outbox (
                    lookup_key BLOB PRIMARY KEY CHECK(length(lookup_key) = 32),
                    queued_utc INTEGER NOT NULL,
                    delivered_utc INTEGER,
                    error_count INTEGER NOT NULL DEFAULT 0,
                    quarantined_utc INTEGER,
                    FOREIGN KEY (lookup_key) REFERENCES local_records(lookup_key) ON DELETE CASCADE
                ) WITHOUT ROWID;
                CREATE TABLE IF NOT EXISTS lflux_thread_sync (
                    parent_key BLOB PRIMARY KEY CHECK(length(parent_key) = 32),
                    synced_message_count INTEGER NOT NULL,
                    synced_activity_utc INTEGER NOT NULL,
                    synced_utc INTEGER NOT NULL,
                    FOREIGN KEY (parent_key) REFERENCES local_records(lookup_key) ON DELETE CASCADE
                ) WITHOUT ROWID;
                CREATE INDEX IF NOT EXISTS ix_local_records_kind_activity ON local_records(kind, activity_utc DESC);
                CREATE INDEX IF NOT EXISTS ix_local_records_parent ON local_records(parent_key, activity_utc);
                CREATE INDEX IF NOT EXISTS ix_local_records_expiry ON local_records(retain_until_utc) WHERE retain_until_utc IS NOT NULL;
                """;
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Example: the canonical key appointment|site|42 is hashed with the index key into a
        /// 32-byte lookup key. The same string always gives the same key within one database, and
        /// the source and id cannot be read back from it.
        /// </summary>
        private byte[] LookupKey(string canonicalKey)
        {
            return HMACSHA256.HashData(_indexKey, Encoding.UTF8.GetBytes(canonicalKey));
        }

        /// <summary>
        /// Scope hash followed by the key-wrap label bytes. Both callers wipe the array after use.
        /// </summary>
        private byte[] BuildKeyWrapAad()
        {
            var aad = new byte[_scopeHash.Length + KeyWrapLabel.Length];
            _scopeHash.CopyTo(aad, 0);
            KeyWrapLabel.CopyTo(aad, _scopeHash.Length);
            return aad;
        }

        /// <summary>
        /// Builds the associated data for both writing and reading, so both sides must pass
        /// identical column values.
        /// </summary>
        private byte[] BuildRecordAad(int kind, byte[] lookupKey, byte[]? parentKey, long activityUtc, int payloadVersion)
        {
            // Layout is scope hash (0..31), lookup key (32..63), parent key or zeros (64..95),
            // kind (96..99), activity (100..107), payload version (108..111): 32+32+32+4+8+4 = 112
            // bytes. Any change to this layout makes every stored record fail authentication.
            var aad = new byte[32 + 32 + 32 + 4 + 8 + 4];
            _scopeHash.CopyTo(aad, 0);
            lookupKey.CopyTo(aad, 32);
            // A record without a parent leaves bytes 64 to 95 as zeros.
            if (parentKey is not null)
            {
                parentKey.CopyTo(aad, 64);
            }
            BinaryPrimitives.WriteInt32LittleEndian(aad.AsSpan(96, 4), kind);
            BinaryPrimitives.WriteInt64LittleEndian(aad.AsSpan(100, 8), activityUtc);
            BinaryPrimitives.WriteInt32LittleEndian(aad.AsSpan(108, 4), payloadVersion);
            return aad;
        }

        /// <summary>
        /// HMAC-SHA256 of the label under the data key gives a 32-byte subkey, and different labels
        /// give independent keys from one data key.
        /// </summary>
        private static byte[] DeriveSubkey(byte[] dataKey, byte[] label)
        {
            return HMACSHA256.HashData(dataKey, label);
        }

        /// <summary>
        /// Returns null when the key has no row.
        /// </summary>
        private static byte[]? ReadMeta(SqliteConnection connection, string key)
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT value FROM local_meta WHERE key = $key";
            command.Parameters.AddWithValue("$key", key);
            return command.ExecuteScalar() as byte[];
        }

        /// <summary>
        /// Inserts the value or replaces the existing one for the key.
        /// </summary>
        private static void WriteMeta(SqliteConnection connection, string key, byte[] value)
        {
            using var command = connection.CreateCommand();
            command.CommandText = """
                INSERT INTO local_meta(key, value) VALUES($key, $value)
                ON CONFLICT(key) DO UPDATE SET value = excluded.value
                """;
            command.Parameters.AddWithValue("$key", key);
            command.Parameters.AddWithValue("$value", value);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Example: a time of day with a +03:00 offset is shifted to UTC before conversion, while
        /// the same clock time without an offset is taken as UTC, so the two results differ by 10
        /// 800 seconds.
        /// </summary>
        private static long ParseTimestamp(string? value)
        {
            // Timestamps without an offset are read as UTC. An unparseable or missing CreatedAt
            // falls back to now, so such a record gets a full retention period from the moment it
            // is stored.
            return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed)
                ? parsed.ToUnixTimeSeconds()
                : DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        /// <summary>
        /// Converts to UTC first, so values carrying different offsets for the same instant give
        /// the same seconds.
        /// </summary>
        private static long ToUnix(DateTimeOffset value)
        {
            // A default DateTimeOffset is treated as now, so an unset time never yields a
            // 0001-01-01 activity.
            return (value == default ? DateTimeOffset.UtcNow : value).ToUniversalTime().ToUnixTimeSeconds();
        }

        /// <summary>
        /// The time built from Unix seconds has a zero offset, so each added day is exactly 86 400
        /// seconds.
        /// </summary>
        private long RetainUntil(long activityUtc)
        {
            // Example: activity 1 700 000 000 with 30 days gives 1 700 000 000 + 30*86 400 =
            // 1 702 592 000.
            return DateTimeOffset.FromUnixTimeSeconds(activityUtc).AddDays(_retentionDays).ToUnixTimeSeconds();
        }

        /// <summary>
        /// Example for MessageCount: an incoming 0 with a stored 5 keeps 5, while an incoming 3
        /// with a stored 5 takes 3, because only a zero incoming count falls back.
        /// </summary>
        private static LFluxConversation MergeConversation(
            LFluxConversation? stored,
            LFluxConversation incoming)
        {
            if (stored is null)
            {
                // With nothing stored, the incoming object itself is returned, so the changes
                // UpsertThread makes afterwards apply to the caller's thread.Conversation.
                return incoming;
            }
            // Blank strings, empty ids and default times from the incoming copy fall back to the
            // stored values. AssignedToCurrentDevice and CanReply always come from the incoming
            // copy. UnreadCount is always kept from the stored copy.
            return new LFluxConversation
            {
                Id = incoming.Id,
                ConnectorId = incoming.ConnectorId == Guid.Empty ? stored.ConnectorId : incoming.ConnectorId,
                SiteName = Prefer(incoming.SiteName, stored.SiteName),
                Name = Prefer(incoming.Name, stored.Name),
                Contact = Prefer(incoming.Contact, stored.Contact),
                SourceUrl = Prefer(incoming.SourceUrl, stored.SourceUrl),
                SourceTitle = Prefer(incoming.SourceTitle, stored.SourceTitle),
                Status = Prefer(incoming.Status, stored.Status),
                AssignedOperator = incoming.AssignedOperator ?? stored.AssignedOperator,
                AssignedToCurrentDevice = incoming.AssignedToCurrentDevice,
                CanReply = incoming.CanReply,
                CreatedAt = incoming.CreatedAt == default ? stored.CreatedAt : incoming.CreatedAt,
                UpdatedAt = incoming.UpdatedAt == default ? stored.UpdatedAt : incoming.UpdatedAt,
                LastMessageAt = incoming.LastMessageAt == default ? stored.LastMessageAt : incoming.LastMessageAt,
                LastMessage = Prefer(incoming.LastMessage, stored.LastMessage),
                LastSender = Prefer(incoming.LastSender, stored.LastSender),
                MessageCount = incoming.MessageCount == 0 && stored.MessageCount > 0
                    ? stored.MessageCount
                    : incoming.MessageCount,
                UnreadCount = stored.UnreadCount
            };
        }

        /// <summary>
        /// Whitespace-only strings count as missing, so they never replace a stored value.
        /// </summary>
        private static string? Prefer(string? preferred, string? fallback)
        {
            return string.IsNullOrWhiteSpace(preferred) ? fallback : preferred;
        }

        private static string AppointmentCanonicalKey(Appointment appointment)
        {
            // The source is part of the key, so the same numeric id from "site" and from
            // "platform" stays as two separate records. The self-test stores id 42 from both.
            return $"appointment|{NormalizeSource(appointment.FeedSource)}|" +
                appointment.Id.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The D format gives the 36-character hyphenated form, so the same Guid always produces
        /// the same key text.
        /// </summary>
        private static string ConversationCanonicalKey(Guid conversationId)
        {
            return $"conversation|{conversationId:D}";
        }

        /// <summary>
        /// Example: message 7 of a conversation gives message|&lt;conversation id&gt;|7. The
        /// invariant culture keeps the number free of group separators.
        /// </summary>
        private static string MessageCanonicalKey(Guid conversationId, long messageId)
        {
            return $"message|{conversationId:D}|{messageId.ToString(CultureInfo.InvariantCulture)}";
        }

        private static string NormalizeSource(string? source)
        {
            // Sources are trimmed and lower-cased, so " Site" and "site" map to one record. An
            // empty source becomes "unknown".
            return string.IsNullOrWhiteSpace(source) ? "unknown" : source.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Errors are swallowed because it runs in a finally block, where a second exception would
        /// replace the first.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only the keys and the scope hash are wiped. No connection is held between calls, so
        /// there is nothing else to close.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            // The keys are wiped. Any later use of this instance fails to decrypt.
            CryptographicOperations.ZeroMemory(_encryptionKey);
            CryptographicOperations.ZeroMemory(_indexKey);
            // Once the scope hash is zeroed, associated data built afterwards no longer matches
            // any stored record.
            CryptographicOperations.ZeroMemory(_scopeHash);
            _disposed = true;
        }

        /// <summary>
        /// One record to write: its kind, its canonical key, an optional parent canonical key, its
        /// activity and retention times in Unix seconds, and the object to serialize. Every caller
        /// here passes a retention value.
        /// </summary>
        private sealed record StorageRecord(
            int Kind,
            string CanonicalKey,
            string? ParentCanonicalKey,
            long ActivityUtc,
            long? RetainUntilUtc,
            object Payload);
    }
}
