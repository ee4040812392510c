// In-memory state of the stand-in server. Everything lives in one object guarded by one lock
// (Gate); the HTTP handlers lock it, and so does every public method here. Nothing fills a wallet.
using System.Security.Cryptography;

namespace GameServer;

public sealed class Dino
{
    public string Cls = "Triceratops", Gender = "Male", Prime = "0000000000", Mutations = "None";
    public double X, Y, Z, Health = 1, Stamina = 1, Hunger = 1, Thirst = 1, Growth = 1;
    public int Gen = 1, Pattern;
    public long Body, SpawnedAt, RevivedAt;
    public Dictionary<string, string> Colors = State.Parts.Select((p, i) => (p, i)).ToDictionary(x => x.p, x => State.Palette[x.i % State.Palette.Length]);
    public Dino Copy() { var d = (Dino)MemberwiseClone(); d.Colors = new(Colors); return d; }
}

public sealed record Stored(long Id, Dino D, long At);
public sealed record Death(string Key, Dino D, long T, bool Entomb);
public sealed record TradeResult(long At, bool Ok, string Text);
public sealed record SkinJob(string Id, string State, string Msg);
public sealed record FriendRequest(string From, string To, long At);
public sealed record GameEvent(long Id, string Kind, string Text);
public sealed record LiveEvent(string Type, double X, double Y, long Until);
public sealed record ShopItem(string Id, string Name, string Grant, string Currency, string Image, long Price,
    long? PriceCouple = null, int? DailyLimit = null, bool Limited = false);

public sealed class Trade
{
    public long Id, At, CheckUntil;
    public string From = "", To = "";
    public Stored Slot = null!;
}

public sealed class Player
{
    public string Steam = "", Name = "", Role = "player", FriendCode = "", Avatar = "";
    public bool Discord; public string? LinkCode;
    public Dino? Dino; public long LastSeen;
    public long Fossil, Coupon;                       // wallet: starts empty, nothing fills it
    public Dictionary<string, int> Bag = new(), Sold = new(); public string SoldDay = "";
    public HashSet<string> Frames = new(), NameColors = new(), Kills = new();
    public string Frame = "", Color = "", Kill = ""; public long SupUntil;
    public int ReviveCards, ExtraSlots, Deposit = -1;
    public List<Death> Deaths = new(); public List<Stored> Storage = new();
    public long SkinCooldownUntil, PreviewUntil; public string? Rainbow; public SkinJob? Job;
    public HashSet<string> Friends = new(); public string? WarpFrom; public long WarpFromAt;
    public List<(long At, string? Text)> WarpPlan = new();
    public string? Party; public bool Leader;
    public int KillCount, DeathCount; public long PlaySec, BestLifeSec;
    public List<TradeResult> Results = new(); public HashSet<string> UsedCodes = new();
}

public sealed class State
{
    public readonly object Gate = new();
    public static readonly string[] Parts = ["BodyColor", "FlankColor", "UnderbellyColor", "MarkingsColor", "Detail1Color",
        "MaleDisplayColor", "EyesColor", "MouthColor", "TeethColor", "ClawsColor"];
    public static readonly string[] Palette = ["6B4F3A", "8C6A4F", "A98B6D", "C9B18F", "4E5B3A", "6F7F4A", "3E4A5C", "5D6F85",
        "2F2F2F", "7A2E2E", "B8860B", "E8E2D0"];
    public static readonly ShopItem[] Catalog =
    [
        new("carcass-stego", "ซาก Stegosaurus", "carcass:Stegosaurus", "fossil", "/shop/cans/stegosaurus.png", 300, 30, 3),
        new("carcass-trike", "ซาก Triceratops", "carcass:Triceratops", "fossil", "/shop/cans/triceratops.png", 400, 40, 3),
        new("carcass-fish", "ซากปลา", "carcass:Fish", "fossil", "/shop/cans/fish.png", 100),
        new("slot-1", "ช่องคลังไดโน +1", "slot:1", "couple", "/shop/items/slot.png", 200),
        new("revive-1", "ใบชุบไดโน", "revive:1", "couple", "", 150),
        new("frame-fire", "กรอบไฟ", "frame:fire", "couple", "", 120),
        new("frame-crystal", "กรอบคริสตัล", "frame:crystal", "fossil", "", 5000),
        new("color-aqua", "สีชื่อฟ้าน้ำทะเล", "color:aqua", "couple", "", 80),
        new("kill-blaze", "การ์ดฆ่า ไฟลุก", "kill:blaze", "couple", "", 150),
        new("frame-rainbow", "กรอบรุ้ง", "frame:rainbow", "couple", "", 999, Limited: true),
    ];
    public static readonly object[] Tiers =
    [
        new { key = "crystal", name = "Crystal", baht = 99, fossil = 1000, slots = 6, cdMin = 20, dailyPlus = 1, sharedPlus = 1 },
        new { key = "aurora", name = "Aurora", baht = 199, fossil = 2500, slots = 8, cdMin = 15, dailyPlus = 2, sharedPlus = 2 },
        new { key = "eternal", name = "Eternal", baht = 349, fossil = 5000, slots = 10, cdMin = 10, dailyPlus = 3, sharedPlus = 3 },
        new { key = "radiant", name = "Radiant", baht = 599, fossil = 12000, slots = 15, cdMin = 5, dailyPlus = 5, sharedPlus = 5 },
    ];
    public const string PrimaryOwner = "76561190000000001";

