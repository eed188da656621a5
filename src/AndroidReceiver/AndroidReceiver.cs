using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

[assembly: System.Reflection.AssemblyVersion("0.8.0.0")]

internal class PeerCard : Button
{
    public Peer Peer;
    public bool Selected;
    public PeerCard(Peer peer)
    {
        Peer = peer;
        Text = peer.Name;
        Size = new Size(250, 160);
        Margin = new Padding(0, 0, 12, 12);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Cursor = Cursors.Hand;
        AccessibleName = peer.Name + "，" + peer.IP;
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(ModernTheme.Background);
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using (System.Drawing.Drawing2D.GraphicsPath path = ModernTheme.Round(new Rectangle(1, 1, Width - 3, Height - 3), 13))
        using (SolidBrush b = new SolidBrush(Selected ? ModernTheme.Tint : ModernTheme.Surface))
        using (Pen p = new Pen(Selected ? ModernTheme.Accent : ModernTheme.Line, Selected ? 2 : 1))
        {
            e.Graphics.FillPath(b, path);
            e.Graphics.DrawPath(p, path);
        }
        using (SolidBrush panel = new SolidBrush(ModernTheme.Background))
        using (System.Drawing.Drawing2D.GraphicsPath badge = ModernTheme.Round(new Rectangle(17, 15, 40, 40), 10))
            e.Graphics.FillPath(panel, badge);
        ModernTheme.Monitor(e.Graphics, new Rectangle(24, 23, 26, 24), ModernTheme.Accent);
        using (Font nameFont = new Font(Font.FontFamily, 11F, FontStyle.Bold))
            TextRenderer.DrawText(e.Graphics, Peer.Name, nameFont, new Rectangle(18, 65, Width - 36, 27), ModernTheme.Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
        TextRenderer.DrawText(e.Graphics, Peer.IP, Font, new Rectangle(18, 95, Width - 36, 23), ModernTheme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
        using (SolidBrush dot = new SolidBrush(ModernTheme.Accent))
            e.Graphics.FillEllipse(dot, 19, 132, 6, 6);
        TextRenderer.DrawText(e.Graphics, Selected ? "在线 · 已选择" : "在线", Font, new Rectangle(31, 124, Width - 50, 25), ModernTheme.Accent, TextFormatFlags.SingleLine);
        if (Focused)
            ControlPaint.DrawFocusRectangle(e.Graphics, new Rectangle(7, 7, Width - 14, Height - 14));
    }
}

internal class PeerCardGrid : FlowLayoutPanel
{
    public event Action<Peer> SelectionChanged;
    public Peer[] Peers = new Peer[0];
    public int PeerCount
    {
        get { return Peers.Length; }
    }
    public PeerCardGrid()
    {
        Dock = DockStyle.Fill; AutoScroll = true; WrapContents = true; BackColor = ModernTheme.Background; Margin = Padding.Empty;
        SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
    }
    public void SetPeers(Peer[] peers, string selectedId)
    {
        Peers = peers;
        bool rebuild = true;
        if ((peers.Length != 0 || Controls.Count != 0) && Controls.OfType<PeerCard>().Count() == peers.Length)
            rebuild = !Controls.OfType<PeerCard>().Select(c => c.Peer.Id).SequenceEqual(peers.Select(p => p.Id));
        if (rebuild)
        {
            SuspendLayout();
            foreach (Control child in Controls.Cast<Control>().ToArray())
                child.Dispose();
            Controls.Clear();
            foreach (Peer peer in peers)
            {
                PeerCard card = new PeerCard(peer);
                card.Click += delegate
                {
                    if (SelectionChanged != null)
                        SelectionChanged(card.Peer);
                };
                Controls.Add(card);
            }
            if (peers.Length == 0)
            {
                Label empty = new Label();
                empty.Text = "正在寻找附近的电脑\n请确认对方已安装并运行本软件";
                empty.AutoSize = false;
                empty.Width = 600;
                empty.Height = 90;
                empty.Padding = new Padding(4, 22, 0, 0);
                empty.ForeColor = ModernTheme.Muted;
                Controls.Add(empty);
            }
            ResumeLayout();
        }
        foreach (PeerCard c in Controls.OfType<PeerCard>())
        {
            c.Peer = peers.First(p => p.Id == c.Peer.Id);
            c.Selected = c.Peer.Id == selectedId;
            c.Text = c.Peer.Name;
            c.AccessibleName = c.Peer.Name + "，" + c.Peer.IP;
            c.Invalidate();
        }
        ArrangeCards();
    }
    void ArrangeCards()
    {
        int clientWidth = Math.Max(200, ClientSize.Width - SystemInformation.VerticalScrollBarWidth);
        int columns = Math.Max(1, clientWidth / 250);
        int width = Math.Max(190, clientWidth / columns - 12);
        foreach (PeerCard card in Controls.OfType<PeerCard>())
            card.Width = width;
        foreach (Label label in Controls.OfType<Label>())
            label.Width = Math.Max(190, clientWidth - 12);
    }
    protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); ArrangeCards(); }
}

