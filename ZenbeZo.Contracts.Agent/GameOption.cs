/*
 * Describes a game option by Id and Name; Fingerprint may be null.
 */
namespace ZenbeZo.Contracts.Agent;

public sealed record GameOption(string Id, string Name, string? Fingerprint = null);