    public readonly Dictionary<string, Player> Players = new();
    public readonly Dictionary<string, string> Tokens = new();          // token -> steam
    public readonly List<FriendRequest> Requests = new();
    public readonly List<Trade> Trades = new();
    public readonly List<GameEvent> Events = new();
    public readonly List<LiveEvent> Live = new();
    public readonly List<(string Cls, double X, double Y)> Ai = [("Deer", -120000, 80000), ("Boar", 45000, -30000), ("Goat", 150000, 210000)];
    public readonly List<(string Name, double X, double Y)> Food = new();
    public readonly List<object> News = [new { date = "2025-01-01", title = "เซิร์ฟทดสอบเปิดแล้ว", @new = true, body = "เซิร์ฟนี้เป็นตัวแทนสำหรับทดสอบแอป" }];
    public readonly Dictionary<string, (string Name, int Count)> Codes = new() { ["WELCOME"] = ("Stegosaurus", 1) };
    public readonly List<string> Reports = new();
    long nextId = 1;

    public State()
    {
        var owner = Ensure(PrimaryOwner); owner.Name = "Owner"; owner.Role = "owner";
        foreach (var (steam, name, cls, x, y, prime) in new[] { ("76561190000000101", "Bot Rex", "Tyrannosaurus", 20000.0, 15000.0, "1111111111"),
                                                               ("76561190000000102", "Bot Trike", "Triceratops", -35000.0, 60000.0, "1101100000") })
        {
            var b = Ensure(steam); b.Name = name; b.Dino = NewDino(cls, x, y); b.Dino.Prime = prime;
        }
    }

    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    public long NextId() => nextId++;
    public static bool WellFormed(string? key) => key is { Length: 48 } && key.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    public Dino NewDino(string cls, double x = 0, double y = 0) =>
        new() { Cls = cls, X = x, Y = y, Z = 1000, Growth = 0.75, Body = NextId(), SpawnedAt = Now };

    /// Player record for a Steam id, created on first use (a placeholder name-less record).
    public Player Ensure(string steam)
    {
        lock (Gate)
        {
            if (Players.TryGetValue(steam, out var p)) return p;
            var h = SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(steam));
            p = new Player { Steam = steam, FriendCode = "FR-" + Convert.ToHexString(h, 0, 2), LastSeen = Now };
            Players[steam] = p;
            return p;
        }
    }

    /// Issues a fresh session token (48 lowercase hex) for a Steam id. A player seen for the first
    /// time gets a name and a starter dino in game.
    public string SignIn(string steam)
    {
        lock (Gate)
        {
            bool known = Players.TryGetValue(steam, out var p) && p.Name != "";
            p = Ensure(steam);
            if (!known) { p.Name = "Player-" + steam[^4..]; p.Dino ??= NewDino("Triceratops", 10000, 10000); }
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            Tokens[token] = steam;
            return token;
        }
    }

    public Player? ByToken(string? token)
    {
        lock (Gate) return WellFormed(token) && Tokens.TryGetValue(token!, out var s) ? Players[s] : null;
    }

    public void AddEvent(string kind, string text) { lock (Gate) Events.Add(new(NextId(), kind, text)); }

    public void Despawn(string steam)
    {
        lock (Gate)
        {
            var p = Ensure(steam);
            if (p.Dino is { } d) { var life = (Now - d.SpawnedAt) / 1000; p.PlaySec += life; p.BestLifeSec = Math.Max(p.BestLifeSec, life); }
            p.Dino = null; p.LastSeen = Now;
        }
    }

    public int StorageLimit(Player p) => (p.Role switch { "owner" or "admin" => 30, "staff" or "vip" => 5, _ => 3 }) + p.ExtraSlots;
    public static bool Vip(Player p) => p.Role is "vip" or "staff" or "admin" or "owner";
    public static bool Admin(Player p) => p.Role is "admin" or "owner";
    public static bool Staff(Player p) => p.Role is "staff" or "admin" or "owner";
    public IEnumerable<string> OwnedFrames(Player p) => Vip(p) ? p.Frames.Append("gold").Distinct() : p.Frames;
    public IEnumerable<string> OwnedColors(Player p) => Vip(p) ? p.NameColors.Append("gold").Distinct() : p.NameColors;
    public IEnumerable<string> OwnedKills(Player p) => Vip(p) ? p.Kills.Append("fossil").Distinct() : p.Kills;
    public IEnumerable<Player> InGame => Players.Values.Where(p => p.Dino != null);

    /// Time-driven changes, run at the start of every request: trade checks end, old requests and
    /// events expire. Caller holds Gate.
    public void Tick()
    {
        long now = Now;
        foreach (var t in Trades.Where(t => t.CheckUntil > 0 && now >= t.CheckUntil || now - t.At > 24 * 3_600_000L).ToList())
        {
            Trades.Remove(t);
            var from = Players[t.From]; var to = Players[t.To];
            if (t.CheckUntil > 0 && to.Storage.Count < StorageLimit(to))
            {
                to.Storage.Add(t.Slot with { At = now });
                to.Results.Add(new(now, true, $"ได้รับ {t.Slot.D.Cls} จาก {from.Name} เข้าคลังแล้ว"));
                from.Results.Add(new(now, true, $"{to.Name} รับ {t.Slot.D.Cls} แล้ว"));
            }
            else
            {
                from.Storage.Add(t.Slot);
                from.Results.Add(new(now, false, $"Trade {t.Slot.D.Cls} ให้ {to.Name} ไม่สำเร็จ ไดโนกลับเข้าคลังแล้ว"));
            }
        }
        foreach (var p in Players.Values)
        {
            if (p.WarpFrom != null && now - p.WarpFromAt > 60_000) p.WarpFrom = null;
            if (p.Results.Count > 10) p.Results.RemoveRange(0, p.Results.Count - 10);
        }
        Requests.RemoveAll(r => now - r.At > 7 * 86_400_000L);
        Live.RemoveAll(e => e.Until <= now);
        if (Events.Count > 500) Events.RemoveRange(0, Events.Count - 500);
    }
}
