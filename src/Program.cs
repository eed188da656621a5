/*
 * Runs a tray-resident Windows Forms program that finds peers on the local IPv4 network by UDP
 * broadcast and sends files or packed folders to them over TCP, using one port for both.
 * MainWindow starts the TCP listener, the UDP receive loop and a one-second timer in Start, once
 * the form has been shown. Background threads hand their results back through UI, which posts onto
 * the form's thread, so the peer directory and all controls are only touched there. Each incoming
 * connection runs Accept, which asks the user through a pending TaskCompletionSource and uses the
 * busy flag to allow one receive at a time, while SendPath is the matching sender side.
 * Program.Main keeps one instance per session with a named mutex; a later launch sets a named
 * event that the running window polls in order to restore itself.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

class MainWindow : Form
{
    /// <summary>
    /// Windows hands back the same message id for the same registered name in every process, so
    /// this value can be compared directly against incoming messages in WndProc.
    /// </summary>
    private static readonly int RestoreMessage =
        RegisterWindowMessage("LanTransfer.RestoreWindow.v1");
    /// <summary>
    /// Name of an auto-reset event in the session's Local namespace. A second launch sets it
    /// through RequestRestore, and the running window's restoreTimer picks it up.
    /// </summary>
    private const string RestoreSignal = @"Local\LanTransfer.RestoreWindow.v2";

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegisterWindowMessage(string name);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Opens the running instance's named event and sets it once. If the event does not exist yet,
    /// for example because the first instance is still starting, it retries up to 20 times at 100
    /// ms intervals (about two seconds) and then gives up silently. Other exceptions are not caught
    /// here.
    /// </summary>
    public static void RequestRestore(string signalName = RestoreSignal)
    {
        for (int attempt = 0; attempt < 20; attempt++)
        {
            try
            {
                using (var signal = EventWaitHandle.OpenExisting(signalName))
                {
                    signal.Set();
                }
                // A successful Set ends the retries. The using block closes only this process's
                // handle; the event itself stays alive in the process that created it.
                return;
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>
    /// A message whose id matches the registered restore message brings the window back and reopens
    /// any pending receive prompt. The message is still passed on to base handling afterwards.
    /// </summary>
    protected override void WndProc(ref Message message)
    {
        if (message.Msg == RestoreMessage)
        {
            RestoreWindow();
            ShowReceivePrompt();
        }
        base.WndProc(ref message);
    }

    /// <summary>
    /// Card grid of discovered peers. Its SelectionChanged event drives SelectPeer, and
    /// RefreshPeers feeds it new snapshots.
    /// </summary>
    private PeerCardGrid peers = new PeerCardGrid();
    private Label address = new Label();
    private TextBox log = new TextBox();
    private ModernProgress progress = new ModernProgress();
    private Button send = new ModernButton { Primary = true };
    private Button sendFolder = new ModernButton();
    private Label selfLabel = new Label();
    private Label countLabel = new Label();
    private Label receiveLabel = new Label();
    private Label recipientLabel = new Label();
    private Label transferLabel = new Label();
    private Label progressLabel = new Label();
    private Label statusLabel = new Label();
    /// <summary>
    /// Id of the peer chosen as the send target. RefreshPeers resets it to null when that peer is
    /// no longer in the directory snapshot.
    /// </summary>
    private string selectedPeerId;
    private TableLayoutPanel mainLayout;
    private bool logsVisible;
    private NotifyIcon tray;
    /// <summary>
    /// Only ExitApplication sets this. Without it, FormClosing turns a user close into hiding to
    /// the tray.
    /// </summary>
    private bool exitAllowed;
    /// <summary>
    /// True when the caller supplied a settings folder. Test mode skips the receive sound and only
    /// creates the restore event when a signal name is also passed in.
    /// </summary>
    private readonly bool testMode;
    private IncomingNotice incomingNotice;
    private readonly Icon appIcon = IconAssets.Load(0);
    private EventWaitHandle restoreSignal;
    private Timer restoreTimer;
    /// <summary>
    /// Answer to the current incoming request: true accepts it, false rejects it, and null means
    /// nothing is pending. Accept waits on its Task from a worker thread, and every dialog and
    /// shutdown path resolves it with TrySetResult, so the first answer given is the one that
    /// counts.
    /// </summary>
    private TaskCompletionSource<bool> pendingReceive;
    private Form receivePrompt;
    /// <summary>
    /// Details of the pending request. They are kept here so ShowReceivePrompt can rebuild the
    /// prompt whenever the window is restored from the tray.
    /// </summary>
    private string incomingSender;
    private string incomingName, incomingKind, incomingDestination;
    private long incomingSize;
    /// <summary>
    /// Every open transfer socket, incoming or outgoing. Code locks the set itself before touching
    /// it, so FormClosed can close them all and unblock their pending reads and writes.
    /// </summary>
    private readonly HashSet<TcpClient> connections = new HashSet<TcpClient>();
    /// <summary>
    /// Only touched on the UI thread. The UDP loop hands each announcement over through UI rather
    /// than updating it directly.
    /// </summary>
    private PeerDirectory directory = new PeerDirectory();
    private ListView networkList;
    private Label networkStatus;
    private Form networkWindow;
    private readonly string settingsPath;
    private readonly string receiveSettingsPath;
    private readonly string aliasFolder;
    /// <summary>
    /// One port number is used for the TCP listener, the UDP bind, outgoing broadcasts and outgoing
    /// connections, so both sides of a transfer must agree on it.
    /// </summary>
    private readonly int port;
    private string displayName;

    /// <summary>
    /// Builds the detail list for the network window. Its columns are IP, display name, system name
    /// and status, and FillList reselects rows by the first column's text.
    /// </summary>
    private static ListView MakeList()
    {
        ListView list = new ListView();
        list.Dock = DockStyle.Fill;
        list.View = View.Details;
        list.FullRowSelect = true;
        list.MultiSelect = false;
        list.HideSelection = false;
        list.Columns.Add("IP 地址", 150);
        list.Columns.Add("显示名称（可重命名）", 210);
        list.Columns.Add("系统名称", 170);
        list.Columns.Add("状态", 150);
        return list;
    }

    /// <summary>
    /// Creates a themed button. Buttons whose text starts with "保存" (save), or equals "接收"
    /// (receive), get the primary style.
    /// </summary>
    private static Button ActionButton(string text, EventHandler action)
    {
        ModernButton button = new ModernButton();
        button.Text = text;
        button.Primary = text.StartsWith("保存") || text == "接收";
        button.Click += action;
        return button;
    }

    /// <summary>
    /// Joins every local IPv4 address with a Chinese enumeration comma. The result is an empty
    /// string when no interface is up.
    /// </summary>
    private string LocalIPs()
    {
        return string.Join("、", LocalAddresses().Select(a => a.Address.ToString()));
    }

    private TcpListener listener;
    private UdpClient udp;
    private Timer timer = new Timer();
    /// <summary>
    /// id identifies this device in announcements and alias file names. folder is the default
    /// receive folder under Downloads; the constructor may replace it.
    /// </summary>
    private string id, folder =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "飞桥互传");
    /// <summary>
    /// busy is 0 or 1 and is switched with Interlocked, so only one incoming transfer runs at a
    /// time. ticks counts timer seconds between broadcasts and can start negative to add jitter.
    /// </summary>
    private int busy, ticks;
    /// <summary>
    /// closing is set by FormClosed and checked by the loops and by UI. listDirty forces
    /// RefreshPeers to rebuild even when the peer count is unchanged.
    /// </summary>
    private bool closing, listDirty = true;
    private Random random = new Random();

    /// <summary>
    /// Collects IPv4 unicast addresses from interfaces that are up and are not loopback. Both the
    /// displayed addresses and the per-subnet broadcast targets come from this list.
    /// </summary>
    private static UnicastIPAddressInformation[] LocalAddresses()
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
            .ToArray();
    }

    /// <summary>
    /// Resolves the settings paths, the receive folder and the device id, builds the tray icon and
    /// the layout, and wires the restore event. Networking waits until the form is first shown.
    /// Passing a settings folder puts the window in test mode.
    /// </summary>
    public MainWindow(string settingsFolder = null, int port = Protocol.Port, bool startHidden = false,
                      string restoreSignalName = null)
    {
        this.port = port;
        testMode = settingsFolder != null;
        settingsFolder = settingsFolder ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanTransfer");
        settingsPath = Path.Combine(settingsFolder, "device-name.txt");
        receiveSettingsPath = Path.Combine(settingsFolder, "receive-folder.txt");
        aliasFolder = Path.Combine(settingsFolder, "computer-aliases");
        // If this alternative Downloads subfolder already exists, it becomes the default. A saved
        // receive setting read just below still takes precedence over it.
        string legacyDefaultFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "局域网互传");
        if (Directory.Exists(legacyDefaultFolder))
        {
            folder = legacyDefaultFolder;
        }
        // A saved folder replaces the default only when its path is rooted. A missing, unreadable
        // or malformed settings file, or a relative path, leaves the default in place.
        try
        {
            string savedFolder = File.ReadAllText(receiveSettingsPath, Encoding.UTF8).Trim();
            if (Path.IsPathRooted(savedFolder))
            {
                folder = Path.GetFullPath(savedFolder);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (ArgumentException) { }
        catch (NotSupportedException) { }
        try
        {
            // If DeviceNames.DeviceId throws, a random id is used instead. It is not written
            // anywhere here, so the next start may present a different id to peers.
            id = DeviceNames.DeviceId(Path.Combine(settingsFolder, "device-id.txt"));
        }
        catch (Exception)
        {
            id = Guid.NewGuid().ToString("N");
        }
        displayName = DeviceNames.Load(settingsPath);
        Text = "飞桥互传 · v0.8.0";
        Icon = appIcon;
        Size = new Size(980, 860);
        MinimumSize = new Size(850, 780);
        Font = new Font("Microsoft YaHei UI", 10F);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = ModernTheme.Background;
        ForeColor = ModernTheme.Ink;

        // Every restore path calls RestoreWindow and then ShowReceivePrompt. The prompt call does
        // nothing when no request is pending, so showing the main window and viewing a request
        // share one action.
        ContextMenuStrip trayMenu = new ContextMenuStrip();
        trayMenu.Items.Add("显示主界面", null, (s, e) => { RestoreWindow(); ShowReceivePrompt(); });
        trayMenu.Items.Add("查看接收请求", null, (s, e) => { RestoreWindow(); ShowReceivePrompt(); });
        trayMenu.Items.Add(new ToolStripSeparator());
        trayMenu.Items.Add("退出", null, (s, e) => { ExitApplication(); });
        tray = new NotifyIcon();
        tray.Icon = Icon;
        tray.Text = "飞桥互传";
        tray.Visible = true;
        tray.ContextMenuStrip = trayMenu;
        tray.DoubleClick += (s, e) => { RestoreWindow(); ShowReceivePrompt(); };
        tray.BalloonTipClicked += (s, e) => { RestoreWindow(); ShowReceivePrompt(); };
        // Only a left click restores the window, so a right click is left free to open the context
        // menu.
        tray.MouseClick += (s, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                RestoreWindow();
                ShowReceivePrompt();
            }
        };
        // Closing by the user is cancelled and becomes hide-to-tray. Other close reasons, or a
        // close after ExitApplication, go through normally and trigger FormClosed.
        FormClosing += (s, e) =>
        {
            if (e.CloseReason == CloseReason.UserClosing && !exitAllowed)
            {
                e.Cancel = true;
                HideToTray();
            }
        };
        Resize += (s, e) => { if (WindowState == FormWindowState.Minimized) HideToTray(); };
        BuildModernLayout();
        // The restore event is created in normal runs, and in test runs only when a signal name is
        // supplied. This keeps parallel test windows from grabbing the real event name.
        if (!testMode || restoreSignalName != null)
        {
            restoreSignal = new EventWaitHandle(false, EventResetMode.AutoReset,
                                               restoreSignalName ?? RestoreSignal);
            restoreTimer = new Timer();
            restoreTimer.Interval = 150;
            restoreTimer.Tick += (s, e) =>
            {
                // WaitOne(0) polls without blocking the UI thread. Because the event is
                // auto-reset, each Set from another process yields exactly one restore.
                if (restoreSignal.WaitOne(0))
                {
                    RestoreWindow();
                    ShowReceivePrompt();
                }
            };
            restoreTimer.Start();
        }
        // Zero opacity and no taskbar entry keep the window invisible during its first Show.
        // HideToTray then hides it properly once Start has run.
        if (startHidden)
        {
            ShowInTaskbar = false;
            Opacity = 0;
        }
        // Start runs here rather than in the constructor, so the window handle already exists.
        // UI's BeginInvoke needs that handle, and it is also why the hide happens only after
        // startup.
        Shown += (s, e) =>
        {
            Start();
            if (startHidden)
            {
                HideToTray();
            }
        };
        // Runs once on real exit. It sets closing first so the background loops treat the errors
        // caused by the closes below as shutdown rather than faults.
        FormClosed += (s, e) =>
        {
            closing = true;
            timer.Stop();
            // Resolving a pending request as false releases Accept's wait, so that thread sends a
            // rejection and ends instead of blocking until its timeout.
            if (pendingReceive != null) pendingReceive.TrySetResult(false);
            if (receivePrompt != null) receivePrompt.Close();
            if (incomingNotice != null && !incomingNotice.IsDisposed) incomingNotice.Close();
            if (networkWindow != null) networkWindow.Close();
            // Stopping the listener and closing the UDP socket make the blocking AcceptTcpClient
            // and Receive calls throw. With closing set, those loops exit without logging.
            if (listener != null) listener.Stop();
            if (udp != null) udp.Close();
            // Closing every tracked socket interrupts transfers that are in progress in either
            // direction.
            lock (connections) foreach (TcpClient client in connections) client.Close();
            tray.Visible = false; tray.Dispose(); trayMenu.Dispose();
        };

    }

    /// <summary>
    /// Builds the main window as an eight-row, one-column table. Controls are added in row order
    /// and pinned to their row indexes at the end.
    /// </summary>
    private void BuildModernLayout()
    {
        mainLayout = new TableLayoutPanel();
        mainLayout.Dock = DockStyle.Fill;
        mainLayout.Padding = new Padding(28, 20, 28, 16);
        mainLayout.ColumnCount = 1;
        // Rows are: 0 header, 1 identity card, 2 discovery header, 3 peer grid (takes the
        // remaining height), 4 send bar, 5 transfer panel, 6 log (height 0 until toggled), 7
        // status bar.
        mainLayout.RowCount = 8;
        mainLayout.BackColor = ModernTheme.Background;
        mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        foreach (int height in new int[] { 82, 82, 48 })
        {
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        }
        mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        foreach (int height in new int[] { 84, 132, 0, 52 })
        {
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        }
        Controls.Add(mainLayout);

        TableLayoutPanel headerPanel = new TableLayoutPanel();
        headerPanel.Dock = DockStyle.Fill;
        headerPanel.ColumnCount = 2;
        headerPanel.RowCount = 1;
        headerPanel.BackColor = ModernTheme.Background;
        headerPanel.Margin = Padding.Empty;
        headerPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        headerPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        FlowLayoutPanel headerText = new FlowLayoutPanel();
        headerText.Dock = DockStyle.Fill;
        headerText.FlowDirection = FlowDirection.TopDown;
        headerText.WrapContents = false; headerText.Margin = Padding.Empty;
        Label eyebrow = ModernTheme.Label("同网相连，文件即达", 9, false);
        eyebrow.ForeColor = ModernTheme.Muted;
        headerText.Controls.Add(eyebrow);
        Label title = ModernTheme.Label("今天，要传给谁？", 21, true);
        title.Margin = new Padding(0, 4, 0, 0);
        headerText.Controls.Add(title);
        headerPanel.Controls.Add(headerText);
        // The using block disposes the settings dialog once the modal ShowDialog returns.
        Button settingsButton = ActionButton("设置", delegate
        {
            using (Form settings = CreateSettingsDialog()) settings.ShowDialog(this);
        });
        settingsButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        settingsButton.Margin = new Padding(0, 16, 0, 0);
        headerPanel.Controls.Add(settingsButton);
        mainLayout.Controls.Add(headerPanel);

        foreach (Label text in new Label[] { selfLabel, countLabel, receiveLabel, recipientLabel,
                                             transferLabel, progressLabel, statusLabel, address })
        {
            text.BackColor = Color.Transparent;
            text.ForeColor = ModernTheme.Ink;
            text.AutoEllipsis = true;
        }

        SurfacePanel identity = new SurfacePanel();
        identity.Dock = DockStyle.Fill;
        identity.Padding = new Padding(18, 12, 18, 12);
        identity.Margin = new Padding(0, 0, 0, 10);
        TableLayoutPanel identityLayout = new TableLayoutPanel();
        identityLayout.Dock = DockStyle.Fill;
        identityLayout.ColumnCount = 2;
        identityLayout.RowCount = 1;
        identityLayout.BackColor = Color.Transparent;
        identityLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        identityLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        selfLabel.Dock = DockStyle.Fill;
        selfLabel.Font = new Font(Font.FontFamily, 11);
        selfLabel.TextAlign = ContentAlignment.MiddleLeft;
        identityLayout.Controls.Add(selfLabel);
        Button identityButton = ActionButton("本机信息 / 修改名称", delegate { ShowIdentity(); });
        identityButton.Anchor = AnchorStyles.Right;
        identityLayout.Controls.Add(identityButton);
        identity.Controls.Add(identityLayout);
        mainLayout.Controls.Add(identity);
        // This runs after selfLabel is configured. It relies on displayName, which the constructor
        // loads before it calls this method.
        UpdateIdentity();

        TableLayoutPanel discoveryHeader = new TableLayoutPanel();
        discoveryHeader.Dock = DockStyle.Fill;
        discoveryHeader.ColumnCount = 3;
        discoveryHeader.RowCount = 1;
        discoveryHeader.BackColor = ModernTheme.Background;
        discoveryHeader.Margin = Padding.Empty;
        discoveryHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        discoveryHeader.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        discoveryHeader.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        countLabel.Dock = DockStyle.Fill;
        countLabel.TextAlign = ContentAlignment.MiddleLeft;
        countLabel.Font = new Font(Font.FontFamily, 10, FontStyle.Bold);
        discoveryHeader.Controls.Add(countLabel);
        discoveryHeader.Controls.Add(ActionButton("电脑列表", delegate { ShowNetwork(); }));
        // Refresh announces this machine straight away and forces a grid rebuild from the current
        // directory snapshot.
        discoveryHeader.Controls.Add(ActionButton("刷新", delegate { Broadcast(); listDirty = true; RefreshPeers(); }));
        mainLayout.Controls.Add(discoveryHeader);

        peers.SelectionChanged += SelectPeer;
        mainLayout.Controls.Add(peers);

        SurfacePanel destination = new SurfacePanel();
        destination.Dock = DockStyle.Fill;
        destination.Padding = new Padding(18, 10, 18, 10);
        destination.Margin = new Padding(0, 8, 0, 10);
        TableLayoutPanel sendBar = new TableLayoutPanel();
        sendBar.Dock = DockStyle.Fill;
        sendBar.ColumnCount = 3;
        sendBar.RowCount = 1;
        sendBar.BackColor = Color.Transparent;
        sendBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        sendBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        sendBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        TableLayoutPanel target = new TableLayoutPanel();
        target.Dock = DockStyle.Fill;
        target.RowCount = 2;
        target.ColumnCount = 1;
        target.BackColor = Color.Transparent;
        target.Margin = Padding.Empty;
        target.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
        target.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
        // These placeholder texts match the ones RefreshPeers restores when the selected peer
        // disappears.
        recipientLabel.Text = "请选择一台电脑";
        recipientLabel.Font = new Font(Font.FontFamily, 13, FontStyle.Bold);
        recipientLabel.Dock = DockStyle.Fill;
        target.Controls.Add(recipientLabel);
        address.Text = "IP 自动获取，仅供查看";
        address.Font = new Font(Font.FontFamily, 9);
        address.ForeColor = ModernTheme.Muted;
        address.Dock = DockStyle.Fill;
        target.Controls.Add(address);
        sendBar.Controls.Add(target);
        send.Text = "发送文件"; send.Click += Send;
        send.Anchor = AnchorStyles.None;
        send.Margin = new Padding(10, 0, 0, 0);
        sendBar.Controls.Add(send);
        sendFolder.Text = "发送文件夹"; sendFolder.Click += SendFolder;
        sendFolder.Anchor = AnchorStyles.None;
        sendFolder.Margin = new Padding(10, 0, 0, 0);
        sendBar.Controls.Add(sendFolder);
        destination.Controls.Add(sendBar);
        mainLayout.Controls.Add(destination);

        SurfacePanel transfer = new SurfacePanel();
        transfer.Dock = DockStyle.Fill;
        transfer.Padding = new Padding(18, 12, 18, 12);
        transfer.Margin = Padding.Empty;
        TableLayoutPanel transferLayout = new TableLayoutPanel();
        transferLayout.Dock = DockStyle.Fill;
        transferLayout.ColumnCount = 1;
        transferLayout.RowCount = 3;
        transferLayout.BackColor = Color.Transparent;
        transferLayout.Margin = Padding.Empty;
        transferLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        transferLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 12));
        transferLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        TableLayoutPanel transferTopLine = new TableLayoutPanel();
        transferTopLine.Dock = DockStyle.Fill;
        transferTopLine.ColumnCount = 2;
        transferTopLine.BackColor = Color.Transparent;
        transferTopLine.Margin = Padding.Empty;
        transferTopLine.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        transferTopLine.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80));
        transferLabel.Text = "等待传输";
        transferLabel.Dock = DockStyle.Fill;
        transferTopLine.Controls.Add(transferLabel);
        progressLabel.Text = "0%";
        progressLabel.Dock = DockStyle.Fill;
        progressLabel.TextAlign = ContentAlignment.TopRight;
        transferTopLine.Controls.Add(progressLabel);
        transferLayout.Controls.Add(transferTopLine);
        progress.Dock = DockStyle.Fill;
        progress.Margin = new Padding(0, 1, 0, 5);
        transferLayout.Controls.Add(progress);
        TableLayoutPanel folderBar = new TableLayoutPanel();
        folderBar.Dock = DockStyle.Fill;
        folderBar.ColumnCount = 3;
        folderBar.BackColor = Color.Transparent;
        folderBar.Margin = Padding.Empty;
        folderBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        folderBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        folderBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        // The label shows the folder at build time. SetReceiveFolder updates it whenever the
        // setting changes.
        receiveLabel.Text = "接收位置：" + folder;
        receiveLabel.Dock = DockStyle.Fill;
        receiveLabel.Font = new Font(Font.FontFamily, 9);
        receiveLabel.ForeColor = ModernTheme.Muted;
        receiveLabel.TextAlign = ContentAlignment.MiddleLeft;
        folderBar.Controls.Add(receiveLabel);
        folderBar.Controls.Add(ActionButton("打开接收目录", delegate
        {
            // The folder is created first so Explorer always has something to open, even before
            // the first file arrives. Any failure is shown in a message box.
            try { Directory.CreateDirectory(folder); System.Diagnostics.Process.Start("explorer.exe", folder); }
            catch (Exception exception) { MessageBox.Show(this, "无法打开接收位置：" + exception.Message); }
        }));
        folderBar.Controls.Add(ActionButton("更改接收位置", delegate { ChooseReceiveFolder(); }));
        transferLayout.Controls.Add(folderBar);
        transfer.Controls.Add(transferLayout);
        mainLayout.Controls.Add(transfer);

        log.Multiline = true; log.ReadOnly = true; log.ScrollBars = ScrollBars.Vertical;
        log.Dock = DockStyle.Fill; log.BorderStyle = BorderStyle.None;
        log.BackColor = ModernTheme.Surface; log.ForeColor = ModernTheme.Muted;
        log.Visible = false;
        mainLayout.Controls.Add(log);

        TableLayoutPanel statusBar = new TableLayoutPanel();
        statusBar.Dock = DockStyle.Fill;
        statusBar.ColumnCount = 2;
        statusBar.BackColor = ModernTheme.Background;
        statusBar.Margin = Padding.Empty;
        statusBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        statusBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        statusLabel.Text = "已就绪 · 关闭窗口后继续在托盘运行";
        statusLabel.Dock = DockStyle.Fill;
        statusLabel.ForeColor = ModernTheme.Muted;
        statusLabel.Font = new Font(Font.FontFamily, 9);
        statusLabel.TextAlign = ContentAlignment.MiddleLeft;
        statusBar.Controls.Add(statusLabel);
        // Toggles row 6 between 0 and 100 pixels and shows or hides the log box to match. The
        // index depends on the log being the seventh child added.
        statusBar.Controls.Add(ActionButton("传输日志", delegate
        {
            logsVisible = !logsVisible;
            mainLayout.RowStyles[6].Height = logsVisible ? 100 : 0;
            log.Visible = logsVisible;
        }));
        mainLayout.Controls.Add(statusBar);

        // Each of these single-row panels is given one 100 percent row, so its controls stretch to
        // the height that the outer table gives it.
        TableLayoutPanel[] sequentialRows =
        {
            headerPanel, identityLayout, discoveryHeader,
            sendBar, transferTopLine, folderBar, statusBar
        };
        foreach (TableLayoutPanel row in sequentialRows)
        {
            row.RowCount = 1;
            row.RowStyles.Clear();
            row.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        }
        // Pins each child to the row equal to its position in Controls, which is the order it was
        // added. For example, the log at index 6 lands in the row whose height the log toggle
        // changes.
        for (int rowIndex = 0; rowIndex < mainLayout.Controls.Count; rowIndex++)
        {
            mainLayout.SetCellPosition(mainLayout.Controls[rowIndex],
                                       new TableLayoutPanelCellPosition(0, rowIndex));
        }
    }

    /// <summary>
    /// Makes the peer the send target. HasSelectedComputer and SendPath later read the target's IP
    /// back from address.Text.
    /// </summary>
    private void SelectPeer(Peer peer)
    {
        selectedPeerId = peer.Id;
        address.Text = peer.IP;
        recipientLabel.Text = peer.Name;
        listDirty = true; RefreshPeers();
    }
    /// <summary>
    /// The receive prompt is hidden rather than closed, because closing it would reject the pending
    /// request. The network window has no such state, so it is simply closed.
    /// </summary>
    private void HideToTray()
    {
        if (receivePrompt != null) receivePrompt.Hide();
        if (networkWindow != null) networkWindow.Close();
        this.Hide();
        ShowInTaskbar = false;
    }

    /// <summary>
    /// Resetting Opacity to 1 undoes a hidden start. Setting Normal after Show brings the window
    /// back from the minimized state that also triggers hiding.
    /// </summary>
    private void RestoreWindow()
    {
        Opacity = 1;
        ShowInTaskbar = true;
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    private void ExitApplication()
    {
        exitAllowed = true;
        Close();
    }

    /// <summary>
    /// Runs on the UI thread, inside Accept's Invoke. It records the request, opens a fresh
    /// TaskCompletionSource and shows the notice. It returns that source's Task for Accept to wait
    /// on.
    /// </summary>
    private Task<bool> NotifyIncoming(string sender, string name, string kind, long size, string destination)
    {
        incomingSender = sender;
        incomingName = name; incomingKind = kind; incomingSize = size; incomingDestination = destination;
        pendingReceive = new TaskCompletionSource<bool>();
        // The balloon properties hold the title and text, and the same text is reused as the
        // content of the IncomingNotice window.
        tray.BalloonTipTitle = "收到" + (kind == "folder" ? "文件夹" : "文件");
        tray.BalloonTipText = sender + " 发来了一个" + (kind == "folder" ? "文件夹" : "文件") + "：" + name + "。点击查看并确认接收。";
        tray.BalloonTipIcon = ToolTipIcon.Info;
        // Any earlier notice is closed, so only the newest request has a visible notice.
        if (incomingNotice != null && !incomingNotice.IsDisposed) incomingNotice.Close();
        incomingNotice = new IncomingNotice(tray.BalloonTipText, delegate
        {
            RestoreWindow();
            ShowReceivePrompt();
        });
        incomingNotice.Icon = Icon;
        incomingNotice.Show();
        if (!testMode)
        {
            // Captures this request so the sound callback can check it is still current. The sound
            // plays on the thread pool, and the prompt opens afterwards only if the same request
            // is still pending and the window is visible and not minimized. Otherwise the user
            // opens it from the tray or the notice.
            TaskCompletionSource<bool> current = pendingReceive;
            Task.Run(delegate
            {
                try { FiveToneAudio.Play(); }
                catch (Exception exception) { Log("无法播放接收提示音：" + exception.Message); }
                UI(delegate
                {
                    if (ReferenceEquals(pendingReceive, current) && Visible &&
                        WindowState != FormWindowState.Minimized)
                    {
                        ShowReceivePrompt();
                    }
                });
            });
        }
        else if (Visible && WindowState != FormWindowState.Minimized)
        {
            ShowReceivePrompt();
        }
        return pendingReceive.Task;
    }

    /// <summary>
    /// Shows the accept or reject dialog for the pending request, or reactivates the one already
    /// open. It returns without doing anything when no request exists or when the request has
    /// already been answered.
    /// </summary>
    private void ShowReceivePrompt()
    {
        if (pendingReceive == null || pendingReceive.Task.IsCompleted) return;
        if (receivePrompt != null && !receivePrompt.IsDisposed)
        {
            receivePrompt.Show(this); receivePrompt.Activate(); return;
        }
        Form dialog = new Form();
        dialog.Text = "接收确认";
        dialog.Size = new Size(600, 330);
        dialog.Font = Font;
        dialog.StartPosition = FormStartPosition.CenterParent;
        dialog.MinimizeBox = false; dialog.MaximizeBox = false;
        TableLayoutPanel layout = new TableLayoutPanel();
        layout.Dock = DockStyle.Fill; layout.Padding = new Padding(20); layout.ColumnCount = 1; layout.RowCount = 2;
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
        // The prompt asks for an answer within two minutes. Accept actually waits 110 seconds, so
        // an answer given after that no longer has any effect.
        layout.Controls.Add(new Label { Dock = DockStyle.Fill, AutoEllipsis = true,
            Text = incomingSender + " 发来了一个" + (incomingKind == "folder" ? "文件夹" : "文件") + "\n\n"
                 + "名称：" + incomingName + "\n"
                 + "传输大小：" + incomingSize + " 字节\n"
                 + "存放位置：" + incomingDestination + "\n\n请在两分钟内确认。" });
        FlowLayoutPanel buttons = new FlowLayoutPanel();
        buttons.Dock = DockStyle.Fill;
        // TrySetResult means the first answer wins; the later dialog close then does nothing to
        // the outcome.
        Button accept = ActionButton("接收", delegate { pendingReceive.TrySetResult(true); dialog.Close(); });
        Button reject = ActionButton("拒绝", delegate { pendingReceive.TrySetResult(false); dialog.Close(); });
        buttons.Controls.Add(accept); buttons.Controls.Add(reject);
        layout.Controls.Add(buttons);
        dialog.Controls.Add(layout);
        dialog.AcceptButton = accept; dialog.CancelButton = reject;
        // Closing the dialog in any other way, including the title bar or Escape, counts as
        // rejection. Clearing receivePrompt makes the next call build a fresh dialog.
        dialog.FormClosed += delegate
        {
            if (pendingReceive != null) pendingReceive.TrySetResult(false);
            receivePrompt = null;
        };
        receivePrompt = dialog;
        ModernTheme.StyleDialog(dialog, Icon);
        dialog.Show(this);
    }

    /// <summary>
    /// Only acts when the given task belongs to the current request. Accept calls this twice, and
    /// the second call, or a call for an older request, leaves a newer request untouched.
    /// </summary>
    private void ClearReceiveRequest(Task<bool> request)
    {
        if (pendingReceive == null || !ReferenceEquals(pendingReceive.Task, request)) return;
        if (receivePrompt != null) receivePrompt.Close();
        if (incomingNotice != null && !incomingNotice.IsDisposed) incomingNotice.Close();
        incomingNotice = null;
        pendingReceive = null;
    }

    /// <summary>
    /// The auto-start setting is written only when the checkbox differs from the stored state. If
    /// writing fails, the dialog stays open and shows the error.
    /// </summary>
    private Form CreateSettingsDialog()
    {
        Form dialog = new Form();
        dialog.Text = "设置";
        dialog.Size = new Size(590, 260);
        dialog.StartPosition = FormStartPosition.CenterParent;
        dialog.Font = Font;
        dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
        dialog.MaximizeBox = false; dialog.MinimizeBox = false; dialog.Icon = Icon;

        TableLayoutPanel layout = new TableLayoutPanel();
        layout.Dock = DockStyle.Fill; layout.Padding = new Padding(20); layout.ColumnCount = 1; layout.RowCount = 3;
        int[] heights = new int[] { 45, 55, 60 };
        foreach (int height in heights) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));

        CheckBox startup = new CheckBox();
        startup.Text = "开机自动运行（启动后驻留托盘）";
        startup.AutoSize = true;
        startup.Name = "AutoStart";
        startup.Checked = StartupSetting.Enabled(@"Software\LanTransfer");
        layout.Controls.Add(startup);

        Label notice = new Label();
        notice.Text = "收到文件或文件夹请求时，会播放五声提示音。";
        notice.Dock = DockStyle.Fill;
        notice.ForeColor = ModernTheme.Muted;
        layout.Controls.Add(notice);

        FlowLayoutPanel buttons = new FlowLayoutPanel(); buttons.Dock = DockStyle.Fill;
        Button save = ActionButton("保存设置", delegate {
            try
            {
                if (startup.Checked != StartupSetting.Enabled(@"Software\LanTransfer"))
                {
                    StartupSetting.Set(startup.Checked, Application.ExecutablePath,
                                       @"Software\Microsoft\Windows\CurrentVersion\Run", @"Software\LanTransfer");
                }
                dialog.Close();
            }
            catch (Exception error)
            {
                MessageBox.Show(dialog, "设置保存失败：" + error.Message);
            }
        });
        buttons.Controls.Add(save);
        buttons.Controls.Add(ActionButton("取消", delegate { dialog.Close(); }));
        layout.Controls.Add(buttons);
        dialog.Controls.Add(layout);
        dialog.AcceptButton = save;
        ModernTheme.StyleDialog(dialog, Icon);
        return dialog;
    }

    /// <summary>
    /// Called again on every broadcast cycle, so address changes appear without a restart.
    /// </summary>
    private void UpdateIdentity()
    {
        selfLabel.Text = displayName + "   · 本机\n" + LocalIPs() + "   · 系统名称：" + Environment.MachineName;
    }

    /// <summary>
    /// On save, the name is validated first and written to the settings file, and only then does it
    /// replace displayName. The new name is broadcast at once. Any exception keeps the dialog open
    /// and displays its message.
    /// </summary>
    private Form CreateIdentityDialog()
    {
        Form dialog = new Form();
        dialog.Text = "本机信息"; dialog.Size = new Size(600, 340);
        dialog.StartPosition = FormStartPosition.CenterParent; dialog.Font = Font;
        dialog.FormBorderStyle = FormBorderStyle.FixedDialog; dialog.MaximizeBox = false; dialog.MinimizeBox = false;
        TableLayoutPanel layout = new TableLayoutPanel();
        layout.Dock = DockStyle.Fill; layout.Padding = new Padding(20); layout.ColumnCount = 1; layout.RowCount = 5;
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); int[] heights = new int[] { 38, 70, 32, 42, 50 };
        foreach (int height in heights) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        layout.Controls.Add(new Label { Text = "系统名称：" + Environment.MachineName, AutoSize = true });
        layout.Controls.Add(new Label { Text = "IPv4：" + LocalIPs() + "\n（由系统自动获取，仅供查看）", Dock = DockStyle.Fill, AutoEllipsis = true });
        layout.Controls.Add(new Label { Text = "自定义名称（1–40 字，其他电脑会看到这个名称）", AutoSize = true });
        TextBox name = new TextBox(); name.Text = displayName; name.Dock = DockStyle.Fill; name.MaxLength = 40;
        layout.Controls.Add(name);
        FlowLayoutPanel buttons = new FlowLayoutPanel();
        buttons.Dock = DockStyle.Fill;
        Button save = ActionButton("保存名称", delegate {
            try
            {
                string value = DeviceNames.Validate(name.Text);
                DeviceNames.Save(settingsPath, value);
                displayName = value;
                UpdateIdentity(); Broadcast(); listDirty = true; RefreshPeers();
                Log("本机名称已保存：" + displayName); dialog.Close();
            }
            catch (Exception error) { MessageBox.Show(dialog, error.Message, "保存失败"); }
        });
        buttons.Controls.Add(save);
        Button cancel = ActionButton("取消", delegate { dialog.Close(); });
        buttons.Controls.Add(cancel); dialog.AcceptButton = save; dialog.CancelButton = cancel;
        layout.Controls.Add(buttons); dialog.Controls.Add(layout); ModernTheme.StyleDialog(dialog, Icon); return dialog;
    }

    private void ShowIdentity()
    {
        using (Form dialog = CreateIdentityDialog()) dialog.ShowDialog(this);
    }

    /// <summary>
    /// Rejects empty or relative paths, creates the folder, and proves it is writable with a probe
    /// file. The setting is persisted and the field changed only after all of these steps succeed,
    /// so any failure leaves the previous folder in use. Transfers already running keep the
    /// destination that Accept captured.
    /// </summary>
    private void SetReceiveFolder(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || !Path.IsPathRooted(value))
        {
            throw new ArgumentException("请选择完整的文件夹路径。");
        }
        value = Path.GetFullPath(value);
        Directory.CreateDirectory(value);
        // The probe name is unique, and DeleteOnClose removes it when the stream closes. Writing
        // one byte checks actual write access, not just that the folder exists.
        string test = Path.Combine(value, ".lantransfer-write-test-" + Guid.NewGuid().ToString("N"));
        using (FileStream probe = new FileStream(test, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1,
                              FileOptions.DeleteOnClose))
        {
            probe.WriteByte(0);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(receiveSettingsPath));
        // Written without a byte order mark; the constructor trims the text when it reads it back.
        File.WriteAllText(receiveSettingsPath, value, new UTF8Encoding(false));
        folder = value;
        receiveLabel.Text = "接收位置：" + folder;
        Log("接收位置已保存，新接收文件将存放到：" + folder);
    }

    /// <summary>
    /// Opens a folder picker and applies the choice through SetReceiveFolder. If the folder cannot
    /// be used, a message box says so and the old folder stays in place.
    /// </summary>
    private void ChooseReceiveFolder()
    {
        using (FolderBrowserDialog dialog = new FolderBrowserDialog())
        {
            dialog.Description = "选择接收文件的存放位置（正在接收的文件仍存到原位置）";
            // Never pass a stale or nonexistent folder to the native dialog.
            dialog.SelectedPath = Directory.Exists(folder) ? folder : "";
            dialog.ShowNewFolderButton = true;
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                SetReceiveFolder(dialog.SelectedPath);
            }
            catch (Exception error)
            {
                MessageBox.Show(this, "无法使用该接收位置：" + error.Message + "\n原接收位置保持不变。",
                                "设置失败");
            }
        }
    }

    /// <summary>
    /// Only one network window exists at a time; a second request just activates the open one.
    /// RefreshPeers fills its list while networkList is non-null.
    /// </summary>
    private void ShowNetwork()
    {
        if (networkWindow != null && !networkWindow.IsDisposed) { networkWindow.Activate(); return; }
        networkWindow = new Form();
        networkWindow.Text = "局域网电脑"; networkWindow.Size = new Size(840, 540);
        networkWindow.MinimumSize = new Size(780, 480);
        networkWindow.StartPosition = FormStartPosition.CenterParent; networkWindow.Font = Font;
        TableLayoutPanel layout = new TableLayoutPanel();
        layout.Dock = DockStyle.Fill; layout.Padding = new Padding(18); layout.ColumnCount = 1; layout.RowCount = 4;
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 55));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
        layout.Controls.Add(new Label { Text = "仅显示运行飞桥互传软件的电脑，优先显示自定义名称。\n对方电脑需安装并打开本软件；普通打印机、路由器不会列入。", AutoSize = true });
        networkList = MakeList();
        layout.Controls.Add(networkList);
        FlowLayoutPanel buttons = new FlowLayoutPanel(); buttons.Dock = DockStyle.Fill;
        buttons.Controls.Add(ActionButton("刷新电脑列表", delegate {
            Broadcast();
            listDirty = true;
            RefreshPeers();
        }));
        buttons.Controls.Add(ActionButton("重命名", delegate { RenameSelectedComputer(); }));
        networkList.DoubleClick += delegate { RenameSelectedComputer(); };
        buttons.Controls.Add(ActionButton("选择电脑发送", delegate {
            // Only peer rows can be chosen. The self row's tag is a string, so choosing it shows
            // the hint instead.
            if (networkList.SelectedItems.Count > 0 && networkList.SelectedItems[0].Tag is Peer)
            {
                SelectPeer((Peer)networkList.SelectedItems[0].Tag);
                networkWindow.Close(); Activate();
            }
            else if (networkStatus != null) networkStatus.Text = "请选择“可传文件”的电脑。";
        }));
        layout.Controls.Add(buttons);
        networkStatus = new Label();
        networkStatus.Dock = DockStyle.Fill;
        networkStatus.Text = "自动发现持续运行。最多显示 100 台互传电脑（含本机）。";
        layout.Controls.Add(networkStatus);
        networkWindow.Controls.Add(layout);
        // Nulling these fields stops RefreshPeers and RenameSelectedComputer from touching
        // controls that have been disposed.
        networkWindow.FormClosed += delegate { networkList = null; networkStatus = null; };
        listDirty = true;
        RefreshPeers();
        ModernTheme.StyleDialog(networkWindow, Icon);
        networkWindow.Show(this);
    }

    /// <summary>
    /// Saves or removes a local alias for a peer. The id must be a 32-digit GUID in "N" form, so it
    /// can only be used as a plain file name inside aliasFolder. A blank name deletes the alias
    /// file, which brings back the peer's announced name.
    /// </summary>
    private void SetPeerAlias(string peerId, string name)
    {
        Guid parsed;
        if (!Guid.TryParseExact(peerId, "N", out parsed))
        {
            throw new ArgumentException("电脑标识无效。");
        }
        string path = Path.Combine(aliasFolder, peerId + ".txt");
        if (string.IsNullOrWhiteSpace(name))
        {
            if (File.Exists(path)) File.Delete(path);
        }
        else DeviceNames.Save(path, name);
        listDirty = true;
        RefreshPeers();
    }

    /// <summary>
    /// Returns a new Peer whose Name is the local alias when a valid alias file exists. An
    /// unreadable or invalid alias falls back to the announced name, and the directory's own entry
    /// is left unchanged.
    /// </summary>
    private Peer DisplayPeer(Peer peer)
    {
        string alias = peer.Name;
        try
        {
            string aliasPath = Path.Combine(aliasFolder, peer.Id + ".txt");
            if (File.Exists(aliasPath))
            {
                alias = DeviceNames.Validate(File.ReadAllText(aliasPath, Encoding.UTF8));
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (ArgumentException) { }
        return new Peer { Id = peer.Id, IP = peer.IP, Name = alias, SystemName = peer.SystemName, Seen = peer.Seen };
    }

    /// <summary>
    /// Renames the selected computer. The self row opens the identity dialog, because its name is
    /// the one other machines see rather than a local alias.
    /// </summary>
    private void RenameSelectedComputer()
    {
        if (networkList == null || networkList.SelectedItems.Count == 0)
        {
            if (networkStatus != null) networkStatus.Text = "请先选择一台电脑，再点击重命名。";
            return;
        }
        object selected = networkList.SelectedItems[0].Tag;
        if (selected is string && (string)selected == "self") { ShowIdentity(); return; }
        Peer peer = selected as Peer;
        if (peer == null) return;
        using (Form dialog = new Form())
        {
            dialog.Text = "重命名电脑"; dialog.Size = new Size(550, 255);
            dialog.StartPosition = FormStartPosition.CenterParent; dialog.Font = Font;
            dialog.FormBorderStyle = FormBorderStyle.FixedDialog; dialog.MaximizeBox = false; dialog.MinimizeBox = false;
            TableLayoutPanel layout = new TableLayoutPanel(); layout.Dock = DockStyle.Fill; layout.Padding = new Padding(20);
            layout.ColumnCount = 1; layout.RowCount = 3;
            foreach (int height in new int[] { 65, 45, 60 }) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            layout.Controls.Add(new Label { Text = "为这台电脑设置备注名称（1–40 字）。\n仅在本机显示；留空保存可恢复对方名称。", Dock = DockStyle.Fill });
            TextBox name = new TextBox(); name.Text = peer.Name; name.Dock = DockStyle.Fill; name.MaxLength = 40;
            layout.Controls.Add(name);
            FlowLayoutPanel buttons = new FlowLayoutPanel(); buttons.Dock = DockStyle.Fill;
            Button save = ActionButton("保存名称", delegate {
                try { SetPeerAlias(peer.Id, name.Text); dialog.Close(); }
                catch (Exception error) { MessageBox.Show(dialog, "名称保存失败：" + error.Message); }
            });
            buttons.Controls.Add(save); buttons.Controls.Add(ActionButton("取消", delegate { dialog.Close(); }));
            layout.Controls.Add(buttons); dialog.Controls.Add(layout); dialog.AcceptButton = save;
            ModernTheme.StyleDialog(dialog, Icon);
            dialog.ShowDialog(networkWindow);
        }
    }

    /// <summary>
    /// Posts the action to the UI thread without waiting. It is dropped during shutdown or before
    /// the handle exists; the catch covers a handle that is destroyed between the check and the
    /// call.
    /// </summary>
    private void UI(Action action)
    {
        if (closing || !IsHandleCreated) return;
        try { BeginInvoke(action); }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Each message goes to the log box with a time stamp, and also replaces the status and
    /// transfer labels.
    /// </summary>
    private void Log(string text)
    {
        UI(delegate
        {
            log.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + text + Environment.NewLine);
            statusLabel.Text = text;
            transferLabel.Text = text;
        });
    }

    /// <summary>
    /// Converts bytes to a percentage on the UI thread. For example, 50 of 200 bytes gives 25. A
    /// total of 0 gives 100, and Math.Min caps the value at 100 if more bytes are reported than
    /// expected.
    /// </summary>
    private void Progress(long bytes, long total)
    {
        UI(delegate
        {
            progress.Value = total == 0 ? 100 : (int)Math.Min(100d, bytes * 100d / total);
            progressLabel.Text = progress.Value + "%";
        });
    }

    /// <summary>
    /// Starts the TCP accept loop, the UDP receive loop and the refresh timer. If binding fails,
    /// for example because another copy holds the port, one startup-failure message is logged.
    /// </summary>
    private void Start()
    {
        try
        {
            listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            Task.Run(delegate {
                while (!closing)
                {
                    try
                    {
                        // Each client is handled on its own task, so a user deciding on one
                        // request does not block the accept loop. A rejection for a busy receiver
                        // is sent from Accept.
                        TcpClient client = listener.AcceptTcpClient();
                        Task.Run(() => Accept(client));
                    }
                    catch (Exception error) { if (!closing) Log(error.Message); break; }
                }
            });
            udp = new UdpClient();
            udp.ExclusiveAddressUse = false;
            // ReuseAddress is set before Bind so this socket can share the port with other sockets
            // that also allow reuse.
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, port));
            udp.EnableBroadcast = true;
            Task.Run(delegate {
                while (!closing)
                {
                    try
                    {
                        IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                        byte[] data = udp.Receive(ref remote);
                        // Datagrams over 512 bytes are dropped without parsing.
                        if (data.Length > 512) continue;
                        string message = Encoding.UTF8.GetString(data);
                        string ip = remote.Address.ToString();
                        UI(delegate {
                            // The directory ignores or updates the entry; a true result marks the
                            // list for a rebuild on the next refresh.
                            if (directory.Update(message, ip, id, DateTime.UtcNow))
                            {
                                listDirty = true;
                            }
                        });
                    }
                    catch (Exception error) { if (!closing) Log("发现服务：" + error.Message); break; }
                }
            });
            // Refreshes every second and broadcasts when ticks reaches 5. It is then reset to 0,
            // -1 or -2, so broadcasts repeat every 5 to 7 seconds. For example, starting from -2
            // it takes 7 ticks to reach 5 again.
            timer.Interval = 1000;
            timer.Tick += delegate {
                if (++ticks >= 5) { ticks = -random.Next(0,3); Broadcast(); UpdateIdentity(); }
                RefreshPeers();
            };
            timer.Start();
            Broadcast();
            RefreshPeers();
            // Lists this host's IPv4 addresses as resolved by DNS. Any exception here also falls
            // into the startup-failure catch.
            Log("已就绪。本机 IPv4：" + string.Join(", ", Array.FindAll(Dns.GetHostAddresses(Dns.GetHostName()), a => a.AddressFamily == AddressFamily.InterNetwork).Select(a => a.ToString())));
        }
        catch (Exception error) { Log("启动失败：" + error.Message + "。检查是否重复运行。可关闭后重试。"); }
    }

    /// <summary>
    /// Announces this device, with its id, display name and machine name separated by '|', to the
    /// limited broadcast address and to each local subnet's directed broadcast address. Before
    /// Start has run there is no socket, so it does nothing.
    /// </summary>
    private void Broadcast()
    {
        if (udp == null)
        {
            return;
        }
        try
        {
            byte[] message = Encoding.UTF8.GetBytes("LANFILE1|" + id + "|" + displayName + "|" + Environment.MachineName);
            HashSet<string> targets = new HashSet<string>();
            targets.Add("255.255.255.255");
            foreach (UnicastIPAddressInformation address in LocalAddresses())
            {
                if (address.IPv4Mask == null) continue;
                byte[] ip = address.Address.GetAddressBytes();
                byte[] mask = address.IPv4Mask.GetAddressBytes();
                byte[] broadcast = new byte[4];
                for (int i = 0; i < 4; i++) broadcast[i] = (byte)(ip[i] | (~mask[i] & 0xFF));
                targets.Add(new IPAddress(broadcast).ToString());
            }
            foreach (string target in targets)
            {
                // A failed send to one target is ignored, so the remaining targets still get the
                // announcement.
                try { udp.Send(message, message.Length, new IPEndPoint(IPAddress.Parse(target), port)); }
                catch (SocketException) { }
            }
        }
        catch (Exception error) { Log("广播失败，请检查网络连接：" + error.Message); }
    }

    /// <summary>
    /// Replaces the list contents inside BeginUpdate and EndUpdate and reselects the row whose
    /// first column matched the old selection. Because the first column is the IP, the selection
    /// follows an address rather than a device.
    /// </summary>
    private static void FillList(ListView list, IEnumerable<ListViewItem> items)
    {
        string selectedText = list.SelectedItems.Count > 0 ? list.SelectedItems[0].Text : null;
        list.BeginUpdate();
        try
        {
            list.Items.Clear();
            foreach (ListViewItem item in items)
            {
                list.Items.Add(item);
                if (item.Text == selectedText) item.Selected = true;
            }
        }
        finally
        {
            list.EndUpdate();
        }
    }

    /// <summary>
    /// Builds the view from a directory snapshot with aliases applied, sorted by name ignoring
    /// case. The grid, the selection labels, the count and the open network list are rebuilt only
    /// when listDirty is set or the number of peers changed.
    /// </summary>
    private void RefreshPeers()
    {
        Peer[] peerList = directory.Snapshot(DateTime.UtcNow)
            .Select(DisplayPeer).OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
        if (!listDirty && peers.PeerCount == peerList.Length)
        {
            return;
        }
        listDirty = false;
        peers.SetPeers(peerList, selectedPeerId);
        Peer selected = peerList.FirstOrDefault(p => p.Id == selectedPeerId);
        if (selected != null)
        {
            address.Text = selected.IP;
            recipientLabel.Text = selected.Name;
        }
        else { selectedPeerId = null; address.Text = "IP 自动获取，仅供查看"; recipientLabel.Text = "请选择一台电脑"; }
        // The count includes this machine. For example, three peers show as "4 / 100"; the 100 is
        // only text here.
        countLabel.Text = "附近的电脑   ·   " + (peerList.Length + 1) + " / 100 台在线（含本机）";
        if (networkList != null)
        {
            List<ListViewItem> rows = new List<ListViewItem>();
            // The self row always comes first and is tagged with the string "self", which the
            // rename and choose buttons check for.
            rows.Add(new ListViewItem(new string[] { LocalIPs(), displayName, Environment.MachineName, "本机" }) { Tag = "self" });
            rows.AddRange(peerList.Select(p => new ListViewItem(new string[] { p.IP, p.Name, p.SystemName, "可传文件" }) { Tag = p }));
            FillList(networkList, rows);
        }
    }

    /// <summary>
    /// Runs one incoming transfer on a worker thread. It reads a framed header, asks the user,
    /// replies with a boolean, receives the data and replies once more. Any error is logged and the
    /// socket is closed; the finally block removes the socket from the shared set.
    /// </summary>
    private void Accept(TcpClient client)
    {
        lock (connections)
        {
            // Checked under the same lock FormClosed uses, so a client accepted during shutdown is
            // closed here instead of escaping the close-all pass.
            if (closing) { client.Close(); return; }
            connections.Add(client);
        }
        try
        {
            using (client)
            {
                // With two-minute timeouts, a silent sender ends the receive with an exception
                // instead of holding the thread forever.
                client.ReceiveTimeout = 120000;
                client.SendTimeout = 120000;
                try
                {
                    using (NetworkStream stream = client.GetStream())
                    using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, true))
                    using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true))
                    {
                        Task<bool> decision = null;
                        // The header is a 32-bit length followed by that many UTF-8 bytes. Lengths
                        // outside 1 to 4096 are rejected, and a short read raises
                        // EndOfStreamException.
                        int length = reader.ReadInt32();
                        if (length < 1 || length > 4096) throw new InvalidDataException("请求头无效");
                        byte[] headerBytes = reader.ReadBytes(length);
                        if (headerBytes.Length != length) throw new EndOfStreamException();
                        string[] fields = Encoding.UTF8.GetString(headerBytes).Split('\n');
                        // Version 2 has six newline-separated fields: magic, name, size, checksum,
                        // sender and kind. Version 1 has only the first four and is treated as a
                        // file with no sender name.
                        bool v2 = fields.Length == 6 && fields[0] == "LANFILE2";
                        long size;
                        if (!(v2 || (fields.Length == 4 && fields[0] == "LANFILE1"))
                            || !long.TryParse(fields[2], out size))
                        {
                            throw new InvalidDataException("请求格式无效，请确认双方已更新软件。");
                        }
                        // Protocol.Validate receives the name and size and may throw to reject
                        // them before the user is asked anything.
                        Protocol.Validate(fields[1], size);
                        string kind = v2 ? fields[5] : "file";
                        if (kind != "file" && kind != "folder") throw new InvalidDataException("传输类型无效");
                        string sender = v2 ? DeviceNames.Validate(fields[4]) : null;
                        // The checksum must be exactly 64 uppercase hexadecimal characters.
                        if (!Regex.IsMatch(fields[3], "^[A-F0-9]{64}$")) throw new InvalidDataException("校验码无效");
                        // Only one receive runs at a time. A second sender gets an immediate
                        // false. Returning here skips the finally below, which is right because
                        // busy was not taken.
                        if (Interlocked.CompareExchange(ref busy, 1, 0) != 0) { writer.Write(false); writer.Flush(); return; }
                        try
                        {
                            string destination = null;
                            // Invoke runs synchronously on the UI thread, because folder,
                            // directory and NotifyIncoming all belong there. The destination is
                            // captured at this moment, so later folder changes do not affect this
                            // transfer.
                            Invoke((Action)delegate {
                                destination = folder;
                                var remote = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
                                // Version 1 headers carry no sender, so the name of the peer
                                // announcing from the same IP is used. If there is no such peer,
                                // the raw IP is shown.
                                if (sender == null)
                                {
                                    var p = directory.Snapshot(DateTime.UtcNow).FirstOrDefault(x => x.IP == remote);
                                    sender = p == null ? remote : p.Name;
                                }
                                decision = NotifyIncoming(sender, fields[1], kind, size, destination);
                            });
                            // Waits at most 110 seconds for the user. A timeout counts as
                            // rejection, and the reply reaches the sender before its own
                            // 120-second receive timeout runs out.
                            bool ok = decision.Wait(110000) && decision.Result;
                            UI(delegate { ClearReceiveRequest(decision); });
                            // The first reply boolean: true tells the sender to start streaming
                            // the data.
                            writer.Write(ok);
                            writer.Flush();
                            if (!ok) { Log("已拒绝：" + fields[1]); return; }
                            string path;
                            if (kind == "folder")
                            {
                                // A folder arrives as one archive in a uniquely named staging
                                // subfolder and is then unpacked into the destination under the
                                // sent name.
                                string stagingFolder = Path.Combine(destination, ".lan-receive-" + Guid.NewGuid().ToString("N"));
                                try
                                {
                                    string archive = Protocol.Receive(reader,
                                        stagingFolder, "payload.zip", size, fields[3], n => Progress(n, size));
                                    Log("文件夹传输完成，正在整理文件……");
                                    path = Protocol.UnpackFolder(archive, destination, fields[1]);
                                }
                                finally
                                {
                                    if (Directory.Exists(stagingFolder))
                                    {
                                        Directory.Delete(stagingFolder, true);
                                    }
                                }
                            }
                            else
                            {
                                path = Protocol.Receive(reader, destination, fields[1], size, fields[3],
                                    n => Progress(n, size));
                            }
                            // Forces the bar to 100 percent, in case the last progress callback
                            // reported less.
                            Progress(size, size);
                            // The second reply boolean, sent only after Protocol.Receive and any
                            // unpacking returned without throwing. The sender waits for it as its
                            // success signal.
                            writer.Write(true); writer.Flush(); Log("接收完成：" + path);
                        }
                        finally { Interlocked.Exchange(ref busy, 0); UI(delegate { ClearReceiveRequest(decision); }); }
                    }
                }
                catch (Exception error) { Log("接收失败：" + error.Message); }
            }
        }
        finally { lock (connections) { connections.Remove(client); } }
    }

    /// <summary>
    /// Releases the timers, the restore event and the tray icon. The shared icon is disposed only
    /// after base disposal, once the form itself no longer uses it.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (restoreTimer != null) restoreTimer.Dispose();
            if (restoreSignal != null) restoreSignal.Dispose();
            if (tray != null) tray.Dispose();
            if (timer != null) timer.Dispose();
        }
        base.Dispose(disposing);
        if (disposing) appIcon.Dispose();
    }

    /// <summary>
    /// Asks for a file only when a reachable target is selected, then awaits SendPath. async void
    /// lets it serve as a click handler; SendPath logs its own failures.
    /// </summary>
    private async void Send(object sender, EventArgs args)
    {
        using (OpenFileDialog dialog = new OpenFileDialog())
        {
            if (!HasSelectedComputer()) return;
            if (dialog.ShowDialog() == DialogResult.OK) await SendPath(dialog.FileName, false);
        }
    }

    /// <summary>
    /// Same flow as Send, but picks a folder and passes isFolder so SendPath packs it first.
    /// </summary>
    private async void SendFolder(object sender, EventArgs args)
    {
        if (!HasSelectedComputer()) return;
        using (FolderBrowserDialog dialog = new FolderBrowserDialog())
        {
            dialog.Description = "选择要发送的文件夹（包含子文件夹和空文件夹）";
            if (dialog.ShowDialog() == DialogResult.OK) await SendPath(dialog.SelectedPath, true);
        }
    }

    /// <summary>
    /// Checks that the IP shown in address.Text belongs to a peer in the current snapshot, which
    /// also rules out the placeholder text before SendPath parses it.
    /// </summary>
    private bool HasSelectedComputer()
    {
        if (!directory.Snapshot(DateTime.UtcNow).Any(peer => peer.IP == address.Text))
        {
            MessageBox.Show(this, "请在电脑列表中选择一台在线电脑。"); return false;
        }
        return true;
    }

    /// <summary>
    /// Sends one file or packed folder to the selected IP. Work runs on the thread pool while both
    /// send buttons stay disabled. The sender is the mirror of Accept: it writes a header, waits
    /// for approval, streams the bytes, then waits for the final verdict.
    /// </summary>
    private async Task SendPath(string source, bool isFolder)
    {
        string senderName = displayName;
        send.Enabled = false; sendFolder.Enabled = false;
        try
        {
            // The address is read and parsed on the UI thread, before any work moves off it.
            IPAddress ip = IPAddress.Parse(address.Text);
            await Task.Run(delegate {
                string temporary = null;
                try
                {
                    string selected = source;
                    // Trailing separators are trimmed so a folder path such as D:\Photos\ yields
                    // the name Photos rather than an empty string.
                    string name = Path.GetFileName(source.TrimEnd(Path.DirectorySeparatorChar));
                    if (isFolder)
                    {
                        Log("正在打包文件夹：" + name);
                        // The folder becomes one temporary archive. Its size and checksum are the
                        // ones sent, and the outer finally deletes it.
                        selected = temporary = Protocol.PackFolder(source);
                    }

                    FileInfo info = new FileInfo(selected);
                    Protocol.Validate(name, info.Length); Log("计算文件校验码……");
                    string hash = Protocol.Hash(selected);
                    using (TcpClient client = new TcpClient())
                    {
                        // The socket is registered so shutdown can close it. If shutdown has
                        // already begun, the method returns before connecting.
                        lock (connections)
                        {
                            if (closing) return;
                            connections.Add(client);
                        }
                        try
                        {
                            // Connecting is limited to 10 seconds. A refused connection surfaces
                            // as an AggregateException from Wait.
                            if (!client.ConnectAsync(ip, port).Wait(10000)) throw new IOException("连接超时，请检查 IP 和防火墙");
                            client.ReceiveTimeout = 120000;
                            client.SendTimeout = 120000;
                            using (NetworkStream stream = client.GetStream())
                            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true))
                            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, true))
                            {
                                // Always a version 2 header. The size is the on-disk length of the
                                // file or archive actually streamed.
                                byte[] headerBytes = Encoding.UTF8.GetBytes("LANFILE2\n" + name + "\n" + info.Length + "\n" + hash + "\n" + senderName + "\n" + (isFolder ? "folder" : "file"));
                                writer.Write(headerBytes.Length);
                                writer.Write(headerBytes);
                                writer.Flush();
                                Log("等待对方确认（最多两分钟）……");
                                // A false reply covers rejection, timeout on the receiver, and a
                                // receiver busy with another transfer.
                                if (!reader.ReadBoolean()) throw new IOException("对方拒绝、确认超时或正在传输");
                                using (FileStream input = File.OpenRead(selected))
                                {
                                    // Streams in 256 KiB chunks and reports progress after each
                                    // write.
                                    byte[] buffer = new byte[262144];
                                    long sent = 0;
                                    int read;
                                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                                    {
                                        stream.Write(buffer, 0, read); sent += read; Progress(sent, info.Length);
                                    }
                                }
                                stream.Flush();
                                // The final verdict can take up to ten minutes, since the receiver
                                // may still be finishing the file or unpacking a folder after the
                                // last byte arrives.
                                client.ReceiveTimeout = 600000;
                                if (!reader.ReadBoolean()) throw new IOException("对方校验失败");
                                Progress(info.Length, info.Length);
                                Log("发送完成：" + name);
                            }
                        }
                        finally { lock (connections) { connections.Remove(client); } }
                    }
                }
                finally
                {
                    if (temporary != null && File.Exists(temporary)) File.Delete(temporary);
                }
            });
        }
        catch (Exception error) { Log("发送失败：" + error.GetBaseException().Message); }
        finally
        {
            // The buttons are re-enabled after every attempt, unless the window is closing.
            if (!closing) { send.Enabled = true; sendFolder.Enabled = true; }
        }
    }
}

/// <summary>
/// Entry point. It handles the test and signal modes, keeps a single instance per session, and runs
/// the main window.
/// </summary>
static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // Sets a named restore event chosen by the caller and exits. No window or mutex is created
        // in this mode.
        if (args.Length == 2 && args[0] == "--signal-restore-test")
        {
            MainWindow.RequestRestore(args[1]);
            return 0;
        }
        // Test modes run the test routines and report success as exit code 0, or print the failure
        // and return 1.
        if (args.Length > 0 && (args[0] == "--test" || args[0] == "--restore-test"))
        {
            try
            {
                if (args[0] == "--restore-test") Tests.RestoreFromDesktop();
                else { Tests.Run(); Tests.Desktop(); }
                return 0;
            }
            catch (Exception error) { Console.WriteLine("FAIL: " + error); return 1; }
        }
        bool startup = args.Contains("--startup");
        bool first;
        // The mutex is held for the whole message loop. A second launch finds it taken, signals
        // the running window to restore and exits.
        using (Mutex instance = new Mutex(true, @"Local\LanTransfer.SingleInstance", out first))
        {
            if (!first)
            {
                MainWindow.RequestRestore();
                return 0;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                // LicenseGate.Ensure returning false ends the program quietly with code 0. An
                // InvalidOperationException from it is shown to the user and ends the program with
                // code 1.
                if (!LicenseGate.Ensure(startup)) return 0;
            }
            catch (InvalidOperationException error)
            {
                MessageBox.Show(error.Message, "飞桥互传", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
            // Runs with the default settings folder and port; the --startup flag makes the window
            // start hidden in the tray.
            Application.Run(new MainWindow(null, Protocol.Port, startup));
        }
        return 0;
    }
}
