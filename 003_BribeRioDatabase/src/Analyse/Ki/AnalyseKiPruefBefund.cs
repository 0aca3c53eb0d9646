/*
 * Positional record that carries three init-only strings: Bereich, Status and Text.
 */
namespace BribeRio.Database.Analyse.Ki;

public sealed record AnalyseKiPruefBefund(string Bereich, string Status, string Text);
