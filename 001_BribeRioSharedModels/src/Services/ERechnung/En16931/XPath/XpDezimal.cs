/*
 * An exact decimal number is held as an unscaled BigInteger Ganz and a count of fraction digits
 * Stellen, with value Ganz / 10^Stellen, so 12.5 is (125, 1). Addition, subtraction and comparison
 * first scale both values to the larger digit count. Multiplication, division, hashing and text
 * output go through Kurz, which strips trailing zeros, so equal values written with different
 * scales, such as 1.50 and 1.5, compare and hash as equal. Parsing reads xs:decimal text, and
 * AusDouble converts a double into its exact binary value.
 */
using System;
using System.Globalization;
using System.Numerics;

namespace BribeRio.SharedModels.Services.ERechnung.En16931.XPath;

internal readonly struct XpDezimal : IComparable<XpDezimal>, IEquatable<XpDezimal>
{
    public readonly BigInteger Ganz;
    public readonly int Stellen;

    public XpDezimal(BigInteger ganz, int stellen)
    {
        Ganz = ganz;
        Stellen = stellen;
    }

    public static XpDezimal Aus(long wert) => new(wert, 0);
    public bool IstNull => Ganz.IsZero;

    private static BigInteger Zehn(int n) => BigInteger.Pow(10, n);

    private static (BigInteger, BigInteger, int) Angleichen(XpDezimal a, XpDezimal b)
    {
        int stellen = Math.Max(a.Stellen, b.Stellen);
        // Scales the value with fewer digits up to match the other: 1.5 (15,1) and 2.25 (225,2)
        // become 150 and 225 with two digits, so their sum is 3.75.
        return (a.Ganz * Zehn(stellen - a.Stellen),
                b.Ganz * Zehn(stellen - b.Stellen), stellen);
    }

    public static XpDezimal operator +(XpDezimal a, XpDezimal b)
    {
        var (ax, bx, stellen) = Angleichen(a, b);
        return new XpDezimal(ax + bx, stellen);
    }

    public static XpDezimal operator -(XpDezimal a, XpDezimal b)
    {
        var (ax, bx, stellen) = Angleichen(a, b);
        return new XpDezimal(ax - bx, stellen);
    }

    public static XpDezimal operator *(XpDezimal a, XpDezimal b)
        => new XpDezimal(a.Ganz * b.Ganz, a.Stellen + b.Stellen).Kurz();

    public static XpDezimal operator -(XpDezimal a) => new XpDezimal(-a.Ganz, a.Stellen);
    public XpDezimal Abs() => new XpDezimal(BigInteger.Abs(Ganz), Stellen);

    /// <summary>Teilen — mit mindestens 18 Nachkommastellen.</summary>
    public static XpDezimal Teile(XpDezimal a, XpDezimal b)
    {
        // A zero divisor raises FOAR0001 before any BigInteger division can throw.
        if (b.IstNull)
            throw new XpFehler("FOAR0001", "Division durch null");

        int stellen = Math.Max(18, Math.Max(a.Stellen, b.Stellen));
        // Scales the numerator so the integer quotient carries the chosen digit count: 7 / 2 gives
        // 7·10^18 / 2 with 18 digits, which Kurz reduces to (35, 1), that is 3.5. Digits past that
        // count are truncated toward zero.
        var zaehler = a.Ganz * Zehn(b.Stellen + stellen);
        var nenner = b.Ganz * Zehn(a.Stellen);
        return new XpDezimal(BigInteger.Divide(zaehler, nenner), stellen).Kurz();
    }

    /// <summary>round-half-up — wie XPath.</summary>
    public XpDezimal Runde()
    {
        // Values with no fraction digits are already whole and are returned unchanged.
        if (Stellen <= 0)
            return this;
        var faktor = Zehn(Stellen);
        var q = BigInteger.Divide(Ganz + faktor / 2, faktor);
        // BigInteger.Divide rundet gegen null — zur negativen Seite hin liegt
        // das Ergebnis eine Stelle zu hoch.
        if ((Ganz + faktor / 2).Sign < 0 && q * faktor != Ganz + faktor / 2)
            q -= 1;
        return new XpDezimal(q, 0);
    }

    public int CompareTo(XpDezimal o)
    {
        var (ax, bx, _) = Angleichen(this, o);
        return ax.CompareTo(bx);
    }

    public bool Equals(XpDezimal o) => CompareTo(o) == 0;
    public override bool Equals(object? o) => o is XpDezimal d && Equals(d);

    /// <summary>
    /// Hashes the shortened form so that values equal under CompareTo also hash the same.
    /// </summary>
    public override int GetHashCode()
    {
        var k = Kurz();
        return HashCode.Combine(k.Ganz, k.Stellen);
    }

    /// <summary>Überflüssige Nullen am Rand kürzen.</summary>
    public XpDezimal Kurz()
    {
        // Zero always shortens to (0, 0), whatever its scale.
        if (Ganz.IsZero)
            return new XpDezimal(0, 0);
        var ganz = Ganz;
        int stellen = Stellen;
        // Removes one trailing zero digit at a time while fraction digits remain, so (1500, 3)
        // becomes (15, 1).
        while (stellen > 0)
        {
            var q = BigInteger.DivRem(ganz, 10, out var rest);
            if (!rest.IsZero)
                break;
            ganz = q;
            stellen--;
        }
        return new XpDezimal(ganz, stellen);
    }

    /// <summary>
    /// Converts through the decimal text, so double.Parse performs the rounding to the nearest
    /// double.
    /// </summary>
    public double AlsDouble() =>
        double.Parse(ToString(), NumberStyles.Float, CultureInfo.InvariantCulture);

    /// <summary>Reine Ziffernfolge ohne Exponent — so schreibt XPath eine Dezimalzahl.</summary>
    public override string ToString()
    {
        var k = Kurz();
        var ziffern = BigInteger.Abs(k.Ganz).ToString(CultureInfo.InvariantCulture);
        if (k.Stellen > 0)
        {
            // Pads with zeros so that at least one digit stays before the point: (5, 3) gives
            // "0005" and then "0.005".
            ziffern = ziffern.PadLeft(k.Stellen + 1, '0');
            ziffern = ziffern.Insert(ziffern.Length - k.Stellen, ".");
        }
        return k.Ganz.Sign < 0 ? "-" + ziffern : ziffern;
    }

    /// <summary>Eine xsd:decimal-Zeichenkette — ohne Exponent, Vorzeichen optional.</summary>
    public static bool TryParse(string text, out XpDezimal wert)
    {
        wert = default;
        var s = Xp.Rand(text);
        if (s.Length == 0)
            return false;

        int i = 0;
        bool negativ = false;
        if (s[0] == '+' || s[0] == '-')
        {
            negativ = s[0] == '-';
            i = 1;
        }

        var ziffern = new System.Text.StringBuilder(s.Length);
        int stellen = 0, anzahl = 0;
        bool nachKomma = false;
        // Accepts digits and at most one point: ".5" and "5." parse, while an exponent, a second
        // point or any other character fails.
        for (; i < s.Length; i++)
        {
            char c = s[i];
            if (c is >= '0' and <= '9')
            {
                ziffern.Append(c);
                anzahl++;
                if (nachKomma)
                    stellen++;
            }
            else if (c == '.' && !nachKomma)
            {
                nachKomma = true;
            }
            else
            {
                return false;
            }
        }
        // A sign or a point without digits, such as "-" or ".", is rejected.
        if (anzahl == 0)
            return false;

        var ganz = BigInteger.Parse(ziffern.ToString(), CultureInfo.InvariantCulture);
        wert = new XpDezimal(negativ ? -ganz : ganz, stellen);
        return true;
    }

    /// <summary>Eine Gleitkommazahl exakt als Dezimalzahl — nach IEEE steckt der
    /// exakte Wert darin, der gerundete Text nicht.</summary>
    public static XpDezimal AusDouble(double d)
    {
        if (double.IsNaN(d) || double.IsInfinity(d))
            throw new XpFehler("FOCA0002", "NaN oder INF ist keine Dezimalzahl");
        if (d == 0)
            return new XpDezimal(0, 0);

        // Splits the IEEE 754 bits into sign, 11-bit biased exponent and 52-bit fraction.
        long bits = BitConverter.DoubleToInt64Bits(d);
        bool negativ = bits < 0;
        int exp = (int)((bits >> 52) & 0x7FF);
        long mant = bits & 0xFFFFFFFFFFFFFL;
        // A raw exponent of 0 marks a subnormal number, which has no implicit leading 1 and uses
        // exponent 1; normal numbers add the hidden bit 2^52.
        if (exp == 0)
            exp = 1;
        else
            mant |= 1L << 52;
        // The bias of 1023 plus the 52 fraction bits makes the value exactly mant · 2^exp.
        exp -= 1075;

        BigInteger ganz;
        int stellen;
        if (exp >= 0)
        {
            ganz = new BigInteger(mant) << exp;
            stellen = 0;
        }
        else
        {
            stellen = -exp;
            // mant · 2^-k equals mant · 5^k / 10^k, so the conversion is exact: 0.5 gives 2^52 ·
            // 5^53 with 53 digits, which Kurz reduces to (5, 1).
            ganz = new BigInteger(mant) * BigInteger.Pow(5, stellen);
        }
        return new XpDezimal(negativ ? -ganz : ganz, stellen).Kurz();
    }
}
