/*
 * Checks an app archive's code signature from end to end and returns a list of named pass/fail
 * results instead of stopping at the first failure. Verify wraps Run, which unzips the archive
 * into memory and finds the .app folder. Run then reads the main executable's load commands to get
 * the signature superblob, checks the CodeDirectory page and special-slot hashes and the
 * CodeResources seal over bundle files, and checks entitlements against the embedded provisioning
 * profile. Last come the CMS signature, its certificate chain and the cdhashes attribute. A read
 * error of one of the listed kinds becomes one failed check, added after those already made.
 */
using System.Buffers.Binary;
using System.Formats.Asn1;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Elsewhere.Core.Install;

namespace Elsewhere.Core.AppleId.Signing;

/// <summary>
/// Verifies the signed installation artefact, down to the CMS signature
/// in the blob.
/// </summary>
public static class SignatureVerifier
{
	/// <summary>
	/// Compared against the first four bytes read little-endian, so only thin little-endian 64-bit
	/// executables get past the first check.
	/// </summary>
	private const uint MhMagic64 = 0xfeedfacf;
	/// <summary>
	/// The load command type whose payload holds the signature's file offset and size, searched for
	/// in SuperBlob.
	/// </summary>
	private const uint LcCodeSignature = 0x1d;
	/// <summary>
	/// The signed attribute whose value wraps a plist with a "cdhashes" array, read in CdHashes.
	/// </summary>
	private const string CdHashesOid = "1.2.840.113635.100.9.1";

	public static SignatureReport Verify(
		string ipaPath, string? udid, DateTimeOffset now, bool requireAppleChain = true)
	{
		var checks = new List<SignatureCheck>();
		// Each call appends one result, so the report keeps every check in the order it was made.
		void check(bool ok, string what) => checks.Add(new SignatureCheck(what, ok));
		try
		{
			Run(ipaPath, udid, now, requireAppleChain, check);
		}
		catch (Exception ex) when (ex is FormatException or InvalidDataException or IOException
			or KeyNotFoundException or ArgumentException or CryptographicException
			or AsnContentException or IndexOutOfRangeException or InvalidOperationException
			or InvalidCastException)
		{
			// Only these exception types are caught; others reach the caller. Checks already added
			// stay, so a truncated executable gives its earlier passes plus this failure.
			check(false, "the signed app could be read: " + ex.Message);
		}
		return new SignatureReport(checks);
	}

