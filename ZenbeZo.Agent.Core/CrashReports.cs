using System.ComponentModel;
using System.Diagnostics;

namespace ZenbeZo.Agent.Core;

/// <summary>What Windows recorded about a program that crashed.</summary>
public static class CrashReports
{
    /// <summary>
    /// The newest "Application Error" entry of the Application log written since
    /// <paramref name="since"/> that names <paramref name="exeFileName"/>, as one line; null when
    /// there is none, or off Windows.
    /// </summary>
    public static string? Find(string exeFileName, DateTimeOffset since)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var log = new EventLog("Application");
            var entries = log.Entries;
            // Newest last, so the search walks back and stops at the first entry older than the game.
            for (var i = entries.Count - 1; i >= 0; i--)
            {
                var entry = entries[i];
                if (entry.TimeGenerated.ToUniversalTime() < since.UtcDateTime) break;
                if (entry.Source == "Application Error" && entry.Message.Contains(exeFileName, StringComparison.OrdinalIgnoreCase))
                    return string.Join(" ", entry.Message.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or ArgumentException)
        {
            // The log can't be read from this account: no record to give.
        }
        return null;
    }
}
