using System.Net;
using System.Net.Sockets;
using Elsewhere.Core.AppleId;
using Elsewhere.Core.AppleId.Anisette;
using Elsewhere.Core.AppleId.Secrets;
using Elsewhere.Core.Install;

namespace Elsewhere.Tests.AppleId;

/// <summary>The Apple ID step through AppleSigningService, against the Apple stand-in.</summary>
public sealed class SignInTests : IDisposable
{
    /// <summary>
    /// Each test gets a fresh _apple, which Dispose releases.
    /// </summary>
    private readonly AppleStandIn _apple = new();

    public void Dispose() => _apple.Dispose();

    private AppleSigningService Service(IAnisetteProvider? anisette = null) => new(_apple.Dependencies(anisette));

    [Fact]
    public async Task Sign_in_with_no_code_reaches_signed_in_with_the_team_saved()
    {
        var service = Service();
        // The Apple ID is given in mixed case, and the sign-in must still reach SignedIn.
        await service.SignInAsync("Ann@Example.com", "correct horse");

        var s = service.Snapshot;
        Assert.Equal(AppleAccountPhase.SignedIn, s.Phase);
        Assert.Null(s.Error);
        Assert.Equal("Ann Example", s.TeamName);
        Assert.Equal("ANNTEAM001", _apple.Dependencies().Accounts.Load()!.TeamId);
    }

    [Fact]
    public async Task Device_code_wrong_one_stays_on_the_code_right_one_is_accepted_and_trusts_this_machine_until_sign_out()
    {
        var service = Service();
        var accepted = 0;
        service.CodeAccepted += () => accepted++;
        await service.SignInAsync("dev@example.com", "device pass");
        Assert.Equal(AppleAccountPhase.TwoFactor, service.Snapshot.Phase);
        Assert.Equal(TwoFactorMethod.TrustedDevice, service.Snapshot.TwoFactorMethod);

        var code = _apple.Code("dev@example.com");
        // This picks a code that surely differs from the real one: 111111 when the real code is
        // 000000.
        await service.SubmitCodeAsync(code == "000000" ? "111111" : "000000");
        Assert.Equal(AppleAccountPhase.TwoFactor, service.Snapshot.Phase);
        Assert.Equal(new TwoFactorException(TwoFactorFailure.BadCode, 0).UserFacingMessage, service.Snapshot.Error);
        Assert.Equal(0, accepted);

        // The right code with a space in the middle, e.g. 123456 sent as "123 456", must still be
        // accepted.
        await service.SubmitCodeAsync(code[..3] + " " + code[3..]);
        Assert.Equal(AppleAccountPhase.SignedIn, service.Snapshot.Phase);
        Assert.Equal(1, accepted);

        // Trusted: a new sign-in from this machine needs no code.
        var again = Service();
        await again.SignInAsync("dev@example.com", "device pass");
        Assert.Equal(AppleAccountPhase.SignedIn, again.Snapshot.Phase);

        // Sign-out forgets the machine's identity, so Apple sees a new machine.
        again.SignOut();
        await again.SignInAsync("dev@example.com", "device pass");
        Assert.Equal(AppleAccountPhase.TwoFactor, again.Snapshot.Phase);
    }

    [Fact]
    public async Task SMS_numbers_are_offered_and_a_code_sent_to_another_number_is_accepted()
    {
        var service = Service();
        var accepted = false;
        service.CodeAccepted += () => accepted = true;
        await service.SignInAsync("sms@example.com", "text pass");
        var s = service.Snapshot;
        Assert.Equal(AppleAccountPhase.TwoFactor, s.Phase);
        // The numbers must be offered in order, ending 42 then 77.
        Assert.Equal(["42", "77"], s.PhoneNumbers.Select(n => n.LastTwoDigits));

        var first = _apple.Code("sms@example.com");
        // Sending to number 2 must name the number ending 77 in the message.
        await service.SendSmsAsync(2);
        Assert.Contains("ending 77", service.Snapshot.Message);
        var second = _apple.Code("sms@example.com");
        // The two codes can match by chance. In that case the wrong-code step is skipped.
        if (first != second)
        {
            // The first number's code is no good for the second number.
            await service.SubmitCodeAsync(first);
            Assert.Equal(AppleAccountPhase.TwoFactor, service.Snapshot.Phase);
        }
        await service.SubmitCodeAsync(second);
        Assert.Equal(AppleAccountPhase.SignedIn, service.Snapshot.Phase);
        Assert.True(accepted);
    }

    [Fact]
    public async Task Several_teams_ask_for_a_choice()
    {
        var service = Service();
        await service.SignInAsync("teams@example.com", "many teams");
        Assert.Equal(AppleAccountPhase.ChoosingTeam, service.Snapshot.Phase);
        // Sorted, so the check does not depend on the order the teams come back in.
        Assert.Equal(["TEAMFREE01", "TEAMPAID01"], service.Snapshot.TeamChoices.Select(t => t.Id).Order());

        await service.ChooseTeamAsync("TEAMPAID01");
        Assert.Equal(AppleAccountPhase.SignedIn, service.Snapshot.Phase);
        Assert.Equal("Tess Studio Ltd", service.Snapshot.TeamName);
        Assert.False(service.Snapshot.TeamIsFree);
    }

