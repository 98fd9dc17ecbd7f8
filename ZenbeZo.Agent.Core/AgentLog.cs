using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ZenbeZo.Contracts.Agent;

namespace ZenbeZo.Agent.Core;

/// <summary>Local agent log: a plain message at Info, other levels prefixed with their name in brackets. Written to a file in the data directory, with an outbox of lines queued for upload to the server.</summary>
public sealed class AgentLog
{
    public const int MaxMessageLength = 4_000;
    public const int MaxExceptionLength = 16_000;
    private const long MaxLocalLogBytes = 1_000_000;
    private const long MaxOutboxBytes = 5_000_000;
    private const int MaxBatchChars = 1_000_000;
    private readonly string _directory;
    private int _dropped;
    private readonly Lock _lock = new();
    // One uploader at a time; a second UploadAsync waits instead of racing on the outbox file.
    private readonly SemaphoreSlim _uploading = new(1, 1);
    public AgentLog(string dataDirectory) => _directory = dataDirectory;

    public string LogPath => Path.Combine(_directory, "agent.log");
    public string OutboxPath => Path.Combine(_directory, "log-outbox.jsonl");

    /// <summary>Groups lines from one agent session on the server.</summary>
    public Guid RunId { get; } = Guid.NewGuid();

    /// <summary>Lines at this level and above are queued for the server.</summary>
    public AgentLogLevel UploadLevel { get; init; } = AgentLogLevel.Information;

    public event Action<AgentLogRecord, string>? Written;

    public void Debug(string category, string message) => Write(AgentLogLevel.Debug, category, message);
    public void Info(string category, string message) => Write(AgentLogLevel.Information, category, message);
    public void Warn(string category, string message, Exception? exception = null) => Write(AgentLogLevel.Warning, category, message, exception);
    public void Error(string category, string message, Exception? exception = null) => Write(AgentLogLevel.Error, category, message, exception);

    /// <summary>Local line always; the upload queue for lines at or above the configured level.</summary>
    public void Write(AgentLogLevel level, string category, string message, Exception? exception = null)
    {
        var record = new AgentLogRecord(
            DateTimeOffset.UtcNow,
            level,
            category,
            Truncate(message, MaxMessageLength),
            Truncate(exception?.ToString(), MaxExceptionLength),
            RunId);
        var line = Format(record);
        lock (_lock)
        {
            try
            {
                Directory.CreateDirectory(_directory);
                // Rotation keeps one previous file, so local logs stay near 2 MB: 1 MB in
                // agent.log.1 plus up to 1 MB and one line in agent.log.
                if (File.Exists(LogPath) && new FileInfo(LogPath).Length > MaxLocalLogBytes)
                {
                    File.Move(LogPath, LogPath + ".1", overwrite: true);
                }

                // The exception text goes on its own lines under the message and is written only
                // locally, not in the formatted line.
                File.AppendAllText(LogPath, line + Environment.NewLine + (record.Exception is null ? "" : record.Exception + Environment.NewLine));
                if (level >= UploadLevel)
                {
                    AppendToOutbox(record);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { }
        }

        // Raised outside the lock, so a handler that logs again cannot block other writers. It is
        // also raised when the file write failed.
        Written?.Invoke(record, line);
    }

    public static string Format(AgentLogRecord r) =>
        $"{r.At.ToLocalTime():yyyy-MM-dd HH:mm:ss} {(r.Level == AgentLogLevel.Information ? "" : $"[{r.Level}] ")}{r.Message}";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private void AppendToOutbox(AgentLogRecord record)
    {
        var line = JsonSerializer.Serialize(record, Json);
        if (File.Exists(OutboxPath) && new FileInfo(OutboxPath).Length + line.Length > MaxOutboxBytes)
        {
            // A line that would push the outbox past its cap is skipped and counted; the count is
            // reported as a Warn line in the next upload.
            Interlocked.Increment(ref _dropped);
            return;
        }
        File.AppendAllText(OutboxPath, line + "\n");
    }

    /// <summary>POST the outbox if there is anything; on 204 the sent lines are removed. Lines queued during the upload are kept for the next one.</summary>
    public async Task<UploadResult> UploadAsync(HttpClient http, string token, string agentVersion, CancellationToken ct = default)
    {
        // The cancellation token also applies to this wait; if it is cancelled here the semaphore
        // is not held, so the finally must not be reached.
        await _uploading.WaitAsync(ct);
        try
        {
            var lines = ReadFirstOutboxLines();
            if (lines.Count == 0)
            { return UploadResult.NothingToSend; }

            var records = new List<AgentLogRecord>();
            foreach (var line in lines)
            {
                if (Parse(line) is { } record)
                { records.Add(record); }
            }
            // The drop counter is read and reset here. Its warning is added only to the request
            // and never queued in the outbox, so it is not among the lines counted for removal.
            var dropped = Interlocked.Exchange(ref _dropped, 0);
            // Everything in the outbox is unparseable; remove the whole batch so it does not block every future upload.
            if (records.Count == 0)
            {
                // Removing them also stops the same lines being read again on every later call. The
                // drop count goes back for the next batch that is sent.
                Interlocked.Add(ref _dropped, dropped);
                RemoveFirstOutboxLines(lines.Count);
                return UploadResult.NothingToSend;
            }

            if (dropped > 0)
            { records.Add(new AgentLogRecord(DateTimeOffset.UtcNow, AgentLogLevel.Warning, "console", $"{dropped} line(s) could not be written to the outbox (full disk?) and are lost.", null)); }

            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, AgentApiRoutes.Logs);
                request.Headers.Add("X-Agent-Auth", token);
                request.Headers.UserAgent.Add(new ProductInfoHeaderValue("ZenbeZo.Agent", agentVersion));
                request.Content = JsonContent.Create(new AgentLogBatch(Environment.MachineName, records), options: JsonSerializerOptions.Web);
                // Only the status code is used, so there is no need to wait for the body.
                using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
                if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
                {
                    // The count is raw lines, so unparseable lines in this batch go too; only this
                    // prefix is removed, so lines appended after the read stay queued.
                    RemoveFirstOutboxLines(lines.Count);
                    return UploadResult.Sent;
                }

                // Any status other than 204 leaves the outbox unchanged, so the same lines are
                // sent again next time.
                return response.StatusCode == System.Net.HttpStatusCode.Unauthorized ? UploadResult.Unauthorized : UploadResult.TryLater;
            }
            catch (HttpRequestException)
            { return UploadResult.TryLater; }
            catch (TaskCanceledException)
            { return UploadResult.TryLater; }
        }
        finally
        {
            _uploading.Release();
        }
    }

