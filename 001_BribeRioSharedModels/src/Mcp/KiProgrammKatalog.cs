/*
 * Describes eight known AI programs as fixed entries, each with an id, a display name, a config
 * file format, substrings that identify its client name, and two functions that take a
 * `KiUmgebung`: one lists its config file paths, the other decides whether the program is
 * installed. Both functions touch the file system only when called. `Finde` looks up an entry by
 * id. `ZuClient` maps a client name to a program by trying entries in a separate fixed order.
 * Small private helpers share folder logic so that an entry's paths and its detection agree.
 */
namespace BribeRio.SharedModels.Mcp;

/// <summary>
/// Die bekannten KI-Programme.
/// </summary>
public static class KiProgrammKatalog
{
    public const string CodexId = "codex";
    public const string ClaudeCodeId = "claude-code";
    public const string ClaudeDesktopId = "claude-desktop";
    public const string CursorId = "cursor";
    public const string GeminiCliId = "gemini-cli";
    public const string LmStudioId = "lmstudio";
    public const string VsCodeId = "vscode";
    public const string WindsurfId = "windsurf";

    /// <summary>
    /// Built once when the type is initialized; the order of this list is the order of `Status`
    /// results, not the order used to recognise clients.
    /// </summary>
    public static IReadOnlyList<KiProgramm> Alle { get; } = new[]
    {
        Codex(),
        ClaudeCode(),
        ClaudeDesktop(),
        Cursor(),
        GeminiCli(),
        LmStudio(),
        VsCode(),
        Windsurf()
    };

    /// <summary>
    /// Die Reihenfolge, in der ein Client einem Programm zugeordnet wird.
    /// </summary>
    private static readonly string[] Erkennungsreihenfolge =
    {
        ClaudeDesktopId, ClaudeCodeId, CodexId, CursorId, WindsurfId, GeminiCliId, LmStudioId, VsCodeId
    };

    /// <summary>
    /// Exact, case-sensitive match on `Id`; returns null when no entry has the id.
    /// </summary>
    public static KiProgramm? Finde(string id)
    {
        return Alle.FirstOrDefault(p => p.Id == id);
    }

    /// <summary>
    /// Welches Programm zu einem im Protokoll genannten Client gehört. Es genügt, dass der Name
    /// eines der Muster enthält.
    /// </summary>
    public static KiProgramm? ZuClient(string? clientName)
    {
        // Null, empty or whitespace-only names map to no program.
        if (string.IsNullOrWhiteSpace(clientName))
        {
            return null;
        }

        var name = clientName.Trim();
        // Entries are tried in `Erkennungsreihenfolge`, and the first whose pattern occurs
        // anywhere in the trimmed name, ignoring case, wins. Example: "Codex via vscode" matches
        // Codex before VS Code is tried, and "claude-code" fails both Claude Desktop patterns
        // before matching Claude Code. The null check covers ids that `Finde` cannot resolve.
        return Erkennungsreihenfolge
            .Select(Finde)
            .FirstOrDefault(p => p != null && p.ClientMuster.Any(m =>
                name.Contains(m, StringComparison.OrdinalIgnoreCase)));
    }

    private static string CodexOrdner(KiUmgebung u)
    {
        // A set `CodexHome` replaces the default ".codex" folder under the user folder; both the
        // Codex path and its detection use this result.
        return u.CodexHome ?? Path.Combine(u.Benutzerordner, ".codex");
    }

    private static string ClaudeCodeDatei(KiUmgebung u)
    {
        // `ClaudeConfigDir` only replaces the parent folder; the file name stays ".claude.json".
        return Path.Combine(u.ClaudeConfigDir ?? u.Benutzerordner, ".claude.json");
    }

    private static IReadOnlyList<string> VsCodePfade(KiUmgebung u)
    {
        // Checks both the regular and the Insiders folder under AppData and keeps only those whose
        // "User" folder exists, so the list holds zero, one or two mcp.json paths. The mcp.json
        // file itself need not exist yet.
        return new[] { "Code", "Code - Insiders" }
            .Select(f => Path.Combine(u.AppData, f, "User"))
            .Where(Directory.Exists)
            .Select(ordner => Path.Combine(ordner, "mcp.json"))
            .ToList();
    }

    /// <summary>
    /// Ob ein Paket im Ordner <c>Packages</c> des Benutzers liegt.
    /// </summary>
    private static bool StorePaket(KiUmgebung u, string muster)
    {
        // Any exception while probing counts as "not installed", so the detection functions that
        // call this need no guard of their own.
        try
        {
            var packages = Path.Combine(u.LocalAppData, "Packages");
            // `muster` is a directory-name wildcard such as "OpenAI.Codex_*", matched only
            // directly under "Packages".
            return Directory.Exists(packages)
                && Directory.EnumerateDirectories(packages, muster).Any();
        }
        catch
        {
            return false;
        }
    }

    // -------------------------------------------------------------------------
    // Die einzelnen Programme
    // -------------------------------------------------------------------------

