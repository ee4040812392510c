/*
 * Carries team voice chat over UDP with Opus. Start resolves the server, opens a socket, and
 * starts the receive loop, the speaker mixer and the microphone; Stop tears all of it down.
 * Microphone callbacks collect 20 ms frames, measure the level, decide whether to talk
 * (voice-activated or hold-a-key) and send encoded frames. They also drive the hello/ping
 * keepalive, so connecting is attempted only while the microphone delivers data. The receive loop
 * turns acknowledgements into the Connected state and decodes each sender's audio into its own
 * buffer feeding one shared stereo mixer.
 */
using System.Net;
using System.Net.Sockets;
using Concentus;
using Concentus.Enums;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace SolriVan;

/// <summary>แชทเสียงระหว่างคนในทีม (UDP + Opus) — ใส่คีย์เดียวกับฟีดตำแหน่ง, กดค้าง/อัตโนมัติ</summary>
public sealed class VoiceClient : IDisposable
{
    /// <summary>
    /// 960 samples at 48 kHz is one 20 ms Opus frame. pending collects samples across microphone
    /// callbacks until a frame is full.
    /// </summary>
    private const int Rate = 48000, Frame = 960; // 20ms
    private readonly Func<Settings> cfg;
    private UdpClient? udp;
    private IPEndPoint? server;
    private WaveInEvent? mic;
    private WaveOutEvent? speaker;
    private MixingSampleProvider? mixer;
    /// <summary>
    /// Holds a decoder and playback buffer per sender, keyed by the 32-bit sender id from incoming
    /// audio packets. An entry is created on a sender's first packet and removed only by Stop.
    /// </summary>
    private readonly Dictionary<int, ValueTuple<IOpusDecoder, BufferedWaveProvider>> voices = new();
    private IOpusEncoder? encoder;
    private readonly short[] pending = new short[Frame];
    private int pendingCount;
    private ushort seq;
    private CancellationTokenSource? cts;
    private DateTime lastLoud = DateTime.MinValue, lastHello = DateTime.MinValue, lastPing = DateTime.MinValue;

    public bool Allowed { get; set; } = true; // คำขอเซิร์ฟเวอร์ว่าเปิดระบบเสียง
    public bool Connected { get; private set; }
    public bool Talking { get; private set; }
    public double MicLevel { get; private set; } // 0..1 สำหรับแถบแสดงระดับ
    public event Action? StateChanged;

    public VoiceClient(Func<Settings> cfg) => this.cfg = cfg;

    public void Start()
    {
        // Stopping first makes Start act as a restart; if any check below fails, everything stays
        // stopped.
        Stop();
        var s = cfg();
        if (!Allowed || !s.VoiceEnabled || string.IsNullOrWhiteSpace(s.Key) || string.IsNullOrWhiteSpace(s.SteamId)) return;
        var host = new Uri(s.Server).Host;
        // Only an IPv4 address is used, and First throws if the host resolves to none.
        server = new IPEndPoint(Dns.GetHostAddresses(host).First(a => a.AddressFamily == AddressFamily.InterNetwork), s.VoicePort);
        udp = new UdpClient(0);
        cts = new CancellationTokenSource();
        // The receive loop runs unawaited on the new socket and ends when cts is cancelled.
        _ = Receive(cts.Token);

        encoder = OpusCodecFactory.CreateEncoder(Rate, 1, OpusApplication.OPUS_APPLICATION_VOIP);
        encoder.Bitrate = 24000;

        // ReadFully keeps the mixer returning silence when no sender is active, so playback does
        // not stop on its own.
        mixer = new MixingSampleProvider(WaveFormat.CreateIeeeFloatWaveFormat(Rate, 2)) { ReadFully = true };
        speaker = new WaveOutEvent { DesiredLatency = 60, NumberOfBuffers = 3, DeviceNumber = s.VoiceOutputDevice };
        speaker.Init(mixer);
        speaker.Play();

        // 10 ms buffers mean two callbacks fill one 20 ms frame.
        mic = new WaveInEvent { WaveFormat = new WaveFormat(Rate, 16, 1), BufferMilliseconds = 10, NumberOfBuffers = 4, DeviceNumber = s.VoiceInputDevice };
        mic.DataAvailable += OnMic;
        mic.StartRecording();
    }

