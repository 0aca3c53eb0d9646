/*
 * Maps a row of the Firmen_Benutzer table to an object that the Supabase Postgrest client can load
 * and save and that a UI can bind to. Each persisted field sits behind a property that raises
 * PropertyChanged. AnzeigeName, VollerName and SachbearbeiterName are computed from Vorname,
 * Nachname and Benutzername on every read. Permissions live in a single JSON string column; the
 * Permissions property and Has parse that string on each call, so the string is the only stored
 * permission state. Properties marked JsonIgnore, such as the licence status texts and
 * ZweiFaktorAktiv, stay out of Newtonsoft serialization and exist only in memory.
 */
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace BribeRio.SharedModels
{
    /// <summary>
    /// Each Column attribute below names its column exactly as written, including the mixed casing
    /// of names such as "Pin", "Vorname" and "lizenzEndetAm".
    /// </summary>
    [Table("Firmen_Benutzer")]
    public class BenutzerFirma : BaseModel, INotifyPropertyChanged
    {
        private int id;
        private Guid user_id;
        private string benutzername;
        private string vorname;
        private string nachname;
        private int firma_id;
        private string rolle;
        private bool aktiv;
        private DateTime eingeladen_am;
        private string lizenzkey;
        private DateTime lizenzEndetAm;
        private string notiz;
        private string pin;
        private DateTime created_At;
        private string email;
        private string telefon;
        private long? role_id;

        /// <summary>
        /// Per-User-Permissions als JSON-Dictionary.
        /// </summary>
        private string permissions_json = "{}";

        /// <summary>
        /// shouldInsert: false keeps Id out of insert payloads, so the database supplies the key.
        /// The setter raises PropertyChanged only when the value actually changes, and most setters
        /// below follow the same pattern.
        /// </summary>
        [PrimaryKey("id", shouldInsert: false)]
        public int Id
        {
            get => id;
            set { if (id != value) { id = value; OnPropertyChanged(nameof(Id)); } }
        }

        /// <summary>
        /// NullValueHandling.Include serializes null instead of omitting the column, so a cleared
        /// RoleId is written as null.
        /// </summary>
        [Column("role_id", NullValueHandling = NullValueHandling.Include)]
        public long? RoleId
        {
            get => role_id;
            set { if (role_id != value) { role_id = value; OnPropertyChanged(nameof(RoleId)); } }
        }

        /// <summary>
        /// JSON-Dictionary mit Permission-Flags. Beispiel:
        /// {"signing.sign":true,"signing.delete":false}. Keys = Modul.Aktion.
        /// </summary>
        [Column("permissions_json", NullValueHandling = NullValueHandling.Include)]
        public string PermissionsJson
        {
            get => permissions_json;
            set
            {
                // A null assignment is stored as "{}", so this setter never leaves the field null.
                // Both events fire because Permissions is derived from the same string.
                if (permissions_json != value)
                {
                    permissions_json = value ?? "{}";
                    OnPropertyChanged(nameof(PermissionsJson));
                    OnPropertyChanged(nameof(Permissions));
                }
            }
        }

        /// <summary>
        /// Deserialisierte Permission-Liste (bei jedem Zugriff neu aus dem JSON erzeugt).
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public Dictionary<string, bool> Permissions
        {
            // Each read returns a fresh dictionary, and editing it does not touch PermissionsJson.
            // To store a change, read the map, set for example ["signing.delete"] = true, and
            // assign the map back through this setter.
            get => DeserializePermissions(permissions_json);
            set => PermissionsJson = SerializePermissions(value);
        }

        /// <summary>
        /// UI-Status-Felder fuer die Lizenz-Anzeige in DataGrids. Nicht in der DB persistiert.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public string LizenzStatusText { get => lizenzStatusText; set { if (lizenzStatusText != value) { lizenzStatusText = value; OnPropertyChanged(nameof(LizenzStatusText)); } } }
        [Newtonsoft.Json.JsonIgnore]
        public string LizenzStatusVordergrund { get => lizenzStatusVordergrund; set { if (lizenzStatusVordergrund != value) { lizenzStatusVordergrund = value; OnPropertyChanged(nameof(LizenzStatusVordergrund)); } } }
        [Newtonsoft.Json.JsonIgnore]
        public string LizenzStatusHintergrund { get => lizenzStatusHintergrund; set { if (lizenzStatusHintergrund != value) { lizenzStatusHintergrund = value; OnPropertyChanged(nameof(LizenzStatusHintergrund)); } } }
        [Newtonsoft.Json.JsonIgnore]
        public string LizenzStatusTooltip { get => lizenzStatusTooltip; set { if (lizenzStatusTooltip != value) { lizenzStatusTooltip = value; OnPropertyChanged(nameof(LizenzStatusTooltip)); } } }

        /// <summary>
        /// Defaults shown until a caller sets a licence status; the colour values are hex strings
        /// for binding.
        /// </summary>
        private string lizenzStatusText = "";
        private string lizenzStatusVordergrund = "#64748B";
        private string lizenzStatusHintergrund = "#F1F5F9";
        private string lizenzStatusTooltip = "";

        /// <summary>
        /// Parses the JSON column into a Dictionary, returning an empty dict on parse errors.
        /// </summary>
        private static Dictionary<string, bool> DeserializePermissions(string json)
        {
            // Null, empty or whitespace-only JSON yields an empty map rather than an error.
            if (string.IsNullOrWhiteSpace(json)) return new Dictionary<string, bool>(StringComparer.Ordinal);
            try
            {
                var dict = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, bool>>(json);
                // The literal JSON null deserializes to null and also gives an empty map. A
                // non-null result is copied so lookups use ordinal, case-sensitive keys, meaning
                // "Signing.Sign" does not match "signing.sign".
                return dict is not null
                    ? new Dictionary<string, bool>(dict, StringComparer.Ordinal)
                    : new Dictionary<string, bool>(StringComparer.Ordinal);
            }
            catch
            {
                // Malformed JSON, or a value that cannot be read as a boolean, throws inside
                // Newtonsoft and lands here. Unreadable data is therefore treated as having no
                // permissions.
                return new Dictionary<string, bool>(StringComparer.Ordinal);
            }
        }

        /// <summary>
        /// Serializes the dictionary back to JSON. Returns "{}" on error.
        /// </summary>
        private static string SerializePermissions(Dictionary<string, bool> dict)
        {
            // Null is treated as an empty map, which serializes to "{}". Only the entries are
            // written, not the comparer.
            if (dict is null) dict = new Dictionary<string, bool>(StringComparer.Ordinal);
            try { return Newtonsoft.Json.JsonConvert.SerializeObject(dict); }
            catch { return "{}"; }
        }

        /// <summary>
        /// Convenience-Check: "hat der User die Permission?"
        /// </summary>
        public bool Has(string permission) => Permissions.TryGetValue(permission, out var v) && v;

        [Column("user_id", NullValueHandling = NullValueHandling.Include)]
        public Guid User_Id
        {
            get => user_id;
            set
            {
                if (user_id != value) { user_id = value; OnPropertyChanged(nameof(User_Id)); }
            }
        }

        [Column("firma_id", NullValueHandling = NullValueHandling.Include)]
        public int Firma_Id
        {
            get => firma_id;
            set
            {
                if (firma_id != value) { firma_id = value; OnPropertyChanged(nameof(Firma_Id)); }
            }
        }

        /// <summary>
        /// Unlike the other persisted setters, this one raises PropertyChanged on every assignment,
        /// even when the value is unchanged.
        /// </summary>
        [Column("rolle", NullValueHandling = NullValueHandling.Include)]
        public string Rolle
        {
            get => rolle;
            set
            {
                rolle = value;
                OnPropertyChanged(nameof(Rolle));
            }
        }

        [Column("aktiv", NullValueHandling = NullValueHandling.Include)]
        public bool Aktiv
        {
            get => aktiv;
            set
            {
                if (aktiv != value) { aktiv = value; OnPropertyChanged(nameof(Aktiv)); }
            }
        }

        [Column("eingeladen_am", NullValueHandling = NullValueHandling.Include)]
        public DateTime Eingeladen_Am
        {
            get => eingeladen_am;
            set
            {
                if (eingeladen_am != value) { eingeladen_am = value; OnPropertyChanged(nameof(Eingeladen_Am)); }
            }
        }

        [Column("lizenzkey", NullValueHandling = NullValueHandling.Include)]
        public string Lizenzkey
        {
            get => lizenzkey;
            set
            {
                if (lizenzkey != value) { lizenzkey = value; OnPropertyChanged(nameof(Lizenzkey)); }
            }
        }

        /// <summary>
        /// Non-nullable, so an unset date is DateTime.MinValue and is serialized as that value.
        /// </summary>
        [Column("lizenzEndetAm", NullValueHandling = NullValueHandling.Include)]
        public DateTime LizenzEndetAm
        {
            get => lizenzEndetAm;
            set
            {
                if (lizenzEndetAm != value) { lizenzEndetAm = value; OnPropertyChanged(nameof(LizenzEndetAm)); }
            }
        }

        [Column("created_at", NullValueHandling = NullValueHandling.Include)]
        public DateTime Created_At
        {
            get => created_At;
            set
            {
                if (created_At != value) { created_At = value; OnPropertyChanged(nameof(Created_At)); }
            }
        }

        [Column("notiz", NullValueHandling = NullValueHandling.Include)]
        public string Notiz
        {
            get => notiz;
            set
            {
                if (notiz != value) { notiz = value; OnPropertyChanged(nameof(Notiz)); }
            }
        }

        [Column("Pin", NullValueHandling = NullValueHandling.Include)]
        public string Pin
        {
            get => pin;
            set
            {
                if (pin != value) { pin = value; OnPropertyChanged(nameof(Pin)); }
            }
        }

        /// <summary>
        /// Toggle ob 2-Faktor-Authentifizierung aktiv ist. Nur lokal, nicht in der DB persistiert.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool? ZweiFaktorAktiv
        {
            get => zweiFaktorAktiv;
            set
            {
                if (zweiFaktorAktiv != value) { zweiFaktorAktiv = value; OnPropertyChanged(nameof(ZweiFaktorAktiv)); }
            }
        }
        private bool? zweiFaktorAktiv;

        [Column("Benutzername", NullValueHandling = NullValueHandling.Include)]
        public string Benutzername
        {
            get => benutzername;
            set
            {
                // Changes to Benutzername, Vorname or Nachname also raise AnzeigeName, because
                // that property is computed from all three and stores nothing of its own.
                if (benutzername != value) { benutzername = value; OnPropertyChanged(nameof(Benutzername)); OnPropertyChanged(nameof(AnzeigeName)); }
            }
        }

        [Column("Vorname", NullValueHandling = NullValueHandling.Include)]
        public string Vorname
        {
            get => vorname;
            set
            {
                if (vorname != value) { vorname = value; OnPropertyChanged(nameof(Vorname)); OnPropertyChanged(nameof(AnzeigeName)); }
            }
        }

        [Column("Nachname", NullValueHandling = NullValueHandling.Include)]
        public string Nachname
        {
            get => nachname;
            set
            {
                if (nachname != value) { nachname = value; OnPropertyChanged(nameof(Nachname)); OnPropertyChanged(nameof(AnzeigeName)); }
            }
        }

        /// <summary>
        /// Kombinierter Name aus Vorname + Nachname; Fallback auf Benutzername wenn beide leer.
        /// Nicht in DB persistiert — rein praesentativ.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public string AnzeigeName
        {
            get
            {
                // Blank parts are dropped before joining, so a Vorname alone comes back with no
                // trailing space. When both parts are blank, the result is Benutzername, which may
                // itself be null.
                var full = string.Join(" ", new[] { vorname, nachname }
                    .Where(s => !string.IsNullOrWhiteSpace(s)));
                return string.IsNullOrWhiteSpace(full) ? benutzername : full;
            }
            set { }
        }

        /// <summary>
        /// Vollstaendiger Name "Vorname Nachname" ohne Fallback auf den Benutzernamen.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public string VollerName =>
            string.Join(" ", new[] { vorname, nachname }
                .Where(s => !string.IsNullOrWhiteSpace(s)));

        /// <summary>
        /// Anzeige fuer Sachbearbeiter-Felder.
        /// Liefert "Vorname Nachname" wenn gepflegt, sonst Benutzername falls kein "@" drin steht
        /// (Username ist haeufig die E-Mail), sonst leer.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public string SachbearbeiterName
        {
            get
            {
                // Trimming removes spaces around the joined parts. For example, with both name
                // parts blank, a Benutzername of " user1 " yields "user1", while any Benutzername
                // containing '@' yields an empty string.
                var voll = VollerName.Trim();
                if (voll.Length > 0) return voll;
                var user = (benutzername ?? string.Empty).Trim();
                // Email-Ausschluss: Benutzername kann eine E-Mail-Adresse sein.
                return user.Contains('@') ? string.Empty : user;
            }
        }

        /// <summary>
        /// Email ist die technische Login-Kennung.
        /// </summary>
        [Column("Email", NullValueHandling = NullValueHandling.Include)]
        public string Email
        {
            get => email;
            set
            {
                if (email != value) { email = value; OnPropertyChanged(nameof(Email)); }
            }
        }

        /// <summary>
        /// Telefonnummer aus Firmen_Benutzer; wird bei Insert und Update nicht mitgeschrieben.
        /// </summary>
        [Column("telefon", NullValueHandling.Include, ignoreOnInsert: true, ignoreOnUpdate: true)]
        public string Telefon
        {
            get => telefon;
            set
            {
                if (telefon != value) { telefon = value; OnPropertyChanged(nameof(Telefon)); }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// MemberwiseClone makes a shallow copy: every field, including the PropertyChanged handler
        /// list, is copied as a reference. The clone therefore starts out notifying the same
        /// subscribers as the original.
        /// </summary>
        public BenutzerFirma Clone() => (BenutzerFirma)MemberwiseClone();

        /// <summary>
        /// Called by the setters with the property name; it does nothing when no handler is
        /// attached.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

}
