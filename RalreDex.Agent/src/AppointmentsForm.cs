/*
 * Main workstation window: it shows the RFlux request list, the LFlux inbox, an optional
 * free-slots page and a director page as tabs, and asks the platform's license answer which of
 * them appear as live or locked pages. On Shown it runs product configuration first, then loads
 * operators and starts the one-minute configuration timer, then loads requests. Requests come from
 * the platform and site feeds, are merged with local-copy rows for any failed feed, deduplicated,
 * sorted and filtered into the grid. Every async path records `_lifetimeGeneration` before
 * awaiting and checks it through `CanUseUi` afterwards. Each load step writes one component of
 * `_connectivity`, and `SetConnectivityState` turns that into the two header status labels.
 */
using System.Drawing;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Windows.Forms;

namespace RalreDex.Agent;

/// <summary>
/// One form owns all the child controls. `_operatorActions` is passed to the inbox and free-slots
/// controls, so the operator list and policy applied here reach those controls too.
/// </summary>
internal sealed class AppointmentsForm : Form
{
    private readonly Func<AppConfig> _configProvider;
    private readonly LocalStorageService? _localStorage;
    private readonly DataGridView _grid = new();
    private readonly TextBox _search = new();
    private readonly Label _connectionStatus = new();
    private readonly Label _componentStatus = new();
    private readonly Label _versionInfo = new();
    private readonly Label _countLabel = new();
    private readonly Label _detailsTitle = new();
    private readonly TextBox _detailsMessage = new();
    private readonly LinkLabel _rFluxSourceLink = new();
    private readonly Button _refreshButton = new();
    private readonly Button _openButton = new();
    private readonly Button _copyPhoneButton = new();
    private readonly Button _acceptButton = new();
    private readonly ComboBox _leadStatus = new();
    private readonly ComboBox _operatorSelector = new();
    private readonly Button _shiftButton = new();
    private readonly Label _shiftStatus = new();
    private readonly Label _shiftLabel = new();
    /// <summary>
    /// Merged and deduplicated requests, at most 500, newest first. `RenderRows` filters this list
    /// into the grid, and each grid row's Tag points back to one of its items.
    /// </summary>
    private readonly List<Appointment> _appointments = [];
    /// <summary>
    /// Shared operator state: the operator list, active shift members, the mutate permission and
    /// the bound operator. The inbox and free-slots controls get the same instance.
    /// </summary>
    private readonly OperatorActionCoordinator _operatorActions;
    private readonly ProductTabControl _productTabs = new();
    private readonly TabPage _rFluxPage = new("RFlux — быстрые заявки");
    private readonly TabPage _lFluxPage = new("LFlux — лайф-чат");
    /// <summary>
    /// The locked pages reuse the live pages' titles, so swapping one for the other in
    /// `SetProductVisibility` keeps the tab caption the same.
    /// </summary>
    private readonly TabPage _rFluxLockedPage = new("RFlux — быстрые заявки");
    private readonly TabPage _lFluxLockedPage = new("LFlux — лайф-чат");
    private readonly TabPage _emptyPage = new("RalreDex");
    private readonly TabPage _directorPage = new("Руководителю — аналитика");
    private readonly TabPage _stomFreeSlotsPage = new("Свободные окна");
    private readonly LFluxInboxControl _lFluxInbox;
    private readonly DirectorDashboardControl _directorDashboard;
    private readonly StomFreeSlotsControl? _stomFreeSlots;
    /// <summary>
    /// Interval of 60000 ms, so one tick per minute. The timer is started only after the first
    /// configuration on Shown finishes, and it is stopped and disposed in `Dispose`.
    /// </summary>
    private readonly System.Windows.Forms.Timer _productConfigurationTimer = new() { Interval = 60000 };
    /// <summary>
    /// Every platform, site and storage call that accepts a token receives this one. `Dispose`
    /// cancels it, so in-flight calls end with `OperationCanceledException`, which the handlers
    /// swallow only once the generation check fails.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCancellation = new();
    /// <summary>
    /// Re-entrancy guard for `RefreshAppointmentsAsync`. A call made while another is awaiting
    /// returns immediately, for example a Refresh click during the load started by Shown.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// Set only around the license call. A second `ConfigureProductsAsync` arriving meanwhile, from
    /// a timer tick or an availability event, returns without calling the platform again.
    /// </summary>
    private bool _configuringProducts;
    /// <summary>
    /// Starts as true because the constructor shows the live RFlux page. After that only
    /// `SetProductVisibility` changes it.
    /// </summary>
    private bool _rFluxEnabled = true;
    private bool _lFluxEnabled;
    /// <summary>
    /// True only after a successful license answer, and reset to false by the site-only LFlux
    /// branch. `ShouldLoadRFlux`, the failure fallbacks and the availability handler all read it.
    /// </summary>
    private bool _productConfigurationLoaded;
    private bool _directorEnabled;
    private bool _disposing;
    /// <summary>
    /// Incremented only in `Dispose`. Any continuation holding an older value stops touching
    /// controls.
    /// </summary>
    private int _lifetimeGeneration;
    /// <summary>
    /// A pending focus request. It survives refreshes until a rendered row matches it, and is then
    /// cleared by `SelectRequestedAppointment`.
    /// </summary>
    private long? _appointmentToSelect;
    private string _appointmentSourceToSelect = string.Empty;
    private readonly Action<AppConfig>? _profileSaver;
    private bool _changingShift;
    private bool _changingLead;
    /// <summary>
    /// Becomes true on the first `SetConnectivityState`. From then on, `SetConnectionPending` no
    /// longer overwrites real status with the connecting text.
    /// </summary>
    private bool _connectionStateKnown;
    /// <summary>
    /// Per-component snapshot covering the platform, site, RFlux, LFlux and local storage. Load
    /// steps mutate it in place and then publish it through `SetConnectivityState`.
    /// </summary>
    private ConnectionOverview _connectivity = new();

