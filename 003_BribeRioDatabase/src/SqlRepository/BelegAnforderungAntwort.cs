namespace BribeRio.Database.SqlRepository;

/// <summary>
/// Eine eingetroffene Mail, die eine Beleg-Anforderung beantworten kann.
/// </summary>
public sealed record BelegAnforderungAntwort(
	long EmailId,
	int? KontoId,
	string Absender,
	string Betreff,
	DateTime Datum,
	string? InReplyTo,
	string MessageId,
	bool HatAnhang);