	private static void Run(
		string ipaPath, string? udid, DateTimeOffset now, bool requireAppleChain,
		Action<bool, string> check)
	{
		var files = ReadZip(ipaPath);
		// A missing Info.plist, executable or other looked-up entry throws KeyNotFoundException,
		// and a non-string value fails its cast; Verify catches both.
		var app = AppPrefix(files.Keys) ?? throw new FormatException("no Payload/*.app in the archive");
		var infoBytes = files[app + "Info.plist"];
		var info = Plist.ReadDictionary(infoBytes);
		var exe = (string)info["CFBundleExecutable"];
		var bundleId = (string)info["CFBundleIdentifier"];

		var exeBytes = files[app + exe];
		// The 32-byte minimum lets SuperBlob read ncmds at offset 16 and start walking load
		// commands at offset 32.
		var thin64 = exeBytes.Length > 32 &&
			BinaryPrimitives.ReadUInt32LittleEndian(exeBytes) == MhMagic64;
		check(thin64, "main executable is thin 64-bit Mach-O");
		if (!thin64) return;

		// The returned blobs are keyed by slot type, where type 0 is the CodeDirectory, which is
		// also the detached CMS content below.
		var (sigOffset, blobs) = SuperBlob(exeBytes);
		var cd = blobs[0x00000000];
		// CodeDirectory fields are big-endian at fixed offsets: version 8, hash array 16,
		// identifier 20, special slot count 24, code slot count 28, code limit 32, and hash size,
		// hash type and page-size log2 at bytes 36, 37 and 39.
		var cdVersion = U32(cd, 8);
		uint hashOffset = U32(cd, 16);
		uint specialSlots = U32(cd, 24);
		uint hashCount = U32(cd, 28), codeLimit = U32(cd, 32);
		byte hashSize = cd[36], hashType = cd[37], pageShift = cd[39];
		check(hashType == 2 && hashSize == 32, "primary CodeDirectory is SHA-256");
		check(codeLimit == sigOffset, "codeLimit == LC_CODE_SIGNATURE dataoff");
		var cdIdent = CString(cd, (int)U32(cd, 20));
		check(cdIdent == bundleId, $"CD identifier {cdIdent} == CFBundleIdentifier");
		// The team offset at 48 exists only from version 0x20200, and the exec-segment flags at 80
		// only from 0x20400. Older directories yield null and 0, which then fail the team and
		// MAIN_BINARY checks.
		var teamInCd = cdVersion >= 0x20200 ? CString(cd, (int)U32(cd, 48)) : null;
		var execSeg = cdVersion >= 0x20400 ? BinaryPrimitives.ReadUInt64BigEndian(cd.AsSpan(80)) : 0L;

		// Example: pageShift 12 gives 4096-byte pages, so with codeLimit 10000 page 2 hashes only
		// bytes 8192 to 9999 (1808 bytes).
		int pageSize = 1 << pageShift;
		int mismatched = 0;
		for (int i = 0; i < hashCount; i++)
		{
			int from = i * pageSize, count = (int)Math.Min(pageSize, codeLimit - from);
			var digest = SHA256.HashData(exeBytes.AsSpan(from, count));
			if (!digest.SequenceEqual(cd.AsSpan((int)hashOffset + i * 32, 32))) mismatched++;
		}
		// The count must match codeLimit: (10000 + 4095) / 4096 = 3 pages, so a directory that
		// lists fewer pages fails even if every page it lists matches.
		check(mismatched == 0 && hashCount == (codeLimit + pageSize - 1) / pageSize,
			$"all {hashCount} code page hashes match");

		var codeResources = files[app + "_CodeSignature/CodeResources"];
		// Special slot n sits n×32 bytes before the hash array, which relies on the 32-byte hashes
		// required above.
		ReadOnlySpan<byte> Slot(int slot) => cd.AsSpan((int)hashOffset - slot * 32, 32);
		check(Slot(1).SequenceEqual(SHA256.HashData(infoBytes)), "slot -1 == sha256(Info.plist)");
		check(blobs.ContainsKey(2) && Slot(2).SequenceEqual(SHA256.HashData(blobs[2])),
			"slot -2 == sha256(requirements blob)");
		check(Slot(3).SequenceEqual(SHA256.HashData(codeResources)),
			"slot -3 == sha256(CodeResources)");
		check(blobs.ContainsKey(5) && Slot(5).SequenceEqual(SHA256.HashData(blobs[5])),
			"slot -5 == sha256(XML entitlements blob)");
		// Slot 7 is only read when the directory declares at least seven special slots, because
		// otherwise no slot exists there.
		check(specialSlots >= 7 && blobs.ContainsKey(7) && Slot(7).SequenceEqual(SHA256.HashData(blobs[7])),
			"slot -7 == sha256(DER entitlements blob) (required on iOS 15+)");

		// Files2 covers every file in the bundle, byte for byte.
		var files2 = Plist.ReadDictionary(codeResources).GetValueOrDefault("files2")
			as IReadOnlyDictionary<string, object?> ?? new Dictionary<string, object?>();
		// Info.plist and the executable are sealed through the CodeDirectory slots and
		// _CodeSignature is skipped. Every other file under the .app prefix needs a matching
		// hash2, while files2 entries with no file in the archive are never checked.
		var excluded = new HashSet<string>(StringComparer.Ordinal) { "Info.plist", "PkgInfo", exe };
		foreach (var (name, value) in files.OrderBy(f => f.Key, StringComparer.Ordinal))
		{
			if (!name.StartsWith(app, StringComparison.Ordinal)) continue;
			var rel = name[app.Length..];
			if (rel.StartsWith("_CodeSignature/", StringComparison.Ordinal) || excluded.Contains(rel)) continue;
			var expected = (files2.GetValueOrDefault(rel) as IReadOnlyDictionary<string, object?>)
				?.GetValueOrDefault("hash2") as byte[];
			check(expected != null && expected.SequenceEqual(SHA256.HashData(value)),
				$"CodeResources files2 seals {rel}");
		}

		var profile = ProvisioningProfile.Parse(files[app + "embedded.mobileprovision"]);
		// Skips the blob's 8-byte magic-and-length header before the XML plist. A missing blob 5
		// throws and is caught by Verify.
		var signedEntitlements = Plist.ReadDictionary(blobs[5][8..]);
		var profileEntitlements = profile.Entitlements;

		check(!profile.IsExpired(now), $"profile not expired (expires {profile.Expires:u})");
		check(teamInCd != null && teamInCd == profile.TeamId,
			$"CD teamID {teamInCd} == profile team");
		check(Equals(signedEntitlements.GetValueOrDefault("application-identifier"),
			profileEntitlements.GetValueOrDefault("application-identifier")),
			"signed application-identifier == profile's");
		// A profile app id of "*" covers any bundle id, and any other value must equal it exactly.
		check(profile.BundleId is { } p && (p == bundleId || p == "*"), "profile app id covers bundle id");
		foreach (var (key, value) in signedEntitlements)
			check(Authorised(key, value, profileEntitlements),
				$"signed entitlement {key} authorised by profile");
		// iOS enforces the DER form, so its entitlements are authorised against the profile too.
		if (blobs.TryGetValue(7, out var derBlob))
			foreach (var (key, value) in DerEntitlements(derBlob))
				check(Authorised(key, value, profileEntitlements),
					$"signed DER entitlement {key} authorised by profile");

		// Only a boolean true counts as debug, so a missing or non-boolean get-task-allow means
		// false.
		bool debug = signedEntitlements.GetValueOrDefault("get-task-allow") is true;
		// Flag 0x10 must be set exactly when debug is true, and flag 0x1 must always be set.
		check(((execSeg & 0x10) != 0) == debug,
			$"execSeg ALLOW_UNSIGNED ({(execSeg & 0x10) != 0}) matches get-task-allow ({debug})");
		check((execSeg & 0x0001) != 0, "execSeg MAIN_BINARY set");

		if (udid != null)
			check(profile.Covers(udid), "profile covers this device UDID");

		// With the CodeDirectory as detached content, the signature has to cover exactly blob 0.
		// Blob 0x10000 is decoded after its 8-byte header.
		var signed = new SignedCms(new ContentInfo(cd), detached: true);
		signed.Decode(blobs[0x10000].AsSpan(8));
		// Exactly one embedded certificate must be listed by the profile. Zero or several fail,
		// and the expiry and chain checks are then skipped.
		var trustedCerts = signed.Certificates.Cast<X509Certificate2>()
			.Where(c => profile.Trusts(c.RawData)).ToArray();
		check(trustedCerts.Length == 1, "CMS carries a signer cert that the profile lists in DeveloperCertificates");
		if (trustedCerts.Length == 1)
		{
			check(trustedCerts[0].NotAfter.ToUniversalTime() > now.UtcDateTime, "signing cert not expired");
			if (requireAppleChain)
				check(ChainsToEmbeddedIssuer(trustedCerts[0], signed.Certificates),
					"leaf cert chains to the embedded WWDR intermediate");
		}
		bool sig;
		// verifySignatureOnly skips chain building. The extra conditions demand a single signer
		// whose certificate bytes equal the profile-listed one.
		try { signed.CheckSignature(verifySignatureOnly: true); sig = signed.SignerInfos.Count == 1 && trustedCerts.Length == 1 && signed.SignerInfos[0].Certificate is { } c && c.RawData.AsSpan().SequenceEqual(trustedCerts[0].RawData); }
		catch (CryptographicException) { sig = false; }
		check(sig, "CMS signature by that certificate is valid over the CodeDirectory");

		// The cdhash is the SHA-256 of the whole CodeDirectory blob cut to 20 bytes, then matched
		// against each entry of the attribute list.
		var cdHash = SHA256.HashData(cd)[..20];
		var hashes = CdHashes(signed);
		check(hashes != null, "CMS has the Apple cdhashes-plist signed attribute");
		check(hashes?.Any(h => h.AsSpan().SequenceEqual(cdHash)) == true,
			$"cdhashes attribute contains this CD's cdhash {Convert.ToHexString(cdHash)}");
	}

