/*
 * One asset disposal: proceeds, remaining book value and the open-slice flag. HatWirkung is true
 * when either amount is non-zero.
 */
using System;

namespace BribeRio.SharedModels.Tax.Euer;

public sealed class Anlagenabgang
{
	public DateTime AbgangDatum { get; init; }

	public int Wirtschaftsjahr { get; init; }

	public decimal Erloes { get; init; }

	public decimal Restbuchwert { get; init; }

	public bool JahresscheibeOffen { get; init; }

	public int QuellBelegId { get; init; }

	public bool HatWirkung
	{
		get
		{
			if (Erloes == 0m)
			{
				return Restbuchwert != 0m;
			}
			return true;
		}
	}

	public string Bezeichnung { get; init; } = string.Empty;

	public int WirtschaftsjahrBeginnMonat { get; init; } = 1;
}
