/*
 * Short product-list entries plus a flag for allowed changes; Listen starts empty, not null.
 */
using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Steuerung;

public sealed record ProduktlistenUebersicht
{
    public bool DarfAendern { get; init; }

    public IReadOnlyList<ProduktlisteKurz> Listen { get; init; } = Array.Empty<ProduktlisteKurz>();
}
