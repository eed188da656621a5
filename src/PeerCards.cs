using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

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
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (GraphicsPath path = ModernTheme.Round(new Rectangle(1, 1, Width - 3, Height - 3), 13))
        using (SolidBrush fill = new SolidBrush(Selected ? ModernTheme.Tint : ModernTheme.Surface))
        using (Pen border = new Pen(Selected ? ModernTheme.Accent : ModernTheme.Line, Selected ? 2 : 1))
        {
            e.Graphics.FillPath(fill, path);
            e.Graphics.DrawPath(border, path);
        }
        using (SolidBrush panel = new SolidBrush(ModernTheme.Background))
        using (GraphicsPath badge = ModernTheme.Round(new Rectangle(17, 15, 40, 40), 10))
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
        foreach (PeerCard card in Controls.OfType<PeerCard>())
        {
            card.Peer = peers.First(p => p.Id == card.Peer.Id);
            card.Selected = card.Peer.Id == selectedId;
            card.Text = card.Peer.Name;
            card.AccessibleName = card.Peer.Name + "，" + card.Peer.IP;
            card.Invalidate();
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
