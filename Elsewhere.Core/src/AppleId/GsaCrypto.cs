using System.Security.Cryptography;

namespace Elsewhere.Core.AppleId;

// The key schedule behind GSA session data and app tokens. Pure bytes in and bytes out.
// Session data is AES-CBC with PKCS7 padding, keyed and seeded by HMAC-SHA256 of the session key.
//
// app token =   XYZ (3B)          "XYZ"                      <- ASCII bytes, also the additional data
//             + nonce (16B)       random
//             + ciphertext        AES-GCM
//             + tag (16B)
public static class GsaCrypto {
    /// <summary>
    /// Both labels are ASCII bytes with the trailing colon; the key and IV come from HMAC-SHA256
    /// over them, so any change to a label changes every key and IV derived from them.
    /// </summary>
    private static readonly byte[] KeyLabel = System.Text.Encoding.ASCII.GetBytes("extra data key:");
    private static readonly byte[] IvLabel = System.Text.Encoding.ASCII.GetBytes("extra data iv:");
    private static readonly byte[] TokenVersion = System.Text.Encoding.ASCII.GetBytes("XYZ");

    private const int GcmIvSize = 16;
    private const int GcmTagSize = 16;

    /// <summary>Decrypts Apple's session data with the session key.</summary>
    public static byte[] DecryptSessionData(byte[] spd, byte[] sessionKey)
    {
        // The IV depends only on the session key, so every encryption under one key reuses the
        // same IV.
        using var aes = CbcFor(sessionKey, out var iv);
        try
        {
            return aes.DecryptCbc(spd, iv, PaddingMode.PKCS7);
        }
        catch (CryptographicException ex)
        {
            // Bad padding or a wrong key surfaces here as a protocol error, with the cryptographic
            // failure kept as the inner exception.
            throw new GsaProtocolException("Apple's session data could not be decrypted.", ex);
        }
    }

    /// <summary>Encrypts session data with the session key.</summary>
    public static byte[] EncryptSessionData(byte[] plaintext, byte[] sessionKey)
    {
        using var aes = CbcFor(sessionKey, out var iv);
        return aes.EncryptCbc(plaintext, iv, PaddingMode.PKCS7);
    }

    // Key and IV for the session-data AES; the IV is the HMAC output sliced to 16 bytes.
    private static Aes CbcFor(byte[] sessionKey, out byte[] iv)
    {
        var aes = Aes.Create();
        // HMAC-SHA256 yields 32 bytes, so the session-data cipher is always AES-256.
        aes.Key = HMACSHA256.HashData(sessionKey, KeyLabel);
        // The HMAC output is 32 bytes and CBC takes a 16-byte IV, so only the first half is used.
        iv = HMACSHA256.HashData(sessionKey, IvLabel)[..16];
        return aes;
    }

    /// <summary>The checksum over "apptokens" + adsid + app, keyed by the session key.</summary>
    public static byte[] AppTokensChecksum(byte[] sk, string adsid, string app)
    {
        return HMACSHA256.HashData(sk, System.Text.Encoding.UTF8.GetBytes("apptokens" + adsid + app));
    }

    /// <summary>Unseals an app token by its layout: XYZ, nonce (16), ciphertext, tag (16).</summary>
    public static byte[] DecryptAppToken(byte[] et, byte[] sk)
    {
        // The smallest valid token is 3 + 16 + 16 = 35 bytes, which leaves an empty ciphertext;
        // anything shorter cannot be sliced.
        if (et.Length < TokenVersion.Length + GcmIvSize + GcmTagSize)
        {
            throw new GsaProtocolException("Apple's app token was too short to decrypt.", null);
        }
        if (!et.AsSpan(0, TokenVersion.Length).SequenceEqual(TokenVersion))
        {
            throw new GsaProtocolException("Apple's app token has an unknown version.", null);
        }

        // The version bytes are the additional data, so authentication also covers the header as
        // well as the ciphertext.
        ReadOnlySpan<byte> header = et.AsSpan(0, TokenVersion.Length);
        ReadOnlySpan<byte> nonce = et.AsSpan(TokenVersion.Length, GcmIvSize);
        // For example, a 60-byte token leaves 60 - 3 - 16 - 16 = 25 bytes of ciphertext.
        int cipherLength = et.Length - TokenVersion.Length - GcmIvSize - GcmTagSize;
        ReadOnlySpan<byte> ciphertext = et.AsSpan(TokenVersion.Length + GcmIvSize, cipherLength);
        ReadOnlySpan<byte> tag = et.AsSpan(et.Length - GcmTagSize);
        try
        {
            return AesGcm16.Decrypt(sk, nonce, ciphertext, tag, header);
        }
        catch (CryptographicException ex)
        {
            throw new GsaProtocolException("Apple's app token failed its integrity check.", ex);
        }
    }

    /// <summary>Builds an app token in the same layout, with a fresh random nonce.</summary>
    public static byte[] EncryptAppToken(byte[] plaintext, byte[] sk)
    {
        // A fresh nonce is drawn per token, so two encryptions of the same plaintext differ.
        byte[] nonce = RandomNumberGenerator.GetBytes(GcmIvSize);
        byte[] ciphertext = AesGcm16.Encrypt(sk, nonce, plaintext, TokenVersion, out byte[] tag);
        var token = new List<byte>();
        // The order must match the slicing in DecryptAppToken: version, nonce, ciphertext, tag.
        token.AddRange(TokenVersion);
        token.AddRange(nonce);
        token.AddRange(ciphertext);
        token.AddRange(tag);
        return token.ToArray();
    }
}
