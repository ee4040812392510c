using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace SolriVan;

// effects never run on an app you are not using, and neither do cosmetic animations
// (shimmer sweeps, nudges, glints). started animations hold the render thread every
// frame even on a window nobody can see, and the raid map runs constantly.
//
// the hard part is launcher windows. pausing a launcher's effects the instant it loses
// focus also pauses the thing you clicked - a submenu, the dropdown, a menu item looks
// frozen even though it works. so a launcher keeps running while one of its own
// windows is active, not only while it holds focus itself.
public static class FxGate
{
    /// <summary>
    /// Everything is held weakly, so the gate never keeps a clock, an owner or a target alive.
    /// </summary>
    sealed class Entry
    {
        public required WeakReference<AnimationClock> Clock;
        // an effect belongs to a window. when that window closes it is gone, even if some
        // outer object is still holding the clock
        public required WeakReference<FrameworkElement>? Owner;
        public required WeakReference<IAnimatable> Target;
        public required DependencyProperty Prop;
        /// <summary>
        /// Mirrors what the gate last did, so Refresh only calls Pause or Resume on a change.
        /// </summary>
        public bool Paused;
        /// <summary>
        /// Set once the owner has been seen loaded. It picks which of the two timeouts in Refresh
        /// applies.
        /// </summary>
        public bool WasLoaded;
        /// <summary>
        /// 0 while loaded. Otherwise, the tick count when the owner was first seen unloaded.
        /// </summary>
        public long GoneSince;
        public readonly long Made = Environment.TickCount64;
    }

    static readonly List<Entry> entries = new();
    // per-owner event registration, held weakly so it never keeps an owner alive
    static readonly ConditionalWeakTable<FrameworkElement, object> hooked = new();
    static readonly ConditionalWeakTable<Window, object> watched = new();
    static DispatcherTimer? sweep;
    static bool scheduled;

    // running and total effects
    static int running, total;
    /// <summary>
    /// Readable from any thread. Writes also go through Volatile.Write.
    /// </summary>
    public static int Running => Volatile.Read(ref running);
    public static int Total => Volatile.Read(ref total);

    public static void Run(FrameworkElement? owner, IAnimatable target, DependencyProperty prop, AnimationTimeline a)
    {
        var c = a.CreateClock();
        // Applied at once, so it runs until the posted Refresh pauses it.
        target.ApplyAnimationClock(prop, c);
        entries.Add(new Entry
        {
            Clock = new(c),
            Owner = owner == null ? null : new(owner),
            Target = new(target),
            Prop = prop,
        });
        Volatile.Write(ref total, entries.Count);

        // Hooks each owner only once. The table's value is the owner itself, which a
        // ConditionalWeakTable does not count as keeping the key alive.
        if (owner != null && !hooked.TryGetValue(owner, out _))
        {
            hooked.Add(owner, owner);
            owner.Loaded += (_, _) => Schedule();
            owner.Unloaded += (_, _) => Schedule();
        }
        Schedule();
    }

    /// <summary>
    /// Only watched windows trigger a refresh on focus, state or visibility changes. Other windows
    /// wait for the 5 s sweep.
    /// </summary>
    public static void Watch(Window w)
    {
        if (watched.TryGetValue(w, out _)) return;
        watched.Add(w, w);
        w.Activated += (_, _) => Schedule();
        w.Deactivated += (_, _) => Schedule();
        w.StateChanged += (_, _) => Schedule();
        w.IsVisibleChanged += (_, _) => Schedule();
        w.Closed += (_, _) => Schedule();
    }

    // a page is being thrown away - drop everything it owns, so the gallery's "1000 per
    // secret" filler does not outlive the gallery and keep the machine awake
    public static void Release(DependencyObject root)
    {
        // Goes backwards because Drop removes at i. Entries without an owner are never released
        // here.
        for (int i = entries.Count - 1; i >= 0; i--)
        {
            var e = entries[i];
            if (e.Owner != null && e.Owner.TryGetTarget(out var o) && Within(o, root))
                Drop(i);
        }
        Count();
    }

