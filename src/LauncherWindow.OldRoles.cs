/*
 * Fetches the role list into roleList, stores an error text in roleMsg, and redraws the roles page
 * if it is open.
 */
using System.Text.Json;
using System.Threading.Tasks;

namespace SolriVan;

public partial class LauncherWindow
{
    private async Task LoadRoles()
    {
        try
        {
            var res = await roleHttp.GetAsync(RoleUrl("/api/roles", ""));
            using var doc = res.IsSuccessStatusCode ? JsonDocument.Parse(await res.Content.ReadAsStringAsync()) : null;
            // Clone keeps the data usable after doc is disposed, and a failed status leaves
            // roleList null.
            roleList = doc?.RootElement.Clone();
            if (!res.IsSuccessStatusCode) roleMsg = await res.Content.ReadAsStringAsync();
        }
        catch { roleMsg = "เชื่อมต่อเซิร์ฟไม่ได้"; }
        if (current == "roles") Page.Content = RolesPage();
    }
}
