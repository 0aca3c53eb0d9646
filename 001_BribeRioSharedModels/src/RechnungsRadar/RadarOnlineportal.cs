namespace BribeRio.SharedModels.RechnungsRadar;
public static class RadarPortalSicherheitsRegeln
{
    /// <summary>
    /// Each group lists domains treated as one sender. A link on one domain of a group passes for
    /// mail sent from another domain of the same group.
    /// </summary>
    private static readonly string[][] Anbieter = [["dhl.de","dhl.com"],["paypal.de","paypal.com"],["stripe.com"]];
    /// <summary>
    /// These words block links, texts and addresses that could cancel, confirm, pay, log out or
    /// change account data. A password passed in the query string is blocked too.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Verboten = new("abmeld|unsubscribe|opt.?out|abbestell|bestaetig|bestätig|confirm|verif|activat|aktivier|loesch|lösch|delet|widerruf|kuendig|kündig|cancel|logout|log.?out|sign.?out|kaufen|bezahlen|jetzt\\s*zahl|pay.?now|buy.?now|checkout|einstellung|settings|preferences|passwort.?aender|passwort.?änder|change.?password|reset.?password|change.?address|update.?address|adresse.?aender|adresse.?änder|payment.?method|zahlungsdaten|(?:[?&])(?:password|passwd|passwort|pwd)=", System.Text.RegularExpressions.RegexOptions.IgnoreCase|System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    /// <summary>
    /// 25 MiB, which is 26,214,400 bytes.
    /// </summary>
    public const long MaximaleDownloadBytes = 25L * 1024 * 1024;
    /// <summary>
    /// The text is URL-decoded first, so encoded forms such as "%6Cogout" still match. Null counts
    /// as empty.
    /// </summary>
    public static bool IstVerboten(string text)=>Verboten.IsMatch(Uri.UnescapeDataString(text??""));
    public static string NormalisiereHost(string host)
    {
        host=(host??"").Trim().TrimEnd('.').ToLowerInvariant();
        // Returns "" for anything that is not a plain DNS name. That covers user info, a port, a
        // path, no dot, an IP address and local names. A trailing dot and upper case are
        // normalized first, so "Shop.Example.DE." becomes "shop.example.de".
        if(!Uri.TryCreate("https://"+host+"/",UriKind.Absolute,out var uri)||uri.Host!=host||uri.Port!=443||!string.IsNullOrEmpty(uri.UserInfo)||host.Contains('/')||host.Contains(':')||!host.Contains('.')||System.Net.IPAddress.TryParse(host,out _)||host.EndsWith(".localhost")||host.EndsWith(".local")) return "";
        return host;
    }
    /// <summary>
    /// An empty base never matches. The leading dot in the suffix keeps "evilexample.de" from
    /// counting as under "example.de".
    /// </summary>
    private static bool UnterHost(string host,string basis)=>basis.Length>0&&(host.Equals(basis,StringComparison.OrdinalIgnoreCase)||host.EndsWith("."+basis,StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Returns "" when the sender address cannot be parsed.
    /// </summary>
    public static string AbsenderHost(RadarAbholung a)
    { try{return NormalisiereHost(new System.Net.Mail.MailAddress(string.IsNullOrWhiteSpace(a.AbsenderAdresse)?a.Absender:a.AbsenderAdresse).Host);}catch(FormatException){return "";}catch(ArgumentException){return "";} }
    /// <summary>
    /// A host passes if it equals the sender domain or is one of its subdomains, or if both share
    /// an entry in Anbieter.
    /// </summary>
    private static bool PasstZuAbsender(string host,string sender)=>UnterHost(host,sender)||Anbieter.Any(gruppe=>gruppe.Any(h=>UnterHost(sender,h))&&gruppe.Any(h=>UnterHost(host,h)));
    /// <summary>
    /// Returns null when an automatic start is allowed; otherwise it returns the reason it is
    /// refused. The cheap state checks run before the URL is parsed.
    /// </summary>
    public static string PruefeStart(RadarAbholung a,RadarPortalProfil p)
    {
        if(p.Modus==RadarPortalModus.AnleitungAusMail||!p.FreigegebenAm.HasValue)return "Portal nicht zur Automatik freigegeben; manuell im Radar-Browser oeffnen.";
        if(!a.DurchKiBestaetigt)return "Portal-Link wurde nicht durch die Mail-Triage bestaetigt.";
        if(a.Versuche>=3)return "Drei Fehlversuche; keine weitere automatische Abholung.";
        if(a.IstErledigt)return "Diese Abholung ist bereits erledigt.";
        // Any part of the mail path that names a trash or spam folder blocks the start.
        if((a.EmlPfad??"").Split(['/','\\'],StringSplitOptions.RemoveEmptyEntries).Any(x=>RadarOrdnerRolle.Bestimme(x)is RadarOrdnerArt.Papierkorb or RadarOrdnerArt.Spam))return "Portal aus Spam/Papierkorb wird nicht automatisch geoeffnet.";
        var problem=PruefeUrl(a.Url,a,p);if(problem is not null)return problem;
        // new Uri cannot throw here, because PruefeUrl has already parsed a.Url successfully.
        if(!PasstZuAbsender(new Uri(a.Url).Host,AbsenderHost(a)))return "Absenderdomaene passt nicht zum Startlink; manuelle Pruefung erforderlich.";
        if(IstVerboten(a.Linktext))return "Startlink enthaelt eine verbotene Aktion.";
        return null;
    }
    public static string PruefeUrl(string url,RadarAbholung a,RadarPortalProfil p,bool manuelleAnmeldung=false)
    {
        // Only absolute https on port 443 with a valid, normalizable host is accepted.
        if(!Uri.TryCreate(url,UriKind.Absolute,out var u)||u.Scheme!="https"||!string.IsNullOrEmpty(u.UserInfo)||u.Port!=443||NormalisiereHost(u.IdnHost).Length==0) return "Nur sichere HTTPS-Portaladressen ohne Zugangsdaten sind erlaubt.";
        // Bei manueller Anmeldung ist eine Bestaetigungsadresse (/verify u. a.) auf dem Loginhost
        // erlaubt, sofern sie keine kritischen Begriffe wie Passwort, Zahlung oder Abmeldung enthaelt.
        var beobachteteMfaAdresse=manuelleAnmeldung&&u.Host.Equals(NormalisiereHost(p.LoginHost.Length>0?p.LoginHost:p.Host),StringComparison.OrdinalIgnoreCase)&&System.Text.RegularExpressions.Regex.IsMatch(u.AbsolutePath,@"(?:^|/)(?:verify|verification|confirm|challenge|mfa|2fa|otp)(?:/|$)",System.Text.RegularExpressions.RegexOptions.IgnoreCase)&&!System.Text.RegularExpressions.Regex.IsMatch(u.PathAndQuery,"delete|cancel|pay|buy|checkout|logout|unsubscribe|settings|password|passwd|passwort|pwd|change",System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if(IstVerboten(u.PathAndQuery)&&!beobachteteMfaAdresse)return "Verbotene Aktion in der Portaladresse.";
        var host=u.IdnHost;
        // The host must be the profile host, one of ErlaubteHosts, or a host that fits the sender
        // domain.
        if(!host.Equals(NormalisiereHost(p.Host),StringComparison.OrdinalIgnoreCase)&&!(p.ErlaubteHosts??[]).Any(h=>host.Equals(NormalisiereHost(h),StringComparison.OrdinalIgnoreCase))&&!PasstZuAbsender(host,AbsenderHost(a))) return "Host nicht freigegeben: "+host;
        return null;
    }
    public static string PruefeAktion(RadarPortalAktion x,RadarPortalSeite s,RadarAbholung a,RadarPortalProfil p)
    {
        // The current page is checked again on every step, so a redirect to a host that is not
        // allowed stops each action.
        var grund=PruefeUrl(s.Url,a,p);if(grund is not null)return grund;
        // These actions do not touch the page, so only the page URL check applies to them.
        if(x.Art is "fertig" or "abbruch" or "warte" or "scrolle")return null;
        // The link must be present on the page and enabled. This blocks addresses the model made
        // up.
        if(x.Art=="oeffne"){var link=s.Elemente.FirstOrDefault(e=>e.Href==x.Href&&!e.Deaktiviert);if(link is null)return "Die KI hat einen nicht auf der Seite vorhandenen Link genannt.";if(IstVerboten(link.Text))return "Verbotener Link: "+link.Text;return PruefeUrl(x.Href,a,p);}
        if(x.Art is not("klick" or "tippe"))return "Unbekannte oder unerlaubte Browseraktion.";
        var ziel=s.Elemente.FirstOrDefault(e=>e.Kennung==x.Kennung&&!e.Deaktiviert);if(ziel is null)return "Browserziel fehlt oder ist deaktiviert.";if(IstVerboten(ziel.Text)||IstVerboten(ziel.Href)||IstVerboten(ziel.FormularZiel))return "Verbotene Aktion: "+ziel.Text;
        // A login form counts only in AutomatischMitLogin mode, on a login page on LoginHost, and
        // only if it is a safe POST form. Its target must be on the same host and must pass
        // PruefeUrl.
        var loginFormular=p.Modus==RadarPortalModus.AutomatischMitLogin&&s.IstLoginSeite&&new Uri(s.Url).Host.Equals(NormalisiereHost(p.LoginHost),StringComparison.OrdinalIgnoreCase)&&!ziel.UnsicheresFormular&&ziel.FormularMethode.Equals("post",StringComparison.OrdinalIgnoreCase)&&Uri.TryCreate(ziel.FormularZiel,UriKind.Absolute,out var formularUrl)&&formularUrl.Host==new Uri(s.Url).Host&&PruefeUrl(ziel.FormularZiel,a,p)is null;
        // Typing is limited to the user placeholder in a user field and the password placeholder
        // in a password field.
        if(x.Art=="tippe"){if(!loginFormular||!((x.Platzhalter=="benutzer"&&ziel.IstBenutzerFeld)||(x.Platzhalter=="passwort"&&ziel.IstPasswortFeld)))return "Eingabe nur in ein geprueftes HTTPS-POST-Anmeldeformular auf dem hinterlegten Loginhost erlaubt.";return null;}
        // Submitting any form other than the checked login form is blocked.
        if(ziel.FormularAbsenden&&(!loginFormular||!ziel.IstLoginAbsenden))return "Formularabsenden ausserhalb einer freigegebenen HTTPS-POST-Anmeldung ist gesperrt.";
        if(ziel.Href.Length>0)return PruefeUrl(ziel.Href,a,p);
        return null;
    }
    public static string PruefeDownload(RadarPortalDownload d)
    {
        if(!string.IsNullOrEmpty(d.Fehler))return d.Fehler;
        // Zero, negative or oversized sizes are all refused.
        if(d.Groesse<=0||d.Groesse>MaximaleDownloadBytes)return "Download ist leer oder groesser als 25 MB.";
        var s=d.Signatur??[];
        // Fewer than 4 bytes, or an executable header, is refused before the extension is looked
        // at.
        if(s.Length<4||(s[0]==77&&s[1]==90)||(s[0]==127&&s[1]==69))return "Download ist keine erlaubte Dokumentdatei (ausfuehrbar oder unlesbar).";
        // The extension has to match the file content. A file with a .pdf name but no PDF header
        // fails.
        var ext=Path.GetExtension(d.Dateiname).ToLowerInvariant();
        var ok=ext switch
        {
            ".pdf"=>System.Text.Encoding.ASCII.GetString(s.Take(5).ToArray())=="%PDF-",
            ".xml"=>System.Text.Encoding.UTF8.GetString(s).TrimStart('\uFEFF',' ','\r','\n','\t').StartsWith("<",StringComparison.Ordinal)&&!System.Text.Encoding.UTF8.GetString(s).Contains("<!DOCTYPE",StringComparison.OrdinalIgnoreCase),
            ".png"=>s.Length>=8&&s.Take(8).SequenceEqual(new byte[]{137,80,78,71,13,10,26,10}),
            ".jpg" or ".jpeg"=>s[0]==255&&s[1]==216&&s[2]==255,
            ".gif"=>System.Text.Encoding.ASCII.GetString(s.Take(4).ToArray())=="GIF8",
            ".bmp"=>s[0]==66&&s[1]==77,
            ".tif" or ".tiff"=>s.Take(4).SequenceEqual(new byte[]{73,73,42,0})||s.Take(4).SequenceEqual(new byte[]{77,77,0,42}),
            ".webp"=>s.Length>=12&&System.Text.Encoding.ASCII.GetString(s,0,4)=="RIFF"&&System.Text.Encoding.ASCII.GetString(s,8,4)=="WEBP",
            _=>false
        };
        // Unknown extensions fall through to false and are refused.
        return ok?null:"Downloadtyp/Dateisignatur nicht erlaubt; nur PDF, XML oder Bild.";
    }
}
public sealed class RadarPortalProfil
{
    public RadarPortalModus Modus { get; set; } = RadarPortalModus.AnleitungAusMail;
    public DateTimeOffset? FreigegebenAm { get; set; }
    public string Host { get; set; } = "";
    public List<string> ErlaubteHosts { get; set; } = [];
    public string LoginHost { get; set; } = "";
    public string Hinweis { get; set; } = "";
}
public sealed class RadarPortalSchritt
{
    public DateTimeOffset Zeit { get; set; } = DateTimeOffset.Now;
    public string Aktion { get; set; } = "";
    public string Url { get; set; } = "";
    public string ScreenshotPfad { get; set; } = "";
    public string Ergebnis { get; set; } = "";
}
