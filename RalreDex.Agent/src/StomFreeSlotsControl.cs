/*
 * Shows doctors' free appointment slots from the RalreDex platform in a grid, publishes new slots
 * from a side form, and moves a client request on a slot through take, callback, confirm or
 * refuse, or reopen, plus withdrawal from publication. Every network call goes through
 * TryBeginOperation and EndOperation, which share the _busy flag and a lifetime generation number,
 * so only one operation runs at a time and results that arrive after disposal are dropped. Each
 * change is followed by a full reload through LoadSlotsWithReservationDetailsAsync, which adds
 * client details from the platform's lead pages. RenderSlots then rebuilds the grid and restores
 * the selection. Button visibility comes from the operator policy (CanMutate), and button enabling
 * is recomputed from the selected row through ApplySelectedSlotState.
 */
using System.Net;
using System.Text.Json;

namespace RalreDex.Agent;

internal sealed partial class StomFreeSlotsControl : UserControl
{
    /// <summary>
    /// Fill colour of primary buttons and the border colour of secondary buttons and the refresh
    /// button.
    /// </summary>
    private static readonly Color Accent = Color.FromArgb(116, 86, 255);
    /// <summary>
    /// Colour of the page title, the form title and every field label added through AddField.
    /// </summary>
    private static readonly Color Heading = Color.FromArgb(58, 23, 100);
    /// <summary>
    /// Colour of secondary text: the subtitle, the hint under the form, the "до" label and the
    /// state label whenever SetState reports no error.
    /// </summary>
    private static readonly Color Muted = Color.FromArgb(115, 95, 133);

    /// <summary>
    /// Called anew at the start of every operation, so a connection made in settings takes effect
    /// without rebuilding the control.
    /// </summary>
    private readonly Func<AppConfig> _configProvider;
    /// <summary>
    /// Supplies the CanMutate permission checked before every change and the Resolve dialog that
    /// picks the acting administrator.
    /// </summary>
    private readonly OperatorActionCoordinator _operatorActions;
    /// <summary>
    /// Fires every 15 000 ms (15 seconds). It is a Windows Forms timer, so Tick runs on the UI
    /// thread and can touch controls directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer _refreshTimer =
        new() { Interval = 15000 };
    /// <summary>
    /// Each row's Tag holds the StomFreeSlot it was built from; SelectedSlot and the selection
    /// restore in RenderSlots depend on that.
    /// </summary>
    private readonly DataGridView _grid = new();
    /// <summary>
    /// Text and colour are set only through SetState, where red means an error and the muted colour
    /// means normal progress.
    /// </summary>
    private readonly Label _stateLabel = new();
    private readonly Button _refreshButton = new();
    /// <summary>
    /// The six row-action buttons act on the single selected row. ApplyOperatorPolicy shows or
    /// hides them as a group.
    /// </summary>
    private readonly Button _cancelButton = new();
    private readonly Button _takeButton = new();
    private readonly Button _callbackButton = new();
    private readonly Button _bookButton = new();
    private readonly Button _refuseButton = new();
    private readonly Button _reopenButton = new();
    /// <summary>
    /// The creation-form inputs are read and trimmed by TryCreateRequest and enabled or disabled
    /// together through CreationInputs.
    /// </summary>
    private readonly TextBox _doctorName = new();
    private readonly TextBox _specialty = new();
    private readonly TextBox _serviceName = new();
    private readonly TextBox _branchName = new();
    /// <summary>
    /// Only the date part of _date and only the time-of-day parts of _startTime and _endTime are
    /// used to build the slot.
    /// </summary>
    private readonly DateTimePicker _date = new();
    private readonly DateTimePicker _startTime = new();
    private readonly DateTimePicker _endTime = new();
    private readonly TextBox _note = new();
    private readonly Button _publishButton = new();
    /// <summary>
    /// Its token is passed to every platform call and is cancelled in Dispose, which cuts short any
    /// request still running.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCancellation = new();
    /// <summary>
    /// True from a successful TryBeginOperation until the matching EndOperation; while it is set,
    /// new operations and timer ticks are refused.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set once in Dispose; CanUseUi and ApplyOperatorPolicy treat it as meaning the control must
    /// no longer be touched.
    /// </summary>
    private bool _disposing;
    /// <summary>
    /// Compared with the value an operation captured at its start. Only Dispose changes it, so a
    /// mismatch means the control was disposed meanwhile.
    /// </summary>
    private int _lifetimeGeneration;

    public StomFreeSlotsControl(
        Func<AppConfig> configProvider,
        OperatorActionCoordinator operatorActions)
    {
        // Both dependencies are stored before any layout is built, because the timer and button
        // handlers call them later.
        _configProvider = configProvider;
        _operatorActions = operatorActions;
        // The contract self-check runs only in smoke-test mode, and a failure stops construction.
        if (Environment.GetCommandLineArgs().Any(argument => argument.Equals(
                "--ui-smoke-test", StringComparison.OrdinalIgnoreCase)) &&
            !StomFreeSlotContract.ValidateSmoke())
        {
            throw new InvalidOperationException(
                "Проверка контракта свободных окон STOM не пройдена.");
        }

        Dock = DockStyle.Fill;
        BackColor = Color.FromArgb(255, 248, 243);
        // Child controls that do not set their own Font inherit this one; labels that need bold
        // text set a Semibold font explicitly.
        Font = new Font("Segoe UI", 9F);
        Controls.Add(BuildLayout());
        // The timer skips a tick while the control is hidden or another operation is running, so
        // an automatic refresh never overlaps a user action.
        _refreshTimer.Tick += async (_, _) =>
        {
            // Captured before the checks so that the refresh is tied to this lifetime of the
            // control.
            var generation = _lifetimeGeneration;
            if (!Visible || _busy || !CanUseUi(generation))
            {
                return;
            }

            // RefreshSlotsAsync catches its own failures, so this async lambda does not pass
            // exceptions to the timer.
            await RefreshSlotsAsync(generation);
        };
        // The timer starts only once the window handle exists, so Tick handlers never run against
        // a control without a handle.
        HandleCreated += (_, _) => _refreshTimer.Start();
    }

