using System.Runtime.InteropServices;

namespace ZenbeZo.Agent.Core;

/// <summary>How long the player has left the keyboard and mouse alone.</summary>
public static class UserIdle
{
    /// <summary>Time since the last input; zero off Windows, where it can't be read.</summary>
    public static TimeSpan Current()
    {
        if (!OperatingSystem.IsWindows()) return TimeSpan.Zero;
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        if (!GetLastInputInfo(ref info)) return TimeSpan.Zero;
        // Both are milliseconds since boot in 32 bits, so the unsigned difference survives the wrap.
        return TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.Time));
    }

    /// <summary>Field order and sizes follow the Win32 LASTINPUTINFO layout.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);
}
