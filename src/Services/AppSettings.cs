/*
 * Holds the user's settings and keeps them as indented, camel-case JSON in a WelleTro folder under
 * the roaming application-data folder. The same ReadJson and WriteJson helpers serve the history,
 * text and platform files. Load falls back to defaults when the file can't be read. Save writes
 * the file and, on Windows, adds or removes a per-user Run registry entry so the program starts at
 * sign-in.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Win32;

namespace WelleTro.Services;

/// <summary>What WelleTro keeps between runs, in settings.json in the settings folder.</summary>
public sealed class AppSettings
{
    public string Theme { get; set; } = "light";
    public string PlatformKey { get; set; } = "";
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string CustomHost { get; set; } = "";
    public int CustomPort { get; set; } = 5060;
    public string CustomTransport { get; set; } = "udp";
    public string CustomDomain { get; set; } = "";
    public bool StartWithWindows { get; set; }
    public bool DoNotDisturb { get; set; }
    public int InputDeviceIndex { get; set; }
    public int OutputDeviceIndex { get; set; }

    /// <summary>The update feed; empty means no update checks.</summary>
    public string UpdateUrl { get; set; } = "";

    const string FileName = "settings.json";

    public static AppSettings Load() => ReadJson<AppSettings>(FileName) ?? new AppSettings();

    public void Save()
    {
        WriteJson(FileName, this);
        if (!OperatingSystem.IsWindows()) return;
        using var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
        // The path is quoted so that a folder name with spaces still runs as one command.
        if (StartWithWindows) run.SetValue("WelleTro", $"\"{Environment.ProcessPath}\"");
        else run.DeleteValue("WelleTro", throwOnMissingValue: false);
    }

    // ---------- The settings folder, shared by every file WelleTro keeps ----------

    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    static string PathOf(string file) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WelleTro", file);

    /// <summary>The file's contents, or null when it is missing or unreadable.</summary>
    internal static T? ReadJson<T>(string file)
    {
        // A missing file, bad JSON or a JSON null all give default, which is null for the
        // reference types read here.
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(PathOf(file)), Json); }
        catch (Exception) { return default; }
    }

    internal static void WriteJson<T>(string file, T value)
    {
        // The WelleTro folder is created first, because WriteAllText does not create directories.
        Directory.CreateDirectory(Path.GetDirectoryName(PathOf(file))!);
        File.WriteAllText(PathOf(file), JsonSerializer.Serialize(value, Json));
    }
}