    private const int MaxBatchLines = 200;

    /// <summary>At most one batch's worth of outbox lines, capped by count and characters; anything larger is sent on the next tick, and never fed to the deserializer in one go.</summary>
    private List<string> ReadFirstOutboxLines()
    {
        // Under the writers' lock, so a line written meanwhile doesn't find the file held open.
        using var scope = _lock.EnterScope();
        if (!File.Exists(OutboxPath))
        { return []; }

        var batch = new List<string>();
        var chars = 0;
        foreach (var line in File.ReadLines(OutboxPath))
        {
            if (batch.Count >= MaxBatchLines)
            { break; }

            // The batch.Count > 0 test lets a single line longer than MaxBatchChars go out alone;
            // without it such a line would never be read and would block the outbox for good.
            if (batch.Count > 0 && chars + line.Length > MaxBatchChars)
            { break; }

            batch.Add(line);
            chars += line.Length;
        }
        return batch;
    }

    /// <summary>Removes the first <paramref name="count"/> lines of the outbox and rewrites the rest; deletes the file when nothing remains.</summary>
    private void RemoveFirstOutboxLines(int count)
    {
        // The writers' lock is held from the read to the rewrite, so a line appended meanwhile is
        // neither overwritten nor kept from its file.
        using var scope = _lock.EnterScope();
        if (count == 0 || !File.Exists(OutboxPath))
        { return; }

        // Lines are read again here rather than reused, so lines appended since
        // ReadFirstOutboxLines are kept.
        var remaining = File.ReadLines(OutboxPath).Skip(count).ToList();
        if (remaining.Count == 0)
        {
            File.Delete(OutboxPath);
            return;
        }

        File.WriteAllLines(OutboxPath, remaining);
    }

    private static AgentLogRecord? Parse(string line)
    {
        try
        { return string.IsNullOrWhiteSpace(line) ? null : JsonSerializer.Deserialize<AgentLogRecord>(line, Json); }
        catch (JsonException)
        { return null; }
    }

    /// <summary>
    /// A 5,000-character message becomes its first 3,999 characters plus "…", exactly 4,000
    /// characters; null and shorter strings are returned as they are.
    /// </summary>
    private static string? Truncate(string? s, int max) => s is not null && s.Length > max ? s[..(max - 1)] + "…" : s;

    public enum UploadResult
    {
        NothingToSend,
        Sent,
        Unauthorized,
        TryLater,
    }
}
