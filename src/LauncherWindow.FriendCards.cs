/*
 * Builds the launcher's friend-list pieces in code as WPF elements: a card per friend, a Steam ID
 * pill with copy and profile buttons, request tab buttons, plain person rows and round action
 * buttons. A friend card takes its look (frame, name colour, kill band) through Looks, KillStyles,
 * FrameFx and FrameBanner. It also reads window state such as friendData and tradeData to decide
 * which actions to offer. Button handlers either set fields like friendTab, sendToSteam and
 * sendToName and rebuild the page by assigning FriendsPage() to Page.Content, or hand a server
 * action to FriendAct. Avatar photos come only from web addresses, and offline times become short
 * relative text through Ago.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Documents;

namespace SolriVan;

public partial class LauncherWindow : Window
{
    /// <summary>
    /// Returns a horizontal strip: a rounded pill holding the label, the id in a monospaced font
    /// and a copy button, followed by a separate Steam profile button.
    /// </summary>
    FrameworkElement SteamIdChip(string steam)
    {
        var soft = new SolidColorBrush(Color.FromRgb(100, 116, 139));
        var outer = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // Pill: label · steam id · copy. The profile action lives outside it.
        var pill = new Border
        {
            CornerRadius = new CornerRadius(11), Height = 32, Padding = new Thickness(10, 0, 4, 0),
            Background = new SolidColorBrush(Color.FromRgb(244, 247, 251)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(220, 228, 239)), BorderThickness = new Thickness(1)
        };
        var inner = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        inner.Children.Add(new TextBlock
        {
            Text = "STEAM ID", FontSize = 10.5, FontWeight = FontWeights.Bold,
            Foreground = soft, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        });
        inner.Children.Add(new TextBlock
        {
            Text = steam, FontFamily = new FontFamily("Consolas"), FontSize = 13.5, FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(34, 50, 74)), VerticalAlignment = VerticalAlignment.Center
        });
        var icon = new Path
        {
            Data = CopyIcon, Stroke = soft, StrokeThickness = 2,
            Width = 15, Height = 15, Stretch = Stretch.Uniform, StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round
        };
        var copy = new Button
        {
            Width = 26, Height = 26, Margin = new Thickness(6, 0, 0, 0), Cursor = Cursors.Hand, ToolTip = "คัดลอก Steam ID",
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Content = icon
        }; copy.Template = IconButtonTemplate();
        // The handler captures icon and soft, so it can swap this chip's own glyph to a green tick
        // and restore it after the delay.
        copy.Click += async (_, _) =>
        {
            // Clipboard.SetText can throw when another process holds the clipboard; the handler
            // then returns and the icon never shows the tick.
            try { Clipboard.SetText(steam); } catch { return; }
            icon.Data = TickIcon;
            icon.Stroke = new SolidColorBrush(Color.FromRgb(15, 138, 85));
            icon.StrokeThickness = 2.6;
            // The tick stays for 1500 ms before the copy glyph and its normal stroke come back.
            await Task.Delay(1500);
            icon.Data = CopyIcon;
            icon.Stroke = soft;
            icon.StrokeThickness = 2;
        };
        inner.Children.Add(copy);
        pill.Child = inner;
        outer.Children.Add(pill);

        var profile = new Button
        {
            Width = 32, Height = 32, Margin = new Thickness(6, 0, 0, 0), Cursor = Cursors.Hand, ToolTip = "เปิดโปรไฟล์ Steam",
            Background = new SolidColorBrush(Color.FromRgb(27, 40, 56)), BorderThickness = new Thickness(0), // Steam brand dark
        }; profile.Template = IconButtonTemplate(10);
        // When SteamLogo is null, a bold letter is used instead of the logo path.
        profile.Content = SteamLogo != null
            ? new Path { Data = SteamLogo, Fill = Brushes.White, Width = 19, Height = 19, Stretch = System.Windows.Media.Stretch.Uniform }
            : new TextBlock { Text = "S", Foreground = Brushes.White, FontWeight = FontWeights.Bold };
        profile.Click += (_, _) =>
        {
            // UseShellExecute opens the profile address in the default browser; a failed launch is
            // ignored.
            try { Process.Start(new ProcessStartInfo("https://steamcommunity.com/profiles/" + steam) { UseShellExecute = true }); } catch { }
        };
        outer.Children.Add(profile);
        return outer;
    }

    /// Icon chip with a visible hover response: the border dims while the mouse is over it.
    static ControlTemplate IconButtonTemplate(double radius = 8)
    {
        // The template replaces the default button chrome, so the Border takes its Background from
        // the button through a TemplatedParent binding; without it the colour set on the button
        // would not show.
        var t = new ControlTemplate(typeof(Button));
        var visual = new FrameworkElementFactory(typeof(Border), "B");
        visual.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
        visual.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        visual.AppendChild(content);
        t.VisualTree = visual;
        // The trigger targets the part named "B", so hovering dims only the border and its content
        // to 0.8 opacity.
        var hover = new Trigger { Property = IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(OpacityProperty, 0.8, "B"));
        t.Triggers.Add(hover);
        return t;
    }

    FrameworkElement FriendCard(string steam, string name, string cls, string role, bool online, long lastSeen, long now, Look look, string avatar = "")
    {
        var card = new Border
        {
            CornerRadius = new CornerRadius(16), Padding = new Thickness(14, 12, 14, 12),
            Margin = new Thickness(0, 4, 0, 6), Background = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(220, 230, 242)), BorderThickness = new Thickness(1.5)
        };
        var stack = new StackPanel();
        // The kill band is added only when KillBand returns an element, and it sits above the main
        // row.
        if (KillBand(look) is { } band) stack.Children.Add(band);
        var row = new DockPanel();
        // Avatar: initial letter, photo on top of it (not as the background, which would be covered)
        var avatarGrid = new Grid { Width = 46, Height = 46, Margin = new Thickness(0, 0, 12, 0) };
        // The first layer is the tinted square with the name's initial; a 3-unit ring is drawn
        // only when the look has a frame.
        avatarGrid.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(13),
            BorderThickness = new Thickness(string.IsNullOrEmpty(look?.Frame) ? 0 : 3),
            BorderBrush = Looks.FrameTurning(look?.Frame),
            Background = new SolidColorBrush(Color.FromRgb(249, 221, 232)),
            Child = new TextBlock
            {
                Text = name.Length > 0 ? name[..1].ToUpperInvariant() : "?", FontSize = 18, FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(156, 53, 95)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            }
        });
        if (avatar != "")
        {
            // The photo is a second layer over the initial, inset by the same 3 units as the ring
            // so the frame stays visible. A rejected or failed URL gives a null background, which
            // leaves the initial showing through.
            avatarGrid.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(11), ClipToBounds = true, Background = AvatarBrush(avatar),
                Margin = new Thickness(string.IsNullOrEmpty(look?.Frame) ? 0 : 3)
            });
        }
        // Added last, the presence dot draws above the photo; the negative margin lets it overhang
        // the avatar's bottom-right corner by 3 units.
        avatarGrid.Children.Add(new Border // presence dot
        {
            Width = 14, Height = 14, CornerRadius = new CornerRadius(7),
            BorderBrush = Brushes.White, BorderThickness = new Thickness(2.5),
            Background = new SolidColorBrush(online ? Color.FromRgb(16, 185, 129) : Color.FromRgb(154, 165, 181)),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, -3, -3)
        });
        FrameFx.Add(avatarGrid, look?.Frame, 46);
        DockPanel.SetDock(avatarGrid, Dock.Left);
        row.Children.Add(avatarGrid);
        // The species picture is docked right before the text is added, because a DockPanel's last
        // child fills the space that is left.
        if (online && cls != "")
        {
            var dinoImg = new Grid { Width = 46, Height = 46 };
            // Loading a pack URI with no matching asset throws; the catch leaves the 46×46 slot
            // empty.
            try { dinoImg.Children.Add(new System.Windows.Controls.Image { Source = new BitmapImage(new Uri($"pack://application:,,,/Assets/dinos/{cls}.png")), Stretch = System.Windows.Media.Stretch.Uniform }); } catch { }
            DockPanel.SetDock(dinoImg, Dock.Right);
            row.Children.Add(dinoImg);
        }
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var nameRow = new StackPanel { Orientation = Orientation.Horizontal };
        var nameText = T(name, 15.5, FontWeights.Bold);
        var nameBrush = Looks.Name(look?.Color);
        if (nameBrush != null) nameText.Foreground = nameBrush;
        nameRow.Children.Add(nameText);
        // A role badge appears for any role other than an empty one or "player".
        if (role is not ("" or "player"))
        {
            var badge = Badge(role);
            badge.Margin = new Thickness(8, 0, 0, 0);
            badge.VerticalAlignment = VerticalAlignment.Center;
            nameRow.Children.Add(badge);
        }
        text.Children.Add(nameRow);
        // Online friends show the class they are playing when cls is set; offline friends show how
        // long ago they were last seen.
        text.Children.Add(online
            ? T("ออนไลน์" + (cls != "" ? " · เล่น " + cls : ""), 12.5, FontWeights.SemiBold, Color.FromRgb(15, 138, 85))
            : T("ออฟไลน์ · " + Ago(lastSeen, now), 12.5, FontWeights.Normal, Soft));
        row.Children.Add(text);
        stack.Children.Add(row);

        stack.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Color.FromRgb(228, 234, 243)), Margin = new Thickness(0, 10, 0, 10) });
        var foot = new DockPanel();
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        var trade = new Button { Content = "Trade", Style = (Style)FindResource("PillPrimary"), Height = 34, Padding = new Thickness(18, 0, 18, 0) };
        // Trade stores the chosen friend in sendToSteam and sendToName, then rebuilds the friends
        // page so it can use them.
        trade.Click += (_, _) => { sendToSteam = steam; sendToName = name; Page.Content = FriendsPage(); };
        var remove = new Button { Content = "ลบ", Style = (Style)FindResource("Pill"), Height = 34, Margin = new Thickness(8, 0, 0, 0) };
        remove.Click += async (_, _) =>
        {
            if (Confirm.Ask(this, $"ลบ {name} ออกจากเพื่อน?", "แอดกลับได้ด้วยรหัสเพื่อนหรือจากปาร์ตี้", "ลบเพื่อน", true, "")) await FriendAct("remove", "&steam=" + steam, $"ลบ {name} แล้ว", "friends");
        };
        // Warping is allowed only when friendData has a "canGoto" property holding the JSON
        // literal true; a string or number does not count.
        var gotoAllowed = friendData is { } fd && fd.TryGetProperty("canGoto", out var gu) && gu.ValueKind == JsonValueKind.True;
        if (gotoAllowed && online)
        {
            var act = new Button { Content = "ขอวาปไปหา", Style = (Style)FindResource("PillPrimary"), Height = 34, Padding = new Thickness(16, 0, 16, 0), Margin = new Thickness(0, 0, 8, 0) };
            act.Click += async (_, _) =>
            {
                if (Confirm.Ask(this, $"ขอวาปไปหา {name}?",
                    "เพื่อนต้องกดรับภายใน 60 วิ (ในแอปหรือพิมพ์ !yes ในเกม)\nสายพันธุ์เดียวกัน · คุณต้องโตไม่เกิน 50% · เลือดและพลังงานเต็ม · วาปได้ทุก 1 ชม.", "ส่งคำขอ", false, ""))
                    await FriendAct("goto", "&steam=" + steam, $"ส่งคำขอแล้ว รอ {name} ตอบรับ", "friends");
            };
            actions.Children.Add(act);
        }
        // The Trade button is shown only when tradeData is loaded. When neither it nor the warp
        // button comes before the remove button, that button's left margin is cleared, because it
        // is then first in the row.
        if (tradeData != null) actions.Children.Add(trade);
        else if (!(gotoAllowed && online)) remove.Margin = new Thickness(0);
        actions.Children.Add(remove);
        DockPanel.SetDock(actions, Dock.Right);
        foot.Children.Add(actions);
        // The actions were docked right first, so the Steam ID chip takes the remaining width,
        // aligned left.
        foot.Children.Add(new Border { HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Child = SteamIdChip(steam) });
        stack.Children.Add(foot);
        card.Child = stack;
        // FrameBanner runs after the child is set and, when the look has a frame, replaces the
        // default border with the frame ring.
        FrameBanner(card, look, 16);
        return card;
    }

    Button RequestTab(string icon, string label, int count, string tab, bool alert = false)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(new TextBlock { Text = icon, FontFamily = new FontFamily("Segoe UI Emoji"), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
        content.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
        // The count badge is shown only for positive counts and caps its text at "99+"; alert
        // turns it from grey to red.
        if (count > 0)
        {
            var badge = new Border
            {
                MinWidth = 22, Height = 22, CornerRadius = new CornerRadius(11), Padding = new Thickness(6, 0, 6, 0),
                Margin = new Thickness(8, 0, 0, 0),
                Background = new SolidColorBrush(alert ? Color.FromRgb(244, 63, 94) : Color.FromRgb(148, 163, 184)),
                Child = new TextBlock { Text = count > 99 ? "99+" : count.ToString(), FontSize = 12, FontWeight = FontWeights.Bold, Foreground = Brushes.White, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            };
            content.Children.Add(badge);
        }
        // Whole tabs (icon + label + badge) in one button.
        var btn = new Button { Content = content, Style = (Style)FindResource(friendTab == tab ? "PillPrimary" : "Pill"), Height = 36, Margin = new Thickness(0, 0, 8, 6), Padding = new Thickness(14, 0, 14, 0) };
        // Clicking the open tab sets friendTab to "", which closes it; any other tab opens. Either
        // way the page is rebuilt so every tab's style matches.
        btn.Click += (_, _) => { friendTab = friendTab == tab ? "" : tab; Page.Content = FriendsPage(); };
        return btn;
    }

    FrameworkElement PersonRow(string avatar, string name, string sub, params Button[] buttons)
    {
        var row = new DockPanel { Margin = new Thickness(0, 6, 0, 6) };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // With no buttons passed, the actions panel is simply empty.
        foreach (var b in buttons) actions.Children.Add(b);
        DockPanel.SetDock(actions, Dock.Right);
        // Actions dock right and the avatar docks left, so the name and sub-line stack is the last
        // child and fills the middle.
        row.Children.Add(actions);
        var av = Avatar(avatar, name, 40);
        av.Margin = new Thickness(0, 0, 12, 0);
        DockPanel.SetDock(av, Dock.Left);
        row.Children.Add(av);
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(T(name, 15, FontWeights.Bold));
        text.Children.Add(T(sub, 12, FontWeights.Normal, Soft));
        row.Children.Add(text);
        return row;
    }

    Button RoundButton(string glyph, Color color, string tip, Func<Task> act)
    {
        var b = new Button
        {
            Width = 38, Height = 38, Margin = new Thickness(8, 0, 0, 0), Cursor = Cursors.Hand, ToolTip = tip,
            BorderThickness = new Thickness(0), Background = new SolidColorBrush(color), Template = IconButtonTemplate(19),
            Content = new TextBlock { Text = glyph, FontSize = 18, FontWeight = FontWeights.Bold, Foreground = Brushes.White }
        };
        // The button is disabled before act is awaited, so a second click cannot run the action
        // again; nothing here re-enables it.
        b.Click += async (_, _) => { b.IsEnabled = false; await act(); };
        return b;
    }

    static Brush? AvatarBrush(string url)
    {
        // Only web addresses load; a file or share path from another player is not opened.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)) return null;
        try
        {
            var img = new BitmapImage();
            // DecodePixelWidth 96 decodes the image at a small width rather than at full size. The
            // brush uses UniformToFill, so a non-square photo is cropped to fill the avatar.
            img.BeginInit(); img.UriSource = uri; img.DecodePixelWidth = 96; img.EndInit();
            return new ImageBrush(img) { Stretch = Stretch.UniformToFill };
        }
        catch { return null; }
    }

    /// <summary>
    /// t and now are millisecond timestamps; zero or less means the friend was never seen.
    /// </summary>
    static string Ago(long t, long now)
    {
        if (t <= 0) return "ไม่เคยเห็น";
        // A t later than now clamps to 0 minutes instead of giving a negative age.
        var m = Math.Max(0, (now - t) / 60000);
        if (m < 1) return "เมื่อสักครู่";
        if (m < 60) return $"{m} นาทีก่อน";
        // Hours are rounded to the nearest hour: 89 minutes gives (89+30)/60 = 1, and 90 gives 2.
        var h = (m + 30) / 60;
        // From 1410 minutes on, h reaches 24 and days are rounded to the nearest day: h = 24 gives
        // (24+12)/24 = 1, and h = 36 gives 2.
        return h >= 24 ? $"{(h + 12) / 24} วันก่อน" : $"{h} ชั่วโมงก่อน";
    }
}
