using System.Text.Json;

namespace ZenbeZo.Agent.Core;

/// <summary>
/// The player's choices, kept as <c>settings.json</c> in the data folder. A missing or unreadable
/// file gives the defaults.
/// </summary>
public sealed record AgentSettings
{
    private const string FileName = "settings.json";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>The lobby website; <c>settings.json</c> points it elsewhere.</summary>
    public string ServerUrl { get; init; } = "http://localhost:5080";

    /// <summary>The game folder the player chose; null looks in the usual places.</summary>
    public string? GameDirectory { get; init; }

    public bool ShowNotifications { get; init; } = true;

    /// <summary>The callsign this PC is signed in as, for display.</summary>
    public string? PairedCallsign { get; init; }

    /// <summary>How this PC is named on the website's device list.</summary>
    public string DeviceName { get; init; } = Environment.MachineName;

    /// <summary>The agent's data folder: settings, token, journal.</summary>
    public static string DefaultDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ReadyRoom");

    /// <summary>Where the data folder was before the app got its present name.</summary>
    private static string LegacyDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenbeZo");

    public static AgentSettings Load(string directory)
    {
        try
        {
            return JsonSerializer.Deserialize<AgentSettings>(File.ReadAllText(Path.Combine(directory, FileName)), Json) ?? new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new();
        }
    }

    public void Save(string directory)
    {
        Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory, FileName), JsonSerializer.Serialize(this, Json));
    }

    /// <summary>Moves the older data folder to <see cref="DefaultDirectory"/> when only the old one exists.</summary>
    public static void MoveLegacyData()
    {
        if (Directory.Exists(LegacyDirectory) && !Directory.Exists(DefaultDirectory))
            Directory.Move(LegacyDirectory, DefaultDirectory);
    }
}