    private static KiProgramm Codex()
    {
        // Codex counts as present if its config folder exists or either Store package is
        // installed. The path is config.toml in that folder even when only a package was found.
        return new KiProgramm
        {
            Id = CodexId,
            Name = "ChatGPT / Codex",
            Form = KiKonfigForm.Toml,
            ClientMuster = new[] { "codex" },
            Pfade = u => new[] { Path.Combine(CodexOrdner(u), "config.toml") },
            Gefunden = u => Directory.Exists(CodexOrdner(u))
                || StorePaket(u, "OpenAI.ChatGPT-Desktop_*")
                || StorePaket(u, "OpenAI.Codex_*")
        };
    }

    private static KiProgramm ClaudeCode()
    {
        // Claude Code is found only when its .claude.json already exists, so it is never created
        // from nothing. `MitTyp` is passed on to the JSON writer.
        return new KiProgramm
        {
            Id = ClaudeCodeId,
            Name = "Claude Code",
            Form = KiKonfigForm.JsonMcpServers,
            MitTyp = true,
            FuerEntwickler = true,
            ClientMuster = new[] { "claude-code" },
            Pfade = u => new[] { ClaudeCodeDatei(u) },
            Gefunden = u => File.Exists(ClaudeCodeDatei(u))
        };
    }

    private static KiProgramm ClaudeDesktop()
    {
        // Paths come from `ClaudeDesktopKonfiguration`. The program counts as found only if Claude
        // is detected and at least one path is reported, so the path list is built once here and
        // again by `Pfade`.
        return new KiProgramm
        {
            Id = ClaudeDesktopId,
            Name = "Claude Desktop",
            Form = KiKonfigForm.JsonMcpServers,
            ClientMuster = new[] { "claude-ai", "claude desktop" },
            Pfade = u => ClaudeDesktopKonfiguration.Pfade(u.AppData, u.LocalAppData),
            Gefunden = u => ClaudeDesktopKonfiguration.ClaudeGefunden(u.AppData, u.LocalAppData)
                && ClaudeDesktopKonfiguration.Pfade(u.AppData, u.LocalAppData).Count > 0
        };
    }

    private static KiProgramm Cursor()
    {
        // Detection needs only the ".cursor" folder; the mcp.json inside may still be missing.
        return new KiProgramm
        {
            Id = CursorId,
            Name = "Cursor",
            Form = KiKonfigForm.JsonMcpServers,
            FuerEntwickler = true,
            ClientMuster = new[] { "cursor" },
            Pfade = u => new[] { Path.Combine(u.Benutzerordner, ".cursor", "mcp.json") },
            Gefunden = u => Directory.Exists(Path.Combine(u.Benutzerordner, ".cursor"))
        };
    }

    private static KiProgramm GeminiCli()
    {
        // Found either by its settings.json or by a "gemini.cmd" under AppData\npm. The path is
        // always settings.json, even when only the command file exists.
        return new KiProgramm
        {
            Id = GeminiCliId,
            Name = "Gemini CLI",
            Form = KiKonfigForm.JsonMcpServers,
            FuerEntwickler = true,
            ClientMuster = new[] { "gemini" },
            Pfade = u => new[] { Path.Combine(u.Benutzerordner, ".gemini", "settings.json") },
            Gefunden = u => File.Exists(Path.Combine(u.Benutzerordner, ".gemini", "settings.json"))
                || File.Exists(Path.Combine(u.AppData, "npm", "gemini.cmd"))
        };
    }

    private static KiProgramm LmStudio()
    {
        return new KiProgramm
        {
            Id = LmStudioId,
            Name = "LM Studio",
            Form = KiKonfigForm.JsonMcpServers,
            ClientMuster = new[] { "lm studio", "lmstudio", "lm-studio" },
            Pfade = u => new[] { Path.Combine(u.Benutzerordner, ".lmstudio", "mcp.json") },
            Gefunden = u => Directory.Exists(Path.Combine(u.Benutzerordner, ".lmstudio"))
        };
    }

    private static KiProgramm VsCode()
    {
        // The only entry with form `JsonServers`, which `WurzelJson` maps to the root key
        // "servers" instead of "mcpServers".
        return new KiProgramm
        {
            Id = VsCodeId,
            Name = "VS Code (Copilot)",
            Form = KiKonfigForm.JsonServers,
            MitTyp = true,
            FuerEntwickler = true,
            ClientMuster = new[] { "visual studio code", "vscode" },
            Pfade = VsCodePfade,
            Gefunden = u => VsCodePfade(u).Count > 0
        };
    }

    private static KiProgramm Windsurf()
    {
        // Both "windsurf" and "codeium" in a client name select this entry.
        return new KiProgramm
        {
            Id = WindsurfId,
            Name = "Windsurf",
            Form = KiKonfigForm.JsonMcpServers,
            FuerEntwickler = true,
            ClientMuster = new[] { "windsurf", "codeium" },
            Pfade = u => new[] { Path.Combine(u.Benutzerordner, ".codeium", "windsurf", "mcp_config.json") },
            Gefunden = u => Directory.Exists(Path.Combine(u.Benutzerordner, ".codeium", "windsurf"))
        };
    }
}
