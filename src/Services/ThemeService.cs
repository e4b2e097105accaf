using System.Windows;

namespace WelleTro.Services;

/// <summary>Swaps the light and dark theme dictionaries in the application's resources.</summary>
public static class ThemeService
{
    public static string Current { get; private set; } = "light";

    public static void Apply(string theme)
    {
        Current = theme == "dark" ? "dark" : "light";
        var dictionaries = Application.Current.Resources.MergedDictionaries;
        dictionaries.Clear();
        dictionaries.Add(new ResourceDictionary
        {
            Source = new Uri($"pack://application:,,,/Themes/{(Current == "dark" ? "Dark" : "Light")}.xaml"),
        });
    }

    /// <summary>The other theme's name; the caller applies and saves it.</summary>
    public static string Toggle() => Current == "dark" ? "light" : "dark";
}
