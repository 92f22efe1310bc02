using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Elsewhere.Core.Daemon;

namespace Elsewhere.Core.AppleId.Sideloader;

/// <summary>
/// Runs the signing helper program and talks to it over stdio, the way the device backend is run.
///
/// Every call is one JSON line <c>{ "id", "cmd", …args }</c>; the helper answers each with
/// <c>{ "id", "ok": true, "result", "email" }</c> or <c>{ "id", "ok": false, "error": { "kind", "message" }, "email" }</c>,
/// where <c>email</c> is the Apple ID it is signed in to after the call. The helper is started on the first call
/// and kept running, because it holds the login between the password and the code. stderr goes to the log.
/// </summary>
public sealed class SideloaderClient : ISideloader, IDisposable
{
    /// <summary>How long Reset, which cannot be awaited, waits for the helper to confirm.</summary>
    private static readonly TimeSpan ResetWait = TimeSpan.FromSeconds(15);

    private readonly string _executable;
    private readonly IReadOnlyList<string> _arguments;
    private readonly Action<string>? _log;

    private readonly ConcurrentDictionary<long, TaskCompletionSource<JsonElement>> _pending = new();
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    private readonly object _startGate = new();

    private Process? _process;
    private JobObject? _job;
    private long _nextId;
    private volatile string? _email;

    /// <param name="executable">The helper program, from the settings file.</param>
    /// <param name="arguments">Its arguments, from the settings file.</param>
    /// <param name="log">Receives the helper's stderr lines.</param>
    public SideloaderClient(string executable, IEnumerable<string>? arguments = null, Action<string>? log = null)
    {
        _executable = executable;
        _arguments = arguments?.ToArray() ?? [];
        _log = log;
    }

    /// <summary>
    /// The kinds that mean there is no saved session to use (none kept, or Apple no longer takes it), so the saved
    /// password signs in instead. Anything else, or no kind at all, is a real failure.
    /// </summary>
    public static bool ResumeFallsBackToPassword(string? kind) => kind is "no_session" or "session_expired";

    public bool Available => File.Exists(_executable);

    public string? SignedInEmail => _email;

    public Task ResumeAsync(string appleId, CancellationToken ct = default)
        => CallAsync("resume", new() { ["apple_id"] = appleId }, ct);

    public async Task<SideloaderLogin> LoginAsync(string appleId, string password, CancellationToken ct = default)
        => ParseLogin(await CallAsync("login", new() { ["apple_id"] = appleId, ["password"] = password }, ct).ConfigureAwait(false));

    public async Task<SideloaderLogin> SubmitCodeAsync(string code, CancellationToken ct = default)
        => ParseLogin(await CallAsync("submit_code", new() { ["code"] = code }, ct).ConfigureAwait(false));

    public Task ResendCodeAsync(CancellationToken ct = default) => CallAsync("resend_code", [], ct);

    public async Task<SideloaderSigned> SignAsync(string appDir, string udid, string deviceName, CancellationToken ct = default)
    {
        var result = await CallAsync("sign", new() { ["app_dir"] = appDir, ["udid"] = udid, ["device_name"] = deviceName }, ct).ConfigureAwait(false);
        // A helper that signs in place may leave out the folder.
        return new SideloaderSigned(GetString(result, "app_dir") ?? appDir, GetString(result, "team_id"));
    }

    /// <summary>
    /// Waits a short while for the helper to confirm. A helper that is not running has no login to drop, and is
    /// started only to erase what it saved.
    /// </summary>
    public void Reset(bool erase)
    {
        _email = null;
        if (!erase && !Running) return;
        try
        {
            Task.Run(() => CallAsync("reset", new() { ["erase"] = erase }, CancellationToken.None)).Wait(ResetWait);
        }
        catch (Exception ex)
        {
            _log?.Invoke("signing helper: reset failed — " + ex.GetBaseException().Message);
        }
    }

    /// <summary>The helper's own account of where it runs, for the environment line of the signing log.</summary>
    public async Task<string> EnvironmentAsync()
        => GetString(await CallAsync("environment", [], CancellationToken.None).ConfigureAwait(false), "detail") ?? "signing helper";

    private bool Running
    {
        get
        {
            try { return _process is { HasExited: false }; }
            catch { return false; }
        }
    }

