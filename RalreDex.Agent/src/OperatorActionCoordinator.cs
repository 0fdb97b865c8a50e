/*
 * Decides which operator may carry out an action at this workplace and collects that operator's id
 * and PIN for it. Policy comes from the server configuration when ApplyConfiguration received
 * schema 3 or later with an operator policy, and otherwise from the local AppConfig, which is read
 * through the provider on every property access. UpdateOperators fills the known and active
 * operator lists, dropping anyone the current policy does not allow. ApplyConfiguration only
 * removes entries from those lists and never restores them, so after a wider policy a fresh feed
 * is needed. Resolve is the entry point: it shows WinForms dialogs and returns credentials, or
 * null on any refusal or cancel.
 */
using System.Text.Json;
using RalreDex.Agent.Abstractions;

namespace RalreDex.Agent;

internal sealed class OperatorActionCoordinator
{
    private readonly Func<AppConfig> _configProvider;
    /// <summary>
    /// Non-null exactly when _serverAuthoritative is true. Its Mode is normalized in place, which
    /// changes the object the caller passed in.
    /// </summary>
    private ClientOperatorPolicy? _serverPolicy;
    private bool _serverAuthoritative;
    private readonly List<AgentOperator> _operators = [];
    private readonly List<AgentOperator> _activeOperators = [];

    public OperatorActionCoordinator(Func<AppConfig> configProvider)
    {
        _configProvider = configProvider;
    }

    /// <summary>
    /// In local mode actions are always allowed. Under a server policy they are allowed only when
    /// the policy sets ActionsEnabled.
    /// </summary>
    public bool CanMutate =>
        _serverAuthoritative
            ? _serverPolicy?.ActionsEnabled == true
            : true;

    public bool IsServerAuthoritative => _serverAuthoritative;

    public bool RequiresExplicitSelection =>
        _serverAuthoritative
            ? _serverPolicy?.RequireExplicitSelection == true
            : false;

    public bool RequiresPin =>
        _serverAuthoritative
            ? _serverPolicy?.RequirePin == true
            : false;

    /// <summary>
    /// The local branch calls the provider each time, so edits to AppConfig show up without calling
    /// ApplyConfiguration again.
    /// </summary>
    public string Mode =>
        _serverAuthoritative
            ? WorkplaceModes.Normalize(_serverPolicy?.Mode)
            : WorkplaceModes.Normalize(_configProvider().WorkplaceMode);

    /// <summary>
    /// Locally the id is a string, and an empty or unparsable value gives null, which means no
    /// bound operator.
    /// </summary>
    public Guid? BoundOperatorId =>
        _serverAuthoritative
            ? _serverPolicy?.BoundOperatorId
            : ParseOperatorId(_configProvider().BoundOperatorId);

    public bool UsesBoundOperator => BoundOperatorId.HasValue;

    public IReadOnlyList<AgentOperator> Operators => _operators;

    public IReadOnlyList<AgentOperator> ActiveOperators => _activeOperators;

    /// <summary>
    /// A null configuration, a schema below 3 or a missing policy switches back to local mode.
    /// Operators removed under an earlier policy stay removed until the next UpdateOperators.
    /// </summary>
    public void ApplyConfiguration(ClientConfiguration? configuration)
    {
        _serverAuthoritative = configuration is { SchemaVersion: >= 3, OperatorPolicy: not null };
        _serverPolicy = _serverAuthoritative ? configuration!.OperatorPolicy : null;
        if (_serverPolicy is not null)
            _serverPolicy.Mode = WorkplaceModes.Normalize(_serverPolicy.Mode);
        // Filtering here keeps both lists consistent with the new allowed set right away, without
        // waiting for the next feed.
        FilterCurrentOperators();
    }

    /// <summary>
    /// Both lists are replaced, not merged. DistinctBy keeps the first item for each Id, and
    /// filtering uses whichever policy is current, so ApplyConfiguration should come first.
    /// </summary>
    public void UpdateOperators(AgentOperatorFeed feed)
    {
        ArgumentNullException.ThrowIfNull(feed);
        _operators.Clear();
        _operators.AddRange(feed.Items
            .Where(IsAllowed)
            .DistinctBy(item => item.Id));
        _activeOperators.Clear();
        _activeOperators.AddRange(feed.ActiveOperators
            .Where(IsAllowed)
            .DistinctBy(item => item.Id));
        // The single ActiveOperator is appended only when it is allowed and not already listed, so
        // the active list never holds the same Id twice.
        if (feed.ActiveOperator is not null &&
            IsAllowed(feed.ActiveOperator) &&
            _activeOperators.All(item => item.Id != feed.ActiveOperator.Id))
            _activeOperators.Add(feed.ActiveOperator);
    }

