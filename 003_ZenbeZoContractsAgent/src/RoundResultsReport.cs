namespace ZenbeZo.Contracts.Agent;

/// <summary>
/// 返回大厅的一局结算单。Text 是 BlackthornPlus 写出的 PostRoundDump 人读文本,
/// 原样展示。Server 用内容指纹去重,所以这里不带序列号。
/// </summary>
public sealed record RoundResultsReport(
    string      FileName,
    string      Text,
    DateTimeOffset WrittenAt);
