/*
 * Turns a tax decision and its VAT context into a document snapshot, seals it with a SHA-256 hash
 * and stores it on a document as JSON. CreateSnapshot copies and normalizes the inputs, then
 * WithHash hashes a fixed set of fields through BerechneHash and returns a hashed copy built by
 * Clone. Both MitUebersteuerung methods apply a manual rate override through Clone and rehash, and
 * HashIstGueltig recomputes the hash to detect later changes to hashed fields. JsonSettings is
 * shared by hashing, Serialize and Deserialize, so it shapes both the stored JSON and every hash.
 */
using Newtonsoft.Json;
using BribeRio.SharedModels.Calculation;
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace BribeRio.SharedModels.Tax
{
    public static class TaxDecisionSnapshotMapper
    {
        /// <summary>
        /// Required texts from the result default to empty strings, optional texts become null when
        /// blank, and country codes pass through NormalizeIso. The override fields (automatic and
        /// manual rate, override reason, user and time, manual category) are not set here and keep
        /// their defaults until MitUebersteuerung fills them.
        /// </summary>
        public static DocumentTaxSnapshot CreateSnapshot(TaxDecisionResult result, VatContext context)
        {
            if (result == null) throw new ArgumentNullException(nameof(result));
            if (context == null) throw new ArgumentNullException(nameof(context));

            // SnapshotVersion 3 makes BerechneHash include the marketplace block. CreatedAtUtc
            // takes the current clock but is not hashed, so two snapshots of the same decision
            // made at different times get the same hash. When the marketplace data or its
            // assessment is missing, the enums fall back to Unknown or Unbekannt, the flags to
            // false and the texts to null.
            return WithHash(new DocumentTaxSnapshot
            {
                SnapshotVersion = 3,
                TaxCase = result.TaxCase,
                TaxProfile = result.TaxProfile,
                RuleCode = result.RuleCode ?? string.Empty,
                MwStSatz = result.MwStSatz,
                IsTaxFree = result.IsTaxFree,
                IsReverseCharge = result.IsReverseCharge,
                RequiresManualReview = result.RequiresManualReview,
                RequiresVatId = result.RequiresVatId,
                RequiresExportProof = result.RequiresExportProof,
                RequiresIntraCommunityProof = result.RequiresIntraCommunityProof,
                PdfTaxNote = result.PdfTaxNote ?? string.Empty,
                UserWarning = result.UserWarning ?? string.Empty,
                DeveloperReason = result.DeveloperReason ?? string.Empty,
                RechnungslandIso2 = NormalizeIso(context.RechnungslandIso2),
                LieferlandIso2 = NormalizeIso(context.LieferlandIso2),
                LeistungsortIso2 = NormalizeIso(context.LeistungsortIso2),
                KundeIstUnternehmer = context.KundeIstUnternehmer,
                KundeUstIdNr = string.IsNullOrWhiteSpace(context.KundeUstIdNr) ? null : context.KundeUstIdNr.Trim(),
                UstIdGeprueft = context.UstIdGeprueft,
                UstIdGueltig = context.UstIdGueltig,
                AusfuhrnachweisVorhanden = context.AusfuhrnachweisVorhanden,
                InnergemeinschaftlicherNachweisVorhanden = context.InnergemeinschaftlicherNachweisVorhanden,
                Warnings = result.Warnings ?? Array.Empty<TaxWarning>(),
                CreatedAtUtc = DateTime.UtcNow,
                CustomerTaxStatus = context.KundeSteuerstatus,
                VatIdValidationStatus = context.UstIdPruefstatus,
                PlaceOfSupplyCountry = Leer2Null(result.PlaceOfSupplyCountry),
                DestinationCountry = Leer2Null(result.DestinationCountry),
                DispatchCountry = Leer2Null(result.DispatchCountry),
                DestinationPostalCode = string.IsNullOrWhiteSpace(context.LieferadressePlz) ? null : context.LieferadressePlz.Trim(),
                VatTreatment = result.VatTreatment,
                TaxLiability = result.TaxLiability,
                ReportingRoute = result.ReportingRoute,
                SpecialScheme = result.SpecialScheme,
                IsOssReportable = result.IsOssReportable,
                OssSupplyType = result.OssSupplyType,
                AppliedVatCategory = result.AppliedVatCategory,
                AppliedVatRateType = result.AppliedVatRateType,
                VatRuleId = Leer2Null(result.VatRuleId),
                ThresholdRelevant = result.ThresholdRelevant,
                ThresholdStatus = result.ThresholdStatus,
                ThresholdValueBefore = result.ThresholdValueBefore,
                ThresholdValueAfter = result.ThresholdValueAfter,
                OssRegistrationId = result.OssRegistrationId,
                TaxPointDate = result.TaxPointDate,
                LegalBasisCode = Leer2Null(result.LegalBasisCode),
                RuleVersion = Leer2Null(result.RuleVersion),
                DecisionStatus = result.DecisionStatus,
                ReviewReason = Leer2Null(result.ReviewReason),
                MarktplatzName = Leer2Null(context.MarktplatzSteuer?.Marktplatz),
                MarktplatzRolle = context.MarktplatzBewertung?.Rolle ?? MarketplaceRole.Unknown,
                MarktplatzCollectAndRemit = context.MarktplatzSteuer?.CollectAndRemit ?? false,
                MarktplatzSteuerArt = context.MarktplatzSteuer?.SteuerArt ?? MarktplatzSteuerArt.Unbekannt,
                MarktplatzEinbehalteneSteuer = context.MarktplatzSteuer?.EinbehalteneSteuer,
                MarktplatzWaehrung = Leer2Null(context.MarktplatzSteuer?.Waehrung),
                MarktplatzSteuerReferenz = Leer2Null(context.MarktplatzSteuer?.SteuerReferenz),
                MarktplatzAngabenWiderspruechlich = context.MarktplatzSteuer?.AngabenWiderspruechlich ?? false,
                MarktplatzLieferlandIso2 = NormalizeIso(context.MarktplatzSteuer?.LieferLandIso2),
                MarktplatzArtikelstandortIso2 = NormalizeIso(context.MarktplatzSteuer?.ArtikelStandortIso2)
            });
        }

        /// <summary>
        /// Returns a new copy that carries the hash and leaves the passed snapshot unchanged; any
        /// hash it already had plays no part, because the copy that is hashed has none.
        /// </summary>
        public static DocumentTaxSnapshot WithHash(DocumentTaxSnapshot snapshot)
        {
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));

            var hash = BerechneHash(Clone(snapshot, hash: null));
            return Clone(snapshot, hash);
        }

        /// <summary>
        /// A null snapshot or one without a hash counts as valid; only a hash that is present is
        /// checked.
        /// </summary>
        public static bool HashIstGueltig(DocumentTaxSnapshot snapshot)
        {
            if (snapshot == null) return true;
            if (string.IsNullOrWhiteSpace(snapshot.DecisionHash)) return true;
            // Recomputes over a hash-free copy just as WithHash did and compares ordinally, so the
            // stored value must match BerechneHash's lower-case hex exactly; changing any hashed
            // field, such as MwStSatz or DecisionStatus, makes this false.
            var ohneHash = BerechneHash(Clone(snapshot, hash: null));
            return string.Equals(ohneHash, snapshot.DecisionHash, StringComparison.Ordinal);
        }

        /// <summary>
        /// Numbers are formatted with the invariant culture, the rate with round-trip "R", and
        /// TaxPointDate by its date part only, so the hash depends neither on the thread culture
        /// nor on the time of day.
        /// </summary>
        private static string BerechneHash(DocumentTaxSnapshot ohneHash)
        {
            // Key names and property order are part of the hashed bytes, so renaming, reordering,
            // adding or removing an entry changes every snapshot's hash and makes stored hashes
            // fail HashIstGueltig. Null values are omitted, and with no converter configured
            // Newtonsoft writes enums as numbers, so renumbering an enum also changes hashes.
            // Fields left out, such as PdfTaxNote, UserWarning, Warnings, CreatedAtUtc and the
            // override reason, user and time, can change without affecting the hash.
            var payload = Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                V = ohneHash.SnapshotVersion,
                Case = ohneHash.TaxCase,
                Profile = ohneHash.TaxProfile,
                Rule = ohneHash.RuleCode,
                Satz = ohneHash.MwStSatz.ToString("R", CultureInfo.InvariantCulture),
                Free = ohneHash.IsTaxFree,
                RC = ohneHash.IsReverseCharge,
                Review = ohneHash.RequiresManualReview,
                Rl = ohneHash.RechnungslandIso2,
                Ll = ohneHash.LieferlandIso2,
                Lo = ohneHash.LeistungsortIso2,
                Unt = ohneHash.KundeIstUnternehmer,
                UstId = ohneHash.KundeUstIdNr,
                Pos = ohneHash.PlaceOfSupplyCountry,
                Dest = ohneHash.DestinationCountry,
                Disp = ohneHash.DispatchCountry,
                Treat = ohneHash.VatTreatment,
                Liab = ohneHash.TaxLiability,
                Route = ohneHash.ReportingRoute,
                Special = ohneHash.SpecialScheme,
                OssT = ohneHash.OssSupplyType,
                Cat = ohneHash.AppliedVatCategory,
                RateT = ohneHash.AppliedVatRateType,
                Rule2 = ohneHash.VatRuleId,
                Thr = ohneHash.ThresholdRelevant,
                ThrS = ohneHash.ThresholdStatus,
                ThrB = ohneHash.ThresholdValueBefore.ToString(CultureInfo.InvariantCulture),
                ThrA = ohneHash.ThresholdValueAfter.ToString(CultureInfo.InvariantCulture),
                Reg = ohneHash.OssRegistrationId,
                Tp = ohneHash.TaxPointDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Law = ohneHash.LegalBasisCode,
                RV = ohneHash.RuleVersion,
                DS = ohneHash.DecisionStatus
            }, JsonSettings);

            // Snapshots with SnapshotVersion below 3 are hashed without the marketplace block, so
            // their stored hashes still verify; for version 3 and above the block is appended as a
            // second JSON object to the same string.
            if (ohneHash.SnapshotVersion >= 3)
            {
                payload += Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    Ma = ohneHash.MarktplatzName,
                    Rolle = ohneHash.MarktplatzRolle,
                    Remit = ohneHash.MarktplatzCollectAndRemit,
                    St = ohneHash.MarktplatzSteuerArt,
                    Ein = ohneHash.MarktplatzEinbehalteneSteuer?.ToString(CultureInfo.InvariantCulture),
                    Wae = ohneHash.MarktplatzWaehrung,
                    Ref = ohneHash.MarktplatzSteuerReferenz,
                    Widers = ohneHash.MarktplatzAngabenWiderspruechlich,
                    MLand = ohneHash.MarktplatzLieferlandIso2,
                    MArt = ohneHash.MarktplatzArtikelstandortIso2
                }, JsonSettings);
            }

            // This block is added only once a manual category is set, so ManualTaxExemptionReason
            // on its own never affects the hash; after the category overload of MitUebersteuerung
            // both enter it.
            if (ohneHash.ManualTaxCategory.HasValue)
            {
                payload += Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    ManCat = ohneHash.ManualTaxCategory,
                    Ext = ohneHash.ManualTaxExemptionReason
                }, JsonSettings);
            }

            // Hashes the UTF-8 payload and writes the 32 bytes as 64 lower-case hex characters,
            // two per byte.
            using var sha = SHA256.Create();
            var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(payload));
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (var b in bytes) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        /// <summary>
        /// Creates a field-by-field copy with an optional replacement value for each override
        /// parameter. Because of the ?? fallbacks, passing null keeps the existing value, so Clone
        /// can clear no field except the exemption reason, which manualTaxExemptionReasonSetzen
        /// replaces even with null. Any new snapshot property must be added here too, or copies
        /// will drop it.
        /// </summary>
        private static DocumentTaxSnapshot Clone(DocumentTaxSnapshot s, string? hash,
            double? mwStSatzNeu = null, double? automaticVatRateNeu = null, double? manualVatRateNeu = null,
            string? overrideReasonNeu = null, string? overrideByNeu = null, DateTime? overrideAtNeu = null,
            TaxDecisionStatus? decisionStatusNeu = null, TaxCategory? manualTaxCategoryNeu = null, string? manualTaxExemptionReasonNeu = null,
            bool manualTaxExemptionReasonSetzen = false)
        {
            // hash is assigned exactly as passed, so Clone(s, hash: null) gives an otherwise
            // identical copy without DecisionHash, which is the form WithHash and HashIstGueltig
            // hash.
            var kopie = new DocumentTaxSnapshot
            {
                SnapshotVersion = s.SnapshotVersion,
                TaxCase = s.TaxCase,
                TaxProfile = s.TaxProfile,
                RuleCode = s.RuleCode,
                MwStSatz = mwStSatzNeu ?? s.MwStSatz,
                IsTaxFree = s.IsTaxFree,
                IsReverseCharge = s.IsReverseCharge,
                RequiresManualReview = s.RequiresManualReview,
                RequiresVatId = s.RequiresVatId,
                RequiresExportProof = s.RequiresExportProof,
                RequiresIntraCommunityProof = s.RequiresIntraCommunityProof,
                PdfTaxNote = s.PdfTaxNote,
                UserWarning = s.UserWarning,
                DeveloperReason = s.DeveloperReason,
                RechnungslandIso2 = s.RechnungslandIso2,
                LieferlandIso2 = s.LieferlandIso2,
                LeistungsortIso2 = s.LeistungsortIso2,
                KundeIstUnternehmer = s.KundeIstUnternehmer,
                KundeUstIdNr = s.KundeUstIdNr,
                UstIdGeprueft = s.UstIdGeprueft,
                UstIdGueltig = s.UstIdGueltig,
                AusfuhrnachweisVorhanden = s.AusfuhrnachweisVorhanden,
                InnergemeinschaftlicherNachweisVorhanden = s.InnergemeinschaftlicherNachweisVorhanden,
                Warnings = s.Warnings,
                CreatedAtUtc = s.CreatedAtUtc,
                CustomerTaxStatus = s.CustomerTaxStatus,
                VatIdValidationStatus = s.VatIdValidationStatus,
                PlaceOfSupplyCountry = s.PlaceOfSupplyCountry,
                DestinationCountry = s.DestinationCountry,
                DispatchCountry = s.DispatchCountry,
                DestinationPostalCode = s.DestinationPostalCode,
                VatTreatment = s.VatTreatment,
                TaxLiability = s.TaxLiability,
                ReportingRoute = s.ReportingRoute,
                SpecialScheme = s.SpecialScheme,
                IsOssReportable = s.IsOssReportable,
                OssSupplyType = s.OssSupplyType,
                AppliedVatCategory = s.AppliedVatCategory,
                AppliedVatRateType = s.AppliedVatRateType,
                VatRuleId = s.VatRuleId,
                ThresholdRelevant = s.ThresholdRelevant,
                ThresholdStatus = s.ThresholdStatus,
                ThresholdValueBefore = s.ThresholdValueBefore,
                ThresholdValueAfter = s.ThresholdValueAfter,
                OssRegistrationId = s.OssRegistrationId,
                TaxPointDate = s.TaxPointDate,
                LegalBasisCode = s.LegalBasisCode,
                RuleVersion = s.RuleVersion,
                DecisionStatus = decisionStatusNeu ?? s.DecisionStatus,
                ReviewReason = s.ReviewReason,
                AutomaticVatRate = automaticVatRateNeu ?? s.AutomaticVatRate,
                ManualVatRate = manualVatRateNeu ?? s.ManualVatRate,
                OverrideReason = overrideReasonNeu ?? s.OverrideReason,
                OverrideBy = overrideByNeu ?? s.OverrideBy,
                OverrideAt = overrideAtNeu ?? s.OverrideAt,
                ManualTaxCategory = manualTaxCategoryNeu ?? s.ManualTaxCategory,
                ManualTaxExemptionReason = manualTaxExemptionReasonSetzen ? manualTaxExemptionReasonNeu : s.ManualTaxExemptionReason,
                MarktplatzName = s.MarktplatzName,
                MarktplatzRolle = s.MarktplatzRolle,
                MarktplatzCollectAndRemit = s.MarktplatzCollectAndRemit,
                MarktplatzSteuerArt = s.MarktplatzSteuerArt,
                MarktplatzEinbehalteneSteuer = s.MarktplatzEinbehalteneSteuer,
                MarktplatzWaehrung = s.MarktplatzWaehrung,
                MarktplatzSteuerReferenz = s.MarktplatzSteuerReferenz,
                MarktplatzAngabenWiderspruechlich = s.MarktplatzAngabenWiderspruechlich,
                MarktplatzLieferlandIso2 = s.MarktplatzLieferlandIso2,
                MarktplatzArtikelstandortIso2 = s.MarktplatzArtikelstandortIso2,
                DecisionHash = hash
            };
            return kopie;
        }

        /// <summary>
        /// Replaces the effective rate with manuellerSatz, records reason, user and time, sets
        /// DecisionStatus to ManualApproved and rehashes; since MwStSatz and DecisionStatus are
        /// hashed, the result's hash differs from the original's.
        /// </summary>
        public static DocumentTaxSnapshot MitUebersteuerung(DocumentTaxSnapshot original,
            double manuellerSatz, string begruendung, string benutzer, DateTime zeitpunktUtc)
        {
            if (original == null) throw new ArgumentNullException(nameof(original));
            // A blank reason throws before anything is copied; benutzer is not checked here.
            if (string.IsNullOrWhiteSpace(begruendung))
                throw new InvalidOperationException("Eine Uebersteuerung ohne Begruendung wird nicht gespeichert (Auftrag §28).");

            // Keeps the first automatic rate across repeated overrides: from MwStSatz 19 with no
            // AutomaticVatRate, an override to 7 stores AutomaticVatRate 19; a second override to
            // 0 finds 19 and keeps it, while MwStSatz and ManualVatRate become 0.
            var automatisch = original.AutomaticVatRate ?? original.MwStSatz;
            return WithHash(Clone(original, hash: null,
                mwStSatzNeu: manuellerSatz,
                automaticVatRateNeu: automatisch,
                manualVatRateNeu: manuellerSatz,
                overrideReasonNeu: begruendung,
                overrideByNeu: benutzer,
                overrideAtNeu: zeitpunktUtc,
                decisionStatusNeu: TaxDecisionStatus.ManualApproved));
        }

        /// <summary>
        /// Applies the rate override first, then adds the category and exemption reason in a second
        /// copy, so the first step's hash is discarded and the final hash includes the category
        /// block.
        /// </summary>
        public static DocumentTaxSnapshot MitUebersteuerung(DocumentTaxSnapshot original,
            double manuellerSatz, TaxCategory kategorie, string? befreiungsgrund,
            string begruendung, string benutzer, DateTime zeitpunktUtc)
        {
            var basis = MitUebersteuerung(original, manuellerSatz, begruendung, benutzer, zeitpunktUtc);
            // Because manualTaxExemptionReasonSetzen is true, a blank reason is written as null
            // and clears any reason kept from an earlier override instead of falling back to it.
            return WithHash(Clone(basis, hash: null,
                manualTaxCategoryNeu: kategorie,
                manualTaxExemptionReasonNeu: string.IsNullOrWhiteSpace(befreiungsgrund) ? null : befreiungsgrund.Trim(),
                manualTaxExemptionReasonSetzen: true));
        }

        /// <summary>
        /// Copies the decision flags and the country and customer fields onto the document, then
        /// stores the whole snapshot as JSON; the hash is stored as given, neither recomputed nor
        /// checked.
        /// </summary>
        public static void ApplyToDocument(Dokument dokument, DocumentTaxSnapshot snapshot)
        {
            if (dokument == null) throw new ArgumentNullException(nameof(dokument));
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));

            dokument.SteuerfallCode = snapshot.TaxCase.ToString();
            dokument.SteuerprofilCode = snapshot.TaxProfile.ToString();
            dokument.IstSteuerfrei = snapshot.IsTaxFree;
            dokument.IstReverseCharge = snapshot.IsReverseCharge;
            dokument.ManuelleSteuerPruefungErforderlich = snapshot.RequiresManualReview;
            // Prefers the user-facing warning as the review reason and falls back to
            // DeveloperReason when it is blank; without manual review the reason is cleared to
            // null.
            dokument.ManuelleSteuerPruefungGrund = snapshot.RequiresManualReview
                ? (string.IsNullOrWhiteSpace(snapshot.UserWarning) ? snapshot.DeveloperReason : snapshot.UserWarning)
                : null;

            dokument.LieferLandIso2 = snapshot.LieferlandIso2;
            dokument.RechnungslandIso2 = snapshot.RechnungslandIso2;
            dokument.LeistungsortIso2 = snapshot.LeistungsortIso2;
            dokument.KundeIstUnternehmerSnapshot = snapshot.KundeIstUnternehmer;
            dokument.KundeUstIdNrSnapshot = snapshot.KundeUstIdNr;
            dokument.AusfuhrnachweisErforderlich = snapshot.RequiresExportProof;
            dokument.AusfuhrnachweisVorhanden = snapshot.AusfuhrnachweisVorhanden;
            dokument.InnergemeinschaftlicherNachweisErforderlich = snapshot.RequiresIntraCommunityProof;
            dokument.InnergemeinschaftlicherNachweisVorhanden = snapshot.InnergemeinschaftlicherNachweisVorhanden;

            dokument.SteuerentscheidungSnapshotJson = Serialize(snapshot);
        }

        public static string? Serialize(DocumentTaxSnapshot? snapshot)
        {
            if (snapshot == null) return null;
            return Newtonsoft.Json.JsonConvert.SerializeObject(snapshot, JsonSettings);
        }

        public static DocumentTaxSnapshot? Deserialize(string? json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            // Blank input and any deserialization exception both yield null, so a caller gets the
            // same result for a missing snapshot and for unreadable JSON.
            try
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<DocumentTaxSnapshot>(json, JsonSettings);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Trims, then upper-cases only two-character values: " de " becomes "DE", " deu " is only
        /// trimmed to "deu", and blank input becomes null.
        /// </summary>
        private static string? NormalizeIso(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            var v = value.Trim();
            if (v.Length != 2) return v;
            return v.ToUpperInvariant();
        }

        /// <summary>
        /// Blank becomes null and anything else is trimmed, so optional snapshot texts are either
        /// null, and thus left out of the JSON and the hash payload, or non-blank.
        /// </summary>
        private static string? Leer2Null(string? value)
            => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

        /// <summary>
        /// Public and shared by BerechneHash, Serialize and Deserialize, so changing any setting
        /// alters the payload bytes and with them every computed hash; null keys are omitted and
        /// the culture is fixed to invariant.
        /// </summary>
        public static readonly JsonSerializerSettings JsonSettings = new()
        {
            NullValueHandling = NullValueHandling.Ignore,
            DateFormatHandling = DateFormatHandling.IsoDateFormat,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            Formatting = Formatting.None,
            Culture = CultureInfo.InvariantCulture
        };
    }
}
