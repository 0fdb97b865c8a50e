/*
 * Shows an operator inbox for LFlux conversations, with the conversation list on the left and the
 * selected thread and a reply box on the right. RefreshConversationsAsync pulls the list through
 * PlatformApiClient, stores it with LocalStorageService and shows the stored list when the request
 * fails. LoadThreadAsync does the same for one thread and marks it read. The host drives the
 * control through StartAsync, ActivateAsync, SetActive and SetProductEnabled, and listens to
 * UnreadCountChanged and AvailabilityChanged. Claims, replies and status changes first get
 * credentials from OperatorActionCoordinator. Two generation counters let each awaited step drop
 * its result once the selection changed, the view was deactivated or the control was disposed.
 */
using System.Drawing;
using System.Net;
using System.Net.Http;
using System.Windows.Forms;

namespace RalreDex.Agent;

/// <summary>
/// WinForms events start the async handlers here, and without ConfigureAwait(false) they resume on
/// the UI thread after each await. The plain bool flags below therefore act as guards between
/// overlapping handlers, not as thread locks.
/// </summary>
internal sealed class LFluxInboxControl : UserControl
{
    /// <summary>
    /// Called anew for every request, so each API client is built from the configuration current at
    /// that moment.
    /// </summary>
    private readonly Func<AppConfig> _configProvider;
    private readonly LocalStorageService _localStorage;
    /// <summary>
    /// Supplies CanMutate, which decides whether mutating controls are shown. It also asks for
    /// operator credentials before a claim, reply or status change.
    /// </summary>
    private readonly OperatorActionCoordinator _operatorActions;
    private readonly ListBox _conversationList = new();
    private readonly Label _operatorStatus = new();
    private readonly Label _listStatus = new();
    private readonly Button _refreshButton = new();
    private readonly Label _threadTitle = new();
    private readonly Label _threadMeta = new();
    private readonly LinkLabel _sourceLink = new();
    private readonly Button _claimButton = new();
    private readonly Button _statusButton = new();
    private readonly FlowLayoutPanel _messages = new();
    private readonly TextBox _reply = new();
    private readonly Button _sendButton = new();
    private readonly Label _replyStatus = new();
    private readonly Panel _composer = new();
    /// <summary>
    /// Polls the conversation list every 5000 ms once StartAsync has started it. It is stopped when
    /// the product is disabled and disposed with the control.
    /// </summary>
    private readonly System.Windows.Forms.Timer _pollTimer = new() { Interval = 5000 };
    private readonly ToolTip _toolTip = new();
    /// <summary>
    /// Passed to every API call. Dispose cancels it, so requests still in flight end with
    /// OperationCanceledException.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCancellation = new();
    /// <summary>
    /// Holds the list box items in the same newest-first order, so an index found here is the index
    /// to select in the list.
    /// </summary>
    private readonly List<LFluxConversation> _conversations = [];
    /// <summary>
    /// The thread shown on the right, either fresh from the API or a stored copy. It is null while
    /// nothing is selected or a new selection is loading.
    /// </summary>
    private LFluxConversationThread? _currentThread;
    /// <summary>
    /// Kept across refreshes so the same conversation stays selected after the list is rebuilt.
    /// </summary>
    private Guid? _selectedConversationId;
    /// <summary>
    /// Set for the whole of RefreshConversationsAsync, so a timer tick or click during one of its
    /// awaits does not start a second refresh.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// Stops a second send, from either Enter or the button, while the first is still awaiting.
    /// </summary>
    private bool _sending;
    /// <summary>
    /// Raised while the list is rebuilt in code, so the SelectedIndexChanged events this causes do
    /// not start thread loads.
    /// </summary>
    private bool _suppressSelection;
    private bool _started;
    private bool _isActive;
    private bool _productEnabled = true;
    /// <summary>
    /// False until a refresh succeeds. AvailabilityChanged(true) is raised once per confirmation,
    /// and a 402, 403 or 404 response clears it again.
    /// </summary>
    private bool _availabilityConfirmed;
    /// <summary>
    /// Bumped on every thread load, selection change, deactivation, disable and dispose. A load
    /// whose captured value no longer matches throws away its result.
    /// </summary>
    private int _threadLoadGeneration;
    /// <summary>
    /// Only Dispose changes it. Each async method captures it at entry and CanUseUi compares the
    /// two, so work started before disposal stops touching the UI.
    /// </summary>
    private int _lifetimeGeneration;
    /// <summary>
    /// The last unread total passed out through UnreadCountChanged; it is never below zero.
    /// </summary>
    private int _unreadCount;
    /// <summary>
    /// True while the shown list or thread comes from local storage. Claim, reply and status
    /// actions refuse to run then, and their buttons stay off.
    /// </summary>
    private bool _isLocalThreadCopy;
    /// <summary>
    /// Set by Dispose before anything else, so every guard in the class sees the disposal at once.
    /// </summary>
    private bool _disposing;

    public bool IsProductEnabled => _productEnabled;

    /// <summary>
    /// Raised only when the normalized unread total actually changes.
    /// </summary>
    public event Action<int>? UnreadCountChanged;
    /// <summary>
    /// Raised with true on the first successful refresh after enabling or after an availability
    /// error. Raised with false on a 402, 403 or 404 HTTP failure.
    /// </summary>
    public event Action<bool>? AvailabilityChanged;

    public LFluxInboxControl(
        Func<AppConfig> configProvider,
        LocalStorageService localStorage,
        OperatorActionCoordinator operatorActions)
    {
        _configProvider = configProvider;
        _localStorage = localStorage;
        _operatorActions = operatorActions;
        Dock = DockStyle.Fill;
        BackColor = Color.FromArgb(255, 248, 243);
        Font = new Font("Segoe UI", 9F);

        // Object initializer assignments run in the order written, and SplitterDistance and the
        // minimum panel sizes must fit the width when they are set. That is why Size comes first:
        // 270 + 6 + 430 = 706 fits within 900.
        var split = new SplitContainer
        {
            Size = new Size(900, 600),
            Dock = DockStyle.Fill,
            FixedPanel = FixedPanel.Panel1,
            SplitterDistance = 350,
            SplitterWidth = 6,
            Panel1MinSize = 270,
            Panel2MinSize = 430,
            BackColor = Color.FromArgb(235, 223, 240)
        };
        split.Panel1.BackColor = Color.White;
        split.Panel2.BackColor = Color.White;
        split.Panel1.Controls.Add(BuildConversationList());
        split.Panel2.Controls.Add(BuildThread());
        Controls.Add(split);

        // Each tick refreshes without forcing a first selection and reloads the open thread only
        // while the control is active. A tick that arrives during a refresh is dropped by the
        // _refreshing guard.
        _pollTimer.Tick += async (_, _) => await RefreshConversationsAsync(false, _isActive);
        // Message bubbles are sized from the panel width, so they are rebuilt whenever it changes.
        _messages.Resize += (_, _) => RenderMessages();
    }

