namespace ZenbeZo.Contracts.Agent;

/// <summary>Metadata for the latest voluntary agent self-update package.</summary>
public sealed record AgentVersionInfo(string LatestVersion, string MinimumVersion, string DownloadUrl, string Sha256, string? Signature = null);
