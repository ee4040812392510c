/*
 * Runs a UDP voice link. Start resolves the server's IPv4 address, opens a socket, and launches
 * three loops: receive, a once-per-second keep-alive, and a 25 ms talk-state poll. All three share
 * one cancellation token that Stop cancels. Microphone audio comes through WASAPI (made mono float
 * by MicQueue, then resampled to 48 kHz) or, failing that, waveIn, and both paths feed OnSamples.
 * OnSamples cuts 960-sample frames, suppresses noise, decides whether to transmit, and
 * Opus-encodes packets tagged with a 16-bit sequence number. Incoming voice is decoded per sender
 * into a Talker whose buffer feeds one stereo mixer played by the speaker, and Start calls Stop
 * first so each run begins cleared.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Input;
using Concentus;
using Concentus.Enums;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace SolriVan;

/// <summary>Voice-chat client for the relay server: sends Opus-encoded speech while the push-to-talk key
/// is held or, in auto mode, while the microphone is loud, and plays teammates' voices.</summary>
public sealed class VoiceClient : IDisposable
{
    /// <summary>
    /// 960 samples at 48 kHz is 20 ms, the frame size every encode and decode call here uses.
    /// </summary>
    private const int Rate = 48_000, Frame = 960;
    /// <summary>
    /// Multiplied into each packet's volume; the tanh in Play keeps the boosted result from
    /// wrapping past 16 bits.
    /// </summary>
    private const double Boost = 1.6;   // teammates' voices played back at up to 1.6x
    private readonly Func<Settings> cfg;
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vk);

    public bool Connected { get; private set; }
    public bool Talking { get; private set; }
    public double MicLevel { get; private set; }
    public event Action? StateChanged, DevicesChanged;

    private UdpClient? udp;
    private IPEndPoint? server;
    private WaveInEvent? mic;
    private WasapiCapture? wasapi;             // populated when the input device supports shared mode
    private ISampleProvider? micOut;           // post-resample mic stream (48 kHz mono)
    private WaveOutEvent? speaker;
    private MixingSampleProvider? mixer;
    private readonly float[] micChunk = new float[Frame];
    private IOpusEncoder? encoder;
    private readonly float[] frameIn = new float[Frame];
    /// <summary>
    /// Count of samples already copied into frameIn; partial frames carry over between capture
    /// callbacks.
    /// </summary>
    private int pendingCount;
    /// <summary>
    /// Wraps from 65535 to 0; receivers compare sequence numbers with arithmetic masked to 16 bits.
    /// </summary>
    private ushort seq;
    private double agc = 1.0;            // adaptive gain toward a constant send level
    private readonly Denoiser denoise = new();   // noise suppression
    private double dnStrength = 0.9;             // eased on voice-probability — never a hard mute
    /// <summary>
    /// Keyed by the 32-bit sender id in voice packets, and guarded by lock(voices) because both the
    /// receive loop and Stop modify it.
    /// </summary>
    private readonly Dictionary<int, Talker> voices = new();
    private readonly short[] pending = new short[Frame];
    private DateTime lastSamples = DateTime.MinValue, lastLoud = DateTime.MinValue,
                     lastHello = DateTime.MinValue, lastPing = DateTime.MinValue;
    private CancellationTokenSource? cts;
    private readonly MMDeviceEnumerator? devices;
    private readonly DeviceWatch? watch;
    public bool Allowed { get; set; } = true;
    /// <summary>
    /// One slot, so Start and Stop queued through RunQueued never run at the same time.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    public event Action<string>? Failed;
    public void StartInBackground() { _ = RunQueued(Start); }
    public void StopInBackground() { _ = RunQueued(Stop); }
    /// <summary>
    /// Runs the action on the thread pool while holding the gate. An exception is reported through
    /// Failed instead of vanishing with the discarded task.
    /// </summary>
    private async Task RunQueued(Action a)
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try { await Task.Run(a).ConfigureAwait(false); }
        catch (Exception ex) { Failed?.Invoke(ex.Message); }
        finally { gate.Release(); }
    }

    /// <summary>
    /// If the audio endpoint enumerator cannot be created, both fields stay null and DevicesChanged
    /// is simply never raised.
    /// </summary>
    public VoiceClient(Func<Settings> cfg)
    {
        this.cfg = cfg;
        try
        {
            devices = new MMDeviceEnumerator();
            watch = new DeviceWatch(() => DevicesChanged?.Invoke());
            devices.RegisterEndpointNotificationCallback(watch);
        }
        catch { devices = null; watch = null; }
    }

    /// <summary>
    /// An empty saved name falls back to the stored index, rejected when it is at or past the
    /// device count. Otherwise the first device whose product name matches exactly is used. -1
    /// selects NAudio's default device.
    /// </summary>
    public static int InputNumber(Settings c)
    {
        if (c.VoiceInputName == "") return c.VoiceInputDevice >= WaveInEvent.DeviceCount ? -1 : c.VoiceInputDevice;
        for (int i = 0; i < WaveInEvent.DeviceCount; i++)
            if (WaveInEvent.GetCapabilities(i).ProductName == c.VoiceInputName) return i;
        return -1;
    }

    /// <summary>
    /// Same resolution as InputNumber, applied to playback devices.
    /// </summary>
    public static int OutputNumber(Settings c)
    {
        if (c.VoiceOutputName == "") return c.VoiceOutputDevice >= WaveOut.DeviceCount ? -1 : c.VoiceOutputDevice;
        for (int i = 0; i < WaveOut.DeviceCount; i++)
            if (WaveOut.GetCapabilities(i).ProductName == c.VoiceOutputName) return i;
        return -1;
    }

    public void Start()
    {
        Stop();
        var c = cfg();
        // Any missing precondition leaves the client stopped, since Stop has already run.
        if (!Allowed || !c.VoiceEnabled || string.IsNullOrWhiteSpace(c.Key) || string.IsNullOrWhiteSpace(c.SteamId)) return;
        App.UiState["voice"] = "on";
        // Only an IPv4 address is accepted; First throws when the host has none, and RunQueued
        // reports that through Failed.
        server = new IPEndPoint(Dns.GetHostAddresses(new Uri(c.Server).Host).First(a => a.AddressFamily == AddressFamily.InterNetwork), c.VoicePort);
        // Port 0 lets the OS choose a local port.
        udp = new UdpClient(0);
        try { udp.Client.IOControl((IOControlCode)unchecked((int)0x9800000C), new byte[4], null); } catch { }
        cts = new CancellationTokenSource();
        _ = Receive(udp, cts.Token);
        var t = cts.Token;
        // Ticks every second; KeepAlive itself throttles hellos to 3 s and pings to 4 s.
        _ = Task.Run(async () => { while (!t.IsCancellationRequested) { try { KeepAlive(); } catch { } try { await Task.Delay(1000, t); } catch { break; } } });
        // Polls talk state every 25 ms so it also drops when mic samples stop; in auto mode, no
        // samples for 400 ms counts as silence, and speech holds as long as the sample path holds it.
        _ = Task.Run(async () => { while (!t.IsCancellationRequested) { try { var s = cfg(); bool silent = (DateTime.UtcNow - lastSamples).TotalMilliseconds > 400; bool h = s.VoiceMode == "auto" ? !silent && (DateTime.UtcNow - lastLoud).TotalMilliseconds < (s.VoiceDenoise ? 700 : 400) : KeyDown(); if (h != Talking) SetState(Connected, h); } catch { } try { await Task.Delay(25, t); } catch { break; } } });
        encoder?.Dispose(); // the last run's; Stop above has already stopped its capture
        encoder = OpusCodecFactory.CreateEncoder(Rate, 1, OpusApplication.OPUS_APPLICATION_VOIP);
        // In-band FEC tuned for 10% loss lets the receiver rebuild the frame just before a packet
        // that closes a small gap.
        encoder.Bitrate = 32_000; encoder.UseInbandFEC = true; encoder.PacketLossPercent = 10;
        // ReadFully makes the mixer return silence when it has no inputs, so the speaker keeps
        // playing before any teammate speaks.
        mixer = new MixingSampleProvider(WaveFormat.CreateIeeeFloatWaveFormat(Rate, 2)) { ReadFully = true };
        speaker = new WaveOutEvent { DesiredLatency = 100, NumberOfBuffers = 4, DeviceNumber = OutputNumber(c) };
        speaker.Init(mixer);
        speaker.Play();
        var waveIn = InputNumber(c);
        // WaveIn fallback records 16-bit mono at 48 kHz directly, so no resampling is needed on
        // this path.
        if (!StartWasapi(waveIn)) { mic = new WaveInEvent { WaveFormat = new WaveFormat(Rate, 16, 1), BufferMilliseconds = 10, NumberOfBuffers = 4, DeviceNumber = waveIn }; mic.DataAvailable += OnWaveIn; mic.StartRecording(); }
    }

    /// <summary>WASAPI capture endpoint for a waveIn device number, matched by name; the default
    /// capture endpoint when the number is out of range.</summary>
    private static MMDevice? CaptureDevice(int waveIn)
    {
        using var en = new MMDeviceEnumerator();
        // An out-of-range number, including -1, selects the console-role default capture endpoint,
        // or null when none exists.
        if (waveIn < 0 || waveIn >= WaveInEvent.DeviceCount) return en.HasDefaultAudioEndpoint(DataFlow.Capture, Role.Console) ? en.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console) : null;
        var name = WaveInEvent.GetCapabilities(waveIn).ProductName;
        // Case-insensitive prefix match on the friendly name; with several similar names, the
        // first active endpoint wins.
        return en.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
                 .FirstOrDefault(d => d.FriendlyName.StartsWith(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>True when capture is running; false → use waveIn instead.</summary>
    private bool StartWasapi(int waveIn)
    {
        WasapiCapture? cap = null;
        try
        {
            var dev = CaptureDevice(waveIn);
            if (dev == null) return false;
            // Event-driven capture with a 20 ms buffer; its native format is whatever the device
            // reports, handled by MicQueue.
            cap = new WasapiCapture(dev, useEventSync: true, audioBufferMillisecondsLength: 20);
            var q = new MicQueue(cap.WaveFormat);
            // A resampler is inserted only when the device rate differs from 48 kHz.
            micOut = q.WaveFormat.SampleRate != Rate ? new WdlResamplingSampleProvider(q, Rate) : q;
            // Each callback queues the bytes and drains them at once, so frame processing runs on
            // the capture thread.
            cap.DataAvailable += (_, e) => { q.Add(e.Buffer, e.BytesRecorded); PumpMic(); };
            // A stop caused by an error, such as a lost device, raises DevicesChanged so the owner
            // can react.
            cap.RecordingStopped += (_, e) => { if (e.Exception != null) DevicesChanged?.Invoke(); };
            cap.StartRecording();
            wasapi = cap;
            return true;
        }
        catch { cap?.Dispose(); wasapi = null; micOut = null; return false; }
    }

    /// <summary>
    /// Reads until the provider returns 0, which happens once MicQueue has nothing left queued.
    /// </summary>
    private void PumpMic() { if (micOut == null) return; int r; while ((r = micOut.Read(micChunk, 0, micChunk.Length)) > 0) OnSamples(micChunk, r); }

    /// <summary>
    /// Handles three packet types by the first byte. 0x81 carries the connection flag in byte 1.
    /// 0x82 is voice: big-endian sender id in bytes 1–4, sequence in 5–6, volume in 7, signed pan
    /// in 8, Opus payload from byte 10. 0x83 is accepted and ignored.
    /// </summary>
    private async Task Receive(UdpClient sock, CancellationToken ct)
    {
        // 5760 samples holds 120 ms at 48 kHz, the largest Opus frame.
        var pcm = new short[5760];
        Talker? talker = null;
        // Per-channel gains set from each voice packet before Play uses them.
        double left = 0, right = 0;

        // Duplicates mono into 16-bit little-endian stereo with per-channel gain and tanh soft
        // clipping. Example: a sample of 16000 with left gain 1.6 gives tanh(0.781)≈0.653, so
        // about 21400.
        void Play(int count)
        {
            var buf = new byte[count * 4];
            for (int i = 0; i < count; i++)
            {
                short ls = (short)(32767.0 * Math.Tanh(pcm[i] * left / 32767.0));
                short rs = (short)(32767.0 * Math.Tanh(pcm[i] * right / 32767.0));
                buf[i * 4] = (byte)ls; buf[i * 4 + 1] = (byte)(ls >> 8);
                buf[i * 4 + 2] = (byte)rs; buf[i * 4 + 3] = (byte)(rs >> 8);
            }
            talker!.Buffer.AddSamples(buf, 0, buf.Length);
        }

        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult r;
            try { r = await sock.ReceiveAsync(ct); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException)
            {
                if (ct.IsCancellationRequested) break;
                try { await Task.Delay(100, ct); } catch { break; }
                continue;
            }
            catch { break; }

            var d = r.Buffer;
            if (d.Length == 0) continue;
            switch (d[0])
            {
                case 0x81:
                    // Only the connection flag changes; the current talk state is kept.
                    SetState(d.Length > 1 && d[1] == 1, Talking);
                    break;
                case 0x82:
                    // At least one payload byte is required, and the mixer must exist before a
                    // talker can be added.
                    if (d.Length <= 10 || mixer == null) break;
                    int id = d[1] << 24 | d[2] << 16 | d[3] << 8 | d[4];
                    int sq = d[5] << 8 | d[6];
                    // Example: volume byte 255 with user volume 1.0 gives 1.6.
                    double vol = d[7] / 255.0 * cfg().VoiceVolume * Boost;
                    double pan = (sbyte)d[8] / 100.0;
                    // Under the lock Stop clears with; a stopped run adds no talker to the next mixer.
                    lock (voices)
                    {
                        // This break leaves the switch, so a cancelled run adds nothing to voices.
                        if (ct.IsCancellationRequested) break;
                        if (!voices.TryGetValue(id, out talker))
                        {
                            talker = new Talker();
                            voices[id] = talker;
                            mixer.AddMixerInput(talker);
                        }
                    }
                    // Equal-power pan. At pan 0 the angle is π/4, so both gains are about
                    // vol×0.707×1.41≈vol; at pan -1 left is vol×1.41 and right is 0.
                    left = vol * Math.Cos((pan + 1) * Math.PI / 4) * 1.41;
                    right = vol * Math.Sin((pan + 1) * Math.PI / 4) * 1.41;
                    // After a second of silence the sender's sequence is forgotten, so a resumed
                    // stream is not judged late.
                    if (DateTime.UtcNow - talker.LastAt > TimeSpan.FromSeconds(1)) talker.LastSeq = -1;
                    talker.LastAt = DateTime.UtcNow;
                    if (talker.LastSeq >= 0)
                    {
                        // How far this packet trails the last one. Example: last 100, new 40 gives
                        // back 60, which resets tracking and accepts the packet as a fresh start.
                        // New 99 gives back 1 and is kept for the gap check.
                        int back = (talker.LastSeq - sq) & 0xFFFF;
                        if (back > 50 && back < 0x8000) talker.LastSeq = -1;   // far behind: start over
                    }
                    if (talker.LastSeq >= 0)
                    {
                        // Frames missing between the last packet and this one. Example: last
                        // 65535, new 1 gives (1−65535−1)&0xFFFF=1, so one frame (seq 0) is lost
                        // across the wrap. New 99 after 100 gives 65534 and is dropped.
                        int gap = (sq - talker.LastSeq - 1) & 0xFFFF;
                        if (gap >= 0x8000) continue;   // late or duplicate packet
                        // Only gaps of one to three frames are filled; larger gaps play on without
                        // concealment.
                        if (gap > 0 && gap <= 3)
                        {
                            // Conceal lost frames; the last one is recovered from this packet's FEC data.
                            for (int k = 0; k < gap; k++)
                            {
                                bool last = k == gap - 1;
                                // An empty input asks the decoder for loss concealment. The FEC
                                // flag on the final step decodes this packet's redundant copy of
                                // the previous frame.
                                try { Play(last ? talker.Decoder.Decode(d.AsSpan(10), pcm, Frame, true) : talker.Decoder.Decode(ReadOnlySpan<byte>.Empty, pcm, Frame, false)); } catch { }
                            }
                        }
                    }
                    talker.LastSeq = sq;
                    int count;
                    // A decode failure skips the packet, but LastSeq has already advanced to it.
                    try { count = talker.Decoder.Decode(d.AsSpan(10), pcm, Frame, false); }
                    catch { continue; }
                    Play(count);
                    // Keeps the sender's playback latency bounded after bursts.
                    talker.Trim();
                    lock (voices) DropQuietTalkers();
                    break;
                case 0x83:
                    break;
            }
        }
    }

    /// <summary>Every 5 seconds, publishes the talker count and removes talkers silent for over 30 seconds.</summary>
    private void DropQuietTalkers()
    {
        var now = DateTime.UtcNow;
        if ((now - lastSweep).TotalSeconds < 5) return;
        lastSweep = now;
        // The count is published before stale talkers are removed, so it can include ones dropped
        // in this same sweep.
        App.UiState["talkers"] = voices.Count.ToString();
        List<int>? stale = null;
        foreach (var (id, t) in voices) if ((now - t.LastAt).TotalSeconds > 30) (stale ??= new()).Add(id);
        if (stale == null) return;
        // Removing the mixer input stops playback for that sender before its decoder is disposed.
        foreach (var id in stale) if (voices.Remove(id, out var t)) { mixer?.RemoveMixerInput(t); try { t.Decoder.Dispose(); } catch { } }
    }
    private DateTime lastSweep = DateTime.MinValue;

    /// <summary>
    /// Cancel first so the loops exit; disposing the socket also ends a pending receive. Clearing
    /// voices under the lock pairs with the check in Receive. The encoder and mixer remain until
    /// the next Start replaces them.
    /// </summary>
    public void Stop()
    {
        App.UiState["voice"] = "off";
        cts?.Cancel();
        try { mic?.StopRecording(); } catch { }
        mic?.Dispose(); mic = null;
        try { wasapi?.StopRecording(); } catch { }
        wasapi?.Dispose(); wasapi = null;
        micOut = null;
        speaker?.Dispose(); speaker = null;
        udp?.Dispose(); udp = null;
        lock (voices)
        {
            foreach (var t in voices.Values) try { t.Decoder.Dispose(); } catch { }
            voices.Clear();
        }
        App.UiState.TryRemove("talkers", out _);
        // Raises StateChanged only if the client was connected or talking.
        SetState(false, false);
    }

    public void Dispose()
    {
        Stop();
        try { if (watch != null) devices?.UnregisterEndpointNotificationCallback(watch); } catch { }
        devices?.Dispose();
    }

    /// <summary>Forwards endpoint notifications; default-device changes only for the console role.</summary>
    private sealed class DeviceWatch(Action changed) : IMMNotificationClient
    {
        public void OnDeviceStateChanged(string deviceId, DeviceState newState) => changed();
        public void OnDeviceAdded(string pwstrDeviceId) => changed();
        public void OnDeviceRemoved(string deviceId) => changed();
        public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId) { if (role == Role.Console) changed(); }
        public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key) { }
    }

    /// <summary>
    /// Updates both flags together and raises StateChanged only on an actual change.
    /// </summary>
    private void SetState(bool connected, bool talking)
    {
        if (connected == Connected && talking == Talking) return;
        Connected = connected; Talking = talking;
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Send errors are swallowed; with no socket nothing is sent.
    /// </summary>
    private void Send(byte[] data) { try { udp?.Send(data, data.Length, server); } catch { } }

    /// <summary>
    /// While not connected, a hello goes out every 3 s; Connected is set only by a 0x81 reply. Once
    /// connected, a one-byte type 3 ping goes out every 4 s.
    /// </summary>
    private void KeepAlive()
    {
        var now = DateTime.UtcNow;
        var c = cfg();
        if (!Connected && (now - lastHello).TotalSeconds > 3)
        {
            lastHello = now;
            var key = Encoding.UTF8.GetBytes(c.Key);
            var pkt = new byte[1 + 17 + key.Length];
            pkt[0] = 1;
            // The id is padded with spaces or cut to exactly 17 ASCII bytes; "123" becomes "123"
            // plus 14 spaces. The UTF-8 key follows from byte 18.
            Encoding.ASCII.GetBytes(c.SteamId.PadRight(17).Substring(0, 17)).CopyTo(pkt, 1);
            key.CopyTo(pkt, 18);
            Send(pkt);
        }
        else if (Connected && (now - lastPing).TotalSeconds > 4)
        {
            lastPing = now;
            Send([3]);
        }
    }

    /// <summary>
    /// The high bit of GetAsyncKeyState is set while the key is physically down.
    /// </summary>
    private bool KeyDown() => (GetAsyncKeyState(VirtualKey(cfg().VoiceKey)) & 0x8000) != 0;

    /// <summary>
    /// The three mouse names map to their virtual-key codes. Any other name goes through
    /// Hotkey.Parse, given a Left Alt hotkey as its second argument, and its Vk is used.
    /// </summary>
    public static int VirtualKey(string name) => name switch
    {
        "Mouse4" => 0x05,     // VK_XBUTTON1
        "Mouse5" => 0x06,     // VK_XBUTTON2
        "MouseMiddle" => 0x04,
        _ => (int)Hotkey.Parse(name, new Hotkey(ModifierKeys.None, Key.LeftAlt)).Vk,
    };

    public static bool KeyHeld(string name) => (GetAsyncKeyState(VirtualKey(name)) & 0x8000) != 0;

    /// <summary>
    /// Display labels for the three mouse names; any other name is returned unchanged.
    /// </summary>
    public static string KeyLabel(string name) => name switch
    {
        "Mouse4" => "เมาส์ข้าง 1",
        "Mouse5" => "เมาส์ข้าง 2",
        "MouseMiddle" => "ปุ่มกลางเมาส์",
        _ => name,
    };

    /// <summary>
    /// Per-sender playback source: decoded 16-bit stereo goes into a one-second buffer that drops
    /// new data when full, and the mixer pulls floats from it.
    /// </summary>
    private sealed class Talker : ISampleProvider
    {
        private readonly ISampleProvider source;
        public readonly IOpusDecoder Decoder = OpusCodecFactory.CreateDecoder(Rate, 1);
        public readonly BufferedWaveProvider Buffer = new(new WaveFormat(Rate, 16, 2)) { BufferDuration = TimeSpan.FromSeconds(1), DiscardOnBufferOverflow = true };
        /// <summary>Prebuffer before the first sample is given to the driver.</summary>
        private bool playing;
        public Talker() { source = Buffer.ToSampleProvider(); }
        public WaveFormat WaveFormat => source.WaveFormat;
        public int Read(float[] buffer, int offset, int count)
        {
            // Playback waits for 120 ms (six 20 ms frames) of audio before it begins.
            if (!playing && Buffer.BufferedDuration.TotalMilliseconds >= 120) playing = true;
            // Returning the full count of silence keeps the mixer from treating the input as
            // finished and removing it.
            if (!playing) { Array.Clear(buffer, offset, count); return count; }
            source.Read(buffer, offset, count);
            // An underrun sends the talker back to prebuffering, trading a short pause for fewer
            // choppy dropouts.
            if (Buffer.BufferedBytes == 0) playing = false;   // underrun: back to prebuffering
            return count;
        }

        /// <summary>
        /// -1 means no sequence is known yet, and the next packet is accepted as a fresh start.
        /// </summary>
        public int LastSeq = -1;
        public DateTime LastAt = DateTime.MinValue;
        /// <summary>
        /// Runs only past 400 ms buffered. Example: 48000 Hz × 2 channels × 2 bytes = 192000 B/s,
        /// so keep is 28800 bytes, already a multiple of the 4-byte block.
        /// </summary>
        public void Trim()
        {
            if (Buffer.BufferedDuration.TotalMilliseconds <= 400) return;
            // Keep only the newest 150ms.
            int keep = Buffer.WaveFormat.AverageBytesPerSecond * 150 / 1000 / Buffer.WaveFormat.BlockAlign * Buffer.WaveFormat.BlockAlign;
            int drop = Buffer.BufferedBytes - keep;
            if (drop > 0)
            {
                Buffer.Read(new byte[drop], 0, drop);   // dump the backlog
            }
        }
    }
    /// <summary>
    /// Turns interleaved capture bytes into a mono float queue at the device's own rate. Channels
    /// are averaged, and the queue is capped at one second.
    /// </summary>
    private sealed class MicQueue(WaveFormat f) : ISampleProvider
    {
        private readonly WaveFormat input = f;
        /// <summary>
        /// Float input is recognised from a plain IEEE float tag or an extensible format with the
        /// float subtype.
        /// </summary>
        private readonly bool isFloat = f.Encoding == WaveFormatEncoding.IeeeFloat || (f is WaveFormatExtensible fx && fx.SubFormat == NAudio.Dmo.AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT);
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(f.SampleRate, 1);
        private readonly Queue<float> samples = new();

        /// <summary>Converts the arrival format to mono float — the final resample is NAudio's, on exact
        /// Float32.</summary>
        public void Add(byte[] buf, int bytes)
        {
            // Here frame is bytes per single-channel sample, and n is one full interleaved sample
            // across all channels.
            int frame = input.BitsPerSample / 8, ch = Math.Max(1, input.Channels);
            for (int i = 0, n = frame * ch; i + n <= bytes; i += n)
            {
                double s = 0;
                for (int c = 0; c < ch; c++)
                {
                    int o = i + c * frame;
                    // 24-bit samples are assembled into the top three bytes, then arithmetically
                    // shifted right 8 to sign-extend: bytes 00 00 80 give -8388608, or -1.0.
                    // Unsupported sizes add 0.
                    s += isFloat && frame == 4 ? BitConverter.ToSingle(buf, o)
                         : frame switch { 4 => BitConverter.ToInt32(buf, o) / 2147483648.0, 3 => ((buf[o] << 8 | buf[o + 1] << 16 | buf[o + 2] << 24) >> 8) / 8388608.0, 2 => BitConverter.ToInt16(buf, o) / 32768.0, _ => 0 };
                }
                samples.Enqueue((float)(s / ch));
            }
            while (samples.Count > WaveFormat.SampleRate) samples.Dequeue();
        }

        /// <summary>
        /// May return fewer than requested, or 0, when the queue runs short.
        /// </summary>
        public int Read(float[] buffer, int offset, int count)
        {
            int n = Math.Min(count, samples.Count);
            for (int i = 0; i < n; i++) buffer[offset + i] = samples.Dequeue();
            return n;
        }
    }

    private void OnWaveIn(object? sender, WaveInEventArgs e)
    {
        // WaveIn delivers 16-bit little-endian mono, two bytes per sample.
        int n = e.BytesRecorded / 2;
        var s = new float[n];
        for (int i = 0; i < n; i++) s[i] = BitConverter.ToInt16(e.Buffer, i * 2) / 32768f;
        OnSamples(s, n);
    }

    private void OnSamples(float[] input, int n)
    {
        // The timestamp feeds the 25 ms poll's silence test, and KeepAlive is driven from here as
        // well as by the timer loop.
        lastSamples = DateTime.UtcNow;
        KeepAlive();
        var c = cfg();
        double gain = Math.Clamp(c.VoiceMicGain, 0.5, 3.0);
        for (int i = 0; i < n; i++)
        {
            frameIn[pendingCount++] = input[i];
            if (pendingCount < Frame) continue;
            pendingCount = 0;

            double energy = 0; foreach (var v in frameIn) energy += v * v;
            // The meter uses pre-denoise RMS × gain × 6, capped at 1. Example: RMS 0.05 at gain 1
            // reads 0.3.
            MicLevel = Math.Min(1.0, Math.Sqrt(energy / Frame) * gain * 6);

            // Eased, never a hard mute: the strength moves toward 0.75 while voice is present and
            // toward 0.95 otherwise. Either way the signal still passes, just attenuated.
            bool voiced = c.VoiceDenoise && denoise.Available && denoise.VoiceProbability >= 0.5;
            // Moves 25% of the way toward its target each frame; from 0.9 with voice present it
            // becomes 0.8625.
            dnStrength += ((voiced ? 0.75 : 0.95) - dnStrength) * 0.25;
            if (c.VoiceDenoise) denoise.Process(frameIn, Frame, dnStrength);
            double rms = 0; foreach (var v2 in frameIn) rms += v2 * v2;
            // This post-denoise level drives the AGC, while the meter and the speech test use the
            // raw level.
            rms = Math.Sqrt(rms / Frame) * gain;

            if (c.VoiceMode == "auto")
            {
                // Speech is the level crossing the threshold or, with denoise, a confident voice
                // probability at half the threshold.
                bool speaking = (MicLevel >= c.VoiceThreshold) || (c.VoiceDenoise && denoise.Available && denoise.VoiceProbability >= 0.6 && MicLevel >= c.VoiceThreshold * 0.5);
                if (speaking) lastLoud = DateTime.UtcNow;
                // Hold the gate open across inter-word pauses: 700 ms with denoise, 400 ms without.
                bool transmit = (DateTime.UtcNow - lastLoud).TotalMilliseconds < (c.VoiceDenoise ? 700 : 400);
                // Talking can also be changed by the 25 ms poll, which drops it when samples stop
                // arriving.
                if (transmit != Talking) SetState(Connected, transmit);
            }
            else
            {
                // Push-to-talk follows the key state each frame.
                bool now = KeyDown();
                if (now != Talking) SetState(Connected, now);
            }
            // Frames are still metered, denoised and gated while not sending, so the level and
            // talk state stay current.
            if (!Talking || !Connected || encoder == null) continue;

            // Slow AGC: quiet speech is pulled up toward a constant target; the ceiling
            // bounds how far it can go so background noise isn't amplified into pumping.
            if (rms > 0.01)
            {
                // Example: RMS 0.05 wants 2.0. Gain falls fast (30% per frame) and rises slowly
                // (3%), so from 1.0 it reaches 1.03 after one frame.
                double want = Math.Clamp(0.1 / rms, 1.0, 4.0);   // target ~-20 dBFS
                agc += (want - agc) * (want < agc ? 0.30 : 0.03);
            }
            double g = gain * agc;
            // tanh soft-clips instead of wrapping around on overload.
            for (int k = 0; k < Frame; k++) pending[k] = (short)(32767 * Math.Tanh(frameIn[k] * g));

            // Three header bytes (type 2 and a big-endian sequence) followed by at most 400 bytes
            // of Opus data.
            var data = new byte[3 + 400];
            int len = encoder.Encode(pending, Frame, data.AsSpan(3), 400);
            data[0] = 2; data[1] = (byte)(seq >> 8); data[2] = (byte)seq;
            seq++;
            // Only the header and the encoded bytes are sent, not the whole 403-byte buffer.
            Send(data.AsSpan(0, 3 + len).ToArray());
        }
    }
}