    /// <summary>
    /// Shows or hides every mutation button (including Publish) and enables or disables every
    /// creation input according to CanMutate.
    /// </summary>
    public void ApplyOperatorPolicy()
    {
        // The policy can be reapplied from outside after disposal has begun; the call is then
        // ignored.
        if (_disposing || IsDisposed || Disposing)
        {
            return;
        }

        var mutationsAllowed = _operatorActions.CanMutate;
        foreach (var button in MutationButtons())
        {
            // The buttons are hidden rather than disabled, so a view-only operator does not see
            // them at all.
            button.Visible = mutationsAllowed;
        }

        foreach (var input in CreationInputs())
        {
            input.Enabled = mutationsAllowed;
        }

        // Button enabling also depends on the selected slot, so it is recalculated whenever the
        // permission changes.
        ApplySelectedSlotState();
        if (!mutationsAllowed)
        {
            SetState(
                "Режим просмотра: публикация и обработка свободных окон отключены.",
                false);
        }
    }

    /// <summary>
    /// Public entry point, also used by the Refresh button. It returns silently while another
    /// operation is running or after disposal.
    /// </summary>
    public async Task ActivateAsync()
    {
        var generation = _lifetimeGeneration;
        if (_busy || !CanUseUi(generation))
        {
            return;
        }

        await RefreshSlotsAsync(generation);
    }

