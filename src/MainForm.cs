/*
 * Hosts the whole desktop UI: a window with a login card and a VPN card, only one of which is
 * visible at a time, plus a tray icon that keeps the app running when the window is closed. On
 * first show, RestoreAsync picks the card depending on whether the API client already holds a
 * session. Telegram code login and Google login both end by switching to the VPN card and loading
 * devices. Button handlers run server and runtime calls through BusyAsync, which disables the
 * button and turns any exception into an error status and a message box. Runtime log and exit
 * events are marshalled onto the UI thread through SafeUi.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Privotro.Win32;

sealed class MainForm : Form
{
    /// <summary>
    /// Palette shared by the static button-styling helpers and the card painter; Accent fills the
    /// header and primary buttons, with darker shades for hover and press.
    /// </summary>
    static readonly Color Accent = Color.FromArgb(110, 87, 165);
    static readonly Color AccentHover = Color.FromArgb(93, 78, 123);
    static readonly Color AccentPress = Color.FromArgb(70, 58, 94);
    static readonly Color CanvasColor = Color.FromArgb(247, 246, 251);
    static readonly Color CardColor = Color.White;
    static readonly Color LineColor = Color.FromArgb(230, 227, 242);
    static readonly Color InkColor = Color.FromArgb(42, 36, 64);
    static readonly Color InkSoftColor = Color.FromArgb(113, 107, 134);
    /// <summary>
    /// Status-dot colors, picked by SetStatus from the LinkState.
    /// </summary>
    static readonly Color OkColor = Color.FromArgb(31, 157, 99);
    static readonly Color WarnColor = Color.FromArgb(192, 127, 20);
    static readonly Color ErrColor = Color.FromArgb(192, 41, 41);

    /// <summary>
    /// RestoreAsync reads HasSession on this instance to choose the starting card, and every server
    /// call in the form goes through it.
    /// </summary>
    readonly ApiClient api = new ApiClient();
    /// <summary>
    /// Its IsRunning flag decides whether the connect button stops or starts a tunnel; its Log and
    /// Exited events are wired in the constructor.
    /// </summary>
    readonly SingBoxRuntime runtime = new SingBoxRuntime();
    readonly TextBox code = new TextBox();
    readonly Button login = new Button();
    readonly Button telegram = new Button();
    readonly Button google = new Button();
    readonly ComboBox devices = new ComboBox();
    readonly Button refresh = new Button();
    readonly Button addDevice = new Button();
    readonly Button connect = new Button();
    readonly LinkLabel logout = new LinkLabel();
    readonly Label statusDot = new Label();
    readonly Label status = new Label();
    readonly TextBox logs = new TextBox();
    readonly Panel loginPanel = new Panel();
    readonly Panel vpnPanel = new Panel();
    readonly GoogleDesktopAuth googleAuth = new GoogleDesktopAuth();
    /// <summary>
    /// Filled by LoadGoogleConfigAsync and reset to null on any failure there; the Google button is
    /// enabled only when the id is non-blank.
    /// </summary>
    string? googleClientId;
    string? googleClientSecret;

    readonly NotifyIcon tray = new NotifyIcon();
    readonly ToolStripMenuItem trayToggle = new ToolStripMenuItem();
    /// <summary>
    /// Set only by the tray Exit item; without it, a user close is turned into hiding to the tray.
    /// </summary>
    bool reallyExit;
    /// <summary>
    /// Makes the tray balloon appear only on the first hide of a run.
    /// </summary>
    bool trayHintShown;

    public MainForm()
    {
        Text = "Privotro";
        ClientSize = new Size(660, 560);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9.75F);
        BackColor = CanvasColor;
        ForeColor = InkColor;
        // Icon extraction can throw, in which case the form keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        // The header is docked to the top at 76 pixels high, and both cards are placed at the same
        // point below it.
        BuildHeader();
        BuildLoginPanel();
        BuildVpnPanel();
        Controls.Add(loginPanel);
        Controls.Add(vpnPanel);
        BuildTray();

        // Both handlers go through SafeUi because runtime events may be raised off the UI thread;
        // on exit the status resets to idle and the button labels go back to Connect.
        runtime.Log += line => SafeUi(() =>
        {
            logs.AppendText(line + Environment.NewLine);
        });
        runtime.Exited += message => SafeUi(() =>
        {
            SetStatus(message, LinkState.Idle);
            SetConnectedUi(false);
        });
        FormClosing += OnFormClosing;
        // Minimizing hides the window entirely, leaving only the tray icon to bring it back.
        Resize += (_, _) => { if (WindowState == FormWindowState.Minimized) HideToTray(); };
        // Session restore runs once the window is first shown, as an awaited call, rather than in
        // the constructor.
        Shown += async (_, _) => await RestoreAsync();
    }

    void BuildHeader()
    {
        var bar = new Panel { Dock = DockStyle.Top, Height = 76, BackColor = Accent };
        var title = new Label
        {
            Text = "Privotro", Font = new Font("Segoe UI Semibold", 22F), ForeColor = Color.White,
            AutoSize = true, BackColor = Color.Transparent, Location = new Point(24, 12)
        };
        var sub = new Label
        {
            Text = "VPN-клиент для Windows", Font = new Font("Segoe UI", 9.75F),
            ForeColor = Color.FromArgb(226, 215, 243), AutoSize = true, BackColor = Color.Transparent,
            Location = new Point(26, 48)
        };
        bar.Controls.Add(title);
        bar.Controls.Add(sub);
        Controls.Add(bar);
    }

    void BuildLoginPanel()
    {
        // The login and VPN cards share the top-left corner 24,92; the login card is shorter, 322
        // pixels against 440.
        loginPanel.SetBounds(24, 92, 612, 322);
        loginPanel.BackColor = CardColor;
        loginPanel.Paint += PaintCard;

        var heading = new Label
        {
            Text = "Вход в аккаунт", Font = new Font("Segoe UI Semibold", 13F),
            ForeColor = InkColor, AutoSize = true, Location = new Point(24, 20)
        };
        var note = new Label
        {
            Text = "Откройте Telegram-бота, нажмите «Войти в приложение» и введите полученный код.",
            ForeColor = InkSoftColor, AutoSize = false, Width = 556, Height = 40,
            Location = new Point(24, 54)
        };
        telegram.Text = "Открыть Telegram-бота";
        telegram.SetBounds(24, 102, 260, 38);
        StyleSecondary(telegram);
        // UseShellExecute is needed so the link opens in the default handler instead of being
        // started as a program file.
        telegram.Click += (_, _) => Process.Start(new ProcessStartInfo("https://t.me/example_vpn_bot") { UseShellExecute = true });

        var codeLabel = new Label { Text = "Код из Telegram", ForeColor = InkSoftColor, AutoSize = true, Location = new Point(24, 158) };
        code.SetBounds(24, 182, 260, 34);
        code.Font = new Font("Consolas", 13F);
        // Codes are upper-cased as typed; LoginAsync also trims them before sending.
        code.CharacterCasing = CharacterCasing.Upper;
        code.BorderStyle = BorderStyle.FixedSingle;
        login.Text = "Войти";
        login.SetBounds(296, 182, 120, 34);
        StylePrimary(login);
        login.Click += async (_, _) => await LoginAsync();

        var altLabel = new Label
        {
            Text = "Другой способ входа", ForeColor = InkSoftColor, AutoSize = true, Location = new Point(24, 238)
        };
        google.Text = "Войти через Google";
        google.SetBounds(24, 262, 260, 38);
        StyleSecondary(google);
        // Stays disabled until LoadGoogleConfigAsync finds a client id.
        google.Enabled = false;
        google.Click += async (_, _) => await GoogleLoginAsync();

        loginPanel.Controls.AddRange(new Control[] { heading, note, telegram, codeLabel, code, login, altLabel, google });
    }

    void BuildVpnPanel()
    {
        vpnPanel.SetBounds(24, 92, 612, 440);
        // Hidden at start; ShowVpn and ShowLogin swap visibility between the two cards.
        vpnPanel.Visible = false;
        vpnPanel.BackColor = CardColor;
        vpnPanel.Paint += PaintCard;

        var heading = new Label
        {
            Text = "Подключение", Font = new Font("Segoe UI Semibold", 13F),
            ForeColor = InkColor, AutoSize = true, Location = new Point(24, 20)
        };
        var deviceLabel = new Label { Text = "VPN-устройство", ForeColor = InkSoftColor, AutoSize = true, Location = new Point(24, 56) };
        // DropDownList restricts the choice to the bound device items, so SelectedItem is either a
        // VpnDevice or null.
        devices.DropDownStyle = ComboBoxStyle.DropDownList;
        devices.FlatStyle = FlatStyle.Flat;
        devices.SetBounds(24, 80, 360, 32);
        refresh.Text = "Обновить";
        refresh.SetBounds(396, 79, 96, 34);
        StyleSecondary(refresh);
        refresh.Click += async (_, _) => await LoadDevicesAsync();
        addDevice.Text = "+ Устройство";
        addDevice.SetBounds(500, 79, 88, 34);
        StyleSecondary(addDevice);
        addDevice.Click += async (_, _) => await AddDeviceAsync();

        connect.Text = "Подключить";
        connect.SetBounds(24, 134, 200, 48);
        StylePrimary(connect);
        connect.Font = new Font("Segoe UI Semibold", 12F);
        connect.Click += async (_, _) => await ToggleVpnAsync();

        // SetStatus recolors this dot, while the label beside it carries the message.
        statusDot.Text = "●";
        statusDot.Font = new Font("Segoe UI", 12F);
        statusDot.ForeColor = InkSoftColor;
        statusDot.AutoSize = true;
        statusDot.Location = new Point(244, 148);
        status.Text = "Готово";
        status.Font = new Font("Segoe UI", 10.5F);
        status.ForeColor = InkColor;
        status.AutoSize = false;
        status.SetBounds(268, 148, 320, 24);

        var logLabel = new Label { Text = "Журнал подключения", ForeColor = InkSoftColor, AutoSize = true, Location = new Point(24, 198) };
        // Each runtime log line is appended here by the Log handler, followed by a newline.
        logs.Multiline = true;
        logs.ReadOnly = true;
        logs.ScrollBars = ScrollBars.Vertical;
        logs.BackColor = Color.FromArgb(28, 31, 38);
        logs.ForeColor = Color.Gainsboro;
        logs.BorderStyle = BorderStyle.None;
        logs.Font = new Font("Consolas", 8.75F);
        logs.SetBounds(24, 222, 564, 164);

        logout.Text = "Выйти из аккаунта";
        logout.AutoSize = true;
        logout.Location = new Point(24, 402);
        logout.LinkColor = InkSoftColor;
        logout.ActiveLinkColor = Accent;
        logout.LinkBehavior = LinkBehavior.HoverUnderline;
        // Logout stops the tunnel before ending the session. It then returns to the login card and
        // reloads the Google config, which decides whether the Google button is enabled again.
        logout.Click += async (_, _) =>
        {
            runtime.Stop();
            SetConnectedUi(false);
            await api.LogoutAsync();
            ShowLogin();
            await LoadGoogleConfigAsync();
        };

        vpnPanel.Controls.AddRange(new Control[] { heading, deviceLabel, devices, refresh, addDevice, connect, statusDot, status, logLabel, logs, logout });
    }

    void BuildTray()
    {
        // Falls back to the stock application icon when extraction from the executable fails.
        try { tray.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
        catch { tray.Icon = SystemIcons.Application; }
        tray.Text = "Privotro";
        tray.Visible = true;
        var menu = new ContextMenuStrip();
        var openItem = new ToolStripMenuItem("Открыть");
        openItem.Click += (_, _) => RestoreFromTray();
        trayToggle.Text = "Подключить";
        // Disabled until ShowVpn, and ShowLogin disables it again, so the tray cannot start a
        // connect from the login card.
        trayToggle.Enabled = false;
        trayToggle.Click += async (_, _) => await ToggleVpnAsync();
        var exitItem = new ToolStripMenuItem("Выход");
        // The flag is set before Close so that OnFormClosing lets the close through instead of
        // hiding.
        exitItem.Click += (_, _) => { reallyExit = true; Close(); };
        menu.Items.Add(openItem);
        menu.Items.Add(trayToggle);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(exitItem);
        tray.ContextMenuStrip = menu;
        tray.DoubleClick += (_, _) => RestoreFromTray();
    }

    void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        // Only a user close without the exit flag is cancelled; closes for any other reason go on
        // to cleanup.
        if (!reallyExit && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            HideToTray();
            return;
        }
        // On a real close, a pending Google sign-in is cancelled, the tunnel is stopped, and the
        // tray icon is hidden and then disposed.
        googleAuth.Cancel();
        runtime.Stop();
        tray.Visible = false;
        tray.Dispose();
    }

    void HideToTray()
    {
        // Hides first, then records the minimized state; RestoreFromTray reverses both.
        Hide();
        WindowState = FormWindowState.Minimized;
        if (!trayHintShown)
        {
            trayHintShown = true;
            tray.BalloonTipTitle = "Privotro";
            tray.BalloonTipText = "Приложение свёрнуто в трей и продолжает работать. Для выхода используйте меню значка.";
            // Balloon requested for 3000 ms.
            tray.ShowBalloonTip(3000);
        }
    }

    void RestoreFromTray()
    {
        // Show alone would leave a minimized window minimized, so the state is reset to Normal and
        // the window is brought to the front.
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    async Task RestoreAsync()
    {
        // With no session the login card shows and Google settings are fetched; with a session the
        // form goes straight to the VPN card and loads devices.
        if (!api.HasSession)
        {
            ShowLogin();
            await LoadGoogleConfigAsync();
            return;
        }

        ShowVpn();
        await LoadDevicesAsync();
    }

    async Task LoadGoogleConfigAsync()
    {
        try
        {
            // Any failure while fetching the config clears both values and disables Google login
            // without showing an error.
            var config = await api.GetGoogleDesktopConfigAsync();
            googleClientId = config.ClientId;
            googleClientSecret = config.ClientSecret;
            google.Enabled = !string.IsNullOrWhiteSpace(googleClientId);
        }
        catch
        {
            googleClientId = null;
            googleClientSecret = null;
            google.Enabled = false;
        }
    }

    async Task GoogleLoginAsync()
    {
        // The same button doubles as cancel: a click during a running sign-in only cancels it, and
        // the first call's finally block restores the label when that call ends.
        if (googleAuth.IsRunning)
        {
            googleAuth.Cancel();
            return;
        }
        if (string.IsNullOrWhiteSpace(googleClientId)) return;

        google.Text = "Отменить вход через Google";
        try
        {
            var idToken = await googleAuth.ObtainIdTokenAsync(googleClientId, googleClientSecret);
            // An empty token ends the attempt quietly, and the login card stays visible.
            if (string.IsNullOrEmpty(idToken)) return;
            await api.LoginWithGoogleAsync(idToken);
            ShowVpn();
            await LoadDevicesAsync();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Cancellation is swallowed by the catch above; for any other exception, only its
            // message is shown.
            MessageBox.Show(ex.Message, "Privotro", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            google.Text = "Войти через Google";
        }
    }

    async Task LoginAsync()
    {
        // Blank or whitespace-only codes are rejected before any request is made.
        if (string.IsNullOrWhiteSpace(code.Text))
        {
            MessageBox.Show("Введите код из Telegram.", "Privotro");
            return;
        }

        // The code box is cleared only after the server call returns without throwing, so a failed
        // attempt keeps the typed code for a retry.
        await BusyAsync(login, async () =>
        {
            await api.LoginAsync(code.Text.Trim());
            code.Clear();
            ShowVpn();
            await LoadDevicesAsync();
        });
    }

    async Task LoadDevicesAsync()
    {
        // When reached from login or add-device, this nested BusyAsync also disables the refresh
        // button. An exception here is reported by this inner call and not rethrown, so the outer
        // action still completes.
        await BusyAsync(refresh, async () =>
        {
            var items = await api.GetDevicesAsync();
            // Rebinding replaces both the items and the selection; DisplayMember shows each device
            // as its name followed by its status label.
            devices.DataSource = items;
            devices.DisplayMember = nameof(VpnDevice.DisplayName);
            // The hint is skipped while a tunnel runs, so a refresh does not overwrite the
            // Connected status.
            if (!runtime.IsRunning) SetStatus(items.Count == 0 ? "Добавьте VPN-устройство" : "Выберите устройство", LinkState.Idle);
        });
    }

    async Task AddDeviceAsync()
    {
        await BusyAsync(addDevice, async () =>
        {
            // The new device is labeled by OS bitness, for example "Windows x64", and the list is
            // then reloaded to show it.
            await api.AddDeviceAsync(Environment.Is64BitOperatingSystem ? "Windows x64" : "Windows x86");
            await LoadDevicesAsync();
        });
    }

    /// <summary>
    /// Acts as a toggle: a running tunnel is stopped with no server call. Otherwise a device must
    /// be selected and ready before a link is fetched. While a connect is still running (the
    /// button is disabled), a click from the tray is ignored.
    /// </summary>
    async Task ToggleVpnAsync()
    {
        if (!connect.Enabled) return;
        if (runtime.IsRunning)
        {
            runtime.Stop();
            SetConnectedUi(false);
            SetStatus("Отключено", LinkState.Idle);
            return;
        }

        if (devices.SelectedItem is not VpnDevice device)
        {
            MessageBox.Show("Выберите VPN-устройство.", "Privotro");
            return;
        }
        if (!device.IsReady)
        {
            MessageBox.Show($"Устройство ещё не готово: {device.StatusLabel}", "Privotro");
            return;
        }

        // Status passes through two Connecting messages. If either call throws, BusyAsync sets
        // Error and the labels never switch to Disconnect.
        await BusyAsync(connect, async () =>
        {
            SetStatus("Получение конфигурации…", LinkState.Connecting);
            var link = await api.GetVlessAsync(device.Id);
            SetStatus("Запуск VPN…", LinkState.Connecting);
            await runtime.StartAsync(link);
            SetConnectedUi(true);
            SetStatus("Подключено", LinkState.Connected);
        });
    }

    /// <summary>
    /// Any exception is shown and turned into an error status instead of escaping the async event
    /// handler; the finally block re-enables the button even after a failure.
    /// </summary>
    async Task BusyAsync(Button button, Func<Task> action)
    {
        button.Enabled = false;
        try { await action(); }
        catch (Exception ex)
        {
            SetStatus("Ошибка", LinkState.Error);
            MessageBox.Show(ex.Message, "Privotro", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { button.Enabled = true; }
    }

    void SetConnectedUi(bool connected)
    {
        // Keeps the window button and the tray item labelled the same.
        connect.Text = connected ? "Отключить" : "Подключить";
        trayToggle.Text = connected ? "Отключить" : "Подключить";
    }

    void SetStatus(string text, LinkState state)
    {
        status.Text = text;
        statusDot.ForeColor = state switch
        {
            LinkState.Connected => OkColor,
            LinkState.Connecting => WarnColor,
            LinkState.Error => ErrColor,
            _ => InkSoftColor
        };
        // The tray tooltip mirrors the status; an empty status, as set by ShowLogin, leaves just
        // the app name.
        tray.Text = string.IsNullOrEmpty(text) ? "Privotro" : $"Privotro — {text}";
    }

    static void StylePrimary(Button b)
    {
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderSize = 0;
        b.BackColor = Accent;
        b.ForeColor = Color.White;
        b.FlatAppearance.MouseOverBackColor = AccentHover;
        b.FlatAppearance.MouseDownBackColor = AccentPress;
        b.Font = new Font("Segoe UI Semibold", 10F);
        b.Cursor = Cursors.Hand;
        b.UseVisualStyleBackColor = false;
    }

    static void StyleSecondary(Button b)
    {
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderSize = 1;
        b.FlatAppearance.BorderColor = LineColor;
        b.BackColor = CardColor;
        b.ForeColor = Accent;
        b.FlatAppearance.MouseOverBackColor = Color.FromArgb(242, 239, 248);
        b.Font = new Font("Segoe UI", 9.75F);
        b.Cursor = Cursors.Hand;
        b.UseVisualStyleBackColor = false;
    }

    static void PaintCard(object? sender, PaintEventArgs e)
    {
        // The minus one keeps the right and bottom edges inside the panel; a 612-wide card draws
        // its border from x 0 to 611.
        var panel = (Panel)sender!;
        using var pen = new Pen(LineColor);
        e.Graphics.DrawRectangle(pen, 0, 0, panel.Width - 1, panel.Height - 1);
    }

    void ShowLogin()
    {
        loginPanel.Visible = true;
        vpnPanel.Visible = false;
        trayToggle.Enabled = false;
        SetConnectedUi(false);
        // Switching to login also resets the button labels and clears the status text.
        SetStatus(string.Empty, LinkState.Idle);
    }

    void ShowVpn()
    {
        loginPanel.Visible = false;
        vpnPanel.Visible = true;
        trayToggle.Enabled = true;
    }

    void SafeUi(Action action)
    {
        // Calls made after disposal are dropped. From another thread, the action is posted with
        // BeginInvoke without waiting for it to run.
        if (IsDisposed) return;
        if (InvokeRequired) BeginInvoke(action);
        else action();
    }

    /// <summary>
    /// Idle maps to the soft ink dot, the same color as the switch default.
    /// </summary>
    enum LinkState { Idle, Connecting, Connected, Error }
}
