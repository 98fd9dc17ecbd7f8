using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace ZenbeZo.Tunnel.Control;

/// <summary>
/// Serves the network control pipe - line-delimited JSON: one
/// <see cref="ControlRequest"/> in, one <see cref="ControlResponse"/> out.
/// </summary>
/// <remarks>
/// <para>
/// Each request is answered and the connection closed. Disconnecting the client is not an instruction, so the tunnel
/// keeps running without it. A connecting app reattaches by simply asking for status.
/// </para>
/// <para>
/// Each connection is served on its own task: one slow or hung app can't stop the next one.
/// </para>
/// </remarks>
public sealed class NetworkControlServer
{
    /// <summary>
    /// Longest accepted request line. Overrunning this ceiling means a confused or hostile peer - dropping it beats
    /// buffering without bound.
    /// </summary>
    private const int MaxRequestChars = 16 * 1024;

    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Web defaults: camelCase names, case-insensitive property matching.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly TunnelHost _host;
    private readonly Func<NamedPipeServerStream> _createPipe;
    private readonly ILogger _logger;
    private readonly Func<NamedPipeServerStream, string> _identifyCaller;

    /// <param name="createPipe">
    /// Returns a fresh pipe instance to listen on. Injected so tests can use a private pipe.
    /// </param>
    /// <param name="identifyCaller">
    /// Identifies the client from the connected pipe. Injected so tests can stand in for a caller.
    /// </param>
    public NetworkControlServer(
        TunnelHost host,
        Func<NamedPipeServerStream> createPipe,
        ILogger? logger = null,
        Func<NamedPipeServerStream, string>? identifyCaller = null)
    {
        _host = host;
        _createPipe = createPipe;
        // Keeps _logger non-null.
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
        _identifyCaller = identifyCaller ?? IdentifyFromToken;
    }

    /// <summary>Off Windows there's no token to read - stand-in identity.</summary>
    private static string IdentifyFromToken(NamedPipeServerStream pipe) =>
        OperatingSystem.IsWindows() ? IdentifyWindowsCaller(pipe) : "local";

    /// <summary>
    /// Impersonates the connected client and reads its thread token's user SID.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string IdentifyWindowsCaller(NamedPipeServerStream pipe)
    {
        var token = IntPtr.Zero;
        var error = 0;
        pipe.RunAsClient(new PipeStreamImpersonationWorker(() =>
        {
            // This runs while impersonating, so the thread token is the client's. openAsSelf makes
            // the open itself be checked against the service's own identity.
            if (!OpenThreadToken(GetCurrentThread(), TokenQuery, openAsSelf: true, out token))
            {
                // Read inside the worker, right after the failing call, before anything else can
                // overwrite the last error.
                error = Marshal.GetLastPInvokeError();
            }
        }));

        // Still zero only when OpenThreadToken failed.
        if (token == IntPtr.Zero)
        {
            throw new UnauthorizedAccessException($"Couldn't identify the pipe client (error {error}).");
        }
        try
        {
            using var identity = new WindowsIdentity(token);
            return identity.User?.Value
                ?? throw new UnauthorizedAccessException("The pipe client has no user SID.");
        }
        finally
        {
            // Runs on success and on a missing SID alike.
            CloseHandle(token);
        }
    }

    /// <summary>
    /// TOKEN_QUERY, enough to read the user SID.
    /// </summary>
    private const uint TokenQuery = 0x0008;

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentThread();

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenThreadToken(IntPtr thread, uint desiredAccess, bool openAsSelf, out IntPtr token);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Opens a thread token and reads the current user's SID once before the listen loop, so the first client
    /// identification doesn't pay for the cold start.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void WarmUpIdentification()
    {
        // The result is ignored; only the load cost matters here.
        OpenThreadToken(GetCurrentThread(), TokenQuery, openAsSelf: true, out var token);
        if (token != IntPtr.Zero)
        {
            CloseHandle(token);
        }

        using var current = WindowsIdentity.GetCurrent();
        // Discarded; reading it forces the SID string to be built.
        _ = current.User?.Value;
    }

    public async Task RunAsync(CancellationToken ct)
    {
        if (OperatingSystem.IsWindows())
        {
            WarmUpIdentification();
        }

        NamedPipeServerStream? pipe = null;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                pipe ??= _createPipe();
            }
            catch (IOException e)
            {
                // All pipe instances are in use; retry after 250 ms. Cancellation during this
                // delay ends RunAsync with OperationCanceledException, whereas cancellation during
                // the wait below returns.
                _logger.LogDebug(e, "No free pipe instance");
                await Task.Delay(TimeSpan.FromMilliseconds(250), ct);
                continue;
            }

            try
            {
                await pipe.WaitForConnectionAsync(ct);
            }
            catch (OperationCanceledException)
            {
                // This pipe never reached HandleAsync, so it is disposed here.
                await pipe.DisposeAsync();
                return;
            }

            // The next instance is listening before this one is handed on: off Windows the pipe's name
            // lives only while an instance does, and a request answered at once would close the last one.
            var connected = pipe;
            pipe = null;
            try { pipe = _createPipe(); }
            catch (IOException) { }