	/// <summary>
	/// A key absent from the profile is never authorised. For keychain groups, each signed group
	/// must equal a pattern or start with it minus a trailing '*', so "ABC.*" allows "ABC.shared",
	/// and an empty group list passes.
	/// </summary>
	private static bool Authorised(string key, object? value, IReadOnlyDictionary<string, object?> allowed)
	{
		if (!allowed.TryGetValue(key, out var grant)) return false;
		if (key == "keychain-access-groups")
		{
			if (value is not IReadOnlyList<object?> groups || grant is not IReadOnlyList<object?> patterns)
				return false;
			return groups.All(g => g is string group && patterns.OfType<string>()
				.Any(p => p == group || (p.EndsWith('*') && group.StartsWith(p[..^1], StringComparison.Ordinal))));
		}
		return DeepEquals(grant, value) ||
			grant is string s && s.EndsWith('*') && WildcardCovers(s[..^1], value);
	}

	/// <summary>
	/// A list passes only if every item is a string with the prefix, so an empty list passes and
	/// any non-string item fails.
	/// </summary>
	private static bool WildcardCovers(string prefix, object? value) => value switch
	{
		string v => v.StartsWith(prefix, StringComparison.Ordinal),
		IReadOnlyList<object?> list =>
			list.All(x => x is string item && item.StartsWith(prefix, StringComparison.Ordinal)),
		_ => false,
	};

