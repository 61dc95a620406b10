using System.Security.Cryptography;
using System.Text;
using Syrinix.Services.Remote;

namespace Syrinix.Tests;

public class RemoteCryptoTests
{
    static (RemoteKeys Host, RemoteKeys Client) Handshake()
    {
        using var host = RemoteCrypto.NewEphemeral();
        using var client = RemoteCrypto.NewEphemeral();
        var psk = RandomNumberGenerator.GetBytes(RemoteCrypto.SecretLength);
        var nc = RandomNumberGenerator.GetBytes(RemoteCrypto.NonceLength);
        var nh = RandomNumberGenerator.GetBytes(RemoteCrypto.NonceLength);
        var ec = RemoteCrypto.PublicPoint(client);
        var eh = RemoteCrypto.PublicPoint(host);
        var th = RemoteCrypto.TranscriptHash("device-1", ec, nc, eh, nh);
        return (RemoteCrypto.DeriveKeys(psk, RemoteCrypto.Agree(host, ec), th),
                RemoteCrypto.DeriveKeys(psk, RemoteCrypto.Agree(client, eh), th));
    }

    [Fact]
    public void BothSidesDeriveTheSameKeysAndARecordIsSealedAndOpened()
    {
        var (host, client) = Handshake();
        Assert.True(RemoteCrypto.MacEquals(host.HostMac(), client.HostMac()));
        Assert.False(RemoteCrypto.MacEquals(host.HostMac(), host.ClientMac()));

        using var seal = new RecordCipher(client.ClientToHostKey);
        using var open = new RecordCipher(host.ClientToHostKey);
        foreach (var text in new[] { "hello", "", "second" })
            Assert.Equal(text, Encoding.UTF8.GetString(open.Open(seal.Seal(Encoding.UTF8.GetBytes(text)))));
    }

    [Fact]
    public void TamperedOutOfOrderOrForeignRecordsAreRefused()
    {
        var (host, client) = Handshake();
        using (var seal = new RecordCipher(client.ClientToHostKey))
        using (var open = new RecordCipher(host.ClientToHostKey))
        {
            var record = seal.Seal("pay 10"u8);
            record[3] ^= 1;
            Assert.ThrowsAny<CryptographicException>(() => open.Open(record));
        }
        using (var seal = new RecordCipher(client.ClientToHostKey))
        using (var open = new RecordCipher(host.ClientToHostKey))
        {
            var first = seal.Seal("one"u8);
            var second = seal.Seal("two"u8);
            Assert.ThrowsAny<CryptographicException>(() => open.Open(second));
        }
        using (var seal = new RecordCipher(client.ClientToHostKey))
        using (var open = new RecordCipher(host.HostToClientKey))
            Assert.ThrowsAny<CryptographicException>(() => open.Open(seal.Seal("x"u8)));
        using (var open = new RecordCipher(host.ClientToHostKey))
            Assert.ThrowsAny<CryptographicException>(() => open.Open(new byte[RemoteCrypto.TagLength]));
    }
}
