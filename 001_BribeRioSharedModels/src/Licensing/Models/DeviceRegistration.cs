/*
 * Holds one device registration record tied to a UserId, LicenseId and FirmaId, with a fingerprint
 * hash, display and version strings, active or revoked state and timestamps. Every property is
 * backed by a private field and raises PropertyChanged through OnPropertyChanged only when an
 * assignment changes the stored value, so listeners see one event per real edit. A new instance
 * starts active, with ActivatedAt and LastSeenAt set to the UTC time of construction, numeric ids
 * at zero, Guid ids empty, and RevokedAt, LastValidatedAt, RevokedReason and Notes null.
 */
using System;
using System.ComponentModel;

namespace BribeRio.SharedModels.Licensing.Models
{
    public class DeviceRegistration : INotifyPropertyChanged
    {
        private long id;
        public long Id
        {
            get { return id; }
            // The field is written before the event fires, so handlers read the new value through
            // the getter; assigning the current value again, for example Id = 5 when it is already
            // 5, raises nothing.
            set { if (id != value) { id = value; OnPropertyChanged(nameof(Id)); } }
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

        private int licenseId;
        public int LicenseId
        {
            get { return licenseId; }
            set { if (licenseId != value) { licenseId = value; OnPropertyChanged(nameof(LicenseId)); } }
        }

        private Guid deviceRegistrationId;
        public Guid DeviceRegistrationId
        {
            get { return deviceRegistrationId; }
            set { if (deviceRegistrationId != value) { deviceRegistrationId = value; OnPropertyChanged(nameof(DeviceRegistrationId)); } }
        }

        private string deviceFingerprintHash = string.Empty;
        public string DeviceFingerprintHash
        {
            get { return deviceFingerprintHash; }
            // Strings compare by content with !=, so assigning an equal string built elsewhere
            // raises no event.
            set { if (deviceFingerprintHash != value) { deviceFingerprintHash = value; OnPropertyChanged(nameof(DeviceFingerprintHash)); } }
        }

        private string machineDisplayName = string.Empty;
        public string MachineDisplayName
        {
            get { return machineDisplayName; }
            set { if (machineDisplayName != value) { machineDisplayName = value; OnPropertyChanged(nameof(MachineDisplayName)); } }
        }

        private string osVersion = string.Empty;
        public string OsVersion
        {
            get { return osVersion; }
            set { if (osVersion != value) { osVersion = value; OnPropertyChanged(nameof(OsVersion)); } }
        }

        private string appVersion = string.Empty;
        public string AppVersion
        {
            get { return appVersion; }
            set { if (appVersion != value) { appVersion = value; OnPropertyChanged(nameof(AppVersion)); } }
        }

        /// <summary>
        /// Starts true, so a freshly built record counts as active until IsActive is set false.
        /// </summary>
        private bool isActive = true;
        public bool IsActive
        {
            get { return isActive; }
            set { if (isActive != value) { isActive = value; OnPropertyChanged(nameof(IsActive)); } }
        }

        /// <summary>
        /// Stamped when the object is constructed, so an instance filled by a loader keeps this
        /// time unless ActivatedAt is assigned. DateTime != compares ticks only, so assigning the
        /// same instant with a different Kind counts as no change and the stored Kind stays.
        /// </summary>
        private DateTime activatedAt = DateTime.UtcNow;
        public DateTime ActivatedAt
        {
            get { return activatedAt; }
            set { if (activatedAt != value) { activatedAt = value; OnPropertyChanged(nameof(ActivatedAt)); } }
        }

        private DateTime? revokedAt;
        public DateTime? RevokedAt
        {
            get { return revokedAt; }
            // Lifted nullable comparison: going from null to a value, or back to null, counts as a
            // change and raises the event.
            set { if (revokedAt != value) { revokedAt = value; OnPropertyChanged(nameof(RevokedAt)); } }
        }

        private DateTime lastSeenAt = DateTime.UtcNow;
        public DateTime LastSeenAt
        {
            get { return lastSeenAt; }
            set { if (lastSeenAt != value) { lastSeenAt = value; OnPropertyChanged(nameof(LastSeenAt)); } }
        }

        private DateTime? lastValidatedAt;
        public DateTime? LastValidatedAt
        {
            get { return lastValidatedAt; }
            set { if (lastValidatedAt != value) { lastValidatedAt = value; OnPropertyChanged(nameof(LastValidatedAt)); } }
        }

        private string? revokedReason;
        public string? RevokedReason
        {
            get { return revokedReason; }
            set { if (revokedReason != value) { revokedReason = value; OnPropertyChanged(nameof(RevokedReason)); } }
        }

        private string? notes;
        public string? Notes
        {
            get { return notes; }
            set { if (notes != value) { notes = value; OnPropertyChanged(nameof(Notes)); } }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            // The null-conditional call reads the handler once and skips raising when nothing is
            // subscribed; handlers run synchronously on the setter's thread, and if one throws,
            // the field already holds the new value.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
