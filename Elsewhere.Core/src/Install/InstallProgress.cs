namespace Elsewhere.Core.Install;

/// <summary>One progress / log event of an install, with the step it belongs to.</summary>
public sealed record InstallProgress(InstallStep Step, string Message);

/// <summary>
/// An install that could not complete. Carries the failing <see cref="Step"/> plus a localised,
/// user-readable line ready to surface as a dialog or log row — so no view has to pattern-match on
/// step to decide how to explain a failure.
/// </summary>
public sealed class InstallFailure : Exception
{
    /// <summary>
    /// Recovery is optional; passing null means Text falls back to the bare message with no
    /// trailing space.
    /// </summary>
    public InstallFailure(InstallStep step, string message, string? recovery = null)
        : base(message)
    {
        Step = step;
        Recovery = recovery;
    }

    /// <summary>
    /// Views read this step to attribute the failure, while Text already carries the user-facing
    /// explanation.
    /// </summary>
    public InstallStep Step { get; }

    /// <summary>A localised suggested recovery action, or null when there is nothing useful to add.</summary>
    public string? Recovery { get; }

    /// <summary>The message and recovery combined, for a single-line log row or alert detail.</summary>
    public string Text => Recovery is null ? Message : Message + " " + Recovery;
}
