using System.Net.Http.Headers;
using System.Net.Http.Json;
using ZenbeZo.Contracts.Agent;

namespace ZenbeZo.Agent.Core;

/// <summary>
/// The device-code sign-in: the server hands out a code, the player approves it on the website, and
/// polling picks up the device token. HTTP failures throw <see cref="HttpRequestException"/>.
/// </summary>
public sealed class PairingClient(HttpClient http)
{
    public async Task<PairStartResponse> StartAsync(string deviceName, string agentVersion, CancellationToken ct = default)
    {
        using var response = await http.PostAsJsonAsync(AgentApiRoutes.PairStart, new PairStartRequest(deviceName, agentVersion), ct);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<PairStartResponse>(ct))!;
    }

    /// <summary>Polls until the code is no longer pending; Expired once the code's lifetime has passed.</summary>
    public async Task<PairPollResponse> WaitForApprovalAsync(PairStartResponse start, CancellationToken ct = default)
    {
        var deadline = DateTime.UtcNow.AddSeconds(start.ExpiresInSeconds);
        while (DateTime.UtcNow < deadline)
        {
            using var response = await http.PostAsJsonAsync(AgentApiRoutes.PairPoll, new PairPollRequest(start.DeviceCode), ct);
            response.EnsureSuccessStatusCode();
            var poll = (await response.Content.ReadFromJsonAsync<PairPollResponse>(ct))!;
            if (poll.Status != PairStatus.Pending) return poll;
            await Task.Delay(TimeSpan.FromSeconds(start.IntervalSeconds), ct);
        }
        return new PairPollResponse(PairStatus.Expired);
    }

    /// <summary>Revokes the device token on the server.</summary>
    public async Task UnpairAsync(string token, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, AgentApiRoutes.Unpair);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await http.SendAsync(request, ct);
        response.EnsureSuccessStatusCode();
    }
}