    public void Stop()
    {
        // Cancelling makes the pending ReceiveAsync throw, which breaks the receive loop.
        cts?.Cancel();
        try { mic?.StopRecording(); } catch { }
        mic?.Dispose(); mic = null;
        speaker?.Dispose(); speaker = null;
        udp?.Dispose(); udp = null;
        voices.Clear();
        // Both flags drop to false, raising StateChanged once if either was set.
        SetState(false, false);
    }

    public void Dispose() => Stop();

    private void SetState(bool connected, bool talking)
    {
        // The event fires only on an actual change, so repeated identical states stay silent.
        if (connected == Connected && talking == Talking) return;
        Connected = connected; Talking = talking;
        StateChanged?.Invoke();
    }

    private void Send(byte[] data)
    {
        try { udp?.Send(data, data.Length, server); } catch { }
    }

    /// <summary>ทัก server งั้นๆ รอดช่วง server รีสตาร์ต — และ ping ให้มันรู้ว่ายังอยู่</summary>
    private void KeepAlive()
    {
        var now = DateTime.UtcNow;
        var s = cfg();
        if (!Connected && (now - lastHello).TotalSeconds > 3)
        {
            lastHello = now;
            var kb = System.Text.Encoding.UTF8.GetBytes(s.Key);
            // Hello layout: byte 0 is 1, bytes 1–17 hold the id in ASCII padded or cut to exactly
            // 17 characters, and the UTF-8 key follows from byte 18. Hellos repeat every 3 s until
            // an ack marks the client connected, after which a one-byte ping of 3 goes out every 4
            // s.
            var b = new byte[18 + kb.Length];
            b[0] = 1;
            System.Text.Encoding.ASCII.GetBytes(s.SteamId.PadRight(17)[..17]).CopyTo(b, 1);
            kb.CopyTo(b, 18);
            Send(b);
        }
        else if (Connected && (now - lastPing).TotalSeconds > 4)
        {
            lastPing = now;
            Send(new byte[] { 3 });
        }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vk);
    /// <summary>
    /// The high bit 0x8000 of GetAsyncKeyState means the key is down at the moment of the call.
    /// </summary>
    private bool KeyDown() => (GetAsyncKeyState(VirtualKey(cfg().VoiceKey)) & 0x8000) != 0;

    /// <summary>ปุ่มพูดอาจเป็นปุ่มเสริมได้ เช่น เมาส์ข้าง ไม่ใช่แค่ปุ่มคีย์บอร์ด</summary>
    public static int VirtualKey(string name) => name switch
    {
        "Mouse4" => 0x05,
        "Mouse5" => 0x06,
        "MouseMiddle" => 0x04,
        _ => (int)Hotkey.Parse(name, new Hotkey(System.Windows.Input.ModifierKeys.None, System.Windows.Input.Key.LeftAlt)).Vk
    };

    /// <summary>
    /// A static form of KeyDown for any key name, usable without a client instance.
    /// </summary>
    public static bool KeyHeld(string name) => (GetAsyncKeyState(VirtualKey(name)) & 0x8000) != 0;

    /// <summary>ชื่อปุ่มสำหรับ UI ซึ่งต้องอ่านง่ายสำหรับเมาส์ข้าง</summary>
    public static string KeyLabel(string name) => name switch
    {
        "Mouse4" => "เมาส์ข้าง 1",
        "Mouse5" => "เมาส์ข้าง 2",
        "MouseMiddle" => "ปุ่มกลางเมาส์",
        _ => name
    };

