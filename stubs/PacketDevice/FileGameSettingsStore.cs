// Stand-in for the game's registry settings off Windows: the applied values are kept in a JSON file
// in the data folder instead of under the game's registry key.
using System.Text.Json;
using ZenbeZo.Tunnel.Control;
using ZenbeZo.Tunnel.GameSettings;

namespace ZenbeZo.Stubs.PacketDevice;

/// <summary>Checks the settings as the registry writer does, keeps them in a file, and deletes it on restore.</summary>
public sealed class FileGameSettingsStore(string dataDirectory) : IGameSettingsStore
{
    public string FilePath => Path.Combine(dataDirectory, "game-settings.json");

    public bool CanWrite() => true;

    public string? Apply(GameLaunchSettings settings)
    {
        // Validate only checks the values; it reads nothing from the registry.
#pragma warning disable CA1416
        var error = GameSettingsWriter.Validate(settings);
#pragma warning restore CA1416
        if (error is not null) return error;
        Directory.CreateDirectory(dataDirectory);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(settings));
        return null;
    }

    public void Restore()
    {
        if (File.Exists(FilePath)) File.Delete(FilePath);
    }
}
