namespace Elsewhere.Core.Install;

/// <summary>Classify an elsewhere pairing file by the keys it carries.</summary>
public static class PairingFormat
{
    public static PairingFileKind Classify(IReadOnlyDictionary<string, object?> plist)
    {
        ArgumentNullException.ThrowIfNull(plist);
        // lockdownd types the pairing record itself — decides how pymobiledevice3 authenticates,
        // so check it first: a file carrying both key sets is a lockdown record.
        if (plist.ContainsKey("DeviceCertificate") && plist.ContainsKey("HostPrivateKey"))
            return PairingFileKind.LockdownRecord;
        // The DeviceCertificate exclusion repeats the ordering rule: a file with both key sets was
        // already returned as a lockdown record above.
        if (plist.ContainsKey("public_key") && plist.ContainsKey("private_key") &&
            plist.ContainsKey("identifier") && !plist.ContainsKey("DeviceCertificate"))
            return PairingFileKind.RpPairing;
        // A partial key set from either format lands here too.
        return PairingFileKind.Unknown;
    }

    public static PairingFileKind ClassifyFile(string path)
    {
        try
        {
            // A missing file, unreadable bytes or a non-dictionary plist all collapse to Unknown,
            // so callers never see an exception.
            if (!File.Exists(path)) return PairingFileKind.Unknown;
            return Classify(Plist.ReadDictionary(File.ReadAllBytes(path)));
        }
        catch (Exception) { return PairingFileKind.Unknown; }
    }
}
