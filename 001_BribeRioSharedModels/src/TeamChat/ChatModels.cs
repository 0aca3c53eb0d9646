/*
 * Holds a built-in emoji catalogue and the Postgrest model for chat messages. The pipe-separated
 * table is parsed once, on first access, into ChatEmoji entries. Search, lookup and shortcode
 * replacement all compare text only after Normalisiere, so case, spaces, underscores and umlaut
 * spellings do not matter. ErsetzeKurzcode calls FindeKurzcode, which checks the text around the
 * caret, validates the code with IstCodeWort and resolves it with Zu. ChatNachricht maps the rows
 * of the chat_nachrichten table, and the small records bundle references, uploads and conversation
 * summaries.
 */
using System;
using System.Linq;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.TeamChat
{
    /// <summary>
    /// Emoji-Einträge für den Emoji-Picker mit Kurzcode und Suchbegriffen.
    /// Reine Daten, kein UI.
    /// </summary>
    public static class ChatEmojis
    {
        /// <summary>Höchstlänge eines Kurzcodes zwischen den Doppelpunkten.</summary>
        public const int CodeLaenge = 30;
        /// <summary>Alle bekannten Emojis in Tabellenreihenfolge.</summary>
        public static System.Collections.Generic.IReadOnlyList<ChatEmoji> Alle => AlleLazy.Value;

        /// <summary>
        /// The Lazy wrapper defers parsing until Alle is first read. Tabelle is declared further
        /// down, but the lambda only runs on first use, after all static fields are initialised.
        /// The parsed list is then reused for every search.
        /// </summary>
        private static readonly System.Lazy<System.Collections.Generic.IReadOnlyList<ChatEmoji>> AlleLazy =
            new(() => Tabelle.Select(Zeile).ToList());

        /// <summary>
        /// Splits a row at '|' into emoji, code and an optional comma list whose entries are
        /// trimmed and emptied entries dropped. Each row needs at least two parts, since teile[1]
        /// is read unconditionally. For example, "❤️|heart|herz,liebe,love" yields "❤️", "heart"
        /// and [herz, liebe, love], passed to the constructor in that order.
        /// </summary>
        private static ChatEmoji Zeile(string zeile)
        {
            var teile = zeile.Split('|');
            var woerter = teile.Length > 2
                ? teile[2].Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)
                : System.Array.Empty<string>();
            return new ChatEmoji(teile[0], teile[1], woerter);
        }

        /// <summary>Sucht passende Emojis nach Code und Suchbegriffen (normalisiert). Rangfolge:
        ///  exakter Code, exakter Begriff, Code-Anfang, Begriff-Anfang, ab 3 Zeichen auch Treffer
        ///  mitten im Code bzw. Begriff. Bei gleichem Rang gewinnt die Tabellenreihenfolge.</summary>
        public static System.Collections.Generic.IReadOnlyList<ChatEmoji> Suche(string wort, int hoechstens = 8)
        {
            // The query is normalised before the limit check, so "Grün" and "gruen" search alike.
            var q = Normalisiere(wort);
            // A zero or negative limit returns an empty list rather than reaching Take.
            if (hoechstens <= 0) return System.Array.Empty<ChatEmoji>();
            // An empty or blank query returns the first entries of the table, usable as a default
            // picker page.
            if (q.Length == 0) return Alle.Take(hoechstens).ToList();
            // Each entry keeps its table index so that ThenBy breaks rank ties by table order, and
            // unmatched entries (rank int.MaxValue) are dropped. For example, "herz" with limit 8
            // gives ❤️ and the six coloured hearts at rank 1, then heart_eyes at rank 3 via
            // "herzaugen", ahead of broken_heart.
            return Alle.Select((e, i) => (e, i, Rang: Rang(e, q)))
                .Where(x => x.Rang < int.MaxValue)
                .OrderBy(x => x.Rang).ThenBy(x => x.i)
                .Take(hoechstens)
                .Select(x => x.e)
                .ToList();
        }

        /// <summary>
        /// Returns the first rule that matches, so lower numbers are better matches. Both sides are
        /// normalised, so the code "sweat_smile" compares as "sweatsmile". A query of "sweat" ranks
        /// the emoji sweat at 0 and sweat_smile at 2 by code prefix.
        /// </summary>
        private static int Rang(ChatEmoji e, string q)
        {
            var code = Normalisiere(e.Code);
            if (code == q) return 0;
            var woerter = e.Woerter.Select(Normalisiere).ToList();
            if (woerter.Contains(q)) return 1;
            if (code.StartsWith(q, System.StringComparison.Ordinal)) return 2;
            if (woerter.Any(w => w.StartsWith(q, System.StringComparison.Ordinal))) return 3;
            // Substring hits need at least three query characters, otherwise one or two letters
            // would match most of the table.
            if (q.Length >= 3 && code.Contains(q, System.StringComparison.Ordinal)) return 4;
            if (q.Length >= 3 && woerter.Any(w => w.Contains(q, System.StringComparison.Ordinal))) return 5;
            return int.MaxValue;
        }

        /// <summary>Eintrag zum Code ("joy" → 😂), sonst zum ersten passenden Suchbegriff.</summary>
        public static ChatEmoji? Zu(string code)
        {
            // Blank input returns null without scanning the table.
            var q = Normalisiere(code);
            if (q.Length == 0) return null;
            // Every code is tried before any keyword, and within each pass the first table entry
            // wins. For example, "ok" matches no code, so it resolves through the keyword "ok" on
            // thumbsup (row 2) rather than ok_hand. Likewise "lachen" resolves to joy, not
            // laughing.
            return Alle.FirstOrDefault(e => Normalisiere(e.Code) == q)
                ?? Alle.FirstOrDefault(e => e.Woerter.Any(w => Normalisiere(w) == q));
        }

        /// <summary>Ersetzt ein vollständiges Kurzcode-Wort vor der Schreibmarke durch das Emoji —
        ///  Tippen von ":joy:" erscheint als 😂.</summary>
        public static (string Text, int Schreibmarke)? ErsetzeKurzcode(string text, int schreibmarke)
        {
            // Returns null whenever FindeKurzcode finds no complete, known shortcode, so callers
            // can leave the text untouched.
            var treffer = FindeKurzcode(text, schreibmarke);
            if (treffer is not (var start, var laenge, var emoji)) return null;
            // Removes the span from the opening ':' to the caret and inserts the emoji. The new
            // caret sits after it, counted in UTF-16 chars. For example, "hi :joy:" with caret 8
            // gives start 3 and length 5, then "hi 😂" with caret 3 + 2 = 5, because 😂 is a
            // surrogate pair.
            return (text.Remove(start, laenge).Insert(start, emoji.Zeichen),
                start + emoji.Zeichen.Length);
        }

        /// <summary>Das vollständige :code:-Wort, nach dem die Schreibmarke (direkt nach dem
        ///  schließenden ':') steht — (Start des öffnenden ':', Länge bis zur Schreibmarke,
        ///  Emoji). Der Code hat 1 bis CodeLaenge Wortzeichen, davor steht Textanfang oder Leerraum.</summary>
        public static (int Start, int Laenge, ChatEmoji Emoji)? FindeKurzcode(string? text, int schreibmarke)
        {
            // Three is the shortest possible shortcode, such as ":x:". The caret must lie within
            // the text and directly follow a ':'.
            if (string.IsNullOrEmpty(text) || schreibmarke < 3 || schreibmarke > text.Length
                || text[schreibmarke - 1] != ':')
                return null;
            var ende = schreibmarke - 1; // das schließende ':'
            // Searching backwards from the character before the closing colon finds the nearest
            // opening colon. ende - 1 is at least 1 because the caret is at least 3.
            var start = text.LastIndexOf(':', ende - 1);
            // The code between the colons must be 1 to CodeLaenge characters long. Two adjacent
            // colons ("::") are rejected here.
            if (start < 0 || ende - start - 1 < 1 || ende - start - 1 > CodeLaenge)
                return null;
            // The opening colon must start the text or follow whitespace. Times such as "10:30:"
            // are therefore not read as a shortcode, because '0' precedes the colon.
            if (start > 0 && !char.IsWhiteSpace(text[start - 1]))
                return null;
            var code = text.Substring(start + 1, ende - start - 1);
            // Rejects codes containing spaces or punctuation, e.g. ": joy:", where the space lands
            // inside the code.
            if (!IstCodeWort(code))
                return null;
            // Zu also accepts keywords, so ":daumen:" becomes 👍 as well as ":thumbsup:".
            var emoji = Zu(code);
            if (emoji is null)
                return null;
            // The length runs from the opening colon to the caret, so it includes both colons.
            return (start, schreibmarke - start, emoji);
        }

        /// <summary>Wortzeichen eines Emoji-Codes — Buchstaben/Ziffern (Umlaute auch), '+', '-', '_'
        ///  (":thumbs_up:", ":+1:").</summary>
        public static bool IstCodeWort(string? wort) =>
            !string.IsNullOrEmpty(wort) && wort.All(c =>
                char.IsLetterOrDigit(c) || c is '+' or '-' or '_');

        /// <summary>Kleinschreiben, Umlaute falten (ä→ae — "gruen" findet grün),
        ///  Leerzeichen und Unterstriche raus.</summary>
        public static string Normalisiere(string? wort)
        {
            // Null, empty and whitespace-only input all normalise to "", which callers treat as no
            // query.
            if (string.IsNullOrWhiteSpace(wort)) return "";
            // The four extra characters leave room for umlauts that expand to two letters.
            var sb = new System.Text.StringBuilder(wort.Length + 4);
            // Lowercasing happens before the switch, so 'Ä' and 'Ü' fold to "ae" and "ue" as well.
            // Trimming plus dropping inner spaces and underscores makes "Thumbs_Up" equal to the
            // code "thumbsup".
            foreach (var c in wort.Trim().ToLowerInvariant())
            {
                switch (c)
                {
                    // Dropping underscores lets stored codes like "heart_eyes" match a typed
                    // "hearteyes" or "heart eyes".
                    case ' ' or '_': break;
                    case 'ä': sb.Append("ae"); break;
                    case 'ö': sb.Append("oe"); break;
                    case 'ü': sb.Append("ue"); break;
                    case 'ß': sb.Append("ss"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        // Teile: Emoji|Code|Suchbegriffe.
        private static readonly string[] Tabelle =
        {
            // Gute Laune
            "\U0001F602|joy|lachen,tränen,lol,haha,witzig,laugh",
            "\U0001F44D|thumbsup|+1,daumen,gut,top,ok,ja,like,thumbs_up",
            "❤️|heart|herz,liebe,love",
            "\U0001F60A|blush|lächeln,nett,freundlich",
            "\U0001F64F|pray|danke,bitte,beten,thanks,please",
            "\U0001F389|tada|party,feier,glückwunsch,konfetti,hurra,celebrate",
            "\U0001F605|sweat_smile|puh,schweiß,erleichtert,phew",
            "\U0001F923|rofl|kugeln,brüllen,rolling",
            "\U0001F600|grinning|grinsen,grin",
            "\U0001F603|smiley|freude,fröhlich",
            "\U0001F604|smile|froh,happy",
            "\U0001F601|beaming|strahlen,grins",
            "\U0001F606|laughing|lachen,lol",
            "\U0001F642|slightly_smiling_face|lächeln,smile",
            "\U0001F609|wink|zwinkern,augenzwinkern",
            "\U0001F60D|heart_eyes|verliebt,herzaugen,toll",
            "\U0001F970|smiling_face_with_hearts|liebe,süß",
            "\U0001F618|kissing_heart|kuss,bussi,kiss",
            "\U0001F60E|sunglasses|cool,sonnenbrille",
            "\U0001F913|nerd|streber,brille",
            // Nachdenklich / unsicher
            "\U0001F914|thinking|denken,hmm,überlegen,nachdenken,think",
            "\U0001F928|raised_eyebrow|skeptisch,augenbraue,zweifel",
            "\U0001F610|neutral_face|neutral,egal",
            "\U0001F611|expressionless|ausdruckslos",
            "\U0001F644|roll_eyes|augenrollen,genervt,eyeroll",
            "\U0001F60F|smirk|schmunzeln,süffisant",
            "\U0001F62C|grimacing|autsch,ups,peinlich,oops",
            // Überrascht
            "\U0001F62E|open_mouth|staunen,oh,wow",
            "\U0001F632|astonished|erstaunt,überrascht",
            "\U0001F633|flushed|verlegen,rot,peinlich",
            "\U0001F97A|pleading_face|bitte,flehen,hundeblick",
            // Unzufrieden / wütend
            "\U0001F622|cry|weinen,traurig,sad",
            "\U0001F62D|sob|heulen,schluchzen",
            "\U0001F624|triumph|schnauben,stolz,trotzig",
            "\U0001F620|angry|wütend,böse,sauer",
            "\U0001F621|rage|wut,zornig",
            "\U0001F92C|cursing_face|fluchen,schimpfen",
            // Überfordert
            "\U0001F631|scream|schreck,angst,horror",
            "\U0001F628|fearful|ängstlich,angst",
            "\U0001F630|cold_sweat|stress,nervös",
            "\U0001F613|sweat|schwitzen,mühe",
            "\U0001F92F|exploding_head|wahnsinn,kopf,krass,mindblown",
            // Müde / krank
            "\U0001F634|sleeping|schlafen,müde,zzz",
            "\U0001F971|yawning_face|gähnen,müde,langweilig",
            "\U0001F912|sick|krank,fieber",
            "\U0001F927|sneezing_face|niesen,erkältet,schnupfen",
            "\U0001F637|mask|maske,krank",
            "\U0001F922|nauseated_face|übel,schlecht",
            // Feiern / besonders
            "\U0001F973|partying_face|party,feiern,geburtstag",
            "\U0001F929|star_struck|wow,begeistert,super",
            "\U0001F607|innocent|engel,unschuldig",
            "\U0001F643|upside_down_face|ironisch,kopfüber",
            // Versteckt
            "\U0001F917|hugs|umarmen,drücken,hug",
            "\U0001F92D|hand_over_mouth|kichern,hoppla",
            "\U0001F92B|shushing_face|psst,leise,geheim",
            "\U0001F910|zipper_mouth_face|schweigen,mund",
            "\U0001F636|no_mouth|sprachlos",
            // Lustig
            "\U0001F608|smiling_imp|teufel,frech",
            "\U0001F4A9|poop|kacke,mist",
            "\U0001F921|clown_face|clown",
            "\U0001F47B|ghost|geist,gespenst",
            "\U0001F916|robot|roboter,ki,bot",
            // Zustimmung / Gesten
            "\U0001F44E|thumbsdown|-1,daumen_runter,schlecht,nein,thumbs_down",
            "\U0001F44C|ok_hand|ok,passt,perfekt",
            "✌️|v|peace,sieg,frieden",
            "\U0001F91E|crossed_fingers|daumen_drücken,glück,hoffen",
            "\U0001F91D|handshake|deal,abgemacht,hand,einverstanden",
            "\U0001F44F|clap|klatschen,applaus,bravo",
            "\U0001F64C|raised_hands|jubel,hurra,juhu",
            "\U0001F4AA|muscle|stark,kraft,muskel",
            "\U0001F44B|wave|hallo,tschüss,winken,hi,bye",
            "\U0001F440|eyes|augen,schauen,gucken,ansehen",
            "\U0001F937|shrug|keine_ahnung,achselzucken,weiß_nicht",
            "\U0001F926|facepalm|oh_nein,ärger",
            // Affen
            "\U0001F648|see_no_evil|affe,nicht_hinsehen",
            "\U0001F649|hear_no_evil|nicht_hören",
            "\U0001F64A|speak_no_evil|nichts_sagen",
            // Herzen
            "\U0001F9E1|orange_heart|herz,orange",
            "\U0001F49B|yellow_heart|herz,gelb",
            "\U0001F49A|green_heart|herz,grün",
            "\U0001F499|blue_heart|herz,blau",
            "\U0001F49C|purple_heart|herz,lila",
            "\U0001F5A4|black_heart|herz,schwarz",
            "\U0001F494|broken_heart|herzschmerz,gebrochen",
            // Dinge / Symbole
            "\U0001F4AF|100|hundert,perfekt,voll",
            "\U0001F525|fire|feuer,heiß,brennt,top",
            "✨|sparkles|glitzer,neu,funkeln",
            "⭐|star|stern",
            "\U0001F31F|star2|stern,leuchten",
            "⚡|zap|blitz,schnell,strom",
            "\U0001F4A5|boom|knall,explosion",
            "\U0001F38A|confetti_ball|konfetti",
            "\U0001F381|gift|geschenk",
            "\U0001F382|birthday|geburtstag,torte",
            "\U0001F37E|champagne|sekt,champagner",
            "\U0001F942|clinking_glasses|prost,anstoßen",
            "\U0001F37B|beers|bier,prost",
            "☕|coffee|kaffee,pause",
            "\U0001F355|pizza|essen,mittag",
            "\U0001F354|hamburger|burger,essen",
            "\U0001F370|cake|kuchen",
            // Arbeit / Organisation
            "✅|white_check_mark|erledigt,fertig,haken,check,done",
            "✔️|heavy_check_mark|haken,richtig",
            "❌|x|nein,falsch,kreuz",
            "❗|exclamation|achtung,wichtig,ausrufezeichen",
            "❓|question|frage,fragezeichen",
            "⚠️|warning|warnung,achtung,vorsicht",
            "\U0001F6A8|rotating_light|alarm,dringend,eilig",
            "⏰|alarm_clock|wecker,zeit,frist",
            "⏳|hourglass|warten,sanduhr",
            "\U0001F4C5|date|kalender,datum,termin",
            "\U0001F4CC|pushpin|pin,merken,wichtig",
            "\U0001F4CE|paperclip|büroklammer,anhang",
            "\U0001F4C4|page_facing_up|dokument,seite,blatt",
            "\U0001F4E6|package|paket,versand,lieferung",
            "\U0001F69A|truck|lkw,lieferung,spedition",
            // Geld
            "\U0001F4B0|moneybag|geld,geldsack",
            "\U0001F4B6|euro|euro,geld,schein",
            "\U0001F4B8|money_with_wings|ausgaben,teuer,geld_weg",
            "\U0001F4C8|chart_with_upwards_trend|steigend,umsatz,wachstum",
            "\U0001F4C9|chart_with_downwards_trend|fallend,sinkend",
            // Kommunikation / Technik
            "\U0001F4DE|phone|telefon,anrufen,anruf",
            "\U0001F4E7|email|mail,e-mail",
            "\U0001F4BB|computer|laptop,rechner",
            "\U0001F50D|mag|suche,lupe,suchen",
            "\U0001F512|lock|schloss,gesperrt,sicher",
            "\U0001F511|key|schlüssel,passwort",
            "\U0001F4A1|bulb|idee,glühbirne",
            "\U0001F527|wrench|schraubenschlüssel,reparatur,werkzeug",
            "\U0001F41B|bug|fehler,käfer",
            "\U0001F680|rocket|rakete,start,schnell,los",
            // Erfolg
            "\U0001F3C6|trophy|pokal,gewonnen,sieger",
            "\U0001F3AF|dart|ziel,treffer",
            "\U0001F451|crown|krone,chef",
            // Natur / Sonstiges
            "☀️|sunny|sonne,sonnig",
            "❄️|snowflake|schnee,kalt,winter",
            "\U0001F384|christmas_tree|weihnachten,tannenbaum",
            "\U0001F385|santa|weihnachtsmann,nikolaus",
            "\U0001F436|dog|hund",
            "\U0001F431|cat|katze",
            "\U0001F984|unicorn|einhorn",
            "\U0001F340|four_leaf_clover|glück,kleeblatt",
            "\U0001F339|rose|rose,blume",
        };
    }

    /// <summary>
    /// Postgrest model for one direct message between two users of a firm, sent as JSON through
    /// Newtonsoft attributes.
    /// </summary>
    [Table("chat_nachrichten")]
    public class ChatNachricht : BaseModel
    {
        /// <summary>
        /// With shouldInsert false, the id is not sent on insert and the database assigns it.
        /// </summary>
        [PrimaryKey("id", false)]
        public long Id { get; set; }

        /// <summary>
        /// Scopes the message to a firm. The sender and receiver below are user GUIDs.
        /// </summary>
        [Column("firma_id")]
        public long FirmaId { get; set; }

        [Column("von_user_id")]
        public Guid VonUserId { get; set; }

        [Column("an_user_id")]
        public Guid AnUserId { get; set; }

        /// <summary>
        /// Defaults to "" so a new message never carries a null text.
        /// </summary>
        [Column("text")]
        public string Text { get; set; } = "";

        /// <summary>
        /// Module, id and title together describe an optional reference to another object;
        /// HatVerweis checks only module and id.
        /// </summary>
        [Column("verweis_modul")]
        public string? VerweisModul { get; set; }

        [Column("verweis_id")]
        public long? VerweisId { get; set; }

        /// <summary>
        /// Display title of the referenced object, stored alongside so the reference can be shown
        /// without loading it.
        /// </summary>
        [Column("verweis_titel")]
        public string? VerweisTitel { get; set; }

        // Büroklammer — Dateiname des Anhangs
        [Column("anhang_name")]
        public string? AnhangName { get; set; }

        /// <summary>
        /// Nullable, so a message may carry an attachment name without a size.
        /// </summary>
        [Column("anhang_groesse")]
        public long? AnhangGroesse { get; set; }

        // Wird beim Einfügen und Ändern nicht mitgesendet.
        [Newtonsoft.Json.JsonConverter(typeof(UtcTimestamptzConverter))]
        [Column("created_at", ignoreOnInsert: true, ignoreOnUpdate: true)]
        public DateTime ErstelltAm { get; set; }

        // Lesezeitpunkt
        [Newtonsoft.Json.JsonConverter(typeof(UtcTimestamptzConverter))]
        [Column("gelesen_am")]
        public DateTime? GelesenAm { get; set; }

        /// <summary>
        /// JsonIgnore keeps the computed flag out of serialised payloads. A reference needs a
        /// non-blank module and an id above zero; a null or zero id gives false.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool HatVerweis => !string.IsNullOrWhiteSpace(VerweisModul) && VerweisId is > 0;

        /// <summary>
        /// Depends only on the attachment name, so a missing size does not hide an attachment.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool HatAnhang => !string.IsNullOrWhiteSpace(AnhangName);
    }

    /// <summary>Ein Objektverweis am Chat-Text</summary>
    public sealed record ChatVerweis(string Modul, long Id, string Titel);

    /// <summary>Ein an die Nachricht gebundener Upload</summary>
    public sealed record ChatAnhangDaten(string Name, byte[] Daten);

    /// <summary>Ein Dialogpartner mit letzter Nachricht und Ungelesen-Zaehler</summary>
    public sealed record ChatUnterhaltung(Guid Partner, ChatNachricht Letzte, int Ungelesen);
}
