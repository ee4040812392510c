/*
 * Plays the Discord side of the IPC protocol to test DiscordRpc's connect, handshake, presence and
 * reconnect behaviour. Peer owns a server pipe and speaks the framing: an 8-byte header holding
 * the op and body length, then a UTF-8 JSON body. Enter serves a config with the app id, feeds a
 * presence and starts the shared loop once. Each test begins its Accept before Enter, so the pipe
 * is already listening when the client comes. Each test ends by feeding an inactive presence and
 * waiting for the clear and hang-up, leaving no client connected for the next test.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace SolriVan.Tests;

/// DiscordRpc against a Discord peer that the test serves on the discord-ipc-N pipes (on Unix
/// both ends map the name to a socket in the temp folder, which the sandbox makes private). The
/// presence loop runs once per process, as in the program; each test enters a server with Feed
/// and leaves it again, which clears the presence and closes the pipe.
public class DiscordRpcTests
{
    /// <summary>
    /// Guards DiscordRpc.Start so the process-wide loop is started by whichever test runs first and
    /// never again.
    /// </summary>
    static bool started;

    sealed class Peer : IAsyncDisposable
    {
        public readonly NamedPipeServerStream Pipe;
        /// <summary>
        /// instances above 1 lets a second Peer open the same pipe name, so a reconnect can be
        /// accepted while the first stream still exists.
        /// </summary>
        public Peer(int n, int instances = 1) =>
            Pipe = new($"discord-ipc-{n}", PipeDirection.InOut, instances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

        public async Task Accept()
        {
            using var t = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await Pipe.WaitForConnectionAsync(t.Token);
        }

        /// <summary>
        /// The header holds two Int32s read with BitConverter in machine byte order: op at offset
        /// 0, body length at offset 4; the body is then read in full before being decoded.
        /// </summary>
        public async Task<(int Op, string Body)> Read(double seconds = 10)
        {
            using var t = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
            var head = new byte[8];
            await Pipe.ReadExactlyAsync(head, t.Token);
            var body = new byte[BitConverter.ToInt32(head, 4)];
            await Pipe.ReadExactlyAsync(body, t.Token);
            return (BitConverter.ToInt32(head, 0), Encoding.UTF8.GetString(body));
        }

        /// <summary>
        /// length overrides the announced size without changing the bytes sent, so a frame can
        /// claim more body than it carries.
        /// </summary>
        public async Task Write(int op, string body, int? length = null)
        {
            var b = Encoding.UTF8.GetBytes(body);
            await Pipe.WriteAsync(BitConverter.GetBytes(op).Concat(BitConverter.GetBytes(length ?? b.Length)).Concat(b).ToArray());
            await Pipe.FlushAsync();
        }

        /// Reads until the presence is cleared (a SET_ACTIVITY without activity) and the client hangs up.
        public async Task ExpectClearAndClose()
        {
            while (true)
            {
                var (op, body) = await Read(20);
                var args = JsonDocument.Parse(body).RootElement.GetProperty("args");
                // Frames other than an op 1 whose args lack activity, such as repeated
                // SET_ACTIVITY updates, are read and skipped.
                if (op == 1 && !args.TryGetProperty("activity", out _)) break;
            }
            using var t = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            // A read of 0 bytes means the client closed its end of the pipe.
            Assert.Equal(0, await Pipe.ReadAsync(new byte[1], t.Token));
        }

        public ValueTask DisposeAsync() => Pipe.DisposeAsync();
    }

    static async Task Enter(string appId)
    {
        using var srv = new TestServer(_ => (200, $$"""{"n":"{{Guid.NewGuid():N}}","discordAppId":"{{appId}}","discordDetails":"in the test"}"""));
        await AppConfig.Refresh(srv.Url);
        // Feed(true, "Rex", 0.5, 3, 10) supplies the 3 and 10 that appear in the activity's state
        // text as 3/10.
        DiscordRpc.Feed(true, "Rex", 0.5, 3, 10);
        if (!started) { started = true; DiscordRpc.Start(true); }
    }

    static string Ready => """{"cmd":"DISPATCH","evt":"READY","data":{"v":1}}""";

    [Fact]
    public async Task Presence_handshakes_sets_the_activity_and_answers_pings()
    {
        await using var peer = new Peer(0);
        var accept = peer.Accept();
        try
        {
            await Enter("123456789012");
            await accept;
            // The handshake is op 0 carrying version 1 and the app id from the served config.
            Assert.Equal((0, """{"v":1,"client_id":"123456789012"}"""), await peer.Read());
            await peer.Write(1, Ready);

            var (op, body) = await peer.Read(20);
            var set = JsonDocument.Parse(body).RootElement;
            Assert.Equal((1, "SET_ACTIVITY"), (op, set.GetProperty("cmd").GetString()));
            Assert.Matches("^[0-9a-f]{32}$", set.GetProperty("nonce").GetString());
            var args = set.GetProperty("args");
            Assert.Equal(Environment.ProcessId, args.GetProperty("pid").GetInt32());
            var act = args.GetProperty("activity");
            Assert.Equal(("in the test", "ผู้เล่น 3/10"), (act.GetProperty("details").GetString(), act.GetProperty("state").GetString()));
            Assert.Equal(2, act.GetProperty("buttons").GetArrayLength());

            // A ping arrives as op 3 and must come back as op 4 with the same body.
            await peer.Write(3, """{"ping":7}""");
            Assert.Equal((4, """{"ping":7}"""), await peer.Read());
        }
        finally { DiscordRpc.Feed(false, "", 0, 3, 10); }
        await peer.ExpectClearAndClose();
    }

    [Fact]
    public async Task Refused_handshake_moves_on_to_the_next_pipe()
    {
        await using var refusing = new Peer(0);
        await using var discord = new Peer(1);
        var first = refusing.Accept();
        var second = discord.Accept();
        try
        {
            await Enter("short");                   // under 6 characters: the built-in id is used
            await first;
            Assert.Equal(0, (await refusing.Read()).Op);
            // An ERROR dispatch in answer to the handshake; the test then expects the client on
            // discord-ipc-1.
            await refusing.Write(1, """{"cmd":"DISPATCH","evt":"ERROR","data":{"code":4000}}""");
            await second;
            // With the served id rejected, the client sends the built-in id as it stands.
            Assert.Equal((0, """{"v":1,"client_id":"YOUR_DISCORD_APP_ID"}"""), await discord.Read());
            await discord.Write(1, Ready);
        }
        finally { DiscordRpc.Feed(false, "", 0, 3, 10); }
        await discord.ExpectClearAndClose();
    }

    [Fact]
    public async Task Frame_with_an_impossible_length_drops_the_pipe_and_reconnects()
    {
        await using var peer = new Peer(0, instances: 2);
        await using var again = new Peer(0, instances: 2);
        var accept = peer.Accept();
        try
        {
            await Enter("123456789012");
            await accept;
            await peer.Read();
            await peer.Write(1, Ready);
            var reconnect = again.Accept();
            // Announces 65537 bytes but sends only "{}"; the client is expected to drop the pipe
            // and reconnect on the same name.
            await peer.Write(1, "{}", length: 65537);
            // Drains until the client closes; a reset surfacing as IOException counts as closed
            // too.
            using (var t = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                try { while (await peer.Pipe.ReadAsync(new byte[64], t.Token) > 0) { } }
                catch (IOException) { }  // the client hangs up (a reset, as the frame's body was left unread)
            await reconnect;
            Assert.Equal(0, (await again.Read()).Op);
            await again.Write(1, Ready);
        }
        finally { DiscordRpc.Feed(false, "", 0, 3, 10); }
        await again.ExpectClearAndClose();
    }
}
