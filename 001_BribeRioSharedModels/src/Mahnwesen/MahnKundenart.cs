namespace BribeRio.SharedModels.Mahnwesen;

/// <summary>Kundenart für die Verzugszinsen und ihr Zuschlag auf den Basiszins (§ 288 BGB).</summary>
public static class MahnKundenart
{
    /// <summary>Mit Anrede "Firma", Firmenname oder USt-IdNr. ein Unternehmer, sonst ein Verbraucher; ohne Kunde unbekannt.</summary>
    public static Kundenart Bestimme(Kunde? kunde)
    {
        if (kunde is null) return Kundenart.Unbekannt;
        return string.Equals(kunde.Anrede?.Trim(), "Firma", StringComparison.OrdinalIgnoreCase) || !string.IsNullOrWhiteSpace(kunde.FirmaNameZusatz) || !string.IsNullOrWhiteSpace(kunde.UstIdNr)
            ? Kundenart.Unternehmer
            : Kundenart.Verbraucher;
    }

    /// <summary>Prozentpunkte über dem Basiszins: 9 bei Unternehmern, sonst 5.</summary>
    public static decimal Zuschlag(Kundenart art) => art == Kundenart.Unternehmer ? 9m : 5m;
}