    /// <summary>
    /// Shows or hides the claim, status and reply controls according to CanMutate, then works out
    /// which buttons are enabled from the current thread. With no thread loaded, every thread
    /// control stays disabled.
    /// </summary>
    public void ApplyOperatorPolicy()
    {
        // Skipped once disposal has begun, since the child controls may already be gone.
        if (_disposing || IsDisposed || Disposing) return;
        var canUse = _operatorActions.CanMutate;
        _claimButton.Visible = canUse;
        _statusButton.Visible = canUse;
        _reply.Visible = canUse;
        _sendButton.Visible = canUse;
        _composer.BackColor = canUse ? Color.White : Color.FromArgb(250, 247, 252);
        // In view-only mode a standing notice replaces the reply hint. The next thread load or
        // status message overwrites it.
        if (!canUse)
        {
            _replyStatus.Text = "Режим просмотра: ответы и изменение диалогов отключены";
            _replyStatus.ForeColor = Color.FromArgb(115, 95, 133);
        }
        if (_currentThread is null)
            SetThreadControlsEnabled(false);
        else
            RenderThreadHeader(_currentThread.Conversation);
    }

    /// <summary>
    /// Starts the poll timer on the first call only, then refreshes at once. The open thread is
    /// reloaded only when selectFirst is true and the control is active.
    /// </summary>
    public async Task StartAsync(bool selectFirst)
    {
        var lifetimeGeneration = _lifetimeGeneration;
        if (!CanUseUi(lifetimeGeneration) || !_productEnabled) return;
        if (!_started)
        {
            _started = true;
            _pollTimer.Start();
        }
        await RefreshConversationsAsync(selectFirst, selectFirst && _isActive);
    }

    /// <summary>
    /// Marks the control active before starting, so the refresh inside StartAsync may open a
    /// thread. It then loads whichever conversation ends up selected. Each await is followed by a
    /// check, because the control can be disposed, disabled or deactivated meanwhile.
    /// </summary>
    public async Task ActivateAsync()
    {
        var lifetimeGeneration = _lifetimeGeneration;
        if (!CanUseUi(lifetimeGeneration))
        {
            return;
        }
        SetActive(true);
        if (!CanUseUi(lifetimeGeneration) || !_productEnabled)
        {
            return;
        }
        await StartAsync(selectFirst: true);
        if (!CanUseUi(lifetimeGeneration) || !_productEnabled || !_isActive)
        {
            return;
        }
        if (_conversationList.SelectedItem is LFluxConversation selected)
        {
            await LoadThreadAsync(selected.Id);
        }
    }

    /// <summary>
    /// Calls with the current value do nothing. A real deactivation bumps the thread generation, so
    /// a load still waiting for its response will not render; reactivating loads nothing by itself.
    /// </summary>
    public void SetActive(bool active)
    {
        if (_disposing || IsDisposed || Disposing) return;
        if (_isActive == active) return;
        _isActive = active;
        if (!active) _threadLoadGeneration++;
    }

    /// <summary>
    /// Enabling clears the availability confirmation, so the next successful refresh raises
    /// AvailabilityChanged(true) again, and restarts polling only if StartAsync had already run.
    /// Disabling stops polling, deactivates the view, invalidates pending thread loads and reports
    /// zero unread.
    /// </summary>
    public void SetProductEnabled(bool enabled)
    {
        if (_disposing || IsDisposed || Disposing) return;
        if (_productEnabled == enabled) return;
        _productEnabled = enabled;
        if (enabled)
        {
            _availabilityConfirmed = false;
            if (_started) _pollTimer.Start();
            return;
        }

        _isActive = false;
        _threadLoadGeneration++;
        _pollTimer.Stop();
        SetUnreadCount(0);
    }

