using BribeRio.SharedModels.Helper;

namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Uebersetzt einen gebuchten Beleg nach der Steuerentscheidung in eine
/// OSS-Ledger-Zeile.
///
/// Reine Funktion: keine Datenbank, keine Abhaengigkeiten der
/// Oberflaechenschicht. Sie entscheidet, OB ein Beleg in die OSS-Meldung
/// gehoert und in welche Kategorien — sie schreibt ihn nicht. Das Schreiben
/// liegt beim Server; so bleibt die Entscheidung pruefbar und die
/// Uebernahmestelle waehlbar.
///
/// Irrtumsbeseitigung: Unsicherheit ENTSTEHT IM LEDGER, nicht im Lauf. Ein
/// unklarer Verbrauchsort, ein fehlender Waehrungskurs, nicht zuordenbare
/// Tarife werden als <c>Pruefung</c> gespeichert — mit Begruendung und
/// Sachverhalt fuer einen Pruefschluessel. Sie stoppen die Uebernahme
/// nicht und sie verschwinden nicht unsichtbar: Die Meldung weist sie
/// gesammelt aus.
/// </summary>
public static class OssLedgerBuilder
{
    /// <param name="abweichenderStichtag">
    /// Durch die Leistungsmodul-Regel der Rechnung bestimmter Stichtag.
    /// Liegt er in einem anderen Quartal, gehoert der Umsatz dorthin.
    /// </param>
    public static OssLedgerErgebnis Erstelle(
        OssBelegDaten beleg,
        DocumentTaxSnapshot? snapshot,
        OssRegistration? registrierung,
        Func<string, OssQuartal, OssExchangeRate>? kursSuche = null,
        IEnumerable<VatEstablishment>? niederlassungen = null,
        DateTime? abweichenderStichtag = null)
    {
        // A missing document is a caller error and throws. A missing snapshot is a data state and
        // is returned as a result.
        if (beleg is null) throw new ArgumentNullException(nameof(beleg));
        // Without a tax decision the document counts as not OSS-relevant, not as a review case, so
        // no ledger row is produced for it.
        if (snapshot is null)
        {
            return new OssLedgerErgebnis
            {
                NichtOssRelevant = true,
                Code             = "OSS_LEDGER_NO_SNAPSHOT",
                Grund            = "Der Beleg traegt keine Steuerentscheidung. Ohne sie ist "
                                 + "nicht feststellbar, ob er in die OSS-Meldung gehoert.",
            };
        }

        // Every route other than OssUnion ends here, before country, date or currency are looked
        // at. Documents outside the union OSS therefore never create review cases.
        if (snapshot.ReportingRoute != ReportingRoute.OssUnion)
        {
            return new OssLedgerErgebnis
            {
                NichtOssRelevant = true,
                Code             = "OSS_LEDGER_NOT_OSS",
                Grund            = $"Meldeweg {snapshot.ReportingRoute} -- gehoert nicht in die "
                                 + "Union-OSS-Meldung.",
            };
        }

        // Place of supply takes precedence over destination. Only a two-letter code after trimming
        // passes. For example, " at " is accepted and later stored as "AT", while "AUT" goes to
        // review.
        var verbrauchsland = snapshot.PlaceOfSupplyCountry ?? snapshot.DestinationCountry;
        if (string.IsNullOrWhiteSpace(verbrauchsland)
            || verbrauchsland.Trim().Length != 2)
        {
            return Pruefung("OSS_LEDGER_NO_CONSUMPTION_STATE",
                "Der Mitgliedstaat des Verbrauchs ist nicht bestimmt. Ohne ihn kann der "
              + "Umsatz keiner Meldezeile zugeordnet werden.");
        }

        // Stichtag: abweichender vor Steuerstichtag vor Belegdatum.
        var stichtag = abweichenderStichtag
                    ?? snapshot.TaxPointDate
                    ?? beleg.Belegdatum;
        // This is reached only when neither override nor tax point is set and the document date is
        // unset. Otherwise the quarter would be taken from year 1.
        if (stichtag == default)
            return Pruefung("OSS_LEDGER_NO_TAX_POINT",
                "Ohne Steuerstichtag ist das Meldequartal nicht bestimmbar.");

        // The quarter follows the tax point, not the document date. A document dated in March with
        // an April tax point reports in Q2, while TransaktionsDatum keeps the March date.
        var quartal = OssQuartal.Fuer(stichtag);

        // The type is decided before currency conversion, so an undeterminable type returns
        // without any exchange-rate lookup.
        var art = BestimmeArt(snapshot, registrierung);
        if (art == OssTransactionType.Unknown)
            return Pruefung("OSS_LEDGER_UNKNOWN_TYPE",
                "Die Art des Umsatzes (Ware aus dem Inland / Ware aus anderem "
              + "Mitgliedstaat / Dienstleistung) ist nicht bestimmbar.");

        // A conversion failure returns a review result without a Transaktion. Unlike establishment
        // problems, no row is delivered.
        var wk = OssWaehrungsUmrechner.InMeldewaehrung(
            beleg.Waehrung, beleg.Netto, beleg.Ust, quartal, kursSuche);
        if (!wk.Erfolgreich)
            return Pruefung(wk.FehlerCode!, wk.Fehler!);

        // Establishment problems do not stop the build. The row is still created and only its
        // status becomes Pruefung with the returned code and reason.
        var lz = OssNiederlassungsZuordnung.Ermittle(
            OssMeldungsAggregator.SatzartVon(art.ToString()),
            snapshot.DispatchCountry,
            snapshot.MarktplatzRolle,
            niederlassungen,
            stichtag);

        var eintrag = new OssTransaction
        {
            FirmaId         = beleg.FirmaId,
            BelegTyp        = beleg.BelegTyp,
            BelegNummer     = beleg.BelegNummer,
            PositionNr      = beleg.PositionNr,
            DokumentId      = beleg.DokumentId,
            Quelle          = beleg.Quelle,
            QuelleId        = beleg.QuelleId,
            TransaktionsDatum = beleg.Belegdatum,
            SteuerStichtag  = stichtag,
            OssJahr         = quartal.Jahr,
            OssQuartal      = quartal.Quartal,

            KundenTyp      = snapshot.CustomerTaxStatus.ToString(),
            KundenLand     = snapshot.RechnungslandIso2 ?? snapshot.LieferlandIso2,
            Abgangsland    = snapshot.DispatchCountry,
            Bestimmungsland= snapshot.DestinationCountry,
            Verbrauchsland = verbrauchsland.Trim().ToUpperInvariant(),

            Beschreibung  = beleg.Beschreibung,
            Menge         = beleg.Menge,

            OriginalWaehrung = (beleg.Waehrung ?? "EUR").Trim().ToUpperInvariant(),
            OriginalNetto    = beleg.Netto,
            OriginalUst      = beleg.Ust,
            OriginalBrutto   = beleg.Brutto,

            VatKategorie = snapshot.AppliedVatCategory.ToString(),
            VatSatzart   = snapshot.AppliedVatRateType.ToString(),
            VatSatz      = DezimalWandlung.AusDouble(snapshot.MwStSatz),
            VatRegelId   = snapshot.VatRuleId,

            MeldeWaehrung  = "EUR",
            MeldeNetto     = wk.Netto,
            MeldeUst       = wk.Ust,
            MeldeKurs      = wk.Kurs,
            MeldeKursDatum = wk.KursDatum,

            TransaktionsArt = art.ToString(),
            Meldeweg        = snapshot.ReportingRoute.ToString(),
            RegistrierungId = snapshot.OssRegistrationId ?? registrierung?.Id,
            RegelVersion    = snapshot.RuleVersion,

            ZahlungDatum  = beleg.ZahlungDatum,
            ZahlungBetrag = beleg.ZahlungBetrag,

            VersandBeginnLand = snapshot.DispatchCountry,
            VersandEndeLand   = snapshot.DestinationCountry,
            RechnungVorhanden = beleg.RechnungVorhanden,

            ArtWarenlieferer     = lz.ArtWarenlieferer,
            NiederlassungLand    = lz.NiederlassungLandBop,
            NiederlassungUstId   = lz.UstIdNr,
            NiederlassungSteuernummer = lz.Steuernummer,

            Status            = lz.Code is null ? "Offen" : "Pruefung",
            PruefCode         = lz.Code,
            PruefGrund        = lz.Grund,
            SatzHerkunft      = snapshot.ManualVatRate is not null
                                  ? SteuersatzHerkunft.GepruefteManuelleAenderung.ToString()
                                  : SteuersatzHerkunft.RegelwerkOderTaxCode.ToString(),
            EntscheidungHash  = snapshot.DecisionHash,
            ErstelltAm        = DateTime.UtcNow,
            ErstelltVon       = beleg.ErstelltVon,
        };

        return new OssLedgerErgebnis
        {
            Transaktion     = eintrag,
            // Pruefung blockiert NICHT das Speichern — die Zeile wird trotzdem
            // geliefert, damit sie nicht verloren geht.
            RequiresReview  = lz.Code is not null,
            Code            = lz.Code ?? string.Empty,
            Grund           = lz.Grund ?? string.Empty,
        };
    }

