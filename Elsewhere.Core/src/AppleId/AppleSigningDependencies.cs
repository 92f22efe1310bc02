/*
 * Groups an HTTP client, stores, a resigner, a clock, paths and callbacks into one positional
 * record that can be passed as a single value.
 */
using Elsewhere.Core.AppleId.Anisette;
using Elsewhere.Core.AppleId.Secrets;
using Elsewhere.Core.AppleId.Signing;
using Elsewhere.Core.AppleId.Sideloader;

namespace Elsewhere.Core.AppleId;

/// <summary>
/// The last seven parameters are optional: six default to null and RequireAppleChain defaults to
/// true. Callers can omit them, and a with-expression can copy the record with changed values.
/// </summary>
public sealed record AppleSigningDependencies(
    HttpClient Http,
    IAnisetteProvider Anisette,
    ISecretStore Secrets,
    AppleAccountStore Accounts,
    string SigningDir,
    string BundledIpa,
    AppResigner Resigner,
    Func<string, string, string, CancellationToken, Task> InstallSignedApp,
    Func<DateTimeOffset> Clock,
    string MachineName,
    GsaRequestBudget? Budget = null,
    PortalOptions? PortalOptions = null,
    bool RequireAppleChain = true,
    Action<string, Exception>? Log = null,
    Action<string>? SigningLog = null,
    Func<Task<string>>? EnvironmentDetail = null,
    ISideloader? Sideloader = null);
