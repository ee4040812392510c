/*
 * Loads the role list and the storage listing over HTTP into window fields, keeping a cloned JSON
 * root on success, or null plus the response body as a message on failure. After each fetch the
 * matching page is rebuilt only if it is the one on screen.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;

namespace SolriVan;

public partial class LauncherWindow : Window
{
    private async Task LoadRoles()
    {
        try
        {
            using var resp = await roleHttp.GetAsync(RoleUrl("/api/roles", ""));
            if (resp.IsSuccessStatusCode)
                roleList = JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement.Clone();
            else roleList = null;
            if (!resp.IsSuccessStatusCode)
                roleMsg = await resp.Content.ReadAsStringAsync();
        }
        catch { roleMsg = "เชื่อมต่อเซิร์ฟไม่ได้"; }
        if (current == "roles") Page.Content = RolesPage();
    }

    private async Task LoadStorage(bool quiet = false)
    {
        string raw = "";
        try
        {
            // A six-second timeout turns a stalled server into the catch branch.
            using var c = new HttpClient(); c.Timeout = TimeSpan.FromSeconds(6);
            using var resp = await c.GetAsync(StorageUrl("", -1));
            raw = await resp.Content.ReadAsStringAsync();
            if (resp.IsSuccessStatusCode)
                storage = JsonDocument.Parse(raw).RootElement.Clone();
            else storage = null;
            if (!resp.IsSuccessStatusCode)
                storageMsg = raw;
        }
        catch { storage = null; storageMsg = "เชื่อมต่อเซิร์ฟไม่ได้"; }
        // A quiet poll redraws only when the answer differs from what is drawn.
        if (quiet && raw + storageMsg == storageDrawn) return;
        // Body and message are recorded together, so the next quiet poll compares both.
        storageDrawn = raw + storageMsg;
        if (current == "storage") Page.Content = StoragePage();
    }
}
