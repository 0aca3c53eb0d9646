using System.Collections.Generic;

namespace BribeRio.SharedModels.Lager.Inventur.Kampagne
{
    /// <summary>
    /// Vergleicht zwei Namen so, wie sie ein Mensch ordnet: Ziffernfolgen werden als Zahlen verglichen,
    /// alle übrigen Zeichen einzeln und ohne Beachtung der Groß-/Kleinschreibung.
    /// </summary>
    public static class NatuerlicheReihenfolge
    {
        public static readonly IComparer<string> Vergleicher = Comparer<string>.Create(
            (a, b) => Vergleiche(a, b));

        /// <summary>
        /// Bei gleichem Zahlenwert entscheidet die Schreibweise: die kürzere zuerst („X7” vor „X007”).
        /// </summary>
        public static int Vergleiche(string? a, string? b)
        {
            // Null sorts like an empty name.
            a ??= ""; b ??= "";
            var i = 0; var k = 0;
            while (i < a.Length && k < b.Length)
            {
                if (char.IsDigit(a[i]) && char.IsDigit(b[k]))
                {
                    int i0 = i, k0 = k;
                    while (i < a.Length && char.IsDigit(a[i])) i++;
                    while (k < b.Length && char.IsDigit(b[k])) k++;
                    var za = a.Substring(i0, i - i0).TrimStart('0');
                    var zb = b.Substring(k0, k - k0).TrimStart('0');
                    // Once leading zeros are stripped, a longer digit run is the larger number, so
                    // numbers of any length compare without parsing or overflow: "9" sorts before
                    // "10".
                    if (za.Length != zb.Length) return za.Length.CompareTo(zb.Length);
                    var o = string.CompareOrdinal(za, zb);
                    if (o != 0) return o;
                    // Equal values that differ only in leading zeros get their order here: "X7"
                    // against "X007" compares run lengths 1 and 3, so "X7" comes first.
                    var t = (i - i0).CompareTo(k - k0);   // kürzere Schreibweise zuerst
                    if (t != 0) return t;
                    continue;
                }
                var o2 = string.Compare(a[i].ToString(), b[k].ToString(), System.StringComparison.InvariantCultureIgnoreCase);
                if (o2 != 0) return o2;
                i++; k++;
            }
            // Reached when one name is a prefix of the other; the name with characters left over
            // sorts after it.
            return (a.Length - i).CompareTo(b.Length - k);
        }
    }
}
