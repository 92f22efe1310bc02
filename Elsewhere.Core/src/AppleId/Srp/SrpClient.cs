using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace Elsewhere.Core.AppleId.Srp;

/// <summary>
/// SRP-6a client arithmetic, with the padding, multiplier and verification terms as Apple's account service expects them.
/// </summary>
/// <remarks>
/// <list type="bullet">
///   <item><description><c>u = H(A | B)</c> and <c>k = H(N | pad(g))</c>, both with no zero-stripping and no reduction.</description></item>
///   <item><description>The password enters as <c>x = H(salt | H(I + ":" + P))</c>, where <c>I</c> is the username or, when
///   the caller asks for it, the empty string.</description></item>
///   <item><description><c>g = 2</c> with the fixed 2048-bit group (<see cref="Group2048"/>); the password itself is
///   derived by <see cref="ApplePasswordDerivation"/>.</description></item>
/// </list>
/// </remarks>
public sealed class SrpClient
{
    private readonly Func<byte[], byte[]> _hash;
    private readonly BigInteger _n;
    private readonly BigInteger _g;

    public SrpClient(byte[] n, byte[] g, Func<byte[], byte[]> hash)
    {
        N = n;
        G = g;
        _hash = hash;
        _n = ToInt(n);
        _g = ToInt(g);
    }

    /// <summary>The modulus, big-endian.</summary>
    public byte[] N { get; }

    /// <summary>The generator, big-endian.</summary>
    public byte[] G { get; }

    /// <summary>The fixed widths every protocol quantity is padded to, which is <see cref="N"/>'s.</summary>
    public int Width => N.Length;

    /// <summary>The group Apple's account service negotiates, with g = 2, hashed by SHA-256.</summary>
    public static SrpClient AppleGsa() => new(Group2048, [2], SHA256.HashData);

    /// <summary>The value to send as <c>A</c> — <c>g^a mod N</c>, padded to <see cref="Width"/> bytes.</summary>
    public byte[] PublicKey(byte[] privateKey) => Pad(BigInteger.ModPow(_g, ToInt(privateKey), _n));

    /// <summary>
    /// Derives the session from the server's half of the exchange:
    /// <c>u = H(A | B)</c>, <c>S = (B − k·g^x)^(a + u·x) mod N</c>, <c>K = H(S)</c>, then
    /// <c>M1 = H(H(N) ⊕ H(g) | H(utf8(username)) | salt | PAD(A) | PAD(B) | K)</c>.
    /// </summary>
    public SrpSession Session(string username, byte[] password, byte[] salt, byte[] serverPublicKey, byte[] privateKey, bool includeUsernameInX = true)
    {
        var bigB = ToInt(serverPublicKey);
        // B mod N of zero would force the shared secret to a value the server could predict, so
        // the exchange stops here.
        if (bigB % _n == BigInteger.Zero)
            throw new SrpException("The server's public value was rejected (B mod N was zero).");
        // Checked after the zero test, so a B equal to N reports as rejected rather than as too
        // wide; a wider B would also fail Pad.
        if (bigB >= _n)
            throw new SrpException("The server's public value is wider than the group.");

        var a = ToInt(privateKey);
        var bigA = PublicKey(privateKey);
        var bPadded = Pad(bigB);

        // k hashes N unpadded next to g padded to the group width; both must match the server byte
        // for byte.
        var k = ToInt(_hash(Concat(N, Pad(_g))));
        var u = ToInt(_hash(Concat(bigA, bPadded)));

        // x = H(salt | H(I | ":" | P)), with I either the username or empty.
        var inner = _hash(Encoding.UTF8.GetBytes((includeUsernameInX ? username : string.Empty) + ":").Concat(password).ToArray());
        // The salt goes in raw, not padded, and the password bytes are whatever the caller passes,
        // such as a derived key.
        var x = ToInt(_hash(salt.Concat(inner).ToArray()));

        // The inner difference is reduced twice with +N so a negative B − k·g^x becomes
        // non-negative before ModPow; the exponent a + u·x is left unreduced.
        var s = BigInteger.ModPow(((bigB - k * BigInteger.ModPow(_g, x, _n)) % _n + _n) % _n, a + u * x, _n);

        // S is padded to the group width before hashing, so a leading zero byte in S still counts.
        var premasterSecret = Pad(s);
        var sessionKey = _hash(premasterSecret);

        var nHash = _hash(N);
        var gHash = _hash(Pad(_g));

        // Both hashes come from the same function, so they have the same length.
        var xor = new byte[nHash.Length];
        for (var i = 0; i < nHash.Length; i++)
            xor[i] = (byte)(nHash[i] ^ gHash[i]);

        // The username here is always the real one, even when includeUsernameInX leaves it out of
        // x.
        var clientProof = _hash(Concat(xor, _hash(Encoding.UTF8.GetBytes(username)), salt, bigA, bPadded, sessionKey));

        // M2 = H(A | M1 | K) — the value the server is expected to answer with.
        var expectedServerProof = _hash(Concat(bigA, clientProof, sessionKey));

        // The caller compares ExpectedServerProof with the server's answer; nothing here checks
        // it.
        return new SrpSession(premasterSecret, sessionKey, clientProof, expectedServerProof);
    }