    /// <summary>
    /// Builds the left pane: a 72-pixel header with the title, operator status and refresh button,
    /// above the owner-drawn conversation list and a status strip.
    /// </summary>
    private Control BuildConversationList()
    {
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Padding = new Padding(0),
            BackColor = Color.White
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var header = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 10, 10, 8), BackColor = Color.White };
        var title = new Label
        {
            Text = "Диалоги",
            Font = new Font("Segoe UI Semibold", 14F),
            ForeColor = Color.FromArgb(58, 23, 100),
            AutoSize = true,
            Location = new Point(14, 8)
        };
        _operatorStatus.Text = "Подключаем оператора…";
        _operatorStatus.ForeColor = Color.FromArgb(115, 95, 133);
        _operatorStatus.AutoSize = true;
        _operatorStatus.Location = new Point(16, 40);
        _refreshButton.Text = "↻";
        _refreshButton.Font = new Font("Segoe UI Semibold", 13F);
        _refreshButton.FlatStyle = FlatStyle.Flat;
        _refreshButton.FlatAppearance.BorderSize = 0;
        _refreshButton.ForeColor = Color.FromArgb(74, 40, 139);
        _refreshButton.Size = new Size(42, 38);
        _refreshButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // A manual refresh selects the first conversation when the previous one is gone, and
        // reloads the open thread.
        _refreshButton.Click += async (_, _) => await RefreshConversationsAsync(true, true);
        // Keeps the refresh button 52 pixels from the header's right edge as the pane resizes.
        header.Resize += (_, _) => _refreshButton.Location = new Point(header.ClientSize.Width - 52, 10);
        header.Controls.AddRange([title, _operatorStatus, _refreshButton]);

        var listPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        _conversationList.Dock = DockStyle.Fill;
        _conversationList.BorderStyle = BorderStyle.None;
        // DrawConversation paints each row at a fixed 78 pixels. IntegralHeight is off, so the
        // list fills the panel instead of shrinking to whole rows.
        _conversationList.DrawMode = DrawMode.OwnerDrawFixed;
        _conversationList.ItemHeight = 78;
        _conversationList.IntegralHeight = false;
        _conversationList.DrawItem += DrawConversation;
        // Fires both for user clicks and for code that sets SelectedIndex; _suppressSelection
        // filters out the second kind.
        _conversationList.SelectedIndexChanged += async (_, _) => await ConversationSelectedAsync();
        _listStatus.Dock = DockStyle.Bottom;
        _listStatus.Height = 34;
        _listStatus.Padding = new Padding(14, 8, 8, 4);
        _listStatus.ForeColor = Color.FromArgb(115, 95, 133);
        _listStatus.BackColor = Color.FromArgb(255, 251, 248);
        _listStatus.Text = "Загрузка диалогов…";
        listPanel.Controls.Add(_conversationList);
        // Added after the list. WinForms docks the last-added control first, so the bottom strip
        // takes its space before the list fills the rest.
        listPanel.Controls.Add(_listStatus);

        layout.Controls.Add(header, 0, 0);
        layout.Controls.Add(listPanel, 0, 1);
        return layout;
    }

    /// <summary>
    /// Builds the right pane in three rows. The top is a 116-pixel header with the title, contact
    /// line, source link and the claim and status buttons. The middle is the scrolling message
    /// list, and the bottom is a 116-pixel composer.
    /// </summary>
    private Control BuildThread()
    {
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            BackColor = Color.White
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 116));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 116));

        var header = new Panel { Dock = DockStyle.Fill, Padding = new Padding(18, 12, 18, 8), BackColor = Color.White };
        _threadTitle.Text = "Выберите диалог";
        _threadTitle.Font = new Font("Segoe UI Semibold", 15F);
        _threadTitle.ForeColor = Color.FromArgb(58, 23, 100);
        _threadTitle.AutoSize = true;
        _threadTitle.Location = new Point(18, 10);
        _threadMeta.Text = "Сообщения посетителя появятся здесь";
        _threadMeta.ForeColor = Color.FromArgb(115, 95, 133);
        _threadMeta.AutoSize = true;
        _threadMeta.Location = new Point(20, 44);
        _sourceLink.Text = string.Empty;
        _sourceLink.LinkColor = Color.FromArgb(74, 40, 139);
        _sourceLink.ActiveLinkColor = Color.FromArgb(255, 107, 74);
        _sourceLink.AutoSize = true;
        _sourceLink.Location = new Point(20, 68);
        _sourceLink.LinkClicked += (_, _) => OpenSourcePage();
        _claimButton.Text = "Принять диалог";
        StyleSecondaryButton(_claimButton, 136);
        _claimButton.Click += async (_, _) => await ClaimConversationAsync();
        _statusButton.Text = "Закрыть";
        StyleSecondaryButton(_statusButton, 96);
        _statusButton.Click += async (_, _) => await ToggleConversationStatusAsync();
        // Right-aligns the status button 18 pixels from the edge and puts the claim button 8
        // pixels to its left.
        header.Resize += (_, _) =>
        {
            _statusButton.Location = new Point(header.ClientSize.Width - _statusButton.Width - 18, 14);
            _claimButton.Location = new Point(_statusButton.Left - _claimButton.Width - 8, 14);
        };
        header.Controls.AddRange([_threadTitle, _threadMeta, _sourceLink, _claimButton, _statusButton]);

        _messages.Dock = DockStyle.Fill;
        _messages.AutoScroll = true;
        _messages.FlowDirection = FlowDirection.TopDown;
        _messages.WrapContents = false;
        _messages.Padding = new Padding(18, 14, 18, 14);
        _messages.BackColor = Color.FromArgb(250, 247, 252);

        _composer.Dock = DockStyle.Fill;
        _composer.Padding = new Padding(18, 10, 18, 8);
        _composer.BackColor = Color.White;
        _reply.Multiline = true;
        _reply.ScrollBars = ScrollBars.Vertical;
        _reply.PlaceholderText = "Ответить посетителю…";
        _reply.SetBounds(18, 10, 420, 64);
        _reply.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right;
        _reply.MaxLength = 2_000;
        // Enter sends, while Shift+Enter falls through and inserts a new line. SuppressKeyPress
        // keeps the sending Enter out of the text.
        _reply.KeyDown += async (_, eventArgs) =>
        {
            if (eventArgs.KeyCode != Keys.Enter || eventArgs.Shift) return;
            eventArgs.SuppressKeyPress = true;
            await SendReplyAsync();
        };
        _sendButton.Text = "Отправить";
        _sendButton.Size = new Size(112, 36);
        _sendButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _sendButton.BackColor = Color.FromArgb(255, 107, 74);
        _sendButton.ForeColor = Color.White;
        _sendButton.FlatStyle = FlatStyle.Flat;
        _sendButton.FlatAppearance.BorderSize = 0;
        _sendButton.Click += async (_, _) => await SendReplyAsync();
        _replyStatus.AutoSize = true;
        _replyStatus.ForeColor = Color.FromArgb(115, 95, 133);
        _replyStatus.Location = new Point(20, 84);
        // The send button sits 18 pixels from the right. The reply box stretches to 30 pixels
        // short of it, but never narrower than 220.
        _composer.Resize += (_, _) =>
        {
            _sendButton.Location = new Point(_composer.ClientSize.Width - _sendButton.Width - 18, 24);
            _reply.Width = Math.Max(220, _sendButton.Left - 30);
        };
        _composer.Controls.AddRange([_reply, _sendButton, _replyStatus]);

        layout.Controls.Add(header, 0, 0);
        layout.Controls.Add(_messages, 0, 1);
        layout.Controls.Add(_composer, 0, 2);
        // The thread controls start disabled until a conversation is loaded.
        SetThreadControlsEnabled(false);
        return layout;
    }

    /// <summary>
    /// Fetches up to 100 conversations, stores them, rebuilds the list keeping the previous
    /// selection, and updates the status labels and unread count. If the request fails it shows the
    /// stored list instead, and shows the connection error only when nothing is stored. selectFirst
    /// picks the first row when the previous selection is gone. refreshThread also reloads the
    /// selected thread while the control is active.
    /// </summary>
    private async Task RefreshConversationsAsync(bool selectFirst, bool refreshThread)
    {
        var lifetimeGeneration = _lifetimeGeneration;
        // Returns at once when another refresh is running, the control is gone or the product is
        // disabled; nothing is queued.
        if (_refreshing || !CanUseUi(lifetimeGeneration) || !_productEnabled) return;
        _refreshing = true;
        _refreshButton.Enabled = false;
        try
        {
            var config = _configProvider();
            // Without a device token or server URL there is nothing to call. The list is disabled
            // and the unread count reset to zero.
            if (string.IsNullOrWhiteSpace(config.DeviceToken) || string.IsNullOrWhiteSpace(config.UpdateServerUrl))
            {
                if (!CanUseUi(lifetimeGeneration)) return;
                _operatorStatus.Text = "LFlux не подключён";
                _listStatus.Text = "Подключите компьютер к RalreDex в настройках.";
                _conversationList.Enabled = false;
                SetUnreadCount(0);
                return;
            }

            using var client = new PlatformApiClient(config);
            // Only the first page of 100 conversations is requested.
            var feed = await client.GetLFluxConversationsAsync(limit: 100, offset: 0, cancellationToken: _lifetimeCancellation.Token);
            if (_localStorage is not null)
                await _localStorage.StoreLFluxConversationsAsync(feed.Items);
            if (!CanUseUi(lifetimeGeneration)) return;
            if (!_productEnabled) return;
            // Only the first success after enabling, or after an availability error, raises the
            // event.
            if (!_availabilityConfirmed)
            {
                _availabilityConfirmed = true;
                AvailabilityChanged?.Invoke(true);
            }
            var selected = _selectedConversationId;
            _conversations.Clear();
            _conversations.AddRange(feed.Items.OrderByDescending(item => item.LastMessageAt));
            // Clearing and refilling the items would otherwise raise SelectedIndexChanged and
            // start a thread load for each passing selection.
            _suppressSelection = true;
            _conversationList.BeginUpdate();
            _conversationList.Items.Clear();
            foreach (var item in _conversations) _conversationList.Items.Add(item);
            _conversationList.EndUpdate();
            _conversationList.Enabled = true;
            // A previously selected conversation that is no longer in the feed gives -1. Then
            // either the first row is chosen, when selectFirst is set, or nothing is selected.
            var selectedIndex = selected is null ? -1 : _conversations.FindIndex(item => item.Id == selected.Value);
            Guid? nextSelection = null;
            if (selectedIndex >= 0)
            {
                _conversationList.SelectedIndex = selectedIndex;
                nextSelection = _conversations[selectedIndex].Id;
            }
            else if (selectFirst && _conversations.Count > 0)
            {
                _conversationList.SelectedIndex = 0;
                nextSelection = _conversations[0].Id;
            }
            _suppressSelection = false;
            // A changed selection, including one that became null, clears the thread pane and
            // bumps the thread generation. An unchanged selection is kept without touching the
            // shown thread.
            if (_selectedConversationId != nextSelection) InvalidateThreadForSelection(nextSelection);
            else _selectedConversationId = nextSelection;

            // A generic label is used when the server sends no operator name.
            _operatorStatus.Text = string.IsNullOrWhiteSpace(feed.Operator.Name)
                ? "Оператор этого компьютера"
                : $"●  {feed.Operator.Name} · {OperatorStatus(feed.Operator.Status)}";
            // Only the status "offline", in any letter case, turns the label red; every other
            // status shows green.
            _operatorStatus.ForeColor = feed.Operator.Status.Equals("offline", StringComparison.OrdinalIgnoreCase)
                ? Color.Firebrick
                : Color.FromArgb(32, 126, 75);
            // A negative unread count from the feed is shown as zero, as SetUnreadCount stores it.
            _listStatus.Text = _conversations.Count == 0
                ? "Новых диалогов пока нет."
                : $"{_conversations.Count} диалогов · непрочитанных: {Math.Max(0, feed.UnreadCount)}";
            SetUnreadCount(feed.UnreadCount);

            // The thread is reloaded only when asked for and only while active, using the row just
            // reselected.
            if (refreshThread && _isActive && _conversationList.SelectedItem is LFluxConversation selectedConversation)
                await LoadThreadAsync(selectedConversation.Id);
        }
        catch (OperationCanceledException) when (!CanUseUi(lifetimeGeneration))
        {
        }
        catch (Exception exception)
        {
            // The filter above swallows cancellations after disposal. Any other failure lands
            // here, including a cancellation while the control is still alive.
            if (!CanUseUi(lifetimeGeneration)) return;
            // Falls back to up to 100 stored conversations.
            var offlineConversations = _localStorage is null
                ? System.Array.Empty<LFluxConversation>()
                : await _localStorage.GetRecentLFluxConversationsAsync(100);
            // With nothing stored, the current list is left untouched and control falls through to
            // the error report below.
            if (offlineConversations.Count > 0 && CanUseUi(lifetimeGeneration))
            {
                // Set first, so the claim, reply and status actions refuse to run while the list
                // is a stored copy.
                _isLocalThreadCopy = true;
                SetThreadControlsEnabled(false);
                _conversations.Clear();
                _conversations.AddRange(offlineConversations.OrderByDescending(item => item.LastMessageAt));
                _suppressSelection = true;
                _conversationList.BeginUpdate();
                _conversationList.Items.Clear();
                foreach (var item in _conversations)
                    _conversationList.Items.Add(item);
                _conversationList.EndUpdate();
                _conversationList.Enabled = true;
                var selectedIndex = _selectedConversationId is null
                    ? -1
                    : _conversations.FindIndex(item => item.Id == _selectedConversationId.Value);
                // Offline, a row is always selected: the previous one when it is stored, otherwise
                // the first.
                if (selectedIndex < 0) selectedIndex = 0;
                _conversationList.SelectedIndex = selectedIndex;
                // As online, a changed selection first clears the previous thread; the view stays a
                // local copy.
                if (_selectedConversationId != _conversations[selectedIndex].Id) InvalidateThreadForSelection(_conversations[selectedIndex].Id);
                // Recorded even when the selection did not change, because the stored thread
                // lookup below reads it.
                _selectedConversationId = _conversations[selectedIndex].Id;
                // Set again because InvalidateThreadForSelection resets it to false.
                _isLocalThreadCopy = true;
                _suppressSelection = false;
                _operatorStatus.Text = "Нет связи · локальная копия";
                _operatorStatus.ForeColor = Color.DarkOrange;
                _listStatus.Text = $"{_conversations.Count} диалогов из защищённого архива";
                // The stored thread is shown only when a thread refresh was asked for and the
                // control is active. Otherwise the pane keeps what it showed, or the loading text
                // after a changed selection.
                if (refreshThread && _isActive && _localStorage is not null)
                {
                    var cachedThread = await _localStorage.GetLFluxThreadAsync(_selectedConversationId.Value);
                    if (cachedThread is not null && CanUseUi(lifetimeGeneration))
                    {
                        _currentThread = cachedThread;
                        _isLocalThreadCopy = true;
                        SetThreadControlsEnabled(false);
                        RenderThreadHeader(cachedThread.Conversation);
                        RenderMessages();
                        _replyStatus.Text = "Нет связи · показана защищённая локальная копия";
                        _replyStatus.ForeColor = Color.DarkOrange;
                    }
                }
                return;
            }

            // Reached only when there was no stored list to show.
            ReportAvailabilityError(exception);
            _operatorStatus.Text = "Нет связи с LFlux";
            _operatorStatus.ForeColor = Color.Firebrick;
            // The error text is cut to 100 characters to fit the strip.
            _listStatus.Text = Shorten(UserErrorText.ForConnection(exception), 100);
        }
        finally
        {
            // Reset in finally, so a failed or cancelled refresh never blocks later ones.
            _refreshing = false;
            if (CanUseUi(lifetimeGeneration)) _refreshButton.Enabled = true;
        }
    }

    /// <summary>
    /// Handles a user selection. A real change clears the pane before loading, so the old messages
    /// never appear under the new conversation.
    /// </summary>
    private async Task ConversationSelectedAsync()
    {
        var lifetimeGeneration = _lifetimeGeneration;
        if (!CanUseUi(lifetimeGeneration) || _suppressSelection || _conversationList.SelectedItem is not LFluxConversation conversation)
            return;
        if (_selectedConversationId != conversation.Id)
            InvalidateThreadForSelection(conversation.Id);
        await LoadThreadAsync(conversation.Id);
    }

    /// <summary>
    /// Loads one thread, stores it, renders it and marks it read up to its newest message. After
    /// every await it rechecks the lifetime, thread generation, selection, active state and product
    /// flag, and quietly drops the result if any has changed. On failure it shows the stored thread
    /// for the same conversation, if there is one.
    /// </summary>
    private async Task LoadThreadAsync(Guid conversationId)
    {
        var lifetimeGeneration = _lifetimeGeneration;
        if (!CanUseUi(lifetimeGeneration) || !_isActive || !_productEnabled) return;
        // Taking the incremented value makes any earlier load that is still awaiting out of date.
        var generation = ++_threadLoadGeneration;
        _replyStatus.Text = "Загрузка переписки…";
        try
        {
            using var client = new PlatformApiClient(_configProvider());
            var thread = await client.GetLFluxConversationAsync(conversationId, _lifetimeCancellation.Token);
            // Stored before the staleness check, so even a discarded response updates the local
            // copy.
            if (_localStorage is not null)
                await _localStorage.StoreLFluxThreadAsync(thread);
            if (!CanUseUi(lifetimeGeneration) || generation != _threadLoadGeneration
                || _selectedConversationId != conversationId || !_isActive || !_productEnabled)
                return;
            _currentThread = thread;
            _isLocalThreadCopy = false;
            // The buttons are disabled first; RenderThreadHeader then enables the ones this thread
            // allows.
            SetThreadControlsEnabled(false);
            RenderThreadHeader(thread.Conversation);
            RenderMessages();
            _replyStatus.ForeColor = Color.FromArgb(115, 95, 133);
            // DefaultIfEmpty turns an empty message list into a single null, which gives 0.
            // Messages with ids 5, 9 and 7 give 9.
            var latestMessageId = thread.Messages.DefaultIfEmpty().Max(message => message?.Id ?? 0);
            // The read mark is sent only when a message is newer than the thread's last read id.
            if (latestMessageId > thread.LastReadMessageId && _isActive)
            {
                await client.MarkLFluxConversationReadAsync(conversationId, latestMessageId, _lifetimeCancellation.Token);
                if (!CanUseUi(lifetimeGeneration) || generation != _threadLoadGeneration
                    || _selectedConversationId != conversationId || !_isActive || !_productEnabled)
                    return;
                if (_conversationList.SelectedItem is LFluxConversation selected && selected.Id == conversationId)
                {
                    // The selected row's unread count is taken off the total: 7 in all with 3 here
                    // leaves 4. SetUnreadCount keeps the result at zero or above.
                    SetUnreadCount(_unreadCount - selected.UnreadCount);
                    selected.UnreadCount = 0;
                    _conversationList.Invalidate();
                    _listStatus.Text = $"{_conversations.Count} диалогов · непрочитанных: {_unreadCount}";
                }
            }
            // A closed conversation comes before the reply permission when the hint is chosen.
            _replyStatus.Text = thread.Conversation.Status == "closed"
                ? "Диалог закрыт. Откройте его, чтобы ответить."
                : thread.Conversation.CanReply
                    ? "Enter — отправить, Shift+Enter — новая строка"
                    : "Диалог закреплён за другим оператором.";
        }
        catch (OperationCanceledException) when (!CanUseUi(lifetimeGeneration))
        {
        }
        catch (Exception exception)
        {
            // Failures other than a cancellation after disposal land here, as in
            // RefreshConversationsAsync.
            if (!CanUseUi(lifetimeGeneration)) return;
            var cachedThread = _localStorage is null
                ? null
                : await _localStorage.GetLFluxThreadAsync(conversationId);
            // The stored thread is used only if no newer load or selection change happened while
            // it was being read.
            if (cachedThread is not null && CanUseUi(lifetimeGeneration) && generation == _threadLoadGeneration
                && _selectedConversationId == conversationId)
            {
                _currentThread = cachedThread;
                _isLocalThreadCopy = true;
                SetThreadControlsEnabled(false);
                RenderThreadHeader(cachedThread.Conversation);
                RenderMessages();
                _replyStatus.Text = "Нет связи · показана защищённая локальная копия";
                _replyStatus.ForeColor = Color.DarkOrange;
                return;
            }
            // With no stored copy, a 402, 403 or 404 marks the product unavailable, and the error
            // is shown under the composer.
            ReportAvailabilityError(exception);
            _replyStatus.Text = Shorten(UserErrorText.ForConnection(exception), 120);
            _replyStatus.ForeColor = Color.Firebrick;
        }
    }

    /// <summary>
    /// Resets the thread pane for a new selection, or for none, and bumps the thread generation so
    /// a load for the previous conversation cannot render over it. It also clears any half-typed
    /// reply.
    /// </summary>
    private void InvalidateThreadForSelection(Guid? conversationId)
    {
        _threadLoadGeneration++;
        _selectedConversationId = conversationId;
        _currentThread = null;
        _isLocalThreadCopy = false;
        _threadTitle.Text = conversationId is null ? "Выберите диалог" : "Загрузка диалога…";
        _threadMeta.Text = conversationId is null
            ? "Сообщения посетителя появятся здесь"
            : "Получаем сообщения и данные посетителя";
        _sourceLink.Text = string.Empty;
        _sourceLink.Enabled = false;
        _toolTip.SetToolTip(_sourceLink, string.Empty);
        _reply.Clear();
        _replyStatus.ForeColor = Color.FromArgb(115, 95, 133);
        _replyStatus.Text = conversationId is null ? string.Empty : "Загрузка переписки…";
        SetThreadControlsEnabled(false);
        RenderMessages();
    }

    /// <summary>
    /// Fills the header from the conversation and decides which buttons are enabled. Mutating
    /// buttons need CanMutate and an online copy. Claiming also needs an unassigned, open
    /// conversation, and replying needs an open one whose CanReply is true.
    /// </summary>
    private void RenderThreadHeader(LFluxConversation conversation)
    {
        _threadTitle.Text = string.IsNullOrWhiteSpace(conversation.Name) ? "Посетитель" : conversation.Name.Trim();
        var contact = string.IsNullOrWhiteSpace(conversation.Contact) ? "контакт не указан" : conversation.Contact.Trim();
        var site = string.IsNullOrWhiteSpace(conversation.SiteName) ? "сайт" : conversation.SiteName.Trim();
        _threadMeta.Text = $"{contact} · {site} · {ConversationStatus(conversation.Status)}";
        _sourceLink.Text = SourceLabel(conversation.SourceTitle, conversation.SourceUrl);
        // Enabled only for an absolute URI. OpenSourcePage further limits opening to http and
        // https.
        _sourceLink.Enabled = Uri.TryCreate(conversation.SourceUrl, UriKind.Absolute, out _);
        _toolTip.SetToolTip(_sourceLink, conversation.SourceUrl);
        var closed = conversation.Status.Equals("closed", StringComparison.OrdinalIgnoreCase);
        _statusButton.Text = closed ? "Открыть" : "Закрыть";
        var canMutate = _operatorActions.CanMutate && !_isLocalThreadCopy;
        // The status may change only when the conversation is unassigned or held by this device.
        _statusButton.Enabled = canMutate && CanManageConversation(conversation);
        if (conversation.AssignedOperator is null)
        {
            _claimButton.Text = "Принять диалог";
            _claimButton.Enabled = canMutate && !closed;
        }
        else if (conversation.AssignedToCurrentDevice)
        {
            // Already held by this device, so there is nothing to claim.
            _claimButton.Text = "Диалог у вас";
            _claimButton.Enabled = false;
        }
        else
        {
            // Names longer than 18 characters are cut with an ellipsis.
            _claimButton.Text = "У " + Shorten(conversation.AssignedOperator.Name, 18);
            _claimButton.Enabled = false;
        }
        _reply.Enabled = canMutate && !closed && conversation.CanReply;
        _sendButton.Enabled = canMutate && !closed && conversation.CanReply;
    }

    /// <summary>
    /// Rebuilds the whole message list from _currentThread, one row per message, with visitor
    /// bubbles on the left and operator bubbles on the right, then scrolls to the last row. It runs
    /// on every resize, so widths follow the panel.
    /// </summary>
    private void RenderMessages()
    {
        if (_messages.IsDisposed) return;
        // Layout is suspended while rows are replaced, so the panel lays out once at the end.
        _messages.SuspendLayout();
        // The previous rows are disposed, not only removed, so their window handles are released.
        while (_messages.Controls.Count > 0) _messages.Controls[0].Dispose();
        if (_currentThread is null || _currentThread.Messages.Count == 0)
        {
            _messages.Controls.Add(new Label
            {
                Text = "Сообщений пока нет.",
                ForeColor = Color.FromArgb(115, 95, 133),
                AutoSize = true,
                Margin = new Padding(4, 8, 4, 8)
            });
            _messages.ResumeLayout();
            return;
        }

        // Rows leave 52 pixels for padding and the scrollbar but are at least 320 wide: a
        // 652-pixel panel gives 600.
        var maxWidth = Math.Max(320, _messages.ClientSize.Width - 52);
        Control? latest = null;
        foreach (var message in _currentThread.Messages)
        {
            // A sender of "operator", in any letter case, counts as the operator; any other value
            // is treated as the visitor.
            var fromOperator = message.Sender.Equals("operator", StringComparison.OrdinalIgnoreCase);
            var author = fromOperator
                ? string.IsNullOrWhiteSpace(message.OperatorName) ? "Оператор" : message.OperatorName
                : string.IsNullOrWhiteSpace(_currentThread.Conversation.Name) ? "Посетитель" : _currentThread.Conversation.Name;
            // Bubbles wrap at 72 percent of the row width, but at least 220 pixels: a 600-pixel
            // row gives 432.
            var bubble = new Label
            {
                Text = $"{author} · {message.CreatedAt.ToLocalTime():HH:mm}\r\n{message.Text}",
                AutoSize = true,
                MaximumSize = new Size(Math.Max(220, (int)(maxWidth * 0.72)), 0),
                Padding = new Padding(12, 9, 12, 9),
                BackColor = fromOperator ? Color.FromArgb(232, 224, 255) : Color.White,
                ForeColor = Color.FromArgb(58, 23, 100)
            };
            // Measured against MaximumSize, so long text wraps and the height grows while the
            // width stays within the limit.
            var preferred = bubble.GetPreferredSize(bubble.MaximumSize);
            bubble.Size = preferred;
            // Each row is 12 pixels taller than its bubble, which sits 4 pixels down.
            var row = new Panel
            {
                Width = maxWidth,
                Height = preferred.Height + 12,
                Margin = new Padding(0),
                BackColor = _messages.BackColor
            };
            // Operator bubbles are pushed to the row's right edge; Math.Max keeps the offset from
            // going negative.
            bubble.Location = new Point(fromOperator ? Math.Max(0, maxWidth - preferred.Width) : 0, 4);
            row.Controls.Add(bubble);
            _messages.Controls.Add(row);
            latest = row;
        }
        _messages.ResumeLayout();
        // Brings the newest message into view after the rebuild.
        if (latest is not null) _messages.ScrollControlIntoView(latest);
    }

    /// <summary>
    /// Assigns the open conversation to the operator whose credentials are confirmed, then reloads
    /// the thread if it is still selected. Nothing runs from a stored copy or when mutation is not
    /// allowed.
    /// </summary>
    private async Task ClaimConversationAsync()
    {
        var lifetimeGeneration = _lifetimeGeneration;
        if (!CanUseUi(lifetimeGeneration) || !_operatorActions.CanMutate || _currentThread is null || _isLocalThreadCopy) return;
        // Captured before the awaits, because the selection and _currentThread can change while
        // they run.
        var conversationId = _currentThread.Conversation.Id;
        SetBusy(true, "Назначаем диалог…");
        try
        {
            var credentials = _operatorActions.Resolve(FindForm(), "Принять диалог", "Кто принимает этот диалог?");
            // Null means the prompt was cancelled; finally still clears the busy state.
            if (credentials is null) return;
            using var client = new PlatformApiClient(_configProvider());
            await client.ClaimLFluxConversationAsync(conversationId, credentials.OperatorId, credentials.Pin, _lifetimeCancellation.Token);
            // The reload is skipped if the control was disabled, deactivated or disposed during
            // the call.
            if (!CanUseUi(lifetimeGeneration) || !_productEnabled || !_isActive) return;
            if (_selectedConversationId == conversationId)
            {
                await LoadThreadAsync(conversationId);
                if (!CanUseUi(lifetimeGeneration)) return;
            }
        }
        catch (OperationCanceledException) when (!CanUseUi(lifetimeGeneration))
        {
            return;
        }
        catch (Exception exception)
        {
            if (!CanUseUi(lifetimeGeneration)) return;
            ReportAvailabilityError(exception);
            ShowReplyError(UserErrorText.FromException(exception, "Не удалось выполнить операцию. Повторите попытку позже."));
        }
        finally
        {
            // The busy state is cleared on every path while the control lives, and the enabled
            // buttons are worked out again from the thread open at that moment.
            if (CanUseUi(lifetimeGeneration)) SetBusy(false);
        }
    }

    /// <summary>
    /// Sends the trimmed reply for the confirmed operator, then reloads the thread and the list.
    /// The reply box is cleared only after a successful send, and only if the same conversation is
    /// still selected, so a failed send keeps the text for another try.
    /// </summary>
    private async Task SendReplyAsync()
    {
        var lifetimeGeneration = _lifetimeGeneration;
        if (_sending || !CanUseUi(lifetimeGeneration) || !_operatorActions.CanMutate || _currentThread is null || _isLocalThreadCopy) return;
        var conversationId = _currentThread.Conversation.Id;
        var text = _reply.Text.Trim();
        // Text that is empty or only whitespace sends nothing.
        if (text == "") return;
        _sending = true;
        SetBusy(true, "Отправляем ответ…");
        try
        {
            // The assigned operator's id goes to Resolve, or null when the conversation is
            // unassigned.
            var credentials = _operatorActions.Resolve(
                FindForm(),
                "Ответить посетителю",
                "Подтвердите сотрудника, который отвечает клиенту",
                _currentThread.Conversation.AssignedOperator?.Id);
            if (credentials is null) return;
            using var client = new PlatformApiClient(_configProvider());
            await client.SendLFluxMessageAsync(conversationId, text, credentials.OperatorId, credentials.Pin, _lifetimeCancellation.Token);
            if (!CanUseUi(lifetimeGeneration) || !_productEnabled || !_isActive) return;
            if (_selectedConversationId == conversationId)
            {
                _reply.Clear();
                await LoadThreadAsync(conversationId);
                if (!CanUseUi(lifetimeGeneration) || !_productEnabled || !_isActive) return;
            }
            // The list is refreshed without selectFirst or a thread reload, since the thread was
            // just loaded; this picks up the new last message and order.
            await RefreshConversationsAsync(false, false);
            if (!CanUseUi(lifetimeGeneration)) return;
        }
        catch (OperationCanceledException) when (!CanUseUi(lifetimeGeneration))
        {
            return;
        }
        catch (Exception exception)
        {
            if (!CanUseUi(lifetimeGeneration)) return;
            ReportAvailabilityError(exception);
            ShowReplyError(UserErrorText.FromException(exception, "Не удалось выполнить операцию. Повторите попытку позже."));
        }
        finally
        {
            _sending = false;
            if (CanUseUi(lifetimeGeneration)) SetBusy(false);
            // Focus returns to the reply box only if the user has not moved to another
            // conversation.
            if (CanUseUi(lifetimeGeneration) && _selectedConversationId == conversationId) _reply.Focus();
        }
    }

    /// <summary>
    /// Switches a conversation between closed and open: "closed" becomes "waiting_operator", and
    /// any other status becomes "closed". Afterwards it reloads the thread if still selected and
    /// refreshes the list.
    /// </summary>
    private async Task ToggleConversationStatusAsync()
    {
        var lifetimeGeneration = _lifetimeGeneration;
        if (!CanUseUi(lifetimeGeneration) || !_operatorActions.CanMutate || _currentThread is null || _isLocalThreadCopy) return;
        var conversationId = _currentThread.Conversation.Id;
        var newStatus = _currentThread.Conversation.Status.Equals("closed", StringComparison.OrdinalIgnoreCase)
            ? "waiting_operator"
            : "closed";
        SetBusy(true, newStatus == "closed" ? "Закрываем диалог…" : "Открываем диалог…");
        try
        {
            var credentials = _operatorActions.Resolve(
                FindForm(),
                "Изменить статус диалога",
                "Подтвердите ответственного сотрудника",
                _currentThread.Conversation.AssignedOperator?.Id);
            if (credentials is null) return;
            using var client = new PlatformApiClient(_configProvider());
            await client.SetLFluxConversationStatusAsync(conversationId, newStatus, credentials.OperatorId, credentials.Pin, _lifetimeCancellation.Token);
            if (!CanUseUi(lifetimeGeneration) || !_productEnabled || !_isActive) return;
            if (_selectedConversationId == conversationId)
            {
                await LoadThreadAsync(conversationId);
                if (!CanUseUi(lifetimeGeneration) || !_productEnabled || !_isActive) return;
            }
            await RefreshConversationsAsync(false, false);
            if (!CanUseUi(lifetimeGeneration)) return;
        }
        catch (OperationCanceledException) when (!CanUseUi(lifetimeGeneration))
        {
            return;
        }
        catch (Exception exception)
        {
            if (!CanUseUi(lifetimeGeneration)) return;
            ReportAvailabilityError(exception);
            ShowReplyError(UserErrorText.FromException(exception, "Не удалось выполнить операцию. Повторите попытку позже."));
        }
        finally
        {
            if (CanUseUi(lifetimeGeneration)) SetBusy(false);
        }
    }

    /// <summary>
    /// Paints one 78-pixel row. It draws a background by selection state, a divider, the visitor
    /// name (bold when unread), the last message, the site name, the time at top right, and an
    /// unread badge at bottom right.
    /// </summary>
    private void DrawConversation(object? sender, DrawItemEventArgs e)
    {
        // Returns for the -1 index the list box passes when it has no items, and for any index
        // past the items.
        if (e.Index < 0 || e.Index >= _conversationList.Items.Count) return;
        var item = (LFluxConversation)_conversationList.Items[e.Index];
        using var background = new SolidBrush((e.State & DrawItemState.Selected) != 0
            ? Color.FromArgb(242, 235, 255)
            : Color.White);
        e.Graphics.FillRectangle(background, e.Bounds);
        using var divider = new Pen(Color.FromArgb(235, 223, 240));
        e.Graphics.DrawLine(divider, e.Bounds.Left + 12, e.Bounds.Bottom - 1, e.Bounds.Right - 12, e.Bounds.Bottom - 1);

        var title = string.IsNullOrWhiteSpace(item.Name) ? "Посетитель" : item.Name.Trim();
        // A new font is created for each draw and disposed when it ends.
        using var titleFont = new Font(Font, item.UnreadCount > 0 ? FontStyle.Bold : FontStyle.Regular);
        // The width minus 104 leaves room on the right for the time.
        TextRenderer.DrawText(e.Graphics, title, titleFont,
            new Rectangle(e.Bounds.Left + 14, e.Bounds.Top + 8, e.Bounds.Width - 104, 22),
            Color.FromArgb(58, 23, 100), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        TextRenderer.DrawText(e.Graphics, item.LastMessage, Font,
            new Rectangle(e.Bounds.Left + 14, e.Bounds.Top + 31, e.Bounds.Width - 28, 20),
            Color.FromArgb(90, 73, 105), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        var site = string.IsNullOrWhiteSpace(item.SiteName) ? "сайт" : item.SiteName;
        using var smallFont = new Font(Font.FontFamily, 8F);
        TextRenderer.DrawText(e.Graphics, site, smallFont,
            new Rectangle(e.Bounds.Left + 14, e.Bounds.Top + 54, e.Bounds.Width - 100, 18),
            Color.FromArgb(135, 118, 147), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        TextRenderer.DrawText(e.Graphics, item.LastMessageAt.ToLocalTime().ToString("HH:mm"), smallFont,
            new Rectangle(e.Bounds.Right - 72, e.Bounds.Top + 9, 56, 18),
            Color.FromArgb(135, 118, 147), TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        if (item.UnreadCount > 0)
        {
            var badge = new Rectangle(e.Bounds.Right - 48, e.Bounds.Top + 47, 28, 22);
            // Counts above 99 show as "99+" to fit the 28-pixel badge.
            var badgeText = item.UnreadCount > 99 ? "99+" : item.UnreadCount.ToString();
            using var badgeBrush = new SolidBrush(Color.FromArgb(214, 45, 52));
            e.Graphics.FillEllipse(badgeBrush, badge);
            using var countFont = new Font(Font, FontStyle.Bold);
            TextRenderer.DrawText(e.Graphics, badgeText, countFont, badge, Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    /// <summary>
    /// Opens the conversation's source page with the shell, but only for absolute http or https
    /// URLs; anything else is ignored.
    /// </summary>
    private void OpenSourcePage()
    {
        if (!Uri.TryCreate(_currentThread?.Conversation.SourceUrl, UriKind.Absolute, out var uri)
            || (uri.Scheme is not "http" and not "https"))
            return;
        try
        {
            // UseShellExecute hands the URL to the shell, which opens it with its default handler.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.ToString())
            {
                UseShellExecute = true
            });
        }
        catch
        {
            // The source page is a convenience shortcut; conversation data remains available.
        }
    }

    /// <summary>
    /// Sets only the reply box and send button from the argument. Claim and status are turned off
    /// here whatever is passed, and RenderThreadHeader or SetBusy enables them again.
    /// </summary>
    private void SetThreadControlsEnabled(bool enabled)
    {
        _reply.Enabled = enabled;
        _sendButton.Enabled = enabled;
        _claimButton.Enabled = false;
        _statusButton.Enabled = false;
    }

    /// <summary>
    /// Disables every action while busy. When not busy it re-enables each action from the current
    /// thread's state, not from what was enabled before. A non-empty message replaces the status
    /// line in the neutral colour.
    /// </summary>
    private void SetBusy(bool busy, string? message = null)
    {
        var canMutate = _operatorActions.CanMutate && !_isLocalThreadCopy;
        var canUse = canMutate && _currentThread is { } thread
            && !thread.Conversation.Status.Equals("closed", StringComparison.OrdinalIgnoreCase)
            && thread.Conversation.CanReply;
        _reply.Enabled = !busy && canUse;
        _sendButton.Enabled = !busy && canUse;
        // Claiming needs an unassigned conversation that is not closed.
        _claimButton.Enabled = !busy && canMutate
            && _currentThread?.Conversation is { AssignedOperator: null } claimable
            && !claimable.Status.Equals("closed", StringComparison.OrdinalIgnoreCase);
        _statusButton.Enabled = !busy && canMutate
            && _currentThread is { } current
            && CanManageConversation(current.Conversation);
        _refreshButton.Enabled = !busy;
        if (!string.IsNullOrWhiteSpace(message))
        {
            _replyStatus.ForeColor = Color.FromArgb(115, 95, 133);
            _replyStatus.Text = message;
        }
    }

    /// <summary>
    /// Shows an error under the composer, cut to 120 characters.
    /// </summary>
    private void ShowReplyError(string message)
    {
        _replyStatus.ForeColor = Color.Firebrick;
        _replyStatus.Text = Shorten(message, 120);
    }

    private static bool CanManageConversation(LFluxConversation conversation)
        => conversation.AssignedOperator is null || conversation.AssignedToCurrentDevice;

    /// <summary>
    /// Only an HttpRequestException with status 402 Payment Required, 403 Forbidden or 404 Not
    /// Found counts as the product being unavailable. Other failures, such as timeouts, leave
    /// availability as it was.
    /// </summary>
    private void ReportAvailabilityError(Exception exception)
    {
        if (exception is not HttpRequestException
            {
                StatusCode: HttpStatusCode.PaymentRequired
                    or HttpStatusCode.Forbidden
                    or HttpStatusCode.NotFound
            })
            return;
        // Cleared so the next successful refresh announces availability again.
        _availabilityConfirmed = false;
        AvailabilityChanged?.Invoke(false);
    }

    /// <summary>
    /// Clamps negative values to zero and raises UnreadCountChanged only when the value really
    /// changes.
    /// </summary>
    private void SetUnreadCount(int value)
    {
        var normalized = Math.Max(0, value);
        if (_unreadCount == normalized) return;
        _unreadCount = normalized;
        UnreadCountChanged?.Invoke(normalized);
    }

    /// <summary>
    /// Gives the claim and status buttons the same look: 34 pixels high, anchored top-right, flat.
    /// </summary>
    private static void StyleSecondaryButton(Button button, int width)
    {
        button.Size = new Size(width, 34);
        button.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderColor = Color.FromArgb(116, 86, 255);
        button.BackColor = Color.FromArgb(242, 235, 255);
        button.ForeColor = Color.FromArgb(74, 40, 139);
    }

    /// <summary>
    /// Picks a label for a conversation's source, in this order: section, page title, the URL's
    /// decoded path, the URL's host, then a fixed text. An absolute URL with path /docs/intro/
    /// gives "Страница: docs/intro", and one with path / gives the host.
    /// </summary>
    internal static string SourceLabel(string? sourceTitle, string? sourceUrl, string? sourceSection = null)
    {
        if (!string.IsNullOrWhiteSpace(sourceSection))
            return "Раздел: " + sourceSection.Trim();
        if (!string.IsNullOrWhiteSpace(sourceTitle))
            return "Страница: " + sourceTitle.Trim();
        if (Uri.TryCreate(sourceUrl, UriKind.Absolute, out var uri))
        {
            // Unescaped so percent-encoded paths read as text, with slashes trimmed at both ends.
            var path = Uri.UnescapeDataString(uri.AbsolutePath).Trim('/');
            return path == "" ? "Страница: " + uri.Host : "Страница: " + path;
        }
        return "Страница не указана";
    }

    /// <summary>
    /// Maps the known operator statuses without regard to letter case; any other value is shown as
    /// received.
    /// </summary>
    private static string OperatorStatus(string status) => status.ToLowerInvariant() switch
    {
        "online" => "в сети",
        "away" => "отошёл",
        "offline" => "не в сети",
        _ => status
    };

    /// <summary>
    /// Maps the known conversation statuses the same way, showing any other value as received.
    /// </summary>
    private static string ConversationStatus(string status) => status.ToLowerInvariant() switch
    {
        "waiting_operator" => "ждёт ответа",
        "waiting_visitor" => "ожидаем посетителя",
        "closed" => "закрыт",
        _ => status
    };

    /// <summary>
    /// Cuts to maxLength characters including the ellipsis: "abcdefghij" with 5 gives "abcd…".
    /// Callers here pass 18 to 120.
    /// </summary>
    private static string Shorten(string value, int maxLength)
        => value.Length <= maxLength ? value : value[..(maxLength - 1)] + "…";

    /// <summary>
    /// True only while the control is not being disposed and no disposal has happened since the
    /// caller captured the generation.
    /// </summary>
    private bool CanUseUi(int lifetimeGeneration)
        => !_disposing && !IsDisposed && !Disposing && lifetimeGeneration == _lifetimeGeneration;

    /// <summary>
    /// On the first managed dispose, the flags are cleared first so every guard fails, and then
    /// both generations are bumped. It cancels pending requests and releases the timer, tooltip and
    /// token source before the base class disposes the child controls.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && !_disposing)
        {
            _disposing = true;
            _started = false;
            _isActive = false;
            _productEnabled = false;
            _threadLoadGeneration++;
            _lifetimeGeneration++;
            _lifetimeCancellation.Cancel();
            _pollTimer.Stop();
            _pollTimer.Dispose();
            _toolTip.Dispose();
            _lifetimeCancellation.Dispose();
        }
        base.Dispose(disposing);
    }
}
