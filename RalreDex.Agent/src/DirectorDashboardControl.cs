using System.Drawing;
using System.Windows.Forms;

namespace RalreDex.Agent;

/// <summary>
/// The director's page: RFlux and LFlux totals and the per-operator table for a chosen period, and
/// in the Stom edition the free-slot statistics. Data is loaded only when the page is activated or
/// the director asks for it.
/// </summary>
internal sealed class DirectorDashboardControl : UserControl
{
    /// <summary>
    /// The three brand colours are shared by the headings, muted texts and the refresh button
    /// border, so changing one recolours every place that uses it.
    /// </summary>
    private static readonly Color Accent = Color.FromArgb(116, 86, 255);
    private static readonly Color Heading = Color.FromArgb(58, 23, 100);
    private static readonly Color Muted = Color.FromArgb(115, 95, 133);

    private readonly Func<AppConfig> _configProvider;
    private readonly NumericUpDown _period = new();
    private readonly Button _refreshButton = new();
    private readonly Label _stateLabel = new();
    private readonly Label _rFluxSummary = new();
    private readonly Label _lFluxSummary = new();
    private readonly Label _stomSummary = new();
    private readonly DataGridView _operators = new();
    /// <summary>
    /// Every request of every load uses this token, and Dispose cancels it, so a closed page does
    /// not keep waiting on the server.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCancellation = new();
    private bool _loading;
    private bool _disposing;
    private int _lifetimeGeneration;

    public DirectorDashboardControl(Func<AppConfig> configProvider)
    {
        _configProvider = configProvider;
        Dock = DockStyle.Fill;
        BackColor = Color.FromArgb(255, 248, 243);
        Font = new Font("Segoe UI", 9F);
        Controls.Add(BuildLayout());
    }

    public async Task ActivateAsync()
    {
        // The generation is read before any await; CanUseUi compares it after each await, so a
        // load that started before Dispose never touches the disposed controls.
        var lifetimeGeneration = _lifetimeGeneration;
        // A load already running is not repeated; the button and tab switches simply return.
        if (_loading || !CanUseUi(lifetimeGeneration)) return;
        _loading = true;
        _refreshButton.Enabled = false;
        SetState("Загружаем аналитику…", false);
        try
        {
            var config = _configProvider();
            if (string.IsNullOrWhiteSpace(config.DeviceToken) || string.IsNullOrWhiteSpace(config.UpdateServerUrl))
            {
                SetState("Подключите компьютер к платформе RalreDex.", true);
                return;
            }

            // The period is read once before the requests; Minimum and Maximum keep it between 1
            // and 366, so the cast never truncates anything.
            var days = (int)_period.Value;
            using var client = new PlatformApiClient(config);
            var analytics = await client.GetDirectorAnalyticsAsync(days, _lifetimeCancellation.Token);
            // Outside the Stom edition the free-slot request is never sent and stom stays null, so
            // Render leaves the Stom card text as it was.
            var stom = ApplicationInfo.IsStomEdition
                ? await client.GetStomFreeSlotStatisticsAsync(days, _lifetimeCancellation.Token)
                : null;
            // The requests can finish after the page closed, so the generation is checked again
            // before any control is written.
            if (!CanUseUi(lifetimeGeneration)) return;
            Render(analytics, stom);
            // A PeriodDays of zero or below is shown as 1, e.g. 0 reads "За 1 дн.".
            SetState($"За {Math.Max(1, analytics.PeriodDays)} дн. · {DateTime.Now:HH:mm}", false);
        }
        catch (OperationCanceledException) when (!CanUseUi(lifetimeGeneration))
        {
        }
        catch (Exception exception)
        {
            // A cancellation caused by Dispose is swallowed silently by the filter above; every
            // other failure, including a cancellation while the page is still alive, is reported
            // here, but only if the page still exists.
            if (CanUseUi(lifetimeGeneration))
                SetState(UserErrorText.FromException(exception, "Не удалось загрузить аналитику."), true);
        }
        finally
        {
            // The flag is cleared even after Dispose, while the button is re-enabled only on a
            // live page, since its handle may be gone.
            _loading = false;
            if (CanUseUi(lifetimeGeneration)) _refreshButton.Enabled = true;
        }
    }

