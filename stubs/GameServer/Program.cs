// Stand-in for the game's community server. It is not that server: no game runs behind it. It
// answers the HTTP routes, the two server-sent-event streams and the UDP voice relay that the
// desktop program uses, from a small in-memory state (State.cs) that the requests change, so the
// program's code can run against 127.0.0.1. Top-ups are paid with real money on a web shop that
// does not exist here: wallets start empty and nothing fills them.
//
//   dotnet run --project stubs/GameServer -- --urls http://127.0.0.1:8080 [--voice-port 7790] [--app SolriVan.exe]
//
// --voice-port 0 turns the voice relay off. --app names a published program: the installer and the
// updater download it from /overlay/SolriVan.exe, and version.json gives its hash and file version.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using AsmResolver.PE;
using AsmResolver.PE.Win32Resources.Version;
using GameServer;
using Microsoft.AspNetCore.WebUtilities;

StandIn.Build(args).Run();

namespace GameServer
{
    public static class StandIn
    {
        // Paths of the routes whose names the launcher code chose (LoadShop, StorageUrl/StorageAction, Req).
        public const string ShopPath = "/api/shop", StoragePath = "/api/storage", ReqBase = "/api";
        public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public static WebApplication Build(string[] args)
        {
            var st = new State();
            var b = WebApplication.CreateBuilder(args);
            b.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping);
            int voicePort = b.Configuration.GetValue("voice-port", 7790);
            b.Services.AddHostedService(sp => new VoiceRelay(voicePort, sp.GetRequiredService<ILogger<VoiceRelay>>()));
            var exe = b.Configuration["app"] is { } path ? File.ReadAllBytes(path) : null;
            var app = b.Build();
            Map(app, st, exe);
            return app;
        }

