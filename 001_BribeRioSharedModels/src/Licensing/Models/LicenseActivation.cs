/*
 * Holds one activation record linking a LicenseId, FirmaId, UserId and DeviceRegistrationId, with
 * activation and deactivation times, an active flag, a type label and an optional admin id. Each
 * property raises PropertyChanged via OnPropertyChanged only when the assigned value differs from
 * the stored one. A new instance is active, stamped with the construction time in UTC, and has no
 * deactivation time.
 */
using System;
using System.ComponentModel;

namespace BribeRio.SharedModels.Licensing.Models
{
    public class LicenseActivation : INotifyPropertyChanged
    {
        private long id;
        public long Id
        {
            get { return id; }
            set { if (id != value) { id = value; OnPropertyChanged(nameof(Id)); } }
        }

        private int licenseId;
        public int LicenseId
        {
            get { return licenseId; }
            set { if (licenseId != value) { licenseId = value; OnPropertyChanged(nameof(LicenseId)); } }
        }

        private int firmaId;
        public int FirmaId
        {
            get { return firmaId; }
            set { if (firmaId != value) { firmaId = value; OnPropertyChanged(nameof(FirmaId)); } }
        }

        private Guid userId;
        public Guid UserId
        {
            get { return userId; }
            set { if (userId != value) { userId = value; OnPropertyChanged(nameof(UserId)); } }
        }

        private Guid deviceRegistrationId;
        public Guid DeviceRegistrationId
        {
            get { return deviceRegistrationId; }
            set { if (deviceRegistrationId != value) { deviceRegistrationId = value; OnPropertyChanged(nameof(DeviceRegistrationId)); } }
        }

        private DateTime activatedAt = DateTime.UtcNow;
        public DateTime ActivatedAt
        {
            get { return activatedAt; }
            set { if (activatedAt != value) { activatedAt = value; OnPropertyChanged(nameof(ActivatedAt)); } }
        }

        private DateTime? deactivatedAt;
        public DateTime? DeactivatedAt
        {
            get { return deactivatedAt; }
            // Null until set; moving between null and a value raises the event like any other
            // change.
            set { if (deactivatedAt != value) { deactivatedAt = value; OnPropertyChanged(nameof(DeactivatedAt)); } }
        }

        private bool isActive = true;
        public bool IsActive
        {
            get { return isActive; }
            set { if (isActive != value) { isActive = value; OnPropertyChanged(nameof(IsActive)); } }
        }

        /// <summary>
        /// Defaults to "Initial"; because it is nullable, assigning null is stored and reported as
        /// a change.
        /// </summary>
        private string? activationType = "Initial";
        public string? ActivationType
        {
            get { return activationType; }
            set { if (activationType != value) { activationType = value; OnPropertyChanged(nameof(ActivationType)); } }
        }

        private string? activatedByAdminUserId;
        public string? ActivatedByAdminUserId
        {
            get { return activatedByAdminUserId; }
            set { if (activatedByAdminUserId != value) { activatedByAdminUserId = value; OnPropertyChanged(nameof(ActivatedByAdminUserId)); } }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            // Raised synchronously after the field is updated; with no subscribers nothing is
            // invoked.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
