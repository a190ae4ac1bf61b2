using System.Numerics;
using System.Security.Cryptography;

namespace Braneto.Desktop;

// Verifies an Ed25519 signature (RFC 8032, PureEdDSA): decompress the public key and the
// signature's R, then check s·B = R + H·A, where H = SHA-512(R || public key || message)
// read as a little-endian integer and reduced mod L. Not constant-time — fine here, the inputs aren't secret.
internal static class Ed25519
{
    private const int KeySize = 32;
    private const int SignatureSize = 64;
    private const int SignBit = 255;
    private const int BaseYNumerator = 4, BaseYDenominator = 5;
    private const int RootOffset = 3, RootDivisor = 8; // the root is x^((p+3)/8), with the fix-up sqrt(-1) branch

    /// <summary>
    /// Static fields initialize in textual order: D, SqrtMinusOne and Base read P, and Base also
    /// reads D, so these must stay above the fields that use them.
    /// </summary>
    private static readonly BigInteger P = BigInteger.Pow(2, 255) - 19;
    private static readonly BigInteger L = BigInteger.Pow(2, 252) + BigInteger.Parse("27742317777372353535851937790883648493", System.Globalization.CultureInfo.InvariantCulture);
    private static readonly BigInteger D = Mod(-121665 * Inverse(121666));
    private static readonly BigInteger SqrtMinusOne = BigInteger.ModPow(2, (P - 1) / 4, P);
    private static readonly Point Base = BasePoint();

    // A point in extended twisted-Edwards coordinates: x = X/Z, y = Y/Z, T = X·Y/Z.
    private readonly record struct Point(BigInteger X, BigInteger Y, BigInteger Z, BigInteger T);

    public static bool Verify(ReadOnlySpan<byte> publicKey, ReadOnlySpan<byte> message, ReadOnlySpan<byte> signature)
    {
        if (publicKey.Length != KeySize || signature.Length != SignatureSize)
        {
            return false;
        }

        if (Decompress(publicKey) is not { } key || Decompress(signature[..KeySize]) is not { } rPoint)
        {
            return false;
        }
        BigInteger s = Little(signature[KeySize..]);
        // The RFC requires s < L; otherwise s + L would also verify, giving a second valid
        // signature for the same message.
        if (s >= L)
        {
            return false;
        }
        // H hashes R, then the public key, then the message: R at offset 0, the key at 32, the
        // message from 64.
        byte[] input = new byte[SignatureSize + message.Length];
        signature[..KeySize].CopyTo(input);
        publicKey.CopyTo(input.AsSpan(KeySize));
        message.CopyTo(input.AsSpan(SignatureSize));
        BigInteger h = Little(SHA512.HashData(input)) % L;
        return SameAs(Multiply(s, Base), Add(rPoint, Multiply(h, key)));
    }

    /// <summary>
    /// C#'s % keeps the dividend's sign, so -3 % P is -3; adding P and reducing again gives P - 3.
    /// </summary>
    private static BigInteger Mod(BigInteger x) => ((x % P) + P) % P;

    /// <summary>
    /// This is Fermat's little theorem, as P is prime; zero maps to zero.
    /// </summary>
    private static BigInteger Inverse(BigInteger x) => BigInteger.ModPow(x, P - 2, P);

    // The RFC's little-endian byte string, read as an integer: the first byte is the least significant.
    private static BigInteger Little(ReadOnlySpan<byte> bytes) => new(bytes, isUnsigned: true, isBigEndian: false);

    // RFC 8032's twisted-Edwards point addition.
    private static Point Add(Point p, Point q)
    {
        BigInteger a = Mod((p.Y - p.X) * (q.Y - q.X));
        BigInteger b = Mod((p.Y + p.X) * (q.Y + q.X));
        BigInteger c = Mod(p.T * 2 * D * q.T);
        BigInteger z = Mod(p.Z * 2 * q.Z);
        BigInteger e = b - a;
        BigInteger f = z - c;
        BigInteger g = z + c;
        BigInteger h = b + a;
        BigInteger x = e, y = f, zz = g;
        return new Point(Mod(x * y), Mod(zz * h), Mod(y * zz), Mod(x * h));
    }

    // s·p by double-and-add from the identity point.
    private static Point Multiply(BigInteger s, Point p)
    {
        Point result = new(0, 1, 1, 0); // the identity
        while (s > 0)
        {
            if (!s.IsEven)
            {
                result = Add(result, p);
            }
            p = Add(p, p);
            s >>= 1;
        }
        return result;
    }

    // Points aren't unique in Z (only X/Z and Y/Z are), so they're compared cross-multiplied.
    private static bool SameAs(Point p, Point q) =>
        Mod((p.X * q.Z) - (q.X * p.Z)).IsZero && Mod((p.Y * q.Z) - (q.Y * p.Z)).IsZero;

    // The RFC's recover_x: the x on the curve with this y, with the sign chosen by the low bit.
    private static BigInteger? RecoverX(BigInteger y, bool sign)
    {
        // A y of P or more is a non-canonical encoding and is rejected.
        if (y >= P)
        {
            return null;
        }
        BigInteger xx = Mod(((y * y) - 1) * Inverse(Mod((D * y * y) + 1)));
        if (xx.IsZero)
        {
            // x = 0 has no negative form, so a set sign bit can't be honoured.
            return sign ? null : BigInteger.Zero;
        }
        BigInteger x = BigInteger.ModPow(xx, (P + RootOffset) / RootDivisor, P);
        // If x² came out as -xx, multiplying by sqrt(-1) gives the root.
        if (!Mod((x * x) - xx).IsZero)
        {
            x = Mod(x * SqrtMinusOne);
        }
        if (!Mod((x * x) - xx).IsZero)
        {
            return null; // not a square: there's no point with this y
        }
        // The returned x's low bit always equals the sign bit.
        return x.IsEven == sign ? P - x : x;
    }

    // The RFC's point_decompress: the low 255 bits are y, the top bit the sign of x.
    private static Point? Decompress(ReadOnlySpan<byte> bytes)
    {
        BigInteger y = Little(bytes);
        bool sign = !(y >> SignBit).IsZero;
        y &= (BigInteger.One << SignBit) - 1;
        if (RecoverX(y, sign) is not { } x)
        {
            return null;
        }
        return new Point(x, y, 1, Mod(x * y));
    }

    private static Point BasePoint()
    {
        BigInteger y = Mod(BaseYNumerator * Inverse(BaseYDenominator));
        // The RFC's base point has an even x, so this recovery doesn't return null.
        BigInteger x = RecoverX(y, false)!.Value;
        return new Point(x, y, 1, Mod(x * y));
    }
}