	/// <summary>
	/// Lists compare in order and dictionaries by key count and recursive values; anything else
	/// falls to Equals, so boxed numbers only match when of the same type.
	/// </summary>
	private static bool DeepEquals(object? a, object? b) => (a, b) switch
	{
		(byte[] x, byte[] y) => x.SequenceEqual(y),
		(IReadOnlyList<object?> x, IReadOnlyList<object?> y) =>
			x.Count == y.Count && x.Zip(y).All(p => DeepEquals(p.First, p.Second)),
		(IReadOnlyDictionary<string, object?> x, IReadOnlyDictionary<string, object?> y) =>
			x.Count == y.Count && x.All(kv => y.TryGetValue(kv.Key, out var v) && DeepEquals(kv.Value, v)),
		_ => Equals(a, b),
	};

	/// <summary>
	/// True when <paramref name="cert"/>'s signature verifies under the
	/// public key of <paramref name="issuer"/>.
	/// </summary>
	internal static bool IssuedBy(X509Certificate2 cert, X509Certificate2 issuer)
	{
		try
		{
			// A certificate is SEQUENCE { tbsCertificate, signatureAlgorithm, signatureValue }.
			// The tbs part is kept as encoded bytes because the signature covers its exact DER
			// form.
			var reader = new AsnReader(cert.RawData, AsnEncodingRules.DER)
				.ReadSequence(Asn1Tag.Sequence);
			var tbs = reader.ReadEncodedValue();
			var sigAlg = reader.ReadSequence(Asn1Tag.Sequence)
				.ReadObjectIdentifier(Asn1Tag.ObjectIdentifier);
			var sig = reader.ReadBitString(out _, Asn1Tag.PrimitiveBitString);

			// Only the listed RSA PKCS#1 v1.5 and ECDSA algorithm OIDs are recognised, and any
			// other returns false.
			var hash = sigAlg switch
			{
				"1.2.840.113549.1.1.5" => (HashAlgorithmName?)HashAlgorithmName.SHA1,
				"1.2.840.113549.1.1.11" or "1.2.840.10045.4.3.2" => HashAlgorithmName.SHA256,
				"1.2.840.113549.1.1.12" or "1.2.840.10045.4.3.3" => HashAlgorithmName.SHA384,
				"1.2.840.113549.1.1.13" or "1.2.840.10045.4.3.4" => HashAlgorithmName.SHA512,
				_ => null,
			};
			if (hash is not { } h) return false;
			// ECDSA signatures in certificates are DER SEQUENCEs of r and s, hence
			// Rfc3279DerSequence, and a non-EC issuer key yields null and false.
			if (sigAlg.StartsWith("1.2.840.10045.", StringComparison.Ordinal))
			{
				using var key = issuer.GetECDsaPublicKey();
				return key?.VerifyData(tbs.Span, sig, h,
						DSASignatureFormat.Rfc3279DerSequence) == true;
			}
			using var rsa = issuer.GetRSAPublicKey();
			return rsa?.VerifyData(tbs.Span, sig, h, RSASignaturePadding.Pkcs1) == true;
		}
		catch (Exception ex)
			when (ex is CryptographicException or AsnContentException)
		{
			// Malformed encoding or a key of the wrong type yields false instead of an exception.
			return false;
		}
	}

