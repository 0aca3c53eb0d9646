using BribeRio.SharedModels.Calculation;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Services
{
    /// <summary>
    /// Zentrale Regeltabelle der Korrekturarten für den dokumentgetreuen Korrekturdialog. Fachlich
    /// rein und arbeitet nur auf Enums des Shared-Projekts — ohne WPF, Supabase oder DB-Zugriff.
    /// </summary>
    public static class KorrekturartRegeln
    {
        /// <summary>Anzeigereihenfolge der fünf auswählbaren Korrekturarten (Anforderung Position 10).</summary>
        public static IReadOnlyList<Korrekturart> AlleArtenInAnzeigeReihenfolge { get; } = new[]
        {
            Korrekturart.BetragMindern,
            Korrekturart.VollstaendigStornieren,
            Korrekturart.AngabenBerichtigen,
            Korrekturart.BetragNachberechnen,
            Korrekturart.StornierenUndNeuErstellen,
        };

        // Zulässige Gründe je Korrekturart (Anforderung Positionen 23/24). `LegacyUnbekannt` hat
        // keine zulässigen Gründe.
        private static readonly IReadOnlyList<Korrekturgrund> Leer = Array.Empty<Korrekturgrund>();

        /// <summary>
        /// A reason may appear under several kinds, for example FalscheMenge under both
        /// BetragMindern and BetragNachberechnen. AlleWaehlbarenGruende removes the duplicates.
        /// </summary>
        private static readonly IReadOnlyList<Korrekturgrund> GruendeAngabenBerichtigen = new[]
        {
            Korrekturgrund.KundenanschriftFalsch,
            Korrekturgrund.RechnungsanschriftFalsch,
            Korrekturgrund.LeistungsdatumFalsch,
            Korrekturgrund.Sonstiges,
        };

        private static readonly IReadOnlyList<Korrekturgrund> GruendeBetragMindern = new[]
        {
            Korrekturgrund.Warenruecksendung,
            Korrekturgrund.LeistungNichtErbracht,
            Korrekturgrund.RabattSkontoNachtraeglich,
            Korrekturgrund.ReklamationOderMangel,
            Korrekturgrund.FalscheMenge,
            Korrekturgrund.FalscherPreis,
            Korrekturgrund.FalscherSteuersatz,
            Korrekturgrund.Sonstiges,
        };

        // Detailgründe unter BetragMindern — zusätzlich zulässig, aber nicht Teil der
        // wählbaren Standardliste.
        private static readonly IReadOnlyList<Korrekturgrund> DetailGruendeBetragMindern = new[]
        {
            Korrekturgrund.ReklamationPreisminderung,
            Korrekturgrund.Kulanz,
        };

        private static readonly IReadOnlyList<Korrekturgrund> GruendeBetragNachberechnen = new[]
        {
            Korrekturgrund.VersandkostenVergessen,
            Korrekturgrund.VergesseneLeistung,
            Korrekturgrund.FalscheMenge,
            Korrekturgrund.FalscherPreis,
            Korrekturgrund.FalscherSteuersatz,
            Korrekturgrund.Sonstiges,
        };

        /// <summary>
        /// For this kind the reason is only validated. ErmittleKorrekturtyp returns Vollstaendig
        /// whatever reason is chosen.
        /// </summary>
        private static readonly IReadOnlyList<Korrekturgrund> GruendeVollstaendigStornieren = new[]
        {
            Korrekturgrund.RechnungDoppeltErstellt,
            Korrekturgrund.AuftragStorniert,
            Korrekturgrund.LeistungNichtErbracht,
            Korrekturgrund.Sonstiges,
        };

        /// <summary>
        /// All reason lists must stay declared above AlleWaehlbarenGruende. Static initializers run
        /// in textual order, so a list declared below it would still be null when SelectMany builds
        /// the combined list.
        /// </summary>
        private static readonly IReadOnlyList<Korrekturgrund> GruendeStornierenUndNeuErstellen = new[]
        {
            Korrekturgrund.FalscherSteuersatz,
            Korrekturgrund.KundenanschriftFalsch,
            Korrekturgrund.RechnungsanschriftFalsch,
            Korrekturgrund.Sonstiges,
        };

        /// <summary>Alle wählbaren Gründe ohne Dubletten, in der Anzeigereihenfolge der Korrekturarten.</summary>
        public static IReadOnlyList<Korrekturgrund> AlleWaehlbarenGruende { get; } = AlleArtenInAnzeigeReihenfolge
            .SelectMany(ErlaubteGruende)
            .Distinct()
            .ToList();

        /// <summary><c>Korrekturart</c> → <c>KorrekturRichtung</c> (Anforderung Position 8/47):
        /// <c>BetragMindern</c> → mindernd; <c>VollstaendigStornieren</c> → mindernd;
        /// <c>BetragNachberechnen</c> → erhöhend; <c>StornierenUndNeuErstellen</c>
        /// → mindernd (alter Vorgang); <c>AngabenBerichtigen</c> → neutral;
        /// <c>LegacyUnbekannt</c> → Legacy — nie unkritisch als Vollstorno unterstellt.
        /// </summary>
        public static KorrekturRichtung ErmittleRichtung(Korrekturart art) => art switch
        {
            Korrekturart.AngabenBerichtigen => KorrekturRichtung.Neutral,
            Korrekturart.BetragMindern => KorrekturRichtung.Mindernd,
            Korrekturart.BetragNachberechnen => KorrekturRichtung.Erhoehend,
            Korrekturart.VollstaendigStornieren => KorrekturRichtung.Mindernd,
            Korrekturart.StornierenUndNeuErstellen => KorrekturRichtung.Mindernd,
            Korrekturart.LegacyUnbekannt => KorrekturRichtung.LegacyUnbekannt,
            _ => KorrekturRichtung.NichtGesetzt,
        };

        /// <summary>Fluss einer Korrekturart als <see cref="KorrekturFluss"/>.
        /// <c>LegacyUnbekannt</c> ergibt <see cref="KorrekturFluss.NichtGesetzt"/>
        /// — bewusst: von einer fremden Verlaufszeile darf kein Fluss abgeleitet werden.</summary>
        public static KorrekturFluss ErmittleFluss(Korrekturart art) => art switch
        {
            Korrekturart.AngabenBerichtigen => KorrekturFluss.Korrektur,
            Korrekturart.BetragMindern => KorrekturFluss.Korrektur,
            Korrekturart.BetragNachberechnen => KorrekturFluss.Korrektur,
            Korrekturart.VollstaendigStornieren => KorrekturFluss.Storno,
            Korrekturart.StornierenUndNeuErstellen => KorrekturFluss.StornoUndNeu,
            _ => KorrekturFluss.NichtGesetzt,
        };

        /// <summary>Erlaubte Gründe je Korrekturart (Anforderung Punkte 23/24); leere Liste für
        /// <c>LegacyUnbekannt</c> und bei nicht gesetzter Art.</summary>
        public static IReadOnlyList<Korrekturgrund> ErlaubteGruende(Korrekturart art) => art switch
        {
            Korrekturart.AngabenBerichtigen => GruendeAngabenBerichtigen,
            Korrekturart.BetragMindern => GruendeBetragMindern,
            Korrekturart.BetragNachberechnen => GruendeBetragNachberechnen,
            Korrekturart.VollstaendigStornieren => GruendeVollstaendigStornieren,
            Korrekturart.StornierenUndNeuErstellen => GruendeStornierenUndNeuErstellen,
            _ => Leer,
        };

        /// <summary>Prüft Zulässigkeit; akzeptiert zusätzlich <see cref="DetailGruendeBetragMindern"/>
        /// unter <see cref="Korrekturart.BetragMindern"/>.</summary>
        public static bool IstGrundZulaessig(Korrekturart art, Korrekturgrund grund) =>
            ErlaubteGruende(art).Contains(grund)
            || (art == Korrekturart.BetragMindern && DetailGruendeBetragMindern.Contains(grund));

        /// <summary>Die im UI wählbare Gründeliste; ein bereits gesetzter Detailgrund unter
        /// <see cref="Korrekturart.BetragMindern"/> wird anzeigefähig ergänzt.</summary>
        public static IReadOnlyList<Korrekturgrund> WaehlbareGruendeFuer(Korrekturgrund? aktuell)
        {
            // This adds only a detail reason that is already stored, so an existing Kulanz or
            // ReklamationPreisminderung still shows in the UI. The list is not filtered by kind.
            // Any other stored value gets the plain list.
            if (aktuell is { } vorhanden
                && DetailGruendeBetragMindern.Contains(vorhanden)
                && !AlleWaehlbarenGruende.Contains(vorhanden))
            {
                // Append builds a new list, so the shared AlleWaehlbarenGruende is never changed.
                return AlleWaehlbarenGruende.Append(vorhanden).ToList();
            }
            // This is the shared static instance. Callers must treat it as read-only.
            return AlleWaehlbarenGruende;
        }

        /// <summary>Gegenrechnungsart aus Grund ABLEITEN. <c>RabattSkontoNachtraeglich</c>
        /// → Preisnachlass; Reklamation/Kulanz → Preisnachlass; FalscherSteuersatz → Steuerkorrektur;
        /// VersandkostenVergessen → Versandkorrektur; Warenrücksendung → Retoure; alle übrigen
        /// zulässigen Fälle → Teilweise. <see cref="Korrekturart.VollstaendigStornieren"/> und
        /// <see cref="Korrekturart.StornierenUndNeuErstellen"/> sind unabhängig vom Grund immer
        /// <see cref="Korrekturtyp.Vollstaendig"/>; <see cref="Korrekturart.AngabenBerichtigen"/>
        /// bekommt <see cref="Korrekturtyp.Sonstige"/>.
        /// Ein unzulässiges Paar löst eine <see cref="ArgumentOutOfRangeException"/> aus.</summary>
        public static Korrekturtyp ErmittleKorrekturtyp(Korrekturart art, Korrekturgrund grund)
        {
            // Validation runs first. An invalid pair throws even for the full-cancellation kinds,
            // where the reason does not affect the result: VollstaendigStornieren with
            // Warenruecksendung throws.
            if (!IstGrundZulaessig(art, grund))
            {
                throw new ArgumentOutOfRangeException(nameof(grund),
                    $"Der Grund {grund} ist für die Korrekturart {art} nicht zulässig.");
            }
            // This check must come before the reason switch. Otherwise StornierenUndNeuErstellen
            // with FalscherSteuersatz would yield Steuerkorrektur instead of Vollstaendig.
            if (art is Korrekturart.VollstaendigStornieren or Korrekturart.StornierenUndNeuErstellen)
            {
                return Korrekturtyp.Vollstaendig;
            }
            if (art == Korrekturart.AngabenBerichtigen)
            {
                return Korrekturtyp.Sonstige;
            }
            // Only BetragMindern and BetragNachberechnen reach this point. LegacyUnbekannt and
            // undefined values have no allowed reasons and throw above. Examples: BetragMindern
            // with FalscheMenge gives Teilweise; BetragNachberechnen with VersandkostenVergessen
            // gives Versandkorrektur.
            return grund switch
            {
                Korrekturgrund.Warenruecksendung => Korrekturtyp.Retoure,
                Korrekturgrund.RabattSkontoNachtraeglich => Korrekturtyp.Preisnachlass,
                Korrekturgrund.ReklamationPreisminderung => Korrekturtyp.Preisnachlass,
                Korrekturgrund.Kulanz => Korrekturtyp.Preisnachlass,
                Korrekturgrund.FalscherSteuersatz => Korrekturtyp.Steuerkorrektur,
                Korrekturgrund.VersandkostenVergessen => Korrekturtyp.Versandkorrektur,
                _ => Korrekturtyp.Teilweise,
            };
        }

        /// <summary>Prüft, ob eine Korrekturart bei der gegebenen Ausgangslage verfügbar ist
        /// (Anforderung Position 45). Eine bereits stornierte Ausgangslage sperrt jede neue
        /// Korrektur. <c>VollstaendigStornieren</c>/<c>StornierenUndNeuErstellen</c> sperren bei
        /// bereits angerechneter Zahlung (&gt; Toleranz) oder bereits gebuchten Korrekturen.</summary>
        public static KorrekturartVerfuegbarkeit PruefeVerfuegbarkeit(Korrekturart art, KorrekturAusgangslage lage)
        {
            ArgumentNullException.ThrowIfNull(lage);

            // Cancellation is checked before the kind. A cancelled invoice reports
            // RechnungBereitsStorniert for every kind, including the ones that are otherwise
            // always free.
            if (lage.IstStorniert)
            {
                return Gesperrt(art, KorrekturartSperrgrund.RechnungBereitsStorniert);
            }
            switch (art)
            {
                // These kinds stay available even when payments or earlier corrections exist.
                case Korrekturart.BetragMindern:
                case Korrekturart.BetragNachberechnen:
                case Korrekturart.AngabenBerichtigen:
                    return Frei(art);
                case Korrekturart.VollstaendigStornieren:
                case Korrekturart.StornierenUndNeuErstellen:
                    // The payment check comes first. If both a payment and earlier corrections
                    // exist, only ZahlungBereitsAngerechnet is reported. Exactly 0.005 does not
                    // block, because the comparison is strict.
                    if (lage.BeglichenerBetrag > Toleranz)
                    {
                        return new KorrekturartVerfuegbarkeit(art, false,
                            KorrekturartSperrgrund.ZahlungBereitsAngerechnet, lage.BeglichenerBetrag);
                    }
                    // Abs makes the sign irrelevant, so a net corrected amount of -12.50 blocks
                    // just like +12.50. Earlier corrections that net out to within 0.005 do not
                    // block.
                    if (Math.Abs(lage.KorrigierterBetrag) > Toleranz)
                    {
                        // Here the amount goes into KorrigierterBetrag through the initializer and
                        // the constructor amount stays null. The payment case above passes its
                        // amount through the constructor instead.
                        return new KorrekturartVerfuegbarkeit(art, false,
                            KorrekturartSperrgrund.KorrekturenGebucht, null)
                        { KorrigierterBetrag = lage.KorrigierterBetrag };
                    }
                    return Frei(art);
                // LegacyUnbekannt and undefined values end here, but only when the invoice is not
                // cancelled.
                default:
                    return Gesperrt(art, KorrekturartSperrgrund.NichtGesetzt);
            }
        }

        /// <summary>Ermittelt alle Korrekturarten mit Verfügbarkeit (stabile Anzeigereihenfolge,
        /// Anforderung Position 10: Betrag mindern / vollständig stornieren / Angaben berichtigen /
        /// Betrag nachberechnen / stornieren und neu erstellen).</summary>
        public static IReadOnlyList<KorrekturartVerfuegbarkeit> ErmittleVerfuegbareArten(
            KorrekturAusgangslage lage)
        {
            // This returns one entry per selectable kind in display order; LegacyUnbekannt is
            // never listed. ToList forces evaluation, so a null lage throws here and not later.
            return AlleArtenInAnzeigeReihenfolge.Select(a => PruefeVerfuegbarkeit(a, lage)).ToList();
        }

        private static KorrekturartVerfuegbarkeit Frei(Korrekturart art) =>
            new(art, true, KorrekturartSperrgrund.KeineSperre, null);

        private static KorrekturartVerfuegbarkeit Gesperrt(Korrekturart art, KorrekturartSperrgrund grund) =>
            new(art, false, grund, null);

        // Zahlung/Korrektur bis einschließlich 0,005 € gilt als nicht gesetzt.
        private const decimal Toleranz = 0.005m;
    }

    /// <summary>Feste Korrektur-Belegtexte für das fachliche <c>Beschreibung</c>-Feld der
    /// Korrekturposition.</summary>
    public static class KorrekturBelegtexte
    {
        /// <summary>
        /// These keys are looked up both in the translation source and in the German dictionary. A
        /// translation must keep the same placeholder indices, because callers format either text
        /// with the same arguments: old price, correct price, difference, then the net/gross label.
        /// </summary>
        public const string PreiskorrekturMitNeuemPreis = "Correction.Belegtext.PreiskorrekturMitNeuemPreis";
        public const string PreiskorrekturOhneNeuenPreis = "Correction.Belegtext.PreiskorrekturOhneNeuenPreis";
        public const string Netto = "Correction.Belegtext.Netto";
        public const string Brutto = "Correction.Belegtext.Brutto";
        public const string PositionUnveraendert = "Correction.Belegtext.PositionUnveraendert";

        /// <summary>
        /// The culture is fixed to de-DE, so amounts use German number formatting regardless of
        /// thread or UI culture.
        /// </summary>
        private static readonly System.Globalization.CultureInfo De = System.Globalization.CultureInfo.GetCultureInfo("de-DE");

        /// <summary>Deutsche Vorlagen für den Fall, dass die Übersetzungsquelle einen Schlüssel
        /// nicht auflöst oder keine Übersetzungsquelle übergeben wird.</summary>
        private static readonly IReadOnlyDictionary<string, string> Deutsch = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [PreiskorrekturMitNeuemPreis] = "Preiskorrektur: bisher {0} € {3}, korrekt {1} € {3}, Differenz {2} € {3} je Einheit",
            [PreiskorrekturOhneNeuenPreis] = "Preiskorrektur: {0} € {2} je Einheit (bisher {1} € {2})",
            [Netto] = "netto",
            [Brutto] = "brutto",
            [PositionUnveraendert] = "{0} — unverändert: {1} × {2} € {3}",
        };

        /// <summary>Löst einen Belegtext-Schlüssel auf: zuerst über die übergebene Übersetzungsquelle
        /// (i18n), bei deren Ausfall/Fehlen über die deutsche Vorlage, im äußersten Fall wird der
        /// Schlüssel selbst zurückgegeben.</summary>
        public static string Vorlage(Func<string, string?>? quelle, string schluessel)
        {
            string? uebersetzt = null;
            // Any exception from the translation source is swallowed, and the German template is
            // used instead.
            try
            {
                uebersetzt = quelle?.Invoke(schluessel);
            }
            catch
            {
                uebersetzt = null;
            }
            // Eine Übersetzungsquelle liefert bei fehlendem Schlüssel den Schlüssel selbst oder
            // `"[" + schluessel + "]"`; beides gilt als nicht übersetzt und fällt auf die deutsche
            // Vorlage zurück.
            if (!string.IsNullOrWhiteSpace(uebersetzt)
                && !string.Equals(uebersetzt, schluessel, StringComparison.Ordinal)
                && !string.Equals(uebersetzt, "[" + schluessel + "]", StringComparison.Ordinal))
            {
                return uebersetzt;
            }
            // A key with no German template comes back as the key itself. The result is never
            // null.
            return Deutsch.TryGetValue(schluessel, out var konkrete) ? konkrete : schluessel;
        }

        /// <summary>Netto- bzw. Brutto-Bezeichnung einer Preiskorrekturposition (Vorlage).</summary>
        public static string Preisseite(Func<string, string?>? quelle, bool brutto) =>
            Vorlage(quelle, brutto ? Brutto : Netto);

        /// <summary>Formatiert einen Betrag für einen Belegtext in deutscher Schreibweise.</summary>
        public static string Preis(decimal wert)
        {
            return Preisgenauigkeit.Formatiere(wert, De);
        }
    }
}
