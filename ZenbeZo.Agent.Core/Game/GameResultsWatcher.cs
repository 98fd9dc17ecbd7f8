using System.Text;

namespace ZenbeZo.Agent.Core.Game;

/// <summary>
/// Watches the game folders for results files (<c>RSResults*.log</c>) written after the
/// watcher started, and reports each new or rewritten file once it is complete.
/// </summary>
public sealed class GameResultsWatcher : IAsyncDisposable
{
    public const string FilePattern = "RSResults*.log";
    public const int MaxFileBytes = 64 * 1024;
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    private readonly IReadOnlyList<string> _directories;
    /// <summary>
    /// Keyed by full path, ignoring case. The value is the last write time already reported.
    /// </summary>
    private readonly Dictionary<string, DateTime> _seen = new(StringComparer.OrdinalIgnoreCase);
    private readonly CancellationTokenSource _stop = new();
    private readonly Lock _scanLock = new();
    private DateTime _sinceUtc;
    private Task? _loop;

    /// <summary>Called with the file name, the Latin-1 decoded text and when it was written.</summary>
    public event Func<string, string, DateTimeOffset, Task>? ResultsWritten;

    public GameResultsWatcher(IEnumerable<string> directories)
    {
        _directories = directories.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>The game folder plus its Windows Vista+ virtual-store twin for the same path.</summary>
    public static IReadOnlyList<string> DirectoriesFor(string gameDirectory)
    {
        var directories = new List<string> { gameDirectory };
        // For a relative path the root is empty, so only the game folder is returned.
        var root = Path.GetPathRoot(gameDirectory);
        if (!string.IsNullOrEmpty(root))
        {
            // Program Files (x86)\Red Storm Entertainment\Rogue Spear maps to
            // %LOCALAPPDATA%\VirtualStore\Program Files (x86)\Red Storm Entertainment\Rogue Spear.
            directories.Add(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "VirtualStore",
                Path.GetRelativePath(root, gameDirectory)));
        }
        return directories;
    }

    public void Start()
    {
        // One second of slack lets a file stamped just before Start count. Calling Start again
        // resets this window but never starts a second loop.
        _sinceUtc = DateTime.UtcNow.AddSeconds(-1);
        _loop ??= Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(PollInterval);
            try
            {
                // The first scan runs one interval, two seconds, after Start. Disposal ends the
                // loop through the caught cancellation.
                while (await timer.WaitForNextTickAsync(_stop.Token))
                {
                    try
                    {
                        await ScanAsync();
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // A handler that throws costs only this pass; later results are still
                        // picked up.
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    /// <summary>One pass: every new (or rewritten) results file, oldest first.</summary>
    public async Task ScanAsync()
    {
        var candidates = new List<(string Path, DateTime Written)>();
        // ScanAsync is public and may overlap the loop, so the lock guards _seen. Reading and the
        // handlers run after it because awaits can't happen inside a lock.
        lock (_scanLock)
        {
            foreach (var directory in _directories)
            {
                IEnumerable<FileInfo> files;
                try
                {
                    files = new DirectoryInfo(directory).Exists
                        ? new DirectoryInfo(directory).EnumerateFiles(FilePattern)
                        : [];
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    continue;
                }
                foreach (var file in files)
                {
                    var written = file.LastWriteTimeUtc;
                    // Oversized files aren't recorded in _seen, so they are checked again on every
                    // pass.
                    if (written < _sinceUtc || file.Length > MaxFileBytes)
                    {
                        continue;
                    }
                    // A rewritten file is reported again only when its write time moves forward.
                    if (_seen.TryGetValue(file.FullName, out var seen) && seen >= written)
                    {
                        continue;
                    }
                    _seen[file.FullName] = written;
                    candidates.Add((file.FullName, written));
                }
            }
        }
        foreach (var (path, written) in candidates.OrderBy(f => f.Written))
        {
            // the file may still be held open by the game
            var text = await ReadWhenCompleteAsync(path);
            if (text is null)
            {
                // Not readable yet: forgotten again, so the next pass tries it once more.
                lock (_scanLock)
                {
                    _seen.Remove(path);
                }
            }
            if (text is not null && ResultsWritten is { } handler)
            {
                await handler(Path.GetFileName(path), text, new DateTimeOffset(written, TimeSpan.Zero));
            }
        }
    }

    private static async Task<string?> ReadWhenCompleteAsync(string path)
    {
        long lastLength = -1;
        var attempt = 0;
        while (attempt < 10)
        {
            try
            {
                var length = new FileInfo(path).Length;
                // The length must be nonzero and unchanged across two checks 300 ms apart. After
                // ten attempts, about three seconds, null is returned.
                if (length == lastLength && length > 0)
                {
                    // Sharing ReadWrite and Delete lets the open succeed while the game still has
                    // the file open.
                    await using var stream = new FileStream(
                        path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    // Caps the read at MaxFileBytes even if the file has grown past it.
                    var buffer = new byte[Math.Min(length, MaxFileBytes)];
                    var read = await stream.ReadAsync(buffer);
                    // Latin-1 maps every byte to one character, so no input fails to decode.
                    return Encoding.Latin1.GetString(buffer, 0, read);
                }
                lastLength = length;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // the game may still hold it while writing; retry shortly
            }
            await Task.Delay(300);
            attempt++;
        }
        return null; // still locked or never stabilised: give up for this pass
    }

    public async ValueTask DisposeAsync()
    {
        // Waiting for the loop before disposing the token source keeps it from touching a disposed
        // source.
        await _stop.CancelAsync();
        if (_loop is not null)
        {
            await _loop;
        }
        _stop.Dispose();
    }
}
