using System;
using System.Text.Json;

namespace BribeRio.SharedModels.Calculation
{
    /// <summary>
    /// Stellt sicher, dass der Berechnungs-Snapshot eines gespeicherten Belegs nicht veraendert wird,
    /// wie <see cref="BribeRio.SharedModels.Tax.DocumentTaxSnapshotImmutabilityGuard"/> fuer den Steuer-Snapshot.
    /// </summary>
    public static class CalculationSnapshotImmutabilityGuard
    {
        /// <summary>
        /// Wirft eine <see cref="InvalidOperationException"/>, wenn der neue Snapshot nicht dem
        /// gespeicherten entspricht. Verglichen wird der Inhalt beider Snapshots als JSON.
        /// </summary>
        public static void EnsureUnchanged(InvoiceCalculationSnapshot? original, InvoiceCalculationSnapshot? incoming)
        {
            if (original == null)
                return; // Erstanlage - nichts einzufrieren.

            if (incoming == null)
                throw new InvalidOperationException(
                    "Der Berechnungs-Snapshot eines bereits gespeicherten Belegs darf nicht entfernt werden.");

            if (!string.Equals(JsonSerializer.Serialize(original), JsonSerializer.Serialize(incoming), StringComparison.Ordinal))
                throw new InvalidOperationException(
                    "Der Berechnungs-Snapshot eines bereits gespeicherten Belegs kann nicht geaendert werden. " +
                    "Fuer eine Korrektur ist eine Storno- oder Rechnungskorrektur anzulegen.");
        }
    }
}
