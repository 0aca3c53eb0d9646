/*
 * Holds one firm's dunning configuration: the days until the first reminder, the gaps before the
 * second and third dunning letters, and the fee and payment period for each stage, along with
 * version and change fields. The constants supply both the defaults and the inclusive limits.
 * IstStandard compares the current values against the defaults. IstGueltig checks every value
 * against its limits. Leiter turns the settings into a ladder of rules through
 * MahnRegel.Standardleiter, with the scope "Alle".
 */
using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Mahnwesen
{
    public sealed class MahnEinstellungen
    {
        public const int VorgabeTageBisErinnerung = 30;
        public const int VorgabeAbstand = 14;
        public const int MindestTageBisErinnerung = 1;
        public const int HoechstTageBisErinnerung = 365;
        public const int MindestAbstand = 1;
        public const int HoechstAbstand = 180;

        public const decimal VorgabeGebuehrErinnerung = 0m;
        public const decimal VorgabeGebuehrMahnung2 = 5m;
        public const decimal VorgabeGebuehrMahnung3 = 10m;
        public const decimal MindestGebuehr = 0m;
        public const decimal HoechstGebuehr = 100m;

        public const int VorgabeFristErinnerung = 14;
        public const int VorgabeFristMahnung2 = 10;
        public const int VorgabeFristMahnung3 = 7;
        public const int MindestFrist = 1;
        public const int HoechstFrist = 90;

        public int FirmaId { get; set; }

        /// <summary>
        /// Property initialisers apply the defaults on construction, so Standard() and a plain new
        /// instance are identical.
        /// </summary>
        public int TageBisErinnerung { get; set; } = VorgabeTageBisErinnerung;
        public int AbstandMahnung2 { get; set; } = VorgabeAbstand;
        public int AbstandMahnung3 { get; set; } = VorgabeAbstand;

        public decimal GebuehrErinnerung { get; set; } = VorgabeGebuehrErinnerung;
        public decimal GebuehrMahnung2 { get; set; } = VorgabeGebuehrMahnung2;
        public decimal GebuehrMahnung3 { get; set; } = VorgabeGebuehrMahnung3;

        public int FristErinnerung { get; set; } = VorgabeFristErinnerung;
        public int FristMahnung2 { get; set; } = VorgabeFristMahnung2;
        public int FristMahnung3 { get; set; } = VorgabeFristMahnung3;

        /// <summary>
        /// Version, GeaendertAm, GeaendertVon and FirmaId are left out of both IstStandard and
        /// IstGueltig.
        /// </summary>
        public int Version { get; set; }
        public DateTime? GeaendertAm { get; set; }
        public string GeaendertVon { get; set; }

        /// <summary>
        /// Standard means all three timing values and all six fee and period values equal their
        /// defaults.
        /// </summary>
        public bool IstStandard =>
            TageBisErinnerung == VorgabeTageBisErinnerung &&
            AbstandMahnung2 == VorgabeAbstand &&
            AbstandMahnung3 == VorgabeAbstand &&
            GebuehrenUndFristenSindStandard;

        public bool GebuehrenUndFristenSindStandard =>
            GebuehrErinnerung == VorgabeGebuehrErinnerung &&
            GebuehrMahnung2 == VorgabeGebuehrMahnung2 &&
            GebuehrMahnung3 == VorgabeGebuehrMahnung3 &&
            FristErinnerung == VorgabeFristErinnerung &&
            FristMahnung2 == VorgabeFristMahnung2 &&
            FristMahnung3 == VorgabeFristMahnung3;

        /// <summary>
        /// Arguments are passed in timing, fee, period order for reminder, second and third letter.
        /// The result is built fresh on each call.
        /// </summary>
        public List<MahnRegel> Leiter()
        {
            return MahnRegel.Standardleiter(
                TageBisErinnerung, AbstandMahnung2, AbstandMahnung3, "Alle",
                GebuehrErinnerung, GebuehrMahnung2, GebuehrMahnung3,
                FristErinnerung, FristMahnung2, FristMahnung3);
        }

        /// <summary>
        /// The bounds are inclusive. For example, 0 or 366 days until the reminder fails, 365
        /// passes, and a gap of 181 fails.
        /// </summary>
        public static bool IstGueltig(int tageBisErinnerung, int abstandMahnung2, int abstandMahnung3)
        {
            return tageBisErinnerung >= MindestTageBisErinnerung
                && tageBisErinnerung <= HoechstTageBisErinnerung
                && abstandMahnung2 >= MindestAbstand
                && abstandMahnung2 <= HoechstAbstand
                && abstandMahnung3 >= MindestAbstand
                && abstandMahnung3 <= HoechstAbstand;
        }

        /// <summary>
        /// A fee must lie between 0 and 100 and have at most two decimal places. For example, 5.005
        /// fails because rounding to 5.01 changes it, while 100.00 passes.
        /// </summary>
        public static bool IstGueltigeGebuehr(decimal gebuehr)
        {
            return gebuehr >= MindestGebuehr
                && gebuehr <= HoechstGebuehr
                && decimal.Round(gebuehr, 2) == gebuehr;
        }

        public static bool IstGueltigeFrist(int tage)
        {
            return tage >= MindestFrist && tage <= HoechstFrist;
        }

        /// <summary>
        /// Valid only if all seven configurable values pass their separate checks.
        /// </summary>
        public bool IstGueltig()
        {
            return IstGueltig(TageBisErinnerung, AbstandMahnung2, AbstandMahnung3)
                && IstGueltigeGebuehr(GebuehrErinnerung)
                && IstGueltigeGebuehr(GebuehrMahnung2)
                && IstGueltigeGebuehr(GebuehrMahnung3)
                && IstGueltigeFrist(FristErinnerung)
                && IstGueltigeFrist(FristMahnung2)
                && IstGueltigeFrist(FristMahnung3);
        }

        /// <summary>
        /// Every field is an int, a decimal, a DateTime? or a string, so the shallow copy from
        /// MemberwiseClone shares no mutable state with the original.
        /// </summary>
        public MahnEinstellungen Kopie()
        {
            return (MahnEinstellungen)MemberwiseClone();
        }

        public static MahnEinstellungen Standard()
        {
            return new MahnEinstellungen();
        }
    }
}
