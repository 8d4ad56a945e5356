/*
 * Adapts a P-256 key, held as raw 32-byte X and Y coordinates plus an optional private scalar, to
 * the .NET ECDiffieHellman API. Public export and key views come from the stored coordinates, and
 * the raw agreement is delegated to P256.Agree.
 */
using System.Security.Cryptography;

namespace ObroZo.Core;

public sealed class ManagedP256 : ECDiffieHellman
{
    private byte[]? scalar;
    private readonly byte[] x;
    private readonly byte[] y;

    public ManagedP256(byte[]? scalar, byte[] x, byte[] y)
    {
        // Only the coordinate lengths are checked; all arrays are copied so later changes by the
        // caller leave this key untouched.
        if (x.Length != 32 || y.Length != 32) throw new CryptographicException("Invalid P-256 public key");
        this.scalar = scalar?.ToArray();
        this.x = x.ToArray();
        this.y = y.ToArray();
        KeySizeValue = 256;
    }
    public override ECDiffieHellmanPublicKey PublicKey => new Public(x, y);
    public override ECParameters ExportParameters(bool includePrivateParameters)
    {
        // A public-only key throws here instead of returning parameters with a null D.
        if (includePrivateParameters && scalar is null) throw new CryptographicException("Private key is not available");
        return new()
        {
            Curve = ECCurve.NamedCurves.nistP256, D = includePrivateParameters ? scalar!.ToArray() : null, Q = new() { X = x.ToArray(), Y = y.ToArray() }
        };
    }
    public override byte[] DeriveRawSecretAgreement(ECDiffieHellmanPublicKey otherPartyPublicKey)
    {
        if (scalar is null) throw new CryptographicException("Private key is not available");
        // Only the peer's Q point is read and passed on.
        var point = otherPartyPublicKey.ExportParameters().Q;
        return P256.Agree(scalar, point.X!, point.Y!);
    }
    protected override void Dispose(bool disposing)
    {
        // Zeroing and clearing the scalar makes later agreement or private export throw.
        if (scalar is not null) CryptographicOperations.ZeroMemory(scalar);
        scalar = null;
        base.Dispose(disposing);
    }

    /// <summary>
    /// Holds its own copies of the coordinates, and each export hands out fresh arrays.
    /// </summary>
    private sealed class Public(byte[] x, byte[] y) : ECDiffieHellmanPublicKey
    {
        private readonly byte[] x = x.ToArray();
        private readonly byte[] y = y.ToArray();

        public override ECParameters ExportParameters() => new()
        {
            Curve = ECCurve.NamedCurves.nistP256, Q = new() { X = x.ToArray(), Y = y.ToArray() }
        };
    }
}
