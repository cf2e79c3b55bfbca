/*
 * Finds the game's process and window through Win32 calls, reports its client area in screen
 * coordinates, and styles WPF windows through the desktop window manager. GameClientBounds works
 * from a cached main-window handle that GamePresent finds by scanning processes by name, so it
 * also answers while the game is behind other windows. GameBounds answers only when the foreground
 * window belongs to the game, which GameForeground decides and caches per process id for about a
 * second. Appearance applies dark mode, rounded corners and optional blur once a window has a
 * native handle.
 */
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace ArcheAgeLive;

internal static class Native
{
    /// <summary>
    /// Message id that Windows posts to the window given to RegisterHotKey when a registered key
    /// combination is pressed.
    /// </summary>
    internal const int WM_HOTKEY = 0x0312;
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
    [DllImport("user32.dll")] private static extern bool GetClientRect(IntPtr h, out Rect rect);
    [DllImport("user32.dll")] private static extern bool ClientToScreen(IntPtr h, ref Pt point);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr h);
    [DllImport("user32.dll")] internal static extern bool RegisterHotKey(IntPtr h, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] internal static extern bool UnregisterHotKey(IntPtr h, int id);
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr h, int attribute, ref int value, int size);
    [DllImport("user32.dll")] private static extern int SetWindowCompositionAttribute(IntPtr h, ref Composition data);
    /// <summary>
    /// Main-window handle of the game, written only by GamePresent; zero means none known. Once it
    /// is non-zero, GameClientBounds stops rescanning.
    /// </summary>
    private static IntPtr gameWindow;
    /// <summary>
    /// Cache for GameForeground: the last foreground process id, whether it was the game, and the
    /// TickCount64 time in milliseconds of that check.
    /// </summary>
    private static uint lastPid; private static bool lastGame; private static long lastCheck;

    // Capture target: the game's actual client area, wherever it currently is. A minimized game
    // yields no bounds until it is restored.
    internal static Rectangle? GameClientBounds()
    {
        // Processes are scanned only while no handle is cached; if no game process exists, there
        // is nothing to measure.
        if (gameWindow == 0 && !GamePresent()) return null;
        // GamePresent can find the process yet leave the handle at zero when it has no main
        // window, hence the second zero check before IsIconic and GetClientRect.
        if (gameWindow == 0 || IsIconic(gameWindow) || !GetClientRect(gameWindow, out Rect box)) return null;
        Pt point = default;
        // The client rectangle is relative to the client area, so Right and Bottom are its width
        // and height, and ClientToScreen maps origin (0,0) to screen space. For example, a
        // 1920×1080 client area whose origin maps to (8,31) gives Rectangle(8,31,1920,1080).
        if (!ClientToScreen(gameWindow, ref point) || box.Right <= 0 || box.Bottom <= 0) return null;
        return new Rectangle(point.X, point.Y, box.Right, box.Bottom);
    }

    internal static Rectangle? GameBounds()
    {
        // Null whenever any other application's window is in front.
        if (!GameForeground()) return null;
        IntPtr window = GetForegroundWindow();
        Pt point = default;
        if (!GetClientRect(window, out Rect box) || !ClientToScreen(window, ref point)) return null;
        return new Rectangle(point.X, point.Y, box.Right - box.Left, box.Bottom - box.Top);
    }

    internal static bool GameForeground()
    {
        // Process id owning the current foreground window; with no foreground window the id comes
        // back as 0.
        GetWindowThreadProcessId(GetForegroundWindow(), out uint pid);
        // The same pid within 1000 ms reuses the cached answer; a different pid forces a fresh
        // lookup at once.
        if (pid == lastPid && Environment.TickCount64 - lastCheck < 1000) return lastGame;
        lastPid = pid; lastCheck = Environment.TickCount64;
        // A process that has exited, or an id that cannot be opened, throws; that counts as not
        // the game and is cached too.
        try { using Process p = Process.GetProcessById((int)pid); return lastGame = p.ProcessName == "ArcheAgeChronicles"; }
        catch { return lastGame = false; }
    }

    // Is the game running at all (possibly minimized or behind another window)?
    internal static bool GamePresent()
    {
        Process[] all = Process.GetProcessesByName("ArcheAgeChronicles");
        bool any = all.Length > 0;
        // Cleared first so a game without a main window leaves zero; with several matching
        // processes, the last one having a window wins.
        gameWindow = 0;
        foreach (Process item in all)
        {
            // MainWindowHandle throws InvalidOperationException for a process that has exited,
            // which is skipped; every Process is disposed either way.
            try { if (item.MainWindowHandle != 0) gameWindow = item.MainWindowHandle; }
            catch (InvalidOperationException) { }
            finally { item.Dispose(); }
        }
        return any;
    }

    internal static void Appearance(Window window, bool blur)
    {
        // The handle stays zero until WPF has created the native window, and before that the call
        // changes nothing.
        IntPtr handle = new WindowInteropHelper(window).Handle;
        if (handle == 0) return;
        try
        {
            int dark = 1, rounded = 2; // DwmWindowCornerPreference.Round
            // The HRESULTs of both attribute calls are ignored, so a refusal just keeps the
            // default look.
            DwmSetWindowAttribute(handle, 20, ref dark, 4);
            DwmSetWindowAttribute(handle, 33, ref rounded, 4);
            Accent accent = new() { State = blur ? 3 : 0 }; // blur behind, or disabled
            // Composition carries the accent by pointer, so the struct is copied into unmanaged
            // memory and freed in finally after the call.
            IntPtr data = Marshal.AllocHGlobal(Marshal.SizeOf<Accent>());
            try
            {
                Marshal.StructureToPtr(accent, data, false);
                Composition comp = new() { Attribute = 19, Data = data, Size = Marshal.SizeOf<Accent>() };
                SetWindowCompositionAttribute(handle, ref comp);
            }
            finally { Marshal.FreeHGlobal(data); }
        }
        catch (EntryPointNotFoundException) { }
        catch (DllNotFoundException) { }
    }

    /// <summary>
    /// Sequential layout keeps the field order the native calls read; Appearance sets only State,
    /// so Flags, Color and Animation stay zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct Accent { public int State, Flags, Color, Animation; }
    [StructLayout(LayoutKind.Sequential)] private struct Composition { public int Attribute; public IntPtr Data; public int Size; }
    [StructLayout(LayoutKind.Sequential)] private struct Pt { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] private struct Rect { public int Left, Top, Right, Bottom; }
}
