// Replacement for the outside MandarinJuiceCore library, written for this project from the calls
// in Rensania/src/SaveAccountCodec.cs. It is not the original cipher: saves written through it
// open only with this replacement.
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace MandarinJuiceCore.Helpers;

public sealed class MandarinDeencryptor
{
    private readonly ulong _seed;

    public MandarinDeencryptor(ulong seed) => _seed = seed;

    /// <summary>Encrypts the plaintext under the key; the body is the padded plaintext followed by
    /// an 8-byte tag, so its length is a multiple of 4.</summary>
    public byte[] EncryptData(byte[] plaintext, ulong key)
    {
        int padded = (plaintext.Length + 3) & ~3;
        byte[] output = new byte[padded + 8];
        plaintext.CopyTo(output, 0);
        Tag(plaintext, key).CopyTo(output, padded);
        Apply(output, key);
        return output;
    }

    /// <summary>Decrypts into the destination, whose length is the plaintext's; throws
    /// InvalidDataException when the key is not the one the data was encrypted with.</summary>
    public void DecryptData(byte[] destination, byte[] encrypted, ulong key)
    {
        int padded = (destination.Length + 3) & ~3;
        if (encrypted.Length != padded + 8) throw new InvalidDataException("The encrypted body does not match its declared length.");
        byte[] clear = (byte[])encrypted.Clone();
        Apply(clear, key);
        clear.AsSpan(0, destination.Length).CopyTo(destination);
        if (!CryptographicOperations.FixedTimeEquals(clear.AsSpan(padded, 8), Tag(destination, key)))
            throw new InvalidDataException("The data was not encrypted with this key.");
    }

    private byte[] Tag(byte[] plaintext, ulong key)
    {
        byte[] keyBytes = new byte[16];
        BinaryPrimitives.WriteUInt64LittleEndian(keyBytes, _seed);
        BinaryPrimitives.WriteUInt64LittleEndian(keyBytes.AsSpan(8), key);
        return HMACSHA256.HashData(keyBytes, plaintext)[..8];
    }

    // XORs the buffer with a SHA-256 counter-mode keystream derived from the seed and the key.
    private void Apply(byte[] buffer, ulong key)
    {
        byte[] block = new byte[24];
        BinaryPrimitives.WriteUInt64LittleEndian(block, _seed);
        BinaryPrimitives.WriteUInt64LittleEndian(block.AsSpan(8), key);
        for (int offset = 0, counter = 0; offset < buffer.Length; offset += 32, counter++)
        {
            BinaryPrimitives.WriteInt64LittleEndian(block.AsSpan(16), counter);
            byte[] stream = SHA256.HashData(block);
            for (int i = 0; i < 32 && offset + i < buffer.Length; i++) buffer[offset + i] ^= stream[i];
        }
    }

    /// <summary>MurmurHash3 (x86, 32-bit) over whole little-endian words.</summary>
    public static uint Murmur3_32(ReadOnlySpan<uint> words, uint seed)
    {
        const uint c1 = 0xcc9e2d51, c2 = 0x1b873593;
        uint h = seed;
        foreach (uint word in words)
        {
            uint k = word * c1;
            k = (k << 15) | (k >> 17);
            k *= c2;
            h ^= k;
            h = (h << 13) | (h >> 19);
            h = h * 5 + 0xe6546b64;
        }
        h ^= (uint)(words.Length * 4);
        h ^= h >> 16; h *= 0x85ebca6b;
        h ^= h >> 13; h *= 0xc2b2ae35;
        h ^= h >> 16;
        return h;
    }
}