    public AppointmentsForm(
        Func<AppConfig> configProvider,
        LocalStorageService? localStorage = null,
        Action<AppConfig>? profileSaver = null)
    {
        _configProvider = configProvider;
        _localStorage = localStorage;
        _profileSaver = profileSaver;
        // All three child controls are built from the same config provider. The free-slots control
        // exists only in the Stom edition; otherwise the field stays null and every later use
        // checks for that.
        _operatorActions = new OperatorActionCoordinator(configProvider);
        _lFluxInbox = new LFluxInboxControl(configProvider, localStorage, _operatorActions);
        _directorDashboard = new DirectorDashboardControl(configProvider);
        _stomFreeSlots = ApplicationInfo.IsStomEdition
            ? new StomFreeSlotsControl(configProvider, _operatorActions)
            : null;

        Text = "RalreDex — рабочее место";
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(820, 520);
        ClientSize = new Size(1120, 700);
        BackColor = Color.FromArgb(255, 248, 243);
        Font = new Font("Segoe UI", 9F);
        // Falls back to a stock icon when no icon can be extracted from the executable.
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Information;

        _rFluxPage.BackColor = BackColor;
        _rFluxPage.Padding = new Padding(0);
        _rFluxPage.Controls.Add(BuildRFluxWorkspace());

        _lFluxPage.BackColor = BackColor;
        _lFluxPage.Padding = new Padding(12);
        _lFluxPage.Controls.Add(_lFluxInbox);
        _directorPage.BackColor = BackColor;
        _directorPage.Padding = new Padding(0);
        _directorPage.Controls.Add(_directorDashboard);
        if (_stomFreeSlots != null)
        {
            _stomFreeSlotsPage.BackColor = BackColor;
            _stomFreeSlotsPage.Padding = new Padding(0);
            _stomFreeSlotsPage.Controls.Add(_stomFreeSlots);
        }

        ConfigureLockedProductPage(
            _rFluxLockedPage,
            "RFlux пока не подключён",
            "Быстрые заявки с сайта появятся после включения продукта для вашей организации.");
        ConfigureLockedProductPage(
            _lFluxLockedPage,
            "LFlux пока не подключён",
            "Онлайн-чат появится после включения продукта или пробного периода для вашей организации.");
        _emptyPage.BackColor = BackColor;
        _emptyPage.Controls.Add(new Label
        {
            Text = "Для этого компьютера продукты RalreDex пока не подключены.",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.FromArgb(115, 95, 133),
            Font = new Font("Segoe UI Semibold", 13F)
        });
        // The initial tab set is the live RFlux page, the free-slots page for non-director roles,
        // and the locked LFlux page. The first `SetProductVisibility` call replaces the whole set.
        _productTabs.LFluxPage = _lFluxPage;
        _productTabs.TabPages.Add(_rFluxPage);
        // Director and owner roles never get the free-slots page here. `SetProductVisibility`
        // applies the same role rule and also drops the page when the director dashboard is
        // enabled.
        if (_stomFreeSlots != null && !IsDirectorRole(_configProvider().UserRole))
        {
            _productTabs.TabPages.Add(_stomFreeSlotsPage);
        }

        _productTabs.TabPages.Add(_lFluxLockedPage);
        _productTabs.SelectedIndexChanged += async (_, _) =>
        {
            // Every async UI handler captures the generation before awaiting. Dispose increments
            // it, so a continuation that resumes after the form closed sees a mismatch and stops
            // touching controls.
            var lifetimeGeneration = _lifetimeGeneration;
            if (!CanUseUi(lifetimeGeneration))
            {
                return;
            }

            _productTabs.Invalidate();
            // Only one page's activation runs per selection change. Every branch except LFlux
            // first deactivates the inbox, so it stops working while hidden.
            if (_productTabs.SelectedTab == _lFluxPage)
            {
                await _lFluxInbox.ActivateAsync();
            }
            else if (_stomFreeSlots != null && _productTabs.SelectedTab == _stomFreeSlotsPage)
            {
                _lFluxInbox.SetActive(false);
                await _stomFreeSlots.ActivateAsync();
            }
            else if (_productTabs.SelectedTab == _directorPage)
            {
                _lFluxInbox.SetActive(false);
                await _directorDashboard.ActivateAsync();
            }
            else
            {
                _lFluxInbox.SetActive(false);
            }
        };
        _lFluxInbox.UnreadCountChanged += count =>
        {
            if (CanUseUi(_lifetimeGeneration))
            {
                _productTabs.LFluxUnreadCount = count;
            }
        };
        // This event may arrive off the UI thread, so the work is posted with `BeginInvoke`. The
        // generation is checked again inside the posted delegate, because the form can close
        // between posting and running. `BeginInvoke` throws `InvalidOperationException` when the
        // window handle is gone, which is why that exception is caught.
        _lFluxInbox.AvailabilityChanged += available =>
        {
            var lifetimeGeneration = _lifetimeGeneration;
            if (!CanUseUi(lifetimeGeneration))
            {
                return;
            }

            if (InvokeRequired)
            {
                try
                {
                    if (CanUseUi(lifetimeGeneration) && IsHandleCreated)
                    {
                        BeginInvoke(new Action(() =>
                        {
                            if (!CanUseUi(lifetimeGeneration))
                            {
                                return;
                            }
                            // When LFlux becomes available, both tabs are shown only if no license
                            // answer has loaded yet; a loaded license keeps deciding visibility.
                            // When it becomes unavailable, the LFlux tab is locked while RFlux
                            // stays as it was. The platform is then asked again in the background
                            // with `preserveOnFailure` set and the LFlux probe off.
                            if (available)
                            {
                                if (!_productConfigurationLoaded)
                                {
                                    SetProductVisibility(true, true);
                                }
                            }
                            else
                            {
                                _lFluxInbox.SetProductEnabled(false);
                                SetProductVisibility(_rFluxEnabled, false);
                                _ = ConfigureProductsAsync(preserveOnFailure: true, false);
                            }
                        }));
                    }
                }
                catch (InvalidOperationException)
                {
                }
            }
            else
            {
                // Same branch logic as the posted delegate above, run directly when already on the
                // UI thread.
                if (available)
                {
                    if (!_productConfigurationLoaded)
                    {
                        SetProductVisibility(true, true);
                    }
                }
                else
                {
                    _lFluxInbox.SetProductEnabled(false);
                    SetProductVisibility(_rFluxEnabled, false);
                    _ = ConfigureProductsAsync(preserveOnFailure: true, false);
                }
            }
        };
        // Each tick re-reads the license with `preserveOnFailure: true`, so a transient failure
        // after a good answer leaves the tabs unchanged.
        _productConfigurationTimer.Tick += async (_, _) =>
            await RefreshProductConfigurationAsync(preserveOnFailure: true);
        Controls.Add(_productTabs);

        // The order matters: product configuration decides `_rFluxEnabled` and `_directorEnabled`
        // before the free slots are activated or requests are loaded. A generation check follows
        // each await because the window may close during any of them.
        Shown += async (_, _) =>
        {
            var lifetimeGeneration = _lifetimeGeneration;
            if (!CanUseUi(lifetimeGeneration))
            {
                return;
            }

            await RefreshProductConfigurationAsync(preserveOnFailure: false);
            if (!CanUseUi(lifetimeGeneration))
            {
                return;
            }

            _productConfigurationTimer.Start();
            // The free-slots page is activated only when that page is actually present, which
            // means not a director dashboard and not a director or owner role.
            if (_stomFreeSlots != null && !_directorEnabled && !IsDirectorRole(_configProvider().UserRole))
            {
                await _stomFreeSlots.ActivateAsync();
                if (!CanUseUi(lifetimeGeneration))
                {
                    return;
                }
            }

            if (_rFluxEnabled)
            {
                await RefreshAppointmentsAsync();
            }
        };
    }

