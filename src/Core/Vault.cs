using System.IO;
using System.Security.Cryptography;

namespace ObroZo.Core;

/// <summary>
/// Per-user storage under LocalApplicationData\ObroZo. Small secrets (session token, device ids,
/// private keys) are kept by name; on Windows they are protected with DPAPI for the current user,
/// elsewhere they are stored as they are.
/// </summary>
public static class Vault
{
    public static string Root
    {
        get
        {
            // The startup log reads this before anything else runs, so it falls back to the temp
            // folder instead of throwing.
            try
            {
                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(local.Length > 0 ? local : Path.GetTempPath(), "ObroZo");
            }
            catch (Exception) { return Path.Combine(Path.GetTempPath(), "ObroZo"); }
        }
    }
    private static string PathOf(string name) => Path.Combine(Root, "Vault", name + ".bin");
    public static byte[]? Read(string name)
    {
        string path = PathOf(name);
        if (!File.Exists(path)) return null;
        byte[] stored = File.ReadAllBytes(path);
        if (!OperatingSystem.IsWindows()) return stored;
        try { return ProtectedData.Unprotect(stored, null, DataProtectionScope.CurrentUser); }
        finally { CryptographicOperations.ZeroMemory(stored); }
    }
    public static void Write(string name, byte[] data) =>
        AtomicWrite(PathOf(name), OperatingSystem.IsWindows() ? ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser) : data);
    /// <summary>
    /// Removing a name that was never written does nothing.
    /// </summary>
    public static void Remove(string name) { if (File.Exists(PathOf(name))) File.Delete(PathOf(name)); }
    /// <summary>
    /// The P-256 identity stored under the name, made and stored the first time it is asked for.
    /// </summary>
    public static ECDiffieHellman Identity(string name)
    {
        byte[] scalar = Read(name) ?? P256.Scalar();
        try
        {
            if (!File.Exists(PathOf(name))) Write(name, scalar);
            (byte[] x, byte[] y) = P256.Public(scalar);
            return new ManagedP256(scalar, x, y);
        }
        finally { CryptographicOperations.ZeroMemory(scalar); }
    }
    public static void AtomicWrite(string path, byte[] data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(temp, data);
        File.Move(temp, path, true);
    }
}
