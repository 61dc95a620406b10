/*
 * Supplies the cryptography for a remote session: P-256 key agreement, a SHA-256 transcript hash,
 * HKDF key derivation and AES-GCM records. A caller creates keys with NewEphemeral or FromPrivate
 * and exchanges PublicPoint output. It then combines Agree and TranscriptHash in DeriveKeys, whose
 * RemoteKeys gives direction-labelled HMACs and one key per direction for RecordCipher. Base64Url
 * and Base32 give unpadded text encodings of byte arrays.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Syrinix.Services.Remote;

public static class Base64Url
{
    public static string Encode(ReadOnlySpan<byte> b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] Decode(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores the '=' padding the encoder trims: a 6-character string gets (4-2)%4 = 2, and
        // an 8-character string gets none.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    /// <summary>
    /// Returns false for null or malformed input. A negative length accepts any decoded size. On a
    /// size mismatch, bytes still holds the decoded data.
    /// </summary>
    public static bool TryDecode(string s, int length, out byte[] bytes)
    {
        bytes = [];
        if (s == null) return false;
        try
        {
            bytes = Decode(s);
        }
        catch (FormatException)
        {
            return false;
        }

        return length < 0 || bytes.Length == length;
    }
}

public static class Base32
{
    private const string Alphabet = "abcdefghijklmnopqrstuvwxyz234567";

    public static string Encode(ReadOnlySpan<byte> data)
    {
        // Capacity is the bit count divided by 5, rounded up: 3 bytes give 24 bits and (24+4)/5 =
        // 5 characters.
        var sb = new StringBuilder((data.Length * 8 + 4) / 5);
        int buf = 0, n = 0;
        foreach (var b in data)
        {
            // Bits shifted past bit 31 are lost, but only the low n bits (never 13 or more) are
            // ever read.
            buf = (buf << 8) | b;
            n += 8;
            for (; n >= 5; n -= 5)
                sb.Append(Alphabet[(buf >> (n - 5)) & 31]);
        }

        // Leftover bits are left-aligned and zero-filled. One byte gives 5 bits, then 3 bits
        // shifted left by 2, so 2 characters.
        if (n > 0) sb.Append(Alphabet[(buf << (5 - n)) & 31]);
        return sb.ToString();
    }
}

/// <summary>Clés de session : trois sous‑clés indépendantes + MAC sur la transcription.</summary>
public sealed record RemoteKeys(byte[] Transcript, byte[] ClientToHostKey, byte[] HostToClientKey, byte[] Mac)
{
    /// <summary>
    /// Both MACs use the same key, but the different ASCII labels make the host and client
    /// confirmations distinct.
    /// </summary>
    public byte[] HostMac() => HMACSHA256.HashData(Mac, Bytes("host", Transcript));
    public byte[] ClientMac() => HMACSHA256.HashData(Mac, Bytes("client", Transcript));

    private static byte[] Bytes(string s, byte[] suffix) => [..Encoding.ASCII.GetBytes(s), ..suffix];
}

public static class RemoteCrypto
{
    public const byte Handshake = 0, Record = 1;
    public const int PointLength = 65; // 0x04 || X(32) || Y(32)
    public const int NonceLength = 16, SecretLength = 32, TagLength = 16;
    private static readonly byte[] TranscriptTag = Encoding.ASCII.GetBytes("5090AI-remote-v1");
    private static readonly byte[] KeyInfo = Encoding.ASCII.GetBytes("5090AI keys v1");

    public static ECDiffieHellman NewEphemeral() => ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

    public static ECDiffieHellman FromPrivate(byte[] d)
    {
        var e = ECDiffieHellman.Create();
        e.ImportParameters(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, D = d });
        return e;
    }

    /// <summary>Point public non compressé.</summary>
    public static byte[] PublicPoint(ECDiffieHellman key)
    {
        var q = key.ExportParameters(false).Q;
        var r = new byte[PointLength];
        r[0] = 4;
        // X and Y are left-padded to 32 bytes each, so a 31-byte X starts at index 2 and index 1
        // stays zero.
        q.X!.CopyTo(r, 33 - q.X.Length);
        q.Y!.CopyTo(r, PointLength - q.Y.Length);
        return r;
    }

    public static byte[] Agree(ECDiffieHellman mine, byte[] peerPoint)
    {
        // Only the length and the uncompressed 0x04 prefix are checked here.
        if (peerPoint.Length != PointLength || peerPoint[0] != 4)
            throw new CryptographicException("point invalide");
        using var peer = ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = peerPoint[1..33], Y = peerPoint[33..] }
        });
        // This is the raw shared secret with no hashing; DeriveKeys mixes it into the HKDF salt.
        return mine.DeriveRawSecretAgreement(peer.PublicKey);
    }

    public static byte[] TranscriptHash(string id, byte[] ec, byte[] nc, byte[] eh, byte[] nh)
    {
        using var md = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        md.AppendData(TranscriptTag);
        // The zero bytes delimit the variable-length id. The points and nonces after it are
        // concatenated with no separators.
        md.AppendData([0]);
        md.AppendData(Encoding.UTF8.GetBytes(id));
        md.AppendData([0]);
        md.AppendData(ec);
        md.AppendData(nc);
        md.AppendData(eh);
        md.AppendData(nh);
        return md.GetHashAndReset();
    }

    public static RemoteKeys DeriveKeys(byte[] psk, byte[] z, byte[] th)
    {
        var salt = SHA256.HashData([..z, ..th]);
        // The 96 output bytes split into 32 for client-to-host, 32 for host-to-client and 32 for
        // the MAC key.
        var o = HKDF.DeriveKey(HashAlgorithmName.SHA256, psk, 96, salt, KeyInfo);
        return new(th, o[..SecretLength], o[SecretLength..64], o[64..]);
    }

    public static bool MacEquals(byte[] a, byte[] b) => CryptographicOperations.FixedTimeEquals(a, b);
}

/// <summary>Compteur 64 bits par sens, sans reprise possible.</summary>
public sealed class RecordCipher : IDisposable
{
    private readonly AesGcm aes;
    /// <summary>
    /// Seal and Open share this counter, so one instance serves one direction. Every call consumes
    /// a nonce, including an Open whose decryption throws.
    /// </summary>
    private ulong counter;

    public RecordCipher(byte[] key) => aes = new AesGcm(key, RemoteCrypto.TagLength);

    public byte[] Seal(ReadOnlySpan<byte> plaintext)
    {
        // The nonce is 4 zero bytes followed by the big-endian counter, so counter 1 ends in 01.
        var nonce = new byte[12];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64BigEndian(nonce.AsSpan(4), counter++);
        // The layout is a type byte, ciphertext of plaintext length, then the 16-byte tag, with no
        // associated data.
        var record = new byte[1 + plaintext.Length + RemoteCrypto.TagLength];
        record[0] = RemoteCrypto.Record;
        aes.Encrypt(nonce, plaintext, record.AsSpan(1, plaintext.Length), record.AsSpan(1 + plaintext.Length), default);
        return record;
    }

    public byte[] Open(ReadOnlySpan<byte> record)
    {
        // The minimum is 17 bytes, which is a type byte plus a tag for an empty plaintext.
        if (record.Length < 1 + RemoteCrypto.TagLength || record[0] != RemoteCrypto.Record)
            throw new CryptographicException("enregistrement non reconnu");
        var body = record[1..];
        var nonce = new byte[12];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64BigEndian(nonce.AsSpan(4), counter++);
        var plain = new byte[body.Length - RemoteCrypto.TagLength];
        aes.Decrypt(nonce, body[..plain.Length], body[plain.Length..], plain, default);
        return plain;
    }

    public void Dispose() => aes.Dispose();
}
