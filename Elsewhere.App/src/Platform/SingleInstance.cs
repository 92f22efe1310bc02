namespace Elsewhere.App.Platform;

/// <summary>
/// One app per user session. A second launch signals the running instance to activate.
/// </summary>
public static class SingleInstance
{
    private static readonly object Gate = new();
    private static Mutex? _mutex;
    private static EventWaitHandle? _activate;
    private static EventWaitHandle? _stop;
    private static Thread? _listener;

    /// <summary>
    /// The Local\ prefix scopes both names to the current session, so each signed-in user gets
    /// their own instance.
    /// </summary>
    private static string MutexName(string name) => @"Local\" + name;
    private static string ActivationEventName(string name) => @"Local\" + name + ".Activate";

    /// <summary>
    /// Returns true while this process owns the mutex. Release() gives it up and disposes it so the
    /// kernel object goes away cleanly.
    /// </summary>
    public static bool TryAcquire(string name)
    {
        lock (Gate)
        {
            // A repeat call keeps the ownership already held and creates no second handle.
            if (_mutex != null) return true; // already acquired by this process

            // initiallyOwned only applies when createdNew is true. Otherwise this handle owns
            // nothing and is disposed.
            var m = new Mutex(initiallyOwned: true, MutexName(name), out bool createdNew);
            if (!createdNew)
            {
                m.Dispose();
                return false;
            }

            // Holding the mutex in a static field keeps the name claimed until Release.
            _mutex = m;
            return true;
        }
    }

    /// <summary>
    /// Sets the activation event of the running instance, if there is one.
    /// </summary>
    public static void SignalExisting(string name)
    {
        try
        {
            EventWaitHandle e;
            // When no instance is listening, TryOpenExisting returns false and the method returns
            // without signalling.
            if (!EventWaitHandle.TryOpenExisting(ActivationEventName(name), out e)) return;
            using (e) { e.Set(); }
        }
        catch (WaitHandleCannotBeOpenedException) { }
        catch (UnauthorizedAccessException) { }
        catch (IOException) { }
    }

    /// <summary>
    /// Listens on a background thread for secondary-launch activations and invokes onActivate on the
    /// WPF Dispatcher thread. Safe to call even if nobody else ever opens the shared event.
    /// </summary>
    public static void ListenForActivation(string name, Action onActivate)
    {
        EventWaitHandle activate;
        EventWaitHandle stop;
        lock (Gate)
        {
            if (_listener != null) return;
            // An AutoReset event wakes one wait per Set. Launches that arrive before the listener
            // wakes collapse into one activation.
            _activate = new EventWaitHandle(false, EventResetMode.AutoReset, ActivationEventName(name), out _);
            // The stop event is unnamed, so other processes can't signal it. ManualReset keeps it
            // set once Release fires it.
            _stop = new EventWaitHandle(false, EventResetMode.ManualReset);
            activate = _activate;
            stop = _stop;
            // Field assignment stays inside the lock so a second ListenForActivation call or a
            // concurrent Release() cannot see half-initialised handles.
            _listener = new Thread(() => Wait(activate, stop, onActivate))
            {
                IsBackground = true,
                Name = "Elsewhere single-instance listener",
            };
            _listener.Start();
        }
    }

    private static void Wait(EventWaitHandle activate, EventWaitHandle stop, Action onActivate)
    {
        // Order matters: index 0 is activate, so any other index means stop.
        var handles = new WaitHandle[] { activate, stop };
        while (true)
        {
            int signaled;
            try { signaled = WaitHandle.WaitAny(handles); }
            catch (ObjectDisposedException) { return; }   // Release() tore the handles down
            catch (AbandonedMutexException) { return; }

            if (signaled != 0) return; // stop event fired -> Release() is tearing down
            Dispatch(onActivate);
        }
    }

    private static void Dispatch(Action onActivate)
    {
        var app = System.Windows.Application.Current;
        if (app is null)
        {
            // No WPF app yet (headless / pre-init): run inline rather than drop the activation.
            try { onActivate(); } catch { }
            return;
        }
        // InvokeAsync queues onto the UI thread without blocking the listener. Exceptions from the
        // callback are swallowed so listening continues.
        try { app.Dispatcher.InvokeAsync(() => { try { onActivate(); } catch { } }); }
        catch (TaskCanceledException) { }   // dispatcher shut down mid-signal — nothing to activate
        catch (InvalidOperationException) { } // dispatcher gone
    }

    /// <summary>Stops the listener and releases the named mutex on normal app exit.</summary>
    public static void Release()
    {
        lock (Gate)
        {
            // Stop is set before the join so the listener leaves WaitAny. If it is still waiting
            // after 250 ms, disposing the handles ends it through ObjectDisposedException.
            try { _stop?.Set(); } catch { }
            var listener = _listener;
            // Clearing the field lets a later ListenForActivation start a new listener.
            _listener = null;
            if (listener is not null && listener.IsAlive)
            {
                try { listener.Join(TimeSpan.FromMilliseconds(250)); } catch { }
            }

            try { _activate?.Dispose(); } catch { }
            _activate = null;
            try { _stop?.Dispose(); } catch { }
            _stop = null;

            if (_mutex != null)
            {
                // ReleaseMutex throws ApplicationException when the calling thread doesn't own the
                // mutex. Catching it lets Dispose still run.
                try { _mutex.ReleaseMutex(); }
                catch (ApplicationException) { /* not ours anymore */ }
                catch (ObjectDisposedException) { }

                try { _mutex.Dispose(); }
                catch { }

                _mutex = null;
            }
        }
    }
}
