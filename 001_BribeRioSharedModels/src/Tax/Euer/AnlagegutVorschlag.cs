/*
 * Result of proposing an asset from a document: a proposable flag, a reason key, the draft and the
 * lists of missing and derived detail keys.
 */
using System;
using System.Collections.Generic;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Tax.Euer;

public sealed class AnlagegutVorschlag
{
	public bool IstVorschlagbar { get; init; }

	public string Grund { get; init; } = string.Empty;

	public Anlagegut Entwurf { get; init; }

	public IReadOnlyList<string> FehlendeAngaben { get; init; } = Array.Empty<string>();

	public IReadOnlyList<string> AbgeleiteteAngaben { get; init; } = Array.Empty<string>();
}
