/*
 * Represents one input row of the form whose two amounts and change reason raise PropertyChanged
 * for data binding, while the other properties stay plain. Those three setters all go through Set,
 * which stores and notifies only when the new value differs, so assigning an equal value raises no
 * event.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BribeRio.SharedModels.Tax.UStVa
{
    /// <summary>
    /// Ein UStVa-Eingabefeld (Zeile im USt1A).
    /// </summary>
    public sealed class UStVaFormularZeile : INotifyPropertyChanged
    {
        public int Zeile { get; set; }
        public string Bezeichnung { get; set; } = string.Empty;
        public string? KennzahlBemessung { get; set; }
        public string? KennzahlSteuer { get; set; }

        private decimal? bemessungsgrundlage;
        public decimal? Bemessungsgrundlage
        {
            get => bemessungsgrundlage;
            set => Set(ref bemessungsgrundlage, value);
        }

        private decimal? steuer;
        public decimal? Steuer
        {
            get => steuer;
            set => Set(ref steuer, value);
        }

        public bool BemessungEditierbar { get; set; }
        public bool SteuerEditierbar { get; set; }

        private string aenderungsgrund = string.Empty;
        public string Aenderungsgrund
        {
            get => aenderungsgrund;
            // Null is stored as an empty string, so the getter never returns null.
            set => Set(ref aenderungsgrund, value ?? string.Empty);
        }

        public decimal? VorbelegungBemessung { get; set; }
        public decimal? VorbelegungSteuer { get; set; }

        private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            // For decimal? values 2.0 equals 2.00, so changing only the scale raises no event.
            if (Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
