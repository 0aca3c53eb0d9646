using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Tax
{
    /// <summary>Hinweise zu den OSS-Quartalspflichten: was ansteht, als nüchterne Stufe.</summary>
    public static class OssFristHinweise
    {
        /// <summary>Die Pflicht für die Belegsuche: die neueste, deren Meldung noch nicht übermittelt ist.
        /// Ist jede Meldung übermittelt, gibt es nichts zu finden.</summary>
        public static OssQuartalsPflicht FuerLueckensuche(IEnumerable<OssQuartalsPflicht> pflichten)
            => (pflichten ?? Enumerable.Empty<OssQuartalsPflicht>())
                .Where(p => p != null && p.Stand < OssPflichtStand.ZahlungOffen)
                .OrderByDescending(p => p.Quartal.Jahr)
                .ThenByDescending(p => p.Quartal.Quartal)
                .FirstOrDefault();

        /// <summary>Hinweis, dass eine Prüfung gescheitert ist (gelb), optional mit Grund.</summary>
        public static OssFristHinweis Fehlgeschlagen(string grund)
            => new() { Art = OssHinweisArt.PruefungFehlgeschlagen, Schwere = OssHinweisSchwere.Gelb,
                Grund = string.IsNullOrWhiteSpace(grund) ? null : grund.Trim() };

        /// <summary>
        /// Verdichtet die Quartalspflichten zu Hinweisen: je offenem Quartal höchstens einer, dazu ggf.
        /// das Belegthema. Erledigte Quartale erzeugen keinen Hinweis. Reihenfolge: rot vor gelb, bei
        /// gleicher Schwere die früheste Frist zuerst. Optional: <paramref name="luecken"/> mit dem
        /// bereits geholten Ergebnis der Belegsuche zum Zeitraum des übergebenen Quartals (ohne Netz,
        /// reine Entscheidungslogik). Ohne das Ergebnis bleiben Hinweise zum Belegthema aus.
        /// </summary>
        public static IReadOnlyList<OssFristHinweis> Ermittle(
            IEnumerable<OssQuartalsPflicht> pflichten,
            OssQuartal? lueckenQuartal = null,
            OssVollstaendigkeit luecken = null)
        {
            // Finished quarters are dropped here. The document-gap lookup below searches only this
            // list too, so a finished quarter never yields any hint.
            var alle = (pflichten ?? Enumerable.Empty<OssQuartalsPflicht>())
                .Where(p => p != null && !p.Erledigt)
                .ToList();
            var hinweise = new List<OssFristHinweis>();

            foreach (var p in alle)
            {
                // The first match wins: overdue, then near deadline, then missing return, then
                // open payment. A quarter that is in progress, released or exported and still more
                // than NahTage days from its deadline gets no hint.
                var art = p.Ueberfaellig ? OssHinweisArt.Ueberfaellig
                        : p.FristNah ? OssHinweisArt.FristNah
                        : p.Stand == OssPflichtStand.MeldungFehlt ? OssHinweisArt.MeldungFehlt
                        : p.Stand == OssPflichtStand.ZahlungOffen ? OssHinweisArt.ZahlungOffen
                        : (OssHinweisArt?)null;
                if (art != null)
                    hinweise.Add(Zu(p, art.Value, p.Ueberfaellig ? OssHinweisSchwere.Rot : OssHinweisSchwere.Gelb));
            }

            // Belegthema: nur für das übergebene Quartal und nur, wenn dort eine offene Pflicht besteht.
            var ziel = lueckenQuartal.HasValue ? alle.FirstOrDefault(p => p.Quartal == lueckenQuartal.Value) : null;
            // Both parts are needed. Without a gap result, or when the given quarter is finished
            // or not in the list, no document hint is added.
            if (ziel != null && luecken != null)
            {
                // Severity follows the quarter's deadline, not the number of missing documents.
                var sch = ziel.Ueberfaellig ? OssHinweisSchwere.Rot : OssHinweisSchwere.Gelb;
                // An unchecked result takes precedence over any count. A checked result with no
                // missing documents adds no hint.
                if (!luecken.Geprueft)
                    hinweise.Add(Zu(ziel, OssHinweisArt.PruefungUngeprueft, sch, grund: luecken.Fehler));
                else if (luecken.Fehlend.Count > 0)
                    hinweise.Add(Zu(ziel, OssHinweisArt.BelegeFehlen, sch, anzahl: luecken.Fehlend.Count));
            }

            // Red sorts before yellow only while OssHinweisSchwere.Rot has the higher underlying
            // value. A hint without Frist would sort first within its severity. Art breaks ties,
            // e.g. between an overdue hint and a missing-documents hint for the same quarter.
            return hinweise
                .OrderByDescending(h => h.Schwere)
                .ThenBy(h => h.Frist ?? DateTime.MinValue)
                .ThenBy(h => h.Art)
                .ToList();
        }

        /// <summary>
        /// Copies the quarter's deadline, days and state. A blank reason becomes null; any other
        /// reason is trimmed.
        /// </summary>
        private static OssFristHinweis Zu(OssQuartalsPflicht p, OssHinweisArt art, OssHinweisSchwere schwere,
                                          int anzahl = 0, string grund = null) => new()
        {
            Art = art,
            Quartal = p.Quartal,
            Frist = p.Frist,
            TageBisFrist = p.TageBisFrist,
            Stand = p.Stand,
            Anzahl = anzahl,
            Schwere = schwere,
            Grund = string.IsNullOrWhiteSpace(grund) ? null : grund.Trim()
        };
    }

    /// <summary>Stand einer Quartalspflicht. <see cref="Ueberfaellig"/> und <see cref="FristNah"/> sind
    /// abgeleitet.</summary>
    public sealed class OssQuartalsPflicht
    {
        public OssQuartal Quartal { get; init; } = new OssQuartal(2021, 3);
        public DateTime Frist { get; init; }
        /// <summary>Kanonische Stufe (<see cref="OssPflichtStand"/>) – nicht der rohe Journal-Status.</summary>
        public OssPflichtStand Stand { get; init; }
        /// <summary>Gesetzter Journal-Status (oss_meldungen.status). Leer = noch keine Meldung zu diesem
        /// Quartal (Sollpflicht ohne Eintrag).</summary>
        public string Status { get; init; }
        /// <summary>Tage bis zur Frist – bei Überfälligkeit negativ.</summary>
        public int TageBisFrist { get; init; }

        /// <summary>
        /// Ueberfaellig and FristNah exclude each other, and both are false once finished. With
        /// NahTage 14, TageBisFrist -1 is overdue, 0 to 14 is near, and 15 or more is neither.
        /// </summary>
        public bool Erledigt => Stand == OssPflichtStand.Erledigt;
        /// <summary>Offen und die Frist ist nach dem Stichtag vorbei – eine Pflicht, nicht nur unvollständig.</summary>
        public bool Ueberfaellig => !Erledigt && TageBisFrist < 0;
        /// <summary>Noch offen, aber innerhalb der Nah-Schwelle bis zur Frist (inklusive Fristtag).</summary>
        public bool FristNah => !Erledigt && TageBisFrist >= 0 && TageBisFrist <= OssFristUebersicht.NahTage;

        /// <summary>Die Meldung dieses Quartals ist Nullmeldung – nur bei angelegtem Eintrag bekannt.</summary>
        public bool Nullmeldung { get; init; }
    }

    /// <summary>
    /// OSS-Quartalsfristen aus dem Journal – rein (ohne Datenzugriff): eine Quartalspflicht besteht, wenn
    /// der OSS-Ort im Quartal wirkt; Erledigung, Frist und Offenstände folgen aus dem Stand der Meldung
    /// (oss_meldungen).
    /// </summary>
    public static class OssFristUebersicht
    {
        /// <summary>Frist-Tage, ab denen ein offener Stand als bald fällig gilt.</summary>
        public const int NahTage = 14;
        /// <summary>Standardmäßig im Rückblick geführte Quartale.</summary>
        public const int StandardRueckblick = 8;

        /// <summary>Ein OSS-Union-Ort wirkt im Quartal, wenn sein Zeitraum das Quartal überlappt. Ein
        /// registrierter Ort ohne Beginn und ohne Ende gilt als wirksam; ausgetragene oder widerrufene Orte
        /// nur mit Beginn.</summary>
        public static bool IstMeldepflichtig(OssQuartal quartal, IEnumerable<OssRegistration> registrierungen)
            => (registrierungen ?? Enumerable.Empty<OssRegistration>())
               .Where(r => r != null && r.Scheme == SpecialVatScheme.OssUnion)
               .Any(r => r.Status switch
               {
                   OssRegistrationStatus.Registered => Wirksam(r, quartal, ohneBeginnPflichtig: true),
                   OssRegistrationStatus.Deregistered or OssRegistrationStatus.Cancelled
                       => Wirksam(r, quartal, ohneBeginnPflichtig: false),
                   _ => false
               });

        private static bool Wirksam(OssRegistration r, OssQuartal q, bool ohneBeginnPflichtig)
        {
            // Without a start date, only a registered place with no end date counts. A
            // deregistered or cancelled place without a start never counts.
            if (!r.EffectiveFrom.HasValue) return ohneBeginnPflichtig && r.EffectiveUntil == null;
            // Only dates are compared, so a start on the quarter's last day still makes the whole
            // quarter reportable.
            if (r.EffectiveFrom.Value.Date > q.Ende.Date) return false;
            // An end on the quarter's first day still counts. An open end counts for every quarter
            // from the start on.
            return r.EffectiveUntil == null || r.EffectiveUntil.Value.Date >= q.Beginn.Date;
        }

        /// <summary>
        /// Die meldepflichtigen Quartale im Rückblick, beginnend mit dem Quartal vor dem Stichtag – neueste
        /// zuerst. Nur OSS-Union-Registrierungen begründen eine Pflicht.
        /// </summary>
        public static IReadOnlyList<OssQuartalsPflicht> Ermittle(
            IEnumerable<OssRegistration> registrierungen,
            IEnumerable<OssReturn> meldungen,
            DateTime stichtag,
            int rueckblickQuartale = StandardRueckblick)
        {
            var reg = (registrierungen ?? Enumerable.Empty<OssRegistration>()).Where(r => r != null).ToList();
            var amtlich = (meldungen ?? Enumerable.Empty<OssReturn>()).Where(m => m != null).ToList();
            // Dropping the time keeps TageBisFrist in whole calendar days, whatever the time of
            // day.
            var heute = stichtag.Date;
            var liste = new List<OssQuartalsPflicht>();

            // The current quarter is never included. The window begins one quarter back and moves
            // further back with each step.
            var q = OssQuartal.Fuer(heute).Vorheriges;
            // The count limits quarters examined, not obligations found. Quarters without an
            // effective place are skipped, so eight yields at most eight entries. A negative count
            // yields an empty list.
            for (int i = 0; i < Math.Max(0, rueckblickQuartale); i++, q = q.Vorheriges)
            {
                if (!IstMeldepflichtig(q, reg)) continue;
                liste.Add(Pflicht(q, amtlich, heute));
            }
            return liste;
        }

        /// <summary>Die Quartalspflicht für ein bestimmtes Quartal – ohne Rückblicksgrenze.
        /// <c>null</c>, wenn im Quartal kein OSS-Ort wirkte.</summary>
        public static OssQuartalsPflicht FuerQuartal(
            OssQuartal quartal,
            IEnumerable<OssRegistration> registrierungen,
            IEnumerable<OssReturn> meldungen,
            DateTime stichtag)
        {
            var reg = (registrierungen ?? Enumerable.Empty<OssRegistration>()).Where(r => r != null).ToList();
            if (!IstMeldepflichtig(quartal, reg)) return null;
            var amtlich = (meldungen ?? Enumerable.Empty<OssReturn>()).Where(m => m != null).ToList();
            return Pflicht(quartal, amtlich, stichtag.Date);
        }

        private static OssQuartalsPflicht Pflicht(
            OssQuartal q, IReadOnlyList<OssReturn> staende, DateTime heute)
        {
            // When a quarter has several returns, the one with the highest Id decides.
            var m = staende
                .Where(x => x.Jahr == q.Jahr && x.Quartal == q.Quartal)
                .OrderByDescending(x => x.Id)
                .FirstOrDefault();
            // TageBisFrist turns negative once the deadline has passed, e.g. -3 three days after
            // it.
            return new OssQuartalsPflicht
            {
                Quartal = q,
                Frist = q.Abgabefrist.Date,
                Stand = StandVon(m),
                Status = m?.Status,
                TageBisFrist = (q.Abgabefrist.Date - heute).Days,
                Nullmeldung = m?.IstNullmeldung ?? false
            };
        }

        /// <summary>Kanonische Pflichtstufe einer Meldung. Eine übermittelte Nullmeldung zählt als
        /// <see cref="OssPflichtStand.Erledigt"/>, eine übermittelte Meldung mit Betrag wartet auf die Zahlung.
        /// Eine nur erzeugte BOP-Datei ist kein Versand.</summary>
        public static OssPflichtStand StandVon(OssReturn meldung)
        {
            // No return yet means MeldungFehlt, even for a quarter without sales. Beschreibe
            // points to a zero return for that case.
            if (meldung == null) return OssPflichtStand.MeldungFehlt;
            // Only a submitted return is split by amount. Any status not listed here counts as in
            // progress.
            return OssMeldungsWorkflow.Aktuell(meldung) switch
            {
                OssReturnStatus.Freigegeben => OssPflichtStand.Freigegeben,
                OssReturnStatus.Exportiert => OssPflichtStand.Exportiert,
                OssReturnStatus.Uebermittelt => meldung.IstNullmeldung
                    ? OssPflichtStand.Erledigt
                    : OssPflichtStand.ZahlungOffen,
                // Bezahlt, gesperrt oder zur Korrektur abgelöst – keine offene Pflicht mehr.
                OssReturnStatus.Bezahlt or OssReturnStatus.Gesperrt or OssReturnStatus.KorrekturErforderlich => OssPflichtStand.Erledigt,
                _ => OssPflichtStand.InArbeit
            };
        }

        public static string Beschreibe(OssQuartalsPflicht p)
        {
            var s = $"Q{p.Quartal.Quartal}/{p.Quartal.Jahr}";
            var frist = p.Ueberfaellig
                ? $"Frist {p.Frist:dd.MM.yyyy} seit {-p.TageBisFrist} Tag(en) überschritten"
                : $"Frist {p.Frist:dd.MM.yyyy} (noch {p.TageBisFrist} Tag(e))";
            // Overdue days are shown as a positive number: TageBisFrist -3 reads as exceeded for 3
            // days. Erledigt falls through to the last arm.
            return p.Stand switch
            {
                OssPflichtStand.MeldungFehlt   => $"OSS {s}: noch keine Meldung angelegt (ohne Umsatz als Nullmeldung) – {frist}.",
                OssPflichtStand.InArbeit       => $"OSS {s}: Meldung in Arbeit, noch nicht freigegeben – {frist}.",
                OssPflichtStand.Freigegeben    => $"OSS {s}: freigegeben, BOP-Datei noch nicht erzeugt – {frist}.",
                OssPflichtStand.Exportiert     => $"OSS {s}: BOP-Datei erzeugt, Übermittlung nicht vermerkt – {frist}.",
                OssPflichtStand.ZahlungOffen   => $"OSS {s}: übermittelt, Zahlung nicht vermerkt – {frist}.",
                _                               => $"OSS {s}: erledigt."
            };
        }
    }
}
