/*
 * Applies XPath predicates to a sequence. XpFilter wraps a base expression, Anwenden filters an
 * existing sequence one predicate at a time, and the Behalten overloads decide a single item.
 * XpSchritt and XpPfad reuse the static methods for step predicates. Each item becomes the
 * predicate's context together with its 1-based position and the sequence size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Xml.XPath;

namespace BribeRio.SharedModels.Services.ERechnung.En16931.XPath
{
    // `name[Prädikat]`: die Knoten, die das Prädikat wahr machen.
    internal sealed class XpFilter : XpAusdruck
    {
        private readonly XpAusdruck _basis;
        private readonly System.Collections.Generic.List<XpAusdruck> _praedikate;

        public XpFilter(XpAusdruck basis, System.Collections.Generic.List<XpAusdruck> praedikate)
        {
            _basis = basis;
            _praedikate = praedikate;
        }

        public override System.Collections.Generic.IReadOnlyList<object> Werte(in XpKontext k)
        {
            return Anwenden(_basis.Werte(in k), _praedikate, in k);
        }

        public override bool VielleichtZahl => _basis.VielleichtZahl;

        public static System.Collections.Generic.IReadOnlyList<object> Anwenden(
            System.Collections.Generic.IReadOnlyList<object> folge,
            System.Collections.Generic.List<XpAusdruck> praedikate,
            in XpKontext k)
        {
            foreach (XpAusdruck p in praedikate)
            {
                // Nothing is left to filter, so the remaining predicates are never evaluated.
                if (folge.Count == 0)
                {
                    break;
                }
                System.Collections.Generic.List<object> behalten = new System.Collections.Generic.List<object>(folge.Count);
                // Positions are renumbered over the survivors of the previous predicate. Example:
                // for a, b, c, `[. != b][2]` first keeps a, c and then keeps c, which is at
                // position 2 of 2.
                for (int i = 0; i < folge.Count; i++)
                {
                    if (Behalten(folge[i], i + 1, folge.Count, p, in k))
                    {
                        behalten.Add(folge[i]);
                    }
                }
                folge = behalten;
            }
            return folge;
        }

        // Erfüllt das Element alle Prädikate?
        public static bool Behalten(
            object element,
            int position,
            int groesse,
            System.Collections.Generic.List<XpAusdruck> praedikate,
            in XpKontext k)
        {
            // All predicates are evaluated with the same position and size, unlike Anwenden, and
            // evaluation stops at the first that fails.
            foreach (XpAusdruck p in praedikate)
            {
                if (!Behalten(element, position, groesse, p, in k))
                {
                    return false;
                }
            }
            return true;
        }

        // Eine einzelne Zahl als Ergebnis ist eine Position; sonst zählt der Wahrheitswert.
        // Im Muster-Modus gilt ein Auswertungsfehler als nicht erfüllt.
        private static bool Behalten(object element, int position, int groesse, XpAusdruck praedikat, in XpKontext k)
        {
            try
            {
                XpKontext pk = k.Mit(element, position, groesse);
                System.Collections.Generic.IReadOnlyList<object> werte = praedikat.Werte(in pk);
                // Example: `[2]` yields 2, which is compared with the position, so only the second
                // item is kept; `[price > 2]` yields a boolean that goes through Xp.Wahr.
                if (werte.Count == 1 && Xp.IstZahl(werte[0]))
                {
                    return Xp.Wert("=", werte[0], (long)position);
                }
                return Xp.Wahr(werte);
            }
            catch (XpFehler) when (k.Muster)
            {
                // Only XpFehler is caught, and only while k.Muster is set; any other exception, or
                // any error outside that mode, propagates.
                return false;
            }
        }
    }
}