	private static bool ChainsToEmbeddedIssuer(X509Certificate2 leaf, X509Certificate2Collection embedded)
	{
		// A candidate counts only if its subject bytes equal the leaf's issuer name and its key
		// verifies the leaf, and the first anchored one suffices.
		foreach (var candidate in embedded)
		{
			bool self = candidate.RawData.AsSpan().SequenceEqual(leaf.RawData);
			bool issuerMatches =
				candidate.SubjectName.RawData.AsSpan().SequenceEqual(leaf.IssuerName.RawData);
			// The leaf itself is skipped, so a self-signed leaf cannot count as its own issuer, and the
			// issuer must lead to a root this machine trusts (Apple's), not just carry the right name.
			if (!self && issuerMatches && IssuedBy(leaf, candidate) && Anchored(candidate, embedded)) return true;
		}
		return false;
	}

	private static bool Anchored(X509Certificate2 issuer, X509Certificate2Collection embedded)
	{
		// Build uses the default policy, so the issuer must reach a root in the machine's trust
		// store, checked at the current time and without revocation lookups.
		using var chain = new X509Chain();
		chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
		chain.ChainPolicy.ExtraStore.AddRange(embedded);
		return chain.Build(issuer);
	}

	// DER entitlements: [APPLICATION 16] { version, dictionary } after the blob's 8-byte header, read
	// into the same values the XML form gives.
	private static IReadOnlyDictionary<string, object?> DerEntitlements(byte[] blob)
	{
		// Skips the 8-byte blob header. The version integer is then read and discarded.
		var outer = new AsnReader(blob.AsMemory(8), AsnEncodingRules.DER)
			.ReadSequence(new Asn1Tag(TagClass.Application, 16));
		outer.ReadInteger();
		return DerValue(outer) as IReadOnlyDictionary<string, object?>
			?? throw new FormatException("the DER entitlements are not a dictionary");
	}

