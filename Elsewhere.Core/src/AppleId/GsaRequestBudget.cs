using System.Diagnostics.CodeAnalysis;

namespace Elsewhere.Core.AppleId;

/// <summary>
/// Apple's GSA service stops answering anything, valid or not, after six requests
/// in two minutes, and returns no HTTP status while it does so.
///
/// One budget is shared by everything that speaks to that host, because the
/// cooldown belongs to the account and the address rather than to the caller.
///
/// This must hold back BEFORE the request: spent requests are what counts, and the
/// lockout arrives with a body identical to a wrong pass phrase, so nothing can
/// tell afterwards whether the next one would have succeeded.
/// </summary>
public sealed class GsaRequestBudget
{
    /// <summary>Within Apple's observed window of six.</summary>
    public const int MaxRequests = 6;

    /// <summary>
    /// The window is measured from each recorded request, so the oldest entry frees its slot
    /// exactly two minutes after it was sent.
    /// </summary>
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Every caller that reaches the GSA host should use this one instance, since the cooldown is
    /// per account and address.
    /// </summary>
    public static GsaRequestBudget Shared { get; } = new();

    /// <summary>
    /// Raised before waiting for room in the window, so that a wait can be
    /// told apart from a hang.
    /// </summary>
    public event Action<TimeSpan>? Waiting;

    private readonly Func<DateTimeOffset> _now;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    private readonly System.Collections.Generic.Queue<DateTimeOffset> _sent = new();
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// The clock and delay are replaceable so a test can drive the window without real waiting.
    /// </summary>
    public GsaRequestBudget(Func<DateTimeOffset>? now = null, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _delay = delay ?? Task.Delay;
    }

    /// <summary>Requests counted inside the current window.</summary>
    public int Used
    {
        get { lock (_sent) { Expire(_now()); return _sent.Count; } }
    }

    /// <summary>
    /// Waits — possibly for a whole window — until <paramref name="count"/>
    /// requests fit, then records them. More than <see cref="MaxRequests"/> at
    /// once could never fit and is rejected.
    /// </summary>
    public async Task AcquireAsync(int count = 1, CancellationToken ct = default)
    {
        if (count < 1 || count > MaxRequests)
            throw new ArgumentOutOfRangeException(nameof(count));

        // Only one acquirer computes a wait at a time, so two waiters can't both see the same free
        // slot and overshoot six.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            while (true)
            {
                TimeSpan wait;
                lock (_sent)
                {
                    var now = _now();
                    Expire(now);

                    // A batch is recorded with a single timestamp, so all of its slots reopen
                    // together.
                    if (_sent.Count + count <= MaxRequests)
                    {
                        for (var i = 0; i < count; i++) _sent.Enqueue(now);
                        return;
                    }

                    // Example: five recorded and two wanted gives needed = 1, so room opens when
                    // the oldest entry is two minutes old.
                    var needed = _sent.Count + count - MaxRequests;
                    var opensAt = _sent.ElementAt(needed - 1) + Window;
                    wait = opensAt - now;
                }

                if (wait > TimeSpan.Zero) Waiting?.Invoke(wait);
                // A non-positive wait still delays a millisecond, so a clock that hasn't moved
                // can't spin the loop.
                await _delay(wait > TimeSpan.Zero ? wait : TimeSpan.FromMilliseconds(1), ct).ConfigureAwait(false);
            }
        }
        finally { _gate.Release(); }
    }

    private void Expire(DateTimeOffset now)
    {
        // An entry exactly one window old has expired, matching the strict "<=" fit test above.
        while (_sent.Count > 0 && now - _sent.Peek() >= Window)
            _sent.Dequeue();
    }
}
