/*
 * WinForms tests for the agent's workspace window. They cover tab strip badge drawing, free slot
 * button states, licence parsing, the view-only operator policy, switching away from the live
 * RFlux page, and lead list filtering. Many checks reach private fields and methods by name
 * through the Field and Invoke helpers, so renaming those members breaks the tests. Tests that
 * await window code install QueueContext and run its posted callbacks on the test thread.
 * ConfigServer replays a fixed sequence of HTTP answers on a loopback port and records each path
 * it was asked for.
 */
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using RalreDex.Agent;
using Xunit;

namespace RalreDex.Tests;

public sealed class WorkspaceWindowTests
{
    /// <summary>
    /// A products block with all three products disabled, spliced into the config JSON answers
    /// below.
    /// </summary>
    private const string LockedProducts = "\"products\":{\"rflux\":{\"enabled\":false},\"lflux\":{\"enabled\":false},\"director\":{\"enabled\":false}}";

    [Fact]
    public async Task TabStripAndDirectorPageBuildOfflineAndTheBadgeMarksOnlyTheLiveLFluxPage()
    {
        // The window is built from an empty config with no platform and is never shown, so its tab
        // control fills it without a handle.
        using var form = new AppointmentsForm(() => new AppConfig(), null);
        var tabs = All<ProductTabControl>(form).Single();
        var dashboard = new DirectorDashboardControl(() => new AppConfig());
        Assert.Equal(DockStyle.Fill, tabs.Dock);
        Assert.False(tabs.IsHandleCreated);
        // With an empty config the dashboard shows its connect-the-computer label without reaching
        // any server.
        await dashboard.ActivateAsync();
        Assert.Contains(All<Label>(dashboard), label => label.Text == "Подключите компьютер к платформе RalreDex.");
        dashboard.Dispose();

        // Both pages have the same title. Only the page assigned to LFluxPage may get the badge,
        // so the badge follows the page object, not its text.
        using var strip = new ProductTabControl { Size = new Size(700, 400) };
        var live = new TabPage("LFlux — лайф-чат");
        var locked = new TabPage("LFlux — лайф-чат");
        strip.TabPages.AddRange([locked, live]);
        strip.LFluxPage = live;
        // Sets the unread count and calls TabControl's protected OnDrawItem by reflection to draw
        // one tab into a 230×34 bitmap. It then counts the pixels that exactly equal the badge red
        // (214, 45, 52).
        int RedPixels(int index, int unread)
        {
            strip.LFluxUnreadCount = unread;
            using var bitmap = new Bitmap(230, 34);
            using var graphics = Graphics.FromImage(bitmap);
            var bounds = new Rectangle(0, 0, 230, 34);
            typeof(TabControl).GetMethod("OnDrawItem", BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(strip, [new DrawItemEventArgs(graphics, strip.Font, bounds, index, DrawItemState.None)]);
            var red = Color.FromArgb(214, 45, 52).ToArgb();
            return Enumerable.Range(0, 230 * 34).Count(pixel => bitmap.GetPixel(pixel % 230, pixel / 230).ToArgb() == red);
        }
        // Index 1 is the live page: with 150 unread it draws over 100 red pixels. The locked page
        // at index 0 draws none, and neither does the live page with zero unread.
        Assert.True(RedPixels(1, 150) > 100);
        Assert.Equal(0, RedPixels(0, 150));
        Assert.Equal(0, RedPixels(1, 0));
    }

    [Fact]
    public void FreeSlotActionsFollowTheSelectedSlotsStatus()
    {
        // The coordinator allows actions until ApplyConfiguration below turns them off.
        var coordinator = new OperatorActionCoordinator(() => new AppConfig());
        using var control = new StomFreeSlotsControl(() => new AppConfig(), coordinator);
        // The order of the names gives the digit positions in the result string: cancel, take,
        // callback, book, refuse, reopen.
        string[] names = ["_cancelButton", "_takeButton", "_callbackButton", "_bookButton", "_refuseButton", "_reopenButton"];
        string Enabled(StomFreeSlot? slot)
        {
            // Renders a list of zero or one slot. The string shows which buttons are enabled
            // afterwards, "1" for enabled.
            Invoke(control, "RenderSlots", (IEnumerable<StomFreeSlot>)(slot is null ? [] : [slot]), null);
            return string.Concat(names.Select(name => Field<Button>(control, name).Enabled ? "1" : "0"));
        }
        StomFreeSlot Slot(string status, long? lead = null, bool called = false) => new()
        {
            Id = Guid.NewGuid(),
            StartAt = DateTimeOffset.Now.AddDays(1),
            EndAt = DateTimeOffset.Now.AddDays(1).AddHours(1),
            Status = status,
            ReservationLeadId = lead,
            CallbackCompletedAt = called ? DateTimeOffset.Now : null
        };

        Assert.Equal("000000", Enabled(null));
        // For example, a published slot enables only cancel, while a reserved slot with a lead
        // enables take and reopen.
        Assert.Equal("100000", Enabled(Slot("published")));
        Assert.Equal("010001", Enabled(Slot("reserved", 7)));
        Assert.Equal("000001", Enabled(Slot("reserved")));
        Assert.Equal("001001", Enabled(Slot("callback_in_progress", 7)));
        // The status is trimmed and compared without case. Once the callback is completed, book,
        // refuse and reopen are enabled instead of callback.
        Assert.Equal("000111", Enabled(Slot(" Callback_In_Progress ", 7, called: true)));
        Assert.Equal("000000", Enabled(Slot("booked", 7, called: true)));
        Assert.Equal("000001", Enabled(Slot("refused", 7, called: true)));
        Assert.Equal("000000", Enabled(Slot("cancelled")));

        // While _busy is true every button is disabled; the field is set back to false before the
        // policy check.
        typeof(StomFreeSlotsControl).GetField("_busy", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(control, true);
        Assert.Equal("000000", Enabled(Slot("published")));
        typeof(StomFreeSlotsControl).GetField("_busy", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(control, false);
        // A policy with ActionsEnabled false disables every button, even for a reserved slot with
        // a lead.
        coordinator.ApplyConfiguration(new ClientConfiguration { SchemaVersion = 3, OperatorPolicy = new ClientOperatorPolicy { ActionsEnabled = false } });
        Assert.Equal("000000", Enabled(Slot("reserved", 7)));
    }

    [Fact]
    public async Task LicenceReadsTheProductsBlockAndTakesRefusalOrSwitchedOffAsNoProduct()
    {
        // The five answers are used in order by the five GetLicenseAsync calls below.
        using var server = new ConfigServer(
            (200, "{\"schema_version\":3," + LockedProducts + "}"),
            (403, "{\"message\":\"Устройство отключено\"}"),
            (401, ""),
            (200, "<html>not json</html>"),
            (500, ""));
        using var client = new PlatformApiClient(server.Config);

        var switchedOff = await client.GetLicenseAsync();
        Assert.False(switchedOff.RFluxEnabled || switchedOff.LFluxEnabled || switchedOff.DirectorDashboardEnabled);
        // A 200 with every product disabled yields no products but still carries the configuration
        // with schema 3.
        Assert.Equal(3, switchedOff.Configuration?.SchemaVersion);
        // 403 and 401 do not throw; each gives no products and no configuration.
        foreach (var _ in new[] { 403, 401 })
        {
            var refused = await client.GetLicenseAsync();
            Assert.False(refused.RFluxEnabled || refused.LFluxEnabled || refused.DirectorDashboardEnabled);
            Assert.Null(refused.Configuration);
        }
        // An HTML body on 200 throws, and LicenseConfigurationMayNowExist is true for that error.
        // The 500 throws HttpRequestException, for which it is false.
        var unreadable = await Assert.ThrowsAnyAsync<Exception>(() => client.GetLicenseAsync());
        Assert.True(PlatformApiClient.LicenseConfigurationMayNowExist(unreadable));
        var failed = await Assert.ThrowsAnyAsync<HttpRequestException>(() => client.GetLicenseAsync());
        Assert.False(PlatformApiClient.LicenseConfigurationMayNowExist(failed));
        Assert.All(server.Paths, path => Assert.Equal("/api/v1/devices/config", path));
    }

    [Fact]
    public async Task LicenceAnswerAppliesTheViewOnlyPolicyAndKeepsProductsLocked()
    {
        // The first answer sets a view-only policy; the second is an empty operator list.
        using var server = new ConfigServer(
            (200, "{\"schema_version\":3," + LockedProducts + ",\"operatorPolicy\":{\"mode\":\"shared\",\"actionsEnabled\":false,\"allowedOperatorIds\":[]}}"),
            (200, "{\"items\":[],\"activeOperators\":[]}"));
        // Продолжения окна выполняет этот же поток из своей очереди (у контекста WinForms в Mono нет здесь цикла сообщений).
        var previous = SynchronizationContext.Current;
        var queue = new QueueContext();
        using var form = new AppointmentsForm(() => server.Config, null);
        // The queue is installed only after the form is built, since building Mono controls sets
        // their own context.
        SynchronizationContext.SetSynchronizationContext(queue);
        Assert.NotEqual("Режим руководителя", Field<Label>(form, "_shiftLabel").Text);
        var reload = form.ReloadAsync();
        // Runs posted continuations on this thread, waiting up to 50 ms for each, until the reload
        // finishes or 60 seconds pass.
        for (var deadline = DateTime.UtcNow.AddSeconds(60); !reload.IsCompleted && DateTime.UtcNow < deadline;)
            if (queue.Items.TryTake(out var item, 50)) item.Callback(item.State);
        // The previous context is restored before awaiting, so the await does not resume through
        // the queue.
        SynchronizationContext.SetSynchronizationContext(previous);
        Assert.True(reload.IsCompleted);
        await reload;

        Assert.Equal("Режим руководителя", Field<Label>(form, "_shiftLabel").Text);
        Assert.Equal("Только просмотр — действия сотрудников отключены", Field<Label>(form, "_shiftStatus").Text);
        Assert.Contains(All<Label>(Field<LFluxInboxControl>(form, "_lFluxInbox")),
            label => label.Text == "Режим просмотра: ответы и изменение диалогов отключены");
        var pages = All<ProductTabControl>(form).Single().TabPages.Cast<TabPage>().ToList();
        Assert.Equal(2, pages.Count);
        // Both tab pages show a not-yet-connected label.
        Assert.All(pages, page => Assert.Contains(All<Label>(page), label => label.Text.EndsWith("пока не подключён", StringComparison.Ordinal)));
        // The reload makes exactly two requests: config, then operators.
        Assert.Equal(["/api/v1/devices/config", "/api/v1/devices/operators"], server.Paths);
    }

    [Fact]
    public async Task ShownWindowWhoseActiveControlIsInTheLiveRFluxPageSwitchesToTheLockedPageWhenThePlatformAnswers()
    {
        using var server = new StubServer();
        // Enrolling against StubServer provides a device token the platform will accept later in
        // the test.
        var enrollment = await PlatformApiClient.EnrollAsync(server.BaseUrl.ToString(), "clinic-1", await server.IssueEnrollmentTokenAsync(), "stable");
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        // Платформа сначала недоступна: окно оставляет живую страницу RFlux.
        var config = new AppConfig { UpdateServerUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}", DeviceToken = enrollment.DeviceToken };
        // Once the probe stops, nothing listens on that port, so the first platform check fails
        // and reports Unavailable.
        probe.Stop();
        var previous = SynchronizationContext.Current;
        var queue = new QueueContext();
        using var form = new AppointmentsForm(() => config, null);
        using var other = new Form();
        var tabs = All<ProductTabControl>(form).Single();
        // Конструктор элементов Mono ставит свой контекст, чья очередь привязана к потоку первой формы; продолжения окна
        // идут в очередь этого теста, сообщения окна — через DoEvents.
        void Pump(Func<bool> done)
        {
            // Each turn sets the queue again, pumps window messages and runs at most one posted
            // callback after waiting up to 20 ms. After 60 seconds it stops without failing, and
            // the assertions that follow catch a timeout.
            for (var deadline = DateTime.UtcNow.AddSeconds(60); !done() && DateTime.UtcNow < deadline;)
            {
                SynchronizationContext.SetSynchronizationContext(queue);
                Application.DoEvents();
                if (queue.Items.TryTake(out var item, 20)) item.Callback(item.State);
            }
        }
        try
        {
            SynchronizationContext.SetSynchronizationContext(queue);
            form.Show();
            Pump(() => Field<ConnectionOverview>(form, "_connectivity").Platform.State == ConnectionComponentState.Unavailable);
            // «Обновить» нажата, потом пользователь ушёл в другое окно: активным элементом окна остаётся кнопка в странице,
            // фокуса клавиатуры в страницах нет.
            var refresh = Field<Button>(form, "_refreshButton");
            // Clicking refresh and then activating another window leaves refresh as the form's
            // ActiveControl while the tab control holds no keyboard focus.
            refresh.Focus();
            refresh.PerformClick();
            other.Show();
            other.Activate();
            Pump(() => !tabs.ContainsFocus);
            Assert.Same(refresh, form.ActiveControl);
            Assert.False(tabs.ContainsFocus);

            // Pointing the config at the running server lets the next reload reach the platform.
            // The selected tab must then move to the locked RFlux page even though the active
            // control sits in the live page.
            config.UpdateServerUrl = server.BaseUrl.ToString();
            var reload = form.ReloadAsync();
            Pump(() => reload.IsCompleted);
            await reload;
            form.Refresh();
            // Refresh, then pump until the queue is empty, so the updates posted after the reload
            // have run before the checks.
            Pump(() => queue.Items.Count == 0);
        }
        finally
        {
            // Restored in finally so a failure does not leave the queue as the thread's context.
            SynchronizationContext.SetSynchronizationContext(previous);
        }

        Assert.Equal(2, tabs.TabPages.Count);
        Assert.Contains(All<Label>(tabs.SelectedTab!), label => label.Text == "RFlux пока не подключён");
        Assert.Equal(ConnectionComponentState.Connected, Field<ConnectionOverview>(form, "_connectivity").Platform.State);
    }

    [Fact]
    public void WorkspaceListsLeadsWithTheirDetailsAndFiltersThem()
    {
        using var form = new AppointmentsForm(() => new AppConfig(), null);
        // С окном таблицы Rows.Add сам выделяет первую строку — ещё без Tag, как в показанном окне.
        _ = Field<DataGridView>(form, "_grid").Handle;
        // Rows go straight into the private list, then the private RenderRows draws them.
        Field<List<Appointment>>(form, "_appointments").AddRange([
            new Appointment { Id = 2, PatientName = "Сидорова Анна", Phone = "+7 900 444-55-66" },
            new Appointment { Id = 1, PatientName = "Иванов Иван", Phone = "+7 900 111-22-33" }]);
        Invoke(form, "RenderRows");
        Assert.Equal("2 заявок", Field<Label>(form, "_countLabel").Text);
        // The details show the first row in list order, id 2.
        Assert.StartsWith("Заявка №2 · Сидорова Анна", Field<Label>(form, "_detailsTitle").Text);

        // Setting the search text alone refilters, ignoring case. The count shows matches out of
        // the total, and the details follow the one remaining row.
        Field<TextBox>(form, "_search").Text = "иванов";
        Assert.Equal("Найдено: 1 из 2", Field<Label>(form, "_countLabel").Text);
        Assert.StartsWith("Заявка №1 · Иванов Иван", Field<Label>(form, "_detailsTitle").Text);
    }

    /// <summary>
    /// Only Post is queued. Send keeps the base behaviour, which runs the callback at once on the
    /// calling thread.
    /// </summary>
    private sealed class QueueContext : SynchronizationContext
    {
        public System.Collections.Concurrent.BlockingCollection<(SendOrPostCallback Callback, object? State)> Items { get; } = new();

        public override void Post(SendOrPostCallback d, object? state) => Items.Add((d, state));
    }

    /// <summary>
    /// Walks depth-first and yields each matching control before its descendants. The root itself
    /// is not included.
    /// </summary>
    private static IEnumerable<T> All<T>(Control root) where T : Control =>
        root.Controls.Cast<Control>().SelectMany(child => (child is T match ? [match] : Enumerable.Empty<T>()).Concat(All<T>(child)));

    /// <summary>
    /// Reads a private instance field declared on the target's runtime type. A missing name fails
    /// with a null dereference rather than a clear message.
    /// </summary>
    private static T Field<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(target)!;

    private static void Invoke(object target, string name, params object?[] arguments) =>
        target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(target, arguments);

    /// <summary>Локальный сервер платформы на 127.0.0.1: отвечает заданными ответами по очереди.</summary>
    private sealed class ConfigServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly Queue<(int Status, string Body)> _answers;

        /// <summary>
        /// Takes a free loopback port the same way as the other tests. Config points at that port
        /// with a fixed device token.
        /// </summary>
        public ConfigServer(params (int Status, string Body)[] answers)
        {
            _answers = new Queue<(int, string)>(answers);
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Config = new AppConfig { UpdateServerUrl = $"http://127.0.0.1:{port}", DeviceToken = "test-device-token" };
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            _ = Task.Run(ServeAsync);
        }

        public AppConfig Config { get; }
        public List<string> Paths { get; } = [];

        /// <summary>
        /// Serves one request at a time and answers 404 with an empty body once the queued answers
        /// run out. After Close, GetContextAsync throws and the loop ends.
        /// </summary>
        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch { return; }
                // Paths is locked because this loop runs on a pool thread while the test reads the
                // list.
                lock (Paths) Paths.Add(context.Request.Url!.AbsolutePath);
                var (status, body) = _answers.Count > 0 ? _answers.Dequeue() : (404, "");
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// Closing the listener is what ends ServeAsync.
        /// </summary>
        public void Dispose() => _listener.Close();
    }
}