        static IResult Text(string s, int code = 200) => Results.Text(s, "text/plain; charset=utf-8", Encoding.UTF8, code);
        static IResult J(object o) => Results.Json(o, Json);
        static string Q(HttpContext c, string k) => c.Request.Query[k].ToString();
        static double Num(HttpContext c, string k) => double.TryParse(Q(c, k), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : double.NaN;
        static object LookOf(Player p) => new { frame = p.Frame, color = p.Color, sup = p.SupUntil > State.Now, kill = p.Kill };
        static object SlotJson(Stored s) => new { id = s.Id, cls = s.D.Cls, growth = s.D.Growth, gender = s.D.Gender, gen = s.D.Gen, prime = s.D.Prime, mutations = s.D.Mutations, at = s.At };
        static readonly string[] Roles = ["player", "vip", "staff", "admin", "owner"];

        static void Map(WebApplication app, State st, byte[]? exe)
        {
            // Runs f for the player behind the token (query "token", or "key"), under the state lock.
            IResult As(HttpContext c, Func<Player, IResult> f, string key = "token")
            {
                lock (st.Gate)
                {
                    st.Tick();
                    var p = st.ByToken(Q(c, key));
                    return p is null ? Text("เซสชันหมดอายุ · เข้าสู่ระบบด้วย Steam ใหม่", 403) : f(p);
                }
            }
            IResult Open(Func<IResult> f) { lock (st.Gate) { st.Tick(); return f(); } }

            // ---------------- 1. HUD and live feeds
            app.MapGet("/api/public", () => Open(() =>
            {
                var g = st.InGame.ToList();
                return J(new
                {
                    online = g.Count, max = 100, status = "online", discord = "https://discord.gg/EXAMPLE", website = "https://community.example",
                    news = st.News.ToList(),
                    species = g.GroupBy(p => p.Dino!.Cls).ToDictionary(x => x.Key, x => x.Count()),
                    // the best Prime dinos in game: most Prime flags first, then growth
                    primeTop = g.Where(p => p.Dino!.Prime.Contains('1')).OrderByDescending(p => p.Dino!.Prime.Count(ch => ch == '1'))
                        .ThenByDescending(p => p.Dino!.Growth).Take(3)
                        .Select(p => new { cls = p.Dino!.Cls, growth = p.Dino.Growth, look = LookOf(p), star = p.Avatar }).ToList(),
                });
            }));
            app.MapGet("/api/ai", (HttpContext c) => As(c, _ => J(new { a = st.Ai.Select(a => new { c = a.Cls, x = a.X, y = a.Y }).ToList() }), "key"));
            app.MapGet("/api/food", (HttpContext c) => As(c, _ => J(new { live = st.Food.Count > 0, f = st.Food.Select(f => new object[] { f.Name, f.X, f.Y }).ToList() }), "key"));
            app.MapGet("/api/me", (HttpContext c) => As(c, p => Q(c, "id") != p.Steam ? Text("เซสชันหมดอายุ", 403) : J(MePayload(st, p)), "key"));
            app.MapGet("/api/me/stream", async (HttpContext c) =>
            {
                Player? p; lock (st.Gate) p = st.ByToken(Q(c, "key"));
                if (p is null || Q(c, "id") != p.Steam) { c.Response.StatusCode = 403; await c.Response.WriteAsync("เซสชันหมดอายุ"); return; }
                await Sse(c, () => { lock (st.Gate) { st.Tick(); return JsonSerializer.Serialize(MePayload(st, p), Json); } }, 1000);
            });
            app.MapGet("/api/events/stream", async (HttpContext c) =>
            {
                Player? p; long last;
                lock (st.Gate) { p = st.ByToken(Q(c, "key")); last = st.Events.Count > 0 ? st.Events[^1].Id : 0; }
                if (p is null) { c.Response.StatusCode = 403; await c.Response.WriteAsync("เซสชันหมดอายุ"); return; }
                await Sse(c, () =>
                {
                    lock (st.Gate)
                    {
                        var fresh = st.Events.Where(e => e.Id > last).ToList();
                        if (fresh.Count == 0) return null;
                        last = fresh[^1].Id;
                        return JsonSerializer.Serialize(fresh.Select(e => new { kind = e.Kind, text = e.Text }), Json);
                    }
                }, 500);
            });
            app.MapGet("/api/events/live", () => Open(() =>
                J(st.Live.Select(e => new { type = e.Type, x = e.X, y = e.Y, leftSec = (e.Until - State.Now) / 1000 }).ToList())));

            // ---------------- 2. Map and admin (403 = not staff; the only admin check the map makes)
            app.MapMethods("/api/admin/{**path}", ["GET", "POST"], (HttpContext c, string path) => As(c, p => AdminCall(st, c, p, path)));

            // ---------------- 3. Launcher: roles, Discord link, online list
            app.MapGet("/api/roles/me", (HttpContext c) => As(c, p =>
            {
                var d = new Dictionary<string, object?> { ["role"] = p.Role, ["discord"] = p.Discord, ["canGive"] = CanGive(p), ["canEdit"] = CanEdit(p) };
                if (p.Discord)
                    d["dc"] = new { avatar = p.Avatar, name = p.Name, username = p.Name.ToLowerInvariant().Replace(" ", ""), joined = 1704067200000L,
                        roles = new[] { new { color = "#F59E0B", name = p.Role } } };
                return J(d);
            }));
            app.MapGet("/api/roles", (HttpContext c) => As(c, p => !State.Staff(p) ? Text("เฉพาะทีมงานขึ้นไป", 403)
                : J(st.Players.Values.Where(x => x.Role != "player").Select(x => new { steam = x.Steam, role = x.Role, name = x.Name, discord = x.Discord }).ToList())));
            app.MapPost("/api/roles/set", (HttpContext c) => As(c, p =>
            {
                string steam = Q(c, "steam"), role = Q(c, "role");
                if (!Regex.IsMatch(steam, @"^7656119\d{10}$") || !Roles.Contains(role)) return Text("Steam ID หรือยศไม่ถูกต้อง", 400);
                var t = st.Ensure(steam);
                if (!CanGive(p).Contains(role)) return Text("คุณให้ยศนี้ไม่ได้", 403);
                if (steam == State.PrimaryOwner && p.Steam != State.PrimaryOwner) return Text("เปลี่ยนยศเจ้าของหลักไม่ได้", 403);
                if (t.Role != "player" && t != p && !CanEdit(p).Contains(t.Role)) return Text("คุณเปลี่ยนยศของคนนี้ไม่ได้", 403);
                t.Role = role;
                return Text("ok " + role);
            }));
            app.MapPost("/api/link/code", (HttpContext c) => As(c, p =>
            {
                p.LinkCode = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(3));
                return J(new { code = p.LinkCode });
            }));
            app.MapGet("/api/online", () => Open(() => J(st.InGame.Select(p => new { name = p.Name, role = p.Role }).ToList())));
            app.MapGet("/api/stats", () => Open(() =>
            {
                long now = State.Now;
                return J(new
                {
                    players = st.Players.Values.Where(p => p.Name != "").Select(p =>
                    {
                        long life = p.Dino is { } d ? (now - d.SpawnedAt) / 1000 : 0;
                        return new { name = p.Name, kills = p.KillCount, deaths = p.DeathCount, playSec = p.PlaySec + life, bestLifeSec = p.BestLifeSec, lifeSec = life };
                    }).ToList(),
                });
            }));

            // ---------------- looks (frames, name colours, kill cards)
            app.MapGet("/api/look", (HttpContext c) => As(c, p => J(new
            {
                frame = p.Frame, color = p.Color, kill = p.Kill, supUntil = p.SupUntil,
                frames = st.OwnedFrames(p).ToArray(), colors = st.OwnedColors(p).ToArray(), kills = st.OwnedKills(p).ToArray(),
            })));
            app.MapGet("/api/look/set", (HttpContext c) => As(c, p =>
            {
                // absent = unchanged, empty = clear, anything else must be owned
                var q = c.Request.Query;
                foreach (var (k, owned) in new[] { ("frame", st.OwnedFrames(p)), ("color", st.OwnedColors(p)), ("kill", st.OwnedKills(p)) })
                    if (q.ContainsKey(k) && Q(c, k) != "" && !owned.Contains(Q(c, k))) return Text("ยังไม่ได้ปลดล็อกชิ้นนี้ · ซื้อได้ที่ร้านค้า", 400);
                if (q.ContainsKey("frame")) p.Frame = Q(c, "frame");
                if (q.ContainsKey("color")) p.Color = Q(c, "color");
                if (q.ContainsKey("kill")) p.Kill = Q(c, "kill");
                return Text("ok");
            }));

            // ---------------- revive and dino storage
            app.MapGet("/api/revive", (HttpContext c) => As(c, p =>
            {
                long now = State.Now;
                return J(new
                {
                    cards = p.ReviveCards, slots = p.Storage.Count, limit = st.StorageLimit(p), allowed = true,
                    deaths = p.Deaths.Where(d => now - d.T < 86_400_000).OrderByDescending(d => d.T).Select(d => new
                    {
                        cls = d.D.Cls, key = d.Key, blocked = Blocked(d), gen = d.D.Gen, cost = d.D.Gen, entomb = d.Entomb, t = d.T,
                        prime = d.D.Prime, mutations = d.D.Mutations, gender = d.D.Gender, growth = d.D.Growth,
                    }).ToList(),
                });
            }));
            app.MapPost("/api/revive/use", (HttpContext c) => As(c, p =>
            {
                var d = p.Deaths.FirstOrDefault(x => x.Key == Q(c, "death") && State.Now - x.T < 86_400_000);
                if (d is null) return Text("ไม่พบไดโนตัวนี้ในรายการที่ชุบได้", 404);
                if (Blocked(d) != "") return Text(Blocked(d), 400);
                if (p.ReviveCards < d.D.Gen) return Text($"ใบชุบไม่พอ (ต้องใช้ {d.D.Gen} ใบ)", 400);
                if (p.Storage.Count >= st.StorageLimit(p)) return Text("คลังเต็ม เคลียร์ช่องก่อน", 400);
                var dino = d.D.Copy(); dino.Health = dino.Stamina = dino.Hunger = dino.Thirst = 1; dino.RevivedAt = State.Now;
                p.Deaths.Remove(d); p.ReviveCards -= d.D.Gen;
                p.Storage.Add(new Stored(st.NextId(), dino, State.Now));
                return Text("ok");
            }));
            app.MapGet(StoragePath, (HttpContext c) => As(c, p => J(new
            {
                slots = p.Storage.Select(SlotJson).ToList(), limit = st.StorageLimit(p), cooldownMs = 0, pending = false,
            })));
            app.MapPost(StoragePath + "/{action}", (HttpContext c, string action) => As(c, p => StorageCall(st, c, p, action)));

            // ---------------- shop, bag, codes
            app.MapGet(ShopPath, (HttpContext c) => As(c, p =>
            {
                ResetSold(p);
                return J(new
                {
                    wallet = new { fossil = p.Fossil, couple = p.Coupon },
                    bag = new Dictionary<string, int>(p.Bag),
                    items = State.Catalog.Select(ItemJson).ToList(),
                    looks = new { frames = st.OwnedFrames(p).ToArray(), colors = st.OwnedColors(p).ToArray(), kills = st.OwnedKills(p).ToArray() },
                    limits = new Dictionary<string, int>(p.Sold),
                    mine = (string?)null, ends = new Dictionary<string, long>(), tiers = State.Tiers,
                });
            }));
            app.MapPost("/api/shop/buy", (HttpContext c) => As(c, p => Buy(st, c, p)));
            app.MapPost("/api/carcass/use", (HttpContext c) => As(c, p =>
            {
                var kind = Q(c, "kind");
                if (p.Bag.GetValueOrDefault(kind) <= 0) return Text($"ไม่มี {kind} ในกระเป๋า", 400);
                if (p.Dino is null) return Text("ต้องอยู่ในเกมก่อน แล้วค่อยกดใช้", 400);
                if (--p.Bag[kind] == 0) p.Bag.Remove(kind);
                return Text("ok");
            }));
            app.MapPost("/api/codes/redeem", (HttpContext c) => As(c, p =>
            {
                var code = Q(c, "code").Trim().ToUpperInvariant();
                if (!st.Codes.TryGetValue(code, out var gift)) return Text("โค้ดไม่ถูกต้อง", 404);
                if (p.UsedCodes.Contains(code)) return Text("ใช้โค้ดนี้ไปแล้ว", 400);
                if (gift.Name == "Nutrients")
                {
                    if (p.Dino is null) return Text("ต้องอยู่ในเกมก่อน", 400);
                    p.Dino.Hunger = p.Dino.Thirst = 1;
                }
                else p.Bag[gift.Name] = p.Bag.GetValueOrDefault(gift.Name) + Math.Max(1, gift.Count);
                p.UsedCodes.Add(code);
                return Text($"x:{gift.Name}:{gift.Count}");
            }));

            // ---------------- skin colours
            app.MapGet("/api/skin", (HttpContext c) => As(c, p => J(SkinJson(p))));
            app.MapPost("/api/skin/{action}", (HttpContext c, string action) => As(c, p => SkinCall(st, c, p, action)));
            app.MapGet("/site/{file}", (string file) => Regex.IsMatch(file, @"^skin-[A-Za-z0-9_]+\.json$")
                ? J(new { adult = 3, juvenileToAdult = 0.6, juvenile = true, hatchling = true, hatchlingToJuvenile = 0.25, uv = new { offset = new[] { 0.0, 0.0 }, scale = new[] { 1.0, 1.0 } } })
                : Results.NotFound());

            // ---------------- friends, warp requests, trade
            app.MapGet("/api/friends", (HttpContext c) => As(c, p => J(FriendsJson(st, p))));
            app.MapPost("/api/friends/{action}", (HttpContext c, string action) => As(c, p => FriendCall(st, c, p, action)));
            app.MapGet("/api/trade", (HttpContext c) => As(c, p =>
            {
                long now = State.Now;
                int Left(Trade t) => t.CheckUntil > 0 ? (int)Math.Ceiling((t.CheckUntil - now) / 1000.0) : 0;
                return J(new
                {
                    room = st.StorageLimit(p) - p.Storage.Count,
                    incoming = st.Trades.Where(t => t.To == p.Steam).Select(t => new { id = t.Id, name = st.Players[t.From].Name, cls = t.Slot.D.Cls, growth = t.Slot.D.Growth, checking = Left(t) }).ToList(),
                    outgoing = st.Trades.Where(t => t.From == p.Steam).Select(t => new { id = t.Id, cls = t.Slot.D.Cls, name = st.Players[t.To].Name, checking = Left(t) }).ToList(),
                    slots = p.Storage.Select(s => new { id = s.Id, cls = s.D.Cls, growth = s.D.Growth, gender = s.D.Gender }).ToList(),
                    expireH = 24,
                    results = p.Results.Select(r => new { at = r.At, ok = r.Ok, text = r.Text }).ToList(),
                });
            }));
            app.MapPost("/api/trade/{action}", (HttpContext c, string action) => As(c, p => TradeCall(st, c, p, action)));
            // JSON-bodied requests (friend code, warp decline): {ok:true} or {reason}
            app.MapPost(ReqBase + "/friend/add", async (HttpContext c) =>
            {
                var code = (await Body(c)) is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty("code", out var v) ? v.GetString() ?? "" : "";
                return As(c, p =>
                {
                    var t = st.Players.Values.FirstOrDefault(x => string.Equals(x.FriendCode, code.Trim(), StringComparison.OrdinalIgnoreCase));
                    var reason = code.Trim() == "" ? "invalid_code" : AddRequest(st, p, t);
                    return reason is null ? J(new { ok = true }) : J(new { ok = false, reason });
                });
            });
            app.MapPost(ReqBase + "/warp/pending", (HttpContext c) => As(c, p => { DeclineWarp(st, p); return J(new { ok = true }); }));
            app.MapPost("/api/warp/accept", (HttpContext c) => As(c, p => AcceptWarp(st, p)));

            // ---------------- 4. setup, configuration, error uploads
            app.MapPost("/api/auth/steam", async (HttpContext c) =>
            {
                var body = await new StreamReader(c.Request.Body).ReadToEndAsync();
                var q = QueryHelpers.ParseQuery(body.Trim().TrimStart('?'));
                var m = Regex.Match(q.TryGetValue("openid.claimed_id", out var id) ? id.ToString() : "", @"^https://steamcommunity\.com/openid/id/(7656119\d{10})$");
                if (!m.Success || !(q.TryGetValue("openid.mode", out var mode) && mode == "id_res")) return Text("ยืนยันตัวตนกับ Steam ไม่ผ่าน", 403);
                return J(new { steam = m.Groups[1].Value, token = st.SignIn(m.Groups[1].Value) });
            });
            app.MapPost("/api/auth/steam/code", (HttpContext c) =>
            {
                var code = Q(c, "code");
                if (!Regex.IsMatch(code, "^[0-9a-f]{32}$")) return Text("รหัสไม่ถูกต้อง", 400);
                // a stand-in: the code maps to a Steam id deterministically
                var steam = (76561190000000000UL + Convert.ToUInt64(code[..15], 16) % 10_000_000_000UL).ToString(CultureInfo.InvariantCulture);
                return J(new { steam, token = st.SignIn(steam) });
            });
            app.MapGet("/api/app/config", () => J(new { bagOpen = true, playQuota = new Dictionary<string, int> { ["Tyrannosaurus"] = 4, ["Triceratops"] = 10 } }));
            app.MapPost("/api/app/report", async (HttpContext c) =>
            {
                if (!State.WellFormed(Q(c, "key"))) return Text("no key", 403);
                var text = await new StreamReader(c.Request.Body).ReadToEndAsync();
                lock (st.Gate) { st.Reports.Add(text); if (st.Reports.Count > 200) st.Reports.RemoveAt(0); }
                return Text("ok");
            });

            // ---------------- 5. install and updates: the --app file, else the running version (the program
            // has no <Version>), so no update is offered
            if (exe is null)
            {
                app.MapGet("/overlay/version.json", () => J(new { version = "1.0.0.0", sha256 = "", display = "1.0.0" }));
                return;
            }
            var ver = VersionInfoResource.FromDirectory(PEImage.FromBytes(exe).Resources!)!.FixedVersionInfo.FileVersion;
            var sha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(exe)).ToLowerInvariant();
            app.MapGet("/overlay/version.json", () => J(new { version = ver.ToString(), sha256 = sha, display = ver.ToString(3) }));
            app.MapGet("/overlay/SolriVan.exe", () => Results.Bytes(exe, "application/octet-stream"));
        }

        static async Task Sse(HttpContext c, Func<string?> next, int everyMs)
        {
            c.Response.ContentType = "text/event-stream";
            c.Response.Headers.CacheControl = "no-cache";
            var ct = c.RequestAborted;
            var quiet = DateTime.UtcNow;
            try
            {
                await c.Response.WriteAsync(": open\n\n", ct);
                await c.Response.Body.FlushAsync(ct);
                while (!ct.IsCancellationRequested)
                {
                    var line = next();
                    if (line != null) { await c.Response.WriteAsync("data: " + line + "\n\n", ct); quiet = DateTime.UtcNow; }
                    else if (DateTime.UtcNow - quiet > TimeSpan.FromSeconds(15)) { await c.Response.WriteAsync(": ping\n\n", ct); quiet = DateTime.UtcNow; }
                    await c.Response.Body.FlushAsync(ct);
                    await Task.Delay(everyMs, ct);
                }
            }
            catch (OperationCanceledException) { }
            catch (IOException) { }
        }

        static async Task<JsonElement?> Body(HttpContext c)
        {
            try { return (await JsonDocument.ParseAsync(c.Request.Body)).RootElement.Clone(); } catch { return null; }
        }

        static Dictionary<string, object?> MePayload(State st, Player p)
        {
            long now = State.Now;
            string? warp = p.WarpPlan.LastOrDefault(w => w.At <= now).Text;
            if (p.WarpPlan.Count > 0 && p.WarpPlan[^1].At <= now) p.WarpPlan.Clear();
            var d = p.Dino;
            return new()
            {
                ["me"] = d is null ? null : new
                {
                    name = p.Name, cls = d.Cls, gender = d.Gender, x = d.X, y = d.Y, z = d.Z, health = d.Health, stamina = d.Stamina,
                    hunger = d.Hunger, thirst = d.Thirst, growth = d.Growth, prime = d.Prime, primeOk = d.Prime.All(ch => ch == '1'),
                },
                ["deposit"] = p.Deposit,
                ["partyCards"] = false,
                ["party"] = p.Party is null ? new List<object>() : st.InGame.Where(x => x != p && x.Party == p.Party).Select(x => (object)new
                {
                    name = x.Name, cls = x.Dino!.Cls, x = x.Dino.X, y = x.Dino.Y, health = x.Dino.Health, leader = x.Leader, look = LookOf(x), avatar = x.Avatar,
                }).ToList(),
                ["look"] = LookOf(p),
                ["warp"] = warp,
                ["role"] = p.Role,
            };
        }

        static string[] CanGive(Player p) => p.Role == "owner" ? Roles : p.Role is "admin" or "staff" ? ["player", "vip"] : [];
        static string[] CanEdit(Player p) => p.Role == "owner"
            ? p.Steam == State.PrimaryOwner ? ["vip", "staff", "admin", "owner"] : ["vip", "staff", "admin"]
            : p.Role is "admin" or "staff" ? ["vip"] : [];

        static IResult AdminCall(State st, HttpContext c, Player p, string path)
        {
            if (!State.Staff(p)) return Text("เฉพาะแอดมิน", 403);
            bool admin = State.Admin(p);
            var deny = Text("คำสั่งนี้เฉพาะแอดมิน", 403);
            switch (path)
            {
                case "players":
                    return J(new { players = st.InGame.Select(x => new { name = x.Name, cls = x.Dino!.Cls, x = x.Dino.X, y = x.Dino.Y, id = x.Steam }).ToList() });
                case "clearbodies":
                    return admin ? Text("ล้างซากทั้งแมพแล้ว") : deny;
                case "tp":
                {
                    double x = Num(c, "x"), y = Num(c, "y");
                    if (double.IsNaN(x) || double.IsNaN(y)) return Text("พิกัดไม่ถูกต้อง", 400);
                    if (p.Dino is null) return Text("คุณต้องอยู่ในเกมก่อน", 400);
                    p.Dino.X = x; p.Dino.Y = y;
                    return Text("วาปแล้ว");
                }
                case "event":
                {
                    if (!admin) return deny;
                    string type = Q(c, "type"); double x = Num(c, "x"), y = Num(c, "y");
                    if (type is not ("carcass" or "plants") || double.IsNaN(x) || double.IsNaN(y)) return Text("อีเวนต์หรือพิกัดไม่ถูกต้อง", 400);
                    st.Live.Add(new LiveEvent(type, x, y, State.Now + 600_000));
                    st.AddEvent("other", type == "carcass" ? "อีเวนต์ฝนซากเริ่มแล้ว" : "อีเวนต์ฝนผลไม้เริ่มแล้ว");
                    return Text("เริ่มอีเวนต์แล้ว");
                }
                case "announce":
                {
                    if (!admin) return deny;
                    var th = Q(c, "th").Trim();
                    if (th == "") return Text("ไม่มีข้อความ", 400);
                    // a banner without voice goes out as a plain event, the rest as "announce" (voiced)
                    st.AddEvent(Q(c, "silent") == "1" ? "other" : "announce", th);
                    return Text("ประกาศแล้ว");
                }
                case "act":
                {
                    var t = st.Players.GetValueOrDefault(Q(c, "target"));
                    if (t?.Dino is not { } td) return Text("ไม่เจอผู้เล่นนี้ในเกม", 404);
                    switch (Q(c, "do"))
                    {
                        case "info":
                            return J(new
                            {
                                name = t.Name, steam = t.Steam, cls = td.Cls, gender = td.Gender, growth = td.Growth, prime = td.Prime,
                                stats = $"{td.Health * 100:0}/{td.Stamina * 100:0}/{td.Hunger * 100:0}/{td.Thirst * 100:0}",
                                mutations = td.Mutations.Split(';', StringSplitOptions.RemoveEmptyEntries).Where(m => m != "None").ToArray(),
                            });
                        case "heal":
                            td.Health = td.Stamina = td.Hunger = td.Thirst = 1;
                            return Text($"ฮีล {t.Name} แล้ว");
                        case "unstuck":
                            td.Z += 500;
                            return Text($"ช่วย {t.Name} ออกมาแล้ว");
                        case "goto" or "bring":
                        {
                            if (Q(c, "do") == "bring" && !admin) return deny;
                            if (p.Dino is not { } pd) return Text("คุณต้องอยู่ในเกมก่อน", 400);
                            var (from, to) = Q(c, "do") == "goto" ? (td, pd) : (pd, td);
                            to.X = from.X; to.Y = from.Y; to.Z = from.Z;
                            return Text("วาปแล้ว");
                        }
                        case "kick":
                            if (!admin) return deny;
                            st.Despawn(t.Steam);
                            return Text($"เตะ {t.Name} แล้ว");
                        default:
                            return Text("ไม่รู้จักคำสั่ง", 400);
                    }
                }
                default:
                    return Text("ไม่รู้จักคำสั่งแอดมิน: " + path, 404);
            }
        }

        static string Blocked(Death d) => d.D.RevivedAt > 0 && d.T - d.D.RevivedAt < 2 * 3_600_000L ? "ตัวที่ชุบแล้วตายอีก ต้องรอ 2 ชม." : "";

        static IResult StorageCall(State st, HttpContext c, Player p, string action)
        {
            var slot = long.TryParse(Q(c, "id"), out var id) ? p.Storage.FirstOrDefault(s => s.Id == id) : null;
            switch (action)
            {
                case "deposit":
                    if (p.Dino is null) return Text("ต้องอยู่ในเกมก่อน แล้วค่อยฝาก", 400);
                    if (p.Storage.Count >= st.StorageLimit(p)) return Text("คลังเต็ม", 400);
                    p.Storage.Add(new Stored(st.NextId(), p.Dino.Copy(), State.Now));
                    st.Despawn(p.Steam);
                    return Text("ok");
                case "swap":
                {
                    if (slot is null) return Text("ไม่พบไดโนในคลัง", 404);
                    p.Storage.Remove(slot);
                    double x = p.Dino?.X ?? 10000, y = p.Dino?.Y ?? 10000;
                    if (p.Dino is { } cur) { p.Storage.Add(new Stored(st.NextId(), cur.Copy(), State.Now)); st.Despawn(p.Steam); }
                    var d = slot.D.Copy(); d.X = x; d.Y = y; d.Body = st.NextId(); d.SpawnedAt = State.Now;
                    p.Dino = d;
                    return Text("ok");
                }
                case "discard":
                    if (slot is null) return Text("ไม่พบไดโนในคลัง", 404);
                    p.Storage.Remove(slot);
                    return Text("ok");
                default:
                    return Text("ไม่รู้จักคำสั่ง", 404);
            }
        }

        static void ResetSold(Player p)
        {
            var day = DateTime.UtcNow.AddHours(7).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (p.SoldDay != day) { p.SoldDay = day; p.Sold.Clear(); }
        }

        static Dictionary<string, object?> ItemJson(ShopItem i)
        {
            var d = new Dictionary<string, object?> { ["id"] = i.Id, ["name"] = i.Name, ["grant"] = i.Grant, ["currency"] = i.Currency, ["image"] = i.Image, ["price"] = i.Price };
            if (i.PriceCouple is { } pc) d["priceCouple"] = pc;
            if (i.DailyLimit is { } dl) d["dailyLimit"] = dl;
            if (i.Limited) d["limited"] = true;
            return d;
        }

        static IResult Buy(State st, HttpContext c, Player p)
        {
            ResetSold(p);
            var it = State.Catalog.FirstOrDefault(i => i.Id == Q(c, "id"));
            if (it is null) return Text("ไม่พบสินค้า", 404);
            if (it.Limited) return Text("สินค้านี้ไม่วางขายแล้ว", 400);
            var kind = it.Grant.Split(':')[0]; var val = it.Grant[(kind.Length + 1)..];
            var owned = kind switch { "frame" => st.OwnedFrames(p), "color" => st.OwnedColors(p), "kill" => st.OwnedKills(p), _ => [] };
            if (owned.Contains(val)) return Text("มีของชิ้นนี้แล้ว", 400);
            bool couple = Q(c, "pay") == "couple" && it.PriceCouple != null;
            string cur = couple ? "couple" : it.Currency;
            long price = couple ? it.PriceCouple!.Value : it.Price;
            bool daily = cur == "fossil" && it.DailyLimit != null;
            if (daily && p.Sold.GetValueOrDefault(it.Id) >= it.DailyLimit) return Text("วันนี้ซื้อด้วย Fossil ครบโควตาแล้ว", 400);
            long have = cur == "fossil" ? p.Fossil : p.Coupon;
            if (have < price) return Text($"{(cur == "fossil" ? "Fossil" : "Coupon")} ไม่พอ (มี {have:N0} ต้องใช้ {price:N0})", 400);
            if (cur == "fossil") p.Fossil -= price; else p.Coupon -= price;
            if (daily) p.Sold[it.Id] = p.Sold.GetValueOrDefault(it.Id) + 1;
            int n = int.TryParse(val, out var k) && k > 0 ? k : 1;
            switch (kind)
            {
                case "slot": p.ExtraSlots += n; break;
                case "revive": p.ReviveCards += n; break;
                case "frame": p.Frames.Add(val); break;
                case "color": p.NameColors.Add(val); break;
                case "kill": p.Kills.Add(val); break;
                default: p.Bag[val] = p.Bag.GetValueOrDefault(val) + 1; break;   // carcass:Kind and other bag items
            }
            return Text("ok");
        }

        static Dictionary<string, object?> SkinJson(Player p)
        {
            long now = State.Now;
            var d = new Dictionary<string, object?>
            {
                ["admin"] = State.Admin(p), ["rgb"] = State.Vip(p),
                ["cooldownMs"] = Math.Max(0, p.SkinCooldownUntil - now), ["previewMs"] = Math.Max(0, p.PreviewUntil - now),
            };
            if (p.Rainbow != null) d["rainbow"] = p.Rainbow;
            if (p.Job != null) d["job"] = new { id = p.Job.Id, state = p.Job.State, msg = p.Job.Msg };
            if (p.Dino is { } x)
            {
                d["cls"] = x.Cls; d["palette"] = State.Palette; d["colors"] = new Dictionary<string, string>(x.Colors); d["body"] = x.Body.ToString(CultureInfo.InvariantCulture);
                d["pattern"] = x.Pattern; d["female"] = x.Gender == "Female"; d["growth"] = x.Growth;
            }
            return d;
        }

        static IResult SkinCall(State st, HttpContext c, Player p, string action)
        {
            long now = State.Now;
            string Job(string msg) { p.Job = new SkinJob(st.NextId().ToString(CultureInfo.InvariantCulture), "done", msg); return "ok:" + p.Job.Id; }
            if (action is "forget") return Text("ok");
            if (action is "rainbow")
            {
                if (!State.Admin(p)) return Text("เฉพาะแอดมิน", 403);
                if (Q(c, "off") == "1") { p.Rainbow = null; return Text("ok"); }
                string parts = Q(c, "parts"), period = Q(c, "period"), style = Q(c, "style");
                if (parts == "") return Text("เลือกส่วนก่อน", 400);
                p.Rainbow = parts + "|" + (period == "" ? "6" : period) + (style != "" ? "|" + style : "");
                return Text("ok");
            }
            if (action is not ("set" or "preview" or "reset")) return Text("ไม่รู้จักคำสั่ง", 404);
            if (p.Dino is not { } d) return Text("ยังไม่เจอไดโนของคุณในเกม เกิดในเกมก่อน", 400);
            if (action is "reset") { p.PreviewUntil = 0; return Text(Job("กลับเป็นสีเดิมแล้ว")); }
            var colors = new Dictionary<string, string>(); int? pattern = null;
            foreach (var e in Q(c, "colors").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var kv = e.Split(':');
                if (kv.Length != 2) return Text("รูปแบบสีไม่ถูกต้อง: " + e, 400);
                if (kv[0] == "Pattern" && int.TryParse(kv[1], out var pn) && pn is >= 0 and < 10) { pattern = pn; continue; }
                if (!State.Parts.Contains(kv[0]) || !Regex.IsMatch(kv[1], "^[0-9A-Fa-f]{6}$")) return Text("รูปแบบสีไม่ถูกต้อง: " + e, 400);
                if (!State.Vip(p) && !State.Palette.Contains(kv[1], StringComparer.OrdinalIgnoreCase)) return Text("สีนอกชุดสีใช้ได้เฉพาะ VIP ขึ้นไป", 403);
                colors[kv[0]] = kv[1].ToUpperInvariant();
            }
            if (colors.Count == 0 && pattern is null) return Text("ยังไม่ได้เลือกสีใหม่", 400);
            if (action == "preview") { p.PreviewUntil = now + 60_000; return Text(Job("กำลังลองสีในเกม 60 วิ")); }
            if (p.SkinCooldownUntil > now) return Text($"ติดคูลดาวน์อีก {(p.SkinCooldownUntil - now + 59_999) / 60_000} นาที", 429);
            foreach (var kv in colors) d.Colors[kv.Key] = kv.Value;
            if (pattern is int pt) d.Pattern = pt;
            p.PreviewUntil = 0;
            p.SkinCooldownUntil = now + (State.Admin(p) ? 0 : State.Vip(p) ? 15 : 30) * 60_000L;
            return Text(Job("✓ เปลี่ยนสีในเกมแล้ว"));
        }

        static object Person(State st, string steam, long at)
        {
            var x = st.Ensure(steam);
            return new { steam, name = x.Name, avatar = x.Avatar, at };
        }

        static Dictionary<string, object?> FriendsJson(State st, Player p)
        {
            long now = State.Now;
            var d = new Dictionary<string, object?>
            {
                ["now"] = now, ["code"] = p.FriendCode,
                ["incoming"] = st.Requests.Where(r => r.To == p.Steam).Select(r => Person(st, r.From, r.At)).ToList(),
                ["outgoing"] = st.Requests.Where(r => r.From == p.Steam).Select(r => Person(st, r.To, r.At)).ToList(),
                ["party"] = p.Party is null ? new List<object>() : st.Players.Values
                    .Where(x => x != p && x.Party == p.Party && !p.Friends.Contains(x.Steam)).Select(x => Person(st, x.Steam, now)).ToList(),
                ["friends"] = p.Friends.Select(s => st.Players[s]).Select(f => new
                {
                    steam = f.Steam, name = f.Name, cls = f.Dino?.Cls ?? "", role = f.Role, online = f.Dino != null,
                    lastSeen = f.Dino != null ? now : f.LastSeen, avatar = f.Avatar, look = LookOf(f),
                }).ToList(),
                ["max"] = 50, ["canGoto"] = true,
            };
            if (p.WarpFrom != null) d["warpFrom"] = st.Players[p.WarpFrom].Name;
            return d;
        }

        // null = request sent (or, when the other side had already asked, friends at once); else the reason
        static string? AddRequest(State st, Player p, Player? t)
        {
            if (t is null || t.Name == "") return "not_found";
            if (t == p) return "self";
            if (p.Friends.Contains(t.Steam) || st.Requests.Any(r => r.From == p.Steam && r.To == t.Steam)) return "exists";
            if (p.Friends.Count >= 50 || t.Friends.Count >= 50) return "full";
            if (st.Requests.RemoveAll(r => r.From == t.Steam && r.To == p.Steam) > 0) { p.Friends.Add(t.Steam); t.Friends.Add(p.Steam); }
            else st.Requests.Add(new FriendRequest(p.Steam, t.Steam, State.Now));
            return null;
        }

        static void DeclineWarp(State st, Player p)
        {
            if (p.WarpFrom is { } w && st.Players.TryGetValue(w, out var req))
                req.WarpPlan = [(State.Now, $"❌ {p.Name} ไม่รับคำขอวาป"), (State.Now + 5000, null)];
            p.WarpFrom = null;
        }

        static IResult AcceptWarp(State st, Player p)
        {
            if (p.WarpFrom is not { } w || !st.Players.TryGetValue(w, out var req) || req.Dino is null || p.Dino is null)
                return Text("ไม่มีคำขอวาปที่รออยู่", 404);
            long now = State.Now;
            req.Dino.X = p.Dino.X; req.Dino.Y = p.Dino.Y; req.Dino.Z = p.Dino.Z;
            req.WarpPlan = [(now, "3"), (now + 1000, "2"), (now + 2000, "1"), (now + 3000, $"✨ วาปไปหา {p.Name} แล้ว"), (now + 8000, null)];
            p.WarpFrom = null;
            return Text("ok");
        }

        static IResult FriendCall(State st, HttpContext c, Player p, string action)
        {
            var s = Q(c, "steam");
            var t = st.Players.GetValueOrDefault(s);
            switch (action)
            {
                case "remove":
                    if (t is null || !p.Friends.Remove(s)) return Text("ไม่ได้เป็นเพื่อนกัน", 404);
                    t.Friends.Remove(p.Steam);
                    return Text("ok");
                case "accept" or "reject":
                    if (st.Requests.RemoveAll(r => r.From == s && r.To == p.Steam) == 0 || t is null) return Text("ไม่มีคำขอนี้แล้ว", 404);
                    if (action == "accept")
                    {
                        if (p.Friends.Count >= 50) return Text("รายชื่อเพื่อนเต็ม", 400);
                        p.Friends.Add(s); t.Friends.Add(p.Steam);
                    }
                    return Text("ok");
                case "cancel":
                    return st.Requests.RemoveAll(r => r.From == p.Steam && r.To == s) > 0 ? Text("ok") : Text("ไม่มีคำขอนี้แล้ว", 404);
                case "add":
                    return AddRequest(st, p, t) switch
                    {
                        null => Text("ok"), "self" => Text("เพิ่มตัวเองไม่ได้", 400), "exists" => Text("เป็นเพื่อนหรือส่งคำขอไปแล้ว", 400),
                        "full" => Text("รายชื่อเพื่อนเต็ม", 400), _ => Text("ไม่พบผู้เล่นนี้", 404),
                    };
                case "goto":
                    if (t is null || !p.Friends.Contains(s)) return Text("ไม่ได้เป็นเพื่อนกัน", 404);
                    if (p.Dino is null || t.Dino is null) return Text("ทั้งสองคนต้องอยู่ในเกม", 400);
                    t.WarpFrom = p.Steam; t.WarpFromAt = State.Now;
                    return Text("ok");
                default:
                    return Text("ไม่รู้จักคำสั่ง", 404);
            }
        }

        static IResult TradeCall(State st, HttpContext c, Player p, string action)
        {
            if (action == "send")
            {
                var slot = long.TryParse(Q(c, "slot"), out var sid) ? p.Storage.FirstOrDefault(x => x.Id == sid) : null;
                if (slot is null) return Text("ไม่พบไดโนในคลัง", 404);
                if (!p.Friends.Contains(Q(c, "to"))) return Text("Trade ได้เฉพาะกับเพื่อน", 400);
                p.Storage.Remove(slot);
                st.Trades.Add(new Trade { Id = st.NextId(), At = State.Now, From = p.Steam, To = Q(c, "to"), Slot = slot });
                return Text("ok");
            }
            var t = long.TryParse(Q(c, "id"), out var id) ? st.Trades.FirstOrDefault(x => x.Id == id) : null;
            if (t is null) return Text("ไม่พบรายการ Trade นี้", 404);
            if (t.CheckUntil > 0) return Text("กำลังตรวจสอบอยู่", 400);
            var from = st.Players[t.From];
            switch (action)
            {
                case "cancel" when t.From == p.Steam:
                    st.Trades.Remove(t); p.Storage.Add(t.Slot);
                    return Text("ok");
                case "accept" when t.To == p.Steam:
                    if (p.Storage.Count >= st.StorageLimit(p)) return Text("คลังเต็ม", 400);
                    t.CheckUntil = State.Now + 3000;
                    return Text("ok");
                case "reject" when t.To == p.Steam:
                    st.Trades.Remove(t); from.Storage.Add(t.Slot);
                    from.Results.Add(new TradeResult(State.Now, false, $"{p.Name} ไม่รับ {t.Slot.D.Cls} ไดโนกลับเข้าคลังแล้ว"));
                    return Text("ok");
                default:
                    return Text("ทำรายการนี้ไม่ได้", 400);
            }
        }
    }

    /// UDP voice relay: hello [1][steam 17][key] gets [0x81][1 if the key is well-formed]; each
    /// voice frame [2][seq u16][opus] goes to every other connected client as
    /// [0x82][talker u32][seq u16][level][pan][0][opus]; ping [3] gets [0x83].
    public sealed class VoiceRelay(int port, ILogger<VoiceRelay> log) : BackgroundService
    {
        sealed class Peer { public uint Id; public DateTime Seen; }

        protected override async Task ExecuteAsync(CancellationToken ct)
        {
            if (port <= 0) return;
            UdpClient udp;
            try { udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port)); }
            catch (SocketException e) { log.LogWarning("voice relay off: udp 127.0.0.1:{Port}: {Msg}", port, e.Message); return; }
            if (OperatingSystem.IsWindows()) udp.Client.IOControl(-1744830452 /* SIO_UDP_CONNRESET */, new byte[4], null);
            log.LogInformation("voice relay on udp 127.0.0.1:{Port}", port);
            var peers = new Dictionary<IPEndPoint, Peer>();
            uint next = 1;
            using (udp)
                while (!ct.IsCancellationRequested)
                {
                    UdpReceiveResult r;
                    try { r = await udp.ReceiveAsync(ct); }
                    catch (OperationCanceledException) { break; }
                    catch (SocketException) { continue; }
                    var d = r.Buffer; var ep = r.RemoteEndPoint; var now = DateTime.UtcNow;
                    if (d.Length == 0) continue;
                    foreach (var k in peers.Where(x => now - x.Value.Seen > TimeSpan.FromSeconds(15)).Select(x => x.Key).ToList()) peers.Remove(k);
                    try
                    {
                        switch (d[0])
                        {
                            case 0x01:
                                bool ok = d.Length > 18 && State.WellFormed(Encoding.UTF8.GetString(d, 18, d.Length - 18));
                                if (ok)
                                {
                                    if (!peers.TryGetValue(ep, out var pe)) peers[ep] = pe = new Peer { Id = next++ };
                                    pe.Seen = now;
                                }
                                await udp.SendAsync(new byte[] { 0x81, (byte)(ok ? 1 : 0) }, ep, ct);
                                break;
                            case 0x03:
                                if (peers.TryGetValue(ep, out var pp)) { pp.Seen = now; await udp.SendAsync(new byte[] { 0x83 }, ep, ct); }
                                else await udp.SendAsync(new byte[] { 0x81, 0 }, ep, ct);   // unknown (relay restarted): say hello again
                                break;
                            case 0x02 when d.Length > 3 && peers.TryGetValue(ep, out var talker):
                                talker.Seen = now;
                                var o = new byte[10 + d.Length - 3];
                                o[0] = 0x82; o[1] = (byte)(talker.Id >> 24); o[2] = (byte)(talker.Id >> 16); o[3] = (byte)(talker.Id >> 8); o[4] = (byte)talker.Id;
                                o[5] = d[1]; o[6] = d[2]; o[7] = 255; o[8] = 0; o[9] = 0;
                                Buffer.BlockCopy(d, 3, o, 10, d.Length - 3);
                                foreach (var (to, peer) in peers)
                                    if (peer != talker) await udp.SendAsync(o, to, ct);
                                break;
                        }
                    }
                    catch (SocketException) { }
                    catch (OperationCanceledException) { break; }
                }
        }
    }
}
