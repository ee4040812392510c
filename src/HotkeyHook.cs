using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Input;

namespace SolriVan;

/// <summary>
/// global keyboard/mouse hook for action hotkeys. on its own thread because it
/// must pump messages or every keypress system-wide would stutter. it returns
/// immediately and lets everything else keep working.
/// modifier state comes from GetAsyncKeyState at the moment of the press, which
/// is both simpler and a touch more correct than tracking modifiers in the hook.
/// </summary>
public sealed class HotkeyHook : IDisposable
{
    const int WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14;
    const int WM_KEYDOWN = 0x100, WM_KEYUP = 0x101, WM_SYSKEYDOWN = 0x104, WM_SYSKEYUP = 0x105;
    const int WM_MBUTTONDOWN = 0x207, WM_MBUTTONUP = 0x208, WM_XBUTTONDOWN = 0x20B, WM_XBUTTONUP = 0x20C;
    const int WM_QUIT = 0x0012;

    delegate nint HookProc(int code, nint w, nint l);
    readonly HookProc kbProc, mouseProc;
    /// <summary>
    /// The bool is the active flag; Set with `on` false keeps the binding but mutes it.
    /// </summary>
    readonly Dictionary<int, (Hotkey key, bool repeat)> binds = new();
    readonly HashSet<int> down = new();      // keys currently held, to swallow key-repeat
    readonly Action<int> fire;
    uint threadId;
    public bool Paused;                      // act as if they weren't installed

    public HotkeyHook(Action<int> fire)
    {
        this.fire = fire;
        kbProc = OnKey; mouseProc = OnMouse;   // keep these alive - GC'ing a delegate passed to native is a slow way to crash
        var ready = new ManualResetEventSlim();
        var t = new Thread(() =>
        {
            threadId = GetCurrentThreadId();
            var mod = GetModuleHandle(null);
            var kb = SetWindowsHookEx(WH_KEYBOARD_LL, kbProc, mod, 0);
            var ms = SetWindowsHookEx(WH_MOUSE_LL, mouseProc, mod, 0);
            ready.Set();
            while (GetMessage(out _, 0, 0, 0) > 0) ;   // pump; returns on WM_QUIT
            if (kb != 0) UnhookWindowsHookEx(kb);
            if (ms != 0) UnhookWindowsHookEx(ms);
        })
        { IsBackground = true, Name = "hotkey hook", Priority = ThreadPriority.AboveNormal };
        t.Start();
        // Gives up after 2 s. If the thread hasn't run by then, threadId is still 0 and Dispose
        // does nothing.
        ready.Wait(2000);
    }

    public void Set(int id, Hotkey key, bool on) { lock (binds) binds[id] = (key, on); }
    public void Remove(int id) { lock (binds) binds.Remove(id); }

    // hook callbacks run on OUR thread, so there's no re-entrancy to worry about.
    [DllImport("user32.dll", EntryPoint = "SetWindowsHookEx", SetLastError = true)] static extern nint SetWindowsHookEx(int id, HookProc proc, nint mod, uint thread);
    [DllImport("user32.dll", EntryPoint = "UnhookWindowsHookEx")] static extern bool UnhookWindowsHookEx(nint h);
    [DllImport("user32.dll", EntryPoint = "CallNextHookEx")] static extern nint CallNextHookEx(nint h, int code, nint w, nint l);
    [DllImport("user32.dll", EntryPoint = "GetAsyncKeyState")] static extern short GetAsyncKeyState(int vk);
    [StructLayout(LayoutKind.Sequential)] struct MSG { public nint h; public uint msg; public nint w, l; public uint time; public int x, y; }
    [DllImport("user32.dll", EntryPoint = "GetMessage")] static extern int GetMessage(out MSG m, nint h, uint min, uint max);
    [DllImport("user32.dll", EntryPoint = "PostThreadMessage")] static extern bool PostThreadMessage(uint thread, uint msg, nint w, nint l);
    [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")] static extern uint GetCurrentThreadId();
    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandle")] static extern nint GetModuleHandle(string? name);

    /// <summary>
    /// High bit set means the key is down right now.
    /// </summary>
    static bool Held(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

    void Pressed(int vk)
    {
        // Recorded even while paused, so a key held across unpausing doesn't fire until it's
        // released and pressed again.
        if (!down.Add(vk)) return;        // already held - that's the keyboard repeating, and holding F8 shouldn't spam-toggle
        if (Paused) return;
        var mods = ModifierKeys.None;
        if (Held(0x11)) mods |= ModifierKeys.Control;
        if (Held(0x12)) mods |= ModifierKeys.Alt;
        if (Held(0x10)) mods |= ModifierKeys.Shift;
        if (Held(0x5B) || Held(0x5C)) mods |= ModifierKeys.Windows;

        // Hits are collected first and fired after the lock is released, so a `fire` callback can
        // call Set or Remove without changing `binds` mid-enumeration.
        List<int> hits = new();
        lock (binds)
            foreach (var (id, (key, active)) in binds)
                if (active && key.Vk == vk && key.Mods == mods) hits.Add(id);
        // `fire` runs on the hook thread, not the UI thread.
        foreach (var id in hits) fire(id);
        // not swallowed - the keypress still reaches the game.
    }

    nint OnKey(int code, nint w, nint l)
    {
        if (code >= 0)
        {
            int msg = (int)w;
            var vk = Marshal.ReadInt32(l);
            if (msg == WM_KEYDOWN || msg == WM_SYSKEYDOWN) Pressed(vk);
            else if (msg == WM_KEYUP || msg == WM_SYSKEYUP) down.Remove(vk);
        }
        // Always passed on and never swallowed. Returning nonzero here would eat the key.
        return CallNextHookEx(0, code, w, l);
    }

    nint OnMouse(int code, nint w, nint l)
    {
        if (code >= 0)
        {
            int msg = (int)w;
            // Offset 8 of the mouse hook struct is mouseData; its high word is 1 for the first X
            // button. Codes 4, 5 and 6 match the middle, X1 and X2 virtual-key codes, so mouse
            // buttons share `binds` and `down` with keys.
            int btn = msg switch { WM_MBUTTONDOWN or WM_MBUTTONUP => 4, WM_XBUTTONDOWN or WM_XBUTTONUP => (Marshal.ReadInt32(l, 8) >> 16) == 1 ? 5 : 6, _ => 0 };
            if (btn != 0)
            {
                if (msg == WM_MBUTTONDOWN || msg == WM_XBUTTONDOWN) Pressed(btn); else down.Remove(btn);
            }
        }
        return CallNextHookEx(0, code, w, l);
    }

    public void Dispose()
    {
        if (threadId != 0) PostThreadMessage(threadId, WM_QUIT, 0, 0);
    }
}
