using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Elsewhere.Core.Models;

namespace Elsewhere.Core.Daemon;

/// <summary>
/// Runs the Python device backend and talks to it over stdio.
///
/// Every call is a one-line request with an id, and the reply arrives on stdout on its own schedule, so
/// requests are matched to replies by id rather than by position. stderr is drained continuously so the
/// pipe can never stall the backend, and the last lines are kept in hand because they carry the real reason
/// when something goes wrong. The process is tied to the host by a job object, so it cannot outlive the host.
/// </summary>
public sealed class PythonDaemonController : IDaemonController, IAsyncDisposable
{
    private const int StderrTailLines = 20;
    private static readonly TimeSpan ShutdownGrace = TimeSpan.FromSeconds(2);

    private readonly string _executable;
    private readonly IReadOnlyList<string> _arguments;
    private readonly string? _workingDirectory;
    private readonly IReadOnlyDictionary<string, string?> _environment;

    private readonly ConcurrentDictionary<long, TaskCompletionSource<DaemonMessage.Response>> _pending = new();
    private readonly ConcurrentQueue<string> _stderrTail = new();
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    private readonly CancellationTokenSource _lifetime = new();

    private Process? _process;
    private JobObject? _job;
    private Task? _stdoutTask;
    private Task? _stderrTask;
    private long _nextId;
    private int _disposed;
    private volatile bool _stopping;

    /// <summary>Raised for events the backend reports on its own — log lines, exits.</summary>
    public event Action<DaemonEvent>? Event;

    public bool IsRunning
    {
        get
        {
            var process = _process;
            // HasExited throws if the process object is disposed or no longer usable. That case
            // counts as not running.
            try { return process is not null && !process.HasExited; }
            catch { return false; }
        }
    }

    public string StderrTail => string.Join(Environment.NewLine, _stderrTail);

    public PythonDaemonController(
        string executable,
        IEnumerable<string>? arguments = null,
        string? workingDirectory = null,
        IReadOnlyDictionary<string, string?>? environment = null)
    {
        _executable = executable ?? throw new ArgumentNullException(nameof(executable));
        // Copied at construction, so later changes to the caller's sequence have no effect.
        _arguments = arguments?.ToArray() ?? Array.Empty<string>();
        _workingDirectory = workingDirectory;
        _environment = environment ?? new Dictionary<string, string?>();
    }

    // MARK: - Lifecycle

    /// <summary>
    /// Starts the backend if it is not already running. Calling it again while it runs is a no-op, so every
    /// caller can ask for it first without bookkeeping.
    /// </summary>
    public Task StartAsync(CancellationToken ct = default)
    {
        // Once shutdown has begun the controller is finished and cannot be restarted.
        if (_stopping)
            throw new DeviceException(DeviceErrorCode.BackendExited, "The device backend has been shut down.");

        var existing = _process;
        if (existing is not null)
        {
            bool exited;
            try { exited = existing.HasExited; }
            catch { exited = true; }

            if (!exited) return Task.CompletedTask;

            // Unsubscribe before disposing so the old process cannot raise an exit event during
            // the swap.
            existing.Exited -= OnProcessExited;
            try { existing.Dispose(); } catch { }
            _job?.Dispose();
            _job = null;
            _process = null;
        }

        if (!File.Exists(_executable))
            throw new DeviceException(
                DeviceErrorCode.BackendExited,
                $"The device backend is missing. Expected it at {_executable}.");

        var startInfo = new ProcessStartInfo
        {
            FileName = _executable,
            WorkingDirectory = _workingDirectory ?? Path.GetDirectoryName(_executable) ?? ".",
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = new UTF8Encoding(false),
            StandardErrorEncoding = new UTF8Encoding(false)
        };

        foreach (var argument in _arguments)
            startInfo.ArgumentList.Add(argument);

        // Forced so stderr output does not come out in whatever code page the host happens to have.
        startInfo.Environment["PYTHONIOENCODING"] = "utf-8";
        // Python would otherwise buffer stdout when it is a pipe. Replies would then sit unsent
        // and callers would wait indefinitely.
        startInfo.Environment["PYTHONUNBUFFERED"] = "1";
        startInfo.Environment["PYTHONUTF8"] = "1";

        // Caller entries are applied after the defaults above, so they can override them.
        foreach (var (key, value) in _environment)
            startInfo.Environment[key] = value;

        var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        process.Exited += OnProcessExited;

        if (!process.Start())
            throw new DeviceException(DeviceErrorCode.BackendExited, "The device backend would not start.");

        // The job needs a live process handle, so it can only be assigned after Start.
        _job = new JobObject();
        _job.Assign(process);
        _process = process;
        _stdoutTask = Task.Run(() => PumpStdoutAsync(process, _lifetime.Token));
        _stderrTask = Task.Run(() => PumpStderrAsync(process, _lifetime.Token));

        return Task.CompletedTask;
    }