    /// <summary>
    /// A bound operator takes priority over the UI selection and is looked up among all known
    /// operators, not only active ones. If the bound id is missing from that list, the result is
    /// null even when something is selected.
    /// </summary>
    public AgentOperator? SessionOperator(object? selectedItem)
    {
        var boundId = BoundOperatorId;
        return boundId.HasValue
            ? _operators.FirstOrDefault(item => item.Id == boundId.Value)
            : selectedItem as AgentOperator;
    }

    /// <summary>
    /// On success the PIN is the trimmed input, or an empty string when no PIN is needed. View
    /// mode, a wrong operator, nobody on shift, cancel and a blank PIN all return null after
    /// telling the user why.
    /// </summary>
    public AgentOperatorCredentials? Resolve(
        IWin32Window? owner,
        string title,
        string prompt,
        Guid? requiredOperatorId = null)
    {
        if (!CanMutate)
        {
            MessageBox.Show(
                owner,
                "Для этого рабочего места включён режим просмотра. Действия сотрудников недоступны.",
                "RalreDex",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return null;
        }

        var boundId = BoundOperatorId;
        if (boundId.HasValue)
        {
            // A request tied to a specific operator cannot be done by a workplace bound to someone
            // else.
            if (requiredOperatorId.HasValue && requiredOperatorId != boundId)
            {
                ShowUnavailable(owner, "Эта заявка закреплена за другим сотрудником.");
                return null;
            }
            // Being bound is not enough on its own: the operator must also be on shift, that is,
            // present in the active list.
            var bound = _activeOperators.FirstOrDefault(item => item.Id == boundId.Value);
            if (bound is null)
            {
                ShowUnavailable(owner, "Сначала начните смену сотрудника в этом профиле.");
                return null;
            }
            var pin = NeedsActionPin(bound)
                ? PromptForPin(owner, title, prompt, bound.Name)
                : string.Empty;
            return pin is null ? null : new AgentOperatorCredentials(bound.Id, pin);
        }

        // Active ids are distinct, so a required id narrows this list to at most one entry.
        var available = _activeOperators
            .Where(item => !requiredOperatorId.HasValue ||
                item.Id == requiredOperatorId)
            .OrderBy(item => item.Name)
            .ToList();
        if (available.Count == 0)
        {
            ShowUnavailable(owner, requiredOperatorId.HasValue
                ? "Ответственный сотрудник сейчас не отмечен на смене."
                : "Сначала добавьте работающих администраторов в активную команду.");
            return null;
        }
        // With one candidate and no explicit selection required, the list dialog is skipped. For
        // example, a required id that matches the single active operator goes straight to the PIN
        // prompt, or to no prompt at all.
        if (!RequiresExplicitSelection && available.Count == 1)
        {
            var only = available[0];
            var pin = NeedsActionPin(only)
                ? PromptForPin(owner, title, prompt, only.Name)
                : string.Empty;
            return pin is null ? null : new AgentOperatorCredentials(only.Id, pin);
        }
        return PromptForOperator(owner, title, prompt, available, requiredOperatorId);
    }

    /// <summary>
    /// A shift PIN always follows the operator's own flag, while an action PIN follows the server's
    /// RequirePin when a server policy is in force. The smoke test checks this split.
    /// </summary>
    public bool NeedsShiftPin(AgentOperator item) => item.PinRequired;

    private bool NeedsActionPin(AgentOperator item) =>
        _serverAuthoritative ? RequiresPin : item.PinRequired;

    /// <summary>
    /// Resolve only calls this with a non-empty list, which the SelectedIndex = 0 assignment relies
    /// on.
    /// </summary>
    private AgentOperatorCredentials? PromptForOperator(
        IWin32Window? owner,
        string title,
        string prompt,
        IReadOnlyList<AgentOperator> available,
        Guid? requiredOperatorId)
    {
        using var form = new Form
        {
            Text = title,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ClientSize = new Size(410, 235),
            Font = new Font("Segoe UI", 9F)
        };
        Label label = new() { Text = prompt, AutoSize = true, Location = new Point(20, 18) };
        ComboBox selector = new()
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Location = new Point(23, 48),
            Width = 364,
            Enabled = !requiredOperatorId.HasValue && available.Count > 1
        };
        foreach (var option in available)
            selector.Items.Add(option);
        selector.SelectedIndex = 0;
        Label pinLabel = new() { AutoSize = true, Location = new Point(20, 94) };
        // The input accepts at most 12 characters.
        TextBox pinInput = new() { UseSystemPasswordChar = true, Location = new Point(23, 120), Width = 364, MaxLength = 12 };
        // Disabling and clearing the input when no PIN is needed makes sure a stale code typed for
        // another operator is never sent.
        void RefreshPinNeed()
        {
            var need = selector.SelectedItem is AgentOperator item && NeedsActionPin(item);
            pinLabel.Text = need
                ? "Введите личный цифровой код"
                : "Личный код для сотрудника не установлен";
            pinInput.Enabled = need;
            if (!need)
                pinInput.Clear();
        }
        // Subscribing and then calling once sets the PIN controls for the initially selected
        // operator as well as for later changes.
        selector.SelectedIndexChanged += (_, _) => RefreshPinNeed();
        RefreshPinNeed();
        Button ok = new() { Text = "Подтвердить", DialogResult = DialogResult.OK, Location = new Point(246, 181), Width = 141 };
        Button cancel = new() { Text = "Отмена", DialogResult = DialogResult.Cancel, Location = new Point(145, 181), Width = 90 };
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        form.Controls.AddRange([label, selector, pinLabel, pinInput, ok, cancel]);
        // Any close other than OK, including the window's close box, is treated as a cancel.
        if (form.ShowDialog(owner) != DialogResult.OK || selector.SelectedItem is not AgentOperator selected)
            return null;
        // PIN need is checked again for the final selection. When no PIN is needed the cleared
        // input yields an empty string.
        if (NeedsActionPin(selected) && string.IsNullOrWhiteSpace(pinInput.Text))
        {
            ShowUnavailable(owner, "Введите личный цифровой код сотрудника.");
            return null;
        }
        return new AgentOperatorCredentials(selected.Id, pinInput.Text.Trim());
    }