            // Unawaited from the loop, but tied to the caller's token: shutting the service down cancels every
            // in-flight connection.
            _ = HandleAsync(connected, ct);
        }
        pipe?.Dispose();
    }

    private async Task HandleAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        await using (pipe)
        {
            try
            {
                // Linked, so both shutdown and the 5 s limit cancel. The budget covers the read
                // and the reply write. The host calls below take ct alone and are not cut short by
                // it.
                using var requestTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                requestTimeout.CancelAfter(RequestTimeout);

                // A client holding the pipe without ever sending a newline would stall this connection; canceling
                // the token aborts the pending read with OperationCanceledException.
                var line = await ReadLineBoundedAsync(pipe, requestTimeout.Token);

                // The caller's security identity (a SID), taken from the pipe - not from the request, where any
                // opener of this pipe could put anything.
                var caller = _identifyCaller(pipe);

                ControlResponse response;
                try
                {
                    // A null line (stream ended or line too long) gives a null request, which is
                    // answered as "Unknown request."
                    var request = line == null ? null : JsonSerializer.Deserialize<ControlRequest>(line, Json);
                    // "start" or "applyGameSettings" without their payload falls through to
                    // "Unknown request."
                    response = request?.Type switch
                    {
                        ControlRequest.StartType when request.Start != null => await _host.StartAsync(request.Start, caller, ct),
                        ControlRequest.StopType => await _host.StopAsync(request.RoomId, caller),
                        ControlRequest.StatusType => new ControlResponse(true, Status: _host.Status()),
                        ControlRequest.ApplyGameSettingsType when request.GameSettings != null =>
                            await _host.ApplyGameSettingsAsync(request.GameSettings, caller),
                        ControlRequest.RestoreGameSettingsType => await _host.RestoreGameSettingsAsync(caller),
                        _ => new ControlResponse(false, "Unknown request."),
                    };
                }
                catch (JsonException)
                {
                    // Only parse errors are caught here. A host exception reaches the outer catch,
                    // which sends its message back.
                    response = new ControlResponse(false, "Malformed request.");
                }

                var reply = JsonSerializer.Serialize(response, Json) + "\n";

                // Bounded as a whole (write and flush): a peer that stops reading would otherwise stall this
                // connection exactly as the request read could.
                await pipe.WriteAsync(Encoding.UTF8.GetBytes(reply), requestTimeout.Token);
                await pipe.FlushAsync(requestTimeout.Token);
            }
            catch (Exception e) when (e is OperationCanceledException || (e is IOException && !pipe.IsConnected))
            {
                // Disconnected or shut down mid-request - not an error worth the log.
                _logger.LogDebug(e, "Control connection ended");
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Control request failed");
                // Uses a fresh timeout, since the request's budget may already be spent.
                await TryReplyAsync(pipe,
                    new ControlResponse(false, "The network service hit an error: " + e.Message));
            }
        }
    }

    /// <summary>
    /// Best-effort error reply for a request that failed mid-dispatch: bounded like the success path, and skipped
    /// outright when the client is already gone.
    /// </summary>
    private static async Task TryReplyAsync(NamedPipeServerStream pipe, ControlResponse response)
    {
        try
        {
            if (!pipe.IsConnected)
            {
                return;
            }

            // Its own 2 s limit, not tied to shutdown, so this reply is always bounded.
            using var replyTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(response, Json) + "\n");
            await pipe.WriteAsync(bytes, replyTimeout.Token);
            await pipe.FlushAsync(replyTimeout.Token);
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException)
        {
            // The connection is gone (or stalled) - nothing left to tell it, and this is the error path already.
        }
    }

    /// <summary>
    /// Reads one LF-terminated request, giving up with <c>null</c> once more than <see cref="MaxRequestChars"/>
    /// bytes arrive without a newline or the stream ends. Cancellation is the only way out of a stalled peer's read.
    /// </summary>
    private static async Task<string?> ReadLineBoundedAsync(Stream stream, CancellationToken ct)
    {
        var buffer = new byte[1024];
        using var collected = new MemoryStream();
        // Checked before each read, so a line can still be accepted at up to 16,384 + 1,023 =
        // 17,407 bytes. Only more than 16,384 bytes without a newline ends the read. The bound
        // counts UTF-8 bytes, not chars.
        while (collected.Length <= MaxRequestChars)
        {
            var n = await stream.ReadAsync(buffer, ct);
            if (n == 0)
            {
                return null;
            }

            // Bytes after the first newline in the same chunk are dropped; a connection carries
            // only one request.
            var newline = Array.IndexOf(buffer, (byte)'\n', 0, n);
            if (newline >= 0)
            {
                collected.Write(buffer, 0, newline);
                // A trailing CR from a CRLF client stays in the string. JSON treats it as
                // whitespace, so it still parses.
                return Encoding.UTF8.GetString(collected.ToArray());
            }

            collected.Write(buffer, 0, n);
        }

        return null;
    }
}