    private void OnMic(object? sender, WaveInEventArgs e)
    {
        KeepAlive();
        var s = cfg();
        int samples = e.BytesRecorded / 2;
        for (int i = 0; i < samples; i++)
        {
            // Samples are 16-bit little-endian mono. A frame can span callbacks, and a leftover
            // partial frame stays in pending for the next callback.
            pending[pendingCount++] = BitConverter.ToInt16(e.Buffer, i * 2);
            if (pendingCount < Frame) continue;
            pendingCount = 0;

            double rms = 0;
            foreach (var v in pending) rms += (double)v * v;
            // Level is frame RMS over full scale, times 6, capped at 1: an RMS of 2730 gives 0.5,
            // and about 5461 or more reads as 1.
            MicLevel = Math.Min(1, Math.Sqrt(rms / Frame) / 32768 * 6);

            bool talk;
            if (s.VoiceMode == "auto")
            {
                if (MicLevel >= s.VoiceThreshold) lastLoud = DateTime.UtcNow;
                // Voice activation holds talking for 400 ms after the last frame at or above the
                // threshold, so short pauses don't cut speech.
                talk = (DateTime.UtcNow - lastLoud).TotalMilliseconds < 400;
            }
            else talk = KeyDown();

            if (talk != Talking) SetState(Connected, talk);
            // Talking is tracked even while unconnected, but frames are sent only when connected
            // and an encoder exists.
            if (!talk || !Connected || encoder is null) continue;
            var payload = new byte[3 + 400];
            int n = encoder.Encode(pending, Frame, payload.AsSpan(3), 400);
            // The outgoing packet is byte 0 = 2, then a big-endian sequence number in bytes 1–2
            // that wraps after 65535, then up to 400 bytes of Opus data. Only the encoded length
            // is sent.
            payload[0] = 2; payload[1] = (byte)(seq >> 8); payload[2] = (byte)seq; seq++;
            Send(payload.AsSpan(0, 3 + n).ToArray());
        }
    }

    private async Task Receive(CancellationToken ct)
    {
        // The decode buffer has room for six frames of mono samples.
        var pcm = new short[Frame * 6];
        while (!ct.IsCancellationRequested && udp is not null)
        {
            UdpReceiveResult r;
            try { r = await udp.ReceiveAsync(ct); } catch { break; }
            var d = r.Buffer;
            if (d.Length == 0) continue;
            switch (d[0])
            {
                case 131: continue; // keepalive
                // On an ack, Connected becomes true only if byte 1 is 1; any other ack marks the
                // client disconnected, which restarts the hellos.
                case 129: SetState(d.Length > 1 && d[1] == 1, Talking); continue; // ack
                case 130: break; // เสียง
                default: continue;
            }
            // Audio header: bytes 1–4 are a big-endian sender id, byte 7 a volume scaled from
            // 0–255 to 0–1 and multiplied by the local setting, and byte 8 a signed pan in
            // hundredths. Opus data starts at byte 10.
            if (d.Length <= 10 || mixer is null) continue;
            int from = (d[1] << 24) | (d[2] << 16) | (d[3] << 8) | d[4];
            double vol = d[7] / 255.0 * cfg().VoiceVolume;
            double pan = (sbyte)d[8] / 100.0;
            if (!voices.TryGetValue(from, out var v))
            {
                var bp = new BufferedWaveProvider(new WaveFormat(Rate, 16, 2)) { BufferDuration = TimeSpan.FromSeconds(1), DiscardOnBufferOverflow = true };
                v = (OpusCodecFactory.CreateDecoder(Rate, 1), bp);
                voices[from] = v;
                // Each new sender's 16-bit stereo buffer is converted to float samples and added
                // to the mixer once.
                mixer.AddMixerInput(bp.ToSampleProvider());
            }
            int n;
            // A frame that fails to decode is skipped.
            try { n = v.Item1.Decode(d.AsSpan(10), pcm, Frame); } catch { continue; }
            // Constant-power pan maps pan −1..1 to an angle of 0..π/2. At pan 0 both gains are
            // vol·0.707, and the 1.41 factor below brings a centered voice back to about vol; pan
            // −1 sends it all left.
            double gl = vol * Math.Cos((pan + 1) * Math.PI / 4), gr = vol * Math.Sin((pan + 1) * Math.PI / 4);
            var o = new byte[n * 4];
            for (int i = 0; i < n; i++)
            {
                short L = (short)Math.Clamp(pcm[i] * gl * 1.41, short.MinValue, short.MaxValue);
                short R = (short)Math.Clamp(pcm[i] * gr * 1.41, short.MinValue, short.MaxValue);
                // Samples are written interleaved left/right, each little-endian, to match the
                // buffer's 16-bit stereo format.
                o[i * 4] = (byte)L; o[i * 4 + 1] = (byte)(L >> 8); o[i * 4 + 2] = (byte)R; o[i * 4 + 3] = (byte)(R >> 8);
            }
            // More than 150 ms already queued for a sender is discarded before adding the new
            // frame, giving up audio to keep the delay low.
            if (v.Item2.BufferedDuration.TotalMilliseconds > 150) v.Item2.ClearBuffer(); // หน่วงน้อย พูดเกินก็ทิ้ง
            v.Item2.AddSamples(o, 0, o.Length);
        }
    }
}
