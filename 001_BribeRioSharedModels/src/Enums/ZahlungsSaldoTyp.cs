namespace BribeRio.SharedModels.Enums;

/// <summary>Kumulierter Saldo-Status eines Belegs (Soll vs. gebuchte Zahlungen).</summary>
public enum ZahlungsSaldoTyp
{
    /// <summary>Forderung noch nicht vollständig bezahlt.</summary>
    Offen = 0,

    /// <summary>Soll = gebuchte Zahlungen.</summary>
    Ausgeglichen = 1,

    /// <summary>Mehr gezahlt als die Summe der Forderungen.</summary>
    Ueberzahlung = 2,

    /// <summary>Zahlung/Position storniert — kein Saldo-Soll.</summary>
    Storniert = 3,

    /// <summary>Informational (z. B. Anzahlungs-Info) — keine Forderung.</summary>
    KeineForderung = 4,
}
