using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BribeRio.SharedModels.Zahlungsarten
{
    /// <summary>
    /// Die Pflege der Zahlungsarten des Mandanten.
    ///
    /// Was nicht geht, kommt als Ergebnis zurück, und die Oberfläche zeigt es dem Nutzer.
    /// </summary>
    public sealed class ZahlungsartenKern
    {
        /// <summary>
        /// Wie lange ein eingelesener Stand gilt, bevor neu geholt wird.
        /// </summary>
        public static readonly TimeSpan Haltezeit = TimeSpan.FromMinutes(5);

        /// <summary>
        /// The order of this array is relied on by UebersichtAsync, which pairs results by index.
        /// </summary>
        private static readonly ZahlungsartKontext[] AlleKontexte =
        {
            ZahlungsartKontext.Kunde, ZahlungsartKontext.Rechnung, ZahlungsartKontext.Eingangsbeleg
        };

        // Sortiert die eigenen Einträge in deutscher Reihenfolge, ohne Rücksicht auf
        // Groß- und Kleinschreibung.
        private static readonly StringComparer Deutsch = StringComparer.Create(
            System.Globalization.CultureInfo.GetCultureInfo("de-DE"), true);

        private readonly Func<IZahlungsartenQuelle> _quelle;
        private readonly ZahlungsartenRechte _rechte;
        private readonly Func<string> _zustand;
        private readonly Func<string, string> _text;
        private readonly Func<DateTime> _jetztUtc;
        private readonly Func<Guid> _neueId;

        private readonly object _sperre = new object();
        /// <summary>
        /// Each entry holds the recent values of one screen together with the time they were
        /// fetched.
        /// </summary>
        private readonly Dictionary<ZahlungsartKontext, (IReadOnlyList<string> Sande, DateTime Zeit)> _zuletzt =
            new Dictionary<ZahlungsartKontext, (IReadOnlyList<string> Sande, DateTime Zeit)>();
        private string _gemerkterZustand;
        private ZahlungsartenStand _zeilen;
        private DateTime _zeilenZeit;
        private int _zeilenGeneration;
        private int _zuletztGeneration;

        /// <param name="quelle">Die Tabellen, gebunden an den gerade gewählten Mandanten.</param>
        /// <param name="rechte">Wer was ändern darf.</param>
        /// <param name="zustand">
        /// Liefert, auf welchem Stand die Daten sind – ändert er sich, werden die gemerkten
        /// Listen verworfen. Wer diese Unterscheidung nicht kennt, kann einen leeren String liefern.
        /// </param>
        /// <param name="neueId">Erzeugt neue Ids; ohne Angabe wird Guid.NewGuid genommen.</param>
        public ZahlungsartenKern(
            Func<IZahlungsartenQuelle> quelle,
            ZahlungsartenRechte rechte,
            Func<string> zustand,
            Func<string, string> text,
            Func<DateTime> jetztUtc,
            Func<Guid> neueId = null)
        {
            _quelle = quelle ?? throw new ArgumentNullException(nameof(quelle));
            _rechte = rechte ?? throw new ArgumentNullException(nameof(rechte));
            _zustand = zustand ?? throw new ArgumentNullException(nameof(zustand));
            _text = text ?? throw new ArgumentNullException(nameof(text));
            _jetztUtc = jetztUtc ?? throw new ArgumentNullException(nameof(jetztUtc));
            // Without a generator, each new row gets a random Guid.
            _neueId = neueId ?? (() => Guid.NewGuid());
        }

        /// <summary>
        /// Wie viele zuletzt verwendete Einträge für die Reihung eines Bildschirms herangezogen werden.
        /// </summary>
        public static int Grundlage(ZahlungsartKontext kontext) => kontext == ZahlungsartKontext.Kunde ? 500 : 300;

        /// <summary>
        /// Die Auswahl eines Bildschirms. Zeilen und zuletzt verwendete Werte werden
        /// gleichzeitig geholt.
        ///
        /// Schlägt das Abrufen der Verwendung fehl, wird die Liste ohne Reihung gebildet.
        /// </summary>
        public async Task<ZahlungsartAuswahl> AuswahlAsync(ZahlungsartKontext kontext, string aktuellerWert, CancellationToken ct = default)
        {
            // The source is resolved on every call, so the company account bound at call time is
            // used.
            var quelle = _quelle();
            var zustand = Beginne();

            var zeilenAufgabe = ZeilenOhneFehlerAsync(quelle, zustand, ct);
            var zuletztAufgabe = ZuletztAsync(quelle, zustand, kontext, ct);

            // Both tasks are started before either is awaited, so the row load and the recent-use
            // query run at the same time.
            var stand = await zeilenAufgabe.ConfigureAwait(false);
            var zuletzt = await zuletztAufgabe.ConfigureAwait(false);
            var eintraege = ZahlungsartListe.Bilde(kontext, stand.Zeilen, zuletzt, aktuellerWert, _text);

            // Nicht eingerichtet prüft die Rechte gar nicht erst — es gäbe nichts, das ginge.
            var darfAnlegen = stand.Eingerichtet && await _rechte.DarfAnlegen(kontext, ct).ConfigureAwait(false);
            return new ZahlungsartAuswahl(eintraege, stand.Eingerichtet, darfAnlegen);
        }

        /// <summary>
        /// Darf dieser Wert genommen werden – die Nachprüfung vor dem Speichern.
        ///
        /// Der bisherige Wert bleibt gültig, auch wenn ihn niemand mehr frei wählen kann.
        /// Alles andere muss wählbar sein.
        /// </summary>
        public async Task<bool> IstWaehlbarAsync(
            ZahlungsartKontext kontext, string wert, string bisheriger, CancellationToken ct = default)
        {
            // Input is trimmed first. Null, empty or whitespace-only input is never selectable.
            var geheftet = wert?.Trim();
            if (string.IsNullOrEmpty(geheftet)) return false;

            // The previous value is accepted before the blocked check, so a value already stored
            // stays valid even if it is now blocked or hidden.
            if (ZahlungsartListe.Gleich(geheftet, bisheriger)) return true;
            if (ZahlungsartKatalog.IstGesperrt(geheftet)) return false;

            var quelle = _quelle();
            var zustand = Beginne();

            // Ein Begriff des Katalogs gilt nur in der Schreibweise, die dieser Bildschirm vorsieht.
            var begriff = ZahlungsartKatalog.Finde(geheftet);
            if (!(begriff is null))
            {
                if (!ZahlungsartListe.Gleich(begriff.Wert(kontext), geheftet)) return false;

                // For catalog terms a load failure does not throw. It yields the not-set-up state,
                // and the hidden check runs against that.
                var stand = await ZeilenOhneFehlerAsync(quelle, zustand, ct).ConfigureAwait(false);
                return !ZahlungsartListe.IstAusgeblendet(begriff, stand.Zeilen);
            }

            // For own entries a load failure propagates to the caller, unlike the catalog branch
            // above.
            var eigene = await ZeilenAsync(quelle, zustand: zustand, frisch: false, ct: ct)
                .ConfigureAwait(false);
            return ZahlungsartListe.EchteEigene(eigene.Zeilen)
                .Any(z => !z.Ausgeblendet && ZahlungsartListe.Gleich(z.Name, geheftet));
        }

        /// <summary>
        /// Eine neue Zahlungsart aus der Liste eines Bildschirms heraus.
        ///
        /// Gibt es sie schon, wird die vorhandene gewählt.
        /// </summary>
        public async Task<ZahlungsartErgebnis> EigeneAnlegenAsync(
            string eingabe, ZahlungsartKontext kontext, CancellationToken ct = default)
        {
            if (!await _rechte.DarfAnlegen(kontext, ct).ConfigureAwait(false))
                return new ZahlungsartErgebnis(ZahlungsartErgebnisArt.KeinRecht);

            return await AnlegenAsync(eingabe, kontext, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Eine neue Zahlungsart aus den Einstellungen heraus.
        ///
        /// Anders als am Bildschirm: Gibt es sie schon, wird abgelehnt mit dem Hinweis, dass es sie schon gibt.
        /// </summary>
        public async Task<ZahlungsartErgebnis> EigeneAnlegenAusEinstellungenAsync(
            string eingabe, CancellationToken ct = default)
        {
            if (!await _rechte.DarfEinstellen(ct).ConfigureAwait(false))
                return new ZahlungsartErgebnis(ZahlungsartErgebnisArt.KeinRecht);

            // Names entered from the settings are checked against the customer context.
            var ergebnis = await AnlegenAsync(eingabe, ZahlungsartKontext.Kunde, ct).ConfigureAwait(false);

            // Here an existing entry is not selected. Gewaehlt becomes Abgelehnt with GibtEsSchon,
            // and the existing value is kept in the result.
            return ergebnis.Art == ZahlungsartErgebnisArt.Gewaehlt
                ? new ZahlungsartErgebnis(
                    ZahlungsartErgebnisArt.Abgelehnt, ergebnis.Wert, ZahlungsartNamePruefung.GibtEsSchon)
                : ergebnis;
        }

        /// <summary>
        /// Anlegen gegen den frisch geholten Stand der Liste.
        /// </summary>
        private async Task<ZahlungsartErgebnis> AnlegenAsync(
            string eingabe, ZahlungsartKontext kontext, CancellationToken ct)
        {
            var quelle = _quelle();
            var zustand = Beginne();
            // fresh: true keeps the duplicate check from running against a list that may be up to
            // five minutes old.
            var stand = await ZeilenAsync(quelle, zustand, frisch: true, ct: ct).ConfigureAwait(false);

            if (!stand.Eingerichtet)
                return new ZahlungsartErgebnis(ZahlungsartErgebnisArt.NichtEingerichtet);

            var pruefung = ZahlungsartName.Pruefe(eingabe, kontext, stand.Zeilen);

            if (pruefung.Pruefung == ZahlungsartNamePruefung.GibtEsSchon)
                return new ZahlungsartErgebnis(ZahlungsartErgebnisArt.Gewaehlt, pruefung.VorhandenerWert);

            if (pruefung.Pruefung != ZahlungsartNamePruefung.Ok)
                return new ZahlungsartErgebnis(ZahlungsartErgebnisArt.Abgelehnt, Pruefung: pruefung.Pruefung);

            // The Id is generated once. A retry in AnlegenMitWiederholungAsync sends the same row
            // with the same Id.
            var zeile = new ZahlungsartZeile { Id = _neueId(), Name = pruefung.Name, Eigen = true, Ausgeblendet = false };

            try
            {
                // The inner finally clears the cache on success and on every exception, before any
                // outer catch runs.
                try
                {
                    var neu = await AnlegenMitWiederholungAsync(quelle, zeile, ct).ConfigureAwait(false);
                    // The name returned by the source is preferred, with the checked name as the
                    // fallback. Either one is trimmed.
                    return new ZahlungsartErgebnis(ZahlungsartErgebnisArt.Angelegt, (neu.Name ?? pruefung.Name).Trim());
                }
                finally { ZeilenVerwerfen(); }
            }
            catch (ZahlungsartDoppeltException)
            {
                // Jemand war schneller: gegen den neuen Stand noch einmal prüfen.
                var aktuell = await ZeilenAsync(quelle, zustand, frisch: true, ct: ct).ConfigureAwait(false);
                // The name is checked again against a fresh list. If it still checks as Ok after a
                // duplicate error, the clash is not visible, so the result is Konflikt.
                var noch = ZahlungsartName.Pruefe(pruefung.Name, kontext, aktuell.Zeilen);
                return noch.Pruefung switch
                {
                    ZahlungsartNamePruefung.GibtEsSchon =>
                        new ZahlungsartErgebnis(ZahlungsartErgebnisArt.Gewaehlt, noch.VorhandenerWert),
                    ZahlungsartNamePruefung.Ok =>
                        new ZahlungsartErgebnis(ZahlungsartErgebnisArt.Konflikt),
                    _ => new ZahlungsartErgebnis(ZahlungsartErgebnisArt.Abgelehnt, Pruefung: noch.Pruefung),
                };
            }
            catch (ZahlungsartenNichtEingerichtetException)
            {
                // Abgefallen zwischen Prüfung und Speichern.
                return new ZahlungsartErgebnis(ZahlungsartErgebnisArt.NichtEingerichtet);
            }
        }

        /// <summary>
        /// Die Übersicht für die Einstellungen: Katalogbegriffe, eigene Einträge und die
        /// hervorgehobenen Einträge jedes Bildschirms.
        /// </summary>
        public async Task<ZahlungsartenUebersicht> UebersichtAsync(CancellationToken ct = default)
        {
            var quelle = _quelle();
            var zustand = Beginne();
            var stand = await ZeilenAsync(quelle, zustand, frisch: true, ct: ct).ConfigureAwait(false);

            // "Überweisung" is always shown as not switchable, and so is every term when the table
            // is not set up.
            var fertige = ZahlungsartKatalog.Begriffe
                .Select(b => new ZahlungsartFertigStand(
                    b, !ZahlungsartListe.IstAusgeblendet(b, stand.Zeilen),
                    stand.Eingerichtet && b.Schluessel != "Überweisung"))
                .ToList();

            // Own entries are sorted by their trimmed name, using German order and ignoring case.
            var eigene = ZahlungsartListe.EchteEigene(stand.Zeilen)
                .OrderBy(z => z.Name.Trim(), Deutsch)
                .ToList();

            // Task.WhenAll keeps the input order, so zuletzt[i] belongs to AlleKontexte[i] in the
            // loop below.
            var zuletzt = await Task.WhenAll(AlleKontexte.Select(k => ZuletztAsync(quelle, zustand, k, ct)))
                .ConfigureAwait(false);

            var sterne = new Dictionary<ZahlungsartKontext, IReadOnlyList<string>>();
            for (var i = 0; i < AlleKontexte.Length; i++)
            {
                var kontext = AlleKontexte[i];
                // A null current value means no value is forced into the list just to mark the
                // stars.
                sterne[kontext] = ZahlungsartListe.Bilde(kontext, stand.Zeilen, zuletzt[i], null, _text)
                    .Where(e => e.Stern)
                    .Select(e => e.Anzeige)
                    .ToList();
            }

            var darfEinstellen = await _rechte.DarfEinstellen(ct).ConfigureAwait(false);
            var darfKundenAendern = await _rechte.DarfKundenAendern(ct).ConfigureAwait(false);
            return new ZahlungsartenUebersicht(stand.Eingerichtet, fertige, eigene, sterne, darfEinstellen, darfKundenAendern);
        }

        /// <summary>
        /// Einen Katalogbegriff für den Mandanten ein- oder ausblenden.
        ///
        /// Die Vorgabe „Überweisung" lässt sich nicht ausblenden. Gibt es für den Begriff noch
        /// keine Zeile, wird sie beim Ausblenden angelegt.
        /// </summary>
        public async Task<ZahlungsartErgebnis> FertigeSichtbarAsync(
            string schluessel, bool sichtbar, CancellationToken ct = default)
        {
            if (!await _rechte.DarfEinstellen(ct).ConfigureAwait(false))
                return new ZahlungsartErgebnis(ZahlungsartErgebnisArt.KeinRecht);

            // Keys match after trimming, ignoring case. A null key finds nothing and is rejected.
            var begriff = ZahlungsartKatalog.Begriffe
                .FirstOrDefault(b => string.Equals(b.Schluessel, schluessel?.Trim(), StringComparison.OrdinalIgnoreCase));
            // The comparison uses the catalog's own spelling of the key, so "Überweisung" is
            // refused in any input casing.
            if (begriff is null || begriff.Schluessel == "Überweisung")
                return new ZahlungsartErgebnis(ZahlungsartErgebnisArt.Abgelehnt);

            var quelle = _quelle();
            var stand = await ZeilenAsync(quelle, Beginne(), frisch: true, ct: ct).ConfigureAwait(false);
            if (!stand.Eingerichtet)
                return new ZahlungsartErgebnis(ZahlungsartErgebnisArt.NichtEingerichtet);

            var ausblenden = !sichtbar;
            // A catalog term's row is found by its name, not by an Id.
            var zeile = stand.Zeilen.FirstOrDefault(z => ZahlungsartListe.Gleich(z.Name, begriff.Schluessel));
            // A missing row counts as visible. Making a term without a row visible writes nothing,
            // so a row is only ever created when hiding.
            if ((zeile?.Ausgeblendet ?? false) == ausblenden)
                return new ZahlungsartErgebnis(ZahlungsartErgebnisArt.Geaendert, begriff.Schluessel);

            return await SchreibeAsync(begriff.Schluessel, () => zeile != null
                ? quelle.AendernAsync(zeile.Id, zeile.Version, null, ausblenden, ct)
                : AnlegenMitWiederholungAsync(quelle, new ZahlungsartZeile
                    {
                        Id = _neueId(), Name = begriff.Schluessel, Eigen = false, Ausgeblendet = true
                    }, ct)).ConfigureAwait(false);
        }

        /// <summary>Einen eigenen Eintrag im Mandanten sichtbar machen oder verbergen.</summary>
        public async Task<ZahlungsartErgebnis> EigeneSichtbarAsync(
            Guid id, bool sichtbar, CancellationToken ct = default)
        {
            if (!await _rechte.DarfEinstellen(ct).ConfigureAwait(false))
                return new ZahlungsartErgebnis(ZahlungsartErgebnisArt.KeinRecht);

            var quelle = _quelle();
            var stand = await ZeilenAsync(quelle, Beginne(), frisch: true, ct: ct).ConfigureAwait(false);
            if (!stand.Eingerichtet)
                return new ZahlungsartErgebnis(ZahlungsartErgebnisArt.NichtEingerichtet);

            // Only own rows match. An Id belonging to a catalog row is treated as gone and returns
            // Konflikt.
            var zeile = stand.Zeilen.FirstOrDefault(z => z.Id == id && z.Eigen);
            if (zeile is null)
                return new ZahlungsartErgebnis(ZahlungsartErgebnisArt.Konflikt); // anderer Nutzer hat gelöscht

            var name = zeile.Name.Trim();
            // If the visibility already has the wanted value, nothing is written and Geaendert is
            // returned.
            if (zeile.Ausgeblendet == !sichtbar)
                return new ZahlungsartErgebnis(ZahlungsartErgebnisArt.Geaendert, name);

            return await SchreibeAsync(name,
                () => quelle.AendernAsync(zeile.Id, zeile.Version, null, !sichtbar, ct)).ConfigureAwait(false);
        }

        /// <summary>
        /// Einen eigenen Eintrag umbenennen.
        ///
        /// Kunden, die den alten Namen tragen, werden vorher auf den neuen Namen umgestellt.
        /// Dazu braucht es das Recht, Kunden zu ändern; fehlt es, bleibt alles unverändert.
        /// </summary>
        public async Task<ZahlungsartErgebnis> UmbenennenAsync(
            Guid id, string neuerName, CancellationToken ct = default)
        {
            if (!await _rechte.DarfEinstellen(ct).ConfigureAwait(false))
                return new ZahlungsartErgebnis(ZahlungsartErgebnisArt.KeinRecht);

            var quelle = _quelle();
            var stand = await ZeilenAsync(quelle, Beginne(), frisch: true, ct: ct).ConfigureAwait(false);
            if (!stand.Eingerichtet)
                return new ZahlungsartErgebnis(ZahlungsartErgebnisArt.NichtEingerichtet);

            var zeile = stand.Zeilen.FirstOrDefault(z => z.Id == id && z.Eigen);
            if (zeile is null)
                return new ZahlungsartErgebnis(ZahlungsartErgebnisArt.Konflikt);

            // The entry itself is left out of the duplicate check, so its current name does not
            // count against it.
            var anderen = stand.Zeilen.Where(z => z.Id != id).ToList();
            var pruefung = ZahlungsartName.Pruefe(neuerName, ZahlungsartKontext.Kunde, anderen);
            if (pruefung.Pruefung != ZahlungsartNamePruefung.Ok)
                return new ZahlungsartErgebnis(ZahlungsartErgebnisArt.Abgelehnt, Pruefung: pruefung.Pruefung);

            var alt = zeile.Name;
            var neu = pruefung.Name;
            // The comparison is ordinal, so a change in letter case alone still goes through to
            // the write.
            if (string.Equals(alt, neu, StringComparison.Ordinal))
                return new ZahlungsartErgebnis(ZahlungsartErgebnisArt.Geaendert, neu);

            // Only the customer count decides whether records are switched. Customers are switched
            // before the entry itself is renamed.
            var benutzt = await quelle.VerwendungAsync(alt, ct).ConfigureAwait(false);
            if (benutzt.Kunden > 0)
            {
                // The customer permission is checked before anything is written, so a missing
                // permission leaves all data unchanged.
                if (!await _rechte.DarfKundenAendern(ct).ConfigureAwait(false))
                    return new ZahlungsartErgebnis(ZahlungsartErgebnisArt.KeinRecht);

                // Auch wenn das Umstellen abbricht, ist die gemerkte Liste der Kunden nicht mehr verlässlich.
                try { await quelle.KundenUmbenennenAsync(alt, neu, ct).ConfigureAwait(false); }
                finally { Veraltet(ZahlungsartKontext.Kunde); }
            }

            // SchreibeAsync does not catch the duplicate exception, so it surfaces here after the
            // cache has already been cleared.
            try
            {
                return await SchreibeAsync(neu,
                    () => quelle.AendernAsync(id, zeile.Version, neu, null, ct)).ConfigureAwait(false);
            }
            catch (ZahlungsartDoppeltException)
            {
                // Inzwischen hat jemand einen Eintrag mit dem neuen Namen angelegt.
                return new ZahlungsartErgebnis(ZahlungsartErgebnisArt.Abgelehnt,
                    Pruefung: ZahlungsartNamePruefung.GibtEsSchon);
            }
        }

        /// <summary>
        /// Einen eigenen Eintrag löschen – nur wenn ihn nirgends mehr jemand trägt.
        /// </summary>
        public async Task<ZahlungsartErgebnis> LoeschenAsync(Guid id, CancellationToken ct = default)
        {
            if (!await _rechte.DarfEinstellen(ct).ConfigureAwait(false))
                return new ZahlungsartErgebnis(ZahlungsartErgebnisArt.KeinRecht);

            var quelle = _quelle();
            var stand = await ZeilenAsync(quelle, Beginne(), frisch: true, ct: ct).ConfigureAwait(false);
            if (!stand.Eingerichtet)
                return new ZahlungsartErgebnis(ZahlungsartErgebnisArt.NichtEingerichtet);

            var zeile = stand.Zeilen.FirstOrDefault(z => z.Id == id && z.Eigen);
            if (zeile is null)
                return new ZahlungsartErgebnis(ZahlungsartErgebnisArt.Konflikt);

            // Deletion requires the source to report the name as used nowhere. Otherwise the
            // result is Abgelehnt and carries the trimmed name.
            var benutzt = await quelle.VerwendungAsync(zeile.Name, ct).ConfigureAwait(false);
            if (!benutzt.Unbenutzt)
                return new ZahlungsartErgebnis(ZahlungsartErgebnisArt.Abgelehnt, zeile.Name.Trim());

            return await SchreibeAsync(zeile.Name.Trim(),
                () => quelle.LoeschenAsync(zeile.Id, zeile.Version, ct)).ConfigureAwait(false);
        }

        /// <summary>
        /// Wo ein Eintrag verwendet wird – etwa für die Rückfrage vor dem Löschen.
        /// Ohne Tabelle oder ohne passende Zeile kommt null zurück.
        /// </summary>
        public async Task<ZahlungsartVerwendung> VerwendungAsync(Guid id, CancellationToken ct = default)
        {
            var quelle = _quelle();
            var stand = await ZeilenAsync(quelle, Beginne(), frisch: true, ct: ct).ConfigureAwait(false);
            // Unlike the methods that change entries, any row matches here, not only own ones.
            var zeile = stand.Eingerichtet ? stand.Zeilen.FirstOrDefault(z => z.Id == id) : null;
            return zeile is null ? null : await quelle.VerwendungAsync(zeile.Name, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Verwirft die gemerkten zuletzt verwendeten Werte eines Bildschirms, etwa nachdem dort gespeichert wurde.
        /// </summary>
        public void Veraltet(ZahlungsartKontext kontext)
        {
            lock (_sperre)
            {
                _zuletzt.Remove(kontext);
                // Bumping the generation makes any ZuletztAsync still in flight drop its result
                // instead of storing values fetched before this call.
                _zuletztGeneration++;
            }
        }

        /// <summary>
        /// Führt eine Änderung aus und übersetzt die erwarteten Fehler in Ergebnisse.
        /// Der gemerkte Stand wird danach in jedem Fall verworfen.
        /// </summary>
        private async Task<ZahlungsartErgebnis> SchreibeAsync(string wert, Func<Task> schreiben)
        {
            try
            {
                // Geaendert is returned only if the write finishes without an exception. Other
                // exceptions propagate after the finally has run.
                await schreiben().ConfigureAwait(false);
            }
            catch (ZahlungsartKonfliktException)
            {
                return new ZahlungsartErgebnis(ZahlungsartErgebnisArt.Konflikt);
            }
            catch (ZahlungsartenNichtEingerichtetException)
            {
                return new ZahlungsartErgebnis(ZahlungsartErgebnisArt.NichtEingerichtet);
            }
            finally { ZeilenVerwerfen(); }

            return new ZahlungsartErgebnis(ZahlungsartErgebnisArt.Geaendert, wert);
        }

        /// <summary>
        /// Das Anlegen, mit einmal Wiederholung bei einer unklaren Antwort – und sonst bei nichts.
        /// </summary>
        private static async Task<ZahlungsartZeile> AnlegenMitWiederholungAsync(
            IZahlungsartenQuelle quelle, ZahlungsartZeile zeile, CancellationToken ct)
        {
            try
            {
                return await quelle.AnlegenAsync(zeile, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (IstUnklar(ex, ct))
            {
                // There is only one retry. A second failure of any kind propagates.
                return await quelle.AnlegenAsync(zeile, ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Ist ein Fehler eine klare Antwort der Datenbank oder unklar?
        ///
        /// Doppelte Einträge, fehlende Tabellen und Konflikte werden nicht wiederholt; ein
        /// abgebrochener Vorgang auch nicht.
        /// </summary>
        private static bool IstUnklar(Exception ex, CancellationToken ct)
        {
            // Cancellation wins over the exception type, so nothing is retried once the token is
            // cancelled.
            if (ct.IsCancellationRequested) return false;
            return ex is not ZahlungsartDoppeltException
                && ex is not ZahlungsartenNichtEingerichtetException
                && ex is not ZahlungsartKonfliktException;
        }

        // Hat sich der Stand der Daten geändert, werden alle gemerkten Listen verworfen.
        private string Beginne()
        {
            // A null state counts as the empty string, so callers returning either one share the
            // same cache.
            var zustand = _zustand() ?? "";
            lock (_sperre)
            {
                // When the state changes, both caches are cleared and both generations advance, so
                // every read already started under the old state is not remembered.
                if (!string.Equals(_gemerkterZustand, zustand, StringComparison.Ordinal))
                {
                    _gemerkterZustand = zustand;
                    _zeilen = null;
                    _zuletzt.Clear();
                    _zeilenGeneration++;
                    _zuletztGeneration++;
                }
            }
            return zustand;
        }

        /// <summary>
        /// Wie ZeilenAsync, liefert bei einem Fehler aber „nicht eingerichtet".
        /// </summary>
        private async Task<ZahlungsartenStand> ZeilenOhneFehlerAsync(
            IZahlungsartenQuelle quelle, string zustand, CancellationToken ct)
        {
            // The filter lets errors caused by cancellation through, so a cancelled caller is not
            // told "not set up".
            try { return await ZeilenAsync(quelle, zustand, frisch: false, ct: ct).ConfigureAwait(false); }
            catch (Exception) when (!ct.IsCancellationRequested) { return ZahlungsartenStand.NichtEingerichtet; }
        }

        /// <param name="frisch">
        /// Holt den Stand in jedem Fall neu, statt einen gemerkten zu nehmen.
        /// </param>
        private async Task<ZahlungsartenStand> ZeilenAsync(
            IZahlungsartenQuelle quelle, string zustand, bool frisch, CancellationToken ct)
        {
            var jetzt = _jetztUtc();
            int generation;
            lock (_sperre)
            {
                // The cache is used only when fresh was not requested, the state matches, a list
                // exists and it is younger than Haltezeit. For example, a list stored at 10:00:00
                // is reused at 10:04:59 but fetched again at 10:05:00, because the comparison is
                // strict.
                if (!frisch && IstGemerkt(zustand) && _zeilen is { } z && jetzt - _zeilenZeit < Haltezeit)
                    return z;
                // The generation is read under the lock before loading. If ZeilenVerwerfen or
                // Beginne runs while the load is in flight, the counter moves on and the result is
                // returned but not remembered, so a write is never hidden by a list read before
                // it.
                generation = _zeilenGeneration;
            }

            var stand = await quelle.LadeAsync(ct).ConfigureAwait(false);

            var fertig = _jetztUtc();
            // The state is read again after loading because Beginne is not called here. A load
            // that started under one state and finished under another is handed back but not
            // cached.
            var aktuellerZustand = _zustand() ?? "";
            lock (_sperre)
            {
                // Nur merken, wenn in der Zwischenzeit nichts verworfen wurde.
                if (IstGemerkt(zustand) && aktuellerZustand == zustand && generation == _zeilenGeneration)
                {
                    _zeilen = stand;
                    // The age counts from the end of the load, not its start. A load from 10:00:00
                    // to 10:00:03 stays valid until just before 10:05:03.
                    _zeilenZeit = fertig;
                }
            }
            return stand;
        }

        private async Task<IReadOnlyList<string>> ZuletztAsync(
            IZahlungsartenQuelle quelle, string zustand, ZahlungsartKontext kontext, CancellationToken ct)
        {
            var jetzt = _jetztUtc();
            int generation;
            lock (_sperre)
            {
                if (IstGemerkt(zustand) && _zuletzt.TryGetValue(kontext, out var zwischen)
                    && jetzt - zwischen.Zeit < Haltezeit)
                    return zwischen.Sande;
                generation = _zuletztGeneration;
            }

            IReadOnlyList<string> zuletzt;
            try
            {
                // The query covers the last 500 uses for customers and 300 for the other screens.
                // A null answer is treated as no recent use.
                zuletzt = await quelle.ZuletztVerwendetAsync(kontext, Grundlage(kontext), ct)
                    .ConfigureAwait(false) ?? Array.Empty<string>();
            }
            // Ohne die zuletzt verwendeten Werte fehlt nur die Reihung.
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                // A failed query is not cached, so the next call asks again.
                return Array.Empty<string>();
            }

            var fertig = _jetztUtc();
            var aktuellerZustand = _zustand() ?? "";
            lock (_sperre)
            {
                // Nur merken, wenn in der Zwischenzeit nichts verworfen wurde.
                if (IstGemerkt(zustand) && aktuellerZustand == zustand && generation == _zuletztGeneration)
                    _zuletzt[kontext] = (zuletzt, fertig);
            }
            return zuletzt;
        }

        private bool IstGemerkt(string zustand) =>
            string.Equals(_gemerkterZustand, zustand, StringComparison.Ordinal);

        // Verwirft den gemerkten Stand der Zeilen; laufende Lesevorgänge merken ihr Ergebnis dann nicht mehr.
        private void ZeilenVerwerfen()
        {
            lock (_sperre)
            {
                _zeilen = null;
                _zeilenGeneration++;
            }
        }
    }
}