    private Process Start()
    {
        lock (_startGate)
        {
            if (Running) return _process!;
            if (_process is not null)
            {
                _process.Dispose();
                _job?.Dispose();
                _job = null;
            }
            if (!Available)
                throw new SideloaderException("The signing helper is missing. Expected it at " + _executable + ".", "helper_exited");

            var startInfo = new ProcessStartInfo
            {
                FileName = _executable,
                WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(_executable)) ?? ".",
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardInputEncoding = new UTF8Encoding(false),
                StandardOutputEncoding = new UTF8Encoding(false),
                StandardErrorEncoding = new UTF8Encoding(false),
            };
            foreach (var argument in _arguments) startInfo.ArgumentList.Add(argument);

            var process = Process.Start(startInfo) ?? throw new SideloaderException("The signing helper would not start.", "helper_exited");
            // The helper has the email of a session it picks up; a fresh process has none until told.
            _email = null;
            _job = new JobObject();
            _job.Assign(process);
            _process = process;
            _ = Task.Run(() => PumpStdoutAsync(process));
            _ = Task.Run(() => PumpStderrAsync(process));
            return process;
        }
    }

    private async Task PumpStdoutAsync(Process process)
    {
        try
        {
            while (await process.StandardOutput.ReadLineAsync().ConfigureAwait(false) is { } line)
            {
                JsonElement reply;
                try { using var doc = JsonDocument.Parse(line); reply = doc.RootElement.Clone(); }
                catch (JsonException) { _log?.Invoke("signing helper: [unparsed] " + line); continue; }
                if (reply.ValueKind == JsonValueKind.Object && reply.TryGetProperty("id", out var id) && id.TryGetInt64(out var n)
                    && _pending.TryRemove(n, out var waiter))
                    waiter.TrySetResult(reply);
            }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
        // The pipe closed, which is the process going away: nothing still waiting will get a reply. A process
        // already replaced leaves the waiters of its successor alone.
        if (_process is { } current && current != process) return;
        _email = null;
        foreach (var id in _pending.Keys.ToArray())
            if (_pending.TryRemove(id, out var waiter))
                waiter.TrySetException(new SideloaderException("The signing helper stopped.", "helper_exited"));
    }

    private async Task PumpStderrAsync(Process process)
    {
        try
        {
            while (await process.StandardError.ReadLineAsync().ConfigureAwait(false) is { } line)
                _log?.Invoke("signing helper: " + line);
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
    }

    private async Task<JsonElement> CallAsync(string command, Dictionary<string, object?> args, CancellationToken ct)
    {
        var process = Start();
        var id = Interlocked.Increment(ref _nextId);
        var waiter = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);

        await _writeGate.WaitAsync(ct).ConfigureAwait(false);
        // Registered once the gate is held, so a call cancelled while waiting for it leaves no waiter behind.
        _pending[id] = waiter;
        try
        {
            await process.StandardInput.WriteLineAsync(DaemonWireFormat.Request(id, command, args).AsMemory(), ct).ConfigureAwait(false);
            await process.StandardInput.FlushAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
        {
            _pending.TryRemove(id, out _);
            throw new SideloaderException("Could not reach the signing helper: " + ex.Message, "helper_exited");
        }
        finally
        {
            _writeGate.Release();
        }

        JsonElement reply;
        using (ct.Register(() => { if (_pending.TryRemove(id, out var pending)) pending.TrySetCanceled(ct); }))
            reply = await waiter.Task.ConfigureAwait(false);

        // Every reply carries the helper's signed-in Apple ID as it stands after the call.
        _email = GetString(reply, "email")?.Trim().ToLowerInvariant();
        if (reply.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            return reply.TryGetProperty("result", out var result) ? result : default;

        var error = reply.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.Object ? e : default;
        throw new SideloaderException(GetString(error, "message") ?? "The signing helper reported an error.", GetString(error, "kind"));
    }

    private static SideloaderLogin ParseLogin(JsonElement result)
        => new(result.ValueKind == JsonValueKind.Object && result.TryGetProperty("signed_in", out var s) && s.ValueKind == JsonValueKind.True,
               result.ValueKind == JsonValueKind.Object && result.TryGetProperty("sms", out var sms) && sms.ValueKind == JsonValueKind.True,
               GetString(result, "phone_ending"), GetString(result, "last_error"));

    private static string? GetString(JsonElement parent, string name)
        => parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;

    /// <summary>Closes the helper's input, which ends it, and kills it if it lingers.</summary>
    public void Dispose()
    {
        var process = _process;
        if (process is null) return;
        try
        {
            process.StandardInput.Close();
            if (!process.WaitForExit(2000)) process.Kill(entireProcessTree: true);
        }
        catch { /* the job object reaps it regardless */ }
        process.Dispose();
        _job?.Dispose();
        _job = null;
        _process = null;
    }
}
