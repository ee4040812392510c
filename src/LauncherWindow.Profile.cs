/*
 * Builds the profile, Discord and online-player parts of the launcher window and keeps the
 * staff-only navigation tabs in step with the player's role. LoadMyRole fetches the role record
 * from the server and stores it in shared fields (myRole, myDiscord, myDc, myGive, myEdit). The
 * card builders then read those fields each time a page is redrawn. ApplyRole handles a role
 * pushed by the server: it updates the tabs at once and then starts LoadMyRole for the rest. The
 * online list and the link code are kept in fields, and a page rebuild through Show or ShowPage is
 * what puts new values on screen.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SolriVan;

public partial class LauncherWindow
{
    // Load my role (+ Discord) once Steam is known, and reveal the Roles tab for staff.
    public async Task LoadMyRole()
    {
        // Nothing is fetched unless the saved key is exactly 48 lowercase hex characters, so a
        // missing or partial key leaves every role field unchanged.
        if (!System.Text.RegularExpressions.Regex.IsMatch(cfg.Key ?? "", "^[0-9a-f]{48}$")) return;
        try
        {
            var body = await roleHttp.GetStringAsync(RoleUrl("/api/roles/me", ""));
            var o = JsonDocument.Parse(body).RootElement;
            // Returns an empty array when the property is missing or is not an array, and turns
            // null entries into empty strings.
            string[] Strings(string n) => o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray().Select(x => x.GetString() ?? "").ToArray() : [];
            // GetProperty and GetBoolean throw when "role" or "discord" is missing or has the
            // wrong type. The catch below then logs the error and skips the tab updates and the
            // page refresh, though fields assigned before the throw keep their new values.
            myRole = o.GetProperty("role").GetString() ?? "player";
            roleLoaded = true;
            myDiscord = o.GetProperty("discord").GetBoolean();
            // Clone makes an element that does not depend on the parsed document, so it can be
            // kept in a field and read on later redraws.
            myDc = o.TryGetProperty("dc", out var dc) && dc.ValueKind == JsonValueKind.Object ? dc.Clone() : null;
            myGive = Strings("canGive"); myEdit = Strings("canEdit");
            // Three tiers: staff, admin and owner see Roles; only admin and owner see Sound; Bag
            // is also opened to everyone by the bagOpen flag.
            RolesNav.Visibility = myRole is "staff" or "admin" or "owner" ? Visibility.Visible : Visibility.Collapsed;
            SoundNav.Visibility = myRole is "admin" or "owner" ? Visibility.Visible : Visibility.Collapsed;
            BagNav.Visibility = myRole is "admin" or "owner" || AppConfig.Flag("bagOpen") ? Visibility.Visible : Visibility.Collapsed;
            FriendsNav.Visibility = Visibility.Visible;
            LoadFriends();
            FitMascot();
        }
        catch (Exception e) { LogError("my role", e); return; }
        // This sits in its own try so that a failed page rebuild is logged under a separate tag. A
        // failed role load has already returned above, so the page is not redrawn with stale data.
        try { if (current is "home" or "community" or "profile") Show(current); } // refresh the Discord profile
        catch (Exception e) { LogError("discord profile", e); }
    }

    /// <summary>
    /// Appends a timestamp in sortable "s" format, the location tag and the full exception text to
    /// error.log in the SolriVan folder under the roaming application data path.
    /// </summary>
    static void LogError(string where, Exception ex)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SolriVan");
            File.AppendAllText(Path.Combine(dir, "error.log"), $"{DateTime.Now:s} {where}\n{ex}\n\n");
        }
        catch { /* never crash on logging */ }
    }

    // The server just set my role - update the tabs live.
    public void ApplyRole(string role)
    {
        // An unchanged role returns early, which avoids a second role fetch and a needless page
        // rebuild.
        if (role == myRole) return;
        myRole = role;
        bool staff = role is "staff" or "admin" or "owner";
        bool owner = role is "admin" or "owner";
        RolesNav.Visibility = staff ? Visibility.Visible : Visibility.Collapsed;
        SoundNav.Visibility = owner ? Visibility.Visible : Visibility.Collapsed;
        BagNav.Visibility = owner || AppConfig.Flag("bagOpen") ? Visibility.Visible : Visibility.Collapsed;
        FitMascot();
        // Not awaited, so the page switch below runs before the fetch finishes. When the fetch
        // returns, it sets the tabs again from the server's answer.
        LoadMyRole(); // fresh give/edit lists for the new role
        // A player who loses the rank for the page they are on is sent home. The skin and looks
        // pages reload through their own loaders, and any other page is simply rebuilt.
        if ((!staff && current == "roles") || (!owner && current == "sound")) ShowPage("home");
        else if (current == "skin") LoadSkin(false, false);
        else if (current == "looks") LoadLooks();
        else if (current != null) Show(current);
    }
    async Task LoadOnline()
    {
        try
        {
            // Fetches the online list from the configured server. TrimEnd stops a trailing slash
            // in the address from producing a double slash.
            var body = await roleHttp.GetStringAsync(cfg.Server.TrimEnd('/') + "/api/online");
            onlineList = JsonDocument.Parse(body).RootElement.Clone();
        }
        // A failed fetch leaves the page as drawn, so the card does not refetch at once; the next
        // build of the server page tries again.
        catch { onlineList = null; return; }
        // The server page is rebuilt only if it is still open, so a fetch that finishes after the
        // player has left changes nothing on screen.
        if (current == "server") Page.Content = ServerPage();
    }
    UIElement OnlineCard()
    {
        var st = Section("👥", "ใครออนไลน์อยู่บ้าง");
        // While no list has been loaded, a placeholder is shown and a fetch is started without
        // awaiting it. LoadOnline redraws the server page when the data arrives.
        if (onlineList is not JsonElement players)
        {
            st.Children.Add(T("กำลังโหลด…", 13, FontWeights.Normal, Soft));
            _ = LoadOnline();
            return Card(st);
        }
        // Array.IndexOf gives -1 for a role not in this list, so unknown roles sort ahead of
        // owner. For example, roles vip, owner and mod come out as mod, owner, vip, and players
        // with the same role are sorted by name.
        string[] order = ["owner", "admin", "staff", "vip", "player"]; // highest rank first
        var list = players.EnumerateArray()
            .Select(p => (name: p.GetProperty("name").GetString() ?? "", role: p.GetProperty("role").GetString() ?? "player"))
            .OrderBy(p => Array.IndexOf(order, p.role)).ThenBy(p => p.name).ToList();
        // An empty list still gets the empty wrap panel and the refresh button, so the player can
        // poll again.
        if (list.Count == 0) st.Children.Add(T("ตอนนี้ยังไม่มีใครออนไลน์", 13, FontWeights.Normal, Soft));
        var wrap = new WrapPanel();
        foreach (var (name, role) in list) wrap.Children.Add(PlayerChip(name, role));
        st.Children.Add(wrap);
        st.Children.Add(RefreshButton("online", new Thickness(0, 4, 0, 0), LoadOnline));
        return Card(st);
    }

    // One online player: role badge and name on a rounded chip.
    Border PlayerChip(string name, string role)
    {
        // The background is white at alpha 192 of 255, so the page behind shows through a little.
        var chip = new Border
        {
            CornerRadius = new CornerRadius(14), Background = new SolidColorBrush(Color.FromArgb(192, 255, 255, 255)),
            Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 0, 8, 8),
            BorderBrush = new SolidColorBrush(Color.FromRgb(220, 235, 255)), BorderThickness = new Thickness(1.5),
        };
        var inner = new StackPanel { Orientation = Orientation.Horizontal };
        inner.Children.Add(Badge(role));
        var label = T(name, 13.5, FontWeights.SemiBold);
        label.Margin = new Thickness(8, 0, 0, 0);
        label.VerticalAlignment = VerticalAlignment.Center;
        inner.Children.Add(label);
        chip.Child = inner;
        return chip;
    }

    // Circular avatar from a URL, with a name-initial fallback underneath.
    static FrameworkElement Avatar(string url, string name, double size)
    {
        // The initial-letter circle is added first and the image border above it, so the letter
        // stays visible wherever the image does not cover it. An empty name shows "?".
        var grid = new Grid { Width = size, Height = size };
        grid.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(size / 2), Background = new SolidColorBrush(Color.FromRgb(88, 101, 242)),
            Child = new TextBlock { Text = name.Length > 0 ? name[..1].ToUpperInvariant() : "?", FontSize = size * 0.42,
                FontWeight = FontWeights.Bold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        });
        // Only web addresses load; a file or share path from another player is not opened.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
        {
            try
            {
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = uri;
                // Decodes at twice the display size, for example 164 pixels for an 82-pixel
                // avatar. This limits memory use and still leaves room for display scaling.
                bmp.DecodePixelWidth = (int)(size * 2);
                bmp.EndInit();
                grid.Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(size / 2),
                    Background = new System.Windows.Media.ImageBrush(bmp) { Stretch = System.Windows.Media.Stretch.UniformToFill },
                });
            }
            catch { /* keep initial */ }
        }
        return grid;
    }

    // Own Discord profile: banner + avatar + name + joined date + roles (or nothing yet).
    UIElement? DiscordProfileCard()
    {
        // Returns null until the role fetch has supplied a Discord object; ProfilePage then shows
        // a text card instead. Str gives "" for a missing or null field but throws for a
        // non-string value.
        if (myDc is not JsonElement dc) return null;
        string Str(string n) => dc.TryGetProperty(n, out var v) ? v.GetString() ?? "" : "";
        var accent = Color.FromRgb(88, 101, 242);
        var panel = new StackPanel();

        // Banner with the avatar sitting on top of it.
        var banner = new Grid { Height = 118 };
        banner.Children.Add(new Border { Height = 70, VerticalAlignment = VerticalAlignment.Top, CornerRadius = new CornerRadius(16, 16, 0, 0), Background = new System.Windows.Media.LinearGradientBrush(accent, Color.FromRgb(235, 69, 158), 0) });
        var ring = new Border
        {
            Width = 92, Height = 92, CornerRadius = new CornerRadius(46), Background = Brushes.White, Padding = new Thickness(5),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(18, 0, 0, 0),
            Child = Avatar(Str("avatar"), Str("name"), 82),
        };
        banner.Children.Add(ring);
        banner.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(10), Background = new SolidColorBrush(accent),
            Padding = new Thickness(10, 3, 10, 3), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 14, 8),
            Child = new TextBlock { Text = "✓ ผูก Discord แล้ว", FontSize = 11.5, FontWeight = FontWeights.Bold, Foreground = Brushes.White },
        });
        panel.Children.Add(banner);

        var info = new StackPanel { Margin = new Thickness(18, 8, 18, 4) };
        info.Children.Add(T(Str("name"), 20, FontWeights.Bold));
        info.Children.Add(T("@" + Str("username"), 13, FontWeights.SemiBold, Soft));
        // "joined" holds Unix milliseconds. A missing field or 0 hides the line, and a non-numeric
        // value makes GetInt64 throw.
        long joined = dc.TryGetProperty("joined", out var jv) ? jv.GetInt64() : 0;
        if (joined > 0)
            info.Children.Add(T("อยู่ใน Discord เซิร์ฟตั้งแต่ " + DateTimeOffset.FromUnixTimeMilliseconds(joined).ToLocalTime().ToString("d MMM yyyy", new System.Globalization.CultureInfo("th-TH")), 12, FontWeights.Normal, Soft));

        var roles = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        if (dc.TryGetProperty("roles", out var rlist))
            foreach (var r in rlist.EnumerateArray())
            {
                var hex = r.GetProperty("color").GetString() ?? "";
                // Only a 7-character value such as #RRGGBB is parsed; any other length, including
                // an empty string, falls back to grey.
                var col = hex.Length == 7 ? (Color)System.Windows.Media.ColorConverter.ConvertFromString(hex) : Color.FromRgb(153, 170, 181);
                var chip = new Border
                {
                    CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 3, 9, 3), Margin = new Thickness(0, 0, 6, 6),
                    Background = new SolidColorBrush(Color.FromRgb(242, 243, 245)), BorderBrush = new System.Windows.Media.SolidColorBrush(Color.FromArgb(85, col.R, col.G, col.B)), BorderThickness = new Thickness(1),
                };
                var inner = new StackPanel { Orientation = Orientation.Horizontal };
                inner.Children.Add(new System.Windows.Shapes.Ellipse { Width = 10, Height = 10, Fill = new System.Windows.Media.SolidColorBrush(col), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
                inner.Children.Add(new TextBlock { Text = r.GetProperty("name").GetString() ?? "", FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(49, 51, 56)) });
                chip.Child = inner;
                roles.Children.Add(chip);
            }
        // The heading is added only when at least one role chip was built, so a profile with no
        // roles shows no empty section.
        if (roles.Children.Count > 0)
        {
            var rolesTitle = T("ยศใน Discord", 12, FontWeights.Bold, Soft);
            rolesTitle.Margin = new Thickness(0, 12, 0, 0);
            info.Children.Add(rolesTitle);
            info.Children.Add(roles);
        }
        panel.Children.Add(info);

        return new Border
        {
            CornerRadius = new CornerRadius(18), Background = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(220, 230, 242)), BorderThickness = new Thickness(1.5),
            Margin = new Thickness(0, 0, 0, 12), Padding = new Thickness(0, 0, 0, 10), Child = panel,
        };
    }

    UIElement ProfilePage()
    {
        var panel = new StackPanel();
        var prof = DiscordProfileCard();
        if (prof != null) panel.Children.Add(prof);
        else
        {
            var st = Section("🪪", "โปรไฟล์");
            // Which message appears depends on myDiscord: a linked account gets a wait note while
            // the profile loads, and an unlinked one gets a pointer to the link card.
            st.Children.Add(T(myDiscord ? "กำลังโหลดโปรไฟล์ Discord… (ขึ้นภายใน 1 นาทีหลังผูกบัญชี)" : "ผูกบัญชี Discord ด้านล่าง แล้วโปรไฟล์ Discord ของคุณจะขึ้นที่นี่", 13, FontWeights.Normal, Soft));
            panel.Children.Add(Card(st));
        }
        panel.Children.Add(DiscordLinkCard());
        panel.Children.Add(LooksPage());
        return panel;
    }

    // Connect the launcher to the Discord: shows the code to type with the bot.
    UIElement DiscordLinkCard()
    {
        var st = Section("🔗", "ผูกบัญชี Discord");
        // This is the same key check as in LoadMyRole. Without a valid key the server calls cannot
        // succeed, so only a sign-in hint is shown.
        bool haveKey = System.Text.RegularExpressions.Regex.IsMatch(cfg.Key ?? "", "^[0-9a-f]{48}$");
        if (!haveKey)
        {
            st.Children.Add(T("เข้าสู่ระบบด้วย Steam ในแอปก่อน แล้วค่อยผูกบัญชี Discord", 13, FontWeights.Normal, Soft));
            return Card(st);
        }
        st.Children.Add(T(myDiscord ? "✅ ผูกบัญชีแล้ว · ยศใน Discord ตรงกับยศในเกมอัตโนมัติ" : "ผูกแล้วยศใน Discord (VIP / ทีมงาน / แอดมิน) จะตรงกับยศในเกมเอง",
            13, FontWeights.SemiBold, myDiscord ? Color.FromRgb(16, 185, 129) : Soft));
        // A non-empty linkCode shows the command box with a copy button; otherwise a button that
        // requests a code is shown.
        if (linkCode != "")
        {
            var box = new Border
            {
                CornerRadius = new CornerRadius(14), Background = new SolidColorBrush(Color.FromRgb(255, 228, 240)), Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 10, 0, 6),
            };
            var inner = new StackPanel();
            inner.Children.Add(T("พิมพ์คำสั่งนี้ในห้องไหนก็ได้ใน Discord ของเซิร์ฟ (ข้อความจะถูกลบให้อัตโนมัติ):", 12.5, FontWeights.Normal, Soft));
            inner.Children.Add(T("!link " + linkCode, 22, FontWeights.Bold, Pink));
            inner.Children.Add(T("รหัสใช้ได้ 10 นาที", 11, FontWeights.Normal, Soft));
            box.Child = inner;
            st.Children.Add(box);
            var copy = new Button { Content = "📋  คัดลอกคำสั่ง", Style = (Style)FindResource("Pill"), HorizontalAlignment = HorizontalAlignment.Left };
            // Errors are swallowed because the clipboard can be locked by another process; in that
            // case the label stays unchanged.
            copy.Click += (_, _) => { try { System.Windows.Clipboard.SetText("!link " + linkCode); copy.Content = "✓ คัดลอกแล้ว"; } catch { } };
            st.Children.Add(copy);
        }
        else
        {
            var btn = new Button { Content = myDiscord ? "🔗  ผูกใหม่ (บัญชีอื่น)" : "🔗  ขอรหัสผูกบัญชี", Style = (Style)FindResource("Pill"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) };
            btn.Click += async (_, _) =>
            {
                // Posts with no body and reads "code" from the reply. Any failure, whether
                // network, JSON or a missing field, clears linkCode so the request button comes
                // back.
                try { var body = await (await roleHttp.PostAsync(RoleUrl("/api/link/code", ""), null)).Content.ReadAsStringAsync(); linkCode = JsonDocument.Parse(body).RootElement.GetProperty("code").GetString() ?? ""; }
                catch { linkCode = ""; }
                // Redrawing the current page is what swaps the button for the code box, since this
                // card is built fresh on each redraw.
                Show(current);
            };
            st.Children.Add(btn);
        }
        return Card(st);
    }

    // Set a player's role on the server, then reload the roles manager.
    async Task SetRole(string steam, string role)
    {
        try
        {
            // The steam id and role are added to the query string after whatever RoleUrl builds,
            // and the POST body is empty.
            var res = await roleHttp.PostAsync(RoleUrl("/api/roles/set", "&steam=" + steam + "&role=" + role), null);
            var body = await res.Content.ReadAsStringAsync();
            // On success, a note about a server restart is added when the new role is admin or the
            // reply mentions admin. On failure, the raw response body is shown as the message.
            roleMsg = res.IsSuccessStatusCode
                ? "ตั้งยศเป็น " + RoleBadge(role).Item2 + " แล้ว" + (role == "admin" || body.Contains("admin") ? " · แอดมินในเกมมีผลหลังรีสตาร์ทเซิร์ฟรอบถัดไป" : "")
                : body;
        }
        catch (Exception e) { roleMsg = "ตั้งยศไม่ได้: " + e.Message; }
        // Runs after success, failure or an exception, so the roles manager always redraws with
        // roleMsg set.
        await LoadRoles();
    }
}
