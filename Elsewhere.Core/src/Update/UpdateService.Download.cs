namespace Elsewhere.Core.Update;

public sealed partial class UpdateService
{
    /// <summary>
    /// Fetches the installer the verified feed offered into the download folder, under a temporary
    /// name until it is whole and its hash matches; never takes more bytes than the feed promised.
    /// A failure leaves no partial file behind.
    /// </summary>
    private async Task<bool> DownloadAsync(UpdateInfo info, CancellationToken ct)
    {
        // The name CleanUpOld reads the version back from.
        var target = Path.Combine(_dir, $"Elsewhere-Setup-{info.Version}.exe");
        var partial = target + ".download";
        Progress = 0;
        Set(UpdatePhase.Downloading);
        try
        {
            Directory.CreateDirectory(_dir);
            using (var response = await _http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                await using var file = File.Create(partial);
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    received += read;
                    if (received > info.Size) throw new InvalidDataException("The update is larger than the feed said.");
                    await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    Progress = (double)received / info.Size;
                    Changed?.Invoke();
                }
            }

            if (!await HashMatchesAsync(partial, info, ct).ConfigureAwait(false))
            {
                File.Delete(partial);
                Fail("The downloaded update was not the file the update server promised.");
                return false;
            }
            File.Move(partial, target, overwrite: true);
            InstallerPath = target;
            Set(UpdatePhase.Ready);
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException
                                       or UnauthorizedAccessException or OperationCanceledException)
        {
            try { File.Delete(partial); } catch { }
            if (ct.IsCancellationRequested) throw;
            Fail("Could not download the update.");
            return false;
        }
    }
}
