/*
 * Builds the launcher's friends page as a WPF element tree from cached JSON (friendData,
 * tradeData) and redraws it by reassigning Page.Content after each action. FriendsPage starts
 * LoadFriends when nothing is cached and shows a loading or error line until friendData holds a
 * value. It then stacks the friend-code row, the add-by-code form, any pending warp request, the
 * request tabs, the trade section with its slot picker, and the friend list. friendMsg, friendTab,
 * sendToSteam and sendToName carry state across redraws. HudChanged saves the config, runs the
 * optional HudApply callback, then redraws the HUD page.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using NAudio.Wave;

namespace SolriVan;

public partial class LauncherWindow : Window
{
    UIElement FriendsPage()
    {
        // Gives "" when the key is absent or the value is JSON null; GetString throws for other
        // non-string kinds.
        string Str(JsonElement ch, string key) => ch.TryGetProperty(key, out var v) ? v.GetString() ?? "" : "";
        // Strips every "BP_" and "_C", so "BP_Raptor_C" becomes "Raptor".
        string Dino(string cls) => cls.Replace("BP_", "").Replace("_C", "");

        // A load is started only when there is neither data nor a message, so a stored error
        // message is shown instead of retrying on every redraw.
        if (friendData == null && friendMsg == "") LoadFriends();
        var content = new StackPanel();

        var card = Section("🤝", "เพื่อน");
        if (friendData is not JsonElement d)
        {
            // An empty message means a load is in progress and is shown in Soft; any other message
            // is shown in Pink.
            card.Children.Add(T(friendMsg == "" ? "กำลังโหลด…" : friendMsg, 13, FontWeights.SemiBold, friendMsg == "" ? Soft : Pink));
            content.Children.Add(Card(card));
            return content;
        }
        // The response's own "now" is passed to every Ago call together with each entry's "at"
        // timestamp.
        long now = d.GetProperty("now").GetInt64();
        string code = Str(d, "code");

        // รหัส + คัดลอก
        var idRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 8) };
        idRow.Children.Add(T("รหัสเพื่อนของคุณ  ", 13, FontWeights.Normal, Soft));
        idRow.Children.Add(T(code, 20, FontWeights.Bold, Pink));
        var copy = new Button { Content = "📋 คัดลอก", Style = (Style)FindResource("Pill"), Margin = new Thickness(10, 0, 0, 0) };
        // Clipboard failures are swallowed and the label still changes; a redraw creates a fresh
        // button with the original label.
        copy.Click += (_, _) => { try { Clipboard.SetText(code); } catch { } copy.Content = "✓ คัดลอกแล้ว"; };
        idRow.Children.Add(copy);
        card.Children.Add(idRow);

        // ส่งคำขอ
        var addRow = new DockPanel();
        var box = new TextBox { Height = 34, FontSize = 14, ToolTip = "รหัสเพื่อน เช่น UNI-4F7K" };
        var send = new Button { Content = "ส่งคำขอ", Style = (Style)FindResource("Pill"), Margin = new Thickness(8, 0, 0, 0) };
        send.Click += async (_, _) =>
        {
            // Blank input sends nothing.
            string t = box.Text.Trim();
            if (t == "") return;
            friendMsg = "…"; Page.Content = FriendsPage();
            // A null reply is shown as the friend being offline; known reason codes map to
            // messages and unknown ones to a generic failure, and a reply with neither ok=true nor
            // reason leaves "…" in place.
            var r = await Req("POST", "/friend/add", new { code = t }, Cfg.FETCH_MS);
            if (r is null) friendMsg = "เพื่อนไม่ออนไลน์ในขณะนี้";
            else if (r.Value.TryGetProperty("ok", out var o) && o.GetBoolean()) friendMsg = "✓ ส่งคำขอแล้ว · รอเพื่อนกดรับ";
            else if (r.Value.TryGetProperty("reason", out var rs)) friendMsg = rs.GetString() switch
            { "invalid_code" => "รหัสไม่ถูกต้อง", "self" => "เพิ่มตัวเองไม่ได้", "exists" => "เป็นเพื่อนกันอยู่แล้ว", "full" => "รายชื่อแอดเต็ม", "not_found" => "ไม่พบใครใช้รหัสนี้", "unreachable" => "ส่งถึงเพื่อนไม่ได้ · เพื่อนออฟไลน์", _ => "ไม่สำเร็จ" };
            Page.Content = FriendsPage();
        };
        // send is docked right and added before box so the TextBox, as the last child, fills the
        // remaining width.
        DockPanel.SetDock(send, Dock.Right);
        addRow.Children.Add(send);
        addRow.Children.Add(box);
        card.Children.Add(T("แอดเพื่อนด้วยรหัส", 13, FontWeights.SemiBold));
        card.Children.Add(addRow);
        // Messages starting with "✓" are shown in green and all others in Pink.
        if (friendMsg != "") card.Children.Add(T(friendMsg, 13, FontWeights.SemiBold, friendMsg.StartsWith("✓") ? Color.FromRgb(16, 185, 129) : Pink));
        content.Children.Add(Card(card));

        // 🌀 วาป — คำขอให้วาปมา
        if (friendData is JsonElement wd && wd.TryGetProperty("warpFrom", out var wf) && wf.ValueKind == JsonValueKind.String)
        {
            // This section appears only when warpFrom is a JSON string, and its title is that
            // name.
            var ws = Section("🌀", wf.GetString() + " ขอวาปมาหาคุณ");
            var wrow = new StackPanel { Orientation = Orientation.Horizontal };
            var accept = new Button { Content = "ให้วาปมา", Style = (Style)FindResource("PillPrimary"), Height = 34, Padding = new Thickness(18, 0, 18, 0) };
            accept.Click += async (_, _) => { await WarpPick(wf.GetString() ?? ""); };
            var no = new Button { Content = "ไม่รับ", Style = (Style)FindResource("Pill"), Height = 34, Margin = new Thickness(8, 0, 0, 0) };
            // Declining posts an empty body, then clears the cache and calls LoadFriends.
            no.Click += async (_, _) => { await Req("POST", "/warp/pending", new { }); friendData = null; LoadFriends(); };
            wrow.Children.Add(accept); wrow.Children.Add(no);
            ws.Children.Add(wrow);
            content.Children.Add(Card(ws));
        }

        // คำขอเป็นเพื่อน + ปาร์ตี้ — tab row: เลือก tab แล้วเนื้อหาที่เกี่ยวข้องลงกล่องด้านล่าง
        var inReq = d.GetProperty("incoming").EnumerateArray().ToList();
        // GetProperty throws KeyNotFoundException if incoming, outgoing or party is missing.
        var outReq = d.GetProperty("outgoing").EnumerateArray().ToList();
        var party = d.GetProperty("party").EnumerateArray().ToList();
        var tabRow = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        tabRow.Children.Add(RequestTab("📨", "คำขอเป็นเพื่อน", inReq.Count, "in", true));
        tabRow.Children.Add(RequestTab("📤", "คำขอที่ส่งไป", outReq.Count, "out"));
        // The party tab is added only when the party list is non-empty.
        if (party.Count > 0) tabRow.Children.Add(RequestTab("🎮", "คนในปาร์ตี้", party.Count, "party"));
        card.Children.Add(tabRow);

        // Only the selected tab's list is rendered, and any other friendTab value renders none of
        // them.
        if (friendTab == "in")
        {
            var reqCard = Section("📨", $"คำขอเป็นเพื่อน ({inReq.Count})");
            if (inReq.Count == 0) reqCard.Children.Add(T("ยังไม่มีคำขอ", 13, FontWeights.Normal, Soft));
            foreach (var ch in inReq)
            {
                // s and n are per-iteration locals so each button's lambda keeps its own person.
                string s = Str(ch, "steam"), n = Str(ch, "name");
                reqCard.Children.Add(PersonRow(Str(ch, "avatar"), n, "ขอเป็นเพื่อน " + Ago(ch.GetProperty("at").GetInt64(), now),
                    RoundButton("✓", Color.FromRgb(16, 185, 129), "รับเป็นเพื่อน", async () => { await Respond(s, n, true); }),
                    RoundButton("✕", Color.FromRgb(244, 63, 94), "ปฏิเสธ", async () => { await Respond(s, n, false); })));
            }
            content.Children.Add(Card(reqCard));
        }
        else if (friendTab == "out")
        {
            var outCard = Section("📤", $"คำขอที่ส่งไป ({outReq.Count})");
            if (outReq.Count == 0) outCard.Children.Add(T("ยังไม่ได้ส่งคำขอให้ใคร", 13, FontWeights.Normal, Soft));
            foreach (var ch in outReq)
            {
                string s = Str(ch, "steam"), n = Str(ch, "name");
                outCard.Children.Add(PersonRow(Str(ch, "avatar"), n, "ส่งไป " + Ago(ch.GetProperty("at").GetInt64(), now) + " · รออีกฝ่ายกดรับ",
                    RoundButton("✕", Color.FromRgb(244, 63, 94), "ยกเลิกคำขอ", async () => { await CancelOut(s, n); })));
            }
            content.Children.Add(Card(outCard));
        }
        else if (friendTab == "party")
        {
            var partyCard = Section("🎮", "อยู่ปาร์ตี้เดียวกันในเกม · ยังไม่ได้เป็นเพื่อน");
            foreach (var ch in party)
            {
                string s = Str(ch, "steam"), n = Str(ch, "name");
                partyCard.Children.Add(PersonRow(Str(ch, "avatar"), n, "อยู่ปาร์ตี้เดียวกัน",
                    RoundButton("+", Color.FromRgb(59, 130, 246), "ส่งคำขอเป็นเพื่อน", async () => { await AddFriend(s, n); })));
            }
            content.Children.Add(Card(partyCard));
        }

        // Trade ⇄ — โต + mutation; เบิกออกมาเกิดที่คนรับ
        if (tradeData is JsonElement td)
        {
            var tr = Section("🤝", "Trade (ฟรี)");
            int tn = 0;
            bool room = td.GetProperty("room").GetInt32() > 0;
            foreach (var ch in td.GetProperty("incoming").EnumerateArray())
            {
                long id = ch.GetProperty("id").GetInt64(); string who = Str(ch, "name"), cls = Dino(Str(ch, "cls"));
                // growth is a fraction, so 0.456 × 100 = 45.6 rounds to 46.
                int g = (int)Math.Round(ch.GetProperty("growth").GetDouble() * 100);
                // While CheckLeft is positive, the row shows a countdown with no buttons;
                // afterwards accept appears only if the "room" count is above zero, otherwise only
                // reject.
                int left = CheckLeft(ch);
                tr.Children.Add(left > 0 ? TradeRow($"{who} ส่ง {cls} (โต {g}%) ให้คุณ  ·  🔍 กำลังตรวจสอบ {left} วิ")
                    : room ? TradeRow($"{who} ส่ง {cls} (โต {g}%) ให้คุณ", ("รับเข้าคลัง", async () => { await TradeAnswer(id, "accept"); }), ("ปฏิเสธ", async () => { await TradeAnswer(id, "reject"); }))
                    : TradeRow($"{who} ส่ง {cls} (โต {g}%) ให้คุณ · คลังเต็ม", ("ปฏิเสธ", async () => { await TradeAnswer(id, "reject"); })));
                // tn counts incoming and outgoing rows, and the Trade card is added only when it
                // is above zero.
                tn++;
            }
            foreach (var ch in td.GetProperty("outgoing").EnumerateArray())
            {
                long id = ch.GetProperty("id").GetInt64();
                int left = CheckLeft(ch);
                tr.Children.Add(left > 0 ? TradeRow($"ส่ง {Dino(Str(ch, "cls"))} ให้ {Str(ch, "name")} · เขากดรับแล้ว  ·  🔍 กำลังตรวจสอบ {left} วิ")
                    : TradeRow($"ส่ง {Dino(Str(ch, "cls"))} ให้ {Str(ch, "name")} · รอเขากดรับ", ("ยกเลิก", async () => { await CancelTrade(id); })));
                tn++;
            }
            if (tn > 0)
            {
                // expireH is shown in hours as the time after which an unanswered dino returns to
                // its sender.
                tr.Children.Add(T($"ไดโนย้ายพร้อมทุกอย่าง (การโต mutation Gen Prime สถานะ สารอาหาร สกิน) · เบิกออกมาจะเกิดตรงที่คนรับอยู่ · ไม่ตอบใน {td.GetProperty("expireH").GetInt32()} ชม. ไดโนกลับคืนคนส่ง", 11.5, FontWeights.Normal, Soft));
                content.Children.Add(Card(tr));
            }
            // slot picker
            if (sendToSteam != null)
            {
                // The picker stays open as long as sendToSteam is set.
                var pick = Section("📦", $"Trade ให้ {sendToName} · เลือกไดโนในคลัง");
                var slots = td.GetProperty("slots").EnumerateArray().ToList();
                // With no slots the hint is shown, but the empty grid and the close button are
                // still added.
                if (slots.Count == 0) pick.Children.Add(T("ไม่มีไดโนในคลังที่ส่งได้ · ฝากไดโนเข้าคลังก่อน", 13, FontWeights.Normal, Soft));
                var grid = new WrapPanel();
                foreach (var ch in slots)
                {
                    long sid = ch.GetProperty("id").GetInt64(); string cls = Dino(Str(ch, "cls")); int g = (int)Math.Round(ch.GetProperty("growth").GetDouble() * 100);
                    // The target is copied into locals at build time for the click handlers; the
                    // null check above makes sendToSteam non-null here.
                    string to = sendToSteam!; string toName = sendToName ?? "";
                    // Any gender value other than "Female" shows ♂.
                    var b = new Button { Content = $"{cls}  ·  โต {g}%  {(Str(ch, "gender") == "Female" ? "♀" : "♂")}", Style = (Style)FindResource("Pill"), Margin = new Thickness(0, 0, 8, 8) };
                    b.Click += async (_, _) => { await SendTrade(cls, toName, g, sid, to); };
                    grid.Children.Add(b);
                }
                pick.Children.Add(grid);
                var closeBtn = new Button { Content = "ปิด", Style = (Style)FindResource("Pill"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
                // Closing clears the target and reloads, so the picker is absent after the reload.
                closeBtn.Click += (_, _) => { sendToSteam = null; LoadFriends(); };
                pick.Children.Add(closeBtn);
                content.Children.Add(Card(pick));
            }
        }

        // รายชื่อเพื่อน
        string friendSummary = $"รายชื่อเพื่อน ({d.GetProperty("friends").GetArrayLength()}/{d.GetProperty("max").GetInt32()})";
        // The title shows the friend count against the server's "max".
        var listCard = Section("👥", friendSummary);
        // Online friends come first, and each group is ordered by most recent lastSeen.
        var friends = d.GetProperty("friends").EnumerateArray().OrderByDescending(f => f.GetProperty("online").GetBoolean()).ThenByDescending(f => f.GetProperty("lastSeen").GetInt64()).ToList();
        if (friends.Count == 0)
            listCard.Children.Add(T("ยังไม่มีเพื่อน · ส่งรหัสของคุณให้เพื่อน หรือแอดจากคนในปาร์ตี้", 13, FontWeights.Normal, Soft));
        foreach (var ch in friends)
        {
            string steam = Str(ch, "steam"), name = Str(ch, "name"), cls = Str(ch, "cls"), role = Str(ch, "role");
            // Look.Parse reads appearance data from the same friend element, which FriendCard then
            // receives.
            bool act = ch.GetProperty("online").GetBoolean(); var look = Look.Parse(ch);
            listCard.Children.Add(FriendCard(steam, name, cls, role, act, ch.GetProperty("lastSeen").GetInt64(), now, look, Str(ch, "avatar")));
        }
        content.Children.Add(Card(listCard));
        return content;
    }

    /// <summary>
    /// Optional callback run after a HUD setting changes; HudChanged does nothing extra when it is
    /// null.
    /// </summary>
    public Action? HudApply { get; set; }
    public Func<System.Windows.Media.Imaging.BitmapSource>? HudSnapshot { get; set; }

    void HudChanged()
    {
        // The config is saved before HudApply runs and before the HUD page is redrawn from it.
        cfg.Save();
        HudApply?.Invoke();
        Page.Content = HudPage();
    }
}
