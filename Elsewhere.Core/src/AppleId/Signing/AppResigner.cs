using System.Buffers.Binary;
using System.Formats.Asn1;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Elsewhere.Core.AppleId.Secrets;
using Elsewhere.Core.Install;

namespace Elsewhere.Core.AppleId.Signing;

/// <summary>
/// Signs the bundled app for one phone, in managed code: the profile goes in, the bundle's files are sealed, the main
/// executable gets a new code signature, and the result must pass <see cref="SignatureVerifier"/> before it is handed back.
/// </summary>
public sealed class AppResigner
{
    private const int PageShift = 12;
    private const int SpecialSlots = 7;
    private const string CdHashesOid = "1.2.840.113635.100.9.1";

    /// <summary>Signing needs nothing outside this program, so any machine that runs it can sign.</summary>
    public bool SignerAvailable => true;

    /// <summary>
    /// Signs a copy of <paramref name="bundledIpa"/> in <paramref name="stageDir"/> as <paramref name="bundleId"/>, with the
    /// profile and identity Apple gave for this phone, and returns the signed .ipa's path.
    /// </summary>
    /// <exception cref="InvalidDataException">The app can't be signed, or the signed app fails its check (the message names
    /// the failed checks).</exception>
    public Task<string> ResignAsync(string bundledIpa, string stageDir, byte[] profileBytes, SigningIdentity identity,
        string udid, DateTimeOffset now, bool requireAppleChain, CancellationToken ct, string bundleId)
        => Task.Run(() =>
        {
            var unpacked = Path.Combine(stageDir, "unpacked");
            Directory.CreateDirectory(stageDir);
            ZipFile.ExtractToDirectory(bundledIpa, unpacked);
            var app = FindApp(unpacked);
            var profile = ProvisioningProfile.Parse(profileBytes);
            File.WriteAllBytes(Path.Combine(app, "embedded.mobileprovision"), profileBytes);

            var infoPath = Path.Combine(app, "Info.plist");
            var info = new Dictionary<string, object?>(Plist.ReadDictionary(File.ReadAllBytes(infoPath))) { ["CFBundleIdentifier"] = bundleId };
            var infoBytes = PlistWriter.Write(info);
            File.WriteAllBytes(infoPath, infoBytes);
            var exe = info.GetValueOrDefault("CFBundleExecutable") as string
                      ?? throw new InvalidDataException("The app's Info.plist names no executable.");

            var sealDir = Path.Combine(app, "_CodeSignature");
            if (Directory.Exists(sealDir)) Directory.Delete(sealDir, recursive: true);
            var codeResources = Seal(app, exe);
            Directory.CreateDirectory(sealDir);
            File.WriteAllBytes(Path.Combine(sealDir, "CodeResources"), codeResources);
            ct.ThrowIfCancellationRequested();

            var exePath = Path.Combine(app, exe);
            File.WriteAllBytes(exePath, SignExecutable(File.ReadAllBytes(exePath), bundleId, profile, infoBytes, codeResources, identity));

            var signed = Path.Combine(stageDir, "ElsewhereMobile-signed.ipa");
            Repack(signed, unpacked);
            var report = SignatureVerifier.Verify(signed, udid, now, requireAppleChain);
            if (!report.Passed)
                throw new InvalidDataException("The signed app failed its check: " + string.Join("; ", report.Failures.Select(f => f.What)));
            return signed;
        }, ct);

    /// <summary>The app folder (<c>Payload/*.app</c>) of an unpacked .ipa.</summary>
    /// <exception cref="DirectoryNotFoundException">The package holds no app.</exception>
    public static string FindApp(string unpackedDir)
    {
        var payload = Path.Combine(unpackedDir, "Payload");
        var app = Directory.Exists(payload) ? Directory.EnumerateDirectories(payload, "*.app").Order(StringComparer.Ordinal).FirstOrDefault() : null;
        return app ?? throw new DirectoryNotFoundException("The app package holds no Payload/*.app folder.");
    }