    /// <summary>
    /// Five stacked rows: header 102 px, shift bar 54 px, toolbar 54 px, the grid taking all
    /// remaining height, and a 160 px details panel.
    /// </summary>
    private Control BuildRFluxWorkspace()
    {
        var workspace = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            Padding = new Padding(18),
            BackColor = BackColor
        };
        workspace.RowStyles.Add(new RowStyle(SizeType.Absolute, 102));
        workspace.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
        workspace.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
        workspace.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        workspace.RowStyles.Add(new RowStyle(SizeType.Absolute, 160));
        workspace.Controls.Add(BuildHeader(), 0, 0);
        workspace.Controls.Add(BuildShiftBar(), 0, 1);
        workspace.Controls.Add(BuildToolbar(), 0, 2);
        workspace.Controls.Add(BuildGrid(), 0, 3);
        workspace.Controls.Add(BuildDetails(), 0, 4);
        return workspace;
    }

    /// <summary>
    /// Fills a locked page with a white card holding a heading, a description plus a fixed
    /// licensing note, and a "not connected" badge, all placed at fixed positions.
    /// </summary>
    private void ConfigureLockedProductPage(TabPage page, string title, string description)
    {
        page.BackColor = BackColor;
        page.Padding = new Padding(24);
        var panel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            Padding = new Padding(36)
        };
        var heading = new Label
        {
            Text = title,
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 18F),
            ForeColor = Color.FromArgb(58, 23, 100),
            Location = new Point(36, 42)
        };
        var body = new Label
        {
            Text = description + Environment.NewLine +
                   "Управление лицензией выполняет руководитель или владелец компании в кабинете RalreDex.",
            AutoSize = false,
            Size = new Size(620, 82),
            Font = new Font("Segoe UI", 11F),
            ForeColor = Color.FromArgb(115, 95, 133),
            Location = new Point(38, 92)
        };
        var badge = new Label
        {
            Text = "Продукт не подключён",
            AutoSize = true,
            BackColor = Color.FromArgb(242, 235, 255),
            ForeColor = Color.FromArgb(74, 40, 139),
            Padding = new Padding(12, 7, 12, 7),
            Font = new Font("Segoe UI Semibold", 9F),
            Location = new Point(38, 188)
        };
        panel.Controls.AddRange([heading, body, badge]);
        page.Controls.Add(panel);
    }

    /// <summary>
    /// Ids of zero or less are ignored. The source is trimmed and lowercased; an empty source
    /// matches a row from any feed. For example, `FocusAppointment(42, " Site ")` stores 42 and
    /// "site", and waits for a row with Id 42 whose `FeedSource` equals "site" ignoring case. If no
    /// such row exists yet, the request stays pending until a later `RenderRows`.
    /// </summary>
    public void FocusAppointment(long appointmentId, string? appointmentSource = null)
    {
        if (appointmentId <= 0)
        {
            return;
        }

        if (_rFluxEnabled && _productTabs.TabPages.Contains(_rFluxPage))
        {
            _productTabs.SelectedTab = _rFluxPage;
        }

        _appointmentToSelect = appointmentId;
        _appointmentSourceToSelect = appointmentSource?.Trim().ToLowerInvariant() ?? string.Empty;
        SelectRequestedAppointment();
    }

    /// <summary>
    /// Runs the same sequence as Shown but keeps the current tabs on failure, and neither starts
    /// the timer nor touches the free slots.
    /// </summary>
    public async Task ReloadAsync()
    {
        var lifetimeGeneration = _lifetimeGeneration;
        if (!CanUseUi(lifetimeGeneration))
        {
            return;
        }

        await RefreshProductConfigurationAsync(preserveOnFailure: true);
        if (!CanUseUi(lifetimeGeneration))
        {
            return;
        }

        if (_rFluxEnabled)
        {
            await RefreshAppointmentsAsync();
        }
    }

    /// <summary>
    /// Changes only the platform component: the current snapshot is cloned and every other
    /// component keeps its value. A missing time becomes now, and a missing error becomes an empty
    /// message.
    /// </summary>
    public void SetConnectionState(
        bool connected,
        string? error = null,
        DateTimeOffset? observedAt = null)
    {
        var overview = _connectivity.Clone();
        overview.ObservedAt = observedAt ?? DateTimeOffset.Now;
        overview.Platform = connected
            ? ConnectionComponentStatus.Connected()
            : new ConnectionComponentStatus(ConnectionComponentState.Unavailable, error ?? string.Empty);
        SetConnectivityState(overview);
    }

    /// <summary>
    /// Ignored while the form is closing. Platform label colors: green when connected, red when
    /// unavailable, orange on denied access or a fault, muted otherwise.
    /// </summary>
    public void SetConnectivityState(ConnectionOverview overview)
    {
        if (_disposing || IsDisposed || Disposing)
        {
            return;
        }

        _connectivity = overview.Clone();
        _connectionStateKnown = true;
        _connectionStatus.Text = _connectivity.PlatformText();
        _connectionStatus.ForeColor = _connectivity.Platform.State switch
        {
            ConnectionComponentState.Connected => Color.FromArgb(32, 126, 75),
            ConnectionComponentState.Unavailable => Color.Firebrick,
            ConnectionComponentState.AccessDenied or ConnectionComponentState.Faulted => Color.FromArgb(184, 102, 0),
            _ => Color.FromArgb(115, 95, 133)
        };
        _componentStatus.Text = _connectivity.ComponentText();
        // The components line turns orange when any component reports a problem. The site counts
        // as a problem only when rate-limited or faulted; RFlux and LFlux also count when
        // unavailable or denied access; local storage counts only when faulted.
        _componentStatus.ForeColor = _connectivity.Site.State is
            ConnectionComponentState.RateLimited
            or ConnectionComponentState.Faulted ||
            _connectivity.RFlux.State is
                ConnectionComponentState.Unavailable
                or ConnectionComponentState.AccessDenied
                or ConnectionComponentState.RateLimited
                or ConnectionComponentState.Faulted ||
            _connectivity.LFlux.State is
                ConnectionComponentState.Unavailable
                or ConnectionComponentState.AccessDenied
                or ConnectionComponentState.RateLimited
                or ConnectionComponentState.Faulted ||
            _connectivity.LocalStorage.State == ConnectionComponentState.Faulted
                ? Color.FromArgb(184, 102, 0)
                : Color.FromArgb(115, 95, 133);
    }

    /// <summary>
    /// Shows the connecting text only until the first real state arrives. Later refreshes call it
    /// but change nothing.
    /// </summary>
    internal void SetConnectionPending()
    {
        if (_disposing || IsDisposed || Disposing || _connectionStateKnown)
        {
            return;
        }

        _connectionStatus.Text = "●  Подключаемся…";
        _connectionStatus.ForeColor = Color.FromArgb(115, 95, 133);
        _componentStatus.Text = "Сайт, продукты и локальная копия: проверяются";
        _componentStatus.ForeColor = Color.FromArgb(115, 95, 133);
    }

    internal string ConnectionStatusText => _connectionStatus.Text;
    internal string ComponentStatusText => _componentStatus.Text;

    /// <summary>
    /// Three steps in sequence: the license call, then operators, then the LFlux inbox start. A
    /// generation check after each await stops the chain once the form closes.
    /// </summary>
    private async Task RefreshProductConfigurationAsync(bool preserveOnFailure)
    {
        var lifetimeGeneration = _lifetimeGeneration;
        if (!CanUseUi(lifetimeGeneration))
        {
            return;
        }

        await ConfigureProductsAsync(preserveOnFailure, allowLFluxProbe: true);
        if (!CanUseUi(lifetimeGeneration))
        {
            return;
        }

        // Operators are loaded only when the license call above marked the platform connected.
        // Without a platform the shift bar gets its "after connecting" hint; otherwise it keeps
        // its previous state.
        if (_connectivity.Platform.State == ConnectionComponentState.Connected ||
            !PlatformConnectionConfigured(_configProvider()))
        {
            await RefreshOperatorsAsync();
            if (!CanUseUi(lifetimeGeneration))
            {
                return;
            }
        }

        // The inbox preselects its first conversation only when its tab is the one currently
        // shown.
        if (_lFluxEnabled)
        {
            await _lFluxInbox.StartAsync(selectFirst: _productTabs.SelectedTab == _lFluxPage);
        }
    }

    /// <summary>
    /// Decides tab visibility in three cases. With neither connection configured, both tabs are
    /// locked. With only the site configured and LFlux switched on in config, both tabs are live
    /// without any license answer. Otherwise the platform license call decides. The first two
    /// branches run before the re-entrancy guard, so they are applied even while a license call is
    /// pending.
    /// </summary>
    private async Task ConfigureProductsAsync(bool preserveOnFailure, bool allowLFluxProbe)
    {
        var config = _configProvider();
        var siteConfigured = SiteConnectionConfigured(config);
        var platformConfigured = PlatformConnectionConfigured(config);
        if (!siteConfigured && !platformConfigured)
        {
            SetProductVisibility(false, false);
            _connectivity.ObservedAt = DateTimeOffset.Now;
            _connectivity.Platform = ConnectionComponentStatus.NotConfigured();
            SetConnectivityState(_connectivity);
            return;
        }

        if (!platformConfigured && siteConfigured && config.LFluxEnabled)
        {
            _lFluxInbox.SetProductEnabled(true);
            SetProductVisibility(true, true);
            _connectivity.ObservedAt = DateTimeOffset.Now;
            _connectivity.Platform = ConnectionComponentStatus.NotConfigured();
            _productConfigurationLoaded = false;
            SetConnectivityState(_connectivity);
            return;
        }

        // Returning here leaves visibility to the call that is already running.
        if (_configuringProducts)
        {
            return;
        }

        _configuringProducts = true;
        try
        {
            using var platform = new PlatformApiClient(config);
            var configuration = await platform.GetLicenseAsync(_lifetimeCancellation.Token);
            // The answer carries the server's operator policy, and the inbox follows the LFlux
            // switch both ways, so a product switched on later is not left disabled. The director
            // flag is set before the tabs are rebuilt, which add its page.
            _operatorActions.ApplyConfiguration(configuration.Configuration);
            ApplyOperatorPolicyToModules();
            _lFluxInbox.SetProductEnabled(configuration.LFluxEnabled);
            _directorEnabled = configuration.DirectorDashboardEnabled;
            SetProductVisibility(configuration.RFluxEnabled, configuration.LFluxEnabled);
            _productConfigurationLoaded = true;
            _connectivity.ObservedAt = DateTimeOffset.Now;
            _connectivity.Platform = ConnectionComponentStatus.Connected();
            SetConnectivityState(_connectivity);
        }
        catch (OperationCanceledException) when (!CanUseUi(_lifetimeGeneration))
        {
        }
        catch (Exception exception)
        {
            _connectivity.ObservedAt = DateTimeOffset.Now;
            _connectivity.Platform = ConnectionComponentStatus.FromException(exception);
            SetConnectivityState(_connectivity);

            // Chooses which tabs survive a failed license call. Worked cases: a timer tick after a
            // good answer gives `hadTrustedConfiguration` true, so both keep flags are true and
            // nothing changes. On Shown with nothing loaded, `loadDefaults` is true, so again
            // nothing changes. With `preserveOnFailure` false after a good answer and an enabled
            // inbox, every flag is false and both tabs become locked.
            var hadTrustedConfiguration = _productConfigurationLoaded;
            var hadVisibleProductSelection = _lFluxInbox.IsProductEnabled || _lFluxEnabled;
            // When the error suggests a license may now exist, the probe is allowed, the site is
            // configured and LFlux is off, the LFlux flag is kept. That leaves the current tabs
            // untouched instead of locking them.
            var unknownConfigurationChange = PlatformApiClient.LicenseConfigurationMayNowExist(exception) &&
                                             allowLFluxProbe &&
                                             siteConfigured &&
                                             !_lFluxEnabled;
            var loadDefaults = !preserveOnFailure &&
                               !unknownConfigurationChange &&
                               (!_productConfigurationLoaded || !_lFluxInbox.IsProductEnabled);
            var keepRFluxAvailable = preserveOnFailure && hadTrustedConfiguration || loadDefaults;
            var keepLFluxAvailable =
                unknownConfigurationChange ||
                preserveOnFailure && hadTrustedConfiguration ||
                preserveOnFailure && hadVisibleProductSelection ||
                loadDefaults;

            // If only RFlux is kept, the LFlux tab is locked and the inbox disabled. If neither is
            // kept, both tabs are locked. If LFlux is kept, visibility is left as it is.
            if (!keepLFluxAvailable && keepRFluxAvailable)
            {
                SetProductVisibility(true, false);
                _lFluxInbox.SetProductEnabled(false);
            }
            else if (!keepLFluxAvailable)
            {
                SetProductVisibility(false, false);
            }
        }
        finally
        {
            _configuringProducts = false;
        }
    }

    /// <summary>
    /// Stores both flags before rebuilding, so the rebuild below reads the new values. Hiding LFlux
    /// also deactivates the inbox, so it does no work behind a locked page.
    /// </summary>
    private void SetProductVisibility(bool rFluxEnabled, bool lFluxEnabled)
    {
        if (_disposing || IsDisposed || Disposing)
        {
            return;
        }

        var selectedTab = _productTabs.SelectedTab;
        _rFluxEnabled = rFluxEnabled;
        _lFluxEnabled = lFluxEnabled;
        if (!lFluxEnabled)
        {
            _lFluxInbox.SetActive(false);
        }

        _productTabs.SuspendLayout();
        // Tabs are rebuilt from scratch each time. Order: RFlux (live or locked), free slots,
        // LFlux (live or locked), director. The previous selection is restored only if that exact
        // page object is still present. Otherwise TabControl picks its own default. The focus
        // leaves the pages first: Mono's TabControl throws when the page holding the window's
        // active control is removed, whether or not the keyboard focus is there.
        if (_productTabs.ContainsFocus || _productTabs.Contains(ActiveControl))
        {
            _productTabs.Focus();
        }
        _productTabs.TabPages.Clear();
        _productTabs.TabPages.Add(_rFluxEnabled ? _rFluxPage : _rFluxLockedPage);
        if (_stomFreeSlots != null && !_directorEnabled &&
            !IsDirectorRole(_configProvider().UserRole))
        {
            _productTabs.TabPages.Add(_stomFreeSlotsPage);
        }
        _productTabs.TabPages.Add(_lFluxEnabled ? _lFluxPage : _lFluxLockedPage);
        if (_directorEnabled)
        {
            _productTabs.TabPages.Add(_directorPage);
        }
        if (selectedTab is not null && _productTabs.TabPages.Contains(selectedTab))
        {
            _productTabs.SelectedTab = selectedTab;
        }
        _productTabs.ResumeLayout();
        _productTabs.Invalidate();
    }

    /// <summary>
    /// The form is marked as disposing and the generation bumped before cancelling. That way
    /// continuations woken by the cancellation already fail `CanUseUi` and leave disposed controls
    /// alone. The cancellation source is disposed only after `Cancel`, and the `_disposing` guard
    /// keeps this block to one run.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && !_disposing)
        {
            _disposing = true;
            _lifetimeGeneration++;
            _lifetimeCancellation.Cancel();
            _productConfigurationTimer.Stop();
            _productConfigurationTimer.Dispose();
            _lifetimeCancellation.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// The header is built inside the constructor, so `SetConnectionPending` shows the connecting
    /// text until the first state arrives. Panel width is still its default at this point, so the
    /// right-side positions set here are provisional.
    /// </summary>
    private Control BuildHeader()
    {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = BackColor };
        var title = new Label
        {
            Text = "Заявки с сайта",
            Font = new Font("Segoe UI Semibold", 19F),
            ForeColor = Color.FromArgb(58, 23, 100),
            AutoSize = true,
            Location = new Point(2, 7)
        };
        var subtitle = new Label
        {
            Text = "Номер, телефон и сообщение клиента — в одном окне",
            ForeColor = Color.FromArgb(115, 95, 133),
            AutoSize = true,
            Location = new Point(5, 47)
        };
        SetConnectionPending();
        _connectionStatus.AutoSize = true;
        _connectionStatus.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _connectionStatus.Location = new Point(panel.Width - 220, 10);
        _versionInfo.Text = ApplicationInfo.VersionAndUpdateText;
        _versionInfo.ForeColor = Color.FromArgb(115, 95, 133);
        _versionInfo.Font = new Font("Segoe UI", 8.5F);
        _versionInfo.AutoSize = true;
        _versionInfo.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _versionInfo.Location = new Point(panel.Width - 320, 42);
        _componentStatus.Text = "Сайт, продукты и локальная копия: проверяются";
        _componentStatus.ForeColor = Color.FromArgb(115, 95, 133);
        _componentStatus.Font = new Font("Segoe UI", 8.5F);
        _componentStatus.AutoSize = false;
        _componentStatus.AutoEllipsis = true;
        _componentStatus.Location = new Point(5, 72);
        _componentStatus.Size = new Size(Math.Max(200, panel.Width - 16), 20);
        _componentStatus.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        // Right-aligns the connection and version labels with an 8 px margin, never left of x =
        // 10. Example: a client width of 1084 and a label width of 150 give Left = 926. The status
        // label is also re-aligned on text change, because `AutoSize` changes its width.
        panel.SizeChanged += (_, _) =>
        {
            _connectionStatus.Left = Math.Max(10, panel.ClientSize.Width - _connectionStatus.Width - 8);
            _versionInfo.Left = Math.Max(10, panel.ClientSize.Width - _versionInfo.Width - 8);
        };
        _connectionStatus.TextChanged += (_, _) =>
        {
            _connectionStatus.Left = Math.Max(10, panel.ClientSize.Width - _connectionStatus.Width - 8);
            _versionInfo.Left = Math.Max(10, panel.ClientSize.Width - _versionInfo.Width - 8);
        };
        panel.Controls.AddRange([title, subtitle, _connectionStatus, _versionInfo, _componentStatus]);
        return panel;
    }

    private Control BuildToolbar()
    {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = BackColor };

        _search.PlaceholderText = "Поиск по имени, телефону или сообщению";
        _search.SetBounds(2, 9, 390, 31);
        _search.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        // Every keystroke re-renders the grid from `_appointments`; no network call is made.
        _search.TextChanged += (_, _) => RenderRows();

        _countLabel.Text = "0 заявок";
        _countLabel.AutoSize = true;
        _countLabel.ForeColor = Color.FromArgb(115, 95, 133);
        _countLabel.Location = new Point(410, 17);

        _refreshButton.Text = "Обновить";
        _refreshButton.Size = new Size(110, 32);
        _refreshButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _refreshButton.Location = new Point(panel.Width - 112, 7);
        _refreshButton.FlatStyle = FlatStyle.Flat;
        _refreshButton.FlatAppearance.BorderColor = Color.FromArgb(116, 86, 255);
        _refreshButton.BackColor = Color.FromArgb(242, 235, 255);
        _refreshButton.ForeColor = Color.FromArgb(74, 40, 139);
        _refreshButton.Click += async (_, _) => await RefreshAppointmentsAsync();

        // The search box gets the client width minus 520, clamped to 260–430, and the refresh
        // button keeps Left at least 650. Example: a client width of 900 gives a search width of
        // 380, count label Left = search Right + 18, and refresh Left = max(650, 788) = 788.
        panel.SizeChanged += (_, _) =>
        {
            _refreshButton.Left = Math.Max(650, panel.ClientSize.Width - _refreshButton.Width - 2);
            _search.Width = Math.Max(260, Math.Min(430, panel.ClientSize.Width - 520));
            _countLabel.Left = _search.Right + 18;
        };

        panel.Controls.AddRange([_search, _countLabel, _refreshButton]);
        return panel;
    }

    private Control BuildShiftBar()
    {
        var panel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(255, 251, 248),
            Padding = new Padding(2, 8, 2, 6)
        };
        _shiftLabel.Text = "Активная команда";
        _shiftLabel.AutoSize = true;
        _shiftLabel.Font = new Font("Segoe UI Semibold", 9F);
        _shiftLabel.ForeColor = Color.FromArgb(58, 23, 100);
        _shiftLabel.Location = new Point(4, 17);
        _operatorSelector.DropDownStyle = ComboBoxStyle.DropDownList;
        _operatorSelector.SetBounds(145, 10, 235, 32);
        // Choosing another operator recomputes the button text and status, because the button
        // toggles the selected operator's shift.
        _operatorSelector.SelectedIndexChanged += (_, _) => ApplyShiftState();
        _shiftButton.Text = "Начать смену";
        _shiftButton.SetBounds(390, 9, 210, 34);
        _shiftButton.FlatStyle = FlatStyle.Flat;
        _shiftButton.FlatAppearance.BorderColor = Color.FromArgb(116, 86, 255);
        _shiftButton.BackColor = Color.FromArgb(242, 235, 255);
        _shiftButton.ForeColor = Color.FromArgb(74, 40, 139);
        _shiftButton.Click += async (_, _) => await ToggleShiftAsync();
        _shiftStatus.AutoSize = true;
        _shiftStatus.ForeColor = Color.FromArgb(115, 95, 133);
        _shiftStatus.Location = new Point(612, 17);
        _shiftStatus.Text = "Загрузка сотрудников…";
        panel.Controls.AddRange([_shiftLabel, _operatorSelector, _shiftButton, _shiftStatus]);
        return panel;
    }

    /// <summary>
    /// Read-only, single-row, full-row selection, so `SelectedRows[0]` is the one chosen request.
    /// The column order here must match the argument order of `Rows.Add` in `RenderRows`.
    /// </summary>
    private Control BuildGrid()
    {
        _grid.Dock = DockStyle.Fill;
        _grid.BackgroundColor = Color.White;
        _grid.BorderStyle = BorderStyle.None;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.AllowUserToResizeRows = false;
        _grid.ReadOnly = true;
        _grid.MultiSelect = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.ShowCellToolTips = false;
        _grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
        _grid.RowHeadersVisible = false;
        _grid.EnableHeadersVisualStyles = false;
        _grid.ColumnHeadersHeight = 42;
        _grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(242, 235, 255);
        _grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(58, 23, 100);
        _grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI Semibold", 9F);
        _grid.DefaultCellStyle.Padding = new Padding(7);
        _grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(242, 235, 255);
        _grid.DefaultCellStyle.SelectionForeColor = Color.FromArgb(58, 23, 100);
        _grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(255, 251, 248);
        _grid.GridColor = Color.FromArgb(235, 223, 240);
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", HeaderText = "№", Width = 66 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Created", HeaderText = "Получена", Width = 125 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "Клиент", Width = 160 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Phone", HeaderText = "Телефон", Width = 145 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Message",
            HeaderText = "Сообщение",
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            MinimumWidth = 220,
            DefaultCellStyle = new DataGridViewCellStyle { WrapMode = DataGridViewTriState.True, Padding = new Padding(7) }
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Source",
            HeaderText = "Страница / раздел",
            Width = 190,
            DefaultCellStyle = new DataGridViewCellStyle { WrapMode = DataGridViewTriState.True, Padding = new Padding(7) }
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Status", HeaderText = "Статус", Width = 90 });

        _grid.SelectionChanged += (_, _) => ShowSelectedDetails();
        return _grid;
    }

    private Control BuildDetails()
    {
        var panel = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(15, 12, 15, 12),
            BackColor = Color.White,
            Margin = new Padding(0, 12, 0, 0)
        };

        _detailsTitle.Text = "Выберите заявку, чтобы увидеть полное сообщение";
        _detailsTitle.AutoSize = true;
        _detailsTitle.Font = new Font("Segoe UI Semibold", 10F);
        _detailsTitle.ForeColor = Color.FromArgb(58, 23, 100);
        _detailsTitle.Location = new Point(15, 12);

        _detailsMessage.ReadOnly = true;
        _detailsMessage.Multiline = true;
        _detailsMessage.BorderStyle = BorderStyle.None;
        _detailsMessage.BackColor = Color.White;
        _detailsMessage.ForeColor = Color.FromArgb(115, 95, 133);
        _detailsMessage.SetBounds(15, 62, 690, 38);
        _detailsMessage.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

        _rFluxSourceLink.Text = string.Empty;
        _rFluxSourceLink.AutoSize = true;
        _rFluxSourceLink.LinkColor = Color.FromArgb(74, 40, 139);
        _rFluxSourceLink.ActiveLinkColor = Color.FromArgb(255, 107, 74);
        _rFluxSourceLink.Location = new Point(15, 39);
        _rFluxSourceLink.LinkClicked += (_, _) => OpenSelectedSourcePage();
        var sourceMenu = new ContextMenuStrip();
        sourceMenu.Items.Add("Копировать ссылку", null, (_, _) => CopySelectedSourceUrl());
        _rFluxSourceLink.ContextMenuStrip = sourceMenu;

        _copyPhoneButton.Text = "Копировать телефон";
        _copyPhoneButton.Size = new Size(145, 34);
        _copyPhoneButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _copyPhoneButton.Enabled = false;
        _copyPhoneButton.Click += (_, _) => CopySelectedPhone();

        _acceptButton.Text = "Принять заявку";
        _acceptButton.Size = new Size(205, 34);
        _acceptButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _acceptButton.Enabled = false;
        _acceptButton.BackColor = Color.FromArgb(116, 86, 255);
        _acceptButton.ForeColor = Color.White;
        _acceptButton.FlatStyle = FlatStyle.Flat;
        _acceptButton.FlatAppearance.BorderSize = 0;
        _acceptButton.Click += async (_, _) => await ClaimSelectedLeadAsync();
        _leadStatus.DropDownStyle = ComboBoxStyle.DropDownList;
        _leadStatus.Size = new Size(205, 32);
        _leadStatus.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // Each option's value is compared with `item.Status` and sent to the platform, and the
        // label is displayed. The list has no "new" entry, so a new lead shows no selection.
        _leadStatus.Items.AddRange(
        [
            new LeadStatusOption("accepted", "Принята"),
            new LeadStatusOption("contacted", "Связались"),
            new LeadStatusOption("booked", "Записан / заказ оформлен"),
            new LeadStatusOption("completed", "Завершена успешно"),
            new LeadStatusOption("lost", "Не состоялась"),
            new LeadStatusOption("spam", "Спам")
        ]);
        _leadStatus.Enabled = false;
        // `SelectionChangeCommitted` is raised only for user choices, not for the programmatic
        // `SelectedIndex` set in `SelectLeadStatus`. Displaying a lead therefore never sends a
        // status change.
        _leadStatus.SelectionChangeCommitted += async (_, _) => await ChangeSelectedLeadStatusAsync();

        _openButton.Text = "Открыть страницу";
        _openButton.Size = new Size(205, 34);
        _openButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _openButton.Enabled = false;
        _openButton.BackColor = Color.FromArgb(255, 107, 74);
        _openButton.ForeColor = Color.White;
        _openButton.FlatStyle = FlatStyle.Flat;
        _openButton.FlatAppearance.BorderSize = 0;
        _openButton.Click += (_, _) => OpenSelectedSourcePage();

        // Stacks the accept button, the status list and the copy-phone button in the right column
        // at y 14, 54 and 94, 15 px from the edge, with the open button to their left. The message
        // box gets the rest of the width, at least 300 px.
        panel.SizeChanged += (_, _) =>
        {
            _acceptButton.Location = new Point(panel.ClientSize.Width - _acceptButton.Width - 15, 14);
            _leadStatus.Location = new Point(_acceptButton.Left, 54);
            _copyPhoneButton.Location = new Point(_acceptButton.Left, 94);
            _openButton.Location = new Point(_acceptButton.Left - _openButton.Width - 10, 94);
            _detailsMessage.Width = Math.Max(300, _acceptButton.Left - 30);
        };

        panel.Controls.AddRange(
            [_detailsTitle, _rFluxSourceLink, _detailsMessage, _copyPhoneButton, _openButton, _acceptButton, _leadStatus]);
        return panel;
    }

    /// <summary>
    /// Loads the platform feed, then the site feed, with a 500 limit each. It records per-source
    /// status, stores the result locally, adds cached rows for any failed source, then dedups,
    /// sorts and renders. If nothing is configured, the thrown exception sends control to the catch
    /// below, which shows whatever the local copy holds.
    /// </summary>
    private async Task RefreshAppointmentsAsync()
    {
        var lifetimeGeneration = _lifetimeGeneration;
        if (_refreshing || !CanUseUi(lifetimeGeneration))
        {
            return;
        }

        _refreshing = true;
        _refreshButton.Enabled = false;
        _refreshButton.Text = "Загрузка…";
        SetConnectionPending();
        try
        {
            var config = _configProvider();
            var items = new List<Appointment>();
            var failedSources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var sourceErrors = new List<ConnectionComponentStatus>();
            var siteConfigured = SiteConnectionConfigured(config);
            var platformConfigured = PlatformConnectionConfigured(config);
            if (!siteConfigured && !platformConfigured)
            {
                throw new InvalidOperationException(
                    "Не настроен ни сайт, ни центральная платформа RalreDex.");
            }

            // The platform status is set here only when it is not configured. Otherwise the
            // license call or the feed result below sets it.
            _connectivity.ObservedAt = DateTimeOffset.Now;
            if (!platformConfigured)
            {
                _connectivity.Platform = ConnectionComponentStatus.NotConfigured();
            }
            var shouldLoadRFlux = ShouldLoadRFlux(
                platformConfigured,
                _productConfigurationLoaded,
                _rFluxEnabled,
                siteConfigured);
            var attemptedRFluxSources = 0;
            var successfulRFluxSources = 0;
            if (platformConfigured && shouldLoadRFlux)
            {
                attemptedRFluxSources++;
                try
                {
                    using var platform = new PlatformApiClient(config);
                    var feed = await platform.GetRecentLeadsAsync(
                        limit: 500,
                        _lifetimeCancellation.Token);
                    if (!CanUseUi(lifetimeGeneration))
                    {
                        return;
                    }

                    // Tagging each row with its feed is what lets dedup, the local fallback
                    // filter, focus requests and lead actions tell platform rows from site rows
                    // with the same Id.
                    foreach (var item in feed.Items)
                    {
                        item.FeedSource = "platform";
                    }
                    items.AddRange(feed.Items);
                    successfulRFluxSources++;
                    _connectivity.Platform = ConnectionComponentStatus.Connected();
                }
                catch (Exception exception)
                {
                    var platformStatus = ConnectionComponentStatus.FromException(exception);
                    failedSources.Add("platform");
                    sourceErrors.Add(platformStatus);
                    // Keep “platform connected” independent from a later RFlux/LFlux access error.
                    if (platformStatus.State == ConnectionComponentState.Unavailable)
                    {
                        _connectivity.Platform = platformStatus;
                    }
                }
            }

            if (siteConfigured && shouldLoadRFlux)
            {
                attemptedRFluxSources++;
                try
                {
                    using var client = new RalreDexSiteClient(config);
                    // The connection test runs before the fetch, so a failing test counts the site
                    // as failed without downloading anything.
                    await client.TestConnectionAsync(_lifetimeCancellation.Token);
                    if (!CanUseUi(lifetimeGeneration))
                    {
                        return;
                    }

                    var feed = await client.GetRecentAppointmentsAsync(
                        maxItems: 500,
                        _lifetimeCancellation.Token);
                    if (!CanUseUi(lifetimeGeneration))
                    {
                        return;
                    }

                    foreach (var item in feed.Items)
                    {
                        item.FeedSource = "site";
                    }
                    items.AddRange(feed.Items);
                    successfulRFluxSources++;
                    _connectivity.Site = ConnectionComponentStatus.Connected();
                }
                catch (Exception exception)
                {
                    var siteStatus = ConnectionComponentStatus.FromException(exception);
                    failedSources.Add("site");
                    sourceErrors.Add(siteStatus);
                    _connectivity.Site = siteStatus;
                }
            }
            else
            {
                // When the site feed is not loaded, its status is Disabled if it is configured and
                // NotConfigured otherwise.
                _connectivity.Site = siteConfigured
                    ? ConnectionComponentStatus.Disabled()
                    : ConnectionComponentStatus.NotConfigured();
            }

            // Derives the RFlux status. When not loading, it is Disabled once a license answer
            // says so, and Unknown otherwise. When loading, it is Connected if every attempted
            // source succeeded and Degraded if some did. If all failed, it takes the first error,
            // which is the platform's when both were tried. Example: the platform succeeds and the
            // site fails, 1 of 2 sources, giving Degraded.
            _connectivity.RFlux = !shouldLoadRFlux
                ? platformConfigured && _productConfigurationLoaded
                    ? ConnectionComponentStatus.Disabled()
                    : ConnectionComponentStatus.Unknown()
                : successfulRFluxSources == attemptedRFluxSources && attemptedRFluxSources > 0
                    ? ConnectionComponentStatus.Connected()
                    : successfulRFluxSources > 0
                        ? new ConnectionComponentStatus(
                            ConnectionComponentState.Degraded,
                            "Один из источников RFlux временно недоступен.")
                        : sourceErrors.FirstOrDefault(ConnectionComponentStatus.Unknown());
            if (!CanUseUi(lifetimeGeneration))
            {
                return;
            }

            var usedLocalFallback = false;
            if (_localStorage is not null && config.LocalStorageEnabled)
            {
                try
                {
                    // The snapshot is written before the fallback read. The read therefore sees
                    // both the rows just stored and older rows; enqueueNotifications: false means
                    // this write queues no desktop notifications.
                    var writeResult = await _localStorage.StoreAppointmentsAsync(
                        items,
                        enqueueNotifications: false,
                        _lifetimeCancellation.Token);
                    _connectivity.LocalStorage = writeResult.Success
                        ? ConnectionComponentStatus.Connected()
                        : new ConnectionComponentStatus(
                            ConnectionComponentState.Faulted,
                            "Защищённая локальная копия сейчас не создаётся.");
                    // Only cached rows from the failed feeds are added, so a feed that just
                    // answered is not mixed with its own older copies.
                    if (failedSources.Count > 0)
                    {
                        var localFallback = (await _localStorage.GetRecentAppointmentsAsync(500))
                            .Where(item => failedSources.Contains(item.FeedSource))
                            .ToArray();
                        if (localFallback.Length > 0)
                        {
                            items.AddRange(localFallback);
                            usedLocalFallback = true;
                        }
                    }
                }
                catch (Exception exception)
                {
                    _connectivity.LocalStorage = new ConnectionComponentStatus(
                        ConnectionComponentState.Faulted,
                        UserErrorText.FromException(exception, "Не удалось выполнить операцию. Повторите попытку позже."));
                }
            }
            else
            {
                _connectivity.LocalStorage = ConnectionComponentStatus.Disabled();
            }
            if (!CanUseUi(lifetimeGeneration))
            {
                return;
            }

            // Dedup keys on feed and Id together, so platform #7 and site #7 both stay. `Last()`
            // keeps the later duplicate in item order. Sorting puts the newest parsed time first,
            // unparsable times last, ties by feed name and then higher Id, and the list is capped
            // at 500.
            _appointments.Clear();
            _appointments.AddRange(items
                .GroupBy(item => (item.FeedSource, item.Id))
                .Select(group => group.Last())
                .OrderByDescending(item => AppointmentSortTimestamp(item.CreatedAt))
                .ThenBy(item => item.FeedSource, StringComparer.OrdinalIgnoreCase)
                .ThenByDescending(item => item.Id)
                .Take(500));
            RenderRows();
            // These overwrite the plain count that `RenderRows` just wrote, so the user sees that
            // part of the list is cached or a source failed.
            if (usedLocalFallback)
            {
                _countLabel.Text = $"{_appointments.Count} заявок · часть из локальной копии";
            }
            else if (failedSources.Count > 0)
            {
                _countLabel.Text = $"{_appointments.Count} заявок · один источник недоступен";
            }

            SetConnectivityState(_connectivity);
        }
        catch (OperationCanceledException) when (!CanUseUi(lifetimeGeneration))
        {
            // The window is closing. Do not touch disposed UI controls
            // or show a secondary error from that cancellation.
        }
        catch (Exception ex)
        {
            if (!CanUseUi(lifetimeGeneration))
            {
                return;
            }

            var cachedItems = _localStorage is null
                ? []
                : await _localStorage.GetRecentAppointmentsAsync(500);
            if (cachedItems.Count > 0 && CanUseUi(lifetimeGeneration))
            {
                _appointments.Clear();
                _appointments.AddRange(cachedItems
                    .GroupBy(item => (item.FeedSource, item.Id))
                    .Select(group => group.Last())
                    .OrderByDescending(item => AppointmentSortTimestamp(item.CreatedAt))
                    .ThenBy(item => item.FeedSource, StringComparer.OrdinalIgnoreCase)
                    .ThenByDescending(item => item.Id)
                    .Take(500));
                RenderRows();
                if (PlatformConnectionConfigured(_configProvider()))
                {
                    _connectivity.Platform = ConnectionComponentStatus.FromException(ex);
                }

                _connectivity.LocalStorage = ConnectionComponentStatus.Connected();
                SetConnectivityState(_connectivity);
                _countLabel.Text = $"{_appointments.Count} заявок · локальная копия";
            }
            else
            {
                if (PlatformConnectionConfigured(_configProvider()))
                {
                    _connectivity.Platform = ConnectionComponentStatus.FromException(ex);
                }
                SetConnectivityState(_connectivity);
                _countLabel.Text = "Не удалось загрузить заявки";
            }
        }
        finally
        {
            // The flag is cleared even when the form is closing, but the button is touched only
            // while it still exists.
            _refreshing = false;
            if (CanUseUi(lifetimeGeneration))
            {
                _refreshButton.Enabled = true;
                _refreshButton.Text = "Обновить";
            }
        }
    }

    /// <summary>
    /// Without a device token and server URL, the shift bar shows a hint and stays disabled.
    /// Otherwise the operator list is reloaded; the bound operator is selected if present, else the
    /// first operator.
    /// </summary>
    private async Task RefreshOperatorsAsync()
    {
        var config = _configProvider();
        if (string.IsNullOrWhiteSpace(config.DeviceToken) ||
            string.IsNullOrWhiteSpace(config.UpdateServerUrl))
        {
            _shiftStatus.Text = "Доступно после подключения к платформе";
            _operatorSelector.Enabled = false;
            _shiftButton.Enabled = false;
            return;
        }

        try
        {
            using var client = new PlatformApiClient(config);
            var feed = await client.GetOperatorsAsync(_lifetimeCancellation.Token);
            if (!CanUseUi(_lifetimeGeneration))
            {
                return;
            }

            // Selecting an item below raises `SelectedIndexChanged`, which already calls
            // `ApplyShiftState`. The explicit call afterwards also covers an empty list, where no
            // selection happens.
            _operatorActions.UpdateOperators(feed);
            _operatorSelector.Items.Clear();
            foreach (var item in _operatorActions.Operators)
            {
                _operatorSelector.Items.Add(item);
            }

            if (_operatorActions.BoundOperatorId is { } boundId)
            {
                _operatorSelector.SelectedItem = _operatorActions.Operators.FirstOrDefault(item => item.Id == boundId);
            }
            if (_operatorSelector.SelectedIndex < 0 && _operatorSelector.Items.Count > 0)
            {
                _operatorSelector.SelectedIndex = 0;
            }
            ApplyShiftState();
        }
        catch (OperationCanceledException) when (!CanUseUi(_lifetimeGeneration))
        {
        }
        catch (Exception exception)
        {
            if (!CanUseUi(_lifetimeGeneration))
            {
                return;
            }

            _operatorSelector.Enabled = false;
            _shiftButton.Enabled = false;
            // A 404 from the operators call gets its own message about a server update; other
            // failures get the general connection text.
            _shiftStatus.Text = exception is HttpRequestException { StatusCode: HttpStatusCode.NotFound }
                ? "Учёт смен появится после обновления сервера"
                : UserErrorText.ForConnection(exception);
        }
    }

    /// <summary>
    /// Recomputes the shift bar and lead actions from the operator state. Without mutate
    /// permission, everything but a read-only notice is hidden. In personal mode one operator's
    /// shift is shown; otherwise the whole active team is listed. It ends by refreshing the
    /// details, because the accept and status controls depend on who is on shift.
    /// </summary>
    private void ApplyShiftState()
    {
        var personal = WorkplaceModes.IsPersonal(_operatorActions.Mode);
        var selected = _operatorActions.SessionOperator(_operatorSelector.SelectedItem);
        var active = selected is not null &&
                     _operatorActions.ActiveOperators.Any(item => item.Id == selected.Id);
        var canMutate = _operatorActions.CanMutate;
        _acceptButton.Visible = canMutate;
        _leadStatus.Visible = canMutate;
        _shiftLabel.Text = canMutate
            ? (personal ? "Сотрудник" : "Активная команда")
            : "Режим руководителя";
        _operatorSelector.Visible = canMutate && !_operatorActions.UsesBoundOperator;
        _shiftButton.Visible = canMutate;
        _operatorSelector.Enabled = canMutate && !_changingShift && _operatorActions.Operators.Count > 0 && !_operatorActions.UsesBoundOperator;
        // While `_changingShift` is set, the selector and button are disabled. This blocks a
        // double click from starting two session calls.
        _shiftButton.Enabled = canMutate && !_changingShift && selected is not null;
        _shiftButton.Text = personal
            ? (active ? "Завершить смену" : "Начать смену")
            : (active ? "Завершить смену сотрудника" : "Добавить сотрудника в смену");
        _shiftStatus.Location = canMutate ? new Point(_shiftButton.Right + 12, 17) : new Point(145, 17);
        _shiftStatus.Text = !canMutate
            ? "Только просмотр — действия сотрудников отключены"
            : personal
            ? _operatorActions.ActiveOperators.Count > 0
                ? "●  Сотрудник: " + _operatorActions.ActiveOperators[0].Name
                : (_operatorActions.Operators.Count == 0 ? "Сначала добавьте сотрудника в панели руководителя" : "Сотрудник пока не начал смену")
            : _operatorActions.ActiveOperators.Count > 0
                ? "●  Активная команда: " + string.Join(", ", _operatorActions.ActiveOperators.Select(item => item.Name))
                : (_operatorActions.Operators.Count == 0
                    ? "Сначала добавьте сотрудников в панели руководителя"
                    : "Добавьте всех администраторов, которые работают сейчас");
        _shiftStatus.ForeColor = _operatorActions.ActiveOperators.Count > 0 && canMutate
            ? Color.FromArgb(32, 126, 75)
            : Color.FromArgb(115, 95, 133);
        ShowSelectedDetails();
    }

    private async Task ToggleShiftAsync()
    {
        if (_changingShift)
        {
            return;
        }
        var config = _configProvider();
        if (!_operatorActions.CanMutate)
        {
            return;
        }

        _changingShift = true;
        // Applied once more before the call, so the controls show as disabled while the request is
        // in flight.
        ApplyShiftState();
        try
        {
            using var client = new PlatformApiClient(config);
            var selected = _operatorActions.SessionOperator(_operatorSelector.SelectedItem) ??
                           throw new InvalidOperationException("Выберите сотрудника.");
            if (_operatorActions.ActiveOperators.Any(item => item.Id == selected.Id))
            {
                await client.EndOperatorSessionAsync(selected.Id, _lifetimeCancellation.Token);
            }
            else
            {
                // A PIN is asked only when the operator actions require one. A cancelled dialog
                // returns null and ends the toggle, and the finally block still re-enables the
                // bar.
                var pin = _operatorActions.NeedsShiftPin(selected)
                    ? PromptForShiftPin(selected.Name)
                    : "";
                if (pin is null)
                {
                    return;
                }
                await client.StartOperatorSessionAsync(selected.Id, pin, _lifetimeCancellation.Token);
                // In personal mode without server-side authority, the first operator to start a
                // shift becomes the bound operator. This applies only when none is bound yet, and
                // the profile is saved through the optional saver.
                if (!_operatorActions.IsServerAuthoritative && WorkplaceModes.IsPersonal(config.WorkplaceMode) &&
                    string.IsNullOrWhiteSpace(config.BoundOperatorId))
                {
                    config.BoundOperatorId = selected.Id.ToString("D");
                    _profileSaver?.Invoke(config);
                }
            }
            // After the change, the operator list is reloaded and the inbox restarted, so both
            // reflect the new active shift.
            await RefreshOperatorsAsync();
            await _lFluxInbox.StartAsync(selectFirst: false);
        }
        catch (OperationCanceledException) when (!CanUseUi(_lifetimeGeneration))
        {
        }
        catch (Exception exception)
        {
            if (CanUseUi(_lifetimeGeneration))
            {
                MessageBox.Show(
                    UserErrorText.ForConnection(exception),
                    "RalreDex",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }
        finally
        {
            _changingShift = false;
            if (CanUseUi(_lifetimeGeneration))
            {
                ApplyShiftState();
            }
        }
    }

    /// <summary>
    /// Works only on platform-feed rows. `Resolve` picks the acting operator and may ask for a PIN;
    /// a null result cancels the claim. After a successful claim the same Id is queued for
    /// reselection, so the refreshed grid keeps the lead selected.
    /// </summary>
    private async Task ClaimSelectedLeadAsync()
    {
        if (!_operatorActions.CanMutate)
        {
            return;
        }
        if (_changingLead || SelectedAppointment() is not { FeedSource: "platform" } item)
        {
            return;
        }

        _changingLead = true;
        ShowSelectedDetails();
        try
        {
            var actor = _operatorActions.Resolve(this, "Принять заявку", "Кто принимает эту заявку?", null);
            if (actor is null)
            {
                return;
            }
            using var client = new PlatformApiClient(_configProvider());
            await client.ClaimLeadAsync(
                item.Id,
                actor.OperatorId,
                actor.Pin,
                _lifetimeCancellation.Token);
            _appointmentToSelect = item.Id;
            await RefreshAppointmentsAsync();
        }
        catch (OperationCanceledException) when (!CanUseUi(_lifetimeGeneration))
        {
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                UserErrorText.ForConnection(exception),
                "RalreDex",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
        finally
        {
            _changingLead = false;
            if (CanUseUi(_lifetimeGeneration))
            {
                ShowSelectedDetails();
            }
        }
    }

    /// <summary>
    /// Runs only for a user-chosen status that differs from the lead's current one. The assigned
    /// operator's Id is passed to `Resolve`. As with claiming, the lead is reselected after the
    /// refresh.
    /// </summary>
    private async Task ChangeSelectedLeadStatusAsync()
    {
        if (!_operatorActions.CanMutate)
        {
            return;
        }
        if (_changingLead ||
            SelectedAppointment() is not { FeedSource: "platform" } item ||
            _leadStatus.SelectedItem is not LeadStatusOption option ||
            option.Value == item.Status)
        {
            return;
        }

        _changingLead = true;
        ShowSelectedDetails();
        try
        {
            var actor = _operatorActions.Resolve(this, "Изменить статус", "Подтвердите ответственного сотрудника", item.AssignedOperator?.Id);
            if (actor is null)
            {
                return;
            }
            using var client = new PlatformApiClient(_configProvider());
            await client.SetLeadStatusAsync(
                item.Id,
                option.Value,
                actor.OperatorId,
                actor.Pin,
                _lifetimeCancellation.Token);
            _appointmentToSelect = item.Id;
            await RefreshAppointmentsAsync();
        }
        catch (OperationCanceledException) when (!CanUseUi(_lifetimeGeneration))
        {
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                UserErrorText.ForConnection(exception),
                "RalreDex",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
        finally
        {
            _changingLead = false;
            if (CanUseUi(_lifetimeGeneration))
            {
                ShowSelectedDetails();
            }
        }
    }

    /// <summary>
    /// Exact, case-sensitive match on the option value. A status with no option, such as new or
    /// empty, clears the selection with index -1.
    /// </summary>
    private void SelectLeadStatus(string status)
    {
        for (var index = 0; index < _leadStatus.Items.Count; index++)
        {
            if (_leadStatus.Items[index] is LeadStatusOption option && option.Value == status)
            {
                _leadStatus.SelectedIndex = index;
                return;
            }
        }
        _leadStatus.SelectedIndex = -1;
    }

    /// <summary>
    /// Modal PIN dialog of at most 12 masked characters. OK returns the trimmed text, which can be
    /// empty; Cancel or closing the dialog returns null.
    /// </summary>
    private string? PromptForShiftPin(string operatorName)
    {
        using var form = new Form
        {
            Text = "Начало смены",
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ClientSize = new Size(360, 155),
            Font = new Font("Segoe UI", 9F)
        };
        var label = new Label
        {
            Text = "Введите личный код сотрудника " + operatorName,
            AutoSize = true,
            Location = new Point(18, 18)
        };
        var pin = new TextBox
        {
            UseSystemPasswordChar = true,
            MaxLength = 12,
            Location = new Point(21, 50),
            Width = 316
        };
        var ok = new Button
        {
            Text = "Начать смену",
            DialogResult = DialogResult.OK,
            Location = new Point(196, 103),
            Width = 141
        };
        var cancel = new Button
        {
            Text = "Отмена",
            DialogResult = DialogResult.Cancel,
            Location = new Point(95, 103),
            Width = 90
        };
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        form.Controls.AddRange([label, pin, ok, cancel]);
        return form.ShowDialog(this) == DialogResult.OK ? pin.Text.Trim() : null;
    }

    /// <summary>
    /// Called after each license answer, so both modules and the shift bar follow the server's
    /// operator policy.
    /// </summary>
    private void ApplyOperatorPolicyToModules()
    {
        _lFluxInbox.ApplyOperatorPolicy();
        _stomFreeSlots?.ApplyOperatorPolicy();
        ApplyShiftState();
    }

    /// <summary>
    /// Trims and ignores case: " Owner " is true, and null or any other role is false.
    /// </summary>
    private static bool IsDirectorRole(string? role)
    {
        var normalized = role?.Trim().ToLowerInvariant();
        return normalized is "director" or "owner";
    }

    /// <summary>
    /// Both the device token and the update server URL must be non-blank; a value of only spaces
    /// counts as missing.
    /// </summary>
    internal static bool PlatformConnectionConfigured(AppConfig config)
    {
        return !string.IsNullOrWhiteSpace(config.DeviceToken) &&
               !string.IsNullOrWhiteSpace(config.UpdateServerUrl);
    }

    internal static bool SiteConnectionConfigured(AppConfig config)
    {
        return !string.IsNullOrWhiteSpace(config.ApiKey) &&
               !string.IsNullOrWhiteSpace(config.SiteUrl);
    }

    /// <summary>
    /// With a platform, RFlux loads only after a license answer that enables it, even when the site
    /// is configured. Without a platform, it loads whenever the site is configured. Example:
    /// platform configured and license not yet loaded gives false.
    /// </summary>
    internal static bool ShouldLoadRFlux(
        bool platformConfigured,
        bool productConfigurationLoaded,
        bool rFluxEnabled,
        bool siteConfigured)
    {
        return platformConfigured
            ? productConfigurationLoaded && rFluxEnabled
            : siteConfigured;
    }

    private void RenderRows()
    {
        var query = _search.Text.Trim();
        // An empty query reuses `_appointments` itself. Otherwise rows are matched by a
        // culture-aware, case-insensitive substring search over `SearchText`.
        var filtered = string.IsNullOrWhiteSpace(query)
            ? _appointments
            : [.. _appointments.Where(item => SearchText(item).Contains(query, StringComparison.CurrentCultureIgnoreCase))];

        _grid.Rows.Clear();
        foreach (var item in filtered)
        {
            var rowIndex = _grid.Rows.Add(
                item.Id,
                FormatDate(item.CreatedAt),
                EmptyAsDash(item.PatientName),
                EmptyAsDash(item.Phone),
                EmptyAsDash(item.Comment),
                RFluxSource(item),
                LeadStatusName(item.Status));
            _grid.Rows[rowIndex].Tag = item;
        }

        // The plain count is shown when nothing is filtered out, and "found N of M" otherwise.
        _countLabel.Text = filtered.Count == _appointments.Count
            ? $"{_appointments.Count} заявок"
            : $"Найдено: {filtered.Count} из {_appointments.Count}";
        if (_grid.Rows.Count > 0)
        {
            // A pending focus request takes priority. Otherwise the first row is selected. Rows.Add
            // already selected the first row before its Tag was set, so SelectionChanged saw no
            // appointment; the details panel is refreshed here.
            if (!SelectRequestedAppointment())
            {
                _grid.Rows[0].Selected = true;
            }
            ShowSelectedDetails();
        }
        else
        {
            ClearDetails();
        }
    }

    /// <summary>
    /// Selects, focuses and scrolls to the requested row. The request is cleared only on a match,
    /// so an Id missing from this render waits for the next one.
    /// </summary>
    private bool SelectRequestedAppointment()
    {
        if (_appointmentToSelect is not { } requestedId || _grid.Rows.Count == 0)
        {
            return false;
        }

        foreach (DataGridViewRow row in _grid.Rows)
        {
            if (row.Tag is Appointment appointment && appointment.Id == requestedId &&
                (_appointmentSourceToSelect.Length == 0 ||
                 string.Equals(appointment.FeedSource, _appointmentSourceToSelect, StringComparison.OrdinalIgnoreCase)))
            {
                row.Selected = true;
                _grid.CurrentCell = row.Cells[0];
                _grid.FirstDisplayedScrollingRowIndex = row.Index;
                _appointmentToSelect = null;
                _appointmentSourceToSelect = string.Empty;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Parsed with the invariant culture; a value without an offset is taken as UTC. Unparsable
    /// values become `MinValue` and so sort after every dated request.
    /// </summary>
    private static DateTimeOffset AppointmentSortTimestamp(string value)
    {
        return DateTimeOffset.TryParse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out var timestamp)
            ? timestamp
            : DateTimeOffset.MinValue;
    }

    /// <summary>
    /// The accept button is enabled only for an unassigned platform lead while someone is on shift.
    /// The status list is enabled only when the lead's assigned operator is currently on shift.
    /// Both are disabled while a lead change is running.
    /// </summary>
    private void ShowSelectedDetails()
    {
        if (SelectedAppointment() is not { } item)
        {
            ClearDetails();
            return;
        }

        var assignedName = item.AssignedOperator?.Name;
        _detailsTitle.Text =
            $"Заявка №{item.Id} · {EmptyAsDash(item.PatientName)} · {EmptyAsDash(item.Phone)}" +
            (string.IsNullOrWhiteSpace(assignedName) ? string.Empty : " · Ответственный: " + assignedName);
        _detailsMessage.Text = string.IsNullOrWhiteSpace(item.Comment)
            ? "Клиент не оставил сообщение."
            : item.Comment.Trim();
        var sourceUrl = CleanSourceUrl(item.SourceUrl);
        _rFluxSourceLink.Text = string.IsNullOrWhiteSpace(sourceUrl)
            ? "Источник: " + RFluxSource(item)
            : "Источник: " + RFluxSource(item) + " · " + sourceUrl;
        _rFluxSourceLink.Enabled = !string.IsNullOrWhiteSpace(sourceUrl);
        _openButton.Enabled = !string.IsNullOrWhiteSpace(sourceUrl);
        _copyPhoneButton.Enabled = !string.IsNullOrWhiteSpace(item.Phone);
        var platformLead = item.FeedSource == "platform";
        var canMutate = _operatorActions.CanMutate;
        _acceptButton.Visible = canMutate;
        _leadStatus.Visible = canMutate;
        _acceptButton.Enabled = canMutate && platformLead && !_changingLead &&
                                item.AssignedOperator is null && _operatorActions.ActiveOperators.Count > 0;
        _acceptButton.Text = item.AssignedOperator is null
            ? (_operatorActions.ActiveOperators.Count == 0 ? "Добавьте администратора в смену" : "Выбрать администратора и принять")
            : (item.AssignedToCurrentOperator ? "Заявка принята вами" : "Принял: " + Shorten(item.AssignedOperator.Name, 18));
        SelectLeadStatus(item.Status);
        _leadStatus.Enabled = canMutate && platformLead && !_changingLead && item.AssignedOperator is not null &&
                              _operatorActions.ActiveOperators.Any(activeOperator => activeOperator.Id == item.AssignedOperator.Id);
    }

    private void ClearDetails()
    {
        _detailsTitle.Text = "Выберите заявку, чтобы увидеть полное сообщение";
        _detailsMessage.Clear();
        _rFluxSourceLink.Text = string.Empty;
        _rFluxSourceLink.Enabled = false;
        _openButton.Enabled = false;
        _copyPhoneButton.Enabled = false;
        _acceptButton.Enabled = false;
        _acceptButton.Text = "Принять заявку";
        _leadStatus.Enabled = false;
        _leadStatus.SelectedIndex = -1;
    }

    /// <summary>
    /// Returns null when nothing is selected, and during `Rows.Add`, before the row's Tag is set.
    /// </summary>
    private Appointment? SelectedAppointment()
    {
        return _grid.SelectedRows.Count > 0 && _grid.SelectedRows[0].Tag is Appointment item
            ? item
            : null;
    }

    /// <summary>
    /// Copies only a non-empty phone. Clipboard errors are ignored, so a busy clipboard does
    /// nothing rather than raise an error.
    /// </summary>
    private void CopySelectedPhone()
    {
        if (SelectedAppointment() is not { Phone: { Length: > 0 } phone })
        {
            return;
        }

        try
        {
            Clipboard.SetText(phone);
        }
        catch
        {
        }
    }

    private void CopySelectedSourceUrl()
    {
        var url = SelectedAppointment() is { } appointment
            ? CleanSourceUrl(appointment.SourceUrl)
            : string.Empty;
        if (url.Length == 0)
        {
            return;
        }

        try
        {
            Clipboard.SetText(url);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Opens only the cleaned http or https address through the shell's default handler; launch
    /// errors are ignored.
    /// </summary>
    private void OpenSelectedSourcePage()
    {
        var url = SelectedAppointment() is { } appointment
            ? CleanSourceUrl(appointment.SourceUrl)
            : string.Empty;
        if (url.Length == 0)
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Joins the searchable fields with spaces. Null fields become empty text, so they neither
    /// match nor throw.
    /// </summary>
    private static string SearchText(Appointment item)
    {
        return $"{item.Id} {item.PatientName} {item.Phone} {item.Email} {item.Comment} {item.Doctor} {item.SourceTitle} {item.SourceSection} {item.SourceUrl}";
    }

    /// <summary>
    /// Label precedence: the section, then the title, then host plus the unescaped path from the
    /// cleaned URL, then a "not specified" text. A root path yields the host alone.
    /// </summary>
    internal static string RFluxSource(Appointment item)
    {
        if (!string.IsNullOrWhiteSpace(item.SourceSection))
        {
            return item.SourceSection.Trim();
        }
        if (!string.IsNullOrWhiteSpace(item.SourceTitle))
        {
            return item.SourceTitle.Trim();
        }
        if (Uri.TryCreate(CleanSourceUrl(item.SourceUrl), UriKind.Absolute, out var uri))
        {
            var path = Uri.UnescapeDataString(uri.AbsolutePath).Trim('/');
            return path == "" ? uri.Host : uri.Host + "/" + path;
        }
        return "Не указана";
    }

    /// <summary>
    /// Anything that is not an absolute http or https URI becomes empty, which disables the link
    /// and the open button. A trailing slash is trimmed as well.
    /// </summary>
    internal static string CleanSourceUrl(string? value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https"))
        {
            return string.Empty;
        }

        // Drop query and fragment so copied and opened links do not carry tokens.
        var builder = new UriBuilder(uri)
        {
            Query = string.Empty,
            Fragment = string.Empty
        };
        return builder.Uri.ToString().TrimEnd('/');
    }

    /// <summary>
    /// Unparsable values show as a dash; parsed ones are converted to local time in day.month.year
    /// hours:minutes form.
    /// </summary>
    private static string FormatDate(string value)
    {
        if (!DateTimeOffset.TryParse(value, out var parsed))
        {
            return "—";
        }

        return parsed.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
    }

    /// <summary>
    /// Null, empty or whitespace-only values show as a dash; others are trimmed.
    /// </summary>
    private static string EmptyAsDash(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? "—" : value.Trim();
    }

    /// <summary>
    /// Case and surrounding spaces are ignored. Null, empty or unknown statuses are shown as "new".
    /// </summary>
    private static string LeadStatusName(string status)
    {
        return status?.Trim().ToLowerInvariant() switch
        {
            "accepted" => "Принята",
            "contacted" => "Связались",
            "booked" => "Записан",
            "completed" => "Завершена",
            "lost" => "Не состоялась",
            "spam" => "Спам",
            _ => "Новая"
        };
    }

    private sealed record LeadStatusOption(string Value, string Label)
    {
        /// <summary>
        /// The combo box displays items through `ToString`, so users see the label rather than the
        /// record text.
        /// </summary>
        public override string ToString() => Label;
    }

    private static string Shorten(string value, int maxLength)
    {
        // The result is never longer than `maxLength`. Example: with 18, a 20-character name
        // becomes its first 17 characters plus "…".
        return value.Length <= maxLength ? value : value[..(maxLength - 1)] + "…";
    }

    /// <summary>
    /// False once disposal starts, or when the caller's generation is older than the current one.
    /// </summary>
    private bool CanUseUi(int lifetimeGeneration)
    {
        return !_disposing && !IsDisposed && !Disposing && lifetimeGeneration == _lifetimeGeneration;
    }
}
