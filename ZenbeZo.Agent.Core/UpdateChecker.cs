using System.Net.Http.Json;
using System.Security.Cryptography;
using ZenbeZo.Contracts.Agent;

namespace ZenbeZo.Agent.Core;

/// <summary>A newer agent the server offers; Required when this one is below the server's minimum.</summary>
public sealed record UpdateOffer(string Version, bool Required, string DownloadUrl, string Sha256);

/// <summary>
/// A downloaded installer whose checksum matched. Until disposed the file stays open for reading
/// only, so nothing can swap it before the installer has read it.
/// </summary>
public sealed class VerifiedInstaller(string path, FileStream held) : IDisposable
{
    public string Path { get; } = path;

    public void Dispose() => held.Dispose();
}

/// <summary>Asks the server for the latest agent and fetches it.</summary>
public sealed class UpdateChecker(HttpClient http, Version current)
{
    /// <summary>The offer when the server's latest version is newer than this one, else null.</summary>
    public async Task<UpdateOffer?> CheckAsync(CancellationToken ct = default)
    {
        var info = await http.GetFromJsonAsync<AgentVersionInfo>(AgentApiRoutes.Version, ct);
        if (info is null || !Version.TryParse(info.LatestVersion, out var latest) || latest <= current) return null;
        var required = Version.TryParse(info.MinimumVersion, out var minimum) && current < minimum;
        return new UpdateOffer(info.LatestVersion, required, info.DownloadUrl, info.Sha256);
    }

    /// <summary>
    /// Downloads the installer into <paramref name="directory"/> and checks its SHA-256; a mismatch
    /// deletes the file and throws <see cref="InvalidDataException"/>.
    /// </summary>
    public async Task<VerifiedInstaller> DownloadAsync(UpdateOffer offer, string directory, CancellationToken ct = default)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, $"ReadyRoom-{offer.Version}.msi");
        using (var response = await http.GetAsync(offer.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            response.EnsureSuccessStatusCode();
            await using var file = File.Create(path);
            await response.Content.CopyToAsync(file, ct);
        }

        var held = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(held, ct));
        if (!hash.Equals(offer.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            await held.DisposeAsync();
            File.Delete(path);
            throw new InvalidDataException($"The download of version {offer.Version} doesn't match its checksum.");
        }
        held.Position = 0;
        return new VerifiedInstaller(path, held);
    }
}
