namespace Elsewhere.Core.AppleId;

/// <summary>
/// Sends requests for Apple's hosts to a stand-in on this machine: <c>https://&lt;host&gt;.apple.com/&lt;path&gt;</c>
/// becomes <c>&lt;target&gt;/&lt;host&gt;.apple.com/&lt;path&gt;</c>. The code keeps Apple's real addresses; tests and runs
/// against the stand-in build their HttpClient over this handler.
/// </summary>
public sealed class AppleHostRedirect(Uri target) : DelegatingHandler(new HttpClientHandler())
{
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (request.RequestUri is { } uri && uri.Host.EndsWith(".apple.com", StringComparison.OrdinalIgnoreCase))
            request.RequestUri = new Uri(target, "/" + uri.Host + uri.PathAndQuery);
        return base.SendAsync(request, cancellationToken);
    }
}
