namespace BribeRio.SharedModels.Lager.Inventur;

/// <summary>
/// Ein Befund am Inventurbestand, der den Übergang zur Prüfung sperrt.
/// 
/// <para>Der Befund nennt seine Art, das betroffene Produkt und einen
/// Text für den Benutzer.</para>
/// </summary>
public sealed record InventurBefund(InventurBefundArt Art, int ProduktId, string Text);