    [Fact]
    public async Task Wrong_password_gives_the_bad_credentials_message_and_keeps_no_password_but_the_one_that_worked()
    {
        var service = Service();
        await service.SignInAsync("ann@example.com", "wrong horse");

        var s = service.Snapshot;
        Assert.Equal(AppleAccountPhase.SignedOut, s.Phase);
        // StartsWith because the message may go on after the bracket.
        Assert.StartsWith("That Apple ID or password wasn't accepted. (Apple error -22406 at the complete step)", s.Error);
        // A refused password leaves nothing in secret storage.
        Assert.Empty(_apple.Secrets.Items);

        // An account already set up keeps the password Apple accepted.
        await service.SignInAsync("ann@example.com", "correct horse");
        // A later wrong password must neither sign out nor replace the stored password.
        await service.SignInAsync("ann@example.com", "wrong horse");
        Assert.Equal(AppleAccountPhase.SignedIn, service.Snapshot.Phase);
        Assert.Equal("correct horse", new AppleIdPasswordStore(_apple.Secrets).Read("ann@example.com").password);
    }

    [Theory]
    [InlineData("ann.example.com", "correct horse", "Enter the full Apple ID, including the @.")]
    [InlineData("ann@example.com", "", "Enter your Apple ID password.")]
    public async Task Incomplete_entries_are_refused_before_Apple(string appleId, string password, string error)
    {
        var service = Service();
        await service.SignInAsync(appleId, password);
        Assert.Equal(AppleAccountPhase.SignedOut, service.Snapshot.Phase);
        Assert.Equal(error, service.Snapshot.Error);
        Assert.Empty(_apple.Secrets.Items);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task A_source_Apple_refuses_or_that_cannot_be_reached_gives_way_to_the_next(bool reachable)
    {
        using var other = new AppleStandIn();
        // Whether the first source is another server or a closed port, the router must end on the
        // second source.
        var first = reachable ? new Uri(other.BaseUri, "/anisette") : new Uri($"http://127.0.0.1:{ClosedPort()}/anisette");
        var router = new AnisetteRouter([first, new Uri(_apple.BaseUri, "/anisette")], _apple.Http, Path.Combine(_apple.Dir, "machine"));
        var service = Service(router);

        await service.SignInAsync("ann@example.com", "correct horse");
        Assert.Equal(AppleAccountPhase.SignedIn, service.Snapshot.Phase);
        Assert.Equal(new Uri(_apple.BaseUri, "/anisette"), router.Source);
    }

    [Fact]
    public async Task No_reachable_source_says_so()
    {
        var router = new AnisetteRouter([new Uri($"http://127.0.0.1:{ClosedPort()}/anisette")], _apple.Http, Path.Combine(_apple.Dir, "machine"));
        var service = Service(router);
        await service.SignInAsync("ann@example.com", "correct horse");
        Assert.Equal(AppleAccountPhase.SignedOut, service.Snapshot.Phase);
        // The exception is built only to get the expected message text.
        Assert.Equal(new AnisetteUnavailableException(null).UserFacingMessage, service.Snapshot.Error);
    }

    [Fact]
    public async Task A_wrong_server_proof_stops_the_sign_in()
    {
        // WrongProof sits in front of the redirect, so the altered M2 reaches the client.
        using var http = new HttpClient(new WrongProof { InnerHandler = new AppleHostRedirect(_apple.BaseUri) });
        var service = new AppleSigningService(_apple.Dependencies(http: http));
        await service.SignInAsync("ann@example.com", "correct horse");
        Assert.Equal(AppleAccountPhase.SignedOut, service.Snapshot.Phase);
        Assert.Equal(GsaProtocolException.ServerProofMismatch().Message, service.Snapshot.Error);
        // A failed proof must leave nothing saved.
        Assert.Empty(_apple.Secrets.Items);
    }

    /// <summary>Changes one byte of the server proof (M2) in Apple's answers.</summary>
    private sealed class WrongProof : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var response = await base.SendAsync(request, ct);
            // Only GsService2 answers are rewritten; every other answer passes through untouched.
            if (!request.RequestUri!.AbsolutePath.EndsWith("/GsService2")) return response;
            var answer = Plist.ReadDictionary(await response.Content.ReadAsByteArrayAsync(ct));
            // The answer is copied into a new dictionary so "M2" can be replaced.
            var inner = new Dictionary<string, object?>((IReadOnlyDictionary<string, object?>)answer["Response"]!);
            // This flips the lowest bit of the first byte. Answers without M2 are rewritten with
            // the same contents.
            if (inner.GetValueOrDefault("M2") is byte[] m2) { m2[0] ^= 1; inner["M2"] = m2; }
            response.Content = new ByteArrayContent(PlistWriter.Write(new Dictionary<string, object?> { ["Response"] = inner }));
            return response;
        }
    }

    /// <summary>
    /// Port 0 lets the OS choose a free port. Stopping the listener leaves nothing listening there,
    /// so connecting to it fails.
    /// </summary>
    private static int ClosedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
