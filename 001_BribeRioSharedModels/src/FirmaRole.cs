using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    /// <summary>
    /// Eine von der Firma frei anlegbare Rolle inklusive ihrer Bereichsrechte. Die
    /// Berechtigungen liegen als JSON-Spalte am Datensatz selbst (Spalte
    /// <c>permissions_json</c>). Die fachliche Darstellung liegt als Dictionary
    /// (<see cref="Permissions"/>) vor; mit <see cref="Has"/> wird ein Recht geprüft,
    /// <see cref="SetPermission"/> / <see cref="RemovePermission"/> pflegen einzelne Rechte.
    /// </summary>
    [Table("FirmaRole")]
    public class FirmaRole : BaseModel, INotifyPropertyChanged
    {
        private long id;
        private long firmaId;
        private string name;
        private string description;
        /// <summary>
        /// Starts as "{}" so that a new role reads back as an empty permission set rather than
        /// failing to parse.
        /// </summary>
        private string permissionsJson = "{}";
        private bool? isSystem;
        private DateTime? createdAt;

        /// <summary>
        /// Eindeutiger Schlüssel des Rollen-Datensatzes.
        /// </summary>
        [PrimaryKey("id", false)]
        public long Id
        {
            get => id;
            set => SetField(ref id, value);
        }

        /// <summary>
        /// Fremdschlüssel der Firma, zu der diese Rolle gehört.
        /// </summary>
        [Column("firma_id")]
        public long FirmaId
        {
            get => firmaId;
            set => SetField(ref firmaId, value);
        }

        /// <summary>
        /// Anzeigename der Rolle.
        /// </summary>
        [Column("name")]
        public string Name
        {
            get => name;
            set => SetField(ref name, value);
        }

        /// <summary>
        /// Optionale, frei beschreibbare Beschreibungszeile.
        /// </summary>
        [Column("description")]
        public string Description
        {
            get => description;
            set => SetField(ref description, value);
        }

        /// <summary>
        /// Kennzeichnet diese Zeile als mitgelieferte Systemrolle.
        /// </summary>
        [Column("is_system")]
        public bool? IsSystem
        {
            get => isSystem;
            set => SetField(ref isSystem, value);
        }

        [Column("created_at")]
        public DateTime? CreatedAt
        {
            get => createdAt;
            set => SetField(ref createdAt, value);
        }

        /// <summary>
        /// Rohe JSON-Darstellung der Berechtigungen. Leerer Inhalt wird als "{}" gespeichert.
        /// </summary>
        [Column("permissions_json")]
        public string PermissionsJson
        {
            get => permissionsJson;
            set
            {
                // Null, "" and whitespace-only text are all stored as "{}". Because the comparison
                // uses the normalized text, assigning "" while "{}" is stored changes nothing and
                // raises no event.
                var normalerJson = string.IsNullOrWhiteSpace(value) ? "{}" : value;
                if (permissionsJson == normalerJson)
                {
                    return;
                }

                permissionsJson = normalerJson;
                // Cache invalidieren, der Inhalt wurde außen geändert.
                permissions = null;
                OnPropertyChanged(nameof(PermissionsJson));
                OnPropertyChanged(nameof(Permissions));
            }
        }

        /// <summary>
        /// Lazily parsed cache of permissionsJson. Null means it has not been parsed since the last
        /// raw write.
        /// </summary>
        private Dictionary<string, bool> permissions;

        /// <summary>
        /// Berechtigungen als Dictionary. Enthält der JSON-Text des Feldes kein gültiges
        /// JSON, ist die Liste leer.
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, bool> Permissions
        {
            get => permissions ??= DeserializePermissions(permissionsJson);
            set
            {
                // The incoming dictionary is copied with an ordinal comparer. Later changes to the
                // caller's dictionary do not reach this role, and keys stay case-sensitive.
                var neu = value != null
                    ? new Dictionary<string, bool>(value, StringComparer.Ordinal)
                    : new Dictionary<string, bool>(StringComparer.Ordinal);

                var jsonDavor = SerializePermissions(neu);
                // Events are raised when the cache was never loaded, or when the new serialized
                // text differs from the stored text. Text that differs only in formatting, such as
                // "{ }" against "{}", also counts as a change.
                bool cachADavor = permissions != null;
                bool cachUnterschiedlich = !cachADavor || permissionsJson != jsonDavor;

                permissions = neu;
                permissionsJson = jsonDavor;

                if (cachUnterschiedlich)
                {
                    OnPropertyChanged(nameof(Permissions));
                    OnPropertyChanged(nameof(PermissionsJson));
                }
            }
        }

        /// <summary>
        /// Prüft, ob der angefragte Berechtigungsschlüssel wahr gesetzt ist.
        /// Unbekannte Schlüssel oder leere Namen gelten als nicht gewährt.
        /// </summary>
        public bool Has(string permission)
        {
            // The lookup is ordinal, so "Read" and "read" are different keys. A key stored as
            // false counts the same as a missing key.
            return !string.IsNullOrWhiteSpace(permission)
                && Permissions.TryGetValue(permission, out bool ja)
                && ja;
        }

        /// <summary>
        /// Setzt einen einzelnen Berechtigungsschlüssel; leere Schlüsselnamen werden ignoriert.
        /// </summary>
        public void SetPermission(string permission, bool allowed)
        {
            if (string.IsNullOrWhiteSpace(permission))
            {
                return;
            }

            // Always goes through the Permissions setter with a new dictionary. Changing the
            // dictionary returned by Permissions in place would leave PermissionsJson and the
            // notifications out of date.
            var kopie = new Dictionary<string, bool>(Permissions, StringComparer.Ordinal)
            {
                [permission] = allowed,
            };
            Permissions = kopie;
        }

        /// <summary>
        /// Entfernt einen Berechtigungsschlüssel ganz aus der serialisierten Liste.
        /// </summary>
        public void RemovePermission(string permission)
        {
            if (string.IsNullOrWhiteSpace(permission))
            {
                return;
            }

            var kopie = new Dictionary<string, bool>(Permissions, StringComparer.Ordinal);
            // The setter runs only if the key existed, so removing an absent key raises no event.
            if (kopie.Remove(permission))
            {
                Permissions = kopie;
            }
        }

        private static Dictionary<string, bool> DeserializePermissions(string json)
        {
            try
            {
                // "{}" and the JSON literal null both give an empty set.
                var parsed = JsonConvert.DeserializeObject<Dictionary<string, bool>>(json);
                return parsed != null
                    ? new Dictionary<string, bool>(parsed, StringComparer.Ordinal)
                    : new Dictionary<string, bool>(StringComparer.Ordinal);
            }
            catch
            {
                // Malformed text, or values that cannot be read as bool, give an empty set. The
                // raw text is kept until the next write through Permissions, which overwrites it.
                return new Dictionary<string, bool>(StringComparer.Ordinal);
            }
        }

        private static string SerializePermissions(Dictionary<string, bool> dict)
        {
            dict ??= new Dictionary<string, bool>(StringComparer.Ordinal);
            return JsonConvert.SerializeObject(dict);
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // No event is raised when the value is unchanged, for example when a loaded row
            // assigns the same id again.
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