    /// <summary>
    /// Returns the trimmed PIN, or null on cancel or blank input, in which case the user is told a
    /// code is required.
    /// </summary>
    private static string? PromptForPin(
        IWin32Window? owner,
        string title,
        string prompt,
        string operatorName)
    {
        using var form = new Form
        {
            Text = title,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ClientSize = new Size(410, 185),
            Font = new Font("Segoe UI", 9F)
        };
        Label label = new()
        {
            Text = prompt + "\nСотрудник: " + operatorName,
            AutoSize = false,
            Location = new Point(20, 18),
            Size = new Size(365, 45)
        };
        Label pinLabel = new()
        {
            Text = "Введите личный цифровой код",
            AutoSize = true,
            Location = new Point(20, 72)
        };
        TextBox pinInput = new()
        {
            UseSystemPasswordChar = true,
            MaxLength = 12,
            Location = new Point(23, 98),
            Width = 364
        };
        Button ok = new()
        {
            Text = "Подтвердить",
            DialogResult = DialogResult.OK,
            Location = new Point(246, 139),
            Width = 141
        };
        Button cancel = new()
        {
            Text = "Отмена",
            DialogResult = DialogResult.Cancel,
            Location = new Point(145, 139),
            Width = 90
        };
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        form.Controls.AddRange([label, pinLabel, pinInput, ok, cancel]);
        if (form.ShowDialog(owner) != DialogResult.OK)
            return null;
        if (!string.IsNullOrWhiteSpace(pinInput.Text))
            return pinInput.Text.Trim();
        ShowUnavailable(owner, "Введите личный цифровой код сотрудника.");
        return null;
    }