    private byte[] Pad(BigInteger value)
    {
        // With a 256-byte group, a 255-byte value gets one leading zero byte.
        var bytes = value.ToByteArray(isUnsigned: true, isBigEndian: true);
        // A value shorter than the group is left-padded with zeros to its width.
        if (bytes.Length == Width)
            return bytes;
        if (bytes.Length > Width)
            throw new SrpException("A value is wider than the group.");

        var padded = new byte[Width];
        bytes.CopyTo(padded, Width - bytes.Length);
        return padded;
    }

    /// <summary>
    /// Unsigned, so a high first byte never reads as a negative number.
    /// </summary>
    internal static BigInteger ToInt(byte[] bigEndian) => new(bigEndian, isUnsigned: true, isBigEndian: true);

    internal static byte[] Concat(params byte[][] parts)
    {
        var joined = new byte[parts.Sum(p => p.Length)];
        var offset = 0;
        foreach (var part in parts)
        {
            part.CopyTo(joined, offset);
            offset += part.Length;
        }
        return joined;
    }

    /// <summary>
    /// The 2048-bit SRP group of RFC 5054, which Apple's service negotiates.
    /// </summary>
    public static readonly byte[] Group2048 = Convert.FromHexString(
        "AC6BDB41324A9A9BF166DE5E1389582FAF72B6651987EE07FC3192943DB56050" +
        "A37329CBB4A099ED8193E0757767A13DD52312AB4B03310DCD7F48A9DA04FD50" +
        "E8083969EDB767B0CF6095179A163AB3661A05FBD5FAAAE82918A9962F0B93B8" +
        "55F97993EC975EEAA80D740ADBF4FF747359D041D5C33EA71D281E446B14773B" +
        "CA97B43A23FB801676BD207A436C6481F1D2B9078717461A5B9D32E688F87748" +
        "544523B524B0D57D5EA77A2775D2ECFA032CFBDBF52FB3786160279004E57AE6" +
        "AF874E7303CE53299CCC041C7BC308D82A5698F3A8D0C38271AE35F8E9DBFBB6" +
        "94B5C803D89F7AE435DE236D525F54759B65E372FCD68EF20FA7111F9E4AFF73");
}

/// <summary>The outcome of a completed SRP exchange, on the client's side.</summary>
public sealed record SrpSession(byte[] PremasterSecret, byte[] SessionKey, byte[] ClientProof, byte[] ExpectedServerProof);

/// <summary>
/// A failure of the exchange's arithmetic, such as a rejected public value.
/// </summary>
public sealed class SrpException(string message) : System.Exception(message);

/// <summary>
/// The two password derivations Apple's service negotiates, both PBKDF2 over the password's SHA-256 digest with the salt the
/// server supplies. The variant ("s2k" or "s2k_fo") is server-chosen, and getting it wrong fails the password proof with no
/// indication why.
/// </summary>
public static class ApplePasswordDerivation
{
    /// <summary>
    /// The variant in which the raw SHA-256 digest enters PBKDF2.
    /// </summary>
    public const string S2k = "s2k";

    /// <summary>The variant in which the password's digest enters PBKDF2 as lowercase hex rather than raw bytes.</summary>
    public const string S2kFo = "s2k_fo";

    public static byte[] Derive(string password, byte[] salt, int iterations, string variant)
    {
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(password));
        // Any variant string other than S2kFo, including an unknown one, takes the raw-digest
        // path.
        var folded = variant == S2kFo ? Encoding.ASCII.GetBytes(Convert.ToHexString(digest).ToLowerInvariant()) : digest;
        // The output is always 32 bytes, the SHA-256 width.
        return Rfc2898DeriveBytes.Pbkdf2(folded, salt, iterations, HashAlgorithmName.SHA256, 32);
    }
}
