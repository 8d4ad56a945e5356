/*
 * Tests the core's message encryption, key vault, local history, raw HTTP response parsing,
 * download address checks and attachment name cleaning. Member builds a recipient record in the
 * shape MessageCrypto.Encrypt takes. Parse and Ascii feed hand-written byte strings to
 * HttpResponseReader as if they were read from a connection. Vault identities and History files
 * are kept on disk between runs, so the fixed names and the user id 900001 are reused every time
 * the tests run.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using ObroZo.Core;
using Xunit;

namespace ObroZo.Tests;

public class CoreTests
{
    /// <summary>
    /// Each member gets one device whose uid is "d" plus the id and whose public key comes from the
    /// given identity.
    /// </summary>
    static JsonObject Member(int id, ECDiffieHellman identity) => new()
    {
        ["id"] = id,
        ["devices"] = new JsonArray(new JsonObject { ["device_uid"] = "d" + id, ["public_key"] = MessageCrypto.PublicKey(identity) })
    };

    [Fact]
    public void MessageFromOneVaultIdentityOpensForItsRecipientOnly()
    {
        using var sender = Vault.Identity("test-sender");
        using var reader = Vault.Identity("test-reader");
        using var outsider = Vault.Identity("test-outsider");
        // The payload carries one shared ciphertext and nonce, plus a "keys" array with one
        // encrypted_key for each recipient_id.
        JsonObject payload = MessageCrypto.Encrypt("hello", [Member(1, sender), Member(2, reader)], sender);
        // Row rebuilds the single-recipient row that Decrypt reads by picking that recipient's key
        // entry; First throws if the id has no entry.
        JsonObject Row(int id) => new()
        {
            ["ciphertext"] = payload["ciphertext"]!.DeepClone(),
            ["nonce"] = payload["nonce"]!.DeepClone(),
            ["encrypted_key"] = Json.Rows(payload, "keys").First(key => Json.Number(key, "recipient_id") == id)["encrypted_key"]!.DeepClone()
        };
        Assert.Equal("hello", MessageCrypto.Decrypt(Row(2), reader, MessageCrypto.PublicKey(sender)));
        // The outsider's private key derives a different shared secret for the reader's key, so
        // opening the row fails.
        Assert.ThrowsAny<CryptographicException>(() => MessageCrypto.Decrypt(Row(2), outsider, MessageCrypto.PublicKey(sender)));
    }

    [Fact]
    public void ManagedAgreementEqualsThePlatformOnTheSameKeys()
    {
        // Both implementations get the same random scalar and its public point, so equal raw
        // agreements against a fresh peer show the managed curve arithmetic matches the
        // platform's.
        byte[] scalar = P256.Scalar();
        (byte[] x, byte[] y) = P256.Public(scalar);
        using var managed = new ManagedP256(scalar, x, y);
        using var platform = ECDiffieHellman.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, D = scalar, Q = new ECPoint { X = x, Y = y } });
        using var peer = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        Assert.Equal(platform.DeriveRawSecretAgreement(peer.PublicKey), managed.DeriveRawSecretAgreement(peer.PublicKey));
    }

    [Fact]
    public void VaultKeepsAnIdentityUntilRemoved()
    {
        string first;
        // The second call with the same name must load the stored key rather than make a new one.
        using (var identity = Vault.Identity("test-roundtrip")) first = MessageCrypto.PublicKey(identity);
        using (var again = Vault.Identity("test-roundtrip")) Assert.Equal(first, MessageCrypto.PublicKey(again));
        // After removal, Read gives null and Identity creates a new key, so its public key
        // differs.
        Vault.Remove("test-roundtrip");
        Assert.Null(Vault.Read("test-roundtrip"));
        using var fresh = Vault.Identity("test-roundtrip");
        Assert.NotEqual(first, MessageCrypto.PublicKey(fresh));
    }

    [Fact]
    public void HistorySurvivesANewInstanceAndIsEncryptedAtRest()
    {
        // Each using block disposes its History before the next one opens the same user's store.
        using (var history = new History(900001)) history.Save(7, new JsonObject { ["draft"] = "secret words" });
        using (var reopened = new History(900001))
        {
            Assert.Contains(7, reopened.Conversations());
            Assert.Equal("secret words", Json.Text(reopened.Load(7), "draft"));
            // A conversation that was never saved loads as empty instead of throwing.
            Assert.Empty(reopened.Load(8));
        }
        // One saved conversation is expected to leave exactly one file, and that file must not
        // contain the plaintext.
        string file = Directory.EnumerateFiles(Path.Combine(Vault.Root, "History", "900001")).Single();
        Assert.DoesNotContain("secret", Encoding.UTF8.GetString(File.ReadAllBytes(file)));
    }

    /// <summary>
    /// The GET request to Api.Origin is passed as the request the parsed response answers.
    /// </summary>
    static Task<HttpResponseMessage> Parse(byte[] raw) => HttpResponseReader.Read(new MemoryStream(raw), new HttpRequestMessage(HttpMethod.Get, Api.Origin));
    static byte[] Ascii(string text) => Encoding.ASCII.GetBytes(text);

    [Fact]
    public async Task ResponseReaderFramesBodies()
    {
        // The interim 100 Continue is skipped, and chunks of 3 and 2 bytes join to "abcde" before
        // the zero-size chunk ends the body.
        var chunked = await Parse(Ascii("HTTP/1.1 100 Continue\r\n\r\nHTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n3\r\nabc\r\n2\r\nde\r\n0\r\n\r\n"));
        Assert.Equal("abcde", await chunked.Content.ReadAsStringAsync());
        // Content-Length 2 takes "ok" and leaves "EXTRA" unread, and a 404 comes back as a
        // response rather than an exception.
        var sized = await Parse(Ascii("HTTP/1.1 404 Not Found\r\nContent-Length: 2\r\n\r\nokEXTRA"));
        Assert.Equal(404, (int)sized.StatusCode);
        Assert.Equal("ok", await sized.Content.ReadAsStringAsync());
        using var packed = new MemoryStream();
        using (var gzip = new GZipStream(packed, CompressionLevel.Fastest, true)) gzip.Write(Ascii("zipped"));
        byte[] body = packed.ToArray();
        // Content-Length gives the compressed size, and the reader unpacks the gzip body to the
        // original text.
        var zipped = await Parse([.. Ascii($"HTTP/1.1 200 OK\r\nContent-Encoding: gzip\r\nContent-Length: {body.Length}\r\n\r\n"), .. body]);
        Assert.Equal("zipped", await zipped.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task ResponseReaderRefusesBareLineFeedsAndHugeMetadata()
    {
        // The status line ends with a bare LF, which must be refused even though the later lines
        // use CRLF.
        await Assert.ThrowsAsync<IOException>(() => Parse(Ascii("HTTP/1.1 200 OK\nContent-Length: 0\r\n\r\n")));
        // 40 headers of about 8,000 characters each make roughly 320,000 bytes of headers, which
        // the reader refuses with a message naming metadata.
        string headers = string.Concat(Enumerable.Range(0, 40).Select(i => $"X-{i}: {new string('a', 8000)}\r\n"));
        var error = await Assert.ThrowsAsync<IOException>(() => Parse(Ascii("HTTP/1.1 200 OK\r\n" + headers + "\r\n")));
        Assert.Contains("metadata", error.Message);
    }

    [Theory]
    [InlineData("https://elsewhere.example/api/file.php?id=1")]
    [InlineData("http://messenger.example/api/file.php?id=1")]
    [InlineData("https://messenger.example:8443/api/file.php?id=1")]
    [InlineData("https://user@messenger.example/api/file.php?id=1")]
    [InlineData("/api/other.php?id=1")]
    public void DownloadUriStaysOnTheFileEndpoint(string path)
    {
        // A relative file path resolves to the file endpoint, while each inline case changes the
        // host, scheme, port, user info or path and must throw.
        Assert.Equal("/api/file.php", Api.DownloadUri("/api/file.php?id=3").AbsolutePath);
        Assert.Throws<IOException>(() => Api.DownloadUri(path));
    }

    [Fact]
    public void AttachmentNamesAreSafeToSave()
    {
        // A reserved device name gets an underscore prefix.
        Assert.Equal("_COM1.txt", AttachmentName.Safe("COM1.txt"));
        // Separators, dots and the right-to-left override character are dropped, leaving
        // "evilexe.txt".
        Assert.Equal("evilexe.txt", AttachmentName.Safe("..\\dir/evil\u202Eexe.txt"));
        // A 304-character name is cut to 180 characters while its extension is kept.
        string cut = AttachmentName.Safe(new string('n', 300) + ".pdf");
        Assert.Equal(180, cut.Length);
        Assert.EndsWith(".pdf", cut);
    }
}
