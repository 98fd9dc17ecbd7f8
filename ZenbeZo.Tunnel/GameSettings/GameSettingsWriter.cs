using System.Security.AccessControl;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using ZenbeZo.Tunnel.Control;

namespace ZenbeZo.Tunnel.GameSettings;

/// <summary>
/// Writes the launch settings under the game's own registry key:
/// <c>HKLM\SOFTWARE\WOW6432Node\Red Storm Entertainment\Rogue Spear</c>.
///
/// Every value snapshotted in a first-time backup is restored afterwards; values
/// the game wasn't holding before are deleted outright.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed partial class GameSettingsWriter : IGameSettingsStore
{
    public const string RegistryKeyPath = "SOFTWARE\\WOW6432Node\\Red Storm Entertainment\\Rogue Spear";
    public const int GamePort = 2346;

    private const RegistryRights ValueAccess = RegistryRights.QueryValues | RegistryRights.SetValue;

    private static readonly string[] ManagedValues =
    [
        "MultiplayerPlayerName",
        "MultiplayerServerName",
        "MultiplayerGameRules",
        "MultiplayerMaximumNumberOfPlayers",
        "MultiplayerManualHostAddress",
        "MultiplayerManualJoinPort",
        "MultiplayerPreferredNetworkAddress",
        "MultiplayerUseDefaultNetworkAddress",
        "MultiplayerAnnounceGames",
    ];

    private static readonly Subnet PlatformRange = Subnet.Parse("10.77.0.0/16");

    private readonly RegistryKey _hive;
    private string _backupDirectory;
    private string _registryKeyPath;
    private bool _createIfMissing;

    public GameSettingsWriter(string backupDirectory, string registryKeyPath = RegistryKeyPath, RegistryKey? hive = null, bool createIfMissing = false)
    {
        _backupDirectory = backupDirectory;
        _registryKeyPath = registryKeyPath;
        _createIfMissing = createIfMissing;
        _hive = hive ?? Registry.LocalMachine;
    }

    private RegistryKey? OpenForValues(bool create = false)
    {
        var key = _hive.OpenSubKey(_registryKeyPath, RegistryKeyPermissionCheck.ReadWriteSubTree,
            ValueAccess);
        if (key is null)
        {
            // Creates the key only when both this call and the constructor allow it.
            if (!create || !_createIfMissing)
                return null;
            key = _hive.CreateSubKey(_registryKeyPath, RegistryKeyPermissionCheck.ReadWriteSubTree);
        }
        return key;
    }

    public static string? Validate(GameLaunchSettings s)
    {
        if (!PlayerNamePattern().IsMatch(s.PlayerName))
            return "Invalid player name.";
        if (s.ServerName is not null && !ServerNamePattern().IsMatch(s.ServerName))
            return "Invalid server name.";
        if (s.GameRulesFile is not null && !RulesFilePattern().IsMatch(s.GameRulesFile))
            return "Invalid game mode.";
        // Inclusive range: 2 and 16 pass, 1 and 17 fail.
        if (s.MaxPlayers is { } max && (max < 2 || max > 16))
            return "Invalid max players.";
        if (s.ManualHostAddress is not null && !IsPlatformAddress(s.ManualHostAddress))
            return "Invalid host address.";
        if (s.PreferredNetworkAddress is not null && !IsPlatformAddress(s.PreferredNetworkAddress))
            return "Invalid local address.";
        return null;
    }

    /// <summary>
    /// IPv6 text, including IPv4-mapped forms, is rejected.
    /// </summary>
    private static bool IsPlatformAddress(string value) =>
        System.Net.IPAddress.TryParse(value, out var ip)
        && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
        && PlatformRange.Contains(Ipv4.ToUInt32(ip));

    /// <summary>
    /// True when the settings key exists and can be opened for writing, or, when
    /// creating it is allowed, when its nearest existing ancestor accepts a new subkey.
    /// Access failures report false instead of throwing.
    /// </summary>
    public bool CanWrite()
    {
        try
        {
            using var direct = OpenForValues();   // read-write probe
            if (direct is not null)
                return true;                      // exists and we can write
            if (!_createIfMissing)
                return false;                     // missing and we were told not to create it
            // Can the nearest existing ancestor accept a new subkey?
            var path = _registryKeyPath;
            // Walks upwards and stops after the first segment: the example path probes three
            // ancestors, ending at "SOFTWARE".
            while (path.LastIndexOf('\\') > 0)
            {
                path = path[..path.LastIndexOf('\\')];
                // A missing ancestor gives null and the walk continues; an existing one that
                // denies the right throws and is reported as false.
                using var ancestor = _hive.OpenSubKey(path, RegistryKeyPermissionCheck.ReadWriteSubTree,
                    RegistryRights.CreateSubKey);
                if (ancestor is not null)
                    return true;
            }
            return false;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Applies the direct-connect overrides, snapshotting anything not yet managed.
    /// Returns null on success, or a user-facing failure message.
    /// </summary>
    public string? Apply(GameLaunchSettings settings)
    {
        var error = Validate(settings);
        if (error is not null) return error;

        try
        {
            using var key = OpenForValues(create: true);
            if (key is null) return "Rogue Spear's settings weren't found. Is the game installed?";

            // The snapshot is taken only while no backup file exists, so repeated Apply calls
            // never overwrite the originals with our own overrides; Restore deletes the file, so
            // the next Apply snapshots afresh.
            if (!File.Exists(BackupPath))
            {
                // Values absent from the key are recorded as null, which makes Restore delete
                // them.
                var snapshot = ManagedValues.ToDictionary(v => v, v => BackedUpValue.Read(key, v));
                Directory.CreateDirectory(_backupDirectory);
                // The backup is written before any value is changed, so a failure partway through
                // still leaves the originals recoverable.
                File.WriteAllText(BackupPath, JsonSerializer.Serialize(snapshot));
            }

            // The game doesn't announce itself; clients connect to the host directly.
            key.SetValue("MultiplayerAnnounceGames", "FALSE");
            key.SetValue("MultiplayerPlayerName", settings.PlayerName);
            // Null optional settings leave whatever the key already holds.
            if (settings.ServerName is { } server)
                key.SetValue("MultiplayerServerName", server);
            if (settings.GameRulesFile is { } rules)
                key.SetValue("MultiplayerGameRules", rules);
            if (settings.MaxPlayers is { } max)
                key.SetValue("MultiplayerMaximumNumberOfPlayers", max, RegistryValueKind.DWord);
            if (settings.ManualHostAddress is { } host)
            {
                key.SetValue("MultiplayerManualHostAddress", host);
                // The port is written as a string and only together with a host address.
                key.SetValue("MultiplayerManualJoinPort", GamePort.ToString());
            }
            if (settings.PreferredNetworkAddress is { } localAddress)
            {
                key.SetValue("MultiplayerPreferredNetworkAddress", localAddress);
                // A preferred address only takes effect with the default address turned off.
                key.SetValue("MultiplayerUseDefaultNetworkAddress", "FALSE");
            }
            return null;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return "Couldn't update Rogue Spear's settings: " + ex.Message;
        }
    }

    public void Restore()
    {
        if (!File.Exists(BackupPath)) return;
        try
        {
            // A file holding JSON null yields an empty map.
            var backup = JsonSerializer.Deserialize<Dictionary<string, BackedUpValue?>>(File.ReadAllText(BackupPath))
                         ?? [];
            using var key = OpenForValues();
            // A missing key leaves the backup file in place.
            if (key is null) return;

            // Entries outside ManagedValues are ignored, whatever the file contains.
            foreach (var (name, backed) in backup.Where(b => ManagedValues.Contains(b.Key)))
            {
                // Entries that fail IsPlausible are skipped and keep their current value.
                if (backed is null)
                    key.DeleteValue(name, throwOnMissingValue: false);
                else if (backed.IsPlausible())
                    backed.Write(key, name);   // a corrupt backup file can't smuggle in arbitrary values.
            }

            // Reached only after every entry was handled; any caught exception keeps the backup
            // for another attempt.
            File.Delete(BackupPath);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException
            or System.Security.SecurityException or FormatException)
        {
            // Best effort: on failure the backup and the current values are left as they are.
        }
    }

    /// <summary>
    /// Removes the explicit Allow rules that grant BUILTIN\Users write access to the
    /// key, leaving every other rule untouched. A no-op where no such rule exists.
    /// Returns true if a change was made.
    /// </summary>
    public static bool RevokeLegacyUsersGrant(string registryKeyPath = RegistryKeyPath)
    {
        // Uses HKLM and the given path, not this instance's hive; the rights requested cover
        // changing permissions but not setting values.
        using var key = Registry.LocalMachine.OpenSubKey(registryKeyPath, RegistryKeyPermissionCheck.ReadWriteSubTree,
            RegistryRights.QueryValues | RegistryRights.EnumerateSubKeys|RegistryRights.Notify | RegistryRights.ReadPermissions | RegistryRights.ChangePermissions);
        if (key is null) return false;

        var users = new System.Security.Principal.SecurityIdentifier(
            System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null);
        var acl = key.GetAccessControl();
        bool changed = false;
        // Only explicit rules; inherited ones come from the parent and can't be removed here.
        foreach (var rule in acl.GetAccessRules(true, false, typeof(System.Security.Principal.SecurityIdentifier))
            .OfType<RegistryAccessRule>()
            .Where(r => r.IdentityReference == users
                        && r.AccessControlType == AccessControlType.Allow
                        && (r.RegistryRights & (RegistryRights.SetValue | RegistryRights.CreateSubKey)) != 0)
            .ToList())
        {
            acl.RemoveAccessRuleSpecific(rule);
            changed = true;
        }
        if (changed)
            key.SetAccessControl(acl);
        return changed;
    }

    public sealed record BackedUpValue(RegistryValueKind Kind, string Data)
    {
        /// <summary>A backup file is an input channel; only plain string/DWord settings are ours to restore.</summary>
        public bool IsPlausible() => Kind switch
        {
            RegistryValueKind.String => Data.Length <= 128 && !Data.Any(char.IsControl),
            RegistryValueKind.DWord => int.TryParse(Data, out var dw) && dw is >= 0 and <= 64,
            _ => false,
        };
        public static BackedUpValue? Read(RegistryKey key, string name)
        {
            var value = key.GetValue(name);
            // DWord data is kept as its decimal text and parsed back on Write.
            return value is null ? null : new BackedUpValue(key.GetValueKind(name), Convert.ToString(value)!);
        }

        public void Write(RegistryKey key, string name)
        {
            if (Kind == RegistryValueKind.DWord)
                key.SetValue(name, int.Parse(Data), RegistryValueKind.DWord);
            else
                key.SetValue(name, Data, RegistryValueKind.String);
        }
    }

    /// <summary>
    /// 3 to 24 letters, digits, underscore, hyphen or dot; no spaces.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_\\-\\.]{3,24}$")]
    private static partial Regex PlayerNamePattern();

    [GeneratedRegex("^[A-Za-z0-9 _\\-\\[\\]().!#]{1,32}$")]
    private static partial Regex ServerNamePattern();

    /// <summary>
    /// 1 to 64 name characters followed by the ".mgt" extension.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_\\-]{1,64}\\.mgt$")]
    private static partial Regex RulesFilePattern();
    private string BackupPath => Path.Combine(_backupDirectory, "game-settings-backup.json");
}
