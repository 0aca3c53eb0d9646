/*
 * Holds UI-only settings for the approval workflow: three switches and a list of per-role amount
 * limits. The boolean setters notify only on a real change, while Grenzen notifies on every
 * assignment. Adding to the list, or changing a FreigabeGrenze, raises nothing.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BribeRio.SharedModels
{
    /// <summary>Reine UI-Sicht auf den Freigabe-Workflow.</summary>
    public class FreigabeWorkflowConfig : INotifyPropertyChanged
    {
        private bool pruefungAktiv;
        public bool PruefungAktiv
        {
            get => pruefungAktiv;
            set { if (pruefungAktiv != value) { pruefungAktiv = value; OnPropertyChanged(); } }
        }

        private bool freigabeAktiv;
        public bool FreigabeAktiv
        {
            get => freigabeAktiv;
            set { if (freigabeAktiv != value) { freigabeAktiv = value; OnPropertyChanged(); } }
        }

        private bool vierAugenPflicht;
        public bool VierAugenPflicht
        {
            get => vierAugenPflicht;
            set { if (vierAugenPflicht != value) { vierAugenPflicht = value; OnPropertyChanged(); } }
        }

        private List<FreigabeGrenze> grenzen = new List<FreigabeGrenze>();
        public List<FreigabeGrenze> Grenzen
        {
            get => grenzen;
            // A null assignment becomes a new empty list, so readers never get null. The event
            // fires even when the same list is assigned again.
            set { grenzen = value ?? new List<FreigabeGrenze>(); OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the calling property's name, so each setter can call this
        /// without arguments.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// One limit that pairs a role id with a maximum gross amount. It is a plain data class with no
    /// change notification.
    /// </summary>
    public class FreigabeGrenze
    {
        public long RoleId { get; set; }
        public decimal MaxBetragBrutto { get; set; }
    }
}
