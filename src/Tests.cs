/*
 * Runs end-to-end checks of the LAN transfer app. One check works without windows and covers name
 * storage, the peer directory and the receive protocol; two checks drive a real MainWindow inside
 * Application.Run. The window checks reach private fields and methods through reflection and run
 * their script from an async Shown handler. Any exception is stored in a local, and
 * ExitApplication is invoked in a finally so the message loop ends; the exception is rethrown only
 * after the window is disposed and the temporary settings folder is deleted. TransferToSelf sends
 * to the window's own loopback address, so one window is both sender and receiver.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

static class Tests {
    /// <summary>
    /// Checks that relaunching the program while a startup-mode window sits hidden in the tray
    /// brings that window back. The named signal passed to the window is how the second process
    /// reaches the first.
    /// </summary>
    public static void RestoreFromDesktop() {
        Application.EnableVisualStyles();
        // A GUID suffix gives each run its own settings folder, so leftovers from earlier runs or
        // a real install cannot affect the window's state.
        string settings = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "restore-test-" + Guid.NewGuid().ToString("N"));
        // Binding to port 0 lets the OS choose a free loopback port. The listener is stopped at
        // once so the window under test can take that port and stay apart from any running copy on
        // the default port.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int testPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Exception failure = null;
        // The "Local\" prefix puts the named kernel object in the current session's namespace. The
        // GUID keeps it from matching a real instance's signal.
        string signalName = "Local\\LanTransfer-Restore-Test-" + Guid.NewGuid().ToString("N");
        // The third argument is true, so the window starts in startup mode and is expected to hide
        // itself to the tray shortly after being shown.
        MainWindow window = new MainWindow(settings, testPort, true, signalName);
        try {
            // The script runs from Shown so the message loop is already pumping; that loop is what
            // lets the window hide and then react to the signal. Exceptions are caught here
            // because an async void handler would otherwise raise them on the UI loop instead of
            // in this method.
            window.Shown += async (s, e) => {
                try {
                    // Polls up to 40 × 50 ms = 2 s for the startup window to hide. If it is still
                    // visible, the loop simply ends and the later checks decide the outcome.
                    for (int i = 0; i < 40 && window.Visible; i++)
                        await Task.Delay(50);
                    // Starts this same executable in its signal-test mode with the signal name,
                    // acting as the second desktop launch.
                    ProcessStartInfo start = new ProcessStartInfo(Application.ExecutablePath,
                        "--signal-restore-test " + signalName);
                    start.UseShellExecute = false;
                    start.CreateNoWindow = true;
                    using (Process helper = Process.Start(start)) {
                        // Waits up to 60 × 50 ms = 3 s. A helper that is still running or exits
                        // with a nonzero code counts as a failed signal.
                        for (int i = 0; i < 60 && !helper.HasExited; i++)
                            await Task.Delay(50);
                        if (!helper.HasExited || helper.ExitCode != 0)
                            throw new Exception("Secondary desktop process did not signal primary");
                    }
                    // Restoring happens asynchronously on this window's loop, so visibility is
                    // polled for up to 2 s before it is judged.
                    for (int i = 0; i < 40 && !window.Visible; i++)
                        await Task.Delay(50);
                    // A restored window must be visible, back in the taskbar and fully opaque;
                    // Opacity is checked as well as Visible.
                    if (!window.Visible || !window.ShowInTaskbar || window.Opacity != 1)
                        throw new Exception("Desktop relaunch must restore a hidden startup window");
                    Console.WriteLine("PASS: desktop relaunch restores startup window");
                } catch (Exception ex) {
                    failure = ex;
                } finally {
                    // ExitApplication is private, so it is reached through reflection. Running it
                    // in finally ensures Application.Run below returns on both pass and failure.
                    window.GetType().GetMethod("ExitApplication", BindingFlags.Instance | BindingFlags.NonPublic)
                        .Invoke(window, null);
                }
            };
            // Blocks until ExitApplication ends the loop, after which the captured failure (if
            // any) is inspected.
            Application.Run(window);
        } finally {
            if (window != null) window.Dispose();
        }
        // The settings folder is removed before rethrowing, so a failing run still cleans up.
        Directory.Delete(settings, true);
        if (failure != null) throw failure;
    }

    /// <summary>
    /// Walks the control tree depth-first, yielding each control before its descendants; the parent
    /// itself is not yielded. It is lazy, so it reflects the tree as it is when enumerated.
    /// </summary>
    static IEnumerable<Control> AllControls(Control parent) {
        foreach (Control control in parent.Controls) {
            yield return control;
            foreach (Control child in AllControls(control)) yield return child;
        }
    }

    /// <summary>
    /// Sends source to the same window over TCP and drives the receive side through the tray notice
    /// and the confirmation prompt. accept picks whether the accept or refuse button is clicked.
    /// expected is where the received item should (or, when refused, should not) appear.
    /// </summary>
    static async Task TransferToSelf(MainWindow window, string source, bool isFolder, string expected, bool accept = true) {
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
        ((Label)typeof(MainWindow).GetField("address", flags).GetValue(window)).Text = "127.0.0.1";
        // The custom sender name is set here so the receiver-side notifications can be checked for
        // it below.
        typeof(MainWindow).GetField("displayName", flags).SetValue(window, "发送端自定义名称");
        // Hiding first means the incoming request arrives while the window is in the tray, which
        // is the path that must raise the tray balloon and the separate notice.
        typeof(MainWindow).GetMethod("HideToTray", flags).Invoke(window, null);
        // SendPath is started but not awaited yet, because it only completes after the receive
        // prompt below is answered.
        Task send = (Task)typeof(MainWindow).GetMethod("SendPath", flags).Invoke(window, new object[] { source, isFolder });
        FieldInfo pending = typeof(MainWindow).GetField("pendingReceive", flags);
        // Polls pendingReceive every 100 ms for up to 8 s; a non-null value means the request has
        // reached the receiving side.
        for (int waited = 0; waited < 80 && pending.GetValue(window) == null; waited++) await Task.Delay(100);
        if (pending.GetValue(window) == null) throw new Exception("Incoming transfer did not reach tray notification");
        NotifyIcon tray = (NotifyIcon)typeof(MainWindow).GetField("tray", flags).GetValue(window);
        // The window must still be hidden, and the balloon text must carry the sender name set
        // above.
        if (window.Visible || !tray.BalloonTipText.Contains("发送端自定义名称"))
            throw new Exception("Hidden incoming notification must contain sender name");
        IncomingNotice notice = (IncomingNotice)typeof(MainWindow).GetField("incomingNotice", flags).GetValue(window);
        // IncomingNotice is the app's own text notice. It is checked separately so the
        // notification does not depend on balloon tips being shown.
        if (notice == null || !notice.Visible || !notice.NoticeText.Contains("发送端自定义名称"))
            throw new Exception("Independent tray-area text notice must be visible even without Windows balloon");
        // Renders the notice into a PNG beside the executable as a visual preview. The same
        // pattern is repeated for other windows below.
        using (Bitmap noticeImage = new Bitmap(notice.Width, notice.Height)) {
            notice.DrawToBitmap(noticeImage, new Rectangle(0, 0, notice.Width, notice.Height));
            noticeImage.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "notice-preview.png"));
        }
        // Restores the window before opening the prompt, matching what a user does after clicking
        // the notice.
        typeof(MainWindow).GetMethod("RestoreWindow", flags).Invoke(window, null);
        typeof(MainWindow).GetMethod("ShowReceivePrompt", flags).Invoke(window, null);
        Form prompt = (Form)typeof(MainWindow).GetField("receivePrompt", flags).GetValue(window);
        using (Bitmap promptImage = new Bitmap(prompt.Width, prompt.Height)) {
            prompt.DrawToBitmap(promptImage, new Rectangle(0, 0, prompt.Width, prompt.Height));
            promptImage.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "incoming-preview.png"));
        }
        // Single throws if the matching button is missing or duplicated, so this also checks that
        // the prompt has exactly one button with that text.
        AllControls(prompt).OfType<Button>().Single(button => button.Text == (accept ? "接收" : "拒绝")).PerformClick();
        // WhenAny with a 10 s delay sets a time limit on the send without cancelling it.
        Task completed = await Task.WhenAny(send, Task.Delay(10000));
        if (completed != send) throw new Exception("TCP transfer failed to complete");
        // Awaiting the finished task again rethrows any exception from SendPath.
        await send;
        if (!accept) {
            // The log lines are written after the send task ends, so a short delay lets them
            // appear before the log is read.
            await Task.Delay(300);
            string log = ((TextBox)typeof(MainWindow).GetField("log", flags).GetValue(window)).Text;
            // A refusal must be reported on both sides: as a send failure and as a refusal naming
            // the file. Nothing may be written at expected.
            if (!log.Contains("发送失败：对方拒绝") || !log.Contains("已拒绝：" + Path.GetFileName(source)) || File.Exists(expected))
                throw new Exception("Refused transfer must fail on the sender and save nothing: " + log);
            return;
        }
        // Both files and folders are checked for existence; only files are compared byte for byte
        // here, and callers check folder contents themselves.
        if (isFolder ? !Directory.Exists(expected) : !File.Exists(expected))
            throw new Exception("Transferred file/folder missing");
        if (!isFolder && !File.ReadAllBytes(source).SequenceEqual(File.ReadAllBytes(expected)))
            throw new Exception("TCP file contents differ");
        // A brief pause lets the UI finish its post-transfer updates before the next step.
        await Task.Delay(100);
    }

    /// <summary>
    /// Drives one MainWindow through tray behaviour, settings, receive folder persistence, UDP
    /// discovery, renaming, real TCP transfers and layout checks. Several extra windows share its
    /// settings folder to test what survives a restart.
    /// </summary>
    public static void Desktop() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Exception failure = null;
        string settings = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "lan-ui-test-" + Guid.NewGuid());
        Directory.CreateDirectory(settings);
        // These files are legacy icon preferences. The icon checks below require the window to
        // keep the icon from IconAssets.Load(0) even though a different choice is recorded here.
        File.WriteAllText(Path.Combine(settings, "icon-choice.txt"), "2");
        File.WriteAllText(Path.Combine(settings, "icons-v7.ready"), "green-computers");
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int testPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The fourth argument is null, so this window gets no restore signal.
        MainWindow window = new MainWindow(settings, testPort, false, null);
        try { window.Shown += async (s, e) => {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            try {
                // Yielding lets the Shown event finish before Close is called on the window.
                await Task.Yield();
                // Close must only hide the window: it must not be disposed or visible, and the
                // tray icon must be showing.
                window.Close();
                FieldInfo trayField = typeof(MainWindow).GetField("tray", flags);
                if (window.IsDisposed || window.Visible
                    || !((NotifyIcon)trayField.GetValue(window)).Visible)
                    throw new Exception("Close button must hide to tray without terminating");
                NotifyIcon tray = (NotifyIcon)trayField.GetValue(window);
                // The tray context menu must offer an exit item with this text.
                if (!tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Any(
                    item => item.Text == "退出")) throw new Exception("Tray exit menu missing");
                typeof(MainWindow).GetMethod("RestoreWindow", flags).Invoke(window, null);
                if (AllControls(window).OfType<Button>().Any(b => b.Text == "安装 / 卸载")) {
                    throw new Exception("Legacy in-app installer button must be removed");
                }
                // Compares a single pixel at (32, 8) of the title icon with the brand icon as a
                // quick test that they match.
                using (Bitmap titleBitmap = window.Icon.ToBitmap())
                using (Icon icon = IconAssets.Load(0))
                using (Bitmap iconBitmap = icon.ToBitmap()) {
                    if (titleBitmap.GetPixel(32, 8) != iconBitmap.GetPixel(32, 8))
                        throw new Exception("Window title icon differs from the selected brand icon");
                }
                // The type name of the peers field is checked, so any peer view type other than
                // PeerCardGrid fails.
                if (typeof(MainWindow).GetField("peers", flags)
                    .GetValue(window).GetType().Name != "PeerCardGrid")
                    throw new Exception("Modern design must show actual selectable computer cards");
                // The settings dialog is built through its factory method and disposed by the
                // using block after inspection.
                using (Form settingsForm = (Form)typeof(MainWindow).GetMethod("CreateSettingsDialog", flags).Invoke(window, null))
                {
                // The settings dialog may contain no radio buttons and no text about shortcut
                // icons.
                if (AllControls(settingsForm).OfType<RadioButton>().Any()
                    || AllControls(settingsForm).Any(control => control.Text.Contains("快捷方式图标")))
                    throw new Exception("Icon selection must be removed from settings");
                // The AutoStart checkbox is found by control Name, not text. The button with this
                // text must not exist.
                if (!AllControls(settingsForm).OfType<CheckBox>().Any(control => control.Name == "AutoStart")
                    || AllControls(settingsForm).OfType<Button>().Any(button => button.Text == "测试提示音"))
                    throw new Exception("Startup must remain available and manual sound-test button must be removed");
                // Showing the form lays out its controls, so the drawn preview and the Bottom
                // values checked next match the real layout.
                settingsForm.Show();
                using (Bitmap preview = new Bitmap(settingsForm.Width, settingsForm.Height))
                { settingsForm.DrawToBitmap(preview, new Rectangle(0,0,settingsForm.Width,settingsForm.Height)); preview.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings-preview.png")); }
                // Each button must end within its parent's client height, otherwise it is treated
                // as clipped.
                foreach (Button actionButton in AllControls(settingsForm).OfType<Button>())
                    if (actionButton.Bottom > actionButton.Parent.ClientSize.Height)
                        throw new Exception("Settings button clipped");
                AllControls(settingsForm).OfType<Button>().Single(button => button.Text == "保存设置").PerformClick();
                // This window reads the same settings folder after the save, standing in for a
                // restart, and its icon must still be the brand icon.
                using (MainWindow legacyIconWindow = new MainWindow(settings, Protocol.Port, false, null))
                using (Bitmap titleBitmap = legacyIconWindow.Icon.ToBitmap())
                using (Icon icon = IconAssets.Load(0))
                using (Bitmap iconBitmap = icon.ToBitmap()) {
                    if (titleBitmap.GetPixel(32, 8) != iconBitmap.GetPixel(32, 8))
                        throw new Exception("Legacy icon preferences must not change the fixed brand icon after restart");
                } }
                // A second free port keeps the startup window apart from the main window under
                // test.
                TcpListener startupListener = new TcpListener(IPAddress.Loopback, 0);
                startupListener.Start();
                int startupPort = ((IPEndPoint)startupListener.LocalEndpoint).Port;
                startupListener.Stop();
                // Startup mode (third argument true) must send the window straight to the tray.
                // Visible and ShowInTaskbar are polled for up to 2 s after Show.
                using (MainWindow startup = new MainWindow(settings, startupPort, true, null)) {
                    startup.Show();
                    for (int waited = 0; waited < 40 && (startup.Visible || startup.ShowInTaskbar);
                        waited++) await Task.Delay(50);
                    if (startup.Visible || startup.ShowInTaskbar)
                        throw new Exception("Startup launch must go directly to tray");
                    // ExitApplication shuts this window down before using disposes it.
                    startup.GetType().GetMethod("ExitApplication", flags).Invoke(startup, null);
                }

                // The address field must be a Label, so the peer IP can be read but not typed
                // into.
                if (!(typeof(MainWindow).GetField("address", flags).GetValue(window) is Label))
                    throw new Exception("Peer IP must be display-only label");
                if (!AllControls(window).OfType<Button>().Any(
                        button => button.Text == "更改接收位置"))
                    throw new Exception("Receive folder chooser missing");
                // A null result from reflection means the method does not exist, which fails the
                // test instead of throwing later.
                MethodInfo setFolder = typeof(MainWindow).GetMethod("SetReceiveFolder", flags);
                if (setFolder == null) throw new Exception("Receive folder persistence missing");
                string selected = Path.Combine(settings, "received files");
                setFolder.Invoke(window, new object[] { selected });
                bool rejected = false;
                // Reflection wraps exceptions in TargetInvocationException, so the inner exception
                // is what must be ArgumentException for a relative path.
                try { setFolder.Invoke(window, new object[] { "relative-path" }); }
                catch (TargetInvocationException invocation) {
                    rejected = invocation.InnerException is ArgumentException;
                }
                // After the rejected call, the folder field must still hold the earlier valid
                // path.
                if (!rejected || (string)typeof(MainWindow).GetField("folder", flags)
                    .GetValue(window) != selected)
                    throw new Exception("Invalid receive folder must preserve previous setting");
                // A fresh window over the same settings must load the saved receive folder.
                using (MainWindow restored = new MainWindow(settings, Protocol.Port, false, null))
                    if ((string)typeof(MainWindow).GetField("folder", flags).GetValue(restored) != selected)
                        throw new Exception("Receive folder not restored after restart");
                byte[] payload = Encoding.UTF8.GetBytes("chosen folder test");
                string source = Path.Combine(settings, "source.txt");
                File.WriteAllBytes(source, payload);
                // Feeds Protocol.Receive from a memory stream holding just the file bytes. The
                // received file must land in the chosen folder and hash the same as the source.
                using (BinaryReader reader = new BinaryReader(new MemoryStream(payload)))
                {
                    string saved = Protocol.Receive(reader, selected, "received.txt",
                        payload.Length, Protocol.Hash(source), n => { });
                    if (Path.GetDirectoryName(saved) != selected
                        || Protocol.Hash(saved) != Protocol.Hash(source))
                        throw new Exception("File not saved to selected folder");
                }
                // These datagrams lack the discovery prefix and must be ignored; the peer count
                // below would exceed 99 otherwise.
                using (UdpClient sender = new UdpClient())
                { foreach (string legacy in new[] {
                      "router.ctc", "PRINTER|192.168.2.104|Office printer", "SNMP|device" })
                  { byte[] data = Encoding.UTF8.GetBytes(legacy);
                    sender.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, testPort)); }
                // Beacons follow the format prefix|id|name|system name. The id is i as 32
                // lowercase hex digits, so i = 99 gives thirty zeros followed by "63". The 3 ms
                // pause spaces out the sends.
                for (int i = 1; i <= 99; i++) {
                    byte[] data = Encoding.UTF8.GetBytes("LANFILE1|" + i.ToString("x32")
                        + "|测试电脑" + i + "|PC" + i);
                    sender.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, testPort));
                    await Task.Delay(3);
                } }
                // Waits 1.6 s for the window to receive the datagrams and rebuild the cards.
                await Task.Delay(1600);
                PeerCardGrid cards = (PeerCardGrid)typeof(MainWindow).GetField("peers", flags).GetValue(window);
                // Cards show remote peers only, so exactly 99 are expected. The log text is added
                // to the message to help diagnose a failure.
                if (cards.PeerCount != 99)
                    throw new Exception("UDP discovery expected 99 remote peers, got " + cards.PeerCount + "; "
                        + ((TextBox)typeof(MainWindow).GetField("log", flags).GetValue(window)).Text);
                PeerCard selectedCard = cards.Controls.OfType<PeerCard>().First();
                // Clicking a card must set the recipient label to that peer's name.
                selectedCard.PerformClick();
                if (((Label)typeof(MainWindow).GetField("recipientLabel", flags).GetValue(window)).Text
                    != selectedCard.Peer.Name)
                    throw new Exception("Clicking a computer card must select its recipient");
                typeof(MainWindow).GetMethod("ShowNetwork", flags).Invoke(window, null);
                Form network = (Form)typeof(MainWindow).GetField("networkWindow", flags).GetValue(window);
                ListView networkList = (ListView)typeof(MainWindow).GetField("networkList", flags).GetValue(window);
                if (AllControls(network).OfType<Button>()
                    .Any(button => button.Text == "探测其他网络设备"))
                    throw new Exception("Generic network device probe must be removed");
                // Column 3 holds the status; every row must show one of these two values, so no
                // non-computer devices appear.
                if (networkList.Items.Cast<ListViewItem>().Any(item =>
                    item.SubItems[3].Text != "本机" && item.SubItems[3].Text != "可传文件"))
                    throw new Exception("Non-computer device shown");
                MethodInfo identity = typeof(MainWindow).GetMethod("CreateIdentityDialog", flags);
                if (identity == null) throw new Exception("Identity dialog must support display-only IP checks");
                using (Form dialog = (Form)identity.Invoke(window, null))
                {
                    // No TextBox may start with the IPv4 label, so the local address is not shown
                    // in an editable box.
                    if (AllControls(dialog).OfType<TextBox>().Any(
                        box => box.Text.StartsWith("IPv4：")))
                        throw new Exception("Local IP should not look editable");
                    dialog.Show();
                    using (Bitmap dialogImage = new Bitmap(dialog.Width, dialog.Height))
                    { dialog.DrawToBitmap(dialogImage, new Rectangle(0,0,dialog.Width,dialog.Height));
                      dialogImage.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "identity-preview.png")); }
                    dialog.Close();
                }
                // The network list holds the 99 remote peers plus one row for this computer.
                if (networkList.Items.Count != 100)
                    throw new Exception("Network window must show 100 computers including self");
                if (!networkList.Items.Cast<ListViewItem>().Any(item =>
                    item.SubItems[1].Text == "测试电脑99")) throw new Exception("Custom name missing from UI");
                if (!AllControls(network).OfType<Button>().Any(button => button.Text == "重命名"))
                    throw new Exception("Computer rename action missing");
                ListViewItem aliasItem = networkList.Items.Cast<ListViewItem>()
                    .Single(item => item.SubItems[1].Text == "测试电脑99");
                // Each list row's Tag holds its Peer, which supplies the Id used for aliasing.
                Peer aliasPeer = (Peer)aliasItem.Tag;
                MethodInfo alias = typeof(MainWindow).GetMethod("SetPeerAlias", flags);
                // SetPeerAlias is keyed by peer Id. The renamed row must show the alias in column
                // 1 and keep the advertised system name in column 2.
                alias.Invoke(window, new object[] { aliasPeer.Id, "设计部电脑" });
                if (!networkList.Items.Cast<ListViewItem>().Any(item =>
                    item.SubItems[1].Text == "设计部电脑"
                    && item.SubItems[2].Text == aliasPeer.SystemName))
                    throw new Exception("Rename must update display name and preserve system name");
                using (MainWindow restored = new MainWindow(settings, Protocol.Port, false, null))
                {
                    // DisplayPeer in a fresh window applies stored aliases, showing that the alias
                    // is saved in the settings folder.
                    Peer stored = (Peer)typeof(MainWindow).GetMethod("DisplayPeer", flags)
                        .Invoke(restored, new object[] { aliasPeer });
                    if (stored.Name != "设计部电脑") throw new Exception("Computer alias must survive restart");
                }
                // An empty alias clears the local name, so the row must show the name in the
                // peer's own beacon again.
                alias.Invoke(window, new object[] { aliasPeer.Id, "" });
                if (!networkList.Items.Cast<ListViewItem>().Any(item =>
                    item.SubItems[1].Text == aliasPeer.Name))
                    throw new Exception("Clearing alias must restore remote computer's advertised name");
                Console.WriteLine("PASS: computer rename, system name preservation, persistent local aliases and restore original name");
                using (UdpClient renameSender = new UdpClient())
                {
                    // Re-announces id 99 with a new name. With the alias cleared, the card must
                    // change to the name the peer now advertises.
                    byte[] data = Encoding.UTF8.GetBytes("LANFILE1|" + 99.ToString("x32") + "|测试电脑99已改名|PC99");
                    renameSender.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, testPort));
                }
                // Gives discovery 1.2 s to process the beacon and refresh the cards.
                await Task.Delay(1200);
                if (!cards.Controls.OfType<PeerCard>().Any(card => card.Peer.Name == "测试电脑99已改名"))
                    throw new Exception("Rename did not update UI");
                if (!AllControls(window).OfType<Button>().Any(b => b.Text == "发送文件夹"))
                    throw new Exception("Send folder button missing");
                // The file transfer must land in the receive folder chosen earlier.
                await TransferToSelf(window, source, false, Path.Combine(selected, "source.txt"));
                string folder = Path.Combine(settings, "发送文件夹");
                // An empty subfolder is included so the folder transfer must recreate directories
                // that contain no files.
                Directory.CreateDirectory(Path.Combine(folder, "空子目录"));
                File.WriteAllText(Path.Combine(folder, "内容.txt"), "TCP folder contents");
                await TransferToSelf(window, folder, true, Path.Combine(selected, "发送文件夹"));
                if (File.ReadAllText(Path.Combine(selected, "发送文件夹", "内容.txt"))
                        != "TCP folder contents" || !Directory.Exists(Path.Combine(selected, "发送文件夹", "空子目录")))
                    throw new Exception("TCP folder contents differ");
                File.WriteAllText(Path.Combine(settings, "refused.txt"), "refused");
                // Last argument false: the receiver refuses, and nothing may be saved.
                await TransferToSelf(window, Path.Combine(settings, "refused.txt"), false, Path.Combine(selected, "refused.txt"), false);
                Button logButton = AllControls(window).OfType<Button>().Single(b => b.Text == "传输日志");
                TextBox logBox = (TextBox)typeof(MainWindow).GetField("log", flags).GetValue(window);
                TableLayoutPanel layout = (TableLayoutPanel)typeof(MainWindow).GetField("mainLayout", flags).GetValue(window);
                // Splitting on the failure marker gives one more piece than the number of times it
                // occurs, so this counts failures logged so far.
                int failures = logBox.Text.Split(new[] { "发送失败" }, StringSplitOptions.None).Length;
                ((Label)typeof(MainWindow).GetField("address", flags).GetValue(window)).Text = "IP 自动获取，仅供查看";
                await (Task)typeof(MainWindow).GetMethod("SendPath", flags).Invoke(window, new object[] { source, false });
                await Task.Delay(300);
                // Exactly one new failure must be logged, and the send button must be enabled
                // again afterwards.
                if (logBox.Text.Split(new[] { "发送失败" }, StringSplitOptions.None).Length != failures + 1
                    || !AllControls(window).OfType<Button>().Single(b => b.Text == "发送文件").Enabled)
                    throw new Exception("Sending once the computer has gone offline must fail with a message");
                // The log button toggles the log: it is visible when row 6 of the main layout is
                // 100 high and hidden when it is 0.
                logButton.PerformClick();
                if (!logBox.Visible || layout.RowStyles[6].Height != 100) throw new Exception("Transfer log must show");
                logButton.PerformClick();
                if (logBox.Visible || layout.RowStyles[6].Height != 0) throw new Exception("Transfer log must hide again");
                Console.WriteLine("PASS: refused transfer saves nothing, send to a computer gone offline fails, transfer log shows and hides");
                // Action buttons must lie fully inside their parent, from the top edge to the
                // client height.
                foreach (Button button in AllControls(window).OfType<Button>().Where(
                    b => b.Text == "发送文件" || b.Text == "发送文件夹" || b.Text == "传输日志")) {
                    if (button.Bottom > button.Parent.ClientSize.Height || button.Top < 0)
                        throw new Exception("Modern action button clipped: " + button.Text);
                }
                // The network window may have been closed and disposed by now; if so, it is
                // reopened for the final screenshot.
                if (network.IsDisposed) {
                    typeof(MainWindow).GetMethod("ShowNetwork", flags).Invoke(window, null);
                    network = (Form)typeof(MainWindow).GetField("networkWindow", flags).GetValue(window);
                }
                // Replaces the window's directory with three known peers to test card ordering.
                // "self" is passed as the local id, so none of these peers is filtered out as this
                // computer.
                PeerDirectory largeDirectory = new PeerDirectory();
                string[] names = { "设计室电脑", "财务室电脑", "前台电脑" };
                string[] addresses = { "192.168.2.21", "192.168.2.32", "192.168.2.46" };
                for (int i = 0; i < 3; i++)
                    largeDirectory.Update("LANFILE1|" + (i + 200).ToString("x32") + "|" + names[i]
                        + "|PC" + i, addresses[i], "self", DateTime.UtcNow);
                typeof(MainWindow).GetField("directory", flags).SetValue(window, largeDirectory);
                typeof(MainWindow).GetField("displayName", flags).SetValue(window, "办公电脑");
                typeof(MainWindow).GetMethod("UpdateIdentity", flags).Invoke(window, null);
                // RefreshPeers is run with listDirty set to true, so the cards are rebuilt from
                // the new directory.
                typeof(MainWindow).GetField("listDirty", flags).SetValue(window, true);
                typeof(MainWindow).GetMethod("RefreshPeers", flags).Invoke(window, null);
                // Id 201 is the second entry (i = 1). Aliasing it to a name that must sort first
                // checks that ordering uses display names.
                alias.Invoke(window, new object[] { 201.ToString("x32"), "会计电脑" });
                cards.Controls.OfType<PeerCard>().Single(card => card.Peer.Name == "设计室电脑").PerformClick();
                string[] cardNames = cards.Controls.OfType<PeerCard>().Select(card => card.Peer.Name).ToArray();
                // After a card is clicked, the names must be in current-culture, case-insensitive
                // order, with the alias first.
                if (cardNames[0] != "会计电脑" || !cardNames.SequenceEqual(cardNames.OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)))
                    throw new Exception("Clicking a card must keep the cards in display-name order: " + string.Join(",", cardNames));
                ((Label)typeof(MainWindow).GetField("receiveLabel", flags).GetValue(window)).Text =
                    "接收位置：D:\\收到的文件";
                ((Label)typeof(MainWindow).GetField("transferLabel", flags).GetValue(window)).Text =
                    "项目资料 · 发送完成";
                ((Label)typeof(MainWindow).GetField("statusLabel", flags).GetValue(window)).Text =
                    "已就绪 · 对方确认后开始传输";
                // The labels were set to sample text above so the saved main and network previews
                // show typical content.
                using (Bitmap modernImage = new Bitmap(window.Width, window.Height))
                { window.DrawToBitmap(modernImage, new Rectangle(0,0,window.Width,window.Height));
                  modernImage.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "main-preview.png")); }
                using (Bitmap networkImage = new Bitmap(network.Width, network.Height))
                { network.DrawToBitmap(networkImage, new Rectangle(0,0,network.Width,network.Height));
                  networkImage.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "network-preview.png")); }
                network.Close();
                Console.WriteLine("PASS: tray close/restore/exit, sender-name notification, hidden receive confirmation, actual TCP file and folder transfer, saved receive folder, computer-only UI, UDP discovery, 100-row list, cards stay in display-name order when one is clicked");
            } catch (Exception ex) { failure = ex; }
            finally {
                // Runs whether the script passed or failed, so Application.Run returns and the
                // failure can be rethrown after cleanup.
                window.GetType().GetMethod("ExitApplication", flags).Invoke(window, null);
            }
        }; Application.Run(window); }
        finally { if (window != null) window.Dispose(); }
        Directory.Delete(settings, true);
        if (failure != null) throw failure;
    }

    /// <summary>
    /// Runs the checks that need no window: device name storage and validation, peer directory
    /// rules, filename safety and the receive protocol. Two other suites are run first.
    /// </summary>
    public static void Run() {
        AppFeaturesTests.Run();
        FeatureTests.Run();
        string root = Path.Combine(Path.GetTempPath(), "lan-name-test-" + Guid.NewGuid());
        string store = Path.Combine(root, "name.txt");
        try {
            // The name is stored with surrounding spaces; Load must return it trimmed.
            DeviceNames.Save(store, "  财务室电脑  ");
            if (DeviceNames.Load(store) != "财务室电脑") throw new Exception("Name persistence failed");
            string id = Path.Combine(Path.GetDirectoryName(store), "id.txt");
            // Two calls with the same id file must return the same id, as across restarts.
            string first = DeviceNames.DeviceId(id);
            if (DeviceNames.DeviceId(id) != first) throw new Exception("Device ID must survive restart");
        } finally { if (Directory.Exists(Path.GetDirectoryName(store))) Directory.Delete(Path.GetDirectoryName(store), true); }
        // Empty names, the pipe used as the beacon field separator, a newline and a 41-character
        // name must each raise ArgumentException.
        foreach (string invalid in new[] { "", "bad|name", "bad\nname", new string('a', 41) }) {
            bool blocked = false;
            try { DeviceNames.Validate(invalid); } catch (ArgumentException) { blocked = true; }
            if (!blocked) throw new Exception("Invalid device name accepted");
        }
        PeerDirectory peers = new PeerDirectory();
        DateTime now = DateTime.UtcNow;
        // Ninety-nine remote peers must be accepted; together with this computer that makes 100.
        for (int i = 1; i <= 99; i++)
            if (!peers.Update("LANFILE1|" + i.ToString("x32") + "|设备" + i + "|PC" + i,
                "10.0.0." + i, "self", now))
                throw new Exception("100-computer capacity failed");
        // The 100th remote peer must be refused once the directory is full.
        if (peers.Update("LANFILE1|" + 100.ToString("x32") + "|overflow|PC", "10.0.0.100",
            "self", now)) throw new Exception("Capacity limit failed");
        // An update with a known id and a new name changes that entry instead of adding one.
        peers.Update("LANFILE1|" + 1.ToString("x32") + "|新名称|PC1", "10.0.0.1", "self", now);
        if (peers.Snapshot(now).Single(p => p.IP == "10.0.0.1").Name != "新名称")
            throw new Exception("Rename update failed");
        // Twenty-one seconds after the last beacon, every entry must have expired from the
        // snapshot.
        if (peers.Snapshot(now.AddSeconds(21)).Length != 0)
            throw new Exception("Offline expiry failed");
        // A non-hex id must be rejected.
        if (peers.Update("LANFILE1|bad-id|name", "10.0.0.1", "self", now))
            throw new Exception("Malformed discovery accepted");
        // A three-field beacon without a system name must still be accepted.
        if (!peers.Update("LANFILE1|" + 1.ToString("x32") + "|旧版电脑", "10.0.0.1", "self", now))
            throw new Exception("Legacy discovery failed");
        Console.WriteLine("PASS: saved custom name, invalid names, 100-computer directory, rename propagation, offline expiry, legacy discovery");

        // Each name must raise InvalidDataException: path traversal, a reserved device name,
        // either path separator, and a trailing dot or space.
        foreach (string unsafeName in new[] { "../bad", "CON.txt", "a/b", "a\\b", "x.", "x " }) {
            bool blocked = false;
            try { Protocol.Validate(unsafeName, 1); }
            catch (InvalidDataException) { blocked = true; }
            if (!blocked) throw new Exception("Unsafe name accepted: " + unsafeName);
        }
        string test = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lan-test-" + Guid.NewGuid());
        Directory.CreateDirectory(test);
        try {
            byte[] payload = Encoding.UTF8.GetBytes("hello 世界");
            string source = Path.Combine(test, "sample.txt");
            File.WriteAllBytes(source, payload);
            string hash = Protocol.Hash(source);
            using (BinaryReader r = new BinaryReader(new MemoryStream(payload))) {
                string first = Protocol.Receive(r, test, "sample.txt", payload.Length, hash,
                    n => { });
                // A file with the source's name already exists in the target folder, so the result
                // must be a different path with the same hash.
                if (first == source || Protocol.Hash(first) != hash) throw new Exception("Transfer/collision failed");
            }
            Directory.CreateDirectory(Path.Combine(test, "资料"));
            // An existing folder also counts as a name clash, so the file must be saved with a "
            // (1)" suffix.
            using (BinaryReader r = new BinaryReader(new MemoryStream(payload)))
                if (Protocol.Receive(r, test, "资料", payload.Length, hash, n => { }) != Path.Combine(test, "资料 (1)"))
                    throw new Exception("A file named like an existing folder must be saved under a new name");
            bool rejected = false;
            // The test expects this checksum not to match the payload. Receive must throw
            // InvalidDataException and leave no file under that name.
            try { using (BinaryReader r = new BinaryReader(new MemoryStream(payload)))
                Protocol.Receive(r, test, "broken.txt", payload.Length, new string('0', 64),
                    n => { }); }
            catch (InvalidDataException) { rejected = true; }
            if (!rejected || File.Exists(Path.Combine(test, "broken.txt")))
                throw new Exception("Corruption accepted");
            bool cleaned = false;
            // Declaring 100 bytes while the stream has fewer must end with EndOfStreamException
            // and leave no .part file behind.
            try { using (BinaryReader r = new BinaryReader(new MemoryStream(payload)))
                Protocol.Receive(r, test, "short.txt", 100, hash, n => { }); }
            catch (EndOfStreamException) { cleaned = true; }
            if (!cleaned || Directory.GetFiles(test, "*.part").Length != 0) throw new Exception("Cleanup failed");
        } finally { Directory.Delete(test, true); }
        Console.WriteLine("PASS: unsafe filenames, binary transfer, collision with a file or folder, checksum rejection, interrupted transfer cleanup");
    }
}
