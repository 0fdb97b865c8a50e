/*
 * Builds a WinForms installer wizard and runs it as a small page state machine: NextAsync and
 * GoBack move between the code, preview, storage and finish panels according to _currentPage,
 * _profile and _installed, and _busy blocks both while an async step runs. On the pairing path,
 * CheckCodeAsync first asks an already installed agent for an attempt it holds for the code and
 * only otherwise asks the server for a preview; a loaded kit skips both steps and supplies the
 * authority itself. InstallAsync checks the storage password, then RunInstallationAsync extracts
 * the embedded zip through the staging-and-swap InstallPayload and hands one JSON request line to
 * the agent process, which answers with one result line that ConfigureAgentAsync parses and
 * acknowledges. The static self-tests and ValidateUiContract exercise the same code without
 * showing the window.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace RalreDex.Setup;

/// <summary>
/// The wizard: a prepared kit or a pairing code, the preview the user confirms, the local storage
/// choice, then one transactional install of the embedded payload and the agent's own
/// configuration over stdin/stdout.
/// </summary>
internal sealed class SetupForm : Form
{
    /// <summary>
    /// File name that marks an existing install: the password hint, InstallAsync's keep-password
    /// rule and LookupPendingPreviewAsync test for it, and InstallPayload refuses a staging folder
    /// that lacks it.
    /// </summary>
    private const string AgentExecutable = "RalreDex.Agent.exe";
    /// <summary>
    /// Non-null only when a prepared kit loaded; it switches the wizard to the three-step path
    /// without code entry or preview.
    /// </summary>
    private readonly ProvisioningProfile? _profile;
    /// <summary>
    /// Cancelled when the window closes; the lookup, the server preview and the installation all
    /// observe it, so pending waits end and a waiting agent process is killed.
    /// </summary>
    private readonly CancellationTokenSource _cancellation = new();
    private readonly Panel _codePage;
    private readonly Panel _previewPage;
    private readonly Panel _storagePage;
    private readonly Panel _finishPage;
    private readonly Label _stepTitle;
    private readonly TextBox _codeBox;
    private readonly Label _kitLabel;
    private readonly Label _previewText;
    private readonly CheckBox _storageEnabled;
    private readonly NumericUpDown _retentionDays;
    private readonly CheckBox _dailyArchive;
    private readonly TextBox _password;
    private readonly CheckBox _showPassword;
    private readonly Button _generatePassword;
    private readonly CopyIconButton _copyPassword;
    private readonly Label _passwordError;
    private readonly Label _finishText;
    private readonly ProgressBar _progress;
    private readonly Label _status;
    private readonly Button _backButton;
    private readonly Button _nextButton;
    private readonly Button _cancelButton;
    /// <summary>
    /// Read by NextAsync, GoBack and SetBusy to decide what the buttons do; ShowPage is the only
    /// method that changes it after construction.
    /// </summary>
    private Panel _currentPage;
    /// <summary>
    /// Comes from the kit in the constructor or from the pairing preview in CheckCodeAsync;
    /// RunInstallationAsync throws while it is still null.
    /// </summary>
    private InstallationAuthority? _authority;
    /// <summary>
    /// The preview last shown; ConfirmPreview rechecks it, and RunInstallationAsync forwards its
    /// confirmed authority only when it carries a preview token.
    /// </summary>
    private PairingPreview? _preview;
    /// <summary>
    /// While true, Next, Back and closing the window are all refused; SetBusy keeps the button
    /// states in step with it.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Once true, Back stays disabled on every page and Next on the finish page closes the window.
    /// </summary>
    private bool _installed;

    public SetupForm()
    {
        Text = "Установка RalreDex";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(650, 500);
        Font = new Font("Segoe UI", 9F);

        var title = new Label
        {
            Text = "Установка RalreDex",
            Font = new Font("Segoe UI Semibold", 15F),
            AutoSize = true,
            Location = new Point(24, 20)
        };
        _stepTitle = new Label
        {
            ForeColor = Color.DimGray,
            AutoSize = true,
            Location = new Point(27, 54)
        };

        _codePage = CreatePage();
        _codePage.Controls.Add(new Label { Text = "Код подключения", AutoSize = true, Location = new Point(4, 9) });
        // The box only limits length and upper-cases input; PairingApiClient.TryNormalizeCode
        // decides whether the text is a code.
        _codeBox = new TextBox
        {
            Location = new Point(156, 4),
            Size = new Size(250, 27),
            MaxLength = 32,
            CharacterCasing = CharacterCasing.Upper,
            PlaceholderText = "FM-XXXX-XXXX-XXXX"
        };
        var codeHint = new Label
        {
            Text = "Код создаётся в кабинете RalreDex для этого компьютера и действует ограниченное время.",
            ForeColor = Color.DimGray,
            Location = new Point(156, 38),
            Size = new Size(440, 40)
        };
        // Shows either the kit summary or the kit loading error; with a kit it is the only visible
        // control on the code page.
        _kitLabel = new Label { Location = new Point(4, 90), Size = new Size(592, 200) };
        _codePage.Controls.AddRange([_codeBox, codeHint, _kitLabel]);

        _previewPage = CreatePage();
        _previewText = new Label { Location = new Point(4, 4), Size = new Size(592, 230) };
        _previewPage.Controls.AddRange([
            _previewText,
            new Label
            {
                Text = "Если данные неверны, нажмите «Назад» и проверьте код.",
                ForeColor = Color.DimGray,
                AutoSize = true,
                Location = new Point(4, 250)
            }
        ]);

        _storagePage = CreatePage();
        _storageEnabled = new CheckBox
        {
            Text = "Хранить записи в зашифрованном локальном хранилище",
            // A pairing install keeps storage on; a kit decides below.
            Checked = true,
            Location = new Point(4, 4),
            Size = new Size(500, 25)
        };
        _storagePage.Controls.Add(new Label { Text = "Хранить дней", AutoSize = true, Location = new Point(4, 45) });
        // The 1..3650 range matches the clamp applied to a kit's retention days and is one of the
        // points ValidateUiContract checks.
        _retentionDays = new NumericUpDown { Minimum = 1, Maximum = 3650, Value = 30, Location = new Point(156, 40), Size = new Size(90, 27) };
        _dailyArchive = new CheckBox { Text = "Ежедневный архив", Location = new Point(270, 40), Size = new Size(220, 25) };
        _storagePage.Controls.Add(new Label { Text = "Пароль хранилища", AutoSize = true, Location = new Point(4, 86) });
        _password = new TextBox { Location = new Point(156, 81), Size = new Size(250, 27), UseSystemPasswordChar = true };
        _copyPassword = new CopyIconButton { Location = new Point(412, 80), Size = new Size(32, 29) };
        _generatePassword = new Button { Text = "Создать пароль", Location = new Point(450, 80), Size = new Size(140, 29) };
        _showPassword = new CheckBox { Text = "Показать пароль", Location = new Point(156, 112), Size = new Size(200, 24) };
        _passwordError = new Label { ForeColor = Color.Firebrick, Location = new Point(156, 140), Size = new Size(440, 22) };
        // The existence check runs once, when the form is built, and follows the same rule
        // InstallAsync uses to keep the old password on an empty field.
        var passwordHint = new Label
        {
            Text = "Сохраните пароль в надёжном месте: без него локальные данные не восстановить." +
                (File.Exists(Path.Combine(InstallDirectory, AgentExecutable)) ? " Пустое поле оставит прежний пароль." : string.Empty),
            ForeColor = Color.DimGray,
            Location = new Point(156, 166),
            Size = new Size(440, 60)
        };
        _storagePage.Controls.AddRange([_storageEnabled, _retentionDays, _dailyArchive, _password, _copyPassword, _generatePassword, _showPassword, _passwordError, passwordHint]);
        _storageEnabled.CheckedChanged += (_, _) => UpdateStorageControls();
        _showPassword.CheckedChanged += (_, _) => _password.UseSystemPasswordChar = !_showPassword.Checked;
        // A generated password replaces whatever was typed; the TextChanged handler then
        // recomputes the error label, which ValidateUiContract expects to be empty.
        _generatePassword.Click += (_, _) => _password.Text = StoragePasswordGenerator.Generate();
        _copyPassword.Click += (_, _) => CopyPassword();
        // An empty field shows no error because over an existing install it means keeping the old
        // password; InstallAsync makes the final check.
        _password.TextChanged += (_, _) => _passwordError.Text = _password.Text.Length == 0 || StoragePasswordGenerator.TryValidate(_password.Text, out var error) ? string.Empty : error;

        _finishPage = CreatePage();
        _finishText = new Label { Location = new Point(4, 4), Size = new Size(592, 230) };
        _progress = new ProgressBar { Style = ProgressBarStyle.Marquee, Location = new Point(4, 250), Size = new Size(592, 18), Visible = false };
        _finishPage.Controls.AddRange([_finishText, _progress]);

        _status = new Label { Location = new Point(28, 414), Size = new Size(594, 36), ForeColor = Color.DimGray };
        _backButton = new Button { Text = "Назад", Location = new Point(233, 456), Size = new Size(125, 32) };
        _backButton.Click += (_, _) => GoBack();
        _nextButton = new Button { Text = "Далее", Location = new Point(366, 456), Size = new Size(125, 32) };
        // NextAsync returns at once while _busy, so pressing Enter again during a check does not
        // start a second one.
        _nextButton.Click += async (_, _) => await NextAsync();
        _cancelButton = new Button { Text = "Отмена", Location = new Point(499, 456), Size = new Size(121, 32) };
        // While an operation runs the FormClosing handler cancels this close, and SetBusy disables
        // the button anyway.
        _cancelButton.Click += (_, _) => Close();
        AcceptButton = _nextButton;
        CancelButton = _cancelButton;
        // Closing during the install would cut the agent off mid-configuration, so it waits.
        FormClosing += (_, e) => e.Cancel = _busy;
        // Cancelling after the window is gone ends lookup and configuration waits; ReadLineAsync
        // then kills the agent it was waiting on.
        FormClosed += (_, _) => _cancellation.Cancel();

        Controls.AddRange([title, _stepTitle, _codePage, _previewPage, _storagePage, _finishPage, _status, _backButton, _nextButton, _cancelButton]);

        // TryLoad gives a profile, or an error text for a kit that could not be used; when both
        // are null no kit is present and the code page stays as built.
        _profile = ProvisioningProfile.TryLoad(out var kitError);
        if (_profile is not null)
        {
            // A kit carries its own authority, so no code and no preview are needed.
            _authority = InstallationAuthority.FromProvisioning(_profile);
            // Hides the code label, box and hint, leaving only the kit summary, which is then
            // moved to the top of the page.
            foreach (Control control in _codePage.Controls) control.Visible = control == _kitLabel;
            _kitLabel.Top = 4;
            _storageEnabled.Checked = _profile.LocalStorageEnabled;
            // NumericUpDown throws on values outside its range, so the kit value is clamped first:
            // 0 becomes 1 and 5000 becomes 3650.
            _retentionDays.Value = Math.Clamp(_profile.LocalStorageRetentionDays, 1, 3650);
            _kitLabel.Text = "Найден подготовленный комплект.\n\n" +
                $"Организация: {_profile.OrganizationCode}\nСайт: {_profile.SiteUrl}\nРоль: {RoleText(_profile.Role)}\n" +
                (_profile.Label.Length > 0 ? $"Рабочее место: {_profile.Label}\n" : string.Empty) +
                $"Комплект действует до {_profile.ActivationExpiresAt.ToLocalTime():dd.MM.yyyy HH:mm}.";
        }
        else if (kitError is not null)
        {
            _kitLabel.ForeColor = Color.Firebrick;
            _kitLabel.Text = kitError + "\n\nМожно подключить компьютер кодом из кабинета RalreDex.";
        }
        // CheckedChanged fires only on a change, so when the kit leaves storage on (the default)
        // the dependent controls are brought in line here.
        UpdateStorageControls();
        // ShowPage assigns the field as well; the direct assignment makes it set inside the
        // constructor, as nullable analysis requires for this non-nullable field.
        _currentPage = _codePage;
        ShowPage(_codePage);
    }

    /// <summary>
    /// The per-user install folder; the agent and the updater run from here.
    /// </summary>
    internal static string InstallDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "RalreDex");

    /// <summary>
    /// Checks the built form without showing it: every page and control is in place and the storage
    /// handlers react. The state it touches is put back.
    /// </summary>
    internal bool ValidateUiContract()
    {
        // First the static layout: every page and button on the form, each control on its own
        // page, the accept and cancel buttons, the retention bounds and a masked password box.
        Panel[] pages = [_codePage, _previewPage, _storagePage, _finishPage];
        if (!pages.All(Controls.Contains) || _currentPage != _codePage || AcceptButton != _nextButton || CancelButton != _cancelButton ||
            _codeBox.Parent != _codePage || _previewText.Parent != _previewPage || _finishText.Parent != _finishPage ||
            new Control[] { _storageEnabled, _retentionDays, _dailyArchive, _password, _copyPassword, _generatePassword, _showPassword, _passwordError }.Any(control => control.Parent != _storagePage) ||
            !Controls.Contains(_backButton) || !Controls.Contains(_nextButton) || !Controls.Contains(_cancelButton) ||
            _retentionDays.Minimum != 1 || _retentionDays.Maximum != 3650 || !_password.UseSystemPasswordChar)
            return false;
        // The two values the behaviour checks change are saved here and restored in finally.
        var enabled = _storageEnabled.Checked;
        var password = _password.Text;
        try
        {
            _storageEnabled.Checked = true;
            // InvokeOnClick runs the Click handler without showing the form, so the generated text
            // passes through the TextChanged handler like a real click.
            InvokeOnClick(_generatePassword, EventArgs.Empty);
            var generated = StoragePasswordGenerator.TryValidate(_password.Text, out _) && _passwordError.Text.Length == 0;
            // "short" is expected to fail validation, so the error label must then be filled.
            _password.Text = "short";
            var invalidShown = _passwordError.Text.Length > 0;
            _showPassword.Checked = true;
            var shown = !_password.UseSystemPasswordChar;
            _showPassword.Checked = false;
            // Unchecking storage must run UpdateStorageControls and disable the password box and
            // the copy button, which the return value tests.
            _storageEnabled.Checked = false;
            return generated && invalidShown && shown && _password.UseSystemPasswordChar && !_password.Enabled && !_copyPassword.Enabled;
        }
        finally
        {
            // Restoring the text re-runs TextChanged, so the error label matches the restored
            // password again.
            _storageEnabled.Checked = enabled;
            _password.Text = password;
        }
    }

    /// <summary>
    /// Installs into a temporary folder: a payload replaces an older install, and a payload that
    /// breaks off mid-extraction leaves the older install as it was.
    /// </summary>
    internal static bool PayloadTransactionSelfTest()
    {
        // A random folder name keeps concurrent runs apart; finally deletes the whole folder.
        var root = Path.Combine(Path.GetTempPath(), $"ralredex-setup-payload-{Guid.NewGuid():N}");
        try
        {
            var target = Path.Combine(root, "RalreDex");
            // The second payload must replace the first completely: old.txt disappears because
            // folders are swapped, not merged, and the nested module file proves sub-folders are
            // created.
            InstallPayload(new MemoryStream(CreateZip(("RalreDex.Agent.exe", "1"), ("old.txt", "old"))), target);
            InstallPayload(new MemoryStream(CreateZip(("RalreDex.Agent.exe", "2"), ("Modules/OneC/RalreDex.OneC.Module.dll", "m"))), target);
            if (File.ReadAllText(Path.Combine(target, AgentExecutable)) != "2" || File.Exists(Path.Combine(target, "old.txt")) ||
                !File.Exists(Path.Combine(target, "Modules", "OneC", "RalreDex.OneC.Module.dll")))
                return false;
            try
            {
                // The second entry points outside the folder, so extraction stops after the first.
                InstallPayload(new MemoryStream(CreateZip(("RalreDex.Agent.exe", "3"), ("../escape.txt", "x"))), target);
                // Getting here means the escaping entry was accepted, which counts as failure.
                return false;
            }
            catch (InvalidDataException) { }
            // Besides the old agent text "2" surviving, the root must hold only the install
            // folder, so no staging or previous folder is left behind.
            return File.ReadAllText(Path.Combine(target, AgentExecutable)) == "2" && !File.Exists(Path.Combine(root, "escape.txt")) &&
                Directory.GetFileSystemEntries(root).Length == 1;
        }
        catch { return false; }
        finally
        {
            try { Directory.Delete(root, recursive: true); } catch { }
        }
    }

    /// <summary>
    /// Builds a zip in memory for the self-test; leaveOpen keeps the buffer usable after the
    /// archive is disposed, which writes the central directory, so ToArray runs after the using
    /// block.
    /// </summary>
    private static byte[] CreateZip(params (string Name, string Text)[] entries)
    {
        var buffer = new MemoryStream();
        using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, text) in entries)
                using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write(text);
        return buffer.ToArray();
    }

    /// <summary>
    /// Extracts the payload into a sibling staging folder, then swaps it in; the previous install is
    /// moved aside first and moved back if the swap fails, so any failure leaves it in place.
    /// </summary>
    internal static void InstallPayload(Stream payload, string installDirectory)
    {
        // The trailing separator is trimmed so the suffixed names become siblings, such as
        // ...\RalreDex.staging-<guid>, rather than children of the install folder.
        var target = Path.GetFullPath(installDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // One suffix is shared by the staging and previous folders of a single run.
        var suffix = Guid.NewGuid().ToString("N");
        var staging = $"{target}.staging-{suffix}";
        var previous = $"{target}.previous-{suffix}";
        try
        {
            Directory.CreateDirectory(staging);
            using (var archive = new ZipArchive(payload, ZipArchiveMode.Read))
            {
                foreach (var entry in archive.Entries)
                {
                    // Backslashes become '/' and GetFullPath resolves "..", so the prefix test
                    // sees the real destination: "../escape.txt" lands beside the staging folder
                    // and is rejected.
                    var destination = Path.GetFullPath(Path.Combine(staging, entry.FullName.Replace('\\', '/')));
                    // An entry may not leave the staging folder (".." or a rooted name).
                    if (!destination.StartsWith(staging + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Пакет установки содержит недопустимый путь.");
                    // A name ending in a separator is a directory entry and only creates the
                    // folder.
                    if (entry.FullName.EndsWith("/", StringComparison.Ordinal) || entry.FullName.EndsWith("\\", StringComparison.Ordinal))
                    {
                        Directory.CreateDirectory(destination);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    // With overwrite false a second entry with the same path throws instead of
                    // replacing the first, and finally removes the staging folder.
                    entry.ExtractToFile(destination, overwrite: false);
                }
            }
            // Checked before the old install is touched, so a payload without the agent never
            // replaces it.
            if (!File.Exists(Path.Combine(staging, AgentExecutable)))
                throw new InvalidDataException("В пакете установки нет RalreDex Agent.");
            // With no earlier install nothing is moved aside, and the rollback below finds no
            // previous folder; if this move throws, the old folder is still in place.
            if (Directory.Exists(target)) Directory.Move(target, previous);
            try { Directory.Move(staging, target); }
            catch
            {
                // Moves the old install back under its name before rethrowing, so the caller sees
                // the failure with the old files restored.
                if (Directory.Exists(previous)) Directory.Move(previous, target);
                throw;
            }
            // Removing the old copy is best effort; a leftover previous folder does not affect the
            // new install.
            try { if (Directory.Exists(previous)) Directory.Delete(previous, recursive: true); } catch { }
        }
        finally
        {
            // After a successful swap the staging folder no longer exists, so this removes it only
            // after a failure.
            try { if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true); } catch { }
        }
    }

    /// <summary>
    /// Installs the embedded payload and hands the agent its configuration; the agent is not started
    /// here.
    /// </summary>
    internal async Task<AgentConfigurationResult> RunInstallationAsync(bool storageEnabled, string storagePassword, int retentionDays, bool dailyArchive, CancellationToken cancellationToken)
    {
        // An InvalidOperationException here reaches InstallAsync's generic failure branch.
        var authority = _authority ?? throw new InvalidOperationException("Источник подключения не выбран.");
        // Read once so extraction and agent configuration use the same path.
        var installDirectory = InstallDirectory;
        // The Task.Run token only stops a start that has not begun; a running extraction finishes.
        await Task.Run(() =>
        {
            // The payload is a manifest resource of the setup assembly; a missing resource becomes
            // InvalidDataException.
            using var payload = typeof(SetupForm).Assembly.GetManifestResourceStream("RalreDex.Agent.Payload.zip")
                ?? throw new InvalidDataException("Пакет установки не найден в установщике.");
            // Files are swapped in before the agent runs, so the configuration is done by the
            // newly installed agent.
            InstallPayload(payload, installDirectory);
        }, cancellationToken);
        // Only a live preview carries its confirmed authority; a recovered one resumes the attempt
        // the agent already holds.
        var request = JsonSerializer.Serialize(new
        {
            authority.ApiUrl,
            authority.PairingCode,
            authority.PreviewToken,
            ConfirmedPairingAuthority = _preview is not null && _preview.PreviewToken.Length > 0 ? PendingPairingAuthorityPayload.FromPreview(_preview) : null,
            authority.OrganizationCode,
            authority.EnrollmentToken,
            authority.Role,
            authority.SiteUrl,
            authority.ControlUrl,
            authority.WorkplaceMode,
            authority.PhysicalWorkstationId,
            authority.ProfileLabel,
            authority.ExpectedEmployeeCount,
            authority.Channel,
            DeviceName = Environment.MachineName,
            LocalStorageEnabled = storageEnabled,
            LocalStoragePassword = storageEnabled ? storagePassword : string.Empty,
            LocalStorageRetentionDays = retentionDays,
            LocalStorageDailyArchive = dailyArchive
        });
        // A kit's result carries no products; a pairing must name at least one.
        return await ConfigureAgentAsync(installDirectory, request, authority.PairingCode.Length > 0, cancellationToken);
    }

    /// <summary>
    /// Runs --configure-install-json-stdin-ack: one request line in, one result line out, "ACK" only
    /// for a valid result, and every non-zero exit code becomes an AgentConfigurationException.
    /// </summary>
    internal static async Task<AgentConfigurationResult> ConfigureAgentAsync(string installDirectory, string requestLine, bool requireProducts, CancellationToken cancellationToken)
    {
        // Redirected pipes also hide the window; when Process.Start yields no process the failure
        // is reported with code -1.
        using var process = StartAgent(installDirectory, "--configure-install-json-stdin-ack", redirect: true)
            ?? throw new AgentConfigurationException(-1, "Не удалось запустить RalreDex Agent для настройки. Повторите установку.", false);
        // stderr is drained in parallel so the agent cannot stall on a full pipe; its text is
        // awaited but not used.
        var errors = process.StandardError.ReadToEndAsync();
        AgentConfigurationResult? result = null;
        try
        {
            // UTF8Encoding(false) writes no byte-order mark, so the first line begins directly
            // with the JSON request.
            using var input = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false));
            await input.WriteLineAsync(requestLine);
            await input.FlushAsync();
            // Activation is network-bound (the agent allows 20 s per request), so the wait is longer.
            var line = await ReadLineAsync(process, TimeSpan.FromSeconds(90), cancellationToken);
            // A null line means the agent closed stdout without answering; a line that is not a
            // JSON object parses to null.
            result = line is null ? null : ParseConfigurationResult(line);
            // ACK is sent only for a result that passes the same check applied after exit, so the
            // agent and this method decide on the same rule.
            if (result is not null && result.IsValid(requireProducts))
            {
                await input.WriteLineAsync("ACK");
                await input.FlushAsync();
            }
        }
        // A pipe the agent has already closed: its exit code below tells why.
        catch (IOException) { }
        // The rest of stdout is drained so the agent cannot block on writes while this method
        // waits for it to exit.
        var rest = process.StandardOutput.ReadToEndAsync();
        // WaitForExit blocks, so it runs on the thread pool; the agent gets 40 seconds after its
        // answer to finish.
        if (!await Task.Run(() => process.WaitForExit(40_000)))
        {
            TryKill(process);
            throw new AgentConfigurationException(-1, "RalreDex Agent не завершил настройку вовремя. Повторите установку.", false);
        }
        await rest;
        await errors;
        if (process.ExitCode == 0 && result is not null && result.IsValid(requireProducts)) return result;
        // Exit 0 without a valid result maps to 22: for example a malformed result line parses to
        // null, so the installer reports an unconfirmed connection.
        var exitCode = process.ExitCode == 0 ? 22 : process.ExitCode;
        throw new AgentConfigurationException(exitCode, ExitCodeMessage(exitCode), exitCode == 22);
    }

    /// <summary>
    /// Known agent exit codes get their own text; any other, such as 5, gets the generic message
    /// with the number.
    /// </summary>
    internal static string ExitCodeMessage(int exitCode) => exitCode switch
    {
        8 => "RalreDex Agent не смог завершить настройку из-за непредвиденной ошибки. Повторите установку.",
        17 => "RalreDex Agent отклонил параметры подключения. Проверьте код или комплект и повторите установку.",
        18 => "Сервер RalreDex отклонил подключение: код или комплект уже использован, истёк или отозван. Создайте новый в кабинете RalreDex.",
        19 => "Сервер RalreDex сейчас недоступен. Проверьте подключение к интернету и повторите установку — подключение продолжится с того же места.",
        21 => "Не удалось подготовить локальное хранилище. Проверьте свободное место на диске и доступ к профилю пользователя.",
        22 => "RalreDex Agent сохранил подключение, но установщик не смог его подтвердить. Запустите установку ещё раз.",
        26 => "Настройка RalreDex уже выполняется в другом окне. Дождитесь её окончания и повторите.",
        _ => $"RalreDex Agent завершил настройку с кодом {exitCode}. Повторите установку."
    };

    /// <summary>
    /// Maps the agent's result line explicitly: its keys (paired, responseOrganization,
    /// responseSiteName, profileLabel) differ from AgentConfigurationResult's property names.
    /// Anything that is not a JSON object gives null.
    /// </summary>
    internal static AgentConfigurationResult? ParseConfigurationResult(string line)
    {
        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            // Missing or non-string values give an empty string, so a numeric deviceId ends up as
            // Guid.Empty.
            string Text(string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : string.Empty;
            return new AgentConfigurationResult
            {
                Connected = root.TryGetProperty("paired", out var paired) && paired.ValueKind == JsonValueKind.True,
                DeviceId = Guid.TryParse(Text("deviceId"), out var deviceId) ? deviceId : Guid.Empty,
                Organization = Text("responseOrganization"),
                SiteName = Text("responseSiteName"),
                SiteUrl = Text("siteUrl"),
                ControlUrl = Text("controlUrl"),
                Role = Text("role"),
                Label = Text("profileLabel"),
                WorkplaceMode = Text("workplaceMode"),
                Products = root.TryGetProperty("products", out var products) && products.ValueKind == JsonValueKind.Array
                    ? products.EnumerateArray().Where(static item => item.ValueKind == JsonValueKind.String).Select(static item => item.GetString()!).ToList()
                    : []
            };
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Asks an installed agent for the preview of an attempt it already holds for this code; no
    /// agent, a failure to start, an unknown exit code or bad output all count as Unavailable.
    /// </summary>
    internal static async Task<PendingPreviewLookupResult> LookupPendingPreviewAsync(string installDirectory, string apiUrl, string canonicalCode, CancellationToken cancellationToken)
    {
        // Every failing path returns this one Unavailable result with an empty preview.
        var unavailable = new PendingPreviewLookupResult(PendingPreviewLookupStatus.Unavailable, new PairingPreview());
        // Without an installed agent there is no attempt to resume.
        if (!File.Exists(Path.Combine(installDirectory, AgentExecutable))) return unavailable;
        try
        {
            using var process = StartAgent(installDirectory, "--pending-pairing-preview-json-stdin", redirect: true);
            if (process is null) return unavailable;
            var errors = process.StandardError.ReadToEndAsync();
            // The writer is disposed right after its one line, closing stdin; unlike
            // configuration, no ACK follows.
            using (var input = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false)))
                await input.WriteLineAsync(JsonSerializer.Serialize(new { apiUrl, pairingCode = canonicalCode }));
            // A timeout here throws AgentConfigurationException, which the final catch turns into
            // Unavailable.
            var line = await ReadLineAsync(process, TimeSpan.FromSeconds(15), cancellationToken);
            var rest = process.StandardOutput.ReadToEndAsync();
            if (!await Task.Run(() => process.WaitForExit(15_000)))
            {
                TryKill(process);
                return unavailable;
            }
            await rest;
            await errors;
            // Exit 23 means the agent holds no attempt for this code, and 26 that another
            // configuration is running; CheckCodeAsync treats them differently.
            if (process.ExitCode == 23) return new PendingPreviewLookupResult(PendingPreviewLookupStatus.NotFound, new PairingPreview());
            if (process.ExitCode == 26) return new PendingPreviewLookupResult(PendingPreviewLookupStatus.Busy, new PairingPreview());
            if (process.ExitCode != 0 || line is null) return unavailable;
            // Unparseable output throws JsonException, which the final catch turns into
            // Unavailable.
            var preview = JsonSerializer.Deserialize<PairingPreview>(line);
            if (preview is null) return unavailable;
            // Recovered is set after deserialization, so IsValidRecovered and the later steps
            // apply the rules for a resumed attempt.
            preview.Recovered = true;
            return preview.IsValidRecovered() ? new PendingPreviewLookupResult(PendingPreviewLookupStatus.Found, preview) : unavailable;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only a cancellation of the caller's token counts as Cancelled; CheckCodeAsync then
            // shows nothing.
            return new PendingPreviewLookupResult(PendingPreviewLookupStatus.Cancelled, new PairingPreview());
        }
        catch { return unavailable; }
    }

    /// <summary>
    /// Without redirect, used for the final launch, the agent gets no pipes and its normal window
    /// settings; null when Process.Start starts no process.
    /// </summary>
    private static Process? StartAgent(string installDirectory, string arguments, bool redirect)
    {
        return Process.Start(new ProcessStartInfo(Path.Combine(installDirectory, AgentExecutable), arguments)
        {
            UseShellExecute = false,
            WorkingDirectory = installDirectory,
            RedirectStandardInput = redirect,
            RedirectStandardOutput = redirect,
            RedirectStandardError = redirect,
            CreateNoWindow = redirect
        });
    }

    /// <summary>
    /// Reads one stdout line; a timeout or cancellation kills the agent, so the pipes close.
    /// </summary>
    private static async Task<string?> ReadLineAsync(Process process, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // The read is started once and never cancelled; the linked token only stops the delay
        // timer once the read has won.
        var read = process.StandardOutput.ReadLineAsync();
        using var delay = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        if (await Task.WhenAny(read, Task.Delay(timeout, delay.Token)) == read)
        {
            delay.Cancel();
            return await read;
        }
        // Killing the agent closes its stdout, so the abandoned read completes instead of hanging.
        TryKill(process);
        // A cancellation is reported as OperationCanceledException instead of the timeout message.
        cancellationToken.ThrowIfCancellationRequested();
        throw new AgentConfigurationException(-1, "RalreDex Agent не ответил вовремя. Повторите установку.", false);
    }

    private static void TryKill(Process process)
    {
        // The agent may exit between the check and Kill, so any error is ignored.
        try { if (!process.HasExited) process.Kill(); } catch { }
    }

    /// <summary>
    /// All pages share one position and size; ShowPage switches only their visibility.
    /// </summary>
    private static Panel CreatePage() => new() { Location = new Point(24, 96), Size = new Size(600, 310), Visible = false };

    /// <summary>
    /// Any role other than "director" is shown as a workplace.
    /// </summary>
    private static string RoleText(string role) => role == "director" ? "руководитель" : "рабочее место";

    /// <summary>
    /// Unknown modes are shown as a shared computer.
    /// </summary>
    private static string ModeText(string mode) => mode switch
    {
        "personal" => "личный компьютер",
        "os-profiles" => "отдельные профили Windows",
        _ => "общий компьютер"
    };

    /// <summary>
    /// Next means: check the code or skip to storage for a kit, confirm the preview, install, or
    /// close once installed.
    /// </summary>
    private async Task NextAsync()
    {
        if (_busy) return;
        if (_currentPage == _codePage)
        {
            // A kit needs neither code nor preview, so it goes straight to storage.
            if (_profile is not null) ShowPage(_storagePage);
            else await CheckCodeAsync();
        }
        else if (_currentPage == _previewPage) ConfirmPreview();
        else if (_currentPage == _storagePage) await InstallAsync();
        else if (_installed) Close();
    }

    private void GoBack()
    {
        if (_busy) return;
        // From storage a pairing returns to its preview and a kit to the code page; the finish
        // page goes back only after a failed install.
        if (_currentPage == _previewPage) ShowPage(_codePage);
        else if (_currentPage == _storagePage) ShowPage(_profile is null ? _previewPage : _codePage);
        else if (_currentPage == _finishPage && !_installed) ShowPage(_storagePage);
    }

    private async Task CheckCodeAsync()
    {
        // Codes that do not normalize never reach the agent or the server.
        if (!PairingApiClient.TryNormalizeCode(_codeBox.Text, out var code))
        {
            ShowStatus("Введите код подключения в формате FM-XXXX-XXXX-XXXX.", true);
            return;
        }
        // The normalized code is written back so the user sees the form that was checked.
        _codeBox.Text = code;
        SetBusy(true);
        ShowStatus("Проверяем код подключения…", false);
        try
        {
            // An attempt the installed agent already holds is resumed without a new preview, which
            // the server would refuse for a code it has accepted.
            var pending = await LookupPendingPreviewAsync(InstallDirectory, PairingApiClient.AgentApiUrl, code, _cancellation.Token);
            // Cancelled happens only after the window closed, so there is nothing to show.
            if (pending.Status == PendingPreviewLookupStatus.Cancelled) return;
            if (pending.Status == PendingPreviewLookupStatus.Busy)
            {
                ShowStatus(ExitCodeMessage(26), true);
                return;
            }
            PairingPreview preview;
            if (pending.Status == PendingPreviewLookupStatus.Found) preview = pending.Preview;
            else
            {
                // The server is asked only when the installed agent holds no resumable attempt or
                // could not answer.
                using var client = new PairingApiClient();
                preview = await client.PreviewAsync(code, _cancellation.Token);
            }
            _preview = preview;
            // The authority is built from the normalized code and the preview, so later steps use
            // exactly what the user sees on the next page.
            _authority = InstallationAuthority.FromPairing(code, preview);
            _previewText.Text = (preview.Recovered ? "Подключение этим кодом уже начато на этом компьютере и будет продолжено.\n\n" : string.Empty) +
                $"Организация: {preview.Organization}\n" +
                (preview.CompanyName.Trim().Length > 0 ? $"Компания: {preview.CompanyName}\n" : string.Empty) +
                $"Сайт: {preview.SiteName} ({preview.SiteUrl})\nРоль: {RoleText(preview.Role)}\nРежим: {ModeText(preview.WorkplaceMode)}\n" +
                (preview.Label.Trim().Length > 0 ? $"Рабочее место: {preview.Label}\n" : string.Empty) +
                $"Продукты: {string.Join(", ", preview.Products)}\nКод действует до {preview.ExpiresAt.ToLocalTime():dd.MM.yyyy HH:mm}.";
            ShowPage(_previewPage);
        }
        catch (PairingPreviewException exception)
        {
            // The preview exception already carries text meant for the user.
            ShowStatus(exception.Message, true);
        }
        catch (Exception) when (!_cancellation.IsCancellationRequested)
        {
            // After the window closed no status is written; otherwise any failure reads as a
            // connection problem.
            ShowStatus("Не удалось связаться с сервером RalreDex. Проверьте подключение к интернету и повторите.", true);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Since &amp;&amp; binds tighter than ||, a recovered preview passes without IsValid and only
    /// a live one is rechecked.
    /// </summary>
    private void ConfirmPreview()
    {
        // A live preview may have run out while the page was open; a recovered one has no token.
        if (_preview is null || !_preview.Recovered && !_preview.IsValid())
        {
            ShowPage(_codePage);
            // The status is set after ShowPage, which clears the status line.
            ShowStatus("Время подтверждения истекло. Проверьте код подключения ещё раз.", true);
            return;
        }
        ShowPage(_storagePage);
    }

    private async Task InstallAsync()
    {
        // Values are read before ShowPage switches to the finish page, and passed into the install
        // as they stand.
        var storageEnabled = _storageEnabled.Checked;
        // Over an existing install an empty field keeps the password the agent already holds.
        var keepPassword = _password.Text.Length == 0 && File.Exists(Path.Combine(InstallDirectory, AgentExecutable));
        // Validation is skipped when storage is off or the old password is kept; storage on, an
        // empty field and no earlier install fails here.
        if (storageEnabled && !keepPassword && !StoragePasswordGenerator.TryValidate(_password.Text, out var error))
        {
            ShowStatus("Пароль хранилища: " + error, true);
            return;
        }
        ShowPage(_finishPage);
        _finishText.Text = "Устанавливаем RalreDex и подключаем компьютер…";
        SetBusy(true);
        _progress.Visible = true;
        try
        {
            // With storage off RunInstallationAsync sends no password; when keeping the old one,
            // the empty text is sent as is.
            var result = await RunInstallationAsync(storageEnabled, _password.Text, (int)_retentionDays.Value, _dailyArchive.Checked, _cancellation.Token);
            _installed = true;
            _finishText.Text = "RalreDex установлен и подключён.\n\n" +
                $"Организация: {result.Organization}\nСайт: {result.SiteName}\nРоль: {RoleText(result.Role)}\n" +
                (result.Products.Count > 0 ? $"Продукты: {string.Join(", ", result.Products)}\n" : string.Empty) +
                $"Папка установки: {InstallDirectory}";
            try
            {
                // The agent starts without pipes and the handle is disposed at once; the agent
                // keeps running on its own.
                StartAgent(InstallDirectory, string.Empty, redirect: false)?.Dispose();
                ShowStatus("RalreDex Agent запущен: значок появится рядом с часами.", false, isSuccess: true);
            }
            catch (Exception)
            {
                ShowStatus("Установка завершена, но RalreDex Agent не запустился. Запустите его из папки установки.", true);
            }
        }
        catch (AgentConfigurationException exception)
        {
            // Configuration failed after the files were swapped in, so the new files stay while
            // the computer is not connected.
            _finishText.Text = "Файлы установлены, но компьютер не подключён.";
            ShowStatus(exception.Message, true);
        }
        catch (Exception) when (!_cancellation.IsCancellationRequested)
        {
            // Other failures, such as a broken payload or a locked install folder, are reported
            // here; after the window closed nothing is shown.
            _finishText.Text = "Установка не выполнена. Предыдущая версия RalreDex, если была, осталась без изменений.";
            ShowStatus("Не удалось установить файлы RalreDex. Закройте RalreDex Agent, если он запущен, и повторите.", true);
        }
        finally
        {
            _progress.Visible = false;
            SetBusy(false);
        }
    }

    private void CopyPassword()
    {
        // An empty field has nothing to copy, so the status line stays as it was.
        if (_password.Text.Length == 0) return;
        try
        {
            // Clipboard access can throw when another process holds the clipboard, so failure is
            // reported instead of raised.
            Clipboard.SetText(_password.Text);
            ShowStatus("Пароль скопирован в буфер обмена.", false, isSuccess: true);
        }
        catch (Exception)
        {
            ShowStatus("Не удалось скопировать пароль. Запишите его вручную.", true);
        }
    }

    /// <summary>
    /// The storage checkbox gates every storage field; ValidateUiContract relies on the password
    /// and copy button being disabled when it is off.
    /// </summary>
    private void UpdateStorageControls()
    {
        var enabled = _storageEnabled.Checked;
        _retentionDays.Enabled = enabled;
        _dailyArchive.Enabled = enabled;
        _password.Enabled = enabled;
        _showPassword.Enabled = enabled;
        _generatePassword.Enabled = enabled;
        _copyPassword.Enabled = enabled;
    }

    private void ShowPage(Panel page)
    {
        _currentPage = page;
        foreach (var each in new[] { _codePage, _previewPage, _storagePage, _finishPage }) each.Visible = each == page;
        // A kit counts three steps because it has no preview page, so the step numbers differ by
        // path.
        _stepTitle.Text = page == _codePage ? (_profile is null ? "Шаг 1 из 4. Подключение компьютера" : "Шаг 1 из 3. Подготовленный комплект")
            : page == _previewPage ? "Шаг 2 из 4. Проверьте данные подключения"
            : page == _storagePage ? (_profile is null ? "Шаг 3 из 4. Локальное хранилище" : "Шаг 2 из 3. Локальное хранилище")
            : _profile is null ? "Шаг 4 из 4. Установка" : "Шаг 3 из 3. Установка";
        _nextButton.Text = page == _previewPage ? "Подтвердить" : page == _storagePage ? "Установить" : page == _finishPage ? "Готово" : "Далее";
        // Back is off on the first page and after a successful install, which cannot be undone
        // from the wizard.
        _backButton.Enabled = page != _codePage && !_installed;
        _nextButton.Enabled = page != _finishPage || _installed;
        // Clears any earlier status, so callers that report something set it after switching
        // pages.
        ShowStatus(string.Empty, false);
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        _backButton.Enabled = !busy && _currentPage != _codePage && !_installed;
        _nextButton.Enabled = !busy && (_currentPage != _finishPage || _installed);
        _cancelButton.Enabled = !busy;
        // With a kit the code box stays disabled even when not busy.
        _codeBox.Enabled = !busy && _profile is null;
        UseWaitCursor = busy;
    }

    private void ShowStatus(string message, bool isError, bool isSuccess = false)
    {
        _status.Text = message;
        // Errors are red, success green, plain progress grey.
        _status.ForeColor = isError ? Color.Firebrick : isSuccess ? Color.ForestGreen : Color.DimGray;
    }

    protected override void Dispose(bool disposing)
    {
        // The token source was already cancelled by FormClosed; it is disposed with the form.
        if (disposing) _cancellation.Dispose();
        base.Dispose(disposing);
    }
}
