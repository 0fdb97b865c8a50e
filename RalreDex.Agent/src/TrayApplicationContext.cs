/*
 * Runs the agent from the notification area: a WinForms timer polls the platform and site
 * appointment feeds, new items are written through local storage, desktop notifications go out
 * through modules and balloons, and scheduled checks can launch the updater. The constructor loads
 * the saved config, builds the tray menu and module host, wires three timers and starts polling
 * only once the platform or the site is configured. PollAsync collects each source's pages into
 * archive-only and notification lists and writes them to storage. It saves the last-seen cursors
 * only after storage or delivery succeeds, then publishes a ConnectionOverview that the
 * appointments window mirrors. The _polling, _checkingForUpdates and _updaterLaunching flags drop
 * timer ticks and clicks that arrive while the same work is still awaiting. Exit disposes the
 * update timers, icons, window, modules and storage and ends the message loop.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using System.Drawing;
using RalreDex.Agent.Abstractions;

namespace RalreDex.Agent;

/// <summary>
/// ExitThread, called from Exit, ends the message loop that runs this context.
/// </summary>
sealed class TrayApplicationContext : ApplicationContext
{
    /// <summary>
    /// Persists AppConfig and supplies the local storage password and the update token and public
    /// key file paths handed to the updater.
    /// </summary>
    readonly ConfigStore _store = new();
    readonly NotifyIcon _trayIcon;
    /// <summary>
    /// Drives PollAsync; its interval comes from ApplyTimerInterval, which clamps
    /// PollIntervalSeconds to 15–3600 seconds.
    /// </summary>
    readonly System.Windows.Forms.Timer _timer = new();
    /// <summary>
    /// One-shot: its Tick handler stops it first, so each StartUpdateSchedule yields a single check
    /// 45 seconds later.
    /// </summary>
    readonly System.Windows.Forms.Timer _startupUpdateTimer = new() { Interval = 45_000 };
    /// <summary>
    /// 21,600,000 ms is six hours between background update checks.
    /// </summary>
    readonly System.Windows.Forms.Timer _periodicUpdateTimer = new() { Interval = 21_600_000 };
    readonly Icon _applicationIcon;
    /// <summary>
    /// Filled by BuildModulesMenu with one submenu per loaded module.
    /// </summary>
    readonly ToolStripMenuItem _modulesMenu = new("Модули");
    readonly RalreDex.Agent.Modules.ModuleManager _moduleManager;
    readonly BrandingIconLoader _brandingIconLoader = new();
    /// <summary>
    /// IsEnabled chooses between two paths in PollAsync: with storage on, cursors advance once the
    /// write succeeds and notifications come from its pending list; with it off, cursors wait for
    /// delivery.
    /// </summary>
    readonly LocalStorageService _localStorage = new(null);
    /// <summary>
    /// Receives a factory rather than a snapshot, so each delivery reads the current config, cloned
    /// without secrets.
    /// </summary>
    readonly DesktopNotificationDeliveryCoordinator _desktopNotificationDelivery;
    AppConfig _config;
    /// <summary>
    /// Owned icon built from the branding logo; replaced and disposed in ApplyBrandingAsync and
    /// disposed again in Exit.
    /// </summary>
    Icon? _brandIcon;
    ClientBranding _branding = new();
    /// <summary>
    /// Logo URL of the last icon load, compared ordinally so an unchanged URL is not downloaded
    /// again.
    /// </summary>
    string _loadedLogoUrl = string.Empty;
    /// <summary>
    /// Set before PollAsync's first await and cleared in its innermost finally, so a tick or click
    /// during a running poll returns at once.
    /// </summary>
    bool _polling;
    /// <summary>
    /// One-shot click handler for the balloon currently on screen; each shown balloon replaces it
    /// and InvokeBalloonClickAction clears it.
    /// </summary>
    Action? _balloonClickAction;
    /// <summary>
    /// Polls in a row without a connected platform; warnings appear on counts 1, 10, 20 and so on,
    /// while 2 to 9 stay silent.
    /// </summary>
    int _consecutiveErrors;
    AppointmentsForm? _appointmentsForm;
    /// <summary>
    /// MinValue makes the first heartbeat due at once; the value moves only after a successful
    /// send.
    /// </summary>
    DateTimeOffset _lastHeartbeat = DateTimeOffset.MinValue;
    /// <summary>
    /// Version last announced by a background balloon, so the six-hourly check does not repeat the
    /// same offer.
    /// </summary>
    string _lastNotifiedUpdateVersion = string.Empty;
    /// <summary>
    /// Clone of the latest poll result, replayed into the appointments window whenever it is
    /// created or shown.
    /// </summary>
    ConnectionOverview? _lastConnectivityState;
    /// <summary>
    /// Entitlements learned from the platform configuration; they persist across polls, so a failed
    /// configuration call other than access denied keeps the last known values.
    /// </summary>
    bool _productConfigurationKnown;
    bool _rFluxEntitled;
    bool _lFluxEntitled;
    /// <summary>
    /// Guards CheckForUpdatesAsync against overlapping manual, startup and periodic checks.
    /// </summary>
    bool _checkingForUpdates;
    /// <summary>
    /// True from the start of LaunchUpdaterAsync until it fails; on success the app exits with it
    /// still set, which blocks further checks and schedule starts.
    /// </summary>
    bool _updaterLaunching;

    /// <summary>
    /// Order matters: config and local storage are ready before the menu reads IsEnabled and
    /// UserRole, and modules load before BuildModulesMenu lists them.
    /// </summary>
    public TrayApplicationContext()
    {
        _config = _store.Load();
        _desktopNotificationDelivery = new DesktopNotificationDeliveryCoordinator(
            () => _config.Clone(includeSecrets: false));
        ConfigureLocalStorage();

        var menu = new ContextMenuStrip();
        var workspaceItem = new ToolStripMenuItem("Рабочее место RalreDex")
        {
            Font = new Font("Segoe UI Semibold", 9F)
        };
        // Left click, double click and this item all open the same single appointments window.
        workspaceItem.Click += (_, _) => ShowAppointments();
        menu.Items.Add(workspaceItem);
        // Passes true so the poll shows a result balloon even when nothing new arrived.
        menu.Items.Add("Проверить сейчас", null, async (_, _) => await PollAsync(true));
        menu.Items.Add("Показать тестовое уведомление", null, (_, _) =>
        {
            // Plays the configured sound and shows a balloon directly, without going through
            // modules or storage.
            NotificationSoundPlayer.Play(_config);
            ShowBalloon(
                _branding.DisplayName,
                "Всплывающие уведомления и выбранный звук работают.",
                ToolTipIcon.Info
            );
        });
        menu.Items.Add("Открыть записи на сайте", null, (_, _) => OpenAppointmentsPage());
        // These items are added only here, so enabling storage or changing the role later in
        // settings does not add or remove them until the next start.
        if (_localStorage.IsEnabled)
        {
            menu.Items.Add("Открыть локальное хранилище", null, (_, _) => OpenLocalStorageDirectory());
        }
        if (string.Equals(_config.UserRole, "director", StringComparison.OrdinalIgnoreCase))
        {
            menu.Items.Add("Панель директора", null, (_, _) => OpenDirectorPanel());
        }
        menu.Items.Add("Проверить обновления", null, async (_, _) =>
            await CheckForUpdatesAsync(UpdateCheckKind.Manual));
        menu.Items.Add("Настройки", null, (_, _) => ShowSettings());
        menu.Items.Add(_modulesMenu);
        menu.Items.Add(new ToolStripSeparator());
        // Disabled entry that only displays the version text.
        menu.Items.Add(new ToolStripMenuItem(ApplicationInfo.VersionAndUpdateText) { Enabled = false });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Выход", null, (_, _) => Exit());

        // The fallback system icon is cloned so _applicationIcon is an owned copy that Exit can
        // dispose.
        _applicationIcon =
            Icon.ExtractAssociatedIcon(Application.ExecutablePath)
            ?? (Icon)SystemIcons.Information.Clone();
        _trayIcon = new NotifyIcon
        {
            Icon = _applicationIcon,
            Text = "RalreDex Agent",
            ContextMenuStrip = menu,
            Visible = true
        };
        // Right clicks are left to the context menu.
        _trayIcon.MouseClick += (_, eventArgs) =>
        {
            if (eventArgs.Button == MouseButtons.Left) ShowAppointments();
        };
        _trayIcon.DoubleClick += (_, _) => ShowAppointments();
        _trayIcon.BalloonTipClicked += (_, _) => InvokeBalloonClickAction();

        // The module host posts back to the current synchronization context, or to a new WinForms
        // one when the constructor runs without one; its notify callback plays the sound, drops
        // the balloon icon for the custom and none sound modes, and returns whether ShowBalloon
        // displayed anything.
        var moduleHost = new RalreDex.Agent.Modules.ModuleHost(
            SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext(),
            (title, message, actionUrl) =>
            {
                NotificationSoundPlayer.Play(_config);
                var icon = _config.NotificationSoundMode is "custom" or "none"
                    ? ToolTipIcon.None
                    : ToolTipIcon.Info;
                // ResolveNotificationAction turns the module's action URL into the click handler,
                // or null when it is neither an appointments link nor an http or https URL.
                return ShowBalloon(title, message, icon, ResolveNotificationAction(actionUrl));
            },
            OpenUrl,
            () => _branding.DisplayName,
            () => _branding.NotificationTitle);
        _moduleManager = new RalreDex.Agent.Modules.ModuleManager(moduleHost);
        _moduleManager.LoadModules();
        BuildModulesMenu();

        // The handlers are async void lambdas; overlapping ticks are dropped by the guards inside
        // PollAsync and CheckForUpdatesAsync, not by the timers.
        _timer.Tick += async (_, _) => await PollAsync(false);
        _startupUpdateTimer.Tick += async (_, _) =>
        {
            _startupUpdateTimer.Stop();
            await CheckForUpdatesAsync(UpdateCheckKind.Startup);
        };
        _periodicUpdateTimer.Tick += async (_, _) =>
            await CheckForUpdatesAsync(UpdateCheckKind.Periodic);
        // Set before any Start so the first tick already uses the configured interval.
        ApplyTimerInterval();

        // --background suppresses the success balloon of the first poll and --show-appointments
        // opens the window after polling starts; both are matched case-insensitively.
        var startedInBackground =
            Environment.GetCommandLineArgs().Any(
                arg => arg.Equals("--background", StringComparison.OrdinalIgnoreCase)
            );
        var startedForAppointments =
            Environment.GetCommandLineArgs().Any(
                arg => arg.Equals(
                    "--show-appointments",
                    StringComparison.OrdinalIgnoreCase
                )
            );
        // With neither source configured the timers stay stopped; ShowSettings starts them when
        // the dialog is accepted or, on cancel, only if a source exists by then.
        if (!HasAnySource())
        {
            ShowSettings();
            return;
        }

        _timer.Start();
        StartUpdateSchedule();
        // Fire-and-forget: the constructor returns while the poll awaits, and the poll's own catch
        // handles its errors.
        _ = PollAsync(!startedInBackground);
        if (startedForAppointments)
        {
            ShowAppointments();
        }
    }

    /// <summary>
    /// Stops polling and update checks for the duration of the modal dialog so no tick runs against
    /// the config being edited.
    /// </summary>
    void ShowSettings()
    {
        _timer.Stop();
        StopUpdateSchedule();
        using var form = new SettingsForm(_config);
        if (form.ShowDialog() != DialogResult.OK)
        {
            // Cancel restarts the timers only when a source is configured; otherwise the agent
            // idles until settings are saved.
            if (HasAnySource())
            {
                _timer.Start();
                StartUpdateSchedule();
            }
            return;
        }

        try
        {
            var previous = _config;
            // _config is replaced before the save, so it keeps the new values even if a later step
            // throws and nothing is written.
            _config = form.Result;
            // Compares the old and new settings before storage is reconfigured and the config is
            // written.
            FeedState.ResetIfIdentityChanged(previous, _config);
            // Runs before Save, so ConfigureLocalStorage has already blanked LocalStoragePassword
            // in _config when it is saved.
            ConfigureLocalStorage();
            _store.Save(_config);
            // The new interval is applied before the timer restarts, then a poll with a result
            // balloon reports on the new settings.
            ApplyTimerInterval();
            _timer.Start();
            StartUpdateSchedule();
            _ = PollAsync(true);
        }
        catch (Exception exception)
        {
            // Any failure in the steps above lands here; the timers restart only if a source is
            // configured.
            MessageBox.Show(
                "Не удалось сохранить настройки:\n" +
                    UserErrorText.FromException(
                        exception,
                        "Не удалось выполнить операцию. Повторите попытку позже."
                    ),
                "RalreDex Agent",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error
            );
            if (HasAnySource())
            {
                _timer.Start();
                StartUpdateSchedule();
            }
        }
    }

    /// <summary>
    /// The stored password is loaded into _config only when storage is enabled and none is present,
    /// handed to Configure, and blanked in finally, so the secret leaves _config even when
    /// Configure throws.
    /// </summary>
    void ConfigureLocalStorage()
    {
        if (_config.LocalStorageEnabled && string.IsNullOrEmpty(_config.LocalStoragePassword))
        {
            _config.LocalStoragePassword = _store.ReadLocalStoragePassword();
        }
        try
        {
            _localStorage.Configure(_config, false);
        }
        finally
        {
            _config.LocalStoragePassword = string.Empty;
        }
    }

    /// <summary>
    /// Works through the sources in a fixed order (platform configuration, platform leads, site
    /// configuration and appointments, LFlux conversations, platform branding), then writes to
    /// storage, moves cursors, notifies, updates the tray text and ends with the heartbeat and one
    /// persisted notification.
    /// </summary>
    async Task PollAsync(bool showSuccess)
    {
        // The check runs before the flag is set and before any await, so a second call during a
        // running poll returns at once.
        if (_polling || !HasAnySource()) return;
        _polling = true;
        var platformConfigured = PlatformConfigured();
        var siteConfigured = SiteConfigured();
        // Each part starts as Unknown if it will be checked, or as NotConfigured or Disabled if
        // not; later steps overwrite only what they reach.
        var overview = new ConnectionOverview
        {
            ObservedAt = DateTimeOffset.Now,
            Platform = platformConfigured
                ? ConnectionComponentStatus.Unknown()
                : ConnectionComponentStatus.NotConfigured(),
            Site = siteConfigured
                ? ConnectionComponentStatus.Unknown()
                : ConnectionComponentStatus.NotConfigured(),
            RFlux = ConnectionComponentStatus.Unknown(),
            LFlux = ConnectionComponentStatus.Unknown(),
            LocalStorage = _localStorage.IsEnabled
                ? ConnectionComponentStatus.Unknown()
                : ConnectionComponentStatus.Disabled()
        };
        var displayedNotificationCount = 0;
        try
        {
            var localStorageFault = false;
            var allItems = new List<Appointment>();
            var archiveOnlyItems = new List<Appointment>();
            var notificationItems = new List<Appointment>();
            // In site-only mode the site feed counts as RFlux; with the platform configured this
            // is recomputed from entitlements below.
            var rFluxEnabled = !platformConfigured && siteConfigured;
            var lFluxEnabled = false;
            // Working cursors; the config copies change only in the save branches after storage or
            // delivery succeeds.
            long nextPlatformCursor = _config.LastSeenPlatformLeadId;
            long nextSiteCursor = _config.LastSeenAppointmentId;
            // A source without an established baseline has its items archived without
            // notification, so a first run does not announce the whole history.
            var establishPlatformBaseline = false;
            var establishSiteBaseline = false;
            var platformBaselineComplete = false;
            var siteBaselineComplete = false;
            // Held until after the site step so platform branding is applied last and overrides
            // site branding when both arrive.
            ClientBranding? platformBranding = null;

            if (platformConfigured)
            {
                try
                {
                    // Each platform step creates its own client and disposes it at the end of that
                    // step.
                    using var platform = new PlatformApiClient(_config);
                    var platformConfiguration = await platform.GetConfigurationAsync();
                    overview.Platform = ConnectionComponentStatus.Connected();
                    if (platformConfiguration?.Branding is not null)
                    {
                        platformBranding = platformConfiguration.Branding;
                    }
                    _productConfigurationKnown = true;
                    // Missing product data defaults RFlux to enabled and LFlux to disabled.
                    _rFluxEntitled = platformConfiguration?.Products?.RFlux.Enabled ?? true;
                    _lFluxEntitled = platformConfiguration?.Products?.LFlux.Enabled ?? false;
                }
                catch (Exception exception)
                {
                    overview.Platform = ConnectionComponentStatus.FromException(exception);
                    UpdateCheckLog.Write(
                        $"connection-source-error source=platform-config code={UpdateCheckLog.ErrorCode(exception)}");
                    // Access denied is treated as known with both products off; other errors leave
                    // the previous entitlements untouched.
                    if (overview.Platform.State == ConnectionComponentState.AccessDenied)
                    {
                        _productConfigurationKnown = true;
                        _rFluxEntitled = false;
                        _lFluxEntitled = false;
                    }
                }

                // If entitlements were never learned, both products stay off for this poll.
                rFluxEnabled = _productConfigurationKnown && _rFluxEntitled;
                lFluxEnabled = _productConfigurationKnown && _lFluxEntitled;
                if (rFluxEnabled)
                {
                    try
                    {
                        using var platform = new PlatformApiClient(_config);
                        establishPlatformBaseline = !_config.PlatformLeadBaselineEstablished;
                        long cursor = nextPlatformCursor;
                        int fetchedForSource = 0;
                        bool remainingBacklog = false;
                        AppointmentFeed feed;
                        // Pages from the cursor until the server reports no more, an empty page
                        // arrives, or 500 items were fetched; e.g. cursor 100 and two 250-item
                        // pages ending at 350 and 600 that still report more stop at 500 items
                        // with the cursor at 600 and remainingBacklog true.
                        do
                        {
                            feed = await platform.GetLeadsAsync(cursor);
                            remainingBacklog = feed.HasMore;
                            // An empty page ends the backlog even when HasMore was true, so a
                            // server that keeps reporting more cannot hold the baseline open.
                            if (feed.Items.Count == 0)
                            {
                                remainingBacklog = false;
                                break;
                            }
                            foreach (var item in feed.Items) item.FeedSource = "platform";
                            allItems.AddRange(feed.Items);
                            if (establishPlatformBaseline)
                            {
                                archiveOnlyItems.AddRange(feed.Items);
                            }
                            else
                            {
                                notificationItems.AddRange(feed.Items);
                            }
                            fetchedForSource += feed.Items.Count;
                            // Math.Max keeps the cursor from moving backwards if a page reports a
                            // lower LastId.
                            cursor = Math.Max(cursor, feed.LastId);
                        }
                        while (feed.HasMore && fetchedForSource < 500);
                        nextPlatformCursor = cursor;
                        // A baseline counts as complete only when the whole backlog was read;
                        // after a 500-item stop the next poll continues the baseline from the new
                        // cursor.
                        platformBaselineComplete = establishPlatformBaseline &&
                            !remainingBacklog;
                        overview.RFlux = ConnectionComponentStatus.Connected();
                        // A successful leads call marks the platform connected even if the
                        // configuration call failed earlier in this poll.
                        overview.Platform = ConnectionComponentStatus.Connected();
                    }
                    catch (Exception exception)
                    {
                        overview.RFlux = ConnectionComponentStatus.FromException(exception);
                        UpdateCheckLog.Write(
                            $"connection-source-error source=rflux-platform code={UpdateCheckLog.ErrorCode(exception)}");
                    }
                }
                else
                {
                    // Not entitled: access denied is copied from the platform, known entitlements
                    // show Disabled, and unknown ones stay Unknown.
                    overview.RFlux = overview.Platform.State == ConnectionComponentState.AccessDenied
                        ? new ConnectionComponentStatus(
                            ConnectionComponentState.AccessDenied,
                            overview.Platform.Message)
                        : _productConfigurationKnown
                            ? ConnectionComponentStatus.Disabled()
                            : ConnectionComponentStatus.Unknown();
                }
            }

            // The site feed is read only while RFlux is enabled, either by entitlement or in
            // site-only mode.
            if (siteConfigured && rFluxEnabled)
            {
                try
                {
                    establishSiteBaseline = !_config.SiteAppointmentBaselineEstablished;
                    using var client = new RalreDexSiteClient(_config);
                    var clientConfiguration = await client.GetClientConfigurationAsync();
                    if (clientConfiguration?.Branding is not null)
                    {
                        try
                        {
                            // Branding failures are logged and do not fail the site poll.
                            await ApplyBrandingAsync(clientConfiguration.Branding);
                        }
                        catch (Exception exception)
                        {
                            UpdateCheckLog.Write(
                                $"branding-error source=site code={UpdateCheckLog.ErrorCode(exception)}");
                        }
                    }
                    long cursor = nextSiteCursor;
                    int fetchedForSource = 0;
                    bool remainingBacklog = false;
                    AppointmentFeed feed;
                    // Same paging rules as the platform loop, with items tagged as site.
                    do
                    {
                        feed = await client.GetAppointmentsAsync(cursor);
                        remainingBacklog = feed.HasMore;
                        if (feed.Items.Count == 0)
                        {
                            remainingBacklog = false;
                            break;
                        }
                        foreach (var item in feed.Items) item.FeedSource = "site";
                        allItems.AddRange(feed.Items);
                        if (establishSiteBaseline)
                        {
                            archiveOnlyItems.AddRange(feed.Items);
                        }
                        else
                        {
                            notificationItems.AddRange(feed.Items);
                        }
                        fetchedForSource += feed.Items.Count;
                        cursor = Math.Max(cursor, feed.LastId);
                    }
                    while (feed.HasMore && fetchedForSource < 500);
                    nextSiteCursor = cursor;
                    siteBaselineComplete = establishSiteBaseline && !remainingBacklog;
                    overview.Site = ConnectionComponentStatus.Connected();
                    // Site-only, the site is the RFlux source; with the platform configured, a
                    // working site plus failed platform leads reports RFlux as Degraded with the
                    // earlier message.
                    if (!platformConfigured)
                    {
                        overview.RFlux = ConnectionComponentStatus.Connected();
                    }
                    else if (overview.RFlux.State != ConnectionComponentState.Connected)
                    {
                        overview.RFlux = new ConnectionComponentStatus(
                            ConnectionComponentState.Degraded,
                            overview.RFlux.Message);
                    }
                }
                catch (Exception exception)
                {
                    // With platform leads connected, a site failure degrades RFlux; site-only,
                    // RFlux takes the site's failure status.
                    overview.Site = ConnectionComponentStatus.FromException(exception);
                    UpdateCheckLog.Write(
                        $"connection-source-error source=wordpress code={UpdateCheckLog.ErrorCode(exception)}");
                    if (overview.RFlux.State == ConnectionComponentState.Connected)
                    {
                        overview.RFlux = new ConnectionComponentStatus(
                            ConnectionComponentState.Degraded,
                            UserErrorText.ForConnection(exception));
                    }
                    else if (!platformConfigured)
                    {
                        overview.RFlux = overview.Site;
                    }
                }
            }
            else if (siteConfigured)
            {
                overview.Site = ConnectionComponentStatus.Disabled();
            }

            if (platformConfigured && lFluxEnabled)
            {
                // LFlux sync runs only with the platform configured and entitled, and the sync
                // returns its status.
                overview.LFlux = await SyncLFluxLocalStorageAsync();
            }
            else
            {
                // Same rule as for RFlux, except that an unconfigured platform also counts as
                // Disabled.
                overview.LFlux = overview.Platform.State == ConnectionComponentState.AccessDenied
                    ? new ConnectionComponentStatus(
                        ConnectionComponentState.AccessDenied,
                        overview.Platform.Message)
                    : _productConfigurationKnown || !platformConfigured
                        ? ConnectionComponentStatus.Disabled()
                        : ConnectionComponentStatus.Unknown();
            }

            if (platformBranding is not null)
            {
                try
                {
                    // Logged and ignored on failure, like site branding.
                    await ApplyBrandingAsync(platformBranding);
                }
                catch (Exception exception)
                {
                    UpdateCheckLog.Write(
                        $"branding-error source=platform code={UpdateCheckLog.ErrorCode(exception)}");
                }
            }

            // Archive-only and notification items are written in separate calls; only the second
            // passes true, and its PendingNotifications become the items to announce.
            var archiveWrite = await _localStorage.StoreAppointmentsAsync(
                archiveOnlyItems, false);
            var primaryWrite = await _localStorage.StoreAppointmentsAsync(
                notificationItems, true);
            IReadOnlyList<Appointment> itemsToNotify = Array.Empty<Appointment>();
            bool stateChanged;
            // Both writes must succeed for the normal path; any failure goes to the fallback
            // further down.
            if (archiveWrite.Success && primaryWrite.Success)
            {
                overview.LocalStorage = _localStorage.IsEnabled
                    ? ConnectionComponentStatus.Connected()
                    : ConnectionComponentStatus.Disabled();
                itemsToNotify = primaryWrite.PendingNotifications;
                // Cursors need saving when anything was fetched or a baseline pass ran, even one
                // that returned nothing.
                stateChanged = allItems.Count > 0 ||
                    establishPlatformBaseline || establishSiteBaseline;
                // With storage on, the write alone moves the cursors; pending notifications are
                // not delivered here but one per poll by
                // DeliverPersistedAppointmentNotificationsAsync in the finally block.
                if (_localStorage.IsEnabled && stateChanged)
                {
                    _config.LastSeenPlatformLeadId = nextPlatformCursor;
                    _config.LastSeenAppointmentId = nextSiteCursor;
                    if (platformBaselineComplete)
                    {
                        _config.PlatformLeadBaselineEstablished = true;
                    }
                    if (siteBaselineComplete)
                    {
                        _config.SiteAppointmentBaselineEstablished = true;
                    }
                    _store.Save(_config);
                }

                // Without storage the cursors advance only after every notification is delivered;
                // on failure they are held so the next poll fetches the same items again.
                if (!_localStorage.IsEnabled && itemsToNotify.Count > 0)
                {
                    var delivery = await DeliverAppointmentNotificationsAsync(itemsToNotify);
                    displayedNotificationCount += delivery.Displayed;
                    if (delivery.AllDelivered && stateChanged)
                    {
                        _config.LastSeenPlatformLeadId = nextPlatformCursor;
                        _config.LastSeenAppointmentId = nextSiteCursor;
                        if (platformBaselineComplete)
                        {
                            _config.PlatformLeadBaselineEstablished = true;
                        }
                        if (siteBaselineComplete)
                        {
                            _config.SiteAppointmentBaselineEstablished = true;
                        }
                        _store.Save(_config);
                    }
                    else if (!delivery.AllDelivered)
                    {
                        UpdateCheckLog.Write(
                            "appointment-cursor-held reason=desktop-notification-failed");
                    }
                }
                else if (!_localStorage.IsEnabled && stateChanged)
                {
                    _config.LastSeenPlatformLeadId = nextPlatformCursor;
                    _config.LastSeenAppointmentId = nextSiteCursor;
                    if (platformBaselineComplete)
                    {
                        _config.PlatformLeadBaselineEstablished = true;
                    }
                    if (siteBaselineComplete)
                    {
                        _config.SiteAppointmentBaselineEstablished = true;
                    }
                    _store.Save(_config);
                }
            }
            else
            {
                // Storage is enabled in the config but a write failed: baseline cursors still
                // advance because those items are never announced, while other cursors wait for
                // the delivery below.
                if (_config.LocalStorageEnabled)
                {
                    UpdateCheckLog.Write("local-storage-cursor-held reason=write-failed");
                    localStorageFault = true;
                    overview.LocalStorage = new ConnectionComponentStatus(
                        ConnectionComponentState.Faulted,
                        "Защищённая локальная копия сейчас не создаётся.");
                    stateChanged = false;
                    if (establishPlatformBaseline)
                    {
                        _config.LastSeenPlatformLeadId = nextPlatformCursor;
                        if (platformBaselineComplete)
                        {
                            _config.PlatformLeadBaselineEstablished = true;
                        }
                        stateChanged = true;
                    }
                    if (establishSiteBaseline)
                    {
                        _config.LastSeenAppointmentId = nextSiteCursor;
                        if (siteBaselineComplete)
                        {
                            _config.SiteAppointmentBaselineEstablished = true;
                        }
                        stateChanged = true;
                    }
                    // Falls back to direct delivery from the fetched items; each source's cursor
                    // advances only if all deliveries succeeded and that source contributed items,
                    // e.g. delivered platform leads alone move LastSeenPlatformLeadId while
                    // LastSeenAppointmentId stays.
                    itemsToNotify = notificationItems;
                    if (itemsToNotify.Count > 0)
                    {
                        var delivery = await DeliverAppointmentNotificationsAsync(itemsToNotify);
                        displayedNotificationCount += delivery.Displayed;
                        if (delivery.AllDelivered)
                        {
                            if (!establishPlatformBaseline && notificationItems.Any(
                                item => item.FeedSource.Equals(
                                    "platform",
                                    StringComparison.OrdinalIgnoreCase)))
                            {
                                _config.LastSeenPlatformLeadId = nextPlatformCursor;
                                stateChanged = true;
                            }
                            if (!establishSiteBaseline && notificationItems.Any(
                                item => item.FeedSource.Equals(
                                    "site",
                                    StringComparison.OrdinalIgnoreCase)))
                            {
                                _config.LastSeenAppointmentId = nextSiteCursor;
                                stateChanged = true;
                            }
                        }
                    }
                    else
                    {
                        // With nothing new to announce, this warning appears on each poll while
                        // writes keep failing.
                        ShowBalloon(
                            "Локальное хранилище RalreDex недоступно",
                            "Заявки остаются на сервере, но локальная защищённая копия сейчас не создаётся. Проверьте настройки хранилища.",
                            ToolTipIcon.Warning
                        );
                    }
                    // Saved only when a cursor or baseline flag moved in this branch.
                    if (stateChanged)
                    {
                        _store.Save(_config);
                    }
                }
            }

            // A success balloon appears only when requested and nothing was fetched, displayed or
            // pending.
            if (showSuccess && allItems.Count == 0 &&
                displayedNotificationCount == 0 &&
                itemsToNotify.Count == 0)
            {
                // The text follows the platform state; a site-only setup reports that the platform
                // is not configured, and unmatched states use the platform's own message.
                var message = overview.Platform.State switch
                {
                    ConnectionComponentState.Connected when overview.Site.State is
                        ConnectionComponentState.Unavailable or
                        ConnectionComponentState.Faulted or
                        ConnectionComponentState.AccessDenied =>
                            "Платформа RalreDex подключена. Сайт временно недоступен.",
                    ConnectionComponentState.Connected when rFluxEnabled => "Связь работает. Новых заявок нет.",
                    ConnectionComponentState.Connected => "Связь с RalreDex работает.",
                    ConnectionComponentState.AccessDenied =>
                        "Сервер RalreDex доступен, но права этого компьютера ограничены.",
                    ConnectionComponentState.NotConfigured => "Платформа RalreDex не настроена.",
                    _ => overview.Platform.Message
                };
                ShowBalloon(
                    _branding.DisplayName,
                    message,
                    overview.Platform.State == ConnectionComponentState.Connected
                        ? ToolTipIcon.Info
                        : ToolTipIcon.Warning
                );
            }
            // Stamped again so the recorded time marks the end of the poll rather than its start.
            overview.ObservedAt = DateTimeOffset.Now;
            RecordConnectivityState(overview);
            if (overview.Platform.State == ConnectionComponentState.Connected)
            {
                // Only a connected platform resets the counter; in site-only mode the platform is
                // NotConfigured, so each poll takes the else branch and increments it.
                _consecutiveErrors = 0;
                // Shorten caps the tray text at 63 characters.
                _trayIcon.Text = Shorten(
                    localStorageFault
                        ? _branding.DisplayName + " — подключено, ошибка локальной копии"
                        : _branding.DisplayName + " — подключено",
                    63
                );
            }
            else
            {
                _consecutiveErrors++;
                // PlatformText's leading bullet and spaces are trimmed before it is appended.
                _trayIcon.Text = Shorten(_branding.DisplayName + " — " + overview.PlatformText().TrimStart('●', ' '), 63);
                // The unavailable warning is limited to the 1st poll and every 10th after it, e.g.
                // counts 1, 10 and 20.
                if (overview.Platform.State == ConnectionComponentState.Unavailable &&
                    (_consecutiveErrors == 1 || _consecutiveErrors % 10 == 0))
                {
                    ShowBalloon(
                        "Нет связи с RalreDex",
                        overview.Platform.Message,
                        ToolTipIcon.Warning
                    );
                }
            }
        }
        catch (Exception exception)
        {
            // Reached for errors not caught per source, such as a storage call throwing; parts
            // still Unknown are filled from the exception before the state is recorded.
            _consecutiveErrors++;
            var message = UserErrorText.ForConnection(exception);
            overview.ObservedAt = DateTimeOffset.Now;
            if (platformConfigured && overview.Platform.State == ConnectionComponentState.Unknown)
            {
                overview.Platform = ConnectionComponentStatus.FromException(exception);
            }
            overview.LocalStorage = PreserveOrFault(overview.LocalStorage, exception);
            _trayIcon.Text = Shorten(_branding.DisplayName + " — ошибка проверки", 63);
            RecordConnectivityState(overview);
            // A manual check always reports the failure; background polls follow the same
            // 1st-and-every-10th rule.
            if (showSuccess || _consecutiveErrors == 1 || _consecutiveErrors % 10 == 0)
            {
                ShowBalloon(
                    overview.Platform.State == ConnectionComponentState.Unavailable
                        ? "Нет связи с RalreDex"
                        : "Не удалось проверить один из компонентов RalreDex",
                    message,
                    ToolTipIcon.Warning
                );
            }
        }
        finally
        {
            displayedNotificationCount = 0;
            try
            {
                // Nested finally blocks make the heartbeat, the persisted notification and the
                // flag reset each run even when the step before throws; _polling is cleared last
                // so no new poll starts during them.
                await SendPlatformHeartbeatAsync();
            }
            finally
            {
                try
                {
                    await DeliverPersistedAppointmentNotificationsAsync();
                }
                finally
                {
                    _polling = false;
                }
            }
        }
    }

    /// <summary>
    /// Rebuilt from scratch from LoadedModules; each module submenu lists its commands, then a
    /// status item for integration modules, then Configure when supported, with separators between
    /// groups.
    /// </summary>
    void BuildModulesMenu()
    {
        _modulesMenu.DropDownItems.Clear();
        foreach (var module in _moduleManager.LoadedModules)
        {
            var item = new ToolStripMenuItem($"{module.Metadata.DisplayName}  {module.Metadata.Version}")
            {
                ToolTipText = module.Metadata.Description
            };
            foreach (var command in module.Commands)
            {
                var commandItem = new ToolStripMenuItem(command.DisplayName);
                // Each closure captures the module and command ID of its own iteration.
                commandItem.Click += async (_, _) =>
                    await _moduleManager.ExecuteCommandAsync(module, command.Id);
                item.DropDownItems.Add(commandItem);
            }
            if (module is RalreDex.Agent.Extensibility.IAppointmentIntegrationModule integrationModule)
            {
                if (item.DropDownItems.Count > 0) item.DropDownItems.Add(new ToolStripSeparator());
                var status = new ToolStripMenuItem("Состояние: " + integrationModule.IntegrationSystem.DisplayName);
                status.Click += async (_, _) =>
                    await _moduleManager.ShowIntegrationStatusAsync(integrationModule);
                item.DropDownItems.Add(status);
            }
            if (module.Metadata.CanConfigure)
            {
                // Adds a separator before Configure only if something precedes it and that item is
                // not already a separator.
                if (item.DropDownItems.Count > 0 && item.DropDownItems[^1] is not ToolStripSeparator)
                {
                    item.DropDownItems.Add(new ToolStripSeparator());
                }
                var configureItem = new ToolStripMenuItem("Настроить…");
                // IntPtr.Zero is passed as the owner window handle.
                configureItem.Click += async (_, _) =>
                    await _moduleManager.ConfigureAsync(module, IntPtr.Zero);
                item.DropDownItems.Add(configureItem);
            }
            // A module with no commands, status or settings is still listed, but disabled.
            if (item.DropDownItems.Count == 0) item.Enabled = false;
            _modulesMenu.DropDownItems.Add(item);
        }
        // The placeholder keeps the submenu from being empty when no module loaded.
        if (_modulesMenu.DropDownItems.Count == 0)
        {
            _modulesMenu.DropDownItems.Add(new ToolStripMenuItem("Модули не найдены") { Enabled = false });
        }
    }

    /// <summary>
    /// Without local storage there is nothing to mirror, so LFlux reports connected without
    /// contacting the server.
    /// </summary>
    async Task<ConnectionComponentStatus> SyncLFluxLocalStorageAsync()
    {
        if (!_localStorage.IsEnabled) return ConnectionComponentStatus.Connected();
        try
        {
            using var platform = new PlatformApiClient(_config);
            var seenConversationIds = new HashSet<Guid>();
            var threadsToSync = new List<LFluxConversation>();
            int offset = 0;
            // Reads conversation pages of 250 by offset, at most 1,000 pages, removing IDs already
            // seen; it stops on a page with no new IDs, when HasMore is not true, when NextOffset
            // is missing, or when it does not move forward, e.g. offset 250 answered with
            // NextOffset 250 ends the loop.
            for (int pageNumber = 0; pageNumber < 1_000; pageNumber++)
            {
                var feed = await platform.GetLFluxConversationsAsync(null, limit: 250, offset: offset);
                var newItems = feed.Items.Where(item => seenConversationIds.Add(item.Id)).ToArray();
                if (newItems.Length == 0) break;
                // Storage returns the conversations from this page whose threads need fetching.
                var pageResult = await _localStorage.StoreLFluxConversationsAsync(newItems);
                threadsToSync.AddRange(pageResult);
                if (feed.HasMore != true ||
                    feed.NextOffset is not { } nextOffset ||
                    nextOffset <= offset)
                    break;
                offset = nextOffset;
            }

            // Bound latency during reconnect backlogs.
            foreach (var item in threadsToSync.GroupBy(item => item.Id).Select(group => group.First()).Take(10))
            {
                // Only the first entry per ID is kept; a failing thread fetch or store is logged
                // and skipped, and the status stays connected.
                try
                {
                    var thread = await platform.GetLFluxConversationAsync(item.Id);
                    await _localStorage.StoreLFluxThreadAsync(thread);
                }
                catch (Exception exception)
                {
                    UpdateCheckLog.Write(
                        $"local-storage-sync-error kind=lflux-thread code={UpdateCheckLog.ErrorCode(exception)}");
                }
            }
            return ConnectionComponentStatus.Connected();
        }
        catch (Exception exception)
        {
            UpdateCheckLog.Write(
                $"local-storage-sync-error kind=lflux-list code={UpdateCheckLog.ErrorCode(exception)}");
            return ConnectionComponentStatus.FromException(exception);
        }
    }

    /// <summary>
    /// Storing an empty list only reads back the pending notifications; at most one is delivered
    /// per poll, so a backlog of five needs at least five polls.
    /// </summary>
    async Task<(int Displayed, bool AllDelivered)> DeliverPersistedAppointmentNotificationsAsync()
    {
        if (!_localStorage.IsEnabled) return (0, true);
        var write = await _localStorage.StoreAppointmentsAsync(Array.Empty<Appointment>(), false);
        if (!write.Success) return (0, false);
        return await DeliverAppointmentNotificationsAsync(write.PendingNotifications.Take(1).ToArray());
    }

    /// <summary>
    /// Delivers in order and stops at the first failure, returning how many were shown; with
    /// storage on, each success is marked at once so a later retry resumes after the last marked
    /// item.
    /// </summary>
    async Task<(int Displayed, bool AllDelivered)> DeliverAppointmentNotificationsAsync(
        IReadOnlyList<Appointment> appointments)
    {
        if (appointments.Count == 0) return (0, true);
        var displayed = 0;
        foreach (var appointment in appointments)
        {
            // Platform leads go through the coordinator with the current session state and a
            // module fallback; when it asks for legacy delivery the modules are called directly.
            var platformAppointment = appointment.FeedSource.Equals("platform", StringComparison.OrdinalIgnoreCase);
            var delivered = false;
            if (platformAppointment)
            {
                var deliveryOutcome = await _desktopNotificationDelivery.DeliverAsync(
                    new DesktopNotificationItem
                    {
                        Kind = "rflux",
                        ItemId = appointment.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    },
                    InteractiveSession.CanShowDesktopNotifications(),
                    () => _moduleManager.NotifyAppointmentsAsync(
                        new[] { ToModuleAppointment(appointment) }));
                if (deliveryOutcome.Displayed) displayed++;
                if (deliveryOutcome.UseLegacyDelivery)
                {
                    delivered = await _moduleManager.NotifyAppointmentsAsync(new[] { ToModuleAppointment(appointment) });
                    if (delivered) displayed++;
                }
                else
                {
                    delivered = deliveryOutcome.Delivered;
                    if (!delivered)
                    {
                        UpdateCheckLog.Write(
                            "appointment-notification-held kind=platform reason=" +
                            deliveryOutcome.Reason);
                    }
                }
            }
            else
            {
                // Site appointments are handed straight to the modules.
                delivered = await _moduleManager.NotifyAppointmentsAsync(
                    new[] { ToModuleAppointment(appointment) });
                if (delivered) displayed++;
            }
            if (!delivered)
            {
                UpdateCheckLog.Write("appointment-notification-failed kind=desktop");
                return (displayed, false);
            }
            if (_localStorage.IsEnabled &&
                !await _localStorage.MarkAppointmentNotificationsDeliveredAsync(new[] { appointment }))
            {
                UpdateCheckLog.Write("local-storage-notification-state reason=delivery-not-marked");
                return (displayed, false);
            }
            // A 300 ms pause separates consecutive notifications when more than one is delivered.
            if (appointments.Count > 1) await Task.Delay(300);
        }
        return (displayed, true);
    }

    /// <summary>
    /// Copies the fields modules receive, including FeedSource.
    /// </summary>
    static RalreDex.Agent.Extensibility.AppointmentInfo ToModuleAppointment(Appointment item)
    {
        return new RalreDex.Agent.Extensibility.AppointmentInfo(
            item.Id,
            item.PatientName,
            item.Phone,
            item.Email,
            item.Doctor,
            item.AppointmentAt,
            item.Comment,
            item.AdminUrl,
            item.FeedSource);
    }

    void OpenAppointmentsPage()
    {
        // Does nothing if the site URL does not normalize; the admin path is resolved relative to
        // the normalized URL.
        if (!RalreDexSiteClient.TryNormalizeSiteUrl(_config.SiteUrl, out var siteUrl)) return;
        OpenUrl(new Uri(siteUrl, "wp-admin/edit.php?post_type=ralredex_appointment").ToString());
    }

    void OpenLocalStorageDirectory()
    {
        var directory = _localStorage.StorageDirectory;
        // A blank path or a folder not created yet gets a message instead of opening Explorer.
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            MessageBox.Show(
                "Локальное хранилище пока не создано.", "RalreDex Agent",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The path is quoted so a folder with spaces is passed as one argument.
        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + directory + "\"")
        {
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Keeps a single window: a new one is built when none exists or the old one was disposed;
    /// otherwise the existing one is focused, reloaded when an appointment is targeted, restored
    /// from minimized and brought to the front.
    /// </summary>
    void ShowAppointments(long appointmentId = 0, string? appointmentSource = null)
    {
        try
        {
            if (_appointmentsForm is null || _appointmentsForm.IsDisposed)
            {
                _appointmentsForm = new AppointmentsForm(
                    () => _config.Clone(false),
                    _localStorage,
                    SaveWorkplaceProfile);
                // Clearing the field on close lets the next call build a fresh window.
                _appointmentsForm.FormClosed += (_, _) => _appointmentsForm = null;
                // Applied before Show so the window opens with the latest poll result.
                ApplyLastConnectionState(_appointmentsForm);
                if (appointmentId > 0) _appointmentsForm.FocusAppointment(appointmentId, appointmentSource);
                _appointmentsForm.Show();
            }
            else
            {
                if (appointmentId > 0)
                {
                    _appointmentsForm.FocusAppointment(appointmentId, appointmentSource);
                    _ = _appointmentsForm.ReloadAsync();
                }
                if (_appointmentsForm.WindowState == FormWindowState.Minimized)
                {
                    _appointmentsForm.WindowState = FormWindowState.Normal;
                }
                ApplyLastConnectionState(_appointmentsForm);
                _appointmentsForm.Show();
                _appointmentsForm.BringToFront();
                _appointmentsForm.Activate();
            }
        }
        catch (Exception exception)
        {
            // A window that failed while being built or shown is disposed and forgotten so the
            // next call starts over, and the tray keeps running.
            var invalidFormToClose = _appointmentsForm;
            _appointmentsForm = null;
            try { invalidFormToClose?.Dispose(); } catch { }
            UpdateCheckLog.Write("ui-error area=appointments " + UpdateCheckLog.ErrorCode(exception));
            MessageBox.Show(
                "Не удалось открыть рабочее окно RalreDex. Приложение продолжает работать в области уведомлений.\n\n" +
                    UserErrorText.FromException(
                        exception,
                        "Не удалось выполнить операцию. Повторите попытку позже."
                    ),
                "RalreDex Agent",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error
            );
        }
    }

    /// <summary>
    /// Stores a clone of the overview and pushes it to the window if one is open.
    /// </summary>
    void RecordConnectivityState(ConnectionOverview overview)
    {
        _lastConnectivityState = overview.Clone();
        ApplyLastConnectionState(_appointmentsForm);
    }

    void ApplyLastConnectionState(AppointmentsForm? form)
    {
        // Without a window or a first recorded poll there is nothing to apply.
        if (form is null || _lastConnectivityState is null) return;
        form.SetConnectivityState(_lastConnectivityState);
    }

    /// <summary>
    /// An explicit ControlPanelUrl takes precedence; otherwise the site's admin page is used, and
    /// nothing opens when the site URL does not normalize.
    /// </summary>
    void OpenDirectorPanel()
    {
        if (!string.IsNullOrWhiteSpace(_config.ControlPanelUrl))
        {
            OpenUrl(_config.ControlPanelUrl);
            return;
        }
        if (!RalreDexSiteClient.TryNormalizeSiteUrl(_config.SiteUrl, out var siteUrl)) return;
        OpenUrl(new Uri(siteUrl, "wp-admin/admin.php?page=ralredex-control").ToString());
    }

    /// <summary>
    /// Appointment links open the appointments window focused on that item, http and https links
    /// open the browser, and any other value yields no click action.
    /// </summary>
    Action? ResolveNotificationAction(string? actionUrl)
    {
        if (TryGetAppointmentTarget(actionUrl, out var id, out var source))
        {
            return () => ShowAppointments(id, source);
        }
        if (Uri.TryCreate(actionUrl, UriKind.Absolute, out var action) &&
            (action.Scheme == Uri.UriSchemeHttps || action.Scheme == Uri.UriSchemeHttp))
        {
            return () => OpenUrl(action.ToString());
        }
        return null;
    }

    /// <summary>
    /// Accepts the appointments scheme with one or two path segments: a lone positive number sets
    /// only the ID, while source/number also sets the source unescaped, trimmed and lowercased,
    /// e.g. "Site%20/42" gives source "site" and ID 42; zero, negative, non-numeric or three
    /// segments return false.
    /// </summary>
    static bool TryGetAppointmentTarget(
        string? actionUrl, out long appointmentId, out string appointmentSource)
    {
        appointmentId = 0;
        appointmentSource = string.Empty;
        const string scheme = "ralredex://appointments/";
        if (string.IsNullOrWhiteSpace(actionUrl) ||
            !actionUrl.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
            return false;
        var parts = actionUrl[scheme.Length..]
            .Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 1)
        {
            return long.TryParse(parts[0], out appointmentId) && appointmentId > 0;
        }
        if (parts.Length != 2 ||
            !long.TryParse(parts[1], out appointmentId) || appointmentId <= 0)
            return false;
        appointmentSource = Uri.UnescapeDataString(parts[0]).Trim().ToLowerInvariant();
        return true;
    }

    /// <summary>
    /// The action is cleared before it runs, so a click runs it at most once and a balloon shown by
    /// the action keeps its own handler.
    /// </summary>
    void InvokeBalloonClickAction()
    {
        var action = _balloonClickAction;
        _balloonClickAction = null;
        action?.Invoke();
    }

    /// <summary>
    /// Opens through the shell; start failures are swallowed.
    /// </summary>
    static void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url)
            {
                UseShellExecute = true
            });
        }
        catch { }
    }
    /// <summary>
    /// Returns false and keeps the previous click action when no interactive desktop session can
    /// show notifications; otherwise the action is replaced, a null one clearing it, and the
    /// balloon shows with a 10-second timeout.
    /// </summary>
    bool ShowBalloon(
        string title,
        string text,
        ToolTipIcon icon,
        Action? clickAction = null)
    {
        if (!InteractiveSession.CanShowDesktopNotifications()) return false;
        _balloonClickAction = clickAction;
        _trayIcon.BalloonTipTitle = title;
        _trayIcon.BalloonTipText = text;
        _trayIcon.BalloonTipIcon = icon;
        _trayIcon.ShowBalloonTip(10_000);
        return true;
    }

    /// <summary>
    /// Copies only the workplace fields from the window's profile into the live config and saves
    /// it, e.g. an employee count of 0 becomes 1 and 80 becomes 50.
    /// </summary>
    void SaveWorkplaceProfile(AppConfig profile)
    {
        _config.WorkplaceMode = WorkplaceModes.Normalize(profile.WorkplaceMode);
        _config.PhysicalWorkstationId = profile.PhysicalWorkstationId;
        _config.WorkplaceProfileLabel = profile.WorkplaceProfileLabel;
        _config.ExpectedEmployeeCount = Math.Clamp(profile.ExpectedEmployeeCount, 1, 50);
        _config.BoundOperatorId = profile.BoundOperatorId;
        _store.Save(_config);
    }

    /// <summary>
    /// Seconds are clamped and converted to milliseconds: 5 becomes 15,000 ms and 7,200 becomes
    /// 3,600,000 ms.
    /// </summary>
    void ApplyTimerInterval()
    {
        _timer.Interval = Math.Clamp(_config.PollIntervalSeconds, 15, 3_600) * 1_000;
    }

    /// <summary>
    /// Normalizes the branding, using defaults for a missing display name or notification title,
    /// then reloads the icon only when the logo URL changed.
    /// </summary>
    async Task ApplyBrandingAsync(ClientBranding branding)
    {
        _branding = new ClientBranding
        {
            CompanyName = branding.CompanyName?.Trim() ?? string.Empty,
            DisplayName = string.IsNullOrWhiteSpace(branding.DisplayName)
                ? "RalreDex" : branding.DisplayName.Trim(),
            NotificationTitle = string.IsNullOrWhiteSpace(branding.NotificationTitle)
                ? "Новая запись к врачу" : branding.NotificationTitle.Trim(),
            LogoUrl = branding.LogoUrl?.Trim() ?? string.Empty
        };
        if (string.Equals(_loadedLogoUrl, _branding.LogoUrl, StringComparison.Ordinal)) return;
        // Recorded before the await, so a load that yields no icon or throws is not retried until
        // the URL changes.
        _loadedLogoUrl = _branding.LogoUrl;
        var icon = await _brandingIconLoader.TryLoadAsync(_branding.LogoUrl);
        var previous = _brandIcon;
        _brandIcon = icon;
        // The tray switches to the new icon, or back to the application icon when none was loaded,
        // before the old one is disposed.
        _trayIcon.Icon = _brandIcon ?? _applicationIcon;
        previous?.Dispose();
    }

    /// <summary>
    /// Sends at most once a minute and only with the platform configured; _lastHeartbeat moves only
    /// after a successful send, so a failure is retried on the next poll, and errors are swallowed.
    /// </summary>
    async Task SendPlatformHeartbeatAsync()
    {
        if (!PlatformConfigured() ||
            DateTimeOffset.UtcNow - _lastHeartbeat < TimeSpan.FromMinutes(1))
            return;
        try
        {
            using var platform = new PlatformApiClient(_config);
            var integrations = await _moduleManager.GetIntegrationHeartbeatsAsync();
            // Modules are reported as id@version strings.
            var modules = _moduleManager.LoadedModules
                .Select(module => $"{module.Metadata.Id}@{module.Metadata.Version}")
                .ToArray();
            var desktopAvailable = InteractiveSession.CanShowDesktopNotifications();
            await platform.SendHeartbeatAsync(
                integrations,
                modules,
                ReadUpdateStatus(),
                desktopAvailable);
            _lastHeartbeat = DateTimeOffset.UtcNow;
        }
        catch { }
    }

    /// <summary>
    /// Skips with a log line, and a message only for manual checks, while the updater launches,
    /// another check runs, or updates are not configured; otherwise it fetches the manifest for the
    /// configured channel and reports being current, launches a mandatory update or offers an
    /// optional one.
    /// </summary>
    async Task CheckForUpdatesAsync(UpdateCheckKind kind)
    {
        var manual = kind == UpdateCheckKind.Manual;
        bool launchAttempted = false;
        if (_updaterLaunching)
        {
            UpdateCheckLog.Write($"check-skipped kind={kind} reason=updater-running");
            if (manual)
            {
                MessageBox.Show(
                    "Установщик обновления уже запущен. Дождитесь перезапуска RalreDex.",
                    "Обновление RalreDex",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            return;
        }
        if (_checkingForUpdates)
        {
            UpdateCheckLog.Write($"check-skipped kind={kind} reason=check-running");
            if (manual)
            {
                MessageBox.Show(
                    "Проверка обновлений уже выполняется.",
                    "Обновление RalreDex",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            return;
        }
        if (!UpdateConfigured())
        {
            UpdateCheckLog.Write($"check-skipped kind={kind} reason=platform-not-configured");
            if (manual)
            {
                MessageBox.Show(
                    "Сервер обновлений не подключён. Откройте настройки и зарегистрируйте этот компьютер в RalreDex.",
                    "Обновление RalreDex",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
            return;
        }
        _checkingForUpdates = true;
        // The three-part version, e.g. 2.4.1, or 0.0.0 when the assembly has none.
        var currentVersion =
            Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ??
            "0.0.0";
        UpdateCheckLog.Write(
            $"check-started kind={kind} current={currentVersion} channel={_config.UpdateChannel}");
        try
        {
            using var platform = new PlatformApiClient(_config);
            var manifest = await platform.GetUpdateManifestAsync(
                _config.UpdateChannel
            );
            if (!manifest.UpdateAvailable)
            {
                UpdateCheckLog.Write($"check-current kind={kind} current={currentVersion}");
                if (manual)
                {
                    MessageBox.Show(
                        "Установлена актуальная версия RalreDex " + currentVersion + ".",
                        "Обновление RalreDex",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
                return;
            }

            UpdateCheckLog.Write(
                $"check-available kind={kind} target={manifest.Version} mandatory={manifest.Mandatory}");
            if (manifest.Mandatory)
            {
                // A mandatory update is explained in a dialog, owned by the appointments window
                // when visible, for manual checks or a visible window; otherwise a balloon is
                // shown and the launch waits three seconds.
                var appointmentsWindowVisible = _appointmentsForm is not null &&
                    !_appointmentsForm.IsDisposed && _appointmentsForm.Visible;
                if (manual || appointmentsWindowVisible)
                {
                    var message = FormatReleaseDetails(manifest) +
                        "\n\nЭто обязательное обновление. RalreDex останется работать, пока пакет скачивается и проверяется. Затем приложение коротко перезапустится.";
                    if (appointmentsWindowVisible && _appointmentsForm is not null)
                    {
                        MessageBox.Show(_appointmentsForm, message,
                            "Обязательное обновление RalreDex",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    else
                    {
                        MessageBox.Show(message,
                            "Обязательное обновление RalreDex",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
                else
                {
                    ShowBalloon("Обязательное обновление RalreDex",
                        "Версия " + manifest.Version +
                        " будет установлена автоматически. Приложение перезапустится.",
                        ToolTipIcon.Warning);
                    await Task.Delay(TimeSpan.FromSeconds(3));
                }
                // Set before launching so a launch failure also shows the error dialog.
                launchAttempted = true;
                await LaunchUpdaterAsync(manifest.Version, "mandatory");
                return;
            }

            // A manual check asks before installing; a background check announces each new version
            // once by balloon, and clicking it starts a manual check.
            if (manual)
            {
                var result = MessageBox.Show(
                    FormatReleaseDetails(manifest) +
                        "\n\nУстановить обновление сейчас?",
                    "Обновление RalreDex",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information);
                if (result == DialogResult.Yes)
                {
                    launchAttempted = true;
                    await LaunchUpdaterAsync(manifest.Version, "manual");
                }
                else
                {
                    UpdateCheckLog.Write("update-deferred target=" + manifest.Version);
                }
            }
            else if (!string.Equals(
                _lastNotifiedUpdateVersion,
                manifest.Version,
                StringComparison.OrdinalIgnoreCase
            ))
            {
                _lastNotifiedUpdateVersion = manifest.Version;
                ShowBalloon(
                    "Доступно обновление RalreDex",
                    "Версия " + manifest.Version + " готова к установке. Нажмите на уведомление, чтобы посмотреть изменения.",
                    ToolTipIcon.Info,
                    () => _ = CheckForUpdatesAsync(UpdateCheckKind.Manual)
                );
            }
        }
        catch (Exception exception)
        {
            // Resetting the launch flag lets later checks run after a failed launch.
            _updaterLaunching = false;
            UpdateCheckLog.Write(
                $"check-error kind={kind} {UpdateCheckLog.ErrorCode(exception)}");
            if (manual || launchAttempted)
            {
                MessageBox.Show(
                    "Обновление не было запущено. RalreDex продолжает работать.\n\n" +
                        UserErrorText.FromException(
                            exception,
                            "Не удалось проверить или запустить обновление."
                        ),
                    "Ошибка обновления RalreDex",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }
        finally
        {
            // The flag stays set for the whole updater wait; after a successful launch this runs
            // after Exit has already been called.
            _checkingForUpdates = false;
        }
    }

    /// <summary>
    /// Runs the updater from a copy in a fresh temp folder named from the process ID and a new
    /// GUID, passes the install details as named arguments and waits up to 12 minutes for the ready
    /// file; on any failure the process tree is killed, the schedule restarted, the folder removed
    /// and the exception rethrown to CheckForUpdatesAsync.
    /// </summary>
    async Task LaunchUpdaterAsync(string targetVersion, string reason)
    {
        // A second call during a launch returns without doing anything.
        if (_updaterLaunching) return;
        _updaterLaunching = true;
        string? updaterDirectory = null;
        Process? process = null;
        try
        {
            // No scheduled checks fire while the updater is being prepared.
            StopUpdateSchedule();
            var sourceUpdater = Path.Combine(
                AppContext.BaseDirectory,
                "RalreDex.Updater.exe");
            // The updater must sit in the agent's base directory.
            if (!File.Exists(sourceUpdater))
            {
                throw new FileNotFoundException(
                    "RalreDex.Updater.exe отсутствует рядом с приложением.",
                    sourceUpdater);
            }
            updaterDirectory = Path.Combine(
                Path.GetTempPath(),
                "RalreDex",
                "Updater",
                Environment.ProcessId + "-" + Guid.NewGuid().ToString("N")
            );
            Directory.CreateDirectory(updaterDirectory);
            var updater = Path.Combine(
                updaterDirectory,
                "RalreDex.Updater.exe"
            );
            File.Copy(sourceUpdater, updater, true);
            var readyFile = Path.Combine(
                updaterDirectory,
                "prepared.ready"
            );
            var stateDirectory = Path.Combine(
                AppContext.BaseDirectory,
                ".ralredex-update"
            );
            Directory.CreateDirectory(stateDirectory);
            // Uniquely named file in the state folder under the install directory, passed to the
            // updater as post-ready-file.
            var postReadyFile = Path.Combine(
                stateDirectory,
                "agent-ready-" + Guid.NewGuid().ToString("N") + ".json"
            );
            var currentVersion =
                Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ??
                "0.0.0";
            // Launched directly with no window, working in the temp folder.
            var startInfo = new ProcessStartInfo(updater)
            {
                UseShellExecute = false,
                WorkingDirectory = updaterDirectory,
                CreateNoWindow = true
            };
            // Each pair becomes --name followed by its value, including this process ID as the
            // parent.
            foreach (var item in new[]
            {
                ("server", _config.UpdateServerUrl),
                ("token-file", _store.UpdateTokenPath),
                ("public-key-file", _store.UpdatePublicKeyPath),
                ("current-version", currentVersion),
                ("product", "ralredex-agent"),
                ("channel", _config.UpdateChannel),
                ("platform", ApplicationInfo.UpdatePlatform),
                ("install-dir", AppContext.BaseDirectory),
                ("executable", "RalreDex.Agent.exe"),
                ("parent-pid", Environment.ProcessId.ToString()),
                ("ready-file", readyFile),
                ("post-ready-file", postReadyFile)
            })
            {
                startInfo.ArgumentList.Add("--" + item.Item1);
                startInfo.ArgumentList.Add(item.Item2);
            }
            // Mono ignores ArgumentList: the same arguments go into Arguments, quoted as Windows does.
            startInfo.Arguments = string.Join(" ", startInfo.ArgumentList.Select(argument => "\"" + System.Text.RegularExpressions.Regex.Replace(argument, @"(\\*)(""|$)", match => match.Groups[1].Value + match.Value.Replace("\"", "\\\"")) + "\""));
            // Arguments also carries the list as one string, each value in quotes with backslash
            // runs before a quote or the end doubled, e.g. C:\dir\ becomes "C:\dir\\".
            process = Process.Start(startInfo) ??
                throw new InvalidOperationException(
                    "Не удалось запустить RalreDex Updater.");
            UpdateCheckLog.Write(
                $"updater-started current={currentVersion} target={targetVersion} reason={reason} pid={process.Id}");

            // Checks every 250 ms; once the ready file appears it waits 200 ms, confirms the
            // updater is still running and then exits the agent.
            var deadline = DateTimeOffset.UtcNow.AddMinutes(12);
            while (DateTimeOffset.UtcNow < deadline)
            {
                if (File.Exists(readyFile))
                {
                    await Task.Delay(200);
                    if (process.HasExited)
                    {
                        throw new InvalidOperationException(
                            $"RalreDex Updater завершился до начала установки (код {process.ExitCode}).");
                    }
                    UpdateCheckLog.Write(
                        $"updater-ready target={targetVersion} pid={process.Id}");
                    Exit();
                    return;
                }
                // An updater that exits before writing the ready file is a failure, reported with
                // its exit code.
                if (process.HasExited)
                {
                    throw new InvalidOperationException(
                        $"RalreDex Updater не подготовил обновление (код {process.ExitCode}).");
                }
                await Task.Delay(250);
            }
            throw new TimeoutException(
                "RalreDex Updater не подготовил обновление за 12 минут.");
        }
        catch
        {
            if (process is not null && !process.HasExited)
            {
                // Never leave a headless process alive if the restart gate was not reached.
                try
                {
                    process.Kill(entireProcessTree: true);
                    await process.WaitForExitAsync();
                }
                catch { }
            }
            // Reset before StartUpdateSchedule, which will not start while it is set.
            _updaterLaunching = false;
            StartUpdateSchedule();
            TryCleanupUpdaterDirectory(updaterDirectory);
            throw;
        }
        finally
        {
            // Releases the Process handle in every outcome; this does not stop a running updater.
            process?.Dispose();
        }
    }

    static void TryCleanupUpdaterDirectory(string? updaterDirectory)
    {
        // Blank paths, as when the failure came before the folder was created, are skipped.
        if (string.IsNullOrWhiteSpace(updaterDirectory)) return;
        Program.TryCleanupUpdaterRunDirectory(updaterDirectory);
    }

    /// <summary>
    /// Stopping first resets both timers, so the startup check fires 45 seconds after each call.
    /// </summary>
    void StartUpdateSchedule()
    {
        StopUpdateSchedule();
        // Not started while updates are unconfigured or an updater launch is in progress.
        if (!UpdateConfigured() || _updaterLaunching) return;
        _startupUpdateTimer.Start();
        _periodicUpdateTimer.Start();
        UpdateCheckLog.Write("schedule-started startup-delay=45s periodic=6h");
    }

    void StopUpdateSchedule()
    {
        _startupUpdateTimer.Stop();
        _periodicUpdateTimer.Stop();
    }

    /// <summary>
    /// Configured when both the server URL and the device token are non-blank.
    /// </summary>
    bool PlatformConfigured()
    {
        return !string.IsNullOrWhiteSpace(_config.UpdateServerUrl) &&
            !string.IsNullOrWhiteSpace(_config.DeviceToken);
    }

    /// <summary>
    /// Update checks also need the update public key.
    /// </summary>
    bool UpdateConfigured()
    {
        return PlatformConfigured() &&
            !string.IsNullOrWhiteSpace(_config.UpdatePublicKeyPem);
    }

    /// <summary>
    /// The site needs both its URL and API key.
    /// </summary>
    bool SiteConfigured()
    {
        return !string.IsNullOrWhiteSpace(_config.SiteUrl) &&
            !string.IsNullOrWhiteSpace(_config.ApiKey);
    }
    /// <summary>
    /// Polling runs when either source is configured.
    /// </summary>
    bool HasAnySource() => SiteConfigured() || PlatformConfigured();

    /// <summary>
    /// Builds the heartbeat's update status from the status file under the install directory,
    /// falling back to installed with the running version and the executable's write time when the
    /// file is missing, unreadable or deserializes to null.
    /// </summary>
    static DeviceUpdateStatusPayload ReadUpdateStatus()
    {
        var current = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
        var path = Path.Combine(
            AppContext.BaseDirectory,
            ".ralredex-update",
            "update-status.json"
        );
        try
        {
            if (File.Exists(path))
            {
                var status = JsonSerializer.Deserialize<DeviceUpdateStatusPayload>(
                    File.ReadAllText(path),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true }
                );
                if (status is not null)
                {
                    // Unrecognized status strings map to unknown, so only the listed values are
                    // reported.
                    var normalized = status.Status?.Trim().ToLowerInvariant() switch
                    {
                        "installed" => "installed",
                        "available" => "available",
                        "downloaded" => "downloaded",
                        "installing" => "installing",
                        "rollback" => "rollback",
                        "error" => "error",
                        _ => "unknown"
                    };
                    // An invalid version falls back to the running version.
                    var version = SafeUpdateVersion(status.Version, current);
                    var message = normalized switch
                    {
                        "installed" => "Версия установлена и запущена.",
                        "available" => "Доступно обновление.",
                        "downloaded" => "Пакет обновления проверен и загружен.",
                        "installing" => "Выполняется установка обновления.",
                        "rollback" => "Выполнен откат обновления.",
                        "error" => "При обновлении произошла ошибка.",
                        _ => "Состояние обновления не распознано."
                    };
                    // Timestamps before 2020 or more than a day in the future are dropped.
                    DateTimeOffset? changed = status.ChangedAt is { } value &&
                        value >= new DateTimeOffset(2020, 1, 1, 0, 0, 0, TimeSpan.Zero) &&
                        value <= DateTimeOffset.UtcNow.AddDays(1)
                        ? value
                        : null;
                    return new DeviceUpdateStatusPayload(
                        normalized,
                        version,
                        message,
                        changed);
                }
            }
        }
        catch { }
        return new DeviceUpdateStatusPayload(
            "installed",
            current,
            "Текущая версия запущена.",
            File.GetLastWriteTimeUtc(Application.ExecutablePath));
    }

    /// <summary>
    /// Trims and parses, returning the fallback for blank, over-32-character or unparsable input;
    /// e.g. " 01.2.3 " gives 1.2.3 and "latest" gives the fallback.
    /// </summary>
    static string SafeUpdateVersion(string? candidate, string fallback)
    {
        var value = candidate?.Trim();
        return string.IsNullOrWhiteSpace(value) ||
            value.Length > 32 ||
            !Version.TryParse(value, out var parsed)
                ? fallback
                : parsed.ToString();
    }

    /// <summary>
    /// Joins the headline, mandatory note, summary, bulleted features, fixes, important changes and
    /// compatibility with blank lines; ReleaseNotes is added only when nothing but the headline
    /// would otherwise appear.
    /// </summary>
    static string FormatReleaseDetails(PlatformUpdateManifest manifest)
    {
        var parts = new List<string>
        {
            "Доступна версия " + manifest.Version + "."
        };
        if (manifest.Mandatory)
        {
            parts.Add("Обновление обязательное и будет установлено без возможности отложить его.");
        }
        if (!string.IsNullOrWhiteSpace(manifest.Summary))
        {
            parts.Add(manifest.Summary.Trim());
        }
        if (manifest.NewFeatures.Count > 0)
        {
            parts.Add("Новые функции:\n• " +
                string.Join("\n• ", manifest.NewFeatures));
        }
        if (manifest.Fixes.Count > 0)
        {
            parts.Add("Исправления:\n• " +
                string.Join("\n• ", manifest.Fixes));
        }
        if (manifest.ImportantChanges.Count > 0)
        {
            parts.Add("Важные изменения:\n• " +
                string.Join("\n• ", manifest.ImportantChanges));
        }
        if (!string.IsNullOrWhiteSpace(manifest.Compatibility))
        {
            parts.Add("Совместимость:\n" +
                manifest.Compatibility.Trim());
        }
        if (!string.IsNullOrWhiteSpace(manifest.ReleaseNotes) && parts.Count == 1)
        {
            parts.Add(manifest.ReleaseNotes.Trim());
        }
        return string.Join("\n\n", parts);
    }

    /// <summary>
    /// Keeps maxLength - 1 characters plus an ellipsis, e.g. a 70-character text with 63 becomes 62
    /// characters and "…".
    /// </summary>
    static string Shorten(string value, int maxLength)
    {
        return value.Length > maxLength ? value[..(maxLength - 1)] + "…" : value;
    }

    /// <summary>
    /// Timers are stopped before anything is disposed so no tick runs against disposed objects; the
    /// icon is hidden before disposal, and ExitThread ends the message loop.
    /// </summary>
    void Exit()
    {
        _timer.Stop();
        StopUpdateSchedule();
        _startupUpdateTimer.Dispose();
        _periodicUpdateTimer.Dispose();
        _appointmentsForm?.Close();
        _moduleManager.Dispose();
        _localStorage.Dispose();
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
        _brandIcon?.Dispose();
        _brandingIconLoader.Dispose();
        _applicationIcon.Dispose();
        ExitThread();
    }

    /// <summary>
    /// Exposes the same teardown as Exit to other code in the assembly.
    /// </summary>
    internal void ShutdownForFailedStartup() => Exit();

    /// <summary>
    /// Keeps a status a poll step already set, and turns one still Unknown into Faulted with the
    /// exception's user message.
    /// </summary>
    internal static ConnectionComponentStatus PreserveOrFault(
        ConnectionComponentStatus current,
        Exception exception)
    {
        return current.State != ConnectionComponentState.Unknown ? current :
            new ConnectionComponentStatus(
                ConnectionComponentState.Faulted,
                UserErrorText.FromException(
                    exception,
                    "Не удалось выполнить операцию. Повторите попытку позже."));
    }
}
