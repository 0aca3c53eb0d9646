using System;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Lager.Inventur.Kampagne
{
    /// <summary>
    /// Eine Person im Zaehl-Team - fest an <i>eine</i> Kampagne gebunden, nicht firmenweit.
    /// Spiegel der Tabelle <c>inventur_kampagne_personen</c>.
    ///
    /// <see cref="BenutzerId"/> ist nur ein <b>optionaler Bezug</b> auf einen Benutzer.
    /// </summary>
    [Table("inventur_kampagne_personen")]
    public sealed class InventurKampagnePerson : BaseModel
    {
        /// <summary>Hoechstlaenge des Namens.</summary>
        public const int NameMaximum = 40;

        [PrimaryKey("id", shouldInsert: false)]
        public int Id { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("kampagne_id")]
        public int KampagneId { get; set; }

        /// <summary>
        /// Defaults to empty rather than null. NameMaximum is not enforced here.
        /// </summary>
        [Column("name")]
        public string Name { get; set; } = "";

        /// <summary>Optional: der Benutzer, auf den sich diese Person bezieht.</summary>
        [Column("benutzer_id")]
        public Guid? BenutzerId { get; set; }

        [Column("angelegt_am")]
        public DateTime AngelegtAm { get; set; }

        /// <summary>
        /// Shallow copy; all fields are values or immutable strings, so the copy can be edited
        /// independently.
        /// </summary>
        public InventurKampagnePerson Kopie() => (InventurKampagnePerson)MemberwiseClone();
    }

    /// <summary>
    /// Die gewaehlte Zaehlperson ist nicht (mehr) im Team der Kampagne. Die App fragt dann neu,
    /// statt still abzubrechen. <see cref="PersonId"/> ist die angefragte Person.
    /// </summary>
    public sealed class InventurKampagnePersonNichtImTeamException : InvalidOperationException
    {
        public const string Meldung = "Diese Person gehört nicht (mehr) zum Team der Kampagne. Bitte neu wählen.";

        public InventurKampagnePersonNichtImTeamException(int personId)
            : base(Meldung)
        {
            // Kept so the caller can tell which selected person was rejected.
            PersonId = personId;
        }

        public int PersonId { get; }
    }
}