    /// <summary>
    /// Under a server policy, a missing AllowedOperatorIds counts as empty, so nobody is allowed.
    /// </summary>
    private bool IsAllowed(AgentOperator item) =>
        !_serverAuthoritative
        || (_serverPolicy?.AllowedOperatorIds ?? []).Contains(item.Id);

    private void FilterCurrentOperators()
    {
        // Both lists are filtered here so the lists and IsAllowed agree after a policy change.
        _operators.RemoveAll(item => !IsAllowed(item));
        _activeOperators.RemoveAll(item => !IsAllowed(item));
    }

    private static void ShowUnavailable(IWin32Window? owner, string message)
    {
        MessageBox.Show(
            owner,
            message,
            "RalreDex",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
    }

    private static Guid? ParseOperatorId(string? value)
    {
        // TryParse also handles null, giving null here instead of throwing.
        return Guid.TryParse(value, out var operatorId) ? operatorId : null;
    }

    /// <summary>
    /// Walks a single coordinator through four configurations and returns false at the first broken
    /// expectation. The server policy overrides the local personal mode and binding. Disabling
    /// actions with an empty allowed list empties the operators. A bound policy with RequirePin
    /// false ignores the operator's own flag for actions. Schema 2 falls back to the local config.
    /// </summary>
    internal static bool ValidatePolicyContractSmoke()
    {
        var allowed = Guid.NewGuid();
        var other = Guid.NewGuid();
        var config = new AppConfig
        {
            WorkplaceMode = "personal",
            BoundOperatorId = other.ToString("D")
        };
        var coordinator = new OperatorActionCoordinator(() => config);
        coordinator.ApplyConfiguration(new ClientConfiguration
        {
            SchemaVersion = 3,
            OperatorPolicy = new ClientOperatorPolicy
            {
                ActionsEnabled = true,
                AllowedOperatorIds = [allowed],
                RequireExplicitSelection = true,
                RequirePin = true,
                Mode = "shared"
            }
        });
        coordinator.UpdateOperators(new AgentOperatorFeed
        {
            Items =
            [
                new AgentOperator { Id = allowed, Name = "Разрешён" },
                new AgentOperator { Id = other, Name = "Другой" }
            ],
            ActiveOperators =
            [
                new AgentOperator { Id = allowed, Name = "Разрешён" }
            ]
        });
        var sharedPolicyApplied =
            coordinator.CanMutate &&
            coordinator.Mode == "shared" &&
            coordinator.RequiresExplicitSelection &&
            coordinator.RequiresPin &&
            coordinator.Operators.Count == 1 &&
            coordinator.Operators[0].Id == allowed &&
            coordinator.BoundOperatorId is null;
        if (!sharedPolicyApplied)
            return false;

        // With an empty allowed list every known operator is filtered out immediately.
        coordinator.ApplyConfiguration(new ClientConfiguration
        {
            SchemaVersion = 3,
            OperatorPolicy = new ClientOperatorPolicy
            {
                ActionsEnabled = false,
                AllowedOperatorIds = [],
                Mode = "personal"
            }
        });
        if (coordinator.CanMutate || coordinator.Operators.Count != 0)
            return false;

        var personal = new AgentOperator
        {
            Id = other,
            Name = "Персональный",
            PinRequired = true
        };
        // Re-allowing other does not bring back removed operators, so a new feed follows.
        coordinator.ApplyConfiguration(new ClientConfiguration
        {
            SchemaVersion = 3,
            OperatorPolicy = new ClientOperatorPolicy
            {
                ActionsEnabled = true,
                AllowedOperatorIds = [other],
                BoundOperatorId = other,
                RequireExplicitSelection = false,
                RequirePin = false,
                Mode = "personal"
            }
        });
        coordinator.UpdateOperators(new AgentOperatorFeed
        {
            Items = [personal],
            ActiveOperators = [personal]
        });

        if (!coordinator.NeedsShiftPin(personal) || coordinator.NeedsActionPin(personal))
            return false;

        // Schema 2 is below the threshold, so the local AppConfig is used again, including its
        // bound id string.
        coordinator.ApplyConfiguration(new ClientConfiguration { SchemaVersion = 2 });
        return coordinator.CanMutate &&
            coordinator.Mode == "personal" &&
            coordinator.BoundOperatorId == other;
    }
}