    /// <summary>
    /// Art des Umsatzes aus der Leistungsart des Snapshots und der Registrierung.
    ///
    /// Gibt es keine Registrierung, gilt DE als Mitgliedstaat der Identifizierung.
    /// </summary>
    private static OssTransactionType BestimmeArt(
        DocumentTaxSnapshot s,
        OssRegistration? registrierung)
    {
        switch (s.OssSupplyType)
        {
            case OssSupplyType.Goods:
            {
                // Goods without a usable two-letter dispatch country cannot be classified and go
                // to review.
                var abgang = (s.DispatchCountry ?? string.Empty).Trim().ToUpperInvariant();
                if (abgang.Length != 2) return OssTransactionType.Unknown;

                // With no registration, the member state of identification is taken as DE.
                var identifikation = (registrierung?.MemberStateOfIdentification ?? "DE").Trim().ToUpperInvariant();
                return string.Equals(abgang, identifikation, StringComparison.OrdinalIgnoreCase)
                    ? OssTransactionType.GoodsFromMemberStateOfIdentification
                    : OssTransactionType.GoodsFromOtherMemberState;
            }

            case OssSupplyType.Services:
            case OssSupplyType.DigitalServices:
            case OssSupplyType.Accommodation:
            case OssSupplyType.PassengerTransport:
            {
                // Unlike goods, a missing or malformed place for services does not lead to review.
                // It is classified as a plain Service.
                var ort = (s.DispatchCountry ?? string.Empty).Trim().ToUpperInvariant();
                var identifikation = (registrierung?.MemberStateOfIdentification ?? "DE").Trim().ToUpperInvariant();
                // Kein abweichender Ort, oder Leistung aus dem eigenen Mitgliedstaat:
                // kein Ausland-Sachverhalt.
                return ort.Length != 2 || string.Equals(ort, identifikation, StringComparison.OrdinalIgnoreCase)
                    ? OssTransactionType.Service
                    : OssTransactionType.ServiceFromFixedEstablishment;
            }

            // Every other supply type, including enum values added later, yields Unknown and
            // therefore a review result.
            default:
                return OssTransactionType.Unknown;
        }
    }

    /// <summary>
    /// Review results carry no Transaktion and leave NichtOssRelevant false, which lets the caller
    /// tell them apart from the early exits.
    /// </summary>
    private static OssLedgerErgebnis Pruefung(string code, string grund)
        => new() { RequiresReview = true, Code = code, Grund = grund };
}
