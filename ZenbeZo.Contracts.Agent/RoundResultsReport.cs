namespace ZenbeZo.Contracts.Agent;

/// <summary>
/// One round's results, sent back to the lobby. Text is the human-readable PostRoundDump text that
/// BlackthornPlus writes, shown as it is. The server drops duplicates by a fingerprint of the
/// content, so there is no sequence number here.
/// </summary>
public sealed record RoundResultsReport(
    string      FileName,
    string      Text,
    DateTimeOffset WrittenAt);
