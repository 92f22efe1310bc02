/*
 * Encrypts and decrypts AES-GCM with a 16-byte tag by combining single-block AES calls into
 * counter mode and a GHASH accumulator. Both directions derive the hash subkey and the pre-counter
 * block J0 the same way. Both run the keystream from the block after J0 and compute the tag over
 * the additional data and the ciphertext. Decryption therefore checks the tag before producing any
 * plaintext. The nested GHash class keeps the running hash value and buffers partial blocks
 * between Update calls.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Elsewhere.Core.AppleId;

/// <summary>AES-GCM with a 16-byte authentication tag, built as CTR + GHASH in managed pieces over the
/// AES block op (<see cref="Aes.EncryptEcb(byte[], PaddingMode)"/>). One ECB call over the zero block
/// yields the hash subkey.</summary>
internal static class AesGcm16
{
    private const int Block = 16;

    public static byte[] Encrypt(byte[] key, ReadOnlySpan<byte> iv, ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> aad, out byte[] tag)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        // The hash subkey H is the encryption of the all-zero block under the same key that drives
        // the keystream.
        var h = aes.EncryptEcb(new byte[Block], PaddingMode.None);
        var j0 = PreCounter(h, iv);
        // The payload keystream starts at inc_32(J0) because J0 itself is reserved for masking the
        // tag in Tag.
        var cipher = Ctr(aes, Increment(j0), plaintext);
        // The tag covers the ciphertext, not the plaintext, so Ctr has to run before Tag.
        tag = Tag(aes, h, j0, aad, cipher);
        return cipher;
    }

    /// <exception cref="CryptographicException">The tag does not authenticate.</exception>
    public static byte[] Decrypt(byte[] key, ReadOnlySpan<byte> iv, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, ReadOnlySpan<byte> aad)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        var h = aes.EncryptEcb(new byte[Block], PaddingMode.None);
        var j0 = PreCounter(h, iv);
        // The tag is computed from the ciphertext first, so a mismatch throws before any plaintext
        // is produced.
        var computed = Tag(aes, h, j0, aad, ciphertext);
        // Only full 16-byte tags are accepted, and the comparison time does not depend on where
        // the bytes differ.
        if (tag.Length != Block || !CryptographicOperations.FixedTimeEquals(computed, tag))
        {
            throw new CryptographicException("The authentication tag does not match.");
        }
        return Ctr(aes, Increment(j0), ciphertext);
    }

    private static byte[] PreCounter(byte[] h, ReadOnlySpan<byte> iv)
    {
        // A 12-byte IV becomes J0 directly: the IV is followed by the 32-bit counter 1, so bytes
        // 12 to 15 are 00 00 00 01.
        if (iv.Length == 12)
        {
            var j0 = new byte[Block];
            iv.CopyTo(j0);
            j0[Block - 1] = 1;
            return j0;
        }

        // Any other IV length, including zero, is hashed. The zero-padded IV is followed by a
        // length block whose last 8 bytes hold the IV length in bits, so a 16-byte IV writes 128.
        var ghash = new GHash(h);
        ghash.Update(iv);
        ghash.Pad();
        var lengths = new byte[Block];
        BinaryPrimitives.WriteUInt64BigEndian(lengths.AsSpan(8), (ulong)iv.Length * 8);
        ghash.Update(lengths);
        return ghash.Digest();
    }

    private static byte[] Tag(Aes aes, byte[] h, byte[] j0, ReadOnlySpan<byte> aad, ReadOnlySpan<byte> cipher)
    {
        var ghash = new GHash(h);
        // The additional data and the ciphertext are each padded separately, so the ciphertext and
        // the length block each start on their own block boundary.
        ghash.Update(aad);
        ghash.Pad();
        ghash.Update(cipher);
        ghash.Pad();
        var lengths = new byte[Block];
        // The first half holds the bit length of the additional data and the second half the bit
        // length of the ciphertext, both big-endian; 20 bytes of additional data gives 160.
        BinaryPrimitives.WriteUInt64BigEndian(lengths, (ulong)aad.Length * 8);
        BinaryPrimitives.WriteUInt64BigEndian(lengths.AsSpan(8), (ulong)cipher.Length * 8);
        ghash.Update(lengths);

        var tag = ghash.Digest();
        // XORing with E(K, J0) turns the GHASH output into the tag.
        var mask = aes.EncryptEcb(j0, PaddingMode.None);
        for (var i = 0; i < Block; i++)
        {
            tag[i] ^= mask[i];
        }
        return tag;
    }

    private static byte[] Ctr(Aes aes, byte[] counter, ReadOnlySpan<byte> input)
    {
        var output = new byte[input.Length];
        // The counter is cloned so the caller's array is left untouched; Increment also returns a
        // fresh array.
        var counterBlock = (byte[])counter.Clone();
        for (var offset = 0; offset < input.Length; offset += Block)
        {
            var stream = aes.EncryptEcb(counterBlock, PaddingMode.None);
            // The last block may be partial and uses only n keystream bytes, so the output length
            // equals the input length and empty input yields an empty array.
            var n = Math.Min(Block, input.Length - offset);
            for (var i = 0; i < n; i++)
            {
                output[offset + i] = (byte)(input[offset + i] ^ stream[i]);
            }
            counterBlock = Increment(counterBlock);
        }
        return output;
    }

    /// <summary>The GCM counter increment (inc_32): low word +1 mod 2^32, the rest intact.</summary>
    private static byte[] Increment(byte[] block)
    {
        var next = (byte[])block.Clone();
        // Only bytes 12 to 15 change, modulo 2^32, so FF FF FF FF becomes 00 00 00 00 with no
        // carry into byte 11.
        var low = BinaryPrimitives.ReadUInt32BigEndian(next.AsSpan(12));
        BinaryPrimitives.WriteUInt32BigEndian(next.AsSpan(12), low + 1);
        return next;
    }

    /// <summary>GHASH, NIST SP 800-38D algorithm 1: blocks read MSB-first,
    /// X times Y multiplied in GF(2^128) with r = 0xE1 followed by 120 zero bits.</summary>
    private sealed class GHash
    {
        /// <summary>
        /// H is split into big-endian halves, with _hHi holding bytes 0 to 7.
        /// </summary>
        private readonly ulong _hHi;
        private readonly ulong _hLo;
        /// <summary>
        /// Y is the running GHASH value, replaced once per absorbed block.
        /// </summary>
        private ulong _yHi;
        private ulong _yLo;
        /// <summary>
        /// Bytes wait here until a full block is gathered; _filled counts them and stays between 0
        /// and 15 between calls.
        /// </summary>
        private readonly byte[] _partial = new byte[Block];
        private int _filled;

        public GHash(byte[] h)
        {
            _hHi = BinaryPrimitives.ReadUInt64BigEndian(h);
            _hLo = BinaryPrimitives.ReadUInt64BigEndian(h.AsSpan(8));
        }

        public void Update(ReadOnlySpan<byte> data)
        {
            foreach (var b in data)
            {
                // Every sixteenth byte triggers Absorb, which resets _filled to 0.
                _partial[_filled++] = b;
                if (_filled == Block)
                {
                    Absorb();
                }
            }
        }

        /// <summary>GHASH's zero padding to the next block boundary.</summary>
        public void Pad()
        {
            // An empty buffer means the data is already block-aligned, so no extra zero block is
            // hashed.
            if (_filled == 0)
            {
                return;
            }
            Array.Clear(_partial, _filled, Block - _filled);
            Absorb();
        }

        public byte[] Digest()
        {
            // Digest pads any leftover bytes but does not reset Y, so each instance serves one
            // hash.
            Pad();
            var result = new byte[Block];
            BinaryPrimitives.WriteUInt64BigEndian(result, _yHi);
            BinaryPrimitives.WriteUInt64BigEndian(result.AsSpan(8), _yLo);
            return result;
        }

        private void Absorb()
        {
            // This computes Y = (Y xor block) times H, and the multiplication is the loop below.
            _yHi ^= BinaryPrimitives.ReadUInt64BigEndian(_partial);
            _yLo ^= BinaryPrimitives.ReadUInt64BigEndian(_partial.AsSpan(8));
            _filled = 0;

            ulong zHi = 0, zLo = 0;
            var vHi = _hHi;
            var vLo = _hLo;
            for (var i = 0; i < 128; i++)
            {
                // Bit i counts from the most significant bit of byte 0, which is GCM's bit order.
                var bit = i < 64 ? (_yHi >> (63 - i)) & 1 : (_yLo >> (127 - i)) & 1;
                if (bit != 0)
                {
                    zHi ^= vHi;
                    zLo ^= vLo;
                }

                // V shifts right one bit each step; when a 1 falls off the low end, reduction XORs
                // R (0xE1 in the top byte) into the high word.
                var lsb = vLo & 1;
                vLo = (vLo >> 1) | (vHi << 63);
                vHi >>= 1;
                if (lsb != 0)
                {
                    vHi ^= 0xE100000000000000;
                }
            }
            _yHi = zHi;
            _yLo = zLo;
        }
    }
}