    /// <summary>Replaces <paramref name="ipa"/> with a zip of the unpacked folder, whose Payload sits at the root.</summary>
    public static void Repack(string ipa, string unpackedDir)
    {
        File.Delete(ipa);
        ZipFile.CreateFromDirectory(unpackedDir, ipa, CompressionLevel.Optimal, includeBaseDirectory: false);
    }

    // CodeResources: every file of the bundle by its hashes, except what the executable's signature seals itself (the
    // executable by its pages, Info.plist by slot -1) and PkgInfo, as the rules say.
    private static byte[] Seal(string app, string exe)
    {
        var files = new Dictionary<string, object?>();
        var files2 = new Dictionary<string, object?>();
        foreach (var path in Directory.EnumerateFiles(app, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(app, path).Replace('\\', '/');
            if (rel.StartsWith("_CodeSignature/", StringComparison.Ordinal) || rel is "Info.plist" or "PkgInfo" || rel == exe) continue;
            var bytes = File.ReadAllBytes(path);
            files[rel] = SHA1.HashData(bytes);
            files2[rel] = new Dictionary<string, object?> { ["hash2"] = SHA256.HashData(bytes) };
        }
        var rules = new Dictionary<string, object?>
        {
            ["^.*"] = true,
            ["^.*\\.lproj/"] = new Dictionary<string, object?> { ["optional"] = true, ["weight"] = 1000.0 },
            ["^Base\\.lproj/"] = new Dictionary<string, object?> { ["weight"] = 1010.0 },
            ["^Info\\.plist$"] = new Dictionary<string, object?> { ["omit"] = true, ["weight"] = 20.0 },
            ["^PkgInfo$"] = new Dictionary<string, object?> { ["omit"] = true, ["weight"] = 20.0 },
        };
        return PlistWriter.Write(new Dictionary<string, object?>
        {
            ["files"] = files, ["files2"] = files2, ["rules"] = rules, ["rules2"] = rules,
        });
    }

    // A thin 64-bit Mach-O gets a new embedded signature where its LC_CODE_SIGNATURE points: CodeDirectory,
    // requirements, entitlements (XML and DER) and the CMS over the CodeDirectory.
    private static byte[] SignExecutable(byte[] exe, string bundleId, ProvisioningProfile profile, byte[] infoBytes,
        byte[] codeResources, SigningIdentity identity)
    {
        if (exe.Length < 32 || LE32(exe, 0) != 0xfeedfacf)
            throw new InvalidDataException("The app's executable is not a thin 64-bit Mach-O.");
        int sigCmd = -1, linkedit = -1;
        ulong textOffset = 0, textSize = 0;
        for (int i = 0, at = 32, count = (int)LE32(exe, 16); i < count; i++, at += (int)LE32(exe, at + 4))
        {
            var cmd = LE32(exe, at);
            if (cmd == 0x1d) sigCmd = at;
            if (cmd != 0x19) continue; // LC_SEGMENT_64
            var segment = Encoding.ASCII.GetString(exe, at + 8, 16).TrimEnd('\0');
            if (segment == "__LINKEDIT") linkedit = at;
            if (segment == "__TEXT") (textOffset, textSize) = (LE64(exe, at + 40), LE64(exe, at + 48));
        }
        if (sigCmd < 0 || linkedit < 0)
            throw new InvalidDataException("The app's executable has no code signature load command.");
        int codeLimit = (int)LE32(exe, sigCmd + 8);

        var entitlements = profile.EntitlementsPlist();
        var requirements = Blob(0xfade0c01, BE32(0)); // an empty requirement set
        var xmlEntitlements = Blob(0xfade7171, entitlements);
        var derEntitlements = Blob(0xfade7172, DerEntitlements(profile.Entitlements));
        var issuers = Issuers(identity.Certificate);

        // The signature's size goes into the load commands, which the first page hash covers, so room for the CMS is
        // set aside before anything is hashed.
        var ident = Encoding.UTF8.GetBytes(bundleId + "\0");
        var team = Encoding.UTF8.GetBytes((profile.TeamId ?? "") + "\0");
        int pages = (codeLimit + (1 << PageShift) - 1) >> PageShift;
        int hashOffset = 88 + ident.Length + team.Length + SpecialSlots * 32;
        int cdLength = hashOffset + pages * 32;
        int cmsRoom = 4096 + identity.Certificate.RawData.Length + issuers.Sum(c => c.RawData.Length);
        int dataSize = (12 + 5 * 8 + cdLength + requirements.Length + xmlEntitlements.Length + derEntitlements.Length + 8 + cmsRoom + 15) & ~15;

        var signed = new byte[codeLimit + dataSize];
        exe.AsSpan(0, codeLimit).CopyTo(signed);
        BinaryPrimitives.WriteUInt32LittleEndian(signed.AsSpan(sigCmd + 12), (uint)dataSize);
        var linkeditSize = (ulong)signed.Length - LE64(signed, linkedit + 40);
        BinaryPrimitives.WriteUInt64LittleEndian(signed.AsSpan(linkedit + 48), linkeditSize);
        BinaryPrimitives.WriteUInt64LittleEndian(signed.AsSpan(linkedit + 32), (linkeditSize + 0x3fff) & ~0x3fffUL);

        var cd = new byte[cdLength];
        void Put32(int at, uint v) => BinaryPrimitives.WriteUInt32BigEndian(cd.AsSpan(at), v);
        void Put64(int at, ulong v) => BinaryPrimitives.WriteUInt64BigEndian(cd.AsSpan(at), v);
        Put32(0, 0xfade0c02); Put32(4, (uint)cdLength); Put32(8, 0x20400);
        Put32(16, (uint)hashOffset); Put32(20, 88); Put32(24, SpecialSlots); Put32(28, (uint)pages); Put32(32, (uint)codeLimit);
        (cd[36], cd[37], cd[39]) = (32, 2, PageShift); // SHA-256
        Put32(48, (uint)(88 + ident.Length));
        Put64(64, textOffset); Put64(72, textSize);
        // The main binary; unsigned executable memory is allowed exactly when the profile lets a debugger attach.
        Put64(80, 0x1UL | (profile.Entitlements.GetValueOrDefault("get-task-allow") is true ? 0x10UL : 0));
        ident.CopyTo(cd, 88);
        team.CopyTo(cd, 88 + ident.Length);
        void Slot(int n, byte[] data) => SHA256.HashData(data).CopyTo(cd, hashOffset - n * 32);
        Slot(1, infoBytes); Slot(2, requirements); Slot(3, codeResources); Slot(5, xmlEntitlements); Slot(7, derEntitlements);
        for (int i = 0; i < pages; i++)
        {
            int from = i << PageShift;
            SHA256.HashData(signed.AsSpan(from, Math.Min(1 << PageShift, codeLimit - from)), cd.AsSpan(hashOffset + i * 32));
        }

        var cms = Blob(0xfade0b01, Cms(cd, identity.Certificate, issuers));
        var blobs = new (uint Type, byte[] Data)[] { (0, cd), (2, requirements), (5, xmlEntitlements), (7, derEntitlements), (0x10000, cms) };
        int used = 12 + blobs.Length * 8 + blobs.Sum(b => b.Data.Length);
        if (used > dataSize) throw new InvalidDataException("The code signature outgrew the room set aside for it.");
        var super = signed.AsSpan(codeLimit);
        BinaryPrimitives.WriteUInt32BigEndian(super, 0xfade0cc0);
        BinaryPrimitives.WriteUInt32BigEndian(super[4..], (uint)used);
        BinaryPrimitives.WriteUInt32BigEndian(super[8..], (uint)blobs.Length);
        int offset = 12 + blobs.Length * 8;
        for (int i = 0; i < blobs.Length; i++)
        {
            BinaryPrimitives.WriteUInt32BigEndian(super[(12 + i * 8)..], blobs[i].Type);
            BinaryPrimitives.WriteUInt32BigEndian(super[(16 + i * 8)..], (uint)offset);
            blobs[i].Data.CopyTo(super[offset..]);
            offset += blobs[i].Data.Length;
        }
        return signed;
    }

    // The certificates above the signing certificate, as chain building finds them (the system stores, or the
    // issuer URL a certificate names).
    private static List<X509Certificate2> Issuers(X509Certificate2 certificate)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
        chain.Build(certificate);
        return chain.ChainElements.Skip(1).Select(e => X509CertificateLoader.LoadCertificate(e.Certificate.RawData)).ToList();
    }