    private async Task PumpStdoutAsync(Process process, CancellationToken ct)
    {
        var reader = process.StandardOutput;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
                if (line is null) break; // the pipe closed, which is the process going away

                Dispatch(DaemonWireFormat.Parse(line));
            }
        }
        catch (OperationCanceledException) { }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
    }

    private async Task PumpStderrAsync(Process process, CancellationToken ct)
    {
        var reader = process.StandardError;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
                if (line is null) break;

                _stderrTail.Enqueue(line);
                // Keeps at most 20 lines. The queue is concurrent because StderrTail can be read
                // from any thread while this pump appends.
                while (_stderrTail.Count > StderrTailLines)
                    _stderrTail.TryDequeue(out _);

                Event?.Invoke(new DaemonEvent.Log(line));
            }
        }
        catch (OperationCanceledException) { }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
    }

    private void Dispatch(DaemonMessage message)
    {
        switch (message)
        {
            case DaemonMessage.Response response:
                // A response with no id, or whose waiter was already cancelled or failed, is
                // dropped without notice.
                if (response.Id is { } id && _pending.TryRemove(id, out var waiter))
                    waiter.TrySetResult(response);
                break;

            case DaemonMessage.Event e:
                Event?.Invoke(e.Value);
                break;

            case DaemonMessage.Unrecognised u:
                Event?.Invoke(new DaemonEvent.Log($"[unparsed] {u.Reason}: {u.Line}"));
                break;
        }
    }

    private void OnProcessExited(object? sender, EventArgs e)
    {
        // Exits from an earlier process are ignored, so a stale exit cannot fail requests that
        // belong to its replacement.
        if (sender is Process exited && exited != _process) return;

        int? code;
        // ExitCode can throw if the process object is already disposed. The code is then reported
        // as null.
        try { code = _process?.ExitCode; }
        catch { code = null; }

        // Anything still waiting on a reply will never get one — fail it here rather than letting it sit
        // until its own timeout.
        foreach (var id in _pending.Keys.ToArray())
        {
            if (_pending.TryRemove(id, out var waiter))
                waiter.TrySetException(new DeviceException(
                    DeviceErrorCode.BackendExited, "The device backend stopped.", StderrTail));
        }

        // An exit we asked for is not news, so it is not reported; anything else is.
        if (!_stopping)
            Event?.Invoke(new DaemonEvent.BackendExited(code, StderrTail));
    }

    // MARK: - Calls

    private async Task<DaemonMessage.Response> SendAsync(
        string command, IReadOnlyDictionary<string, object?>? args, CancellationToken ct)
    {
        var process = _process;
        if (process is null || process.HasExited)
            throw new DeviceException(
                DeviceErrorCode.BackendExited, "The device backend is not running.", StderrTail);

        var id = Interlocked.Increment(ref _nextId);
        // Continuations run off the stdout pump's thread. Otherwise a caller's code after the
        // await would run inside Dispatch and hold up reading every later reply.
        var waiter = new TaskCompletionSource<DaemonMessage.Response>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        var line = DaemonWireFormat.Request(id, command, args);

        // One writer at a time, so lines from concurrent calls cannot interleave on stdin.
        await _writeGate.WaitAsync(ct).ConfigureAwait(false);
        // The waiter is registered once the gate is held (a call cancelled while waiting for it
        // leaves nothing behind) and before the request is written, so a reply that comes back at
        // once still finds it.
        _pending[id] = waiter;
        try
        {
            await process.StandardInput.WriteLineAsync(line.AsMemory(), ct).ConfigureAwait(false);
            await process.StandardInput.FlushAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The waiter is removed here because no reply can come for a request that never went
            // out.
            _pending.TryRemove(id, out _);
            // A write the caller cancelled is a cancellation, not a lost backend.
            if (ex is OperationCanceledException) throw;
            throw new DeviceException(
                DeviceErrorCode.BackendExited,
                $"Could not reach the device backend: {ex.Message}", StderrTail);
        }
        finally
        {
            _writeGate.Release();
        }

        // Cancellation is hooked up only after the write succeeds. A reply, a cancel and a backend
        // exit all race through TryRemove, so only one of them completes the waiter.
        using var registration = ct.Register(() =>
        {
            if (_pending.TryRemove(id, out var pending)) pending.TrySetCanceled(ct);
        });

        return await waiter.Task.ConfigureAwait(false);
    }

    private async Task<JsonElement> CallAsync(
        string command, IReadOnlyDictionary<string, object?>? args, CancellationToken ct)
    {
        var response = await SendAsync(command, args, ct).ConfigureAwait(false);

        if (response.Ok) return response.Result;

        throw new DeviceException(
            response.ErrorCode,
            response.ErrorMessage ?? "The device backend reported an error.",
            StderrTail);
    }

    public async Task<DeviceInfo> StatusAsync(CancellationToken ct = default)
        => DaemonWireFormat.ParseStatus(await CallAsync("status", null, ct).ConfigureAwait(false));

    public Task RevealDeveloperModeAsync(CancellationToken ct = default)
        => CallAsync("reveal_developer_mode", null, ct);

    public Task PairAsync(CancellationToken ct = default)
        => CallAsync("pair", null, ct);

    public async Task<InstalledApp> AppInfoAsync(string baseBundleId, CancellationToken ct = default)
        => DaemonWireFormat.ParseAppInfo(await CallAsync("app_info",
            new Dictionary<string, object?> { ["bundle_id"] = baseBundleId }, ct).ConfigureAwait(false));

    // MARK: - Shutdown

    /// <summary>
    /// Asks the backend to stop and waits for it. Failing to stop is not thrown: a timed-out shutdown is
    /// still followed through by closing its input and, if it has not exited within the grace period,
    /// killing its process tree.
    /// </summary>
    public async Task ShutdownAsync(CancellationToken ct = default)
    {
        // Set before anything else, so the exit this causes is not reported as an unexpected one.
        _stopping = true;

        var process = _process;
        if (process is null) return;

        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(ShutdownGrace);

            // The request gets its own 2-second limit. Together with the wait below, shutdown can
            // take about 4 seconds before the kill.
            try { await CallAsync("shutdown", null, timeout.Token).ConfigureAwait(false); }
            catch { /* an unresponsive backend is dealt with below */ }

            // Closing stdin gives the backend end-of-input as a second signal to stop.
            try { process.StandardInput.Close(); } catch { }

            if (!process.WaitForExit((int)ShutdownGrace.TotalMilliseconds))
            {
                try { process.Kill(entireProcessTree: true); } catch { }
            }
        }
        finally
        {
            // Stops both pumps whether or not the process went away cleanly.
            _lifetime.Cancel();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call proceeds, so shutdown and disposal run at most once.
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;

        try { await ShutdownAsync().ConfigureAwait(false); } catch { }
        // Repeated because ShutdownAsync returns before its own cancel when no process was ever
        // started.
        _lifetime.Cancel();

        foreach (var task in new[] { _stdoutTask, _stderrTask })
        {
            if (task is null) continue;
            // Each pump gets at most one second to finish, so disposal cannot hang on a stuck
            // read.
            try { await task.WaitAsync(TimeSpan.FromSeconds(1)).ConfigureAwait(false); }
            catch { /* the job object reaps the process regardless */ }
        }

        if (_process is not null)
        {
            _process.Exited -= OnProcessExited;
            try { _process.Dispose(); } catch { }
            _process = null;
        }

        _job?.Dispose();
        _job = null;

        _lifetime.Dispose();
        _writeGate.Dispose();
    }
}
