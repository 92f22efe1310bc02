namespace Elsewhere.Core.AppleId.Signing;

/// <summary>One check of a signed app, and whether it passed.</summary>
public sealed record SignatureCheck(string What, bool Passed);

/// <summary>Every check of a signed app.</summary>
public sealed record SignatureReport(IReadOnlyList<SignatureCheck> Checks)
{
    public bool Passed => Checks.All(c => c.Passed);

    public IReadOnlyList<SignatureCheck> Failures => Checks.Where(c => !c.Passed).ToList();
}