	/// <summary>
	/// Booleans, integers (as long), UTF8Strings and octet strings map to plain values. Context tag
	/// 16 is a dictionary of SEQUENCE { key, value } pairs, where a repeated key keeps its last
	/// value, and any other tag is read as a sequence list.
	/// </summary>
	private static object? DerValue(AsnReader r)
	{
		var tag = r.PeekTag();
		if (tag.HasSameClassAndValue(Asn1Tag.Boolean)) return r.ReadBoolean();
		if (tag.HasSameClassAndValue(Asn1Tag.Integer)) return (long)r.ReadInteger();
		if (tag.HasSameClassAndValue(new Asn1Tag(UniversalTagNumber.UTF8String)))
			return r.ReadCharacterString(UniversalTagNumber.UTF8String);
		if (tag.HasSameClassAndValue(Asn1Tag.PrimitiveOctetString)) return r.ReadOctetString();
		if (tag.HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 16)))
		{
			var dict = new Dictionary<string, object?>(StringComparer.Ordinal);
			var pairs = r.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 16));
			while (pairs.HasData)
			{
				var pair = pairs.ReadSequence();
				dict[pair.ReadCharacterString(UniversalTagNumber.UTF8String)] = DerValue(pair);
			}
			return dict;
		}
		var list = new List<object?>();
		var items = r.ReadSequence();
		while (items.HasData) list.Add(DerValue(items));
		return list;
	}

	private static IReadOnlyList<byte[]>? CdHashes(SignedCms cms)
	{
		// Only the first signer's attributes are searched. The first value whose plist holds a
		// cdhashes array wins, and non-byte-array entries are dropped.
		if (cms.SignerInfos.Count == 0) return null;
		foreach (var attr in cms.SignerInfos[0].SignedAttributes)
		{
			if (attr.Oid.Value != CdHashesOid) continue;
			foreach (var value in attr.Values)
			{
				// Each attribute value is an OCTET STRING wrapping the plist bytes.
				var inner = AsnDecoder.ReadOctetString(value.RawData, AsnEncodingRules.DER, out _);
				if (Plist.ReadDictionary(inner).GetValueOrDefault("cdhashes") is IReadOnlyList<object?> list)
					return list.OfType<byte[]>().ToList();
			}
		}
		return null;
	}

	private static (int sigOffset, Dictionary<uint, byte[]> blobs) SuperBlob(byte[] exe)
	{
		// Load commands follow the 32-byte header, each starting with cmd and cmdsize. The code
		// signature command's data offset and size sit at +8 and +12, and if the command repeats,
		// the last one wins.
		uint ncmds = BinaryPrimitives.ReadUInt32LittleEndian(exe.AsSpan(16));
		int at = 32; int? dataOffset = null, dataSize = null;
		for (int i = 0; i < ncmds; i++)
		{
			uint cmd = BinaryPrimitives.ReadUInt32LittleEndian(exe.AsSpan(at));
			uint size = BinaryPrimitives.ReadUInt32LittleEndian(exe.AsSpan(at + 4));
			if (cmd == LcCodeSignature)
			{
				dataOffset = (int)BinaryPrimitives.ReadUInt32LittleEndian(exe.AsSpan(at + 8));
				dataSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(exe.AsSpan(at + 12));
			}
			// A zero size would leave the walk stuck on the same command.
			if (size == 0) throw new FormatException("a Mach-O load command has size 0");
			at += (int)size;
		}
		if (dataOffset == null || dataSize == null) throw new FormatException("the executable has no code signature");
		var sig = exe.AsSpan(dataOffset.Value, dataSize.Value).ToArray();
		// The superblob has its count at 8, then 8-byte (type, offset) index entries from 12. Each
		// blob's own length at offset+4 includes its 8-byte header, and a repeated type keeps the
		// last blob.
		uint count = U32(sig, 8);
		var result = new Dictionary<uint, byte[]>();
		for (int i = 0; i < count; i++)
		{
			uint type = U32(sig, 12 + i * 8);
			int offset = (int)U32(sig, 16 + i * 8);
			int length = (int)U32(sig, offset + 4);
			result[type] = sig.AsSpan(offset, length).ToArray();
		}
		return (dataOffset.Value, result);
	}

	/// <summary>
	/// The Mach-O header is read little-endian but all signature structures are big-endian, hence
	/// this helper.
	/// </summary>
	private static uint U32(byte[] b, int at) => BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(at));

	private static string CString(byte[] b, int at)
	{
		// Reads up to the first zero byte, or to the end of the array if none follows.
		int end = Array.IndexOf(b, (byte)0, at);
		return System.Text.Encoding.UTF8.GetString(b, at, (end < 0 ? b.Length : end) - at);
	}

	private static string? AppPrefix(IEnumerable<string> names)
	{
		foreach (var n in names)
		{
			var parts = n.Split('/');
			// Three parts ensure the entry lies inside the .app folder, and the first such entry
			// in enumeration order decides the prefix.
			if (parts.Length >= 3 && parts[0] == "Payload" && parts[1].EndsWith(".app", StringComparison.OrdinalIgnoreCase))
				return "Payload/" + parts[1] + "/";
		}
		return null;
	}

	private static Dictionary<string, byte[]> ReadZip(string path)
	{
		using var zip = ZipFile.OpenRead(path);
		var files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
		foreach (var e in zip.Entries)
		{
			// Directory entries carry no data. The whole archive is held in memory, and a repeated
			// entry name keeps its last copy.
			if (e.FullName.EndsWith('/')) continue;
			using var s = e.Open();
			using var ms = new MemoryStream();
			s.CopyTo(ms);
			files[e.FullName] = ms.ToArray();
		}
		return files;
	}
}
