/*
 * Starts the WPF app as a single instance, applies a saved colour theme and records unexpected
 * exceptions to a log file. OnStartup first hooks a dispatcher exception handler, then takes a
 * named mutex to refuse a second running copy, and only then loads the theme from a JSON settings
 * file and writes brushes into Application.Resources before base startup runs. The active theme is
 * held in the static CurrentTheme, and loading, saving and applying all reduce any name to "Light"
 * or "Dark". OnExit releases the mutex taken at startup.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Media;

namespace RemoteFlow.App;

/// <summary>
/// WPF application entry point.
/// </summary>
public partial class App : Application
{
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "RemoteFlow", "ui-settings.json");

    /// <summary>The theme currently applied to the running app.</summary>
    public static string CurrentTheme { get; private set; } = "Dark";

    /// <summary>
    /// Shape of the JSON settings file; a file without a Theme property deserializes with the
    /// "Dark" default.
    /// </summary>
    private sealed class UiSettings { public string Theme { get; set; } = "Dark"; }

    /// <summary>
    /// Owned by this process for its lifetime when it is the first instance; set back to null when
    /// another instance already holds the name.
    /// </summary>
    private Mutex? _instanceMutex;

    protected override void OnStartup(StartupEventArgs e)
    {
        // The handler leaves args.Handled false, so after logging and showing the message the
        // exception still propagates and the app terminates.
        DispatcherUnhandledException += (_, args) =>
        {
            WriteCrashLog(args.Exception);
            MessageBox.Show(
                "RemoteFlow encountered an unexpected error and must close.\n\n" +
                args.Exception.Message + "\n\nA crash log was written to:\n" + CrashLogPath,
                "RemoteFlow startup error", MessageBoxButton.OK, MessageBoxImage.Error);
        };

        // With initiallyOwned true, this thread owns the mutex only when createdNew comes back
        // true; if another process already created the name, ownership is not granted.
        _instanceMutex = new Mutex(true, "RemoteFlow.Singleton", out var createdNew);

        if (!createdNew)
        {
            // Disposed and nulled so OnExit skips ReleaseMutex on a mutex this instance never
            // owned, which would throw.
            _instanceMutex.Dispose();
            _instanceMutex = null;
            MessageBox.Show("RemoteFlow is already running.", "RemoteFlow", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            // Returning here skips theme loading and base.OnStartup, so this second copy opens no
            // window.
            return;
        }

        try
        {
            // Theme brushes are written before base startup runs, so they are already in
            // Application.Resources when it does.
            ApplyTheme(LoadThemeSetting());
            base.OnStartup(e);
        }
        catch (Exception ex)
        {
            WriteCrashLog(ex);
            MessageBox.Show(
                "RemoteFlow could not start.\n\n" + ex.Message + "\n\nA crash log was written to:\n" + CrashLogPath,
                "RemoteFlow startup error", MessageBoxButton.OK, MessageBoxImage.Error);
            // Exit code -1 marks a failed start.
            Shutdown(-1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // ReleaseMutex must run on the thread that acquired it; OnStartup and OnExit both run on
        // the application's dispatcher thread.
        _instanceMutex?.ReleaseMutex();
        _instanceMutex?.Dispose();
        base.OnExit(e);
    }

    // ── Theming ────────────────────────────────────────────────────────────────
    // Swapping the palette means overwriting the colour resource entries at the Application level.

    /// <summary>Returns the persisted theme name — "Dark" (default) or "Light".</summary>
    public static string LoadThemeSetting()
    {
        try
        {
            if (!File.Exists(SettingsPath)) return "Dark";
            var state = JsonSerializer.Deserialize<UiSettings>(File.ReadAllText(SettingsPath));
            // Matching is case-insensitive: "light" gives "Light", while "Blue", an empty value or
            // a null object gives "Dark".
            return string.Equals(state?.Theme, "Light", StringComparison.OrdinalIgnoreCase) ? "Light" : "Dark";
        }
        catch
        {
            // Unreadable files or malformed JSON fall back to the default instead of blocking
            // startup.
            return "Dark";
        }
    }

    /// <summary>Persists the chosen theme so the next launch starts with it already applied.</summary>
    public static void SaveThemeSetting(string theme)
    {
        try
        {
            // Normalized the same way as loading, so only "Light" or "Dark" is ever written.
            var normalized = string.Equals(theme, "Light", StringComparison.OrdinalIgnoreCase) ? "Light" : "Dark";
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            var json = JsonSerializer.Serialize(new UiSettings { Theme = normalized }, new JsonSerializerOptions { WriteIndented = true });
            // Any directory or write failure is swallowed by the empty catch, so a later launch
            // reads the previous file or the default.
            File.WriteAllText(SettingsPath, json);
        }
        catch
        {
        }
    }

    /// <summary>Applies a theme by overwriting the colour brushes in Application.Resources.</summary>
    public static void ApplyTheme(string theme)
    {
        // Any name other than a case-insensitive "Light" selects Dark, and every brush below then
        // takes its dark value.
        CurrentTheme = string.Equals(theme, "Light", StringComparison.OrdinalIgnoreCase) ? "Light" : "Dark";
        bool dark = CurrentTheme == "Dark";

        // Surfaces — background is lowest, panels sit above it, chips/inputs above those.
        SetBrush("WindowBrush", dark ? "#0D141F" : "#F3F6FA");
        SetBrush("TopBrush", dark ? "#0E1722" : "#EAF0F7");
        SetBrush("PanelBrush", dark ? "#151F2C" : "#FFFFFF");
        SetBrush("PanelAltBrush", dark ? "#1B2736" : "#F4F7FB");
        SetBrush("InputBrush", dark ? "#111A26" : "#FFFFFF");

        // Outlines — full border vs a softer divider.
        SetBrush("BorderBrush", dark ? "#2A384A" : "#C7D4E3");
        SetBrush("BorderSoftBrush", dark ? "#213044" : "#D7E1EC");

        // Text — primary, secondary, and de-emphasised.
        SetBrush("TextBrush", dark ? "#F4F7FB" : "#102033");
        SetBrush("MutedBrush", dark ? "#9AA9BB" : "#5F7085");
        SetBrush("FaintBrush", dark ? "#66768A" : "#8190A3");

        // Accent + state colours.
        SetBrush("AccentBrush", "#2F8CFF");
        // AccentBrush above uses one colour in both themes; only its hover shade changes.
        SetBrush("AccentHoverBrush", dark ? "#50A0FF" : "#1F7CF2");
        SetBrush("SuccessBrush", dark ? "#32C875" : "#228D57");

        // Window chrome, tuned per theme.
        SetBrush("WindowOutlineBrush", dark ? "#273447" : "#C7D4E3");
        SetBrush("HeaderBrush", dark ? "#121C29" : "#F0F4F9");
        SetBrush("HoverBrush", dark ? "#1D2B3D" : "#E8F0FA");
        SetBrush("SelectionBrush", dark ? "#263A53" : "#D9E9FB");
        SetBrush("SelectionBorderBrush", dark ? "#3C526D" : "#A8C7EB");
        SetBrush("ComboPopupBrush", dark ? "#131E2B" : "#FFFFFF");
        SetBrush("TitleIconBackgroundBrush", dark ? "#173B66" : "#D8E8FF");
        SetBrush("TitleIconBorderBrush", dark ? "#2F8CFF" : "#5C9FFF");
        SetBrush("TitleIconForegroundBrush", dark ? "#74B7FF" : "#1E68D2");
        SetBrush("FolderBrush", dark ? "#F3C65E" : "#CC9800");
        SetBrush("FileGlyphBrush", dark ? "#B5C4D7" : "#5B7088");
        SetBrush("EmptyIconBrush", dark ? "#6F8198" : "#90A3B8");
        SetBrush("EmptyTitleBrush", dark ? "#B8C4D3" : "#5E6F83");
        SetBrush("StatusBarBrush", dark ? "#0B121B" : "#EAF0F7");
        SetBrush("DividerBrush", dark ? "#3B4859" : "#B7C5D6");
        SetBrush("TransferHintBorderBrush", dark ? "#314158" : "#C9D8E8");
        SetBrush("TransferHintHoverBorderBrush", dark ? "#3C526D" : "#A8C7EB");
    }

    private static void SetBrush(string key, string colorHex)
    {
        // ColorConverter throws on a malformed hex string, which during startup lands in
        // OnStartup's catch.
        var color = (Color)ColorConverter.ConvertFromString(colorHex);
        // A new brush replaces the resource entry rather than mutating the old one, so elements
        // bound with DynamicResource pick up the change while StaticResource lookups keep the
        // earlier brush.
        Application.Current.Resources[key] = new SolidColorBrush(color);
    }

    // ── Crash diagnostics ──────────────────────────────────────────────────────

    private static string CrashLogPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RemoteFlow", "crash.log");

    private static void WriteCrashLog(Exception exception)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CrashLogPath)!);
            // Entries are appended, each headed by the local time in round-trip "O" format
            // followed by the full exception text.
            File.AppendAllText(CrashLogPath, $"[{DateTime.Now:O}]\n{exception}\n\n");
        }
        catch
        {
            // Crash logging must never itself crash the app.
        }
    }
}
