/*
 * Shows a notification-area icon whose menu items and clicks only invoke the callbacks passed to
 * the constructor, so the caller decides what each action does. The class owns the NotifyIcon
 * until Dispose hides and releases it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SolriVan;

/// Notification-area icon: the app keeps working when the dashboard is closed.
/// Left-click to reopen; right-click for the menu.
public sealed class TrayIcon : IDisposable
{
    readonly NotifyIcon icon;

    public TrayIcon(Action open, Action openMap, Action toggleHud, Action checkUpdate, Action quit)
    {
        icon = new NotifyIcon
        {
            Text = "Unicorn Island",
            Visible = true,
        };
        // A missing or unreadable icon resource is ignored, so construction still succeeds, just
        // without an image.
        try
        {
            var res = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/app.ico"));
            if (res != null) icon.Icon = new Icon(res.Stream);
        }
        catch { }

        var menu = new ContextMenuStrip();
        menu.Items.Add(new ToolStripMenuItem("🦄  เปิด Unicorn Island", null, (_, _) => open()) { Font = new Font(Control.DefaultFont, FontStyle.Bold) });
        menu.Items.Add(new ToolStripMenuItem("🗺  แผนที่", null, (_, _) => openMap()));
        menu.Items.Add(new ToolStripMenuItem("👁  ซ่อน / แสดง HUD", null, (_, _) => toggleHud()));
        menu.Items.Add(new ToolStripMenuItem("🔄  ตรวจหาอัปเดต", null, (_, _) => checkUpdate()));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem("✕  ออกจากโปรแกรม", null, (_, _) => quit()));

        icon.ContextMenuStrip = menu;
        // Only left clicks reopen; right clicks are left to the context menu.
        icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) open(); };
        icon.BalloonTipClicked += (_, _) => open();
    }

    public void Notify(string title, string text)
    {
        // The 4000 is the balloon timeout in milliseconds; any failure is swallowed so Notify
        // never throws.
        try { icon.ShowBalloonTip(4000, title, text, ToolTipIcon.Info); } catch { }
    }

    public void Dispose()
    {
        // Hiding first takes the icon out of the notification area before it is released.
        icon.Visible = false;
        icon.Dispose();
    }
}
