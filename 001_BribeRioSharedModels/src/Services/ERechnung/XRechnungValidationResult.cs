/*
 * Turns the validator's XML report into a result object. The parser reads the root's valid
 * attribute and every message element in the report namespace, counts errors and warnings, builds
 * a German summary and returns the messages ordered errors first, then warnings. The result also
 * carries the paths of both report files and of the checked input.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace BribeRio.SharedModels.Services.ERechnung
{
    public sealed class XRechnungValidationResult
    {
        public bool IsValid { get; init; }
        public int Errors { get; init; }
        public int Warnings { get; init; }
        public string Summary { get; init; } = "";
        public IReadOnlyList<ValidationMessage> Messages { get; init; } = new List<ValidationMessage>();
        public string ReportHtmlPath { get; init; } = "";
        public string ReportXmlPath { get; init; } = "";
        public string RawXmlPath { get; init; } = "";
    }

    /// <summary>Parst den VARL-Prüfbericht (<c>&lt;rep:report&gt;</c>) des KoSIT-Validators.</summary>
    public static class VarlReportParser
    {
        private static readonly XNamespace Rep = "http://www.xoev.de/de/validator/varl/1";

        public static XRechnungValidationResult Parse(string reportXml, string reportXmlPath = "", string reportHtmlPath = "", string rawXmlPath = "")
        {
            var root = XDocument.Parse(reportXml).Root;
            // The nullable cast turns an absent attribute into null instead of throwing, and
            // anything other than true counts as invalid.
            var valid = (bool?)root?.Attribute("valid") == true;

            // Descendants finds messages at any depth; if the document has no root, the list is
            // simply empty.
            var messages = root?.Descendants(Rep + "message").Select(m => new ValidationMessage
            {
                Severity = ParseLevel((string?)m.Attribute("level")),
                RuleId = (string?)m.Attribute("code") ?? "",
                Text = NormalizeText(m.Value),
                Location = (string?)m.Attribute("xpathLocation") ?? "",
            }).ToList() ?? new List<ValidationMessage>();

            var errors = messages.Count(x => x.Severity == Severity.Error);
            var warnings = messages.Count(x => x.Severity == Severity.Warning);

            string summary;
            if (valid)
            {
                // For example, valid with 2 warnings gives "Gültig (2 Warnung(en))", and invalid
                // with 3 errors and no warnings gives "3 Fehler".
                summary = warnings == 0 ? "Gültig" : $"Gültig ({warnings} Warnung(en))";
            }
            else if (errors > 0)
            {
                summary = $"{errors} Fehler" + (warnings > 0 ? $", {warnings} Warnung(en)" : "");
            }
            else
            {
                summary = warnings > 0 ? $"Ungültig ({warnings} Warnung(en))" : "Ungültig";
            }

            // OrderByDescending on a bool puts true first, and because the sort is stable the
            // report order is kept within each severity.
            return new XRechnungValidationResult
            {
                IsValid = valid,
                Errors = errors,
                Warnings = warnings,
                Summary = summary,
                Messages = messages.OrderByDescending(x => x.Severity == Severity.Error).ThenByDescending(x => x.Severity == Severity.Warning).ToList(),
                ReportXmlPath = reportXmlPath,
                ReportHtmlPath = reportHtmlPath,
                RawXmlPath = rawXmlPath,
            };
        }

        private static string NormalizeText(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return "";
            }

            // Splitting on line breaks and tabs, then joining the trimmed pieces with single
            // spaces, turns indented multi-line text into one line, e.g. "a\n   b" becomes "a b".
            var lines = raw.Split('\n', '\r', '\t').Select(s => s.Trim()).Where(s => s.Length > 0);
            return string.Join(" ", lines);
        }

        /// <summary>
        /// Any level other than exactly lowercase "error" or "warning", including a missing one,
        /// becomes Information.
        /// </summary>
        private static Severity ParseLevel(string? level) => level switch
        {
            "error" => Severity.Error,
            "warning" => Severity.Warning,
            _ => Severity.Information,
        };
    }

    public sealed class ValidationMessage
    {
        public Severity Severity { get; init; }
        public string RuleId { get; init; } = "";
        public string Text { get; init; } = "";
        public string Location { get; init; } = "";
    }
}
