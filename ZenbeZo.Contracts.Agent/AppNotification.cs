namespace ZenbeZo.Contracts.Agent;

/// <summary>
/// A lobby notification for the tray; Path is the page of the app a click opens.
/// </summary>
public sealed record AppNotification(AppNotificationKind Kind, string Title, string Body, string Path);
