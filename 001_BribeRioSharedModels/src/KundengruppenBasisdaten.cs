namespace BribeRio.SharedModels;

/// <summary>Existenz ≠ Zuordnung ≠ Berechtigung.</summary>
public sealed record KundengruppeZuordnung(int KundeId, string Gruppe);

/// <summary>
/// Zeile der Gruppenliste. Desktop und iOS aktualisieren ihre geladenen Objekte
/// fachlich gleich, damit iPad und spätere PRO-/iPad-Version sauber zusammenspielen;
/// die globale Umbenennung/Löschung semantisch identischer Rechtsobjekte bleibt hier bewusst nicht drin.
/// </summary>
public sealed record KundengruppeEintrag(string Name, int Kunden, bool ImKatalog);
