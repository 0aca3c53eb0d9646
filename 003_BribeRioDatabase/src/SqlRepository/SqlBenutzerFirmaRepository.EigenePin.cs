using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Die PIN des eigenen Kontos lesen, prüfen und setzen — gespeichert in <c>Firmen_Benutzer.pin</c>
    /// und damit für alle Firmen-Zeilen des Kontos gültig. Admins und Besitzer können die PIN
    /// eines anderen Kontos derselben Firma entfernen.
    /// </summary>
    public partial class SqlBenutzerFirmaRepository
    {
        /// <summary>
        /// Die eigene gesetzte PIN — bevorzugt aus der Zeile der aktuellen Firma; leer, wenn keine gesetzt ist.
        /// </summary>
        private async Task<string> EigenePinAsync()
        {
            // A pin of only blanks counts as none. The current firma's row is preferred, then the
            // lowest id from any firma.
            var ctx = GetCtx();
            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT TOP 1 pin
FROM dbo.Firmen_Benutzer
WHERE user_id = @me AND pin IS NOT NULL AND LTRIM(RTRIM(pin)) <> N''
ORDER BY CASE WHEN firma_id = @fid THEN 0 ELSE 1 END, [id];";
            cmd.Parameters.AddWithValue("@me", ctx.UserId);
            cmd.Parameters.AddWithValue("@fid", ctx.firma_id);

            // No row or NULL gives an empty string, never null.
            return await cmd.ExecuteScalarAsync() as string ?? string.Empty;
        }

        /// <summary>
        /// Schreibt die PIN in alle Firmen-Zeilen des Kontos. Eine leere PIN wird als NULL gespeichert.
        /// </summary>
        public async Task UpdatePinAsync(Guid userId, string? pin)
        {
            // Writes across all firmas of the account, with no firma filter. A blank pin becomes
            // NULL, and " 1234 " is stored as "1234".
            if (userId == Guid.Empty) throw new ArgumentException("userId leer", nameof(userId));

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
UPDATE dbo.Firmen_Benutzer
SET pin = @pin
WHERE user_id = @uid;";
            cmd.Parameters.AddWithValue("@pin", string.IsNullOrWhiteSpace(pin) ? (object)DBNull.Value : pin!.Trim());
            cmd.Parameters.AddWithValue("@uid", userId);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Entfernt die PIN eines anderen Kontos derselben Firma. Nur Admin oder Besitzer dürfen das;
        /// einem Besitzer kann nur ein Besitzer die PIN nehmen.
        /// </summary>
        public async Task<PinEntfernenErgebnis> EntfernePinAlsAdminAsync(int firmenBenutzerId)
        {
            // Order: caller's role, target row in the same firma, target not self, owner
            // protection, then clearing.
            if (firmenBenutzerId <= 0) throw new ArgumentException("firmenBenutzerId fehlt", nameof(firmenBenutzerId));

            var ctx = GetCtx();
            await using var con = _connectionFactory();
            await con.OpenAsync();

            // 1) Rolle des Aufrufenden in DIESER Firma
            await using (var cmd = con.CreateCommand())
            {
                // The caller's role counts even if that row is inactive; there is no aktiv filter
                // here.
                cmd.CommandText = "SELECT TOP 1 rolle FROM dbo.Firmen_Benutzer WHERE user_id = @me AND firma_id = @fid;";
                cmd.Parameters.AddWithValue("@me", ctx.UserId);
                cmd.Parameters.AddWithValue("@fid", ctx.firma_id);
                var eigeneRolle = await cmd.ExecuteScalarAsync() as string;

                if (!IstAdminOderBesitzer(eigeneRolle))
                    return PinEntfernenErgebnis.KeineBerechtigung;

                // Zielzeile muss zur gleichen Firma gehoeren
                await using var cmd2 = con.CreateCommand();
                cmd2.CommandText = "SELECT user_id, rolle FROM dbo.Firmen_Benutzer WHERE [id] = @id AND firma_id = @fid;";
                cmd2.Parameters.AddWithValue("@id", firmenBenutzerId);
                cmd2.Parameters.AddWithValue("@fid", ctx.firma_id);

                Guid zielUser;
                string? zielRolle;
                await using (var rdr = await cmd2.ExecuteReaderAsync())
                {
                    if (!await rdr.ReadAsync())
                        return PinEntfernenErgebnis.KeinBenutzer;
                    // A NULL user_id reads as Guid.Empty. Such an invitation row is reported as
                    // KeinBenutzer, just like the caller's own row.
                    zielUser = rdr["user_id"] is Guid g ? g : Guid.Empty;
                    zielRolle = (rdr["rolle"] as string);
                }

                if (zielUser == Guid.Empty || zielUser == ctx.UserId)
                    return PinEntfernenErgebnis.KeinBenutzer;

                // Inhaber schuetzen: nur ein anderer Inhaber darf einem Inhaber die PIN nehmen
                if (IstBesitzer(zielRolle) && !IstBesitzer(eigeneRolle))
                    return PinEntfernenErgebnis.InhaberGeschuetzt;

                // 2) PIN aus allen Firmen-Zeilen des Zielkontos entfernen.
                await using (var cmd3 = con.CreateCommand())
                {
                    // Because the pin belongs to the account, it is cleared in the target's rows
                    // of every firma.
                    cmd3.CommandText = "UPDATE dbo.Firmen_Benutzer SET pin = NULL WHERE user_id = @uid;";
                    cmd3.Parameters.AddWithValue("@uid", zielUser);
                    await cmd3.ExecuteNonQueryAsync();
                }

                return PinEntfernenErgebnis.Erfolg;
            }
        }

        /// <inheritdoc />
        public async Task<bool> HatEigenePinAsync()
        {
            var pin = await EigenePinAsync();
            return BribeRio.SharedModels.PinFormat.IsEnabled(pin);
        }

        /// <inheritdoc />
        public async Task<PinPruefung> PruefeEigenePinAsync(string pin)
        {
            var gespeichert = await EigenePinAsync();
            if (!BribeRio.SharedModels.PinFormat.IsEnabled(gespeichert))
                return PinPruefung.KeinePin;

            return BribeRio.SharedModels.PinFormat.Matches(pin, gespeichert)
                ? PinPruefung.Richtig
                : PinPruefung.Falsch;
        }

        /// <inheritdoc />
        public async Task<PinPruefung> SetzeEigenePinAsync(string bisherige, string? neue)
        {
            // A blank new value means "remove the pin". Otherwise it must pass PinFormat.IsValid.
            var neuePin = string.IsNullOrWhiteSpace(neue) ? null : neue!.Trim();
            if (neuePin is not null && !BribeRio.SharedModels.PinFormat.IsValid(neuePin))
                throw new ArgumentException("Die PIN muss aus 4 bis 8 Ziffern bestehen.", nameof(neue));

            var gespeichert = await EigenePinAsync();

            // An existing pin must be confirmed before it can be changed or removed. The first pin
            // ever needs no previous one.
            if (BribeRio.SharedModels.PinFormat.IsEnabled(gespeichert))
            {
                // Wechsel (neu) oder Entfernen (leer): stimmt die aktuelle?
                if (!BribeRio.SharedModels.PinFormat.Matches(bisherige ?? string.Empty, gespeichert))
                    return PinPruefung.Falsch;
            }
            else if (neuePin is null)
            {
                // Es gibt noch gar keine PIN, und es soll auch keine kommen.
                return PinPruefung.KeinePin;
            }

            // The empty string turns into NULL in UpdatePinAsync.
            await UpdatePinAsync(GetCtx().UserId, neuePin ?? string.Empty);
            return PinPruefung.Richtig;
        }

        /// <summary>
        /// Compares without trimming, unlike IstBesitzerRolle: " Owner" is not treated as owner
        /// here.
        /// </summary>
        private static bool IstBesitzer(string? rolle) =>
            !string.IsNullOrWhiteSpace(rolle)
            && (string.Equals(rolle, "Hauptbesitzer", StringComparison.OrdinalIgnoreCase)
             || string.Equals(rolle, "Owner", StringComparison.OrdinalIgnoreCase));
    }
}
