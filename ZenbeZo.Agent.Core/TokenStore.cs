namespace ZenbeZo.Agent.Core;

/// <summary>The device token the website issued when this PC was paired, in a file of the data folder.</summary>
public sealed class TokenStore(string dataDirectory)
{
    private string FilePath => Path.Combine(dataDirectory, "device-token");

    public bool HasToken => Load() is not null;

    /// <summary>The token, or null when this PC isn't paired.</summary>
    public string? Load()
    {
        try
        {
            var token = File.ReadAllText(FilePath).Trim();
            return token.Length == 0 ? null : token;
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
    }

    public void Save(string token)
    {
        Directory.CreateDirectory(dataDirectory);
        File.WriteAllText(FilePath, token);
    }

    public void Delete() => File.Delete(FilePath);
}