    // A detached CMS over the CodeDirectory that carries its cdhash in Apple's cdhashes attribute.
    private static byte[] Cms(byte[] cd, X509Certificate2 certificate, List<X509Certificate2> issuers)
    {
        var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, certificate)
        {
            DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1"), // SHA-256
            IncludeOption = X509IncludeOption.EndCertOnly,
        };
        signer.Certificates.AddRange(issuers.ToArray());
        var hashes = PlistWriter.Write(new Dictionary<string, object?> { ["cdhashes"] = new List<object?> { SHA256.HashData(cd)[..20] } });
        var value = new AsnWriter(AsnEncodingRules.DER);
        value.WriteOctetString(hashes);
        signer.SignedAttributes.Add(new AsnEncodedData(CdHashesOid, value.Encode()));
        var cms = new SignedCms(new ContentInfo(cd), detached: true);
        cms.ComputeSignature(signer, silent: true);
        return cms.Encode();
    }

    // Entitlements in DER: [APPLICATION 16] { version 1, dictionary }, a dictionary being [16] of (key, value) pairs in
    // key order.
    private static byte[] DerEntitlements(IReadOnlyDictionary<string, object?> entitlements)
    {
        var w = new AsnWriter(AsnEncodingRules.DER);
        using (w.PushSequence(new Asn1Tag(TagClass.Application, 16)))
        {
            w.WriteInteger(1);
            Der(w, entitlements);
        }
        return w.Encode();
    }

    private static void Der(AsnWriter w, object? value)
    {
        switch (value)
        {
            case bool b: w.WriteBoolean(b); break;
            case long n: w.WriteInteger(n); break;
            case string s: w.WriteCharacterString(UniversalTagNumber.UTF8String, s); break;
            case byte[] data: w.WriteOctetString(data); break;
            case IReadOnlyDictionary<string, object?> dict:
                using (w.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 16)))
                    foreach (var (key, item) in dict.OrderBy(p => p.Key, StringComparer.Ordinal))
                        using (w.PushSequence())
                        {
                            w.WriteCharacterString(UniversalTagNumber.UTF8String, key);
                            Der(w, item);
                        }
                break;
            case IReadOnlyList<object?> list:
                using (w.PushSequence())
                    foreach (var item in list) Der(w, item);
                break;
            default: throw new InvalidDataException($"An entitlement value of type {value?.GetType().Name ?? "null"} has no DER form.");
        }
    }

    private static byte[] Blob(uint magic, byte[] payload)
    {
        var blob = new byte[8 + payload.Length];
        BinaryPrimitives.WriteUInt32BigEndian(blob, magic);
        BinaryPrimitives.WriteUInt32BigEndian(blob.AsSpan(4), (uint)blob.Length);
        payload.CopyTo(blob, 8);
        return blob;
    }

    private static byte[] BE32(uint v)
    {
        var b = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(b, v);
        return b;
    }

    private static uint LE32(byte[] b, int at) => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(at));

    private static ulong LE64(byte[] b, int at) => BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(at));
}