internal static class LicenseGate
{
    static string identity;
    public static string PublicKey
    {
        get
        {
            using (Stream stream = typeof(LicenseGate).Assembly.GetManifestResourceStream("license-public"))
            using (StreamReader reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }
    }

    public static string LicensePath
    {
        get
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                               "LanTransfer", "license.txt");
        }
    }

    public static string MachineId()
    {
        if (identity != null)
            return identity;
        string parts = "";
        try
        {
            using (ManagementObjectSearcher search = new ManagementObjectSearcher(
                "SELECT UUID FROM Win32_ComputerSystemProduct"))
                foreach (ManagementObject result in search.Get())
                {
                    string value = Convert.ToString(result["UUID"]).Trim().ToUpperInvariant();
                    Guid parsed;
                    if (Guid.TryParse(value, out parsed) && parsed != Guid.Empty &&
                        value != "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF")
                    {
                        parts = "UUID|" + value;
                        break;
                    }
                }
        }
        catch (ManagementException) { }
        catch (System.Runtime.InteropServices.COMException) { }
        catch (UnauthorizedAccessException) { }
        catch (NotImplementedException) { }
        if (parts.Length == 0)
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                                                                RegistryView.Registry64))
            using (RegistryKey cryptography = baseKey.OpenSubKey(
                @"SOFTWARE\Microsoft\Cryptography"))
            {
                string guid = cryptography == null ? "" :
                    Convert.ToString(cryptography.GetValue("MachineGuid"));
                if (String.IsNullOrWhiteSpace(guid))
                    throw new InvalidOperationException("无法读取电脑标识，请联系支持，不要付款。");
                parts = "WINDOWS|" + guid.Trim().ToUpperInvariant();
            }
        using (SHA256 sha = SHA256.Create())
            identity = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("Feiqiao|1|" + parts)))
                                    .Replace("-", "").ToLowerInvariant();
        return identity;
    }

    // code: FQ1.machine.signature
    public static bool Verify(string code, string machine, string publicKey)
    {
        try
        {
            if (String.IsNullOrEmpty(code) || code.Length > 1024)
                return false;
            string[] parts = code.Trim().Split('.');
            if (parts.Length != 3 || parts[0] != "FQ1" || parts[1] != machine ||
                !Regex.IsMatch(machine, "^[a-f0-9]{64}$"))
                return false;
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(publicKey);
                return rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), "SHA256",
                                      Convert.FromBase64String(parts[2]));
            }
        }
        catch (FormatException) { return false; }
        catch (CryptographicException) { return false; }
        catch (ArgumentException) { return false; }
    }

    public static bool IsActivated(string path, string machine, string publicKey)
    {
        try
        {
            return Verify(File.ReadAllText(path), machine, publicKey);
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    public static void Save(string path, string code, string machine, string publicKey)
    {
        if (!Verify(code, machine, publicKey))
            throw new ArgumentException("授权码无效或属于其他电脑。请复制此电脑订单中的完整授权码。");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, code.Trim(), new UTF8Encoding(false));
    }

    public static bool Ensure(bool startup)
    {
        string machine = MachineId();
        string key = PublicKey;
        if (IsActivated(LicensePath, machine, key))
            return true;
        if (startup)
            return false;
        using (ActivationWindow window = new ActivationWindow(machine, key))
            return window.ShowDialog() == DialogResult.OK;
    }
}

