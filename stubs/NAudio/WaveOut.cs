// STAND-IN for the two static members of NAudio's WaveOut class that src/Settings.cs and
// src/VoiceClient.cs call. In NAudio 2.2.1 that class lives in NAudio.WinForms, which no
// registry reachable here serves; NAudio.WinMM 2.2.1 (referenced) holds the winmm calls it wraps,
// so this hands the work on to them. Replace with the real package where it is served.
using System.Runtime.InteropServices;

namespace NAudio.Wave;

public static class WaveOut
{
    /// <summary>Number of waveOut playback devices.</summary>
    public static int DeviceCount => WaveInterop.waveOutGetNumDevs();

    /// <summary>The capabilities (product name among them) of the device at that index.</summary>
    public static WaveOutCapabilities GetCapabilities(int devNumber)
    {
        var caps = new WaveOutCapabilities();
        MmException.Try(WaveInterop.waveOutGetDevCaps((IntPtr)devNumber, out caps, Marshal.SizeOf(caps)), "waveOutGetDevCaps");
        return caps;
    }
}
