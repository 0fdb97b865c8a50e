/*
 * Shows a fixed-size modal dialog that edits a copy of the agent's AppConfig: site address and API
 * key, polling interval, autostart, notification sound, and an optional update-server enrollment.
 * Edits stay in the controls until Save or "check connection" runs TryBuildResult. TryBuildResult
 * validates the controls and copies them onto a clone of Result, and Save then replaces Result and
 * closes with OK. Enrollment works differently: EnrollUpdatesAsync writes the server,
 * organization, channel and device credentials straight into Result. TryBuildResult then refuses
 * any update server or organization code that differs from the one Result was enrolled with.
 */
namespace RalreDex.Agent;

internal sealed class SettingsForm : Form
{
    private readonly TextBox _siteUrl;
    private readonly TextBox _apiKey;
    private readonly NumericUpDown _interval;
    private readonly CheckBox _autoStart;
    private readonly CheckBox _showKey;
    private readonly Label _status;
    private readonly Button _saveButton;
    private readonly Button _testButton;
    private readonly TextBox _updateServer;
    private readonly TextBox _organizationCode;
    private readonly TextBox _enrollmentToken;
    private readonly ComboBox _updateChannel;
    private readonly Button _enrollButton;
    private readonly Label _updateStatus;
    private readonly ComboBox _soundMode;
    private readonly TextBox _soundPath;
    private readonly Button _browseSound;
    private readonly Button _testSound;

    /// <summary>
    /// Starts as a clone of the config passed in. A successful Save replaces it, but enrollment
    /// also writes into it directly, so enrollment values are present here whichever button closes
    /// the dialog.
    /// </summary>
    public AppConfig Result { get; private set; }

    public SettingsForm(AppConfig current)
    {
        // Secrets are kept because TryBuildResult builds from this clone and must carry fields no
        // control shows, such as DeviceToken, DeviceId and UpdatePublicKeyPem.
        Result = current.Clone(includeSecrets: true);

        Text = "RalreDex Agent — настройки";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(650, 670);
        Font = new Font("Segoe UI", 9F);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Information;

        var title = new Label
        {
            Text = "Уведомления о новых записях",
            Font = new Font("Segoe UI Semibold", 15F),
            AutoSize = true,
            Location = new Point(24, 20)
        };

        var subtitle = new Label
        {
            Text = "Ключ находится в WordPress: Записи пациентов → Интеграция Windows.",
            ForeColor = Color.DimGray,
            AutoSize = true,
            Location = new Point(27, 54)
        };

        AddLabel("Адрес сайта", 88);
        _siteUrl = new TextBox
        {
            Text = current.SiteUrl,
            Location = new Point(180, 84),
            Size = new Size(440, 27)
        };

        AddLabel("Ключ API", 130);
        // The key is masked by default; the "show key" checkbox below flips UseSystemPasswordChar
        // both ways.
        _apiKey = new TextBox
        {
            Text = current.ApiKey,
            Location = new Point(180, 126),
            Size = new Size(440, 27),
            UseSystemPasswordChar = true
        };

        _showKey = new CheckBox
        {
            Text = "Показать ключ",
            Location = new Point(180, 157),
            Size = new Size(150, 24)
        };
        _showKey.CheckedChanged += (_, _) => _apiKey.UseSystemPasswordChar = !_showKey.Checked;

        AddLabel("Проверять каждые", 195);
        // Minimum and Maximum are assigned before Value because object initializers run in order,
        // and NumericUpDown throws if Value falls outside the current range. The default maximum
        // of 100 would reject, say, 600. The clamp maps a stored 5 to 15 and 10000 to 3600.
        _interval = new NumericUpDown
        {
            Minimum = 15,
            Maximum = 3600,
            Value = Math.Clamp(current.PollIntervalSeconds, 15, 3600),
            Location = new Point(180, 191),
            Size = new Size(90, 27)
        };
        var secondsLabel = new Label
        {
            Text = "секунд",
            AutoSize = true,
            Location = new Point(278, 196)
        };

        _autoStart = new CheckBox
        {
            Text = "Запускать вместе с Windows",
            Checked = current.StartWithWindows,
            Location = new Point(180, 228),
            Size = new Size(260, 25)
        };

        var soundGroup = new GroupBox
        {
            Text = "Звук новой заявки",
            Location = new Point(24, 260),
            Size = new Size(596, 96)
        };
        soundGroup.Controls.Add(new Label
        {
            Text = "Режим",
            AutoSize = true,
            Location = new Point(14, 31)
        });
        _soundMode = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Location = new Point(150, 26),
            Size = new Size(230, 27)
        };
        // Items are added in the same order as NotificationSoundPlayer.Options, so a combo index
        // is also an Options index; SelectedSoundMode relies on this.
        _soundMode.Items.AddRange(NotificationSoundPlayer.Options
            .Select(option => option.DisplayName)
            .ToArray());
        // This is set before the handler on the next line is attached, so no event fires while
        // _soundPath and _browseSound are still unassigned. Their enabled state is set once by the
        // explicit UpdateSoundControls call after they exist.
        _soundMode.SelectedIndex = NotificationSoundPlayer.FindOptionIndex(current.NotificationSoundMode);
        _soundMode.SelectedIndexChanged += (_, _) => UpdateSoundControls();

