/*
 * Implements P-256 key generation and Diffie-Hellman agreement directly on BigInteger affine
 * coordinates, using the curve constants held in the static fields. Scalar draws private keys,
 * Public multiplies the base point by one, and Agree validates a peer point and returns the X
 * coordinate of the shared point. All three go through Multiply, which builds on Add and the
 * modular helpers, and every coordinate crosses the public methods as 32 big-endian bytes.
 */
using System.Numerics;
using System.Security.Cryptography;

namespace ObroZo.Core;

public static class P256
{
    private static readonly BigInteger Prime = Hex("FFFFFFFF00000001000000000000000000000000FFFFFFFFFFFFFFFFFFFFFFFF");
    private static readonly BigInteger Order = Hex("FFFFFFFF00000000FFFFFFFFFFFFFFFFBCE6FAADA7179E84F3B9CAC2FC632551");
    private static readonly BigInteger Gx = Hex("6B17D1F2E12C4247F8BCE6E563A440F277037D812DEB33A0F4A13945D898C296");
    private static readonly BigInteger Gy = Hex("4FE342E2FE1A7F9B8EE7EB4A7C0F9E162BCE33576B315ECECBB6406837BF51F5");
    private static readonly BigInteger B = Hex("5AC635D8AA3A93E7B3EBBD55769886BC651D06B0CC53B0F63BCE3C3E27D2604B");

    public static byte[] Scalar()
    {
        var bytes = new byte[32];
        // Random 32-byte values are redrawn until they fall between 1 and Order minus 1, the range
        // From later accepts.
        do RandomNumberGenerator.Fill(bytes);
        while (!ValidScalar(bytes));
        return bytes;
    }

    public static (byte[] X, byte[] Y) Public(byte[] scalar)
    {
        var point = Multiply(From(scalar), Gx, Gy);
        return (Bytes(point.X), Bytes(point.Y));
    }

    public static byte[] Agree(byte[] scalar, byte[] peerX, byte[] peerY)
    {
        if (peerX.Length != 32 || peerY.Length != 32)
            throw new CryptographicException("Invalid P-256 public key");
        var x = new BigInteger(peerX, true, true);
        var y = new BigInteger(peerY, true, true);
        // The peer point must have coordinates below Prime and satisfy y² = x³ − 3x + B mod Prime
        // before the private scalar is applied to it.
        if (!OnCurve(x, y))
            throw new CryptographicException("Invalid P-256 public key");
        var point = Multiply(From(scalar), x, y);
        return Bytes(point.X);
    }

    private static bool OnCurve(BigInteger x, BigInteger y)
    {
        if (x >= Prime || y >= Prime) return false;
        return Mod(y * y) == Mod(x * x * x - 3 * x + B);
    }

    private static bool ValidScalar(byte[] bytes)
    {
        var value = new BigInteger(bytes, true, true);
        return value.Sign > 0 && value < Order;
    }

    private static BigInteger From(byte[] bytes)
    {
        var value = new BigInteger(bytes, true, true);
        if (value.Sign <= 0 || value >= Order) throw new CryptographicException("Invalid P-256 private key");
        return value;
    }

    private static Point Multiply(BigInteger scalar, BigInteger x, BigInteger y)
    {
        // A null result stands for the point at infinity; doubling then adding from bit 255 down
        // turns a scalar of 5 (binary 101) into P, 2P, 4P, then 5P. From rejects zero, so the
        // final throw is not reached through the public methods.
        Point? result = null;
        var point = new Point(x, y);
        for (var bit = 255; bit >= 0; bit--)
        {
            if (result is not null) result = Double(result.Value);
            if (!((scalar >> bit) & BigInteger.One).IsZero)
                result = result is null ? point : Add(result.Value, point);
        }
        return result ?? throw new CryptographicException("Invalid P-256 scalar");
    }

    private static Point Double(Point point) => Add(point, point);

    private static Point Add(Point left, Point right)
    {
        BigInteger slope;
        // Equal points take the tangent slope (3x² − 3) / 2y, with −3 as the curve's a
        // coefficient; a zero Y would give the point at infinity, which Point cannot represent, so
        // it throws.
        if (left.X == right.X && left.Y == right.Y)
        {
            if (left.Y.IsZero) throw new CryptographicException("Invalid P-256 point");
            slope = Mod((3 * Mod(left.X * left.X) - 3) * Inverse(Mod(left.Y << 1)));
        }
        else
        {
            // Distinct points with equal X are inverses whose sum is infinity, rejected the same
            // way.
            var horizontal = Mod(right.X - left.X);
            if (horizontal.IsZero) throw new CryptographicException("Invalid P-256 point");
            slope = Mod(right.Y - left.Y) * Inverse(horizontal);
        }
        slope = Mod(slope);
        var x = Mod(slope * slope - left.X - right.X);
        var y = Mod(slope * (left.X - x) - left.Y);
        return new Point(x, y);
    }

    /// <summary>
    /// Since Prime is prime, value^(Prime − 2) mod Prime is the inverse of any nonzero value.
    /// </summary>
    private static BigInteger Inverse(BigInteger value) => BigInteger.ModPow(value, Prime - 2, Prime);

    private static BigInteger Mod(BigInteger value)
    {
        // The C# remainder keeps the dividend's sign, so a negative result is shifted up, for
        // example −5 becomes Prime − 5.
        value %= Prime;
        return value.Sign < 0 ? value + Prime : value;
    }

    private static byte[] Bytes(BigInteger value)
    {
        // Unsigned big-endian bytes are left-padded with zeros to 32, so a value with 31
        // significant bytes is copied to offset 1.
        var bytes = value.ToByteArray(true, true);
        if (bytes.Length > 32) throw new CryptographicException("Invalid P-256 coordinate");
        if (bytes.Length == 32) return bytes;
        var result = new byte[32];
        bytes.CopyTo(result, 32 - bytes.Length);
        return result;
    }

    private static BigInteger Hex(string text)
    {
        // The leading 00 makes the hex parser read the value as positive; without it a top digit
        // of F would parse as a negative two's-complement number.
        return BigInteger.Parse("00" + text, System.Globalization.NumberStyles.HexNumber);
    }

    private readonly record struct Point(BigInteger X, BigInteger Y);
}
