using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

public static class GraphicsProfile {
    /// <summary>
    /// The emulator's options for the chosen graphics; the window size goes through the custom internal display resolution (17).
    /// </summary>
    public static string[] GraphicsArgs(Settings settings) {
        return new[] { "--fullscreen=" + (settings.Fullscreen ? "true" : "false"), "--draw_resolution_scale_x=" + settings.Scale, "--draw_resolution_scale_y=" + settings.Scale,
            "--postprocess_antialiasing=" + settings.AA, "--postprocess_scaling_and_sharpening=" + settings.Effect, "--postprocess_dither=" + (settings.Dither ? "true" : "false"),
            "--internal_display_resolution=17", "--internal_display_resolution_x=" + settings.Width, "--internal_display_resolution_y=" + settings.Height };
    }
}
public static class LauncherPreparation {
    /// <summary>
    /// Checks the game and the emulator, creates the data folder's Storage and Cache and points the emulator's config at them;
    /// portable.txt makes the emulator read the config beside its exe. Other lines of an existing config are kept.
    /// </summary>
    public static async Task PreparePlay(string game, Settings settings, string appDir, string home, Action<string> status, string supersampledNotice, Action<string> warn) {
        status("Verificando o jogo / Checking the game...");
        string storage = Path.Combine(home, "Storage"), cache = Path.Combine(home, "Cache"), config = Path.Combine(appDir, "xenia-canary.config.toml"), emulator = Path.Combine(appDir, "xenia_canary.exe");
        await Core.PrepareXex(game, cache);
        if (!File.Exists(emulator)) throw new FileNotFoundException("Emulador não encontrado / Emulator not found: " + emulator);
        status("Configurando o emulador / Configuring the emulator...");
        Directory.CreateDirectory(storage);
        var lines = (File.Exists(config) ? File.ReadAllLines(config) : new string[0]).Where(l => !l.TrimStart().StartsWith("content_root") && !l.TrimStart().StartsWith("cache_root")).ToList();
        int section = lines.FindIndex(l => l.Trim() == "[Storage]");
        if (section < 0) { lines.Add("[Storage]"); section = lines.Count - 1; }
        lines.InsertRange(section + 1, new[] { "content_root = '" + storage + "'", "cache_root = '" + cache + "'" });
        File.WriteAllLines(config, lines); File.WriteAllText(Path.Combine(appDir, "portable.txt"), "");
        // Black-screen guard: 1x with Bilinear in a window over 1280x720, a mix no preset makes, launches at 2x this time.
        if (settings.Scale == 1 && settings.Effect == "bilinear" && settings.Width > 1280) { settings.Scale = 2; warn(supersampledNotice); }
    }
}
public static class GameWindowIcon {
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] static extern bool PostMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] static extern short GetAsyncKeyState(int key);
    /// <summary>
    /// Sets the small and big icon (WM_SETICON) of the process's main window; nothing while it has none.
    /// </summary>
    public static void Apply(int processId, Icon icon) {
        IntPtr window = Process.GetProcessById(processId).MainWindowHandle;
        if (window == IntPtr.Zero) return;
        SendMessage(window, 0x80, IntPtr.Zero, icon.Handle); SendMessage(window, 0x80, (IntPtr)1, icon.Handle);
    }
    /// <summary>
    /// Alt+Enter on the game's window in front sends the emulator's own fullscreen key, F11, once per press.
    /// </summary>
    public sealed class FullscreenShortcut {
        bool pressed;
        public void Tick(int processId) {
            IntPtr window = Process.GetProcessById(processId).MainWindowHandle;
            if (window == IntPtr.Zero) return;
            bool down = window == GetForegroundWindow() && (GetAsyncKeyState(0x12) & 0x8000) != 0 && (GetAsyncKeyState(0x0D) & 0x8000) != 0;
            if (down && !pressed) { PostMessage(window, 0x100, (IntPtr)0x7A, IntPtr.Zero); PostMessage(window, 0x101, (IntPtr)0x7A, IntPtr.Zero); }
            pressed = down;
        }
    }
}
