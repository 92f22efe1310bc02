namespace Elsewhere.Core.Update;

public sealed partial class UpdateService
{
    private Task<bool> DownloadAsync(UpdateInfo info, CancellationToken ct) => throw new NotImplementedException();
}
