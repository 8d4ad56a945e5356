/*
 * Builds and opens end-to-end encrypted messages and files with P-256 ECDH, HKDF-SHA256 and
 * AES-GCM. A message body is sealed once under a random 32-byte content key, which is then sealed
 * again for each recipient device under a wrapping key derived from the sender's identity and that
 * device's public key. Decrypt reverses this with the reader's identity and the sender's public
 * key, which yields the same wrapping key because ECDH agreement is symmetric. Files instead get a
 * standalone random key returned to the caller, and every sealed blob uses the nonce, ciphertext,
 * tag layout produced by Seal.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ObroZo.Core;

public static class MessageCrypto
{
    public static byte[] Decode(string text)
    {
        // Accepts standard and URL-safe Base64 with or without padding: whitespace is dropped,
        // URL-safe characters are mapped back, and length is padded to a multiple of four, so 22
        // characters become 24 with two '='.
        text = new string(text.Where(character => !char.IsWhiteSpace(character)).ToArray())
            .Replace('-', '+')
            .Replace('_', '/');
        return Convert.FromBase64String(text.PadRight((text.Length + 3) / 4 * 4, '='));
    }

    // The server stores this as an uninterpreted string; publish raw P-256 X9.62 points so every platform uses one format.
    public static string PublicKey(ECDiffieHellman identity)
    {
        var parameters = identity.ExportParameters(false);
        // The result is 65 bytes, the 0x04 uncompressed marker followed by 32-byte X and Y, which
        // fixes the sizes ImportPublic and ValidPublic check.
        byte[] point = [4, .. parameters.Q.X!, .. parameters.Q.Y!];
        return Convert.ToBase64String(point);
    }

    public static ECDiffieHellman ImportPublic(string value)
    {
        var bytes = Decode(value);
        if (bytes.Length != 65 || bytes[0] != 4)
            throw new CryptographicException("Invalid P-256 public key");
        return ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = bytes[1..33], Y = bytes[33..] }
        });
    }

    /// <summary>
    /// Shape check only; malformed text yields false instead of an exception so Encrypt can skip
    /// unusable device keys.
    /// </summary>
    private static bool ValidPublic(string value)
    {
        try
        {
            var bytes = Decode(value);
            return bytes.Length == 65 && bytes[0] == 4;
        }
        catch (Exception error) when (error is FormatException or ArgumentException) { return false; }
    }

    /// <summary>
    /// The raw ECDH secret is stretched by HKDF-SHA256 with no salt and a fixed info label into a
    /// 32-byte AES key, and is wiped even if derivation throws.
    /// </summary>
    private static byte[] WrappingKey(ECDiffieHellman identity, string publicKey)
    {
        using var peer = ImportPublic(publicKey);
        var shared = identity.DeriveRawSecretAgreement(peer.PublicKey);
        try
        {
            return HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32,
                info: Encoding.ASCII.GetBytes("ralrotra-e2ee-v1-content-key-wrap"));
        }
        finally { CryptographicOperations.ZeroMemory(shared); }
    }

    /// <summary>
    /// Output is a 12-byte random nonce, ciphertext as long as the input, then a 16-byte tag, so a
    /// sealed 32-byte content key is 60 bytes.
    /// </summary>
    public static byte[] Seal(byte[] plain, byte[] key)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        using var gcm = new AesGcm(key, 16);
        gcm.Encrypt(nonce, plain, cipher, tag);
        return [.. nonce, .. cipher, .. tag];
    }

    public static byte[] Open(byte[] combined, byte[] key)
    {
        // 28 is the nonce plus tag overhead, so the shortest valid input holds an empty plaintext;
        // a wrong key or altered bytes make Decrypt throw rather than return data.
        if (combined.Length < 28) throw new CryptographicException("Invalid encrypted data");
        var plain = new byte[combined.Length - 28];
        using var gcm = new AesGcm(key, 16);
        gcm.Decrypt(combined.AsSpan(0, 12), combined.AsSpan(12, plain.Length),
            combined.AsSpan(^16), plain);
        return plain;
    }

    public static JsonObject Encrypt(string text, IEnumerable<JsonObject> members, ECDiffieHellman identity)
    {
        var contentKey = RandomNumberGenerator.GetBytes(32);
        try
        {
            var body = Seal(Encoding.UTF8.GetBytes(text), contentKey);
            var keys = new JsonArray();
            foreach (var member in members)
            {
                // Devices whose public_key fails the shape check are skipped; a member with none
                // left falls back to its own key under device_uid legacy, and a member with
                // neither aborts the whole message.
                var devices = Json.Rows(member, "devices").Where(device => ValidPublic(Json.Text(device, "public_key"))).ToList();
                if (devices.Count == 0 && ValidPublic(Json.Text(member, "public_key")))
                    devices.Add(new JsonObject { ["device_uid"] = "legacy", ["public_key"] = Json.Text(member, "public_key") });
                if (devices.Count == 0) throw new CryptographicException("A recipient is missing an encryption key");
                foreach (var device in devices)
                {
                    var wrapping = WrappingKey(identity, Json.Text(device, "public_key"));
                    try
                    {
                        keys.Add(new JsonObject
                        {
                            ["recipient_id"] = Json.Number(member, "id"),
                            ["device_uid"] = Json.Text(device, "device_uid"),
                            ["encrypted_key"] = "v1:" + Convert.ToBase64String(Seal(contentKey, wrapping))
                        });
                    }
                    finally { CryptographicOperations.ZeroMemory(wrapping); }
                }
            }
            // Each member either adds at least one key or throws, so this only fires when members
            // is empty.
            if (keys.Count == 0) throw new CryptographicException("No recipient encryption keys available");
            return new JsonObject
            {
                ["ciphertext"] = Convert.ToBase64String(body[12..]),
                ["nonce"] = Convert.ToBase64String(body[..12]),
                ["keys"] = keys,
                ["attachments"] = new JsonArray()
            };
        }
        finally { CryptographicOperations.ZeroMemory(contentKey); }
    }

    public static string Decrypt(JsonObject row, ECDiffieHellman identity, string senderKey)
    {
        var wrapped = Json.Text(row, "encrypted_key");
        // Only keys with the v1: prefix, wrapped through WrappingKey, can be opened here.
        if (!wrapped.StartsWith("v1:", StringComparison.Ordinal))
            throw new CryptographicException("Message requires a different device key");
        var wrappingKey = WrappingKey(identity, senderKey);
        try
        {
            var contentKey = Open(Decode(wrapped[3..]), wrappingKey);
            try
            {
                var utf8 = new UTF8Encoding(false, true);
                // Nonce and ciphertext are joined back into the Seal layout, and the decoder
                // throws on invalid UTF-8 instead of substituting characters.
                return utf8.GetString(Open(Decode(Json.Text(row, "nonce")).Concat(Decode(Json.Text(row, "ciphertext"))).ToArray(), contentKey));
            }
            finally { CryptographicOperations.ZeroMemory(contentKey); }
        }
        finally { CryptographicOperations.ZeroMemory(wrappingKey); }
    }

    public static (byte[] Data, string Key) EncryptFile(byte[] data)
    {
        var key = RandomNumberGenerator.GetBytes(32);
        try
        {
            var magic = "UZENC1"u8.ToArray();
            // The 6-byte ASCII marker precedes the sealed data; the key string is built before its
            // bytes are wiped, so the returned Base64 is the caller's only copy.
            return ([.. magic, .. Seal(data, key)], Convert.ToBase64String(key));
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    public static byte[] DecryptFile(byte[] bytes, string value)
    {
        if (!bytes.AsSpan().StartsWith("UZENC1"u8)) throw new CryptographicException("File is not encrypted in UZENC1 format");
        var key = Decode(value);
        // The marker is skipped by its 6 bytes, and the decoded key is wiped after use.
        try { return Open(bytes[6..], key); }
        finally { CryptographicOperations.ZeroMemory(key); }
    }
}
