/*
 * Runs the main borderless WPF bar window, which owns the preferences, the capture service, the
 * fight history and the child panels (meter, settings, history, account). Capture readings are
 * only published into a latest-value slot, and a 75 ms dispatcher timer takes the newest one and
 * renders it, so a burst of updates costs one render. A one-second heartbeat refreshes the clock,
 * tracks whether the game is present, auto-closes, restarts capture after a new-fight request or
 * in auto-detect mode, and auto-hides the windows. Whenever windows move, show or hide, their
 * screen rectangles are passed to capture as excluded regions. Quit is the single shutdown path,
 * and window closing is redirected to it.
 */
using System;
using System.Collections.Generic;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Tesseract;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;
using Path = System.IO.Path;
using WpfMessageBox = System.Windows.MessageBox;

namespace ArcheAgeLive;

sealed class Shell : Window
{
    /// <summary>
    /// Loaded once at construction; every later change is written back through Save, which also
    /// pushes the character name into capture.
    /// </summary>
    internal readonly Preferences Options = Store.Load();
    internal readonly CaptureService Capture = new();
    internal readonly CompanionAccount Account = new();
    private readonly CharacterWatcher characterWatcher = new();
    private readonly WindowAnchoring anchors;
    internal bool IsShuttingDown => shutting;
    private AccountPanel? account;
    internal MeterPanel? Meter;
    private SettingsPanel? settings;
    private HistoryPanel? history;
    /// <summary>
    /// The initial padding, corners and border are overwritten by BuildBar, which sets the values
    /// actually shown.
    /// </summary>
    private readonly Border surface = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(7, 3, 7, 3), BorderBrush = Ui.Brush("#55657B98"), BorderThickness = new Thickness(1) };
    private readonly TextBlock clock = Ui.Text("", 10, "#B8C5E7"), state = Ui.Text("PRÊT", 9, "#72C9B4");
    private readonly DispatcherTimer heartbeat = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DispatcherTimer displayTimer = new() { Interval = TimeSpan.FromMilliseconds(75) };
    /// <summary>
    /// Holds only the most recent reading, so readings published between two display ticks collapse
    /// into one render.
    /// </summary>
    private readonly LatestValue<ReadingState> pendingReading = new();
    private Forms.NotifyIcon? tray;
    /// <summary>
    /// autoSuspended stops Tick from auto-starting capture, restartRequested makes Tick start
    /// capture once the previous run has stopped, and selectingZone freezes Tick while the picker
    /// is open.
    /// </summary>
    private bool shutting, hidden, seenGame, autoSuspended, restartRequested, selectingZone;
    /// <summary>
    /// Counts consecutive heartbeats without the game; it is reset to zero whenever the game is
    /// seen.
    /// </summary>
    private int absent;
    /// <summary>
    /// Newest fight first, and KeepFight caps it at 30 entries.
    /// </summary>
    internal readonly List<Fight> History = Store.LoadHistory();
    /// <summary>
    /// Set as soon as a fight finishes, so Quit can still store it if the dispatched KeepFight has
    /// not run; KeepFight ignores duplicate Ids, so storing it twice is harmless.
    /// </summary>
    private Fight? lastFinished;
    private Button? lockButton;
    private Button? captureButton;
    private IntPtr hwnd;
    internal ReadingState Latest = new(0, [], 0, 0, "Prêt · choisis Démarrer");
    internal bool ShortcutsAvailable { get; private set; } = true;

    public Shell()
    {
        anchors = new WindowAnchoring(this);
        Title = "ArcheAgeLive · Bêta 10"; WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
        ShowInTaskbar = true; ResizeMode = ResizeMode.NoResize; SizeToContent = SizeToContent.WidthAndHeight; Content = surface;
        FontFamily = new FontFamily("Segoe UI");
        Icon = BitmapFrame.Create(new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", "Obronex.ico")));
        BuildBar();
        Loaded += (_, _) =>
        {
            // The meter is seeded with the most recent saved fight, so it shows a result before
            // any capture runs.
            Meter = new MeterPanel(this); Meter.Place(Options.MeterLeft, Options.MeterTop);
            var last = History.FirstOrDefault();
            if (last != null) { Latest = new ReadingState(last.Seconds, last.Hits, last.Rejected, last.Frames, "Dernier combat enregistré", Character: last.Character); Meter.Render(Latest); }
            Place(); ApplyAll();
            if (Options.MeterVisible) Meter.Show();
            anchors.Restore();
            CreateTray();
            heartbeat.Start();
            displayTimer.Start();
            characterWatcher.Start(() => Options.AutoName, () => Capture.ExcludedBounds);
            Account.Refresh();
            // This status only appears on the next render, because the meter was already rendered
            // above.
            if (Store.Warning.Length > 0) Latest = Latest with { Status = Store.Warning };
        };
        SourceInitialized += (_, _) =>
        {
            hwnd = new WindowInteropHelper(this).Handle;
            // The hook is added before the hotkeys are registered, so their WM_HOTKEY messages
            // reach HotKey; id 1 is Ctrl+Shift+L and id 2 is Ctrl+Shift+P.
            HwndSource.FromHwnd(hwnd)?.AddHook(HotKey);
            // MOD_NOREPEAT | MOD_CONTROL | MOD_SHIFT
            var hide = Native.RegisterHotKey(hwnd, 1, 0x4006u, (uint)'L');
            var pause = Native.RegisterHotKey(hwnd, 2, 0x4006u, (uint)'P');
            // False if either registration failed, for example when another program already holds
            // that key combination.
            ShortcutsAvailable = hide && pause;
        };
        // Moving, showing or hiding the bar changes the region capture must ignore.
        LocationChanged += (_, _) => UpdateExcluded();
        IsVisibleChanged += (_, _) => UpdateExcluded();
        characterWatcher.PanelChanged += open => Capture.CharacterMenuOpen = open;
        // Recognition is marshalled to the dispatcher, then stored in the options and in capture
        // and persisted, so the name survives a restart.
        characterWatcher.Recognized += name => Dispatcher.BeginInvoke(() => { Options.Character = name; Capture.CharacterName = name; Save(); Meter?.Render(Latest); });
        Capture.CharacterName = Options.Character;
        Capture.Updated += pendingReading.Publish;
        displayTimer.Tick += (_, _) =>
        {
            if (shutting) return;
            // Take yields nothing when no reading arrived since the last tick, so idle ticks do no
            // work.
            if (pendingReading.Take() is { } reading)
            {
                Latest = reading;
                Meter?.Render(reading);
                UpdateBar();
            }
        };
        // The shutting check stops post-quit work; Quit itself keeps lastFinished.
        Capture.Finished += f => { lastFinished = f; Dispatcher.BeginInvoke(() => { if (shutting) return; KeepFight(f); Meter?.Complete(); history?.Refresh(); UpdateBar(); }); };
        // A failure suspends auto-detect, so the heartbeat does not restart a capture that keeps
        // failing.
        Capture.Failed += message => Dispatcher.BeginInvoke(() => { autoSuspended = true; Latest = Latest with { Status = "Lecture interrompue : " + message }; Meter?.Render(Latest); });
        heartbeat.Tick += (_, _) => Tick();
        // Any close attempt is cancelled and rerouted to Quit; once shutting is set, the close
        // goes through.
        Closing += (_, e) => { if (!shutting) { e.Cancel = true; Dispatcher.BeginInvoke(Quit); } };
    }

    private void BuildBar()
    {
        // A WPF element can have only one parent, so the clock is detached from the previous grid
        // before the bar is rebuilt.
        if (clock.Parent is Panel oldParentForClock) oldParentForClock.Children.Remove(clock);
        if (state.Parent is Panel oldParentForState) oldParentForState.Children.Remove(state);
        surface.Padding = new Thickness(4, 1, 4, 1); surface.CornerRadius = new CornerRadius(7); surface.BorderThickness = new Thickness(0);
        // A 3×3 grid of dots that serves as a drag handle.
        var grip = new UniformGrid { Rows = 3, Columns = 3, Width = 10, Height = 12, Margin = new Thickness(2, 4, 6, 4), Cursor = Cursors.SizeAll, ToolTip = "Déplacer la barre" };
        for (var i = 0; i < 9; i++) grip.Children.Add(new Ellipse { Width = 2.1, Height = 2.1, Fill = Ui.Brush("#D6DDEB") });
        grip.MouseLeftButtonDown += DragBar;
        var p = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        p.Children.Add(grip);
        var orb = new Image { Source = new BitmapImage(new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", "Obronex.png"))), Width = 22, Height = 22, Margin = new Thickness(1, 0, 5, 0), ToolTip = "ArcheAgeLive · Obronex", Cursor = Cursors.SizeAll };
        orb.MouseLeftButtonDown += DragBar;
        p.Children.Add(orb); var meter = Ui.Icon("meter", ToggleMeter, "DPS Meter"); meter.Background = Ui.Brush("#553B4C78"); p.Children.Add(meter);
        p.Children.Add(Ui.Icon("history", OpenHistory, "Historique des combats"));
        // The icon reflects the pause state at build time, which is why Pause rebuilds the bar.
        captureButton = Ui.Icon(Capture.Paused ? "play" : "pause", Pause, "Pause / reprendre la détection"); p.Children.Add(captureButton);
        var heart = new Grid { Height = 24, Margin = new Thickness(7, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        clock.VerticalAlignment = VerticalAlignment.Center;
        clock.TextAlignment = TextAlignment.Center;
        clock.FontSize = 11;
        clock.Foreground = Ui.Brush("#9FACFE");
        clock.FontWeight = FontWeights.SemiBold;
        heart.Children.Add(clock);
        p.Children.Add(heart);
        lockButton = Ui.Icon(Options.Locked ? "lock" : "unlock", ToggleLock, "Verrouiller la barre et les panneaux"); p.Children.Add(lockButton);
        p.Children.Add(Ui.Icon("settings", OpenSettings, "Paramètres · opacité et capture"));
        p.Children.Add(Ui.Icon("min", ToggleHidden, "Masquer · Ctrl + Maj + L pour réafficher"));
        p.Children.Add(Ui.Icon("close", Quit, "Quitter ArcheAgeLive"));
        surface.Child = p;
    }

    private void DragBar(object sender, MouseButtonEventArgs e)
    {
        if (Options.Locked) return;
        // DragMove throws when the left button is no longer pressed; that case is ignored.
        try { DragMove(); SnapWindow(this); SavePositions(); } catch (InvalidOperationException) { }
    }

    private void Place()
    {
        // Keeps at least 100 px horizontally and 55 px vertically inside the virtual screen; e.g.
        // on a screen spanning 0..1920, a saved Left of 5000 becomes 1820.
        Left = Math.Clamp(Options.Left, SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 100);
        Top = Math.Clamp(Options.Top, SystemParameters.VirtualScreenTop, SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 55);
    }

    private void CreateTray()
    {
        tray = new Forms.NotifyIcon { Icon = new Drawing.Icon(Path.Combine(AppContext.BaseDirectory, "Assets", "Obronex.ico")), Text = "ArcheAgeLive · bêta", Visible = true };
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Afficher ArcheAgeLive", null, (_, _) => Dispatcher.Invoke(Restore));
        menu.Items.Add("Démarrer / terminer", null, (_, _) => Dispatcher.Invoke(ToggleCapture));
        menu.Items.Add("Paramètres", null, (_, _) => Dispatcher.Invoke(OpenSettings));
        menu.Items.Add("Quitter", null, (_, _) => Dispatcher.Invoke(Quit));
        tray.ContextMenuStrip = menu;
        tray.DoubleClick += (_, _) => Dispatcher.Invoke(Restore);
    }

    private IntPtr HotKey(IntPtr h, int msg, IntPtr w, IntPtr l, ref bool handled)
    {
        if (msg == Native.WM_HOTKEY) { if (w == (IntPtr)1) { ToggleHidden(); handled = true; } else if (w == (IntPtr)2) { Pause(); handled = true; } }
        return IntPtr.Zero;
    }

    private void Tick()
    {
        // Skipped during zone selection so the heartbeat can neither restart capture nor re-show
        // the windows the picker hid.
        if (shutting || selectingZone) return;
        clock.Text = DateTime.Now.ToString("HH:mm");
        UpdateBar();
        var present = Native.GamePresent();
        anchors.Update();
        if (present) { seenGame = true; absent = 0; } else absent++;
        // Closes only after the game was seen at least once and then missing for three consecutive
        // heartbeats, about three seconds.
        if (Options.AutoClose && seenGame && !present && absent >= 3) { Quit(); return; }
        // Completes NewFight: capture is restarted only once the previous run reports it has
        // stopped.
        if (restartRequested && !Capture.Running) { restartRequested = false; Start(); }
        if (Options.AutoDetect && !autoSuspended && !Capture.Running) Start();
        // True while the bar, meter, settings or history window has focus, so interacting with
        // them does not hide them.
        var own = IsActive || (Meter?.IsActive ?? false) || (settings?.IsActive ?? false) || (history?.IsActive ?? false);
        // A manual hide (hidden) takes priority over auto-hide, which would otherwise re-show the
        // windows.
        if (!hidden && Options.AutoHide)
        {
            if (Native.GameForeground() || own)
            {
                if (!IsVisible) Show();
                if (Options.MeterVisible && Meter != null && !Meter.IsVisible) Meter.Show();
            }
            else { Hide(); Meter?.Hide(); }
        }
    }

    private void UpdateBar()
    {
        state.Text = Capture.Running ? (Capture.Paused ? "PAUSE" : Options.AutoDetect ? "AUTO · BÊTA" : "EN COURS") : "PRÊT · BÊTA";
        state.Foreground = Ui.Brush(Capture.Running ? "#80D5BF" : "#B9C6E6");
    }

    internal void ToggleCapture()
    {
        // A manual stop suspends auto-detect, so the heartbeat does not restart capture at once.
        if (Capture.Running) { autoSuspended = true; Capture.Stop(); }
        else { autoSuspended = false; Start(); }
    }

    internal void Start()
    {
        if (Capture.Running) return;
        var zone = ReadZone();
        // The zone must be at least 40×25 px and lie entirely inside the virtual screen; e.g. a
        // 30×100 zone is rejected, and capture stays suspended until the user chooses again.
        if (zone.Width < 40 || zone.Height < 25 || !Forms.SystemInformation.VirtualScreen.Contains(zone))
        {
            autoSuspended = true;
            OpenSettings();
            WpfMessageBox.Show(settings, "Choisis d’abord la zone dans laquelle les dégâts apparaissent et remontent.", "ArcheAgeLive");
            return;
        }
        Capture.Start(new CaptureOptions(zone, Options.Duration, Options.IntervalMs, Options.Diagnostic, Options.Character, Options.AutoDetect, Options.IdleSeconds));
        Meter?.Started(); UpdateBar();
    }

    internal void Pause()
    {
        // When nothing is running, the pause shortcut starts capture instead.
        if (!Capture.Running) { autoSuspended = false; Start(); return; }
        Capture.Paused = !Capture.Paused; BuildBar(); Meter?.PauseChanged(); UpdateBar();
    }

    internal void NewFight()
    {
        autoSuspended = false;
        restartRequested = true;
        // Capture is not started here; the heartbeat starts it once Running turns false.
        Capture.Stop();
        Latest = new ReadingState(0, [], 0, 0, "Nouvelle détection…");
        Meter?.Clear();
    }

    internal void SetAutoDetect(bool value)
    {
        Options.AutoDetect = value;
        autoSuspended = false;
        // Capture is stopped so the next start passes the new AutoDetect flag in CaptureOptions;
        // with auto-detect on, Tick restarts it.
        Capture.Stop();
        Save();
    }

    internal Drawing.Rectangle ReadZone()
        => ZoneGeometry.Resolve(Options.Zone, Forms.SystemInformation.VirtualScreen, Options.ExpandedZone);

    internal async void SelectZone()
    {
        if (selectingZone) return;
        selectingZone = true;
        // The previous running and suspension states are saved for the finally block, and
        // auto-start is suspended so nothing restarts capture while the picker is open.
        var wasRunning = Capture.Running; var suspended = autoSuspended; autoSuspended = true; Capture.Stop();
        var windows = Array.Empty<Window>();
        try
        {
            await Capture.WaitForStop();
            if (shutting) return;
            // All visible app windows are hidden so they do not cover the screen being picked;
            // only these are shown again afterwards.
            windows = AllWindows().Where(w => w.IsVisible).ToArray();
            foreach (var w in windows) w.Hide();
            using var picker = new ZonePicker();
            if (picker.ShowDialog() == Forms.DialogResult.OK)
            {
                Options.SetZone(picker.Selection); Save();
                Latest = Latest with { Status = $"Zone enregistrée · {picker.Selection.Width} × {picker.Selection.Height} px" };
            }
        }
        finally
        {
            selectingZone = false;
            autoSuspended = suspended;
            // The finally block still runs on an early return; after shutdown, windows are neither
            // re-shown nor is capture restarted.
            if (!shutting)
            {
                foreach (var w in windows) w.Show();
                UpdateExcluded();
                // Assumes the meter exists, which it does once Loaded has run.
                Meter!.Render(Latest);
                if (wasRunning) Start();
            }
        }
    }

    internal void ToggleLock() => SetLock(!Options.Locked);
    internal void SetLock(bool value)
    {
        Options.Locked = value;
        // The bar and the meter header are rebuilt because the lock icon and drag behaviour are
        // chosen when they are built.
        BuildBar();
        Meter?.BuildHeader();
        ApplyAll();
        Save();
    }

    internal void ToggleMeter()
    {
        Options.MeterVisible = !Options.MeterVisible;
        // Showing the meter also clears the manual hide so the heartbeat does not fight it.
        if (Options.MeterVisible) { hidden = false; Meter?.Show(); }
        else Meter?.Hide();
        Save();
        UpdateExcluded();
    }

    private void ToggleHidden()
    {
        if (hidden) Restore();
        else { hidden = true; Hide(); Meter?.Hide(); settings?.Hide(); history?.Hide(); }
    }
    private void Restore()
    {
        hidden = false; Show();
        if (Options.MeterVisible) Meter?.Show();
        Activate();
        UpdateExcluded();
    }

    internal void OpenAccount()
    {
        Restore();
        // Panels are created lazily; the Closed handler clears the reference, so the next open
        // builds a fresh panel placed relative to the bar.
        if (account == null)
        {
            account = new AccountPanel(this);
            account.Closed += (_, _) => { account = null; UpdateExcluded(); };
            account.Place(Left + 30, Top + 60);
        }
        account.Show();
        account.Activate();
    }

    internal void OpenSettings()
    {
        Restore();
        if (settings == null)
        {
            settings = new SettingsPanel(this);
            settings.Closed += (_, _) => { settings = null; UpdateExcluded(); };
            settings.Place(Left + 40, Top + 70);
        }
        settings.Show(); settings.Activate();
    }
    internal void OpenHistory()
    {
        Restore();
        if (history == null)
        {
            history = new HistoryPanel(this);
            history.Closed += (_, _) => { history = null; UpdateExcluded(); };
            history.Place(Left + 50, Top + 75);
        }
        history.Refresh(); history.Show(); history.Activate();
    }

    internal void OpenDetails()
    {
        OpenHistory();
        // Wraps the live reading in a temporary Fight whose start is now minus the elapsed
        // seconds; it is shown but never added to History.
        if (Latest.Hits.Count > 0)
            history?.ShowFight(new Fight("combat-en-cours", Options.Character, DateTimeOffset.Now - TimeSpan.FromSeconds(Latest.Seconds),
                Latest.Seconds, Latest.Hits, Latest.Rejected, Latest.Frames, "Combat en cours"));
    }

    internal IEnumerable<Window> AllWindows()
    {
        // Yields the bar first, then only the panels that currently exist.
        yield return this;
        if (Meter != null) yield return Meter;
        if (settings != null) yield return settings;
        if (history != null) yield return history;
        if (account != null) yield return account;
    }

    internal void SnapWindow(Window window)
    {
        anchors.Snap(window);
        SavePositions();
    }

    internal void ApplyAll()
    {
        Topmost = Options.Topmost;
        // Opacity in 0..1 becomes the alpha byte; e.g. 0.8 gives 204.
        surface.Background = new SolidColorBrush(Color.FromArgb((byte)(Options.BackgroundOpacity * 255), 24, 33, 47));
        surface.LayoutTransform = new ScaleTransform(Options.Scale, Options.Scale);
        Native.Appearance(this, Options.Blur);
        Meter?.Apply(); settings?.Apply(); history?.Apply(); account?.Apply();
        // Deferred to Loaded priority so the new scale and layout are measured before the anchors
        // and exclusion rectangles are recomputed.
        Dispatcher.BeginInvoke(() => { anchors.Update(true); UpdateExcluded(); }, DispatcherPriority.Loaded);
    }

    internal void UpdateExcluded()
    {
        var rects = new List<Drawing.Rectangle>();
        foreach (var w in AllWindows())
        {
            if (!w.IsVisible || !w.IsLoaded) continue;
            try
            {
                // PointToScreen returns device pixels, which match the capture coordinates; it
                // throws if the window has no presentation source, in which case the window is
                // skipped.
                var a = w.PointToScreen(new Point(0, 0));
                var b = w.PointToScreen(new Point(w.ActualWidth, w.ActualHeight));
                rects.Add(Drawing.Rectangle.FromLTRB((int)a.X, (int)a.Y, (int)b.X, (int)b.Y));
            }
            catch (InvalidOperationException) { }
        }
        Capture.SetExcluded(rects.ToArray());
    }
    internal void SavePositions()
    {
        Options.Left = Left; Options.Top = Top;
        if (Meter != null) { Options.MeterLeft = Meter.Left; Options.MeterTop = Meter.Top; }
        Save();
    }
    internal void Save()
    {
        // Save errors are reported in the status line instead of being thrown to UI event
        // handlers.
        try { Capture.CharacterName = Options.Character; Store.Save(Options); }
        catch (Exception ex) { Latest = Latest with { Status = "Réglages non enregistrés : " + ex.Message }; }
    }

    private void SafeSaveHistory()
    {
        try { Store.SaveHistory(History); }
        catch (Exception ex) { Latest = Latest with { Status = "Historique non enregistré : " + ex.Message }; }
    }

    private void KeepFight(Fight f)
    {
        // Fights with no hits, and fights whose Id is already stored, are dropped.
        if (f.Hits.Count == 0 || History.Any(x => x.Id == f.Id)) return;
        History.Insert(0, f);
        // Trims to the 30 newest; e.g. with 31 entries, the one at index 30 is removed.
        if (History.Count > 30) History.RemoveRange(30, History.Count - 30);
        SafeSaveHistory();
    }

    internal void Quit()
    {
        // Idempotent. Positions are saved first, the timers and hotkeys are stopped before the
        // services are disposed, the last fight is kept, and the tray icon is removed before the
        // application shuts down.
        if (shutting) return;
        shutting = true;
        SavePositions();
        heartbeat.Stop();
        displayTimer.Stop();
        Native.UnregisterHotKey(hwnd, 1);
        Native.UnregisterHotKey(hwnd, 2);
        characterWatcher.Dispose();
        Account.Dispose();
        Capture.Dispose();
        if (lastFinished != null) KeepFight(lastFinished);
        tray?.Dispose();
        // A snapshot is taken because closing a panel clears its field through the Closed
        // handlers.
        foreach (var w in AllWindows().Where(w => w != this).ToArray()) w.Close();
        System.Windows.Application.Current.Shutdown();
    }

}
