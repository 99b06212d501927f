using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Valledor.Connect.Core;

namespace Valledor.Connect;

internal sealed class MainForm : Form
{
    private sealed record ContactSet(string Organization, string Address, string MapUri, string Source,
        ContactLink[] Links);
    private sealed record ContactLink(string Label, string Text, string Uri);

    private ClientConfiguration configuration;
    private readonly string configurationPath;
    private readonly bool universalAccess;
    private readonly bool automaticAccess;
    private readonly HostsFileManager hosts;
    private ConnectionController controller;
    private readonly NotifyIcon tray;
    private readonly TrayStatusIcons trayIcons;
    private readonly EmbeddedBrandImages brandImages;
    private readonly ToolTip channelToolTip;
    /// <summary>
    /// Field initializers run before the constructor body, so the contacts are already loaded when
    /// BuildContacts and BuildSocialLinks read them.
    /// </summary>
    private readonly ContactSet contacts = LoadContacts();
    private readonly Label stateLabel = Theme.Label("Отключено", 19, true);
    private readonly Label messageLabel = Theme.Label("");
    private readonly Label checkedLabel = Theme.Label("Проверка ещё не выполнялась", 9);
    private readonly Label pilotLabel = Theme.Label("", 9);
    private readonly Button connectButton = Theme.Button("Подключить", true);
    private readonly Button probeButton = Theme.Button("Проверить");
    private readonly Button detailsButton = Theme.Button("Диагностика");
    private readonly Button exitButton = Theme.Button("Выход");
    private readonly ToolStripMenuItem trayConnect = new("Подключить");
    private readonly ToolStripMenuItem traySettings = new("Настройки");
    private readonly ToolStripMenuItem trayStatus = new("Отключено") { Enabled = false };
    private CancellationTokenSource? actionCancellation;
    private Task? activeAction;
    private Task? recoveryReadiness;
    private bool busy;
    private bool settingsOpen;
    private bool exiting;
    private bool allowClose;
    private bool trayTipShown;
    private bool uiResourcesDisposed;
    private readonly DateTimeOffset processStartedUtc = DateTimeOffset.UtcNow;
    private ConnectionAttemptDiagnostic? lastOperation;
    private ConnectionAttemptDiagnostic? lastFailure;
    private long operationSequence;
    private (DateTimeOffset CheckedUtc, HostsAccessResult Result)? lastHostsAccess;

