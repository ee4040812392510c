/*
 * Keeps an icon in the notification area for the app's lifetime, as a way back in when the HUD
 * can't be found. The constructor wires four caller-supplied actions to a right-click menu, and a
 * left click also calls open. The class only forwards clicks and holds no state besides the icon.
 * Dispose hides the icon and frees it.
 */
using System.Windows.Forms;

namespace SolriVan;

// ไอคอนถาดระบบถาวร — เป็น "ที่พึ่งสุดท้าย" ถ้าหา HUD ไม่เจอ (เมนูคลิกขวา)
public sealed class TrayIcon : System.IDisposable
{
    private readonly System.Windows.Forms.NotifyIcon icon;

    public TrayIcon(System.Action open, System.Action toggleHud, System.Action checkUpdate, System.Action quit)
    {
        icon = new System.Windows.Forms.NotifyIcon { Text = "Unicorn Island", Visible = true };
        // The image comes from a WPF pack resource. Any failure is swallowed, so the icon still
        // appears without a custom image.
        try
        {
            var s = System.Windows.Application.GetResourceStream(new System.Uri("pack://application:,,,/Assets/app.ico"));
            if (s != null) { icon.Icon = new System.Drawing.Icon(s.Stream); }
        }
        catch { }

        var menu = new System.Windows.Forms.ContextMenuStrip();
        var openItem = new System.Windows.Forms.ToolStripMenuItem("🦄  เปิด Unicorn Island", null, (_, _) => open());
        // The Open item is bold because it is the same action a left click performs.
        openItem.Font = new System.Drawing.Font(System.Windows.Forms.Control.DefaultFont, System.Drawing.FontStyle.Bold);
        menu.Items.Add(openItem);
        menu.Items.Add(new System.Windows.Forms.ToolStripMenuItem("👁  ซ่อน / แสดง HUD", null, (_, _) => toggleHud()));
        menu.Items.Add(new System.Windows.Forms.ToolStripMenuItem("🔄  ตรวจหาอัปเดต", null, (_, _) => checkUpdate()));
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add(new System.Windows.Forms.ToolStripMenuItem("✕  ออกจากโปรแกรม", null, (_, _) => quit()));
        icon.ContextMenuStrip = menu;

        // Only the left button is handled here; the right button is left to the ContextMenuStrip.
        icon.MouseClick += (_, e) => { if (e.Button == System.Windows.Forms.MouseButtons.Left) { open(); } };
    }

    public void Notify(string title, string text)
    {
        // Any exception from showing the balloon is ignored, so a notice never breaks the caller.
        try { icon.ShowBalloonTip(4000, title, text, System.Windows.Forms.ToolTipIcon.Info); }
        catch { }
    }

    public void Dispose()
    {
        icon.Visible = false;
        icon.Dispose();
    }
}
