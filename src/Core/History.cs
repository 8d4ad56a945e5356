using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ObroZo.Core;

/// <summary>
/// The per-account local cache of one conversation each: messages, members, pending files, outbox,
/// draft and cursors.
/// </summary>
public interface IHistory : IDisposable
{
    IEnumerable<int> Conversations();
    /// <summary>Never null: a fresh copy that the caller may change, or an empty object.</summary>
    JsonObject Load(int conversation);
    void Save(int conversation, JsonObject cached);
}

/// <summary>
/// Keeps each conversation in its own file under Vault.Root\History\{account}, encrypted at rest
/// with AES-GCM under a per-account key kept in the Vault.
/// </summary>
public sealed class History : IHistory
{
    private readonly string folder;
    private readonly byte[] key;

    public History(int userId)
    {
        folder = Path.Combine(Vault.Root, "History", userId.ToString());
        string name = $"history-{userId}";
        key = Vault.Read(name) ?? RandomNumberGenerator.GetBytes(32);
        if (!File.Exists(Path.Combine(Vault.Root, "Vault", name + ".bin"))) Vault.Write(name, key);
    }
    private string FileOf(int conversation) => Path.Combine(folder, conversation + ".bin");
    public IEnumerable<int> Conversations() => Directory.Exists(folder)
        ? [.. Directory.EnumerateFiles(folder, "*.bin").Select(file => int.TryParse(Path.GetFileNameWithoutExtension(file), out int id) ? id : 0).Where(id => id > 0)]
        : [];
    public JsonObject Load(int conversation)
    {
        string path = FileOf(conversation);
        if (!File.Exists(path)) return [];
        byte[] plain = MessageCrypto.Open(File.ReadAllBytes(path), key);
        try { return JsonNode.Parse(plain) as JsonObject ?? []; }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }
    public void Save(int conversation, JsonObject cached)
    {
        byte[] plain = Encoding.UTF8.GetBytes(cached.ToJsonString());
        try { Vault.AtomicWrite(FileOf(conversation), MessageCrypto.Seal(plain, key)); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }
    public void Dispose() => CryptographicOperations.ZeroMemory(key);
}