    private Control BuildLayout()
    {
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(18),
            BackColor = BackColor
        };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 82));
        // The Stom edition's card holds seven lines of statistics, so its card row is taller: 250
        // px instead of 190.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, ApplicationInfo.IsStomEdition ? 250 : 190));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        root.Controls.Add(BuildHeader(), 0, 0);

        var cards = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = ApplicationInfo.IsStomEdition ? 3 : 2,
            RowCount = 1,
            BackColor = BackColor,
            Margin = new Padding(0, 0, 0, 12)
        };
        cards.Controls.Add(BuildCard("RFlux — быстрые заявки", _rFluxSummary));
        cards.Controls.Add(BuildCard("LFlux — лайф-чат", _lFluxSummary));
        if (ApplicationInfo.IsStomEdition) cards.Controls.Add(BuildCard("Свободные окна", _stomSummary));
        // One column style per card, each an equal share: three cards get 33.3 % each, two get 50
        // %.
        for (var column = 0; column < cards.ColumnCount; column++)
            cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / cards.ColumnCount));
        root.Controls.Add(cards, 0, 1);
        root.Controls.Add(BuildOperatorTable(), 0, 2);
        // The placeholder is set on all three labels, including the Stom one that is placed in no
        // card outside the Stom edition.
        _rFluxSummary.Text = _lFluxSummary.Text = _stomSummary.Text = "Данные ещё не загружены.";
        return root;
    }

    private Control BuildHeader()
    {
        var header = new Panel { Dock = DockStyle.Fill, BackColor = BackColor };
        header.Controls.Add(new Label
        {
            Text = "Аналитика для руководителя",
            Font = new Font("Segoe UI Semibold", 19F),
            ForeColor = Heading,
            AutoSize = true,
            Location = new Point(2, 7)
        });
        header.Controls.Add(new Label
        {
            Text = "Заявки, диалоги и работа сотрудников за выбранный период",
            ForeColor = Muted,
            AutoSize = true,
            Location = new Point(5, 47)
        });
        var periodLabel = new Label
        {
            Text = "Период, дней:",
            AutoSize = true,
            ForeColor = Heading,
            Anchor = AnchorStyles.Right | AnchorStyles.Top
        };
        // 366 covers a leap year; the server clamps the same range.
        _period.Minimum = 1;
        _period.Maximum = 366;
        _period.Value = 30;
        _period.Width = 70;
        _period.Anchor = AnchorStyles.Right | AnchorStyles.Top;
        _refreshButton.Text = "Показать";
        _refreshButton.Size = new Size(116, 34);
        _refreshButton.Anchor = AnchorStyles.Right | AnchorStyles.Top;
        _refreshButton.FlatStyle = FlatStyle.Flat;
        _refreshButton.FlatAppearance.BorderColor = Accent;
        _refreshButton.ForeColor = Color.FromArgb(74, 40, 139);
        _refreshButton.BackColor = Color.FromArgb(242, 235, 255);
        // ActivateAsync handles its own failures, so nothing escapes this async event handler to
        // the message loop.
        _refreshButton.Click += async (_, _) => await ActivateAsync();
        _stateLabel.AutoSize = false;
        _stateLabel.TextAlign = ContentAlignment.MiddleRight;
        _stateLabel.ForeColor = Muted;
        _stateLabel.Anchor = AnchorStyles.Right | AnchorStyles.Top;
        _stateLabel.AutoEllipsis = true;
        _stateLabel.Text = "Выберите период и нажмите «Показать»";
        // Positions are laid out right to left on every resize. Example: a header 1000 px wide
        // puts the button at x 882, and the state label starts at max(360, 462) = 462 with width
        // 998 − 462 = 536.
        header.SizeChanged += (_, _) =>
        {
            _refreshButton.Location = new Point(Math.Max(5, header.ClientSize.Width - _refreshButton.Width - 2), 7);
            _period.Location = new Point(_refreshButton.Left - _period.Width - 10, 12);
            periodLabel.Location = new Point(_period.Left - periodLabel.Width - 6, 15);
            // The state label never starts left of x 360, so it cannot cover the title, and it
            // keeps at least 120 px of width.
            var left = Math.Max(360, _refreshButton.Left - 420);
            _stateLabel.SetBounds(left, 47, Math.Max(120, _refreshButton.Right - left), 26);
        };
        header.Controls.AddRange(new Control[] { periodLabel, _period, _refreshButton, _stateLabel });
        return header;
    }

    private Control BuildCard(string title, Label summary)
    {
        var card = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            Padding = new Padding(16, 12, 16, 12),
            Margin = new Padding(0, 0, 12, 0)
        };
        // The summary is added before the title. WinForms docks the control added last first, so
        // the title takes the top 30 px and the Fill summary gets the rest.
        summary.Dock = DockStyle.Fill;
        summary.ForeColor = Muted;
        summary.Font = new Font("Segoe UI", 9.5F);
        card.Controls.Add(summary);
        card.Controls.Add(new Label
        {
            Text = title,
            Dock = DockStyle.Top,
            Height = 30,
            Font = new Font("Segoe UI Semibold", 11F),
            ForeColor = Heading
        });
        return card;
    }

    private Control BuildOperatorTable()
    {
        _operators.Dock = DockStyle.Fill;
        _operators.BackgroundColor = Color.White;
        _operators.BorderStyle = BorderStyle.None;
        _operators.AllowUserToAddRows = false;
        _operators.AllowUserToDeleteRows = false;
        _operators.AllowUserToResizeRows = false;
        _operators.ReadOnly = true;
        _operators.MultiSelect = false;
        _operators.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _operators.RowHeadersVisible = false;
        _operators.EnableHeadersVisualStyles = false;
        _operators.ColumnHeadersHeight = 38;
        _operators.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(242, 235, 255);
        _operators.ColumnHeadersDefaultCellStyle.ForeColor = Heading;
        _operators.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI Semibold", 9F);
        _operators.DefaultCellStyle.SelectionBackColor = Color.FromArgb(242, 235, 255);
        _operators.DefaultCellStyle.SelectionForeColor = Heading;
        _operators.GridColor = Color.FromArgb(235, 223, 240);
        _operators.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Name",
            HeaderText = "Сотрудник",
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            MinimumWidth = 200
        });
        _operators.Columns.Add(new DataGridViewTextBoxColumn { Name = "Accepted", HeaderText = "Принято заявок", Width = 130 });
        _operators.Columns.Add(new DataGridViewTextBoxColumn { Name = "Completed", HeaderText = "Завершено", Width = 110 });
        _operators.Columns.Add(new DataGridViewTextBoxColumn { Name = "Conversations", HeaderText = "Диалогов LFlux", Width = 130 });
        _operators.Columns.Add(new DataGridViewTextBoxColumn { Name = "Acceptance", HeaderText = "Среднее время принятия", Width = 180 });
        return _operators;
    }

    private void Render(DirectorAnalytics analytics, StomFreeSlotStatistics? stom)
    {
        var rFlux = analytics.RFlux;
        _rFluxSummary.Text =
            $"Всего заявок: {rFlux.Total}\n" +
            $"Новых: {rFlux.NewCount} · принято: {rFlux.Accepted} · связались: {rFlux.Contacted}\n" +
            $"{ApplicationInfo.BookedAnalyticsLabel}: {rFlux.Booked}\n" +
            $"Завершено: {rFlux.Completed} · не состоялось: {rFlux.Lost}\n" +
            $"Среднее время принятия: {Duration(rFlux.AverageAcceptanceSeconds)}";
        var lFlux = analytics.LFlux;
        _lFluxSummary.Text =
            $"Всего диалогов: {lFlux.Total}\n" +
            $"Открытых: {lFlux.Open} · закрытых: {lFlux.Closed}\n" +
            $"Среднее время первого ответа: {Duration(lFlux.AverageFirstResponseSeconds)}";
        if (stom is not null)
        {
            _stomSummary.Text =
                $"Опубликовано окон: {stom.Published} · заявок: {stom.Reservations}\n" +
                $"Ждут звонка: {stom.AwaitingCallback} · перезванивают: {stom.CallbackInProgress}\n" +
                $"Подтверждено: {stom.Confirmed} · отказов: {stom.Refused}\n" +
                $"Возвращено на сайт: {stom.Reopened} · снято: {stom.Cancelled}\n" +
                $"Конверсия: {stom.ConversionPercent:0.#}%\n" +
                $"Среднее время ответа: {Duration(stom.AverageResponseSeconds)}\n" +
                $"Среднее время подтверждения: {Duration(stom.AverageConfirmationSeconds)}";
        }

        // Rows are cleared on every load, so a refresh replaces the table instead of appending to
        // it.
        _operators.Rows.Clear();
        // Operators are sorted by name in the current culture, ignoring case, and a blank name is
        // shown as a dash.
        foreach (var item in analytics.Operators.OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            _operators.Rows.Add(
                string.IsNullOrWhiteSpace(item.Name) ? "—" : item.Name.Trim(),
                item.Accepted,
                item.Completed,
                item.Conversations,
                Duration(item.AverageAcceptanceSeconds));
        }
    }

    /// <summary>
    /// A missing average reads "нет данных"; otherwise seconds, minutes or hours, e.g. 45 gives
    /// "45 с", 125 gives "2 мин 5 с" and 3720 gives "1 ч 2 мин".
    /// </summary>
    private static string Duration(double? seconds)
    {
        if (seconds is not { } value || double.IsNaN(value) || value < 0) return "нет данных";
        // The value is rounded to whole seconds first, so 59.6 becomes 60 and reads "1 мин 0 с".
        var time = TimeSpan.FromSeconds(Math.Round(value));
        // TotalHours keeps counting past a day and seconds are dropped at this scale, e.g. 90000
        // reads "25 ч 0 мин".
        if (time.TotalHours >= 1) return $"{(int)time.TotalHours} ч {time.Minutes} мин";
        if (time.TotalMinutes >= 1) return $"{time.Minutes} мин {time.Seconds} с";
        return $"{time.Seconds} с";
    }

    private void SetState(string value, bool isError)
    {
        _stateLabel.Text = value;
        _stateLabel.ForeColor = isError ? Color.Firebrick : Muted;
    }

    /// <summary>
    /// A load captures the generation when it starts; Dispose moves it on, so a result arriving
    /// after the page closed is dropped instead of rendered.
    /// </summary>
    private bool CanUseUi(int lifetimeGeneration)
        => !_disposing && !IsDisposed && !Disposing && lifetimeGeneration == _lifetimeGeneration;

    protected override void Dispose(bool disposing)
    {
        // The flag makes a second Dispose skip Cancel and Dispose on a token source that has
        // already been disposed.
        if (disposing && !_disposing)
        {
            _disposing = true;
            // The generation moves before the cancellation, so a load that wakes up from the
            // cancel already sees the mismatch and takes the silent path.
            _lifetimeGeneration++;
            _lifetimeCancellation.Cancel();
            _lifetimeCancellation.Dispose();
        }

        base.Dispose(disposing);
    }
}
