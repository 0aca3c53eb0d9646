/*
 * Init-only record holding a nullable Id and a Nummer string.
 */
namespace BribeRio.SharedModels.Steuerung;

public sealed record EinkaufVorgangAuftrag
{
    public int? Id { get; init; }
    public string Nummer { get; init; }
}
