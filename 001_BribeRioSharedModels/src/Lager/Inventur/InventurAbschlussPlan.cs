namespace BribeRio.SharedModels.Lager.Inventur
{
    /// <summary>
    /// Der Plan für den Abschluss einer Lagerplatz-Inventur: ob abgeschlossen werden darf (sonst die Hindernisse),
    /// die zu buchenden Korrekturen, die schon korrigierten Positionen und die Zählzusammenfassung.
    /// </summary>
    public sealed record InventurAbschlussPlan(
        bool Abschliessbar,
        List<string> Fehler,
        List<InventurKorrektur> Korrekturen,
        List<int> AusgeschlosseneKorrekturPositionen,
        InventurZusammenfassung Zusammenfassung)
    {
        public bool IstAbschlussfaehig => Abschliessbar;

        public IReadOnlyList<string> Hindernisse => Fehler;

        public bool NichtsZuBuchen => Korrekturen.Count == 0;
    }
}
