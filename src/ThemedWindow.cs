using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PdfG;

/// <summary>
/// A window in the chosen AppTheme. Its styles take their colours from brushes in the window's
/// resources, so a theme change recolours the open windows and the controls already styled.
/// </summary>
public class ThemedWindow : Window
{
    static readonly string SettingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PdfG", "theme");

    internal static AppTheme Theme { get; private set; } = Load();

    public ThemedWindow()
    {
        Resources["Primary"] = new Style(typeof(Button))
        {
            Setters =
            {
                new Setter(BackgroundProperty, new DynamicResourceExtension("AccentBrush")),
                new Setter(ForegroundProperty, Brushes.White),
                new Setter(PaddingProperty, new Thickness(14, 6, 14, 6)),
                new Setter(MarginProperty, new Thickness(0, 0, 8, 0))
            }
        };
        Resources["Muted"] = new Style(typeof(TextBlock)) { Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedBrush")) } };
        Resources["ErrorText"] = new Style(typeof(TextBlock)) { Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("ErrorBrush")) } };
        SetResourceReference(BackgroundProperty, "WindowBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        Paint();
    }

    void Paint()
    {
        // Window, text, muted text, accent and error colours, by theme.
        string[] colours = Theme switch
        {
            AppTheme.Grey => ["#E4E4E4", "#1E1E1E", "#555555", "#2F5F9E", "#A1260D"],
            AppTheme.Dark => ["#1F1F1F", "#F0F0F0", "#A6A6A6", "#4C8DF6", "#FF8A80"],
            _ => ["#FFFFFF", "#1F1F1F", "#5F6368", "#1A73E8", "#C5221F"]
        };
        string[] keys = ["WindowBrush", "TextBrush", "MutedBrush", "AccentBrush", "ErrorBrush"];
        for (int i = 0; i < keys.Length; i++) Resources[keys[i]] = new BrushConverter().ConvertFromString(colours[i]);
    }

    /// <summary>
    /// Recolours every open themed window and keeps the choice as the enum's integer.
    /// </summary>
    internal static void Use(AppTheme theme)
    {
        Theme = theme;
        foreach (var window in Application.Current.Windows.OfType<ThemedWindow>()) window.Paint();
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        File.WriteAllText(SettingsFile, ((int)theme).ToString(CultureInfo.InvariantCulture));
    }

    static AppTheme Load()
    {
        try { return int.TryParse(File.ReadAllText(SettingsFile), out int value) && Enum.IsDefined((AppTheme)value) ? (AppTheme)value : AppTheme.Light; }
        catch (IOException) { return AppTheme.Light; }
    }
}
