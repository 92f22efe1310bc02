using Elsewhere.Core.Install;
using Elsewhere.Core.Models;
using Elsewhere.Core.Setup;

namespace Elsewhere.Tests.Setup;

public class SetupRulesTests
{
    private static readonly SetupFacts Nothing = new(ConnectionState.NoPhone, DeveloperModeState.WaitingForPhone, false, false);

    [Fact]
    public void Connection_asks_for_trust_before_judging_the_version()
    {
        var phone = new DeviceInfo { Udid = "u", Paired = true, ProductVersion = "17.5" };
        Assert.Equal(ConnectionState.Starting, SetupRules.Connection(false, phone));
        Assert.Equal(ConnectionState.NoPhone, SetupRules.Connection(true, null));
        Assert.Equal(ConnectionState.NeedsTrust, SetupRules.Connection(true, phone with { Paired = false, ProductVersion = "16.0" }));
        Assert.Equal(ConnectionState.NeedsUpdate, SetupRules.Connection(true, phone with { ProductVersion = "16.7" }));
        Assert.Equal(ConnectionState.Ready, SetupRules.Connection(true, phone));
    }

    [Theory]
    [InlineData("17.4", true)]
    [InlineData("17.10", true)]
    [InlineData("18.0", true)]
    [InlineData("17", false)]
    [InlineData("17.3.1", false)]
    [InlineData("16.7", false)]
    [InlineData("17.4b", false)]
    [InlineData("", true)]
    [InlineData("beta", true)]
    public void IsAtLeast174_reads_major_and_minor(string version, bool expected)
        => Assert.Equal(expected, SetupRules.IsAtLeast174(version));

    [Fact]
    public void CanJump_forward_only_over_completed_steps()
    {
        var connected = Nothing with { Connection = ConnectionState.Ready };
        Assert.True(SetupRules.CanJump(SetupStep.Install, SetupStep.Connect, Nothing));
        Assert.True(SetupRules.CanJump(SetupStep.Welcome, SetupStep.Account, Nothing));
        Assert.False(SetupRules.CanJump(SetupStep.Welcome, SetupStep.DeveloperMode, Nothing));
        Assert.True(SetupRules.CanJump(SetupStep.Welcome, SetupStep.DeveloperMode, connected));
        // The current step itself must be done, not only the ones between.
        Assert.False(SetupRules.CanJump(SetupStep.Connect, SetupStep.AppleId, connected));
        var all = new SetupFacts(ConnectionState.Ready, DeveloperModeState.On, true, true);
        Assert.True(SetupRules.CanJump(SetupStep.Welcome, SetupStep.Finish, all));
    }

    [Theory]
    [InlineData(DeveloperModeState.On, true)]
    [InlineData(DeveloperModeState.Unknown, true)]
    [InlineData(DeveloperModeState.Off, false)]
    [InlineData(DeveloperModeState.Restarting, false)]
    public void CanContinue_from_developer_mode_only_when_not_known_off(DeveloperModeState state, bool expected)
        => Assert.Equal(expected, SetupRules.CanContinue(SetupStep.DeveloperMode, Nothing with { DeveloperMode = state }));

    [Fact]
    public void CanContinue_rechecks_the_step_itself()
    {
        Assert.True(SetupRules.CanContinue(SetupStep.Welcome, Nothing));
        Assert.False(SetupRules.CanContinue(SetupStep.AppleId, Nothing));
        Assert.True(SetupRules.CanContinue(SetupStep.AppleId, Nothing with { SignedIn = true }));
        Assert.False(SetupRules.CanContinue(SetupStep.Install, Nothing with { SignedIn = true }));
    }

    [Theory]
    [InlineData(InstallStep.Signing, InstallStage.Sign)]
    [InlineData(InstallStep.InstallingApp, InstallStage.Install)]
    [InlineData(InstallStep.Pairing, InstallStage.Pair)]
    [InlineData(InstallStep.Verifying, InstallStage.Pair)]
    [InlineData(InstallStep.Injecting, InstallStage.Pair)]
    [InlineData(InstallStep.InjectingLockdown, InstallStage.Cellular)]
    [InlineData(InstallStep.Done, null)]
    public void StageFor_maps_install_steps_to_the_checklist(InstallStep step, InstallStage? stage)
        => Assert.Equal(stage, SetupRules.StageFor(step));

    [Fact]
    public void PausedNote_adds_the_advice_to_a_failure_once()
    {
        Assert.Equal(new SetupNote(SetupRules.RetryPause, false), SetupRules.PausedNote(null));
        Assert.Equal(new SetupNote(SetupRules.RetryPause, false), SetupRules.PausedNote(new SetupNote("Working…", false)));
        var once = SetupRules.PausedNote(new SetupNote("Apple said no.", true));
        Assert.Equal(new SetupNote("Apple said no. " + SetupRules.RetryPause, true), once);
        Assert.Same(once, SetupRules.PausedNote(once));
    }
}
