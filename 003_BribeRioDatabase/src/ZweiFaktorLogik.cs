using System.Collections.Generic;
using System.Linq;
using Supabase.Gotrue.Mfa;

namespace BribeRio.Database;

/// <summary>
/// Login-2FA: reine, testbare Entscheidungslogik fuer den MFA-Login-Flow,
/// bewusst ohne UI-Abhaengigkeit.
/// </summary>
public static class ZweiFaktorLogik
{
    /// <summary>
    /// Prueft, ob nach aktuellem/Ziel-AAL eine zweite Faktorenstufe noetig ist.
    /// </summary>
    public static bool BrauchtChallenge(
        AuthenticatorAssuranceLevel? current,
        AuthenticatorAssuranceLevel? next)
        => current == AuthenticatorAssuranceLevel.aal1
           && next == AuthenticatorAssuranceLevel.aal2;

    /// <summary>
    /// Prueft, ob irgendeine Faktor-Liste mindestens einen verifizierten TOTP-Eintrag
    /// enthaelt. Andere Faktortypen sind ausgeschlossen.
    /// </summary>
    public static bool HatVerifiziertenTotpFaktor(IEnumerable<Factor>? faktoren)
        => faktoren?.Any(f =>
               f?.FactorType == "totp"
               && f.Status == "verified") == true;
}
