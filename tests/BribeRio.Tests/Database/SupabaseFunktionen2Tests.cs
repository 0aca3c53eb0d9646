using BribeRio.Database;
using BribeRio.Database.Lager;
using BribeRio.SharedModels;
using Supabase.Postgrest.Exceptions;
using Xunit;
using static BribeRio.Tests.Database.SupabaseDatenbank;

namespace BribeRio.Tests.Database;

/// <summary>
/// Lager, Inventur, Reservierungen, Regalfotos und Einkauf: die Datenbankfunktionen von schema.sql (Functions 2/5),
/// aufgerufen über die Repositories von DatabaseSupabase.
/// </summary>
[Collection(SupabaseSammlung.Name)]
public class SupabaseFunktionen2Tests
{
    private static Guid Benutzer(DatabaseSupabase db) => Guid.Parse(db.Session!.User!.Id!);

    [Fact]
    public async Task Lagerbuchung_ein_aus_um_und_Korrektur_schreibt_Bestand_und_Bewegungen()
    {
        var db = await AnmeldenAsync();
        var lager = (LagerRepository)db.Lager;

        Assert.Equal(10, await lager.EinbuchenAsync(0, 7, 1, 10, "Lieferung", Guid.Empty));
        Assert.Equal(7, await lager.AusbuchenAsync(0, 7, 1, 3, "Verkauf", Guid.Empty));
        await lager.UmbuchenAsync(0, 7, 1, 2, 4, "U-1", "", Guid.Empty);
        var korrektur = new Lagerbewegung
        {
            ProduktId = 7, BewegungTyp = (int)LagerbewegungTyp.Korrektur, LagerOrtVonId = 2, LagerOrtNachId = 2,
            MengeDelta = -1, BestandVorher = 4, BestandNachher = 3, Datum = DateTime.UtcNow,
        };
        Assert.Equal(3, await lager.BucheLagerbewegungAtomarAsync(korrektur));

        var bestaende = await lager.GetLagerbestaendeAsync(db.FirmenModel!.Id, 7);
        Assert.Equal(3, bestaende.Single(b => b.LagerOrtId == 1).BestandMenge);
        Assert.Equal(3, bestaende.Single(b => b.LagerOrtId == 2).BestandMenge);
        Assert.Equal(new[] { 10, -3, 4, -1 }, (await lager.GetLagerbewegungenByProduktIdAsync(db.FirmenModel.Id, 7))
            .OrderBy(b => b.Id).Select(b => b.MengeDelta));

        // Zu wenig Bestand und eine veraltete Korrektur werden abgewiesen, ohne etwas zu buchen.
        await Assert.ThrowsAsync<PostgrestException>(() => lager.AusbuchenAsync(0, 7, 1, 4, "", Guid.Empty));
        await Assert.ThrowsAsync<PostgrestException>(() => lager.BucheLagerbewegungAtomarAsync(korrektur));
        Assert.Equal(4, (await lager.GetLagerbewegungenByProduktIdAsync(db.FirmenModel.Id, 7)).Count);

        // Bestandsfelder: nur die geänderten Felder werden gesetzt, der Bestand kommt zurück.
        var zeile = bestaende.Single(b => b.LagerOrtId == 1);
        var geaendert = new Lagerbestand { Id = zeile.Id, ProduktId = 7, LagerOrtId = 1, Mindestbestand = 5, Maximalbestand = zeile.Maximalbestand, ReserviertMenge = zeile.ReserviertMenge, BestelltMenge = zeile.BestelltMenge };
        var ergebnis = await lager.PflegeBestandsfelderAtomarAsync(LagerBestandPflegeauftrag.Aus(geaendert, zeile));
        Assert.Equal(3, ergebnis.Code);
        Assert.Equal(5, ergebnis.Zeile.Mindestbestand);
        Assert.Equal(3, ergebnis.Zeile.BestandMenge);
    }
}
