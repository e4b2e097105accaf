namespace WelleTro.Services;

/// <summary>A SIP voice platform to sign in to: the built-in ones, and those listed in
/// platforms.json in the settings folder.</summary>
public sealed record VoicePlatform
{
    public string Key { get; init; } = "";
    public string Name { get; init; } = "";
    public string ProxyHost { get; init; } = "";
    public int ProxyPort { get; init; } = 5060;
    public string Transport { get; init; } = "udp";

    /// <summary>The transport to try once when registration over Transport is refused.</summary>
    public string? FallbackTransport { get; init; }

    public string Domain { get; init; } = "";
    public string UsernameHint { get; init; } = "";
    public bool IsCustom { get; init; }

    public static List<VoicePlatform> Defaults() =>
    [
        new VoicePlatform
        {
            Key = "custom",
            Name = "Custom SIP server",
            UsernameHint = "Your SIP user name, or user@domain.",
            IsCustom = true,
        },
    ];

    public static List<VoicePlatform> All() =>
        [.. AppSettings.ReadJson<List<VoicePlatform>>("platforms.json") ?? [], .. Defaults()];

    public static VoicePlatform ByKey(string? key) => All().Find(p => p.Key == key) ?? Defaults()[0];

    /// <summary>The user name to authenticate with: the part before '@'.</summary>
    public string ResolveAuthUser(string username) => username.Split('@')[0].Trim();

    /// <summary>The SIP domain: the part after '@' when there is one, else the platform's.</summary>
    public string ResolveDomain(string username)
    {
        int at = username.IndexOf('@');
        if (at >= 0) return username[(at + 1)..].Trim();
        return string.IsNullOrWhiteSpace(Domain) ? ProxyHost : Domain;
    }
}