        _soundPath = new TextBox
        {
            Text = current.NotificationSoundPath,
            Location = new Point(150, 59),
            Size = new Size(230, 27),
            PlaceholderText = "Путь к WAV-файлу"
        };
        _browseSound = new Button
        {
            Text = "Выбрать WAV…",
            Location = new Point(392, 58),
            Size = new Size(104, 27)
        };
        _browseSound.Click += (_, _) => BrowseNotificationSound();
        _testSound = new Button
        {
            Text = "Прослушать",
            Location = new Point(392, 25),
            Size = new Size(104, 29)
        };
        _testSound.Click += (_, _) => TestNotificationSound();
        soundGroup.Controls.AddRange([_soundMode, _testSound, _soundPath, _browseSound]);
        UpdateSoundControls();

        var updateGroup = new GroupBox
        {
            Text = "Централизованные обновления (необязательно)",
            Location = new Point(24, 366),
            Size = new Size(596, 215)
        };
        updateGroup.Controls.Add(new Label { Text = "Сервер RalreDex", AutoSize = true, Location = new Point(14, 31) });
        _updateServer = new TextBox
        {
            Text = current.UpdateServerUrl,
            Location = new Point(150, 26),
            Size = new Size(420, 27)
        };
        updateGroup.Controls.Add(new Label { Text = "Код организации", AutoSize = true, Location = new Point(14, 72) });
        _organizationCode = new TextBox
        {
            Text = current.OrganizationCode,
            Location = new Point(150, 67),
            Size = new Size(190, 27)
        };
        updateGroup.Controls.Add(new Label { Text = "Канал", AutoSize = true, Location = new Point(358, 72) });
        _updateChannel = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Location = new Point(420, 67),
            Size = new Size(150, 27)
        };
        _updateChannel.Items.AddRange(["stable", "pilot", "beta"]);
        // A stored channel outside the three listed values shows as "stable".
        _updateChannel.SelectedItem = new[] { "stable", "pilot", "beta" }.Contains(current.UpdateChannel)
            ? current.UpdateChannel
            : "stable";
        updateGroup.Controls.Add(new Label { Text = "Установочный токен", AutoSize = true, Location = new Point(14, 113) });
        // Starts empty, because the enrollment token is never stored in the config.
        // EnrollUpdatesAsync clears it after a successful enrollment.
        _enrollmentToken = new TextBox
        {
            Location = new Point(150, 108),
            Size = new Size(274, 27),
            UseSystemPasswordChar = true
        };
        // A non-blank DeviceToken is treated as "already enrolled", both here and in the status
        // label below.
        _enrollButton = new Button
        {
            Text = string.IsNullOrWhiteSpace(current.DeviceToken) ? "Подключить" : "Переподключить",
            Location = new Point(432, 107),
            Size = new Size(138, 29)
        };
        _enrollButton.Click += async (_, _) => await EnrollUpdatesAsync();
        _updateStatus = new Label
        {
            Location = new Point(150, 145),
            Size = new Size(420, 52),
            ForeColor = string.IsNullOrWhiteSpace(current.DeviceToken) ? Color.DimGray : Color.ForestGreen,
            Text = string.IsNullOrWhiteSpace(current.DeviceToken)
                ? "Оставьте поля пустыми, если сервер обновлений пока не используется."
                : $"Компьютер подключён: {current.DeviceId}"
        };
        updateGroup.Controls.AddRange([
            _updateServer, _organizationCode, _updateChannel,
            _enrollmentToken, _enrollButton, _updateStatus
        ]);

        _status = new Label
        {
            Location = new Point(28, 590),
            Size = new Size(590, 22),
            ForeColor = Color.DimGray
        };

        var versionLabel = new Label
        {
            Text = ApplicationInfo.VersionAndUpdateText,
            ForeColor = Color.DimGray,
            AutoSize = true,
            Location = new Point(28, 608)
        };

        var cancel = new Button
        {
            Text = "Отмена",
            Location = new Point(233, 626),
            Size = new Size(125, 32)
        };
        cancel.Click += (_, _) =>
        {
            DialogResult = DialogResult.Cancel;
            Close();
        };

        _testButton = new Button
        {
            Text = "Проверить связь",
            Location = new Point(366, 626),
            Size = new Size(125, 32)
        };
        _testButton.Click += async (_, _) => await TestConnectionAsync();

        _saveButton = new Button
        {
            Text = "Сохранить",
            Location = new Point(499, 626),
            Size = new Size(121, 32)
        };
        _saveButton.Click += (_, _) => SaveAndClose();

        // Enter triggers Save, with its validation, and Esc triggers the cancel button.
        AcceptButton = _saveButton;
        CancelButton = cancel;

        Controls.AddRange([
            title, subtitle,
            _siteUrl, _apiKey, _showKey,
            _interval, secondsLabel, _autoStart, soundGroup, updateGroup, _status, versionLabel, cancel, _testButton, _saveButton
        ]);
    }

    /// <summary>
    /// Adds a left-column caption 5 px below the given row y. For example, 88 puts the label at 93,
    /// beside _siteUrl, whose box sits at 84.
    /// </summary>
    private void AddLabel(string text, int y)
    {
        Controls.Add(new Label
        {
            Text = text,
            AutoSize = true,
            Location = new Point(28, y + 5)
        });
    }

    /// <summary>
    /// Checks run in order and stop at the first failure, which shows a message and returns false.
    /// The config is then only partly filled and callers discard it. On success it is a full clone
    /// of Result with the control values applied.
    /// </summary>
    private bool TryBuildResult(out AppConfig config)
    {
        config = Result.Clone(includeSecrets: true);

        if (!RalreDexSiteClient.TryNormalizeSiteUrl(_siteUrl.Text, out var siteUri))
        {
            ShowStatus("Введите корректный адрес сайта.", true);
            return false;
        }

        if (string.IsNullOrWhiteSpace(_apiKey.Text))
        {
            ShowStatus("Введите ключ API из настроек плагина WordPress.", true);
            return false;
        }

        // The trailing slash is trimmed so stored site and server addresses compare the same way
        // regardless of how they were typed.
        config.SiteUrl = siteUri.ToString().TrimEnd('/');
        config.ApiKey = _apiKey.Text.Trim();
        config.PollIntervalSeconds = (int)_interval.Value;
        config.StartWithWindows = _autoStart.Checked;
        config.NotificationSoundMode = SelectedSoundMode();
        // The path is saved even when the mode is not custom, so a previously chosen file survives
        // switching modes.
        config.NotificationSoundPath = _soundPath.Text.Trim();
        if (config.NotificationSoundMode == "custom" && !File.Exists(config.NotificationSoundPath))
        {
            ShowStatus("Выберите существующий WAV-файл или другой режим звука.", true);
            return false;
        }

        var updateServer = _updateServer.Text.Trim();
        // Leaving the server blank drops the whole enrollment: URL, organization, device ID, token
        // and public key. UpdateChannel is left as it was.
        if (updateServer == "")
        {
            config.UpdateServerUrl = string.Empty;
            config.OrganizationCode = string.Empty;
            config.DeviceId = string.Empty;
            config.DeviceToken = string.Empty;
            config.UpdatePublicKeyPem = string.Empty;
        }
        else
        {
            if (!PlatformApiClient.TryNormalizeServerUrl(updateServer, out var serverUri))
            {
                ShowStatus("Для сервера обновлений используйте HTTPS; HTTP разрешён только на этом компьютере.", true);
                return false;
            }
            var organization = _organizationCode.Text.Trim();
            if (organization == "")
            {
                ShowStatus("Укажите код организации для сервера обновлений.", true);
                return false;
            }
            // Requires an existing enrollment matching the typed server and organization, compared
            // case-insensitively after trimming slashes. For example, if Result was enrolled with
            // organization "ab", typing "AB" passes. A different server, a different code, or an
            // empty DeviceToken all demand pressing the enroll button first. Because the
            // connection test uses this method too, it is blocked in the same way.
            if (string.IsNullOrWhiteSpace(Result.DeviceToken)
                || !string.Equals(
                    Result.UpdateServerUrl.TrimEnd('/'),
                    serverUri.ToString().TrimEnd('/'),
                    StringComparison.OrdinalIgnoreCase)
                || !string.Equals(Result.OrganizationCode, organization, StringComparison.OrdinalIgnoreCase))
            {
                ShowStatus("Нажмите «Подключить», чтобы зарегистрировать этот компьютер на сервере обновлений.", true);
                return false;
            }
            config.UpdateServerUrl = serverUri.ToString().TrimEnd('/');
            config.OrganizationCode = organization;
            // The channel comes from the combo box at save time, so changing it after enrollment
            // changes the stored channel without re-enrolling.
            config.UpdateChannel = _updateChannel.SelectedItem?.ToString() ?? "stable";
        }

        return true;
    }

    /// <summary>
    /// Registers this computer with the update server using the one-time token, always with the
    /// fixed role "workplace". On success it writes the returned credentials into Result at once,
    /// not only on Save.
    /// </summary>
    private async Task EnrollUpdatesAsync()
    {
        if (!PlatformApiClient.TryNormalizeServerUrl(_updateServer.Text, out var serverUri))
        {
            ShowUpdateStatus("Некорректный адрес. Используйте HTTPS или localhost.", true);
            return;
        }

        var organization = _organizationCode.Text.Trim();
        var token = _enrollmentToken.Text.Trim();
        if (organization == "" || token == "")
        {
            ShowUpdateStatus("Введите код организации и одноразовый установочный токен.", true);
            return;
        }

        // SetBusy covers only Test and Save, so the enroll button is disabled separately to stop a
        // second enrollment while the first is awaited. The finally block re-enables all three.
        SetBusy(true);
        _enrollButton.Enabled = false;
        ShowUpdateStatus("Регистрируем этот компьютер…", false);
        try
        {
            var channel = _updateChannel.SelectedItem?.ToString() ?? "stable";
            var response = await PlatformApiClient.EnrollAsync(
                serverUri.ToString(), organization, token, channel, "workplace");
            Result.UpdateServerUrl = serverUri.ToString().TrimEnd('/');
            Result.OrganizationCode = organization;
            // The channel stored is the one the server returned, which may differ from the one
            // picked in the combo box; the combo box then shows it, so Save keeps it.
            Result.UpdateChannel = response.Channel;
            _updateChannel.SelectedItem = response.Channel;
            Result.DeviceId = response.DeviceId.ToString();
            Result.DeviceToken = response.DeviceToken;
            Result.UpdatePublicKeyPem = response.PublicKeyPem;
            _enrollmentToken.Clear();
            _enrollButton.Text = "Переподключить";
            ShowUpdateStatus($"Подключено. ID компьютера: {response.DeviceId}", false, isSuccess: true);
        }
        catch (Exception exception)
        {
            ShowUpdateStatus(UserErrorText.ForConnection(exception), true);
        }
        finally
        {
            SetBusy(false);
            _enrollButton.Enabled = true;
        }
    }

    /// <summary>
    /// Maps the combo index back to Options. With no selection (-1) or an index beyond Options, it
    /// falls back to "system".
    /// </summary>
    private string SelectedSoundMode()
    {
        var index = _soundMode.SelectedIndex;
        return index < 0 || index >= NotificationSoundPlayer.Options.Length
            ? "system"
            : NotificationSoundPlayer.Options[index].Mode;
    }

    /// <summary>
    /// The path box and browse button are usable only in custom mode. Their text is kept when
    /// disabled.
    /// </summary>
    private void UpdateSoundControls()
    {
        var custom = SelectedSoundMode() == "custom";
        _soundPath.Enabled = custom;
        _browseSound.Enabled = custom;
    }

    /// <summary>
    /// Choosing a file also switches the mode to custom. That raises SelectedIndexChanged, which
    /// enables the path controls through UpdateSoundControls. Cancelling the dialog changes
    /// nothing.
    /// </summary>
    private void BrowseNotificationSound()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Выберите звук новой заявки",
            Filter = "Звуковые файлы WAV (*.wav)|*.wav",
            CheckFileExists = true,
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        _soundPath.Text = dialog.FileName;
        _soundMode.SelectedIndex = NotificationSoundPlayer.FindOptionIndex("custom");
    }

    /// <summary>
    /// Plays whatever the controls currently hold, without saving. Custom mode with a missing file
    /// is rejected here just as it is on Save.
    /// </summary>
    private void TestNotificationSound()
    {
        var mode = SelectedSoundMode();
        var path = _soundPath.Text.Trim();
        if (mode == "custom" && !File.Exists(path))
        {
            ShowStatus("Сначала выберите существующий WAV-файл.", true);
            return;
        }
        NotificationSoundPlayer.Play(mode, path);
        ShowStatus(mode == "none" ? "Звук уведомлений отключён." : "Воспроизводим выбранный звук.", false, isSuccess: true);
    }

    /// <summary>
    /// Runs the same validation as Save and tests the resulting config, but never assigns it to
    /// Result. A passing test therefore leaves nothing saved.
    /// </summary>
    private async Task TestConnectionAsync()
    {
        if (!TryBuildResult(out var config))
        {
            return;
        }

        SetBusy(true);
        ShowStatus("Проверяем подключение…", false);
        try
        {
            // A client is built per test from the unsaved config and disposed when the test ends.
            using var client = new RalreDexSiteClient(config);
            await client.TestConnectionAsync();
            ShowStatus("Подключение установлено. API работает.", false, isSuccess: true);
        }
        catch (Exception exception)
        {
            ShowStatus(UserErrorText.ForConnection(exception), true);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Result is replaced only after validation passes. On failure the dialog stays open with the
    /// error shown.
    /// </summary>
    private void SaveAndClose()
    {
        if (!TryBuildResult(out var config))
        {
            return;
        }

        Result = config;
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Only Test and Save are toggled, so Cancel stays clickable during an await.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _testButton.Enabled = !busy;
        _saveButton.Enabled = !busy;
        UseWaitCursor = busy;
    }

    private void ShowStatus(string message, bool isError, bool isSuccess = false)
    {
        // Fits the one-line label. For example, a 100-character message becomes its first 82
        // characters plus "…", 83 in all; messages up to 85 characters pass unchanged.
        _status.Text = message.Length <= 85 ? message : message[..82] + "…";
        _status.ForeColor = isError ? Color.Firebrick : isSuccess ? Color.ForestGreen : Color.DimGray;
    }

    private void ShowUpdateStatus(string message, bool isError, bool isSuccess = false)
    {
        // Same scheme for the taller update label. A message over 130 characters keeps its first
        // 127 characters plus "…".
        _updateStatus.Text = message.Length <= 130 ? message : message[..127] + "…";
        _updateStatus.ForeColor = isError ? Color.Firebrick : isSuccess ? Color.ForestGreen : Color.DimGray;
    }
}