    internal MainForm(
        ClientConfiguration configuration,
        string configurationPath,
        HostsFileManager hosts,
        bool universalAccess = false,
        bool managedAccess = false)
    {
        this.configuration = configuration;
        this.configurationPath = configurationPath;
        this.universalAccess = universalAccess;
        // Universal or managed access both mean the configuration is supplied automatically, so
        // OpenSettings shows an information box instead of the settings dialog.
        automaticAccess = universalAccess || managedAccess;
        this.hosts = hosts;
        // The controller is created before any controls are wired, because the menu and button
        // handlers read the controller field each time they run.
        controller = CreateController();
        trayIcons = new TrayStatusIcons();
        brandImages = new EmbeddedBrandImages();
        channelToolTip = new ToolTip { ShowAlways = true };

        Text = "VALLEDOR — Подключение";
        Font = new Font("Segoe UI", 10F);
        ForeColor = Theme.Ink;
        BackColor = Color.White;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(650, 610);
        MinimumSize = new Size(590, 480);
        Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? SystemIcons.Application;

        var outer = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Padding = new Padding(0)
        };
        outer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        outer.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        outer.RowStyles.Add(new RowStyle());

        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Margin = Padding.Empty };
        var content = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            Padding = new Padding(30, 24, 30, 16),
            Margin = Padding.Empty
        };
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        var brand = new PictureBox
        {
            Image = brandImages.Get("valledor-partner-ru-g-small.png"),
            SizeMode = PictureBoxSizeMode.Zoom,
            Size = new Size(330, 55),
            Margin = new Padding(0, 0, 0, 8),
            AccessibleName = "VALLEDOR — Авторизованный партнёр",
            TabStop = false
        };
        content.Controls.Add(brand);
        content.Controls.Add(Rule(14));
        content.Controls.Add(stateLabel);
        // A maximum width of 550 with height 0 lets the label wrap onto extra lines instead of
        // widening the layout.
        messageLabel.MaximumSize = new Size(550, 0);
        messageLabel.Visible = false;
        content.Controls.Add(messageLabel);
        checkedLabel.ForeColor = Theme.Muted;
        content.Controls.Add(checkedLabel);
        pilotLabel.ForeColor = Theme.Warning;
        pilotLabel.MaximumSize = new Size(550, 0);
        content.Controls.Add(pilotLabel);

        var actions = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Top,
            Margin = new Padding(0, 5, 0, 4),
            WrapContents = true
        };
        actions.Controls.Add(connectButton);
        actions.Controls.Add(probeButton);
        detailsButton.Visible = false;
        actions.Controls.Add(detailsButton);
        content.Controls.Add(actions);
        content.Controls.Add(Rule(10));
        content.Controls.Add(BuildContacts());
        scroll.Controls.Add(content);

        outer.Controls.Add(scroll, 0, 0);

        var footer = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            Padding = new Padding(30, 14, 30, 16),
            Margin = Padding.Empty,
            BackColor = Theme.Surface
        };
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        footer.ColumnStyles.Add(new ColumnStyle());
        var introduction = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Fill,
            Margin = Padding.Empty
        };
        introduction.Controls.Add(BuildSocialLinks());
        var trayHint = Theme.Label(
            "Закрытие окна сворачивает приложение в трей.", 9);
        trayHint.ForeColor = Theme.Muted;
        trayHint.Anchor = AnchorStyles.Left;
        trayHint.MaximumSize = new Size(370, 0);
        trayHint.Margin = new Padding(0, 6, 0, 0);
        introduction.Controls.Add(trayHint);
        footer.Controls.Add(introduction, 0, 0);
        exitButton.Anchor = AnchorStyles.Right;
        footer.Controls.Add(exitButton, 1, 0);
        outer.Controls.Add(footer, 0, 1);
        Controls.Add(outer);

        var menu = new ContextMenuStrip();
        menu.Items.Add(trayStatus);
        // The tray menu and the window buttons go through the same handlers, so the busy, settings
        // and exit guards apply to both.
        menu.Items.Add("Открыть", null, (_, _) => RestoreWindow());
        menu.Items.Add(trayConnect);
        menu.Items.Add("Проверить", null, async (_, _) =>
            await RunActionAsync(ct => controller.ProbeNowAsync(ct), ConnectionOperation.Probe));
        menu.Items.Add(traySettings);
        menu.Items.Add("Диагностика", null, (_, _) => ShowDetails());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Выход", null, async (_, _) => await ExitAsync());
        tray = new NotifyIcon
        {
            Icon = trayIcons.Disconnected,
            Visible = true,
            Text = "VALLEDOR — Отключено",
            ContextMenuStrip = menu
        };
        tray.DoubleClick += (_, _) => RestoreWindow();
        trayConnect.Click += async (_, _) => await ToggleConnectionAsync();
        traySettings.Click += (_, _) => OpenSettings();

        connectButton.Click += async (_, _) => await ToggleConnectionAsync();
        probeButton.Click += async (_, _) =>
            await RunActionAsync(ct => controller.ProbeNowAsync(ct), ConnectionOperation.Probe);
        detailsButton.Click += (_, _) => ShowDetails();
        exitButton.Click += async (_, _) => await ExitAsync();
        FormClosing += OnClosing;
        // Minimizing hides the window to the tray, just as closing it does.
        Resize += (_, _) =>
        {
            if (WindowState == FormWindowState.Minimized)
                HideToTray();
        };
        // Sizing waits for Shown, when the handle and DPI scaling exist and the real preferred
        // sizes can be measured.
        Shown += (_, _) =>
        {
            Render(controller.Status);
            FitToWorkingArea(scroll, content, footer);
        };
        UpdateConfiguration();
    }

    private ConnectionController CreateController()
    {
        // Pilot configurations route names through the hosts file. Other configurations use scoped
        // NRPT rules tied to the hosts manager's ownership id.
        var controller = configuration.IsPilot
            ? new ConnectionController(configuration, hosts)
            : new ConnectionController(
                configuration,
                new ScopedNrptRouting(Program.StateDirectory, hosts.OwnershipId));
        // StatusChanged may be raised off the UI thread, so rendering is marshalled with
        // BeginInvoke and skipped once the form has no handle.
        controller.StatusChanged += status =>
        {
            if (IsDisposed || !IsHandleCreated)
                return;
            try
            {
                BeginInvoke(new Action(() => Render(status)));
            }
            catch (InvalidOperationException)
            {
                // The form can be destroyed between the check and BeginInvoke.
            }
        };
        return controller;
    }

    private static ContactSet LoadContacts()
    {
        // The embedded contacts resource is required. A missing resource or invalid JSON throws
        // while the form is being constructed.
        using var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("Valledor.Connect.contacts.json")!;
        return JsonSerializer.Deserialize<ContactSet>(resource,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
    }

    private Control BuildContacts()
    {
        var table = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Top,
            ColumnCount = 2,
            Margin = Padding.Empty
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

        var title = Theme.Label("VALLEDOR в России", 12, true);
        table.Controls.Add(title, 0, 0);
        table.SetColumnSpan(title, 2);
        var organization = Theme.Label(contacts.Organization, 10);
        table.Controls.Add(organization, 0, 1);
        table.SetColumnSpan(organization, 2);

        // Links that SocialAsset maps to an image are shown as footer buttons instead, so this
        // table holds only the remaining links.
        var phoneAndChannels = contacts.Links
            .Where(contact => SocialAsset(contact) is null)
            .ToArray();
        for (int index = 0; index < phoneAndChannels.Length; index++)
        {
            var contact = phoneAndChannels[index];
            var cell = ContactCell(contact.Label, contact.Text, contact.Uri, 260);
            // Links fill two columns from row 2, which sits below the title and organization rows.
            // Index 0 goes to (0,2), 1 to (1,2) and 2 to (0,3).
            table.Controls.Add(cell, index % 2, 2 + index / 2);
        }

        var address = ContactCell("Адрес", contacts.Address, contacts.MapUri, 550,
            "Открыть адрес офиса в Яндекс Картах");
        // This is the first row after the links, 2 + ceil(n/2). With 3 links they use rows 2 and
        // 3, so the address goes to row 4. With 0 links it goes to row 2.
        int addressRow = 2 + (phoneAndChannels.Length + 1) / 2;
        table.Controls.Add(address, 0, addressRow);
        table.SetColumnSpan(address, 2);
        var site = ContactCell("Сайт", "dealer-site.example", contacts.Source, 550,
            "Открыть сайт VALLEDOR");
        table.Controls.Add(site, 0, addressRow + 1);
        table.SetColumnSpan(site, 2);
        return table;
    }

    /// <summary>
    /// maximumWidth keeps a long link wrapping inside its cell. The description becomes the
    /// accessible description and defaults to the label text.
    /// </summary>
    private static Control ContactCell(string labelText, string text, string uri, int maximumWidth,
        string? description = null)
    {
        var cell = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 10, 7)
        };
        var label = Theme.Label(labelText, 9);
        label.ForeColor = Theme.Muted;
        label.Margin = Padding.Empty;
        cell.Controls.Add(label);
        var link = Theme.Link(text, (_, _) => OpenContact(uri));
        link.MaximumSize = new Size(maximumWidth, 0);
        link.AccessibleDescription = description ?? labelText;
        cell.Controls.Add(link);
        return cell;
    }

    private Control BuildSocialLinks()
    {
        var panel = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        foreach (var contact in contacts.Links)
        {
            string? imageName = SocialAsset(contact);
            if (imageName is null)
                continue;
            var button = new BrandLinkButton(brandImages.Get(imageName))
            {
                AccessibleName = $"{contact.Label} VALLEDOR",
                AccessibleDescription = contact.Uri,
                Margin = new Padding(0, 0, 8, 0)
            };
            channelToolTip.SetToolTip(button, $"{contact.Label} VALLEDOR");
            button.Click += (_, _) => OpenContact(contact.Uri);
            panel.Controls.Add(button);
        }
        return panel;
    }

    private static string? SocialAsset(ContactLink contact)
    {
        // Only absolute https URIs can become social buttons. Anything else, including other
        // schemes, stays a text link in the contact table.
        if (!Uri.TryCreate(contact.Uri, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            return null;
        return uri.Host.ToLowerInvariant() switch
        {
            "t.me" => "telegram.png",
            "rutube.ru" => "rutube.png",
            _ => null
        };
    }

    private void ShowMessage(string? message, bool error = false)
    {
        messageLabel.Text = message ?? "";
        messageLabel.ForeColor = error ? Theme.Error : Theme.Ink;
        // An empty or whitespace message hides the label so it takes no layout space.
        messageLabel.Visible = !string.IsNullOrWhiteSpace(message);
    }

    private static Panel Rule(int margin) => new()
    {
        Height = 1,
        Dock = DockStyle.Top,
        BackColor = Theme.Rule,
        Margin = new Padding(0, margin, 0, margin)
    };

    /// <summary>
    /// This shrinks the minimum and current size to fit the working area, grows the height to show
    /// all content and the footer, and then centres the window.
    /// </summary>
    private void FitToWorkingArea(Panel scroll, TableLayoutPanel content, TableLayoutPanel footer)
    {
        var screen = Screen.FromControl(this).WorkingArea;
        // The minimum size is clamped first, otherwise setting a smaller Width or Height below
        // would be pushed back up to the 590×480 minimum.
        MinimumSize = new Size(Math.Min(MinimumSize.Width, screen.Width),
            Math.Min(MinimumSize.Height, screen.Height));
        Width = Math.Min(Width, screen.Width);
        PerformLayout();

        // The current height can be smaller than the content needs before layout settles, so the
        // preferred height at the scroll panel's width is also taken.
        int contentHeight = Math.Max(content.Height, content.GetPreferredSize(new Size(scroll.Width, 0)).Height);
        int footerHeight = footer.GetPreferredSize(new Size(ClientSize.Width, 0)).Height;
        var desired = SizeFromClientSize(new Size(ClientSize.Width, contentHeight + footerHeight));
        // The window never shrinks and never exceeds the screen. If the content needs 700 px but
        // the screen offers 680, the height becomes 680 and the panel scrolls.
        Height = Math.Min(Math.Max(Height, desired.Height), screen.Height);
        // Math.Max keeps the window's left and top edges on the working area when it is as large
        // as the screen.
        Location = new Point(
            screen.Left + Math.Max(0, (screen.Width - Width) / 2),
            screen.Top + Math.Max(0, (screen.Height - Height) / 2));
    }

    /// <summary>
    /// One button serves three roles: it cancels a running action, disconnects when a session is
    /// active or checking, and connects otherwise.
    /// </summary>
    private async Task ToggleConnectionAsync()
    {
        if (settingsOpen || exiting)
            return;
        if (busy)
        {
            // While busy, the button only requests cancellation. PerformActionAsync clears busy
            // once the action observes the token.
            actionCancellation?.Cancel();
            return;
        }
        bool locked = controller.IsActive
            || controller.Status.State is ConnectionState.Connected
                or ConnectionState.Checking;
        if (locked)
            await RunActionAsync(ct => controller.DisconnectAsync(ct), ConnectionOperation.Disconnect);
        else
        {
            // && binds tighter than ||, so the token file is required only for non-pilot
            // configurations. Missing values open settings instead of connecting.
            if (string.IsNullOrWhiteSpace(configuration.ServerHost)
                || !configuration.IsPilot && string.IsNullOrWhiteSpace(configuration.TokenFile))
            {
                OpenSettings();
                return;
            }
            await RunActionAsync(async ct =>
            {
                // Enrollment runs inside the action, so it shares the same cancellation token,
                // busy state and error capture as the connect itself.
                if (universalAccess)
                {
                    stateLabel.Text = "Подключение…";
                    ShowMessage("Настраиваем подключение VALLEDOR…");
                    await UniversalAccessProfile.EnsureEnrolledAsync(ct);
                }
                await controller.ConnectAsync(ct);
            }, ConnectionOperation.Connect);
        }
    }

    private Task RunActionAsync(
        Func<CancellationToken, Task> action,
        ConnectionOperation operation = ConnectionOperation.Connect)
    {
        if (busy || exiting || settingsOpen)
            return Task.CompletedTask;
        // The task is kept so that ExitAsync can wait for a running action before it disconnects.
        activeAction = PerformActionAsync(action, operation);
        return activeAction;
    }

    private async Task PerformActionAsync(Func<CancellationToken, Task> action, ConnectionOperation operation)
    {
        var startedUtc = DateTimeOffset.UtcNow;
        // Ids increase by one per user action. ShowDetails compares them to avoid printing the
        // same attempt twice. The synthetic background probe uses id 0.
        long operationId = ++operationSequence;
        busy = true;
        actionCancellation = new CancellationTokenSource();
        // This render runs with busy set, so the button reads "Отменить" and earlier errors are
        // hidden while the action runs.
        Render(controller.Status);
        string? operationError = null;
        Exception? operationException = null;
        bool cancelled = false;
        try
        {
            // Non-pilot connections wait for the recovery task to be confirmed. Pilot connections
            // instead require write access to the hosts file.
            if (operation == ConnectionOperation.Connect && !configuration.IsPilot)
                await VerifyRecoveryReadyAsync(actionCancellation.Token);
            if (operation == ConnectionOperation.Connect && configuration.IsPilot)
            {
                actionCancellation.Token.ThrowIfCancellationRequested();
                var accessResult = hosts.CheckAccess();
                // The access result is stored before it can throw, so Diagnostics can show the
                // attributes and Windows code of the failed check.
                lastHostsAccess = (DateTimeOffset.UtcNow, accessResult);
                accessResult.ThrowIfUnavailable();
            }
            await action(actionCancellation.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is recorded as cancelled, not as an error, so no error message is
            // shown.
            cancelled = true;
        }
        catch (Exception exception)
        {
            operationException = exception;
            operationError = ConnectionDiagnostics.SafeMessage(exception.Message);
            // A failure brings the window back even if the action started from the tray.
            RestoreWindow();
        }
        finally
        {
            var status = controller.Status;
            lastOperation = ConnectionDiagnostics.Capture(
                operationId,
                operation,
                startedUtc,
                DateTimeOffset.UtcNow,
                status,
                operationException,
                cancelled);
            // RetainFailure receives the previous failure and the new attempt, so an earlier
            // failure can stay available after a later attempt.
            lastFailure = ConnectionDiagnostics.RetainFailure(lastFailure, lastOperation);
            busy = false;
            // The source is disposed and cleared before the final render, so later Cancel calls
            // through ?. do nothing.
            actionCancellation.Dispose();
            actionCancellation = null;
            Render(controller.Status);
            if (operationError is not null)
                ShowMessage(operationError, true);
        }
    }

    private async Task VerifyRecoveryReadyAsync(CancellationToken cancellationToken)
    {
        // A verification that is still running is reused across retries rather than started again.
        // A finished one, whether it succeeded or failed, is run again.
        if (recoveryReadiness is null || recoveryReadiness.IsCompleted)
        {
            recoveryReadiness = Task.Run(WindowsRecoveryTask.Verify);
            // Reading task.Exception marks a fault as observed, so a verification nobody awaits
            // after a timeout does not raise an unobserved task exception.
            _ = recoveryReadiness.ContinueWith(
                static task => task.Exception,
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously
                    | TaskContinuationOptions.NotOnCanceled
                    | TaskContinuationOptions.NotOnRanToCompletion,
                TaskScheduler.Default);
        }
        try
        {
            // The timeout only stops waiting. The verification keeps running and is picked up
            // again by the next connect attempt.
            await recoveryReadiness.WaitAsync(TimeSpan.FromSeconds(15), cancellationToken);
        }
        catch (TimeoutException)
        {
            throw new IOException(
                "Windows не подтвердил готовность автоматического восстановления. Повторите подключение. [VALLEDOR-RECOVERYTASK-VERIFY]");
        }
    }

    private void Render(ConnectionStatus status)
    {
        // While busy, the last operation's error is suppressed so that the live state is shown.
        string? operationError = busy ? null : lastOperation?.Error;
        string stateText = operationError is null
            ? status.State switch
            {
                ConnectionState.Connected => "Подключено",
                ConnectionState.Checking => "Требуется проверка",
                ConnectionState.Connecting => "Подключение…",
                ConnectionState.Disconnecting => "Отключение…",
                ConnectionState.Error => "Ошибка подключения",
                _ => "Отключено"
            }
            : lastOperation?.Operation == ConnectionOperation.Disconnect
                ? "Ошибка отключения"
                : "Ошибка подключения";

        stateLabel.Text = stateText;
        stateLabel.ForeColor = operationError is not null ? Theme.Error :
            status.State switch
            {
                ConnectionState.Connected => Theme.Green,
                ConnectionState.Checking => Theme.Warning,
                ConnectionState.Error => Theme.Error,
                _ => Theme.Ink
            };
        ShowMessage(operationError
            ?? (status.State is ConnectionState.Checking or ConnectionState.Error
                ? status.Message : null),
            operationError is not null || status.State == ConnectionState.Error);
        checkedLabel.Text = operationError is not null && lastOperation is not null
            ? "Последняя попытка: " + lastOperation.FinishedUtc.ToLocalTime().ToString("HH:mm:ss, dd.MM.yyyy")
            : status.LastCheckedUtc is { } time
                ? "Последняя проверка: " + time.ToLocalTime().ToString("HH:mm:ss, dd.MM.yyyy")
                : "Проверка ещё не выполнялась";
        // This must match the locked test in ToggleConnectionAsync, or the button text would not
        // match what a click does.
        bool locked = controller.IsActive || status.State is ConnectionState.Connected
            or ConnectionState.Checking;
        connectButton.Text = busy ? "Отменить" : locked ? "Отключить" : "Подключить";
        // The button stays enabled while busy, because it then acts as cancel.
        connectButton.Enabled = !exiting && !settingsOpen && status.State != ConnectionState.Disconnecting;
        probeButton.Enabled = !busy && !exiting && locked;
        detailsButton.Visible = lastFailure is not null
            || status.State is ConnectionState.Checking or ConnectionState.Error;
        detailsButton.Enabled = !busy && !exiting && !settingsOpen;
        traySettings.Enabled = !busy && !exiting && !locked && !settingsOpen;
        trayConnect.Text = connectButton.Text;
        trayConnect.Enabled = connectButton.Enabled;
        trayStatus.Text = "Сервер VALLEDOR: " + stateText;
        tray.Text = "VALLEDOR — " + stateText;
        var trayIcon = status.State == ConnectionState.Connected ? trayIcons.Connected : trayIcons.Disconnected;
        // The icon is assigned only when it changes, to avoid needless tray icon updates on every
        // status render.
        if (!ReferenceEquals(tray.Icon, trayIcon))
            tray.Icon = trayIcon;
        stateLabel.AccessibleName = "Сервер VALLEDOR: " + stateText;

        // This balloon is shown on every render that finds the window hidden and the state
        // Checking, not only on the first.
        if (status.State == ConnectionState.Checking && !Visible)
            tray.ShowBalloonTip(5000, "Сервер VALLEDOR",
                "Соединение требует проверки. Откройте приложение.", ToolTipIcon.Warning);
    }

    private void UpdateConfiguration()
    {
        pilotLabel.Text = configuration.IsPilot
            ? "Локальный пилот. Используйте только в доверенной сети." : "";
        pilotLabel.Visible = configuration.IsPilot;
    }

    private async void OpenSettings()
    {
        // Settings cannot open during an action, during exit, while a session is active or while
        // settings are already open.
        if (busy || controller.IsActive || exiting || settingsOpen)
            return;
        if (automaticAccess)
        {
            MessageBox.Show(this,
                "Подключение настроено автоматически. Для работы нажмите «Подключить». Если подключение не работает, обратитесь в поддержку.",
                "Сервер VALLEDOR", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        settingsOpen = true;
        // The tray menu is disabled because its items would otherwise act on the controller while
        // the modal dialog is open.
        tray.ContextMenuStrip!.Enabled = false;
        using var form = new SettingsForm(configuration);
        try
        {
            // busy and exiting are checked again, because they can change while the modal dialog
            // is open.
            if (form.ShowDialog(this) == DialogResult.OK && !busy && !exiting)
            {
                // Saving comes first. If it throws, the old configuration and controller stay in
                // use and the error is shown.
                form.Configuration.Save(configurationPath);
                // The old controller is disposed before the replacement is created, so two
                // controllers do not hold routing state at once.
                await controller.DisposeAsync();
                configuration = form.Configuration;
                controller = CreateController();
                UpdateConfiguration();
                Render(controller.Status);
            }
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "Не удалось сохранить настройки",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            settingsOpen = false;
            tray.ContextMenuStrip!.Enabled = true;
            Render(controller.Status);
        }
    }

    private void ShowDetails()
    {
        var status = controller.Status;
        string server = !string.IsNullOrWhiteSpace(configuration.ServerHost)
            ? configuration.ServerHost + (configuration.IsPilot ? "" : ":" + configuration.ServerPort)
            : "Адрес не задан";
        string appVersion = Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString()
            ?? "не определена";
        var report = new StringBuilder("VALLEDOR Connect: " + appVersion + "\r\n");
        report.AppendLine("Процесс: " + Environment.ProcessId + "; запуск: "
            + processStartedUtc.ToLocalTime().ToString("O"));
        report.AppendLine("Программа: " + Environment.ProcessPath);
        report.AppendLine("Windows: " + Environment.OSVersion.VersionString + "; .NET: " + Environment.Version);
        report.AppendLine("Сервер VALLEDOR: " + server);
        report.AppendLine("Способ подключения: "
            + (controller.UsesHosts ? "локальный пилот с hosts" : "точные DNS-правила Fine; hosts не изменяется"));
        // Like Render, this prefers the last operation's error unless an action is running.
        report.AppendLine("Текущее состояние: "
            + ((busy ? null : lastOperation?.Error) ?? ConnectionDiagnostics.SafeMessage(status.Message)));
        report.AppendLine();
        if (lastHostsAccess is { } access)
        {
            report.AppendLine("Проверка доступа к hosts: "
                + access.CheckedUtc.ToLocalTime().ToString("O"));
            report.AppendLine("Результат: " + access.Result.Message);
            report.AppendLine("Атрибуты: " + (access.Result.Attributes?.ToString() ?? "не получены"));
            if (access.Result.NativeErrorCode is { } nativeError)
                report.AppendLine("Код Windows: 0x" + ((uint)nativeError).ToString("X8"));
            report.AppendLine();
        }
        if (lastOperation is not null)
        {
            report.Append(ConnectionDiagnostics.FormatAttempt("Последняя операция", lastOperation));
            // A background check is reported only if it finished after the last user operation. It
            // is built from the current status because it has no captured attempt of its own.
            if (status.LastCheckedUtc
                is { } lastCheckedUtc
                && lastCheckedUtc > lastOperation.FinishedUtc)
            {
                var background = ConnectionDiagnostics.Capture(
                    0,
                    ConnectionOperation.Probe,
                    lastCheckedUtc,
                    lastCheckedUtc,
                    status,
                    null,
                    false);
                report.Append(ConnectionDiagnostics.FormatAttempt(
                    "Последняя автоматическая проверка",
                    background));
            }
            // This skips the earlier failure when it is the last operation itself.
            if (lastFailure is not null && lastFailure.Id != lastOperation.Id)
                report.Append(ConnectionDiagnostics.FormatAttempt("Предыдущая ошибка", lastFailure));
        }
        else
        {
            report.AppendLine("В этом запуске приложения попыток подключения ещё не было.");
            report.AppendLine("После ошибки откройте «Диагностика» в том же окне программы.\r\n");
        }
        report.AppendLine("Проверяется сетевой доступ к подтверждённым адресам. Состояние учётной записи и лицензии проверяет сама программа VALLEDOR.");
        report.AppendLine("\r\nЛокальная служба лицензирования ::1:55567 остаётся на компьютере.");
        report.AppendLine("\r\nКонфигурация: " + configurationPath);
        report.AppendLine("Журнал восстановления: " + controller.JournalPath);

        using var dialog = new Form
        {
            Text = "VALLEDOR — Подробности проверки",
            Size = new Size(680, 530),
            MinimumSize = new Size(520, 400),
            StartPosition = FormStartPosition.CenterParent,
            Font = Font
        };
        using var details = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            Dock = DockStyle.Fill,
            ScrollBars = ScrollBars.Vertical,
            Text = report.ToString(),
            BackColor = Color.White,
            BorderStyle = BorderStyle.None,
            Margin = new Padding(20),
            AccessibleName = "Результаты сетевых проверок"
        };
        var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(22) };
        content.Controls.Add(details);
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(0, 12, 0, 0)
        };
        var close = Theme.Button("Закрыть");
        close.DialogResult = DialogResult.Cancel;
        var copy = Theme.Button("Копировать отчёт");
        copy.Click += (_, _) =>
        {
            // Clipboard.SetText throws ExternalException when another process holds the clipboard.
            // The user is told to copy by hand instead.
            try { Clipboard.SetText(details.Text); }
            catch (ExternalException)
            {
                MessageBox.Show(dialog, "Буфер обмена занят. Выделите текст и нажмите Ctrl+C.",
                    "VALLEDOR", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        };
        buttons.Controls.Add(close);
        buttons.Controls.Add(copy);
        content.Controls.Add(buttons);
        dialog.Controls.Add(content);
        dialog.CancelButton = close;
        dialog.Shown += (_, _) =>
        {
            details.Focus();
            details.SelectAll();
        };
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// The exit order is: cancel, wait for the running action, disconnect, dispose, and only then
    /// allow the close. Any failure keeps the app open so cleanup can be retried.
    /// </summary>
    private async Task ExitAsync()
    {
        if (exiting || settingsOpen)
            return;
        exiting = true;
        actionCancellation?.Cancel();
        exitButton.Enabled = false;
        ShowMessage("Отключаем соединение и восстанавливаем настройки…");
        try
        {
            // Awaiting a cancelled action does not throw, because PerformActionAsync catches its
            // exceptions.
            if (activeAction is not null)
                await activeAction;
            await controller.DisconnectAsync();
            await controller.DisposeAsync();
            // This is set just before Close, so OnClosing lets this close through instead of
            // hiding to the tray.
            allowClose = true;
            tray.Visible = false;
            Close();
        }
        catch (Exception exception)
        {
            // The exit flags are reset so that the user can try «Выход» again after a failed
            // cleanup.
            exiting = false;
            exitButton.Enabled = true;
            RestoreWindow();
            Render(controller.Status);
            MessageBox.Show(this,
                exception.Message + "\n\nПриложение остаётся открытым для завершения восстановления. " +
                "Повторите «Выход». Если ошибка сохраняется, скопируйте отчёт из «Диагностики» для поддержки.",
                "VALLEDOR: очистка не завершена", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void OnClosing(object? sender, FormClosingEventArgs e)
    {
        if (allowClose)
            return;
        // On shutdown or Task Manager close the close is not cancelled. Disconnect gets at most 4
        // seconds, and its errors or timeout are ignored.
        if (e.CloseReason == CloseReason.WindowsShutDown || e.CloseReason == CloseReason.TaskManagerClosing)
        {
            actionCancellation?.Cancel();
            try
            {
                // Task.Run runs the disconnect on a pool thread, so its continuations do not need
                // the UI thread that Wait blocks.
                Task.Run(async () => await controller.DisconnectAsync()).Wait(TimeSpan.FromSeconds(4));
            }
            catch { }
            tray.Visible = false;
            return;
        }
        // Any other close, such as the window's X button, only hides to the tray.
        e.Cancel = true;
        HideToTray();
    }

    private void HideToTray()
    {
        Hide();
        // The hint balloon is shown once per process.
        if (!trayTipShown)
        {
            tray.ShowBalloonTip(3500, "VALLEDOR работает в трее",
                "Для завершения и отключения соединения выберите «Выход».", ToolTipIcon.Info);
            trayTipShown = true;
        }
    }

    private void RestoreWindow()
    {
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    private static void OpenContact(string uri)
    {
        try
        {
            // UseShellExecute is needed to open a URI with its registered handler.
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
        }
        catch
        {
            // Any start failure shows the address so the user can open it by hand.
            MessageBox.Show("Не найдено приложение для открытия ссылки. Адрес: " + uri,
                "VALLEDOR", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The flag makes repeated Dispose calls release the tray, icons and tooltip only once.
        bool releaseResources = disposing && !uiResourcesDisposed;
        if (releaseResources)
        {
            uiResourcesDisposed = true;
            if (tray is not null)
            {
                tray.Visible = false;
                tray.Dispose();
            }
            trayIcons.Dispose();
            channelToolTip.Dispose();
        }
        try
        {
            base.Dispose(disposing);
        }
        finally
        {
            // Brand images are disposed after base.Dispose, because the PictureBox and buttons
            // still reference them until the controls themselves are disposed.
            if (releaseResources)
                brandImages.Dispose();
        }
    }
}