    // walks visual parents, falling back to logical ones. depth is capped at 64
    static bool Within(DependencyObject? d, DependencyObject root)
    {
        // An owner more than 64 levels below root counts as outside it.
        for (int n = 0; d != null && n < 64; n++)
        {
            if (d == root) return true;
            DependencyObject? up = null;
            // VisualTreeHelper.GetParent throws for anything that is not a Visual or Visual3D.
            if (d is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D)
                up = VisualTreeHelper.GetParent(d);
            up ??= LogicalTreeHelper.GetParent(d);
            d = up;
        }
        return false;
    }

    // every change is posted once, however many events arrive before it runs
    static void Schedule()
    {
        if (scheduled) return;
        // Cleared at the start of Refresh, so events raised during Refresh post another one.
        scheduled = true;
        // Background priority runs after input and rendering work.
        Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, Refresh);

        // no matter how a window dies - alt+F4, taskkill, a dialog closed without going
        // through Back - nobody calls Release, the page keeps its clocks, and the gallery's
        // "1000 per secret" filler keeps the machine awake after the window is gone.
        // so sweep while anything is outstanding
        if (sweep == null)
        {
            sweep = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(5) };
            sweep.Tick += (_, _) =>
            {
                // Stops itself once empty. The next Schedule restarts it.
                if (entries.Count == 0) { sweep!.Stop(); return; }
                Refresh();
            };
        }
        if (!sweep.IsEnabled) sweep.Start();
    }

    static bool Live(Window? w)
    {
        if (w == null || !w.IsVisible || w.WindowState == WindowState.Minimized) return false;
        // A launcher counts only while it or one of its owned windows is active. Any other window
        // counts while visible and not minimised, whether active or not.
        if (w is LauncherWindow)
            return w.IsActive || w.OwnedWindows.Cast<Window>().Any(o => o.IsActive);
        return true;
    }

    // a launcher, or the map while it is the thing on screen, keeps the shared effects
    static bool SharedLive()
    {
        // Shared entries are the ones run without an owner.
        foreach (Window w in System.Windows.Application.Current.Windows)
            if ((w is LauncherWindow || (w is MapWindow && w.IsVisible)) && Live(w)) return true;
        return false;
    }

    static void Refresh()
    {
        scheduled = false;
        // Nothing is left to gate once the application is gone.
        if (System.Windows.Application.Current == null) return;
        bool shared = SharedLive();
        long now = Environment.TickCount64;

        for (int i = entries.Count - 1; i >= 0; i--)
        {
            var e = entries[i];
            // A collected clock has nothing left to detach.
            if (!e.Clock.TryGetTarget(out var clock)) { entries.RemoveAt(i); continue; }

            bool want;
            if (e.Owner == null) want = shared;
            else if (!e.Owner.TryGetTarget(out var w)) { Drop(i); continue; }
            else if (w.IsLoaded) { e.WasLoaded = true; e.GoneSince = 0; want = w.IsLoaded && Live(Window.GetWindow(w)); }
            else
            {
                // gone for a moment while it moves between pages, but not one torn out of
                // the tree altogether - a dialog that is never used would pin the heap
                if (e.GoneSince == 0) e.GoneSince = now;
                // An owner that was loaded gets 10 s unloaded before it is dropped. One that was
                // never loaded gets 60 s from creation.
                if ((e.WasLoaded && now - e.GoneSince > 10_000) || (!e.WasLoaded && now - e.Made > 60_000))
                { Drop(i); continue; }
                // IsLoaded was just false, so this pauses the clock during the grace period.
                want = w.IsLoaded && Live(Window.GetWindow(w));
            }

            if (want == !e.Paused) continue;
            // On a throw, Paused is left as it was, so the next Refresh tries again.
            try
            {
                if (want) clock.Controller?.Resume();
                else clock.Controller?.Pause();
                e.Paused = !want;
            }
            catch { }
        }
        Count();
    }

    static void Drop(int i)
    {
        var e = entries[i];
        // Removed first, so the entry is forgotten even if detaching throws. Applying a null clock
        // returns the property to its base value.
        entries.RemoveAt(i);
        try
        {
            if (e.Clock.TryGetTarget(out var c)) c.Controller?.Remove();
            if (e.Target.TryGetTarget(out var t)) t.ApplyAnimationClock(e.Prop, null);
        }
        catch { }
    }

    static void Count()
    {
        int n = 0;
        foreach (var e in entries) if (!e.Paused) n++;
        Volatile.Write(ref running, n);
        Volatile.Write(ref total, entries.Count);
    }
}