internal sealed class ActivationWindow : Form
{
    public ActivationWindow(string machine, string key)
    {
        Text = "飞桥互传 · 一机一码激活";
        ClientSize = new Size(610, 440);
        StartPosition = FormStartPosition.CenterScreen;
        using (Stream iconStream = typeof(LicenseGate).Assembly.GetManifestResourceStream("icon0"))
            if (iconStream != null)
                using (Icon icon = new Icon(iconStream))
                    Icon = (Icon)icon.Clone();
        Font = new Font("Microsoft YaHei UI", 10F);
        BackColor = Color.FromArgb(243, 246, 242);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        Label title = new Label();
        title.Text = "飞桥互传  ·  ¥1.99 / 台";
        title.Font = new Font(Font.FontFamily, 18F, FontStyle.Bold);
        title.Location = new Point(24, 22); title.Size = new Size(560, 40);
        Controls.Add(title);
        Label purchase = new Label();
        purchase.Text = "每台电脑独立授权，激活后可离线使用。两台电脑互传各需一份授权。";
        purchase.Location = new Point(24, 74); purchase.Size = new Size(565, 42);
        Controls.Add(purchase);
        Controls.Add(new Label { Text = "本机机器码", Location = new Point(24, 124), AutoSize = true });
        TextBox mid = new TextBox();
        mid.Text = machine; mid.ReadOnly = true; mid.Location = new Point(24, 151); mid.Size = new Size(452, 30);
        Controls.Add(mid);
        Button copy = new Button();
        copy.Text = "复制机器码"; copy.Location = new Point(484, 149); copy.Size = new Size(104, 34);
        copy.Click += delegate { try { Clipboard.SetText(machine); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "复制失败"); } };
        Controls.Add(copy);
        LinkLabel link = new LinkLabel();
        link.Text = "打开官网购买 ¥1.99 → 手机人工核款后领取授权码";
        link.Location = new Point(24, 196); link.Size = new Size(560, 26);
        link.LinkClicked += delegate {
            try { System.Diagnostics.Process.Start("https://shop.example/order/?machine=" + machine); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "打开官网失败"); }
        };
        Controls.Add(link);
        Controls.Add(new Label { Text = "粘贴完整授权码", Location = new Point(24, 238), AutoSize = true });
        TextBox code = new TextBox();
        code.Multiline = true; code.ScrollBars = ScrollBars.Vertical;
        code.Location = new Point(24, 266); code.Size = new Size(564, 82); code.MaxLength = 1024;
        Controls.Add(code);
        Label status = new Label(); status.Location = new Point(24, 354); status.Size = new Size(560, 34);
        status.ForeColor = Color.DarkRed; Controls.Add(status);
        Button activate = new Button();
        activate.Text = "激活并开始使用"; activate.Location = new Point(384, 394); activate.Size = new Size(204, 34);
        activate.BackColor = Color.FromArgb(39, 116, 97); activate.ForeColor = Color.White;
        activate.FlatStyle = FlatStyle.Flat;
        activate.Click += delegate {
            try { LicenseGate.Save(LicenseGate.LicensePath, code.Text, machine, key); DialogResult = DialogResult.OK; Close(); }
            catch (Exception ex) { status.Text = ex.Message; }
        };
        Controls.Add(activate); AcceptButton = activate;
    }
}
