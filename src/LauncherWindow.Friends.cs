/*
 * Keeps friend and trade state in step with the role server. LoadFriends fetches both lists, turns
 * newly closed trades into a status line, updates the request badge and redraws the open friends
 * page. FriendAct posts an action and then calls LoadFriends, which polls every second while a
 * trade is checking.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace SolriVan;

public partial class LauncherWindow
{
    JsonElement? friendData, tradeData;
    string? sendToSteam = null, sendToName = "";
    /// <summary>
    /// Newest trade result time already shown; only later results change the message.
    /// </summary>
    long seenResult;
    bool fastPoll;

    async Task LoadFriends()
    {
        try
        {
            var r = await roleHttp.GetAsync(RoleUrl("/api/friends"));
            var sent = await r.Content.ReadAsStringAsync();
            if (r.IsSuccessStatusCode) friendData = JsonDocument.Parse(sent).RootElement.Clone();
            else friendMsg = sent;

            // Newly closed trades leave an outcome line.
            var rt = await roleHttp.GetAsync(RoleUrl("/api/trade"));
            if (rt.IsSuccessStatusCode)
                tradeData = JsonDocument.Parse(await rt.Content.ReadAsStringAsync()).RootElement.Clone();
            // Oldest first, so the newest unseen result wins: unseen results at 5 and 9 leave
            // seenResult at 9 and show the text of 9.
            if (tradeData is { } t && t.TryGetProperty("results", out var results))
                foreach (var o in results.EnumerateArray().OrderBy(x => x.GetProperty("at").GetInt64()))
                    if (o.GetProperty("at").GetInt64() > seenResult)
                    {
                        seenResult = o.GetProperty("at").GetInt64();
                        friendMsg = (o.GetProperty("ok").GetBoolean() ? "✓ " : "") + o.GetProperty("text").GetString();
                    }
        }
        catch { friendMsg = "เชื่อมต่อเซิร์ฟไม่ได้"; }

        int pending = friendData is { } fd && fd.TryGetProperty("incoming", out var inc) ? inc.GetArrayLength() : 0;
        FriendsBadge.Visibility = pending > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Counts above 99 show as 99+.
        FriendsBadgeText.Text = pending > 99 ? "99+" : pending.ToString();

        if (current == "friends") Page.Content = FriendsPage();

        if (!fastPoll && current == "friends" && Checking())
        {
            // Cleared before reloading so that load can queue the next one.
            fastPoll = true;
            _ = Dispatcher.InvokeAsync(async () => { await Task.Delay(1000); fastPoll = false; await LoadFriends(); });
        }
    }

    bool Checking()
    {
        if (tradeData is not { } t) return false;
        // GetProperty throws if either array is missing.
        return t.GetProperty("incoming").EnumerateArray().Concat(t.GetProperty("outgoing").EnumerateArray())
            .Any(o => o.TryGetProperty("checking", out var c) && c.GetInt32() > 0);
    }

    static int CheckLeft(JsonElement o) => o.TryGetProperty("checking", out var c) ? c.GetInt32() : 0;

    async Task FriendAct(string action, string extra, string ok, string area = "friends")
    {
        try
        {
            var r = await roleHttp.PostAsync(RoleUrl($"/api/{area}/" + action, extra), null);
            var s = await r.Content.ReadAsStringAsync();
            friendMsg = r.IsSuccessStatusCode ? "✓ " + ok : s;
        }
        catch { friendMsg = "ส่งไม่สำเร็จ ลองใหม่อีกครั้ง"; }
        await LoadFriends();
    }

    static System.Windows.Media.Geometry? ParseOrNull(string data)
    {
        // Bad path data yields null instead of throwing.
        try { var g = System.Windows.Media.Geometry.Parse(data); g.Freeze(); return g; }
        catch { return null; }
    }
}