    /// <summary>
    /// Builds the root layout: an 82-pixel header row above a content row that gives 62% of the
    /// width to the slot list and 38% to the creation form.
    /// </summary>
    private Control BuildLayout()
    {
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Padding = new Padding(18),
            BackColor = BackColor
        };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 82));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        root.Controls.Add(BuildHeader(), 0, 0);

        var content = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = BackColor
        };
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62));
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38));
        content.Controls.Add(BuildSlotList(), 0, 0);
        content.Controls.Add(BuildCreateForm(), 1, 0);
        root.Controls.Add(content, 0, 1);
        return root;
    }

    /// <summary>
    /// The header uses absolute positions, so the refresh button and state label are placed by the
    /// SizeChanged handler, not by docking.
    /// </summary>
    private Control BuildHeader()
    {
        var header = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = BackColor
        };
        header.Controls.Add(new Label
        {
            Text = "Свободные окна врачей",
            Font = new Font("Segoe UI Semibold", 19F),
            ForeColor = Heading,
            AutoSize = true,
            Location = new Point(2, 7)
        });
        header.Controls.Add(new Label
        {
            Text = "Опубликуйте освободившееся время — оно сразу появится на подключённом сайте",
            ForeColor = Muted,
            AutoSize = true,
            Location = new Point(5, 47)
        });
        _refreshButton.Text = "Обновить";
        _refreshButton.Size = new Size(116, 34);
        _refreshButton.Anchor = AnchorStyles.Right | AnchorStyles.Top;
        _refreshButton.FlatStyle = FlatStyle.Flat;
        _refreshButton.FlatAppearance.BorderColor = Accent;
        _refreshButton.ForeColor = Color.FromArgb(74, 40, 139);
        _refreshButton.BackColor = Color.FromArgb(242, 235, 255);
        // Going through ActivateAsync means a click during another operation does nothing.
        _refreshButton.Click += async (_, _) => await ActivateAsync();
        _stateLabel.AutoSize = false;
        _stateLabel.TextAlign = ContentAlignment.MiddleRight;
        _stateLabel.ForeColor = Muted;
        _stateLabel.Anchor = AnchorStyles.Right | AnchorStyles.Top;
        _stateLabel.AutoEllipsis = true;
        _stateLabel.Text = "Нажмите «Обновить», чтобы получить расписание";
        // Example: at a header width of 1000 the button sits at x = 1000 − 116 − 2 = 882, the
        // label starts at max(360, 512) = 512 and is max(120, 882 − 512 − 12) = 358 wide. At width
        // 600 the label starts at 360 and is 120 wide.
        header.SizeChanged += (_, _) =>
        {
            _refreshButton.Location = new Point(
                Math.Max(5, header.ClientSize.Width - _refreshButton.Width - 2),
                7);
            var left = Math.Max(360, _refreshButton.Left - 370);
            _stateLabel.SetBounds(left, 43, Math.Max(120, _refreshButton.Left - left - 12), 26);
        };
        header.Controls.AddRange(new Control[] { _refreshButton, _stateLabel });
        return header;
    }

    /// <summary>
    /// Builds the read-only slot grid and, below it, the wrapping row of action buttons in an
    /// 84-pixel row.
    /// </summary>
    private Control BuildSlotList()
    {
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Margin = new Padding(0, 0, 12, 0),
            BackColor = Color.White,
            Padding = new Padding(10)
        };
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 84));

        _grid.Dock = DockStyle.Fill;
        _grid.BackgroundColor = Color.White;
        _grid.BorderStyle = BorderStyle.None;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.AllowUserToResizeRows = false;
        _grid.ReadOnly = true;
        // With single full-row selection, SelectedSlot only needs to read SelectedRows[0].
        _grid.MultiSelect = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.RowHeadersVisible = false;
        // Columns are not generated from data. RenderSlots fills the cells by position.
        _grid.AutoGenerateColumns = false;
        _grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
        _grid.RowTemplate.Height = 34;
        _grid.ColumnHeadersHeight = 38;
        // These 17 columns must stay in the same order as the 17 values passed to Rows.Add in
        // RenderSlots, because cells are filled by position.
        _grid.Columns.Add(Column("Status", "Статус", 150));
        _grid.Columns.Add(Column("Date", "Дата", 92));
        _grid.Columns.Add(Column("Time", "Время", 100));
        _grid.Columns.Add(Column("Doctor", "Врач", 170));
        _grid.Columns.Add(Column("Specialty", "Специализация", 145));
        _grid.Columns.Add(Column("Service", "Услуга", 170));
        _grid.Columns.Add(Column("Branch", "Филиал", 150));
        _grid.Columns.Add(Column("Site", "Сайт", 140));
        _grid.Columns.Add(Column("Lead", "Заявка", 90));
        _grid.Columns.Add(Column("Client", "Клиент", 150));
        _grid.Columns.Add(Column("Phone", "Телефон", 130));
        _grid.Columns.Add(Column("ClientMessage", "Сообщение клиента", 220));
        _grid.Columns.Add(Column("Requested", "Заявка поступила", 135));
        _grid.Columns.Add(Column("Operator", "Администратор", 160));
        _grid.Columns.Add(Column("Callback", "Перезвон", 135));
        _grid.Columns.Add(Column("Confirmed", "Подтвердил", 160));
        _grid.Columns.Add(Column("Note", "Комментарий", 230));
        // Each selection change recomputes which row actions are possible for the newly selected
        // slot.
        _grid.SelectionChanged += (_, _) => ApplySelectedSlotState();
        panel.Controls.Add(_grid, 0, 0);

        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Padding = new Padding(0, 7, 0, 0),
            BackColor = Color.White
        };
        ConfigureSecondaryButton(_cancelButton, "Снять с публикации", 142);
        ConfigurePrimaryButton(_takeButton, "Взять в работу", 132);
        ConfigurePrimaryButton(_callbackButton, "Отметить звонок", 138);
        ConfigurePrimaryButton(_bookButton, "Подтвердить запись", 150);
        ConfigureSecondaryButton(_refuseButton, "Клиент отказался", 142);
        ConfigureSecondaryButton(_reopenButton, "Вернуть на сайт", 128);
        // Withdrawal has its own path and API call; the other five buttons share
        // RunSelectedActionAsync.
        _cancelButton.Click += async (_, _) => await CancelSelectedAsync();
        // The first string is the action code sent to the server, the second is the prompt of the
        // actor dialog and the third is shown in the state label on success.
        _takeButton.Click += async (_, _) => await RunSelectedActionAsync(
            "take", "Кто принимает заявку и перезвонит клиенту?",
            "Заявка принята в работу.");
        _callbackButton.Click += async (_, _) => await RunSelectedActionAsync(
            "callback", "Подтвердите, что вы связались с клиентом.",
            "Звонок клиенту зафиксирован.");
        // The "Подтвердить запись" button sends the "confirm" code, which RunSelectedActionAsync
        // allows only after a callback is recorded.
        _bookButton.Click += async (_, _) => await RunSelectedActionAsync(
            "confirm", "Подтвердите согласованную с клиентом запись.",
            "Запись подтверждена от имени администратора.");
        _refuseButton.Click += async (_, _) => await RunSelectedActionAsync(
            "refuse", "Подтвердите отказ клиента после звонка.",
            "Отказ клиента зафиксирован.");
        _reopenButton.Click += async (_, _) => await RunSelectedActionAsync(
            "reopen", "Кто возвращает свободное время на сайт?",
            "Свободное окно снова опубликовано на сайте.");
        actions.Controls.AddRange(new Control[]
        {
            _cancelButton, _takeButton, _callbackButton, _bookButton, _refuseButton, _reopenButton
        });
        panel.Controls.Add(actions, 0, 1);
        // Called before any rows exist, so the buttons start in their no-selection state.
        ApplySelectedSlotState();
        return panel;
    }

    private Control BuildCreateForm()
    {
        // AutoScroll lets the form scroll when the panel is shorter than the stacked fields.
        var host = new Panel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            BackColor = Color.White,
            Padding = new Padding(16),
            Margin = new Padding(0)
        };
        // RowCount starts at zero because AddFullWidth adds one row per control.
        var form = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 1,
            RowCount = 0,
            BackColor = Color.White
        };
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        AddFullWidth(form, new Label
        {
            Text = "Добавить свободное окно",
            Font = new Font("Segoe UI Semibold", 14F),
            ForeColor = Heading,
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 10)
        });

        // The length limits apply to what the user can type; TryCreateRequest still trims the text
        // and rejects fields that are empty after trimming.
        ConfigureTextBox(_doctorName, 160, "Например: Иванов Алексей Сергеевич");
        ConfigureTextBox(_specialty, 160, "Например: врач-ортопед");
        ConfigureTextBox(_serviceName, 200, "Например: консультация");
        ConfigureTextBox(_branchName, 200, "Например: клиника на Центральной");
        // Service and branch are prefilled, so usually only the doctor and specialty must be
        // typed.
        _serviceName.Text = "Консультация";
        _branchName.Text = "Основной филиал";
        AddField(form, "Врач *", _doctorName);
        AddField(form, "Специализация *", _specialty);
        AddField(form, "Услуга *", _serviceName);
        AddField(form, "Филиал *", _branchName);

        _date.Format = DateTimePickerFormat.Custom;
        _date.CustomFormat = "dd.MM.yyyy";
        // The picker allows dates from today up to three years ahead; the default is tomorrow.
        _date.MinDate = DateTime.Today;
        _date.MaxDate = DateTime.Today.AddYears(3);
        _date.Value = DateTime.Today.AddDays(1);
        _date.Width = 180;
        AddField(form, "Дата *", _date);
        // Default slot is 13:00–14:00. The picker values are dated today, but only their time of
        // day is used.
        ConfigureTimePicker(_startTime, 13, 0);
        ConfigureTimePicker(_endTime, 14, 0);
        var timeRow = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Top,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new Padding(0)
        };
        timeRow.Controls.Add(_startTime);
        timeRow.Controls.Add(new Label
        {
            Text = "до",
            AutoSize = true,
            Margin = new Padding(10, 8, 10, 0),
            ForeColor = Muted
        });
        timeRow.Controls.Add(_endTime);
        AddField(form, "Время начала и окончания *", timeRow);

        _note.Multiline = true;
        // Limits the optional note to 1000 characters.
        _note.MaxLength = 1000;
        _note.Height = 72;
        _note.ScrollBars = ScrollBars.Vertical;
        _note.PlaceholderText = "Необязательный комментарий для пациента";
        AddField(form, "Комментарий", _note);
        ConfigurePrimaryButton(_publishButton, "Опубликовать окно", 210);
        _publishButton.Height = 38;
        _publishButton.Margin = new Padding(0, 12, 0, 8);
        // The click runs PublishAsync, which validates, asks for the actor and only then starts
        // the network operation.
        _publishButton.Click += async (_, _) => await PublishAsync();
        AddFullWidth(form, _publishButton);
        AddFullWidth(form, new Label
        {
            Text = "После заявки окно исчезнет с сайта и получит статус «Нужно перезвонить». "
                 + "Администратор принимает его в работу, связывается с клиентом и только затем "
                 + "подтверждает запись от своего имени.",
            ForeColor = Muted,
            AutoSize = true,
            MaximumSize = new Size(340, 0),
            Margin = new Padding(0, 3, 0, 0)
        });
        host.Controls.Add(form);
        return host;
    }

    /// <summary>
    /// Loads the upcoming slots and re-renders the grid. When no connection is configured it
    /// empties the grid and asks for a connection instead.
    /// </summary>
    private async Task RefreshSlotsAsync(int lifetimeGeneration)
    {
        if (!TryBeginOperation("Получаем свободные окна…", lifetimeGeneration))
        {
            return;
        }

        try
        {
            // The configuration is read at refresh time, so a connection made after the control
            // was built is used.
            var config = _configProvider();
            // When no connection is configured, the list is emptied so rows from an earlier
            // connection are not shown.
            if (!CanConnect(config))
            {
                // Checked before touching the grid, because the control may have been disposed
                // between scheduling and running.
                if (!CanUseUi(lifetimeGeneration))
                {
                    return;
                }

                _grid.Rows.Clear();
                SetState("Подключите компьютер к платформе RalreDex.", true);
                return;
            }

            // A new client is made per operation and disposed when the try block ends.
            using var client = new PlatformApiClient(config);
            // Past slots are excluded (includePast false), so the grid shows only the current and
            // upcoming schedule.
            var feed = await LoadSlotsWithReservationDetailsAsync(
                client, includePast: false, _lifetimeCancellation.Token);
            // The awaits may finish after disposal; rendering is skipped then.
            if (!CanUseUi(lifetimeGeneration))
            {
                return;
            }

            RenderSlots(feed.Items);
            // Example state text: "Загружено: 5 · 14:32", showing the slot count and the local
            // time of the load.
            SetState($"Загружено: {feed.Items.Count} · {DateTime.Now:HH:mm}", false);
        }
        catch (OperationCanceledException) when (!CanUseUi(lifetimeGeneration))
        {
            // Reached only after disposal. A cancellation while the control is still usable falls
            // through to the general catch and is reported.
            return;
        }
        catch (Exception exception)
        {
            // Errors are shown only while the control is still usable; after disposal they are
            // dropped.
            if (CanUseUi(lifetimeGeneration))
            {
                SetState(
                    FriendlyError(exception, "Не удалось загрузить свободные окна."),
                    true);
            }
        }
        finally
        {
            // Runs on every path that got past TryBeginOperation, so _busy is always cleared.
            EndOperation(lifetimeGeneration);
        }
    }

    /// <summary>
    /// Validates the form, asks which administrator acts, creates the slot on the platform, reloads
    /// the list and selects the new slot.
    /// </summary>
    private async Task PublishAsync()
    {
        // Returns without any message when the operator may not change data.
        if (!_operatorActions.CanMutate)
        {
            return;
        }

        // The generation is taken before validation and the actor dialog, so disposal during the
        // dialog stops the publish.
        var lifetimeGeneration = _lifetimeGeneration;
        if (!TryCreateRequest(out var request, out var validationMessage))
        {
            // Validation errors appear both in the state label and in a warning box, and the
            // invalid field has already been focused.
            ShowOperationError(validationMessage);
            return;
        }

        // A null actor ends the publish without a message.
        var actor = _operatorActions.Resolve(
            FindForm(), "Свободные окна",
            "Выберите администратора, который публикует свободное окно.");
        if (actor is null)
        {
            return;
        }

        if (!TryBeginOperation("Публикуем окно…", lifetimeGeneration))
        {
            // A timer refresh may have started while a dialog was open; the operator is told that
            // the action was not recorded.
            if (_busy && CanUseUi(lifetimeGeneration))
            {
                ShowOperationError("Список свободных окон ещё обновлялся, действие не записано. Повторите его.");
            }
            return;
        }

        try
        {
            // Throws when the connection was removed in the meantime; the general catch below then
            // shows that message through FriendlyError.
            var config = RequireConnectedConfig();
            using var client = new PlatformApiClient(config);
            // The returned slot's Id is used to select the new row after the reload.
            var created = await client.CreateStomFreeSlotAsync(
                request, actor, _lifetimeCancellation.Token);
            var feed = await LoadSlotsWithReservationDetailsAsync(
                client, includePast: false, _lifetimeCancellation.Token);
            if (!CanUseUi(lifetimeGeneration))
            {
                return;
            }

            // The new slot is selected if the reloaded feed contains it; otherwise RenderSlots
            // falls back to the first row.
            RenderSlots(feed.Items, created.Id);
            // Only the note is cleared. Doctor, specialty, service, branch, date and times stay
            // filled for publishing the next slot.
            _note.Clear();
            SetState("Окно опубликовано и доступно подключённому сайту.", false);
        }
        catch (OperationCanceledException) when (!CanUseUi(lifetimeGeneration))
        {
            return;
        }
        catch (Exception exception)
        {
            if (CanUseUi(lifetimeGeneration))
            {
                ShowOperationError(FriendlyError(
                    exception, "Не удалось опубликовать свободное окно."));
            }
        }
        finally
        {
            EndOperation(lifetimeGeneration);
        }
    }

    /// <summary>
    /// Withdraws the selected slot from publication after a yes/no question and actor selection,
    /// then reloads the list.
    /// </summary>
    private async Task CancelSelectedAsync()
    {
        if (!_operatorActions.CanMutate)
        {
            return;
        }

        var slot = SelectedSlot();
        if (slot is null)
        {
            return;
        }

        var owner = FindForm();
        if (MessageBox.Show(
                owner,
                $"Снять с публикации окно {slot.StartAt.ToLocalTime():dd.MM.yyyy HH:mm} — {slot.DoctorName}?",
                "Свободные окна",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        var actor = _operatorActions.Resolve(
            FindForm(), "Свободные окна",
            "Выберите администратора, который снимает свободное окно с публикации.");
        if (actor is null)
        {
            return;
        }

        // Captured after both dialogs, so a control disposed while a dialog was open makes
        // TryBeginOperation refuse.
        var lifetimeGeneration = _lifetimeGeneration;
        if (!TryBeginOperation("Снимаем окно с публикации…", lifetimeGeneration))
        {
            if (_busy && CanUseUi(lifetimeGeneration))
            {
                ShowOperationError("Список свободных окон ещё обновлялся, действие не записано. Повторите его.");
            }
            return;
        }

        try
        {
            var config = RequireConnectedConfig();
            using var client = new PlatformApiClient(config);
            // The slot is identified by the Id taken before the dialogs, even if a later refresh
            // has changed the grid.
            await client.CancelStomFreeSlotAsync(
                slot.Id, actor, _lifetimeCancellation.Token);
            var feed = await LoadSlotsWithReservationDetailsAsync(
                client, includePast: false, _lifetimeCancellation.Token);
            if (!CanUseUi(lifetimeGeneration))
            {
                return;
            }

            // No explicit selection is passed here, so RenderSlots keeps the current selection by
            // id or falls back to the first row.
            RenderSlots(feed.Items);
            SetState("Окно снято с публикации.", false);
        }
        catch (OperationCanceledException) when (!CanUseUi(lifetimeGeneration))
        {
            return;
        }
        catch (Exception exception)
        {
            if (CanUseUi(lifetimeGeneration))
            {
                ShowOperationError(FriendlyError(
                    exception, "Не удалось снять окно с публикации."));
            }
        }
        finally
        {
            EndOperation(lifetimeGeneration);
        }
    }

    /// <summary>
    /// Runs one workflow action on the selected slot: checks the prerequisites, asks for
    /// confirmation and the actor, sends the action, then reloads and keeps the slot selected.
    /// </summary>
    private async Task RunSelectedActionAsync(
        string action, string prompt, string successMessage)
    {
        if (!_operatorActions.CanMutate)
        {
            return;
        }

        var slot = SelectedSlot();
        if (slot is null)
        {
            return;
        }

        // Only "reopen" may run on a slot without a client request. Every other action needs a
        // reservation lead.
        if (action is "take" or "callback" or "confirm" or "refuse" &&
            slot.ReservationLeadId is null)
        {
            ShowOperationError("Сначала клиент должен отправить заявку на это свободное окно.");
            return;
        }

        // Confirming or refusing is allowed only after the callback has been recorded, which keeps
        // the take → callback → confirm/refuse order.
        if (action is "confirm" or "refuse" && slot.CallbackCompletedAt is null)
        {
            ShowOperationError("Сначала позвоните клиенту и нажмите «Отметить звонок».");
            return;
        }

        // Local start time, used only in the confirmation texts.
        var local = slot.StartAt.ToLocalTime();
        // Example: a slot with lead 57 gives "заявку №57"; a slot without a lead gives "это окно".
        var leadLabel = slot.ReservationLeadId is { } leadIdentifier
            ? $"заявку №{leadIdentifier}"
            : "это окно";
        var owner = FindForm();
        // The question text depends on the action. Phone and client name go through EmptyAsDash,
        // so missing values show as "—".
        var confirmation = action switch
        {
            "take" => $"Принять {leadLabel} в работу и перезвонить клиенту "
                      + $"{EmptyAsDash(slot.ClientPhone)}?",
            "callback" => $"Зафиксировать звонок клиенту {EmptyAsDash(slot.ClientName)} "
                          + $"по {leadLabel}?",
            "confirm" => $"Подтвердить {leadLabel} на {local:dd.MM.yyyy HH:mm} "
                         + $"к врачу {slot.DoctorName}?",
            "refuse" => "Зафиксировать отказ клиента по " + leadLabel + "?",
            "reopen" => $"Снять резерв и снова опубликовать время {local:dd.MM.yyyy HH:mm} "
                        + "на сайте?",
            _ => "Подтвердить действие?"
        };
        // Any answer except Yes cancels the action before anything is sent.
        if (MessageBox.Show(
                owner,
                confirmation,
                "Свободные окна", MessageBoxButtons.YesNo, MessageBoxIcon.Question) !=
            DialogResult.Yes)
        {
            return;
        }

        // For actions after taking a request, the administrator who took the callback is offered
        // as the default actor.
        var actor = _operatorActions.Resolve(
            FindForm(), "Свободные окна", prompt,
            action is "callback" or "confirm" or "refuse"
                ? slot.CallbackOperator?.Id
                : null);
        // A null actor ends the action without a message.
        if (actor is null)
        {
            return;
        }

        // The generation is captured only after the confirmation dialogs, so a control disposed
        // while a dialog was open makes TryBeginOperation refuse to start.
        var lifetimeGeneration = _lifetimeGeneration;
        if (!TryBeginOperation("Фиксируем действие администратора…", lifetimeGeneration))
        {
            if (_busy && CanUseUi(lifetimeGeneration))
            {
                ShowOperationError("Список свободных окон ещё обновлялся, действие не записано. Повторите его.");
            }
            return;
        }

        try
        {
            var config = RequireConnectedConfig();
            using var client = new PlatformApiClient(config);
            // The list is reloaded after the action, not patched, so status changes made by the
            // server and other workstations show up. The updated slot stays selected.
            var updated = await client.RunStomFreeSlotActionAsync(
                slot.Id, action, actor, _lifetimeCancellation.Token);
            var feed = await LoadSlotsWithReservationDetailsAsync(
                client, includePast: false, _lifetimeCancellation.Token);
            if (!CanUseUi(lifetimeGeneration))
            {
                return;
            }

            RenderSlots(feed.Items, updated.Id);
            SetState(successMessage, false);
        }
        catch (OperationCanceledException) when (!CanUseUi(lifetimeGeneration))
        {
            return;
        }
        catch (Exception exception)
        {
            if (CanUseUi(lifetimeGeneration))
            {
                ShowOperationError(FriendlyError(
                    exception, "Не удалось зафиксировать действие администратора."));
            }
        }
        finally
        {
            EndOperation(lifetimeGeneration);
        }
    }

    /// <summary>
    /// Checks the fields in a fixed order and stops at the first failure. It sets a message,
    /// focuses that field and leaves request null. On success request is filled and message is
    /// empty.
    /// </summary>
    private bool TryCreateRequest(out CreateStomFreeSlotRequest? request, out string message)
    {
        request = null;
        message = string.Empty;
        // Trimming first means whitespace-only input counts as empty.
        var doctor = _doctorName.Text.Trim();
        var specialty = _specialty.Text.Trim();
        var service = _serviceName.Text.Trim();
        var branch = _branchName.Text.Trim();
        if (doctor.Length == 0)
        {
            message = "Укажите фамилию и имя врача.";
            _doctorName.Focus();
            return false;
        }

        if (specialty.Length == 0)
        {
            message = "Укажите специализацию врача.";
            _specialty.Focus();
            return false;
        }

        if (service.Length == 0)
        {
            message = "Укажите услугу, на которую можно записаться.";
            _serviceName.Focus();
            return false;
        }

        if (branch.Length == 0)
        {
            message = "Укажите филиал или адрес клиники.";
            _branchName.Focus();
            return false;
        }

        // Both ends use the date from _date, so the picker dates of the time controls do not
        // matter.
        var start = LocalDateTimeOffset(_date.Value.Date, _startTime.Value.TimeOfDay);
        var end = LocalDateTimeOffset(_date.Value.Date, _endTime.Value.TimeOfDay);
        // A one-minute grace lets a start time equal to the current minute pass, even though
        // seconds have already elapsed.
        if (start < DateTimeOffset.Now.AddMinutes(-1))
        {
            message = "Время начала уже прошло. Выберите будущее время.";
            _date.Focus();
            return false;
        }

        // Start and end share the chosen date, so a slot cannot cross midnight. An end of 00:30
        // after a start of 23:00 is rejected here.
        if (end <= start)
        {
            message = "Время окончания должно быть позже времени начала.";
            _endTime.Focus();
            return false;
        }

        // Example: 08:00–20:00 is exactly 12 hours and is accepted; 08:00–20:01 is rejected.
        if (end - start > TimeSpan.FromHours(12))
        {
            message = "Свободное окно не может быть длиннее 12 часов.";
            _endTime.Focus();
            return false;
        }

        // Publish is set to true, so the slot is created as published at once. An empty note is
        // sent as an empty string.
        request = new CreateStomFreeSlotRequest
        {
            DoctorName = doctor,
            Specialty = specialty,
            ServiceName = service,
            BranchName = branch,
            StartAt = start,
            EndAt = end,
            Note = _note.Text.Trim(),
            Publish = true
        };
        return true;
    }

    /// <summary>
    /// Fetches the slot feed, then pages through the platform's leads to copy client details onto
    /// every slot that has a reservation lead. Slots are changed in place and the same feed is
    /// returned.
    /// </summary>
    private static async Task<StomFreeSlotFeed> LoadSlotsWithReservationDetailsAsync(
        PlatformApiClient client, bool includePast, CancellationToken cancellationToken)
    {
        var feed = await client.GetStomFreeSlotsAsync(includePast, cancellationToken);
        // The set removes duplicate lead ids, so the loop's target count is the number of distinct
        // leads.
        var reservationIds = feed.Items
            .Where(static item => item.ReservationLeadId.HasValue)
            .Select(static item => item.ReservationLeadId!.Value)
            .ToHashSet();
        // No reserved slots means no lead paging at all.
        if (reservationIds.Count == 0)
        {
            return feed;
        }

        var byId = new Dictionary<long, Appointment>();
        // Paging starts one below the smallest reserved lead id, so the first page can include
        // that lead. For reserved ids {40, 57} the cursor starts at 39. Math.Max keeps the cursor
        // at zero or above.
        var cursor = Math.Max(0, reservationIds.Min() - 1);
        // The loop stops once every reserved lead is found, or when a page is empty, the cursor
        // would not advance, or the server reports no more pages. This guards against endless
        // paging when a lead id is missing.
        while (byId.Count < reservationIds.Count)
        {
            // Each page is requested from the current cursor, and the cursor then moves to the
            // page's LastId.
            var page = await client.GetLeadsAsync(cursor, cancellationToken);
            // Example: with reserved ids {40, 57}, a first page ending at LastId 50 that holds
            // lead 40 moves the cursor to 50. The loop ends as soon as lead 57 is found on a later
            // page.
            foreach (var lead in page.Items.Where(item => reservationIds.Contains(item.Id)))
            {
                // TryAdd keeps the first copy when the same lead shows up on more than one page.
                byId.TryAdd(lead.Id, lead);
            }

            if (page.Items.Count == 0 || page.LastId <= cursor || !page.HasMore)
            {
                break;
            }

            cursor = page.LastId;
        }

        // Slots are changed in place, so the returned feed carries the merged client data.
        foreach (var slot in feed.Items)
        {
            // Slots whose lead was not found keep the client fields the feed already had.
            if (slot.ReservationLeadId is not { } reservationId ||
                !byId.TryGetValue(reservationId, out var lead))
            {
                continue;
            }

            // Values from the lead replace the feed's client fields even when the lead's values
            // are empty.
            slot.ClientName = lead.PatientName;
            slot.ClientPhone = lead.Phone;
            slot.ClientMessage = lead.Comment;
            // A request time already sent by the server wins. The lead's creation time fills it
            // only when that time is missing and can be parsed.
            if (slot.RequestedAt is null &&
                DateTimeOffset.TryParse(lead.CreatedAt, out var requestedAt))
            {
                slot.RequestedAt = requestedAt;
            }
        }

        return feed;
    }

    /// <summary>
    /// Rebuilds every row from the given slots, colours each row by status and then restores the
    /// selection by slot id.
    /// </summary>
    private void RenderSlots(IEnumerable<StomFreeSlot> slots, Guid? selectSlotId = null)
    {
        // The selection is remembered by slot id before the rows are rebuilt, so clearing the grid
        // does not lose it. An explicit id, such as a newly created slot, takes priority.
        var selected = selectSlotId ?? SelectedSlot()?.Id;
        // SuspendLayout and ResumeLayout enclose the row rebuild, so layout is not recalculated
        // after every added row.
        _grid.SuspendLayout();
        _grid.Rows.Clear();
        // Rows are sorted by start time, then by doctor name without regard to case in the current
        // culture; grid column sorting is turned off.
        foreach (var slot in slots.OrderBy(item => item.StartAt).ThenBy(
                     item => item.DoctorName, StringComparer.CurrentCultureIgnoreCase))
        {
            var local = slot.StartAt.ToLocalTime();
            var end = slot.EndAt.ToLocalTime();
            // Rows.Add returns the new row's index, which is used to set its Tag and colour.
            var rowIndex = _grid.Rows.Add(
                StatusName(slot.Status),
                local.ToString("dd.MM.yyyy"),
                $"{local:HH:mm}–{end:HH:mm}",
                EmptyAsDash(slot.DoctorName),
                EmptyAsDash(slot.Specialty),
                EmptyAsDash(slot.ServiceName),
                EmptyAsDash(slot.BranchName),
                EmptyAsDash(slot.SiteName),
                slot.ReservationLeadId is { } leadId ? $"№{leadId}" : "—",
                EmptyAsDash(slot.ClientName),
                EmptyAsDash(slot.ClientPhone),
                EmptyAsDash(slot.ClientMessage),
                FormatActionTime(slot.RequestedAt ?? slot.ReservedAt),
                slot.CallbackOperator is null
                    ? "—"
                    : slot.CallbackOperator.Name + " · " +
                      FormatActionTime(slot.CallbackClaimedAt),
                FormatActionTime(slot.CallbackCompletedAt),
                slot.ConfirmedBy is null
                    ? "—"
                    : slot.ConfirmedBy.Name + " · " + FormatActionTime(slot.ConfirmedAt),
                EmptyAsDash(slot.Note));
            var row = _grid.Rows[rowIndex];
            // The row keeps its slot object, and SelectedSlot reads the slot back from the tag.
            row.Tag = slot;
            // Only reserved, callback_in_progress, booked and published get a background colour,
            // compared without regard to case. Every other status keeps the default row style.
            if (string.Equals(slot.Status, "reserved", StringComparison.OrdinalIgnoreCase))
            {
                row.DefaultCellStyle.BackColor = Color.FromArgb(255, 248, 220);
            }
            else if (string.Equals(
                         slot.Status,
                         "callback_in_progress",
                         StringComparison.OrdinalIgnoreCase))
            {
                row.DefaultCellStyle.BackColor = Color.FromArgb(255, 239, 210);
            }
            else if (string.Equals(
                         slot.Status,
                         "booked",
                         StringComparison.OrdinalIgnoreCase))
            {
                row.DefaultCellStyle.BackColor = Color.FromArgb(226, 246, 235);
            }
            else if (string.Equals(slot.Status, "published", StringComparison.OrdinalIgnoreCase))
            {
                row.DefaultCellStyle.BackColor = Color.FromArgb(238, 252, 244);
            }
        }

        _grid.ResumeLayout();
        // Looks for the remembered slot id among the new rows; slots that no longer exist in the
        // feed simply are not found.
        if (selected is not null)
        {
            foreach (DataGridViewRow row in _grid.Rows)
            {
                if (row.Tag is StomFreeSlot slot && slot.Id == selected.Value)
                {
                    row.Selected = true;
                    // Setting CurrentCell keeps the grid's current row on the same row as the
                    // selection.
                    _grid.CurrentCell = row.Cells[0];
                    break;
                }
            }
        }

        // When the previous slot has gone, the first row is selected so the action buttons reflect
        // a real slot.
        if (_grid.SelectedRows.Count == 0 && _grid.Rows.Count > 0)
        {
            _grid.Rows[0].Selected = true;
            _grid.CurrentCell = _grid.Rows[0].Cells[0];
        }

        // Called last, so the button state matches the final selection, including the case of an
        // empty grid.
        ApplySelectedSlotState();
    }

    /// <summary>
    /// Returns null when no row is selected or the row's Tag is not a slot.
    /// </summary>
    private StomFreeSlot? SelectedSlot()
    {
        return _grid.SelectedRows.Count > 0
            ? _grid.SelectedRows[0].Tag as StomFreeSlot
            : null;
    }

    /// <summary>
    /// Only one network operation runs at a time. A second request while _busy is set is dropped,
    /// not queued.
    /// </summary>
    private bool TryBeginOperation(string state, int lifetimeGeneration)
    {
        if (_busy || !CanUseUi(lifetimeGeneration))
        {
            return false;
        }

        // From here until EndOperation, timer ticks and button clicks that start operations are
        // refused.
        _busy = true;
        UseWaitCursor = true;
        // Refresh and Publish are disabled directly; the row buttons are handled by
        // ApplySelectedSlotState.
        _refreshButton.Enabled = false;
        _publishButton.Enabled = false;
        // Runs after _busy is set so the row buttons are recomputed for the busy state.
        ApplySelectedSlotState();
        SetState(state, false);
        return true;
    }

    private void EndOperation(int lifetimeGeneration)
    {
        // _busy is cleared even when the control is gone, but the UI is restored only while it is
        // still usable.
        _busy = false;
        // After disposal only the flag is reset and no control is touched.
        if (!CanUseUi(lifetimeGeneration))
        {
            return;
        }

        UseWaitCursor = false;
        _refreshButton.Enabled = true;
        // Publishing stays disabled after an operation when the operator may not change data.
        _publishButton.Enabled = _operatorActions.CanMutate;
        ApplySelectedSlotState();
    }

    /// <summary>
    /// Every button that changes data, including Publish; ApplyOperatorPolicy shows or hides all of
    /// them together.
    /// </summary>
    private IEnumerable<Button> MutationButtons()
    {
        yield return _cancelButton;
        yield return _takeButton;
        yield return _callbackButton;
        yield return _bookButton;
        yield return _refuseButton;
        yield return _reopenButton;
        yield return _publishButton;
    }

    /// <summary>
    /// Every creation-form input, enabled or disabled together by ApplyOperatorPolicy.
    /// </summary>
    private IEnumerable<Control> CreationInputs()
    {
        yield return _doctorName;
        yield return _specialty;
        yield return _serviceName;
        yield return _branchName;
        yield return _date;
        yield return _startTime;
        yield return _endTime;
        yield return _note;
    }

    /// <summary>
    /// Used by the change operations inside their try blocks, so a missing connection becomes an
    /// error message instead of a silent return.
    /// </summary>
    private AppConfig RequireConnectedConfig()
    {
        var config = _configProvider();
        if (!CanConnect(config))
        {
            throw new InvalidOperationException(
                "Компьютер не подключён к платформе RalreDex. Выполните подключение в настройках.");
        }

        return config;
    }

    private static bool CanConnect(AppConfig config)
    {
        // Both a device token and a server URL are required to call the platform.
        return !string.IsNullOrWhiteSpace(config.DeviceToken) &&
               !string.IsNullOrWhiteSpace(config.UpdateServerUrl);
    }

    /// <summary>
    /// Shows the message both in the state label (in red) and in a modal warning box owned by the
    /// parent form.
    /// </summary>
    private void ShowOperationError(string message)
    {
        SetState(message, true);
        MessageBox.Show(
            FindForm(), message, "Свободные окна",
            MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// The error colour is used only when isError is true; every other call resets the label to the
    /// muted colour.
    /// </summary>
    private void SetState(string value, bool isError)
    {
        _stateLabel.Text = value;
        _stateLabel.ForeColor = isError ? Color.Firebrick : Muted;
    }

    /// <summary>
    /// Maps HTTP status codes to operator-facing texts: 404, 409, 428, 403, and 400 or 422. Every
    /// other exception goes to UserErrorText.FromException with the given fallback.
    /// </summary>
    private static string FriendlyError(Exception exception, string fallback)
    {
        if (exception is HttpRequestException { StatusCode: HttpStatusCode.NotFound })
        {
            return "Свободное окно или раздел сервера не найден. Обновите список и повторите действие.";
        }

        if (exception is HttpRequestException { StatusCode: HttpStatusCode.Conflict })
        {
            // For 409, a specific text from the server is kept; a generic HTTP error text is
            // replaced with the fallback.
            return SpecificServerMessageOrFallback(
                exception.Message,
                "Окно уже изменилось или его принял другой администратор. Обновите список.");
        }

        // HTTP 428 (Precondition Required) is shown as a request to start an administrator shift
        // first.
        if (exception is HttpRequestException { StatusCode: HttpStatusCode.PreconditionRequired })
        {
            return "Сначала начните смену администратора. На общем рабочем месте "
                   + "выберите сотрудника, который выполняет действие.";
        }

        if (exception is HttpRequestException { StatusCode: HttpStatusCode.Forbidden })
        {
            return "Не удалось подтвердить сотрудника. Проверьте личный код или "
                   + "ответственного администратора.";
        }

        // For 400 and 422 the server's own text is kept when it is specific, in the same way as
        // for 409.
        if (exception is HttpRequestException { StatusCode: HttpStatusCode.BadRequest or HttpStatusCode.UnprocessableEntity })
        {
            return SpecificServerMessageOrFallback(
                exception.Message,
                "Сервер не принял данные. Проверьте врача, филиал, дату и время.");
        }

        return UserErrorText.FromException(exception, fallback);
    }

    private static string SpecificServerMessageOrFallback(string message, string fallback)
    {
        // A generic HTTP error text is swapped for the fallback message; any other server text
        // goes to UserErrorText.FromExternal.
        return message.StartsWith(
                   "Сервер RalreDex вернул ошибку HTTP",
                   StringComparison.OrdinalIgnoreCase)
            ? fallback
            : UserErrorText.FromExternal(message, fallback);
    }

    private static DateTimeOffset LocalDateTimeOffset(DateTime date, TimeSpan time)
    {
        // Date and time are joined and marked as local, so the offset comes from the machine's
        // time zone on that date, including daylight saving.
        return new DateTimeOffset(DateTime.SpecifyKind(date.Add(time), DateTimeKind.Local));
    }

    private static string StatusName(string status)
    {
        // Status names are matched after trimming and lower-casing. Both spellings of cancelled
        // are accepted, and a null or unknown status falls through to "unknown".
        return status?.Trim().ToLowerInvariant() switch
        {
            "draft" => "Черновик",
            "published" or "available" => "Опубликовано",
            "reserved" => "Нужно перезвонить",
            "callback_in_progress" => "Администратор перезванивает",
            "booked" => "Запись подтверждена",
            "refused" => "Клиент отказался",
            "cancelled" or "canceled" => "Снято с публикации",
            "expired" => "Время истекло",
            _ => "Неизвестный статус"
        };
    }

    private static string EmptyAsDash(string? value)
    {
        // Whitespace-only values also become "—"; other values are trimmed.
        return string.IsNullOrWhiteSpace(value) ? "—" : value.Trim();
    }

    private static string FormatActionTime(DateTimeOffset? value)
    {
        // Example: a value of 14:05 local time on 3 March shows as "03.03 14:05". The year is
        // omitted, and null becomes "—".
        return value?.ToLocalTime().ToString("dd.MM HH:mm") ?? "—";
    }

    /// <summary>
    /// Creates a fixed-width text column. NotSortable keeps the order chosen in RenderSlots.
    /// </summary>
    private static DataGridViewTextBoxColumn Column(string name, string title, int width)
    {
        return new DataGridViewTextBoxColumn
        {
            Name = name,
            HeaderText = title,
            Width = width,
            SortMode = DataGridViewColumnSortMode.NotSortable
        };
    }

    private static void ConfigureTextBox(TextBox textBox, int maximumLength, string placeholder)
    {
        // Top docking stretches the box to the form width, because each field has a full-width row
        // of its own.
        textBox.Dock = DockStyle.Top;
        textBox.MaxLength = maximumLength;
        textBox.PlaceholderText = placeholder;
    }

    /// <summary>
    /// Sets up a spin-box time picker showing HH:mm with the given default; its date part is never
    /// used.
    /// </summary>
    private static void ConfigureTimePicker(DateTimePicker picker, int hour, int minute)
    {
        picker.Format = DateTimePickerFormat.Custom;
        picker.CustomFormat = "HH:mm";
        picker.ShowUpDown = true;
        picker.Width = 92;
        picker.Value = DateTime.Today.AddHours(hour).AddMinutes(minute);
    }

    /// <summary>
    /// Adds two rows: a semibold label, then the control with a 5-pixel bottom margin.
    /// </summary>
    private static void AddField(TableLayoutPanel form, string label, Control control)
    {
        AddFullWidth(form, new Label
        {
            Text = label,
            ForeColor = Heading,
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 9F),
            Margin = new Padding(0, 6, 0, 4)
        });
        control.Margin = new Padding(0, 0, 0, 5);
        AddFullWidth(form, control);
    }

    private static void AddFullWidth(TableLayoutPanel form, Control control)
    {
        // Each call adds a row with an AutoSize style, so fields stack in the order they are
        // added.
        var row = form.RowCount++;
        form.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        form.Controls.Add(control, 0, row);
    }

    private static void ConfigurePrimaryButton(Button button, string text, int width)
    {
        // Primary buttons are filled with the accent colour, have white text and no border, and
        // are 34 pixels high.
        button.Text = text;
        button.Size = new Size(width, 34);
        button.BackColor = Accent;
        button.ForeColor = Color.White;
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 0;
    }

    private static void ConfigureSecondaryButton(Button button, string text, int width)
    {
        // Secondary buttons have a light fill, dark violet text and an accent-coloured border, and
        // are 34 pixels high.
        button.Text = text;
        button.Size = new Size(width, 34);
        button.BackColor = Color.FromArgb(242, 235, 255);
        button.ForeColor = Color.FromArgb(74, 40, 139);
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderColor = Accent;
    }

    /// <summary>
    /// An operation captures the generation when it starts; after disposal the generation has moved
    /// on, so any result arriving later is dropped instead of rendered.
    /// </summary>
    private bool CanUseUi(int lifetimeGeneration)
    {
        // The control's own disposal flags are checked together with the generation, so the check
        // also fails during base disposal.
        return !_disposing && !IsDisposed && !Disposing &&
               lifetimeGeneration == _lifetimeGeneration;
    }

    /// <summary>
    /// Stops the timer, invalidates running operations and cancels their network calls. The
    /// _disposing flag ensures this runs only once.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && !_disposing)
        {
            _disposing = true;
            // Bumping the generation before cancelling makes every in-flight operation fail
            // CanUseUi, so their awaits return without touching disposed controls and their
            // OperationCanceledException is swallowed by the filtered catch.
            _lifetimeGeneration++;
            _refreshTimer.Stop();
            _refreshTimer.Dispose();
            _lifetimeCancellation.Cancel();
            _lifetimeCancellation.Dispose();
        }

        // Base disposal also disposes the child controls that were added to Controls.
        base.Dispose(disposing);
    }
}
